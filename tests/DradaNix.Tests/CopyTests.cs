using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using static DradaNix.Tests.Harness;

namespace DradaNix.Tests;

/// <summary>
/// One test a job, from the Connection tab on, against the stand-in: the test acts as the master
/// through the stand-in's calls and reads the followers back from it.
/// </summary>
public class CopyTests
{
    const int EURUSD = 101, XAUUSD = 102;

    [AvaloniaFact]
    public async Task Master_login_lists_accounts_and_symbols_and_unlocks_the_follower_login()
    {
        var w = Open();
        w.tb_tlEmail.Text = "master@example.com";
        w.tb_tlPassword.Text = "";
        Click(w.bt_tlLogin);
        await WaitFor(() => Messages().Contains("Please fill all fields and try again"), "the empty field message");
        Assert.True(w.bt_tlLogin.IsEnabled);

        w.tb_tlPassword.Text = "wrong";
        w.tb_tlServer.Text = MasterServer;
        Click(w.bt_tlLogin);
        await WaitFor(() => Messages().Any(m => m.StartsWith("Login failed:")) && w.bt_tlLogin.IsEnabled, "the refused login");

        w.tb_tlPassword.Text = "master-pass";
        Click(w.bt_tlLogin);
        await WaitFor(() => w.bt_StlLogin.IsEnabled, "the master login");
        Assert.Equal(new[] { "1001" }, w.flp_Accounts.Children.OfType<RadioButton>().Select(r => r.Content));
        Assert.Equal(new[] { "EURUSD", "XAUUSD", "BTCUSD" }, w.symbolPanel.Children.OfType<StackPanel>().Select(row => ((TextBlock)row.Children[0]).Text));
        Assert.False(w.bt_tlLogin.IsEnabled);
        Assert.True(w.lb_Log.Logged("Master Login successful"));
    }

    [AvaloniaFact]
    public async Task Follower_login_lists_accounts_and_offers_the_same_symbol_first()
    {
        var w = await LogInBoth();
        Assert.Equal(new[] { "2001", "2002" }, w.flp_SAccounts.Children.OfType<CheckBox>().Select(c => c.Content));
        var combos = w.symbolPanel.Children.OfType<StackPanel>().Select(row => (ComboBox)row.Children[1]).ToList();
        Assert.Equal(new[] { "EURUSD", "XAUUSD", "BTCUSD" }, combos.Select(c => c.SelectedItem));
        Assert.Equal(3, combos[0].ItemCount);
        Assert.True(w.bt_tlLoop.IsEnabled);
        Assert.Equal("Connection Status: Connected", w.tb_connectionstatus.Text);
    }

    [AvaloniaFact]
    public async Task A_refresh_token_the_server_no_longer_takes_logs_both_accounts_in_again_from_the_polling_thread()
    {
        var w = await LogInBoth();
        foreach (var name in new[] { "m_MasterRefreshToken", "m_SlaveRefreshToken" })
            typeof(MainWindow).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(w, "timed-out");
        // As the refresh loops do; the login awaits the new loop it starts, so neither task ends.
        _ = Task.Run(() => w.PingMasterAccountAsync());
        _ = Task.Run(() => w.PingSlaveAccountAsync());
        int Count(ListBox log, string text) => log.Items.Count(line => line!.ToString()!.Contains(text));
        await WaitFor(() => Count(w.lb_Log, "Master Login successful") == 2 && Count(w.lb_SLog, "Slave Login successful") == 2, "both logins again");
        Assert.False(w.lb_Log.Logged("An error occurred") || w.lb_SLog.Logged("An error occurred"));
    }

    [AvaloniaFact]
    public async Task A_new_master_position_is_copied_sized_to_each_follower_as_the_chosen_symbol()
    {
        await Master.Reset();
        await Follower.Reset();
        var w = await LogInBoth();
        foreach (var radio in w.flp_Accounts.Children.OfType<RadioButton>())
            radio.IsChecked = false;
        Click(w.bt_tlLoop);
        Assert.Contains("Please select an account.", Messages());
        Assert.Equal("Start Copying", w.bt_tlLoop.Content);

        w.flp_Accounts.Children.OfType<RadioButton>().First().IsChecked = true;
        var eurusdRow = w.symbolPanel.Children.OfType<StackPanel>().First();
        ((ComboBox)eurusdRow.Children[1]).SelectedItem = "BTCUSD";
        Click(w.bt_tlLoop);
        Assert.Equal("Stop Copying", w.bt_tlLoop.Content);
        Assert.Equal("Connection Status: Copying", w.tb_connectionstatus.Text);
        await Task.Delay(2500);

        // Risk factor 1 on the balance ratio: 5000/10000 and 20000/10000 of the master's 1 lot.
        string position = await Master.Place(EURUSD, "buy", 1, sl: 1.09m, tp: 1.12m);
        await WaitFor(async () => await FollowerPositions() == "0:203:buy:0.5 1:203:buy:2", "the copies");
        string mappings = File.ReadAllText(Path.Combine(Home, "BrivaVan", "DradaNix", "Mappings", FollowerServer + "_positions.json"));
        Assert.Contains($"({position}, 1)", mappings);
        Assert.Contains($"({position}, 2)", mappings);

        await Stop(w);
        Assert.Equal("Start Copying", w.bt_tlLoop.Content);
        Assert.Equal("Connection Status: Connected", w.tb_connectionstatus.Text);
    }

