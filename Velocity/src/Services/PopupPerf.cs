using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Velocity.Services
{
    /// <summary>
    /// When set true on a Popup, this attached property turns off transparency and flattens the
    /// border if graphics effects are reduced.
    /// </summary>
    public static class PopupPerf
    {
        public static readonly DependencyProperty AdaptProperty =
            DependencyProperty.RegisterAttached(
                "Adapt", typeof(bool), typeof(PopupPerf),
                new PropertyMetadata(false, OnAdaptChanged));

        public static void SetAdapt(DependencyObject o, bool value) => o.SetValue(AdaptProperty, value);
        public static bool GetAdapt(DependencyObject o) => (bool)o.GetValue(AdaptProperty);

        private static void OnAdaptChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Acts only when set to true on a Popup.
            if (!(o is Popup popup) || !(e.NewValue is bool b && b)) return;

            bool reduced;
            // If the capability check throws, full effects are kept.
            try { reduced = GraphicsCapability.ReducedEffects; } catch { reduced = false; }
            popup.AllowsTransparency = !reduced;
            if (reduced) popup.Opened += FlattenOnOpen;
        }

        /// <summary>
        /// Runs on every open. It removes corner rounding and margin from a Border child, because
        /// an opaque popup window would show its corners.
        /// </summary>
        private static void FlattenOnOpen(object sender, EventArgs e)
        {
            if (!(sender is Popup popup)) return;
            if (!(popup.Child is Border border)) return;
            border.CornerRadius = new CornerRadius(0);
            border.Margin = new Thickness(0);
        }
    }
}
