using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection.Metadata;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Velocity.Dialogs;
using Velocity.Licensing;
using Velocity.Services;
using SysServiceController = System.ServiceProcess.ServiceController;
using SysServiceControllerStatus = System.ServiceProcess.ServiceControllerStatus;
using DotNetTask = System.Threading.Tasks.Task;

namespace Velocity;

public partial class MainWindow : Window
{
    private static readonly TimeSpan AnnouncementRefreshInterval = TimeSpan.FromMinutes(5);
    // Hosts accepted as the announcement link-out destination.
    private static readonly string[] AnnouncementAllowedHosts =
        new[] { "vendor.example", "www.vendor.example", "vendorlab.example", "www.vendorlab.example" };
    private static readonly TimeSpan MarqueeDwell = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan MarqueeProducerInterval = TimeSpan.FromSeconds(15);
    private static readonly Color MarqueeInfoColor = Color.FromRgb(94, 104, 132);
    private static readonly Color MarqueeSuccessColor = Color.FromRgb(34, 197, 94);
    private static readonly Color MarqueeWarningColor = Color.FromRgb(255, 176, 32);
    private static readonly Color MarqueeCriticalColor = Color.FromRgb(255, 77, 106);
    /// <summary>
    /// These repeat the marquee RGB values, for example green is 34,197,94 in both, so a colour
    /// change has to be made in both sets.
    /// </summary>
    private static readonly Color SvcGreen = Color.FromRgb(34, 197, 94);
    private static readonly Color SvcAmber = Color.FromRgb(255, 176, 32);
    private static readonly Color SvcGrey = Color.FromRgb(94, 104, 132);
    private static readonly Color SvcRed = Color.FromRgb(255, 77, 106);

    private sealed class CargoRow
    {
        public string Name { get; set; } = "";
        public string Folder { get; set; } = "";
        /// <summary>
        /// The folder stays hidden unless a row sets this explicitly.
        /// </summary>
        public Visibility FolderVisibility { get; set; } = Visibility.Collapsed;
    }

    // When the window returns to the taskbar, the tray icon is hidden.
    private void OnMainWindowVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Any exception is swallowed so this property-change handler never throws into WPF.
        try
        {
            // Only a change to true is handled; moving the window off the taskbar does nothing
            // here, so the tray icon is left as it is.
            if (e.NewValue is bool show && show)
            {
                ShowInTaskbar = true;
                // _tray can be null, so it is checked before use; Visible is only written when the
                // icon is actually showing.
                if (_tray is not null && _tray.Visible)
                    _tray.Visible = false;
            }
        }
        catch { }
    }
}