    [AvaloniaFact]
    public async Task SL_TP_changes_partial_and_full_closes_reach_the_copies()
    {
        var w = await StartCopying();
        string position = await Master.Place(EURUSD, "sell", 1, sl: 1.2m, tp: 1.0m);
        await WaitFor(async () => await FollowerPositions() == "0:201:sell:0.5 1:201:sell:2", "the copies");

        await Master.Protect(position, 1.25m, 0.95m);
        await WaitFor(async () => (await Follower.Orders(0)).Concat(await Follower.Orders(1))
            .Count(o => (decimal?)o[10] == 1.25m || (decimal?)o[9] == 0.95m) == 4, "the new SL and TP on both copies");

        await Master.Close(position, 0.4m);
        await WaitFor(async () => await FollowerPositions() == "0:201:sell:0.3 1:201:sell:1.2", "the partial closes");

        await Master.Close(position, 0);
        await WaitFor(async () => await FollowerPositions() == "", "the closes");

        // 0.01 lot sizes to 0 on the first follower, which is skipped, and to 0.02 on the second.
        position = await Master.Place(EURUSD, "buy", 0.01m);
        await WaitFor(async () => await FollowerPositions() == "1:201:buy:0.02", "the copy on the second follower");
        await Master.Close(position, 0);
        await WaitFor(async () => await FollowerPositions() == "", "the close past the first follower");

        // With no follower checked, the close's message comes from a polling thread to the screen.
        position = await Master.Place(EURUSD, "buy", 1);
        await WaitFor(async () => await FollowerPositions() != "", "the copies");
        foreach (var box in w.flp_SAccounts.Children.OfType<CheckBox>())
            box.IsChecked = false;
        await Master.Close(position, 0);
        await WaitFor(() => Messages().Contains("Please select at least one slave account."), "the message from the polling thread");
        await Stop(w);
    }

    [AvaloniaFact]
    public async Task Pending_orders_are_copied_modified_and_cancelled()
    {
        var w = await StartCopying();
        string order = await Master.Place(XAUUSD, "buy", 1, sl: 1900, tp: 2100, type: "limit", entry: 1950);
        static async Task<string> FollowerOrders() => string.Join(" ", (await Follower.Orders(0)).Concat(await Follower.Orders(1))
            .Select(o => $"{o[1]}:{o[5]}:{o[4]}:{(decimal)o[3]!}:{(decimal?)o[9]}:{(decimal?)o[17]}:{(decimal?)o[19]}"));
        await WaitFor(async () => await FollowerOrders() == "202:limit:buy:0.5:1950:1900:2100 202:limit:buy:2:1950:1900:2100", "the copied orders");
        Assert.Contains($"({order}, 2)", File.ReadAllText(Path.Combine(Home, "BrivaVan", "DradaNix", "Mappings", FollowerServer + "_orders.json")));

        await Master.Modify(order, 1940, 1, 1890, 2090);
        await WaitFor(async () => await FollowerOrders() == "202:limit:buy:0.5:1940:1890:2090 202:limit:buy:2:1940:1890:2090", "the modified orders, each follower's size kept");

        await Master.Cancel(order);
        await WaitFor(async () => await FollowerOrders() == "", "the cancelled orders");

        // With the fixed lot left empty, each follower's order fails on its own, logged for that follower.
        w.cb_fixed_lots.IsChecked = true;
        w.nud_fixed_lots.Value = null;
        order = await Master.Place(XAUUSD, "buy", 1, type: "limit", entry: 1950);
        await WaitFor(() => w.lb_SLog.Logged($"Error processing slave account 2001 for master pending order {order}")
            && w.lb_SLog.Logged($"Error processing slave account 2002 for master pending order {order}"), "each follower's error");
        await Stop(w);
    }

