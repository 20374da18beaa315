using Avalonia.Controls;
using System;
using System.IO;
using System.Net.Http;

namespace DradaNix;

public partial class MainWindow : Window
{

    #region Constants

    /// <summary>
    /// One client shared by the whole process; creating one per request can exhaust sockets.
    /// </summary>
    private static readonly HttpClient client = new HttpClient();
    private static string logDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "BrivaVan", "DradaNix", "Logs"
    );

    #endregion

    #region Encryption

    /// <summary>
    /// Changing this key leaves data encrypted earlier unreadable.
    /// </summary>
    private static readonly string EncryptionKey = "YourSecretKey123";

    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Windows", "HiddenFiles"
    );

    #endregion
}
