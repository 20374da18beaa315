/*
 * Checks sizing, lot filters, trade limits and reversal by changing the window's controls while
 * copying runs. Each test places master trades through Broker and polls the follower positions or
 * the follower log. The expected sizes follow the balances given above. For example, the balance
 * ratio alone turns 1 master lot into 0.5 and 2. Each test starts with StartCopying and ends with
 * Stop, so every test begins from empty accounts.
 */
using Avalonia.Headless.XUnit;
using Xunit;
using static DradaNix.Tests.Harness;

namespace DradaNix.Tests;

/// <summary>
/// The sizing, limit and reverse rules the copies rest on, through the running window. Balances:
/// master 10000, followers 5000 and 20000; the follower's XAUUSD has a lot step and minimum of 0.1.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// These are the master's instrument ids. The expected follower rows show the same symbols as
    /// 201, 202 and 203.
    /// </summary>
    const int EURUSD = 101, XAUUSD = 102, BTCUSD = 103;

    [AvaloniaFact]
    public async Task Fixed_lots_win_over_risk_factor_which_wins_over_the_multiplier_after_the_signal_delay()
    {
        var w = await StartCopying();
        w.cb_fixed_lots.IsChecked = true;
        w.nud_fixed_lots.Value = 0.3m;
        w.cb_signal_delay.IsChecked = true;
        // With a 3000 ms delay, the follower copies may not appear sooner than three seconds after
        // the master's order.
        w.nud_signal_delay.Value = 3000;
        var placed = DateTime.Now;
        await Master.Place(EURUSD, "buy", 1);
        await WaitFor(async () => await FollowerPositions() == "0:201:buy:0.3 1:201:buy:0.3", "fixed lots");
        Assert.True(DateTime.Now - placed >= TimeSpan.FromSeconds(3), "the signal delay");
        // An empty delay field delays nothing: the open and the close are copied.
        w.nud_signal_delay.Value = null;
        string undelayed = await Master.Place(EURUSD, "sell", 1);
        await WaitFor(async () => await FollowerPositions() == "0:201:buy:0.3 0:201:sell:0.3 1:201:buy:0.3 1:201:sell:0.3", "the copies with an empty delay");
        await Master.Close(undelayed, 0);
        await WaitFor(async () => await FollowerPositions() == "0:201:buy:0.3 1:201:buy:0.3", "the closes with an empty delay");
        w.cb_signal_delay.IsChecked = false;

        w.cb_fixed_lots.IsChecked = false;
        w.cb_lot_multiplier.IsChecked = true;
        w.nud_lot_multiplier.Value = 1.5m;
        // The risk factor box is not set here, so the test relies on it being checked from the
        // start. With fixed lots off, it wins over the multiplier.
        w.nud_risk_factor.Value = 2;
        await Master.Place(BTCUSD, "buy", 1);
        // 1 lot × 5000/10000 × 2 gives 1, and 1 × 20000/10000 × 2 gives 4. The trailing space
        // rules out a match on 1.5, and EndsWith works because account 1's instrument 203 row
        // sorts last.
        await WaitFor(async () => (await FollowerPositions()).Contains("0:203:buy:1 ") && (await FollowerPositions()).EndsWith("1:203:buy:4"), "risk factor on the balance ratio");

        w.cb_risk_factor.IsChecked = false;
        await Master.Place(XAUUSD, "buy", 1);
        // With the risk factor off, the multiplier 1.5 gives 1.5 lots on both accounts, whatever
        // their balances.
        await WaitFor(async () => await FollowerPositions() == "0:201:buy:0.3 0:202:buy:1.5 0:203:buy:1 1:201:buy:0.3 1:202:buy:1.5 1:203:buy:4", "the lot multiplier");
        await Stop(w);
    }

    [AvaloniaFact]
    public async Task Lots_snap_to_the_step_and_the_filters_and_round_up_apply()
    {
        var w = await StartCopying();
        w.cb_risk_factor.IsChecked = false;
        w.cb_lot_multiplier.IsChecked = true;
        // Without the risk factor, 0.27 lots go to the multiplier at its starting value and snap
        // to the 0.1 step as 0.3.
        await Master.Place(XAUUSD, "buy", 0.27m);
        await WaitFor(async () => await FollowerPositions() == "0:202:buy:0.3 1:202:buy:0.3", "the snapped lots");

        // 0.04 lots snap to 0 on the 0.1 step, so only the log line appears.
        string tiny = await Master.Place(XAUUSD, "buy", 0.04m);
        await WaitFor(() => w.lb_SLog.Logged($"Calculated slave lot size is 0 for master {tiny}"), "the zero size");
        w.cb_round_up.IsChecked = true;
        await Master.Place(XAUUSD, "sell", 0.04m);
        // Round-up lifts the same 0.04 to the broker minimum of 0.1.
        await WaitFor(async () => (await FollowerPositions()).Contains("0:202:sell:0.1"), "the round-up to the broker minimum");

        // With no sizing method checked, each follower's message is followed by no trade, even with round-up.
        w.cb_lot_multiplier.IsChecked = false;
        string unsized = await Master.Place(XAUUSD, "buy", 1);
        // These are the follower AccNums "1" and "2". Each message box must be closed before that
        // account's log line can appear.
        foreach (var accNum in new[] { 1, 2 })
        {
            await WaitFor(() => Messages().Contains("Select One Of The Risk Managements To Open Trades"), "the sizing message");
            CloseMessage("Select One Of The Risk Managements To Open Trades");
            await WaitFor(() => w.lb_SLog.Logged($"Calculated slave lot size is 0 for master {unsized} on slave {accNum}"), "no trade");
        }
        w.cb_lot_multiplier.IsChecked = true;

        w.cb_min_lots_to_copy.IsChecked = true;
        // The multiplier turns 0.3 master lots into 0.3, which is below 0.5, so the trade is
        // ignored.
        w.nud_min_lots_to_copy.Value = 0.5m;
        await Master.Place(XAUUSD, "buy", 0.3m);
        await WaitFor(() => w.lb_SLog.Logged("Trade Ignored As Lot Size Is Below Min Lot Size Filter"), "the min lot filter");
        w.cb_max_lots_to_copy.IsChecked = true;
        w.nud_max_lots_to_copy.Value = 1;
        // 2 lots pass the minimum of 0.5 but exceed the maximum of 1.
        await Master.Place(XAUUSD, "buy", 2);
        await WaitFor(() => w.lb_SLog.Logged("Trade Ignored As Lot Size Is Above Max Lot Size Filter"), "the max lot filter");
        // Only the 0.27 and round-up copies remain. The zero-sized, unsized and filtered trades
        // left no position.
        Assert.Equal("0:202:buy:0.3 0:202:sell:0.1 1:202:buy:0.3 1:202:sell:0.1", await FollowerPositions());
        await Stop(w);
    }

    [AvaloniaFact]
    public async Task Max_trades_in_all_and_per_symbol_count_the_followers_open_positions()
    {
        var w = await StartCopying();
        w.cb_max_trades_to_copy.IsChecked = true;
        w.nud_max_trades_to_copy.Value = 1;
        await Master.Place(EURUSD, "buy", 1);
        // The starting balance-ratio sizing gives 0.5 and 2.
        await WaitFor(async () => await FollowerPositions() == "0:201:buy:0.5 1:201:buy:2", "the first copies");
        await Master.Place(XAUUSD, "buy", 1);
        await WaitFor(() => w.lb_SLog.Logged("Positions Max Reached for account 2002, Position will not open"), "the limit in all");

        w.cb_max_trades_to_copy.IsChecked = false;
        w.cb_max_trades_per_symbol_to_copy.IsChecked = true;
        w.nud_max_trades_to_copy_per_symbol.Value = 1;
        await Master.Place(EURUSD, "sell", 1);
        await WaitFor(() => w.lb_SLog.Logged("Positions Max Reached for account 2001 for symbol EURUSD"), "the limit per symbol");
        // The per-symbol limit counts only EURUSD, so XAUUSD is copied. The earlier XAUUSD buy was
        // refused on both accounts, as its absence here shows.
        await Master.Place(XAUUSD, "sell", 1);
        await WaitFor(async () => await FollowerPositions() == "0:201:buy:0.5 0:202:sell:0.5 1:201:buy:2 1:202:sell:2", "the copy of another symbol");
        await Stop(w);
    }

    [AvaloniaFact]
    public async Task Copy_reverse_flips_positions_and_orders_and_swaps_their_SL_and_TP()
    {
        var w = await StartCopying();
        w.cb_copy_reverse.IsChecked = true;
        await Master.Place(EURUSD, "buy", 1, sl: 1.09m, tp: 1.12m);
        await WaitFor(async () => await FollowerPositions() == "0:201:sell:0.5 1:201:sell:2", "the reversed copies");
        // The master's buy with SL 1.09 and TP 1.12 becomes a sell, so the follower's exit orders
        // are a limit at 1.09 and a stop at 1.12.
        await WaitFor(async () => (await Follower.Orders(1)).Select(o => $"{o[5]}:{o[9]}{o[10]}").Order().SequenceEqual(new[] { "limit:1.09", "stop:1.12" }),
            "the swapped SL and TP");

        await Master.Place(XAUUSD, "buy", 1, sl: 1900, tp: 2100, type: "limit", entry: 1950);
        // A buy limit at 1950 with SL 1900 and TP 2100 becomes a sell stop at 1950, with 2100 and
        // 1900 in columns 17 and 19.
        await WaitFor(async () => (await Follower.Orders(0)).Any(o => $"{o[4]}:{o[5]}:{o[10]}:{o[17]}:{o[19]}" == "sell:stop:1950:2100:1900"), "the reversed order");
        await Stop(w);
    }
}
