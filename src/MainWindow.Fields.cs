using Avalonia.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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

    /// <summary>
    /// The master-to-follower mappings ({slaveserver}_orders.json, {slaveserver}_positions.json)
    /// and the saved logins live here, beside the Logs folder.
    /// </summary>
    private static readonly string orderslog = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "BrivaVan", "DradaNix", "Mappings"
    );
    private static readonly string positionslog = orderslog;
    private static readonly string credentialsFilePath = Path.Combine(orderslog, "credentials.json");

    private readonly string product = "TradeLocker To TradeLocker Copier";
    private readonly string currentVersion = "1.20";

    /// <summary>
    /// The last day of this build's trial, whatever the first-run date says.
    /// </summary>
    private static readonly DateTime trialManual = new DateTime(2025, 6, 30, 23, 59, 59);

    /// <summary>
    /// How often the master and follower tokens are refreshed.
    /// </summary>
    private readonly TimeSpan _interval = TimeSpan.FromMinutes(5);

    #endregion

    #region State

    private string masterDemoOrLive;
    private string slaveDemoOrLive;
    private string slaveserver;

    private string m_MasterAccessToken;
    private string m_MasterRefreshToken;
    private string m_SlaveAccessToken;
    private string m_SlaveRefreshToken;

    // Parallel arrays: index i in each describes the same account.
    private string[] masterAccountIds = Array.Empty<string>();
    private string[] masterAccountNames = Array.Empty<string>();
    private string[] masterAccountCurrencies = Array.Empty<string>();
    private string[] masterAccountNumbers = Array.Empty<string>();
    private string[] masterAccountBalances = Array.Empty<string>();
    private string[] slaveAccountIds = Array.Empty<string>();
    private string[] slaveAccountNames = Array.Empty<string>();
    private string[] slaveAccountCurrencies = Array.Empty<string>();
    private string[] slaveAccountNumbers = Array.Empty<string>();
    private string[] slaveAccountBalances = Array.Empty<string>();

    // Account id -> id, name, currency, accNum, balance.
    private readonly Dictionary<string, Dictionary<string, string>> accountsInfo = new();
    private readonly Dictionary<string, Dictionary<string, string>> slaveAccountsInfo = new();

    // Instrument name -> (id, routes, lotStep, minLot, tickSize, contractSize, maxLot).
    private Dictionary<string, (string, List<string>, string, string, string, string, string)> masterInstrumentData;
    private Dictionary<string, (string, List<string>, string, string, string, string, string)> slaveInstrumentData;

    // (master id, follower accNum) -> (follower order id, master id). Written from the polling
    // threads, so both are concurrent.
    private readonly ConcurrentDictionary<(ulong, string), (string, ulong)> positionMappings = new();
    private readonly ConcurrentDictionary<(ulong, string), (string, ulong)> pendingOrders = new();

    private Dictionary<string, JObject> previousOrders = new();
    private Dictionary<string, JObject> previousPositions = new();
    private bool orderInitialize;
    private bool positionInitialize;
    private bool isCopying;
    private System.Timers.Timer positionLoopTimer;
    private System.Timers.Timer orderLoopTimer;

    private List<string> includeList = new();
    private List<string> excludeList = new();
    private int tradescount;
    private readonly Dictionary<string, int> symbolCounts = new();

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

    /// <summary>
    /// The trial's first-run file; the code stores it under the encrypted form of this name.
    /// </summary>
    private static readonly string unencypted_FileName = "DradaNix_FirstRun.txt";

    #endregion
}
