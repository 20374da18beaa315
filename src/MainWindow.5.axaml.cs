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
using DradaNix.Views;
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
using Avalonia.Threading;
using Line = Avalonia.Controls.Shapes.Line;
using Avalonia.Controls.Converters;

public partial class MainWindow : Window
{
    /// <summary>
    /// The markup fixes the window at 800 by 500 through its minimum and maximum sizes, and only
    /// the licence panel starts visible.
    /// </summary>
    public MainWindow()
    {
        // Builds the window from MainWindow.axaml. Controls named there only exist after this
        // call, so any code that touches them must run after it.
        AvaloniaXamlLoader.Load(this);
    }
}
