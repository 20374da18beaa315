/*
 * Builds the main window, wires the side-panel, verify and demo buttons, and opens on the license
 * panel with the other navigation disabled. It then fills the three sets of login boxes from saved
 * credentials.
 */
namespace DradaNix;

using System.Media;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Timers;
using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Newtonsoft.Json;
using System.Diagnostics.Eventing.Reader;
using AvaloniaGif.Decoding;
using static System.Net.Mime.MediaTypeNames;
using Avalonia.Controls.Documents;
using static System.Reflection.Metadata.BlobBuilder;
using Avalonia.Styling;
using Avalonia.Media.Immutable;
using Text = Avalonia.Controls.TextBlock;
using CheckBox = Avalonia.Controls.CheckBox;
using Button = Avalonia.Controls.Button;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Dto;
using AvaloniaGif;
using Line = Avalonia.Controls.Shapes.Line;
using Avalonia.Controls.Converters;
using System.Collections.Generic;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Builds the window from MainWindow.axaml and fills the fields of the named controls, so
        // any code that touches them must run after it.
        InitializeComponent();

        // Each panel button switches the content area to its panel.
        bt_panelLicense.Click += bt_panelLicense_Click;
        bt_panelConnection.Click += bt_panelConnection_Click;
        bt_panelGeneral.Click += bt_panelGeneral_Click;
        bt_panelSymbols.Click += bt_panelSymbols_Click;
        bt_panelFilters.Click += bt_panelFilters_Click;
        bt_panelTime.Click += bt_panelTime_Click;
        bt_panelLog.Click += bt_panelLog_Click;
        // The verify and demo buttons are wired here, alongside the panel buttons.
        bt_verify.Click += VerifyButton_Click;
        bt_demo.Click += DemoButton_Click;

        // The window starts on the license panel, and the other panel buttons are disabled.
        ActivateTab(bt_panelLicense, borderLicense);
        DisableAllButtonsExceptLicense();
        // Both animations start hidden.
        gif_buffer.IsVisible = false;
        gif_bar.IsVisible = false;

        // LoadCredentials returns a key-value dictionary. A missing key yields null through
        // GetValueOrDefault, which leaves that box empty.
        var data = LoadCredentials();
        // Verify, master and slave logins are each filled from their own keys.
        tb_email.Text = data.GetValueOrDefault("VerifyEmail");
        tb_password.Text = data.GetValueOrDefault("VerifyPassword");
        tb_tlEmail.Text = data.GetValueOrDefault("MasterEmail");
        tb_tlPassword.Text = data.GetValueOrDefault("MasterPassword");
        tb_tlServer.Text = data.GetValueOrDefault("MasterServer");
        tb_StlEmail.Text = data.GetValueOrDefault("SlaveEmail");
        tb_StlPassword.Text = data.GetValueOrDefault("SlavePassword");
        tb_StlServer.Text = data.GetValueOrDefault("SlaveServer");
    }
}
