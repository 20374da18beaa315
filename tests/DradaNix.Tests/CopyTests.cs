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
    public async Task J5_Master_login_lists_accounts_and_symbols_and_unlocks_the_follower_login()
    {
        var w = Open();
        w.tb_tlEmail.Text = "master@example.com";
        w.tb_tlPassword.Text = "";
        Click(w.bt_tlLogin);
        await WaitFor(() => Messages().Contains("Please fill all fields and try again"), "the empty field message");
        Assert.True(w.bt_tlLogin.IsEnabled);

        w.tb_tlPassword.Text = "master-pass";
        w.tb_tlServer.Text = MasterServer;
        Click(w.bt_tlLogin);
        await WaitFor(() => w.bt_StlLogin.IsEnabled, "the master login");
        Assert.Equal(new[] { "1001" }, w.flp_Accounts.Children.OfType<RadioButton>().Select(r => r.Content));
        Assert.Equal(new[] { "EURUSD", "XAUUSD", "BTCUSD" }, w.symbolPanel.Children.OfType<StackPanel>().Select(row => ((TextBlock)row.Children[0]).Text));
        Assert.False(w.bt_tlLogin.IsEnabled);
        Assert.True(w.lb_Log.Logged("Master Login successful"));
    }

    [AvaloniaFact]
    public async Task J6_Follower_login_lists_accounts_and_offers_the_same_symbol_first()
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
    public async Task J7_J8_J9_A_new_master_position_is_copied_sized_to_each_follower_as_the_chosen_symbol()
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
    public async Task J10_J11_J12_SL_TP_changes_partial_and_full_closes_reach_the_copies()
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
        await Stop(w);
    }

    [AvaloniaFact]
    public async Task J13_J14_J15_Pending_orders_are_copied_modified_and_cancelled()
    {
        var w = await StartCopying();
        string order = await Master.Place(XAUUSD, "buy", 1, sl: 1900, tp: 2100, type: "limit", entry: 1950);
        static async Task<string> FollowerOrders() => string.Join(" ", (await Follower.Orders(0)).Concat(await Follower.Orders(1))
            .Select(o => $"{o[1]}:{o[5]}:{o[4]}:{(decimal)o[3]!}:{(decimal?)o[9]}:{(decimal?)o[17]}:{(decimal?)o[19]}"));
        await WaitFor(async () => await FollowerOrders() == "202:limit:buy:0.5:1950:1900:2100 202:limit:buy:2:1950:1900:2100", "the copied orders");
        Assert.Contains($"({order}, 2)", File.ReadAllText(Path.Combine(Home, "BrivaVan", "DradaNix", "Mappings", FollowerServer + "_orders.json")));

        await Master.Modify(order, 1940, 1, 1890, 2090);
        await WaitFor(async () => (await FollowerOrders()).Split(' ').All(o => o.EndsWith(":1940:1890:2090")), "the modified orders");

        await Master.Cancel(order);
        await WaitFor(async () => await FollowerOrders() == "", "the cancelled orders");
        await Stop(w);
    }
}