    [AvaloniaFact]
    public async Task Each_filter_blocks_its_trades_with_a_log_line()
    {
        var w = await StartCopying();
        async Task Blocked(CheckBox filter, bool value, Func<Task<string>> trade, Func<string, string> line, ListBox? log = null)
        {
            filter.IsChecked = value;
            string id = await trade();
            await WaitFor(() => (log ?? w.lb_SLog).Logged(line(id)), line(id));
            filter.IsChecked = !value;
        }
        await Blocked(w.cb_copy_buy, false, () => Master.Place(EURUSD, "buy", 1), id => $"Buy Order {id} was Ignored Dur to Buy Filter");
        await Blocked(w.cb_copy_sell, false, () => Master.Place(EURUSD, "sell", 1), id => $"Sell Order {id} was Ignored Dur to Sell Filter");
        await Blocked(w.cb_ignore_trades_no_sl, true, () => Master.Place(EURUSD, "buy", 1, tp: 1.2m), id => $"Order {id} was Ignored Dur to No SL Filter");
        await Blocked(w.cb_ignore_trades_no_tp, true, () => Master.Place(EURUSD, "buy", 1, sl: 1m), id => $"Order {id} was Ignored Dur to No TP Filter");
        await Blocked(w.cb_copy_market, false, () => Master.Place(EURUSD, "buy", 1), id => $"Order {id} was Ignored Dur to Market Orders Filter");
        await Blocked(w.cb_copy_pending, false, () => Master.Place(EURUSD, "buy", 1, type: "limit", entry: 1), id => $"Order {id} was Ignored Dur to Pending Orders Filter");
        await Blocked(w.cb_ignore_trades_no_sl, true, () => Master.Place(EURUSD, "buy", 1, type: "stop", entry: 1.3m), id => $"Order {id} was Ignored Dur to No SL Filter");
        w.tb_include_symbols.Text = "XAUUSD, BTCUSD";
        await Blocked(w.cb_include_symbol, true, () => Master.Place(EURUSD, "buy", 1), _ => "Trade not send for EURUSD due to Include Symbol Filter.", w.lb_Log);
        await Blocked(w.cb_include_symbol, true, () => Master.Place(EURUSD, "buy", 1, type: "limit", entry: 1), _ => "EURUSD is not in the Include list.", w.lb_Log);
        w.tb_exclude_symbols.Text = "xauusd, eurusd";
        await Blocked(w.cb_exclude_symbols, true, () => Master.Place(EURUSD, "buy", 1), _ => "Trade not send for EURUSD due to Exclude Symbol Filter.", w.lb_Log);
        await Blocked(w.cb_exclude_symbols, true, () => Master.Place(EURUSD, "buy", 1, type: "limit", entry: 1), _ => "EURUSD is in the Execlude list.", w.lb_Log);
        Assert.Equal("", await FollowerPositions());
        Assert.Empty(await Follower.Orders(0));

        // Without Copy SL and Copy TP the copy carries neither.
        w.cb_copy_sl.IsChecked = w.cb_copy_tp.IsChecked = false;
        await Master.Place(XAUUSD, "buy", 1, sl: 1900, tp: 2100, type: "limit", entry: 1950);
        await WaitFor(async () => (await Follower.Orders(1)).Count == 1, "the copied order");
        Assert.Equal(new[] { "", "" }, new[] { (await Follower.Orders(1))[0][17]!.ToString(), (await Follower.Orders(1))[0][19]!.ToString() });

        // A position with an SL and a TP passes the two Ignore filters and is copied with them.
        w.cb_copy_sl.IsChecked = w.cb_copy_tp.IsChecked = w.cb_ignore_trades_no_sl.IsChecked = w.cb_ignore_trades_no_tp.IsChecked = true;
        await Master.Place(EURUSD, "buy", 1, sl: 1m, tp: 1.2m);
        await WaitFor(async () => await FollowerPositions() == "0:201:buy:0.5 1:201:buy:2", "the copies with SL and TP");
        Assert.Equal(new[] { "limit:1.2", "stop:1" }, (await Follower.Orders(0)).Where(o => o[16]!.Type != Newtonsoft.Json.Linq.JTokenType.Null).Select(o => $"{o[5]}:{o[9]}{o[10]}").Order());
        await Stop(w);
    }

