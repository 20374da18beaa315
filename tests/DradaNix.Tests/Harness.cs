/*
 * Drives the program's real MainWindow headless in an Avalonia test application, with its saved
 * files redirected to a per-process temporary home, and checks trades through direct HTTP calls to
 * the same backend the window talks to. A module initializer moves HOME before any test code runs.
 * The static constructor keeps a live list of open message boxes, which the message helpers read.
 * A typical test calls StartCopying, which resets both Broker logins, logs in through the
 * Connection tab and starts the loop. It then places master trades with Broker, polls with WaitFor
 * until the follower side matches, and ends with Stop.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DradaNix.Tests.Harness))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradaNix.Tests;

/// <summary>
/// Runs the program's own window headless, with its files under a home folder of the tests' own,
/// against the stand-in server that stubs/standin.sh starts.
/// </summary>
public static class Harness
{
    /// <summary>
    /// The process id keeps two concurrent test runs from sharing saved settings. Within one run
    /// every window shares this folder, so logins saved by one test are still there for the next.
    /// </summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "dradanix-tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs when the assembly loads, before any test or the program's own code can read the home
    /// folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnHome()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        // On Unix, .NET resolves ApplicationData as XDG_CONFIG_HOME or, when that is unset,
        // HOME/.config. Clearing the first and creating .config above keeps every saved file under
        // Home.
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }

    /// <summary>
    /// The AvaloniaTestApplication attribute at the top of the file names this class, and the
    /// headless test framework calls this builder to start the app once for all tests.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// The program's App with the desktop lifetime its message boxes and trial end reach for.
    /// </summary>
    public class TestApp : App
    {
        public override void RegisterServices()
        {
            // OnExplicitShutdown keeps the shared app alive when a test closes its main window.
            // The lifetime is assigned before the base call, so it already exists when the
            // program's own registration runs.
            ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            base.RegisterServices();
        }
    }

    /// <summary>
    /// Valid only after RegisterServices has installed the lifetime.
    /// </summary>
    static ClassicDesktopStyleApplicationLifetime lifetime => (ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    /// <summary>
    /// Opens a MainWindow as the program's start does: the desktop lifetime's main window.
    /// </summary>
    public static MainWindow Open()
    {
        // ToList copies the list first, because each Close removes the box from boxes through the
        // closed-event handler.
        foreach (var box in boxes.ToList())
            box.Close();
        // Closes the previous test's window before a new one takes its place.
        lifetime.MainWindow?.Close();
        var main = new MainWindow();
        lifetime.MainWindow = main;
        main.Show();
        return main;
    }

    /// <summary>
    /// Raises the click routed event directly on the button, with no pointer input, so its handlers
    /// run at once on the calling thread.
    /// </summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The texts of the message boxes open now.
    /// </summary>
    public static List<string> Messages() => boxes.Select(box => ((TextBlock)((StackPanel)box.Content!).Children[0]).Text!).ToList();

    /// <summary>
    /// Picks the newest box whose first TextBlock contains the text and clicks that panel's button.
    /// Single throws if the panel holds zero buttons or more than one.
    /// </summary>
    public static void CloseMessage(string text) => Click(boxes.Select(box => (StackPanel)box.Content!)
        .Last(panel => ((TextBlock)panel.Children[0]).Text!.Contains(text)).Children.OfType<Button>().Single());

    /// <summary>
    /// Filled and emptied only by the class handlers below, so it holds exactly the
    /// CustomMessageBox windows that are open now.
    /// </summary>
    static readonly List<CustomMessageBox> boxes = new();

    static Harness()
    {
        // Class handlers fire for every CustomMessageBox, including those the program opens
        // itself, so tests can see boxes without holding a reference to them.
        Window.WindowOpenedEvent.AddClassHandler<CustomMessageBox>((box, _) => boxes.Add(box));
        Window.WindowClosedEvent.AddClassHandler<CustomMessageBox>((box, _) => boxes.Remove(box));
    }

    public static Task WaitFor(Func<bool> condition, string what, int seconds = 20) =>
        WaitFor(() => Task.FromResult(condition()), what, seconds);

    /// <summary>
    /// The condition is checked before each 200 ms pause. A condition that is already true returns
    /// without delay. With the default 20 seconds, it fails after about 100 polls.
    /// </summary>
    public static async Task WaitFor(Func<Task<bool>> condition, string what, int seconds = 20)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !await condition(); await Task.Delay(200))
            Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
    }

    /// <summary>
    /// The lots of each follower account's positions, as "account:side:qty" sorted.
    /// </summary>
    public static async Task<string> FollowerPositions()
    {
        // Each row joins the account index with position columns 1, 3 and 4. Sorting them makes
        // the string independent of the order the server returns positions in. For example, two
        // copies give "0:201:buy:0.3 1:201:buy:0.3".
        var rows = new List<string>();
        for (int i = 0; i < Follower.Accounts.Length; i++)
            rows.AddRange((await Follower.Positions(i)).Select(p => $"{i}:{p[1]}:{p[3]}:{(decimal)p[4]!}"));
        return string.Join(" ", rows.Order());
    }

    /// <summary>
    /// Matches a substring of any log line, so tests can check a message that has an id or an
    /// account number inside it.
    /// </summary>
    public static bool Logged(this ListBox log, string text) => log.Items.Any(line => line!.ToString()!.Contains(text));

    public const string MasterServer = "MASTER-DEMO", FollowerServer = "FOLLOWER-DEMO";

    /// <summary>
    /// Logs in as master and follower through the Connection tab, checks both follower accounts
    /// and picks the master account.
    /// </summary>
    public static async Task<MainWindow> LogInBoth()
    {
        var w = Open();
        w.tb_tlEmail.Text = "master@example.com";
        w.tb_tlPassword.Text = "master-pass";
        w.tb_tlServer.Text = MasterServer;
        Click(w.bt_tlLogin);
        // The follower login button becoming enabled is the sign that the master login has
        // finished.
        await WaitFor(() => w.bt_StlLogin.IsEnabled, "the master login");
        w.tb_StlEmail.Text = "follower@example.com";
        w.tb_StlPassword.Text = "follower-pass";
        w.tb_StlServer.Text = FollowerServer;
        Click(w.bt_StlLogin);
        // The copy button becomes enabled only after the follower login.
        await WaitFor(() => w.bt_tlLoop.IsEnabled, "the follower login");
        // Checking every follower account box makes copies go to both 2001 and 2002. Otherwise
        // FollowerPositions would see only some of them.
        foreach (var box in w.flp_SAccounts.Children.OfType<CheckBox>())
            box.IsChecked = true;
        w.flp_Accounts.Children.OfType<RadioButton>().First().IsChecked = true;
        return w;
    }

    /// <summary>
    /// Starts copying and waits for the first poll, which only takes the master's state as given.
    /// </summary>
    public static async Task<MainWindow> StartCopying()
    {
        // Clears positions and orders left by earlier tests before logging in, so the first poll
        // does not take them as the master's state or count them against limits.
        await Master.Reset();
        await Follower.Reset();
        var w = await LogInBoth();
        Click(w.bt_tlLoop);
        // Trades placed before this first poll would be taken as given rather than copied, so the
        // 2.5-second wait must come before any Master.Place.
        await Task.Delay(2500);
        return w;
    }

    public static async Task Stop(MainWindow w)
    {
        // The copy button toggles, so it is clicked only while its label shows copying is running.
        // Otherwise the click would start copying.
        if (w.bt_tlLoop.Content?.ToString() == "Stop Copying")
            Click(w.bt_tlLoop);
        // Gives a running poll time to finish before the window closes.
        await Task.Delay(1200);
        w.Close();
    }

    /// <summary>
    /// Each account pairs an id used in URL paths with the AccNum sent as a header. The follower
    /// has two accounts, indexes 0 and 1.
    /// </summary>
    public static readonly Broker Master = new("master@example.com", "master-pass", MasterServer, ("1001", "1"));
    public static readonly Broker Follower = new("follower@example.com", "follower-pass", FollowerServer, ("2001", "1"), ("2002", "2"));
}

/// <summary>
/// One login on the stand-in, driven through the same TradeLocker calls the program makes.
/// </summary>
public class Broker(string email, string password, string server, params (string Id, string AccNum)[] accounts)
{
    /// <summary>
    /// One client is shared by every Broker and every test.
    /// </summary>
    static readonly HttpClient http = new();
    const string Api = "https://demo.tradelocker.com/backend-api";
    /// <summary>
    /// Fetched once, on the first request, and reused for the rest of the run.
    /// </summary>
    string? token;

    public (string Id, string AccNum)[] Accounts => accounts;

    async Task<JObject> Send(HttpMethod method, string path, string accNum, object? body = null)
    {
        // The token request goes out with no token and no accNum header. Its accessToken is stored
        // before the real call, so that call carries the Bearer header.
        token ??= (string)(await Call(HttpMethod.Post, "/auth/jwt/token", null, new { email, password, server }))["accessToken"]!;
        return await Call(method, path, accNum, body);
    }

    async Task<JObject> Call(HttpMethod method, string path, string? accNum, object? body)
    {
        var request = new HttpRequestMessage(method, Api + path);
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Account-scoped calls name the account in this header and also in the path.
        if (accNum != null)
            request.Headers.Add("accNum", accNum);
        if (body != null)
            request.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
        var response = await http.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        // A failing status fails the test with the method, path and response body, so a broken
        // call never goes unnoticed.
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {text}");
        return JObject.Parse(text);
    }

    /// <summary>
    /// Reads the array from d.positions. Orders and History read d.orders and d.ordersHistory in
    /// the same way.
    /// </summary>
    public async Task<JArray> Positions(int account = 0) =>
        (JArray)(await Send(HttpMethod.Get, $"/trade/accounts/{accounts[account].Id}/positions", accounts[account].AccNum))["d"]!["positions"]!;

    public async Task<JArray> Orders(int account = 0) =>
        (JArray)(await Send(HttpMethod.Get, $"/trade/accounts/{accounts[account].Id}/orders", accounts[account].AccNum))["d"]!["orders"]!;

    public async Task<JArray> History(int account = 0) =>
        (JArray)(await Send(HttpMethod.Get, $"/trade/accounts/{accounts[account].Id}/ordersHistory", accounts[account].AccNum))["d"]!["ordersHistory"]!;

    /// <summary>
    /// Places an order on the first account; returns the new position's id for a market order and
    /// the order's id otherwise.
    /// </summary>
    public async Task<string> Place(int instrument, string side, decimal qty, decimal sl = 0, decimal tp = 0, string type = "market", decimal entry = 0)
    {
        // The qty is sent as an invariant-culture string, so 0.27 keeps a dot under any locale.
        // The price is set only for limit orders and stopPrice only for stop orders. Market orders
        // use IOC validity, the others GTC.
        var answer = await Send(HttpMethod.Post, $"/trade/accounts/{accounts[0].Id}/orders", accounts[0].AccNum, new
        {
            price = type == "limit" ? entry : 0, qty = qty.ToString(System.Globalization.CultureInfo.InvariantCulture), routeId = 501, side,
            stopLoss = sl, stopLossType = "absolute", takeProfit = tp, takeProfitType = "absolute",
            tradableInstrumentId = instrument, type, validity = type == "market" ? "IOC" : "GTC", stopPrice = type == "stop" ? entry : 0
        });
        string orderId = (string)answer["d"]!["orderId"]!;
        if (type != "market")
            return orderId;
        // A market order's position id is read from column 16 of the history row whose column 0
        // equals the order id. First throws if the history has no such row.
        return (string)(await History()).First(o => (string)o[0]! == orderId)[16]!;
    }

    public Task Protect(string positionId, decimal sl, decimal tp) =>
        Send(HttpMethod.Patch, $"/trade/positions/{positionId}", accounts[0].AccNum, new { stopLoss = sl, takeProfit = tp });

    public Task Close(string positionId, decimal qty, int account = 0) =>
        Send(HttpMethod.Delete, $"/trade/positions/{positionId}", accounts[account].AccNum, new { qty });

    public Task Modify(string orderId, decimal price, decimal qty, decimal sl, decimal tp) =>
        Send(HttpMethod.Patch, $"/trade/orders/{orderId}", accounts[0].AccNum, new { price, qty, validity = "GTC", stopLoss = sl, takeProfit = tp });

    /// <summary>
    /// Deletes the order with a body of qty 0.
    /// </summary>
    public Task Cancel(string orderId, int account = 0) =>
        Send(HttpMethod.Delete, $"/trade/orders/{orderId}", accounts[account].AccNum, new { qty = 0 });

    /// <summary>
    /// Closes every position and cancels every open order on each account.
    /// </summary>
    public async Task Reset()
    {
        // For each account, closes its positions before cancelling its open orders, in that order.
        for (int i = 0; i < accounts.Length; i++)
        {
            foreach (var position in await Positions(i))
                await Close((string)position[0]!, 0, i);
            foreach (var order in await Orders(i))
                await Cancel((string)order[0]!, i);
        }
    }
}
