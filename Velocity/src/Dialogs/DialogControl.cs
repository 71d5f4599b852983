using System;
using System.Windows.Controls;

namespace Velocity.Dialogs;

/// <summary>
/// Base class for a dialog's content. A dialog sets its Result then raises
/// RequestClose, and DialogHost tears down the overlay. Lets a dialog close
/// itself without each one hard-coding knowledge of the overlay's lifetime.
/// </summary>
public class DialogControl : UserControl
{
    /// <summary>Raised when the dialog asks to be closed; the value is the DialogResult.</summary>
    public event EventHandler<bool?> RequestClose;

    /// <summary>Close this dialog (animates out through the hosting overlay).</summary>
    protected void Close(bool? result) => RequestClose?.Invoke(this, result);
}