    [AvaloniaFact]
    public async Task Trades_are_copied_only_on_checked_days_and_inside_the_hours()
    {
        var w = await StartCopying();
        var today = new[] { w.cb_trade_sunday, w.cb_trade_monday, w.cb_trade_tuesday, w.cb_trade_wednesday, w.cb_trade_thursday, w.cb_trade_friday, w.cb_trade_saturday }[(int)DateTime.Now.DayOfWeek];
        today.IsChecked = false;
        string id = await Master.Place(EURUSD, "buy", 1);
        await WaitFor(() => w.lb_SLog.Logged($"Order {id} was Ignored Dur to Time Filter"), "the day filter");

        today.IsChecked = w.cb_use_time_filter.IsChecked = true;
        int outside = DateTime.Now.Hour == 23 ? 0 : 23;
        w.nud_trading_start_time.Value = w.nud_trading_end_time.Value = outside;
        id = await Master.Place(EURUSD, "buy", 1, type: "limit", entry: 1);
        await WaitFor(() => w.lb_SLog.Logged($"Order {id} was Ignored Dur to Time Filter"), "the hour filter");
        Assert.Equal("", await FollowerPositions());
        Assert.Empty(await Follower.Orders(0));

        // A start later than the end runs across midnight; this window holds the present hour.
        int hour = DateTime.Now.Hour;
        w.nud_trading_start_time.Value = hour == 0 ? 23 : hour;
        w.nud_trading_end_time.Value = hour == 0 ? 1 : hour - 1;
        id = await Master.Place(EURUSD, "buy", 1);
        string order = await Master.Place(XAUUSD, "buy", 1, type: "limit", entry: 1950);
        await WaitFor(async () => await FollowerPositions() == "0:201:buy:0.5 1:201:buy:2" && (await Follower.Orders(1)).Count == 1, "the copies inside the hours");

        // With the start hour left empty, the new trades fail in their poll; the close and the cancel beside them still reach the copies.
        w.nud_trading_start_time.Value = null;
        await Master.Close(id, 0);
        await Master.Place(EURUSD, "buy", 1);
        await Master.Cancel(order);
        await Master.Place(XAUUSD, "buy", 1, type: "limit", entry: 1950);
        await WaitFor(async () => await FollowerPositions() == "" && (await Follower.Orders(1)).Count == 0, "the close and the cancel beside the failed trades");
        await Stop(w);
    }

    [AvaloniaFact]
    public async Task Log_lines_reach_the_lists_and_files_and_the_buttons_use_the_desktop_opener()
    {
        string bin = Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName, opened = Path.Combine(Home, "opened.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> {opened}\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

        var w = await StartCopying();
        string id = await Master.Place(EURUSD, "buy", 1);
        await WaitFor(() => w.lb_SLog.Logged($"MasterTicket:{id} -> SlaveOrder:"), "the follower log line");
        Assert.True(w.lb_Log.Logged($"Position Opened: TLTicket: {id}"));
        string logs = Path.Combine(Home, "BrivaVan", "DradaNix", "Logs");
        Assert.Contains($"Position Opened: TLTicket: {id}", File.ReadAllText(Path.Combine(logs, $"Master_{DateTime.Now:yyyy-MM-dd}.txt")));
        Assert.Contains($"MasterTicket:{id} -> SlaveOrder:", File.ReadAllText(Path.Combine(logs, $"Slave_{DateTime.Now:yyyy-MM-dd}.txt")));

        Click(w.bt_log);
        Click(w.bt_help);
        Click(w.bt_more);
        await WaitFor(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 3, "the opener");
        Assert.Equal(new[] { logs, "https://brivavan.example/user-guides/", "https://brivavan.example/products/" },
            File.ReadAllLines(opened));
        await Stop(w);
    }

    [AvaloniaFact]
    public async Task Copies_made_before_a_restart_still_follow_the_master()
    {
        var w = await StartCopying();
        string position = await Master.Place(EURUSD, "buy", 1);
        string order = await Master.Place(XAUUSD, "sell", 1, type: "limit", entry: 2100);
        await WaitFor(async () => await FollowerPositions() == "0:201:buy:0.5 1:201:buy:2" && (await Follower.Orders(1)).Count == 1, "the copies");
        await Stop(w);

        w = await LogInBoth();
        Click(w.bt_tlLoop);
        await Task.Delay(2500);
        await Master.Close(position, 0);
        await Master.Cancel(order);
        await WaitFor(async () => await FollowerPositions() == "" && (await Follower.Orders(1)).Count == 0, "the closes after the restart");
        await Stop(w);
    }
}
