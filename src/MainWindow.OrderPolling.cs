/*
 * Polls the selected master account's orders and turns the differences between two polls into copy
 * actions. GetOpenOrders reads the checked account from the UI, fetches its orders and keeps the
 * non-market ones as JObjects keyed by ticket. It passes these, with the previous snapshot, to
 * CompareOrders, which treats a new ticket as opened, a changed one as modified and a vanished one
 * as closed, after applying the copy-option check boxes. Two fields carry state between polls:
 * previousOrders, replaced only after a comparison, and orderInitialize, false through the first
 * comparison so orders already open become the baseline. Controls are read through
 * Dispatcher.UIThread so these methods can run away from the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DradaNix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs one poll. Any early return or non-success status leaves previousOrders as it was,
        /// so the next successful poll is compared against the last good snapshot.
        /// </summary>
        private async Task GetOpenOrders()
        {
            // Network, parse and indexing errors all end the poll here; they are written to the
            // master log, and previousOrders is left unchanged.
            try
            {
                // Find the selected RadioButton
                var selectedRadioButton = await Dispatcher.UIThread.InvokeAsync(() =>
                    flp_Accounts.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true));

                // When no account is selected, nothing is polled; this is the normal state before
                // the user picks an account.
                if (selectedRadioButton == null)
                {
                    return;
                }

                // The Tag is read through the dispatcher as well, because the button is a UI
                // control.
                var selectedAccountId = await Dispatcher.UIThread.InvokeAsync(() =>
                    selectedRadioButton.Tag?.ToString());

                if (string.IsNullOrEmpty(selectedAccountId))
                {
                    return;
                }

                // Get account info
                if (!accountsInfo.TryGetValue(selectedAccountId, out var selectedAccount))
                    return;

                // The URL carries the account id, while the accNum header comes from the entry
                // that GetAccountMetrics stored for that id.
                string accNum = selectedAccount["accNum"];
                string url = $"https://{masterDemoOrLive}/backend-api/trade/accounts/{selectedAccountId}/orders";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Authorization", "Bearer " + m_MasterAccessToken);
                request.Headers.Add("accNum", accNum);

                var response = await client.SendAsync(request);
                string jsonResponse = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // Parse the JSON response
                    JObject ordersData = JObject.Parse(jsonResponse);
                    // If d is missing, the second indexer throws and the poll ends in the catch.
                    // If orders is missing or is not an array, the result is null.
                    var orders = ordersData["d"]["orders"] as JArray;
                    // A null list clears the pending-order store, using positionslog, and returns
                    // without comparing. An empty array clears it too but carries on, so every
                    // ticket in previousOrders is then treated as closed.
                    if (orders == null)
                    {                        
                        EmptyPendingOrders(positionslog);
                        return;
                    }
                    else if (!orders.Any())
                    {                    
                        // No orders received, empty pending orders
                        EmptyPendingOrders(positionslog);
                    }

                    // Create a dictionary to hold the current orders from JSON parsing
                    Dictionary<string, JObject> currentOrders = new Dictionary<string, JObject>();

                    // Parse the orders list
                    foreach (var order in orders)
                    {
                        // Each order is a positional array, and index 5 holds its type. Market
                        // orders are skipped, so only non-market orders ever reach the snapshot.
                        string orderType = order[5]?.ToString() ?? string.Empty;
                        if (orderType.Equals("market", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Tickets are the snapshot keys. Two orders with the same ticket text keep
                        // only the later one, and orders without a ticket share the key 0.
                        string ticket = order[0]?.ToString() ?? "0"; // Use the ticket number as the key
                        // Entry prefers index 10, falls back to index 9 and then to 0: with index
                        // 10 null and index 9 at 1.2345, Entry becomes 1.2345. Every field here,
                        // Time included, takes part in the DeepEquals check in CompareOrders.
                        JObject orderInfo = new JObject
                        {
                            ["TLTicket"] = order[0]?.ToString() ?? "0",
                            ["symbol"] = order[1]?.ToObject<long>() ?? 0,
                            ["accountId"] = order[2]?.ToString() ?? string.Empty,
                            ["Side"] = order[4]?.ToString() ?? string.Empty,
                            ["Volume"] = order[3]?.ToObject<double>() ?? 0,
                            ["Entry"] = order[10]?.ToObject<double?>() ?? order[9]?.ToObject<double?>() ?? 0,
                            ["SL"] = order[17]?.ToObject<double?>() ?? 0,
                            ["TP"] = order[19]?.ToObject<double?>() ?? 0,
                            ["Time"] = order[13]?.ToObject<long?>() ?? 0,
                            ["MT5Ticket"] = order[14]?.ToObject<long?>() ?? 0,
                            ["PositionID"] = order[16].ToObject<long?>() ?? 0
                        };
                        // The raw type and side tokens are kept as well. CompareOrders reads these
                        // lower-case keys for the side and type strings it passes on, and uses the
                        // Side key only for the buy flag.
                        orderInfo["type"] = order[5];
                        orderInfo["side"] = order[4];

                        currentOrders[ticket] = orderInfo; // Add the order to the dictionary
                    }

                    // Compare the current orders with the previous orders
                    await CompareOrders(previousOrders, currentOrders);

                    // Update the previous orders with the current orders                
                    previousOrders = new Dictionary<string, JObject>(currentOrders);
                }
            }
            catch (Exception ex)
            {
                LogMessage("Error in GetOpenOrders: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a text summary of what was detected. GetOpenOrders awaits the call but discards
        /// the text.
        /// </summary>
        private async Task<string> CompareOrders(Dictionary<string, JObject> oldOrders, Dictionary<string, JObject> newOrders)
        {
            StringBuilder updateMessage = new StringBuilder();

            try
            {
                foreach (var newOrder in newOrders)
                {
                    try
                    {
                        // A PositionID above zero ties the order to an open position; such orders
                        // are never opened, modified or closed here.
                        long positionId = newOrder.Value["PositionID"]?.ToObject<long>() ?? 0;
                        bool isOrderPartOfPosition = positionId > 0;

                        string symbol = newOrder.Value["symbol"]?.ToString();

                        // Get the number value for side (BUY or SELL)
                        long orderType = newOrder.Value["Side"]?.ToString() == "buy" ? 1 : 0;  // Determine if it's a buy order

                        // The buy flag above is 1 only for a Side of exactly buy; sell, other
                        // casing or a missing side all give 0. A missing volume, SL, TP or entry
                        // becomes 0.
                        double lotsize = newOrder.Value["Volume"]?.ToObject<double>() ?? 0;
                        double sl = newOrder.Value["SL"]?.ToObject<double>() ?? 0;
                        double tp = newOrder.Value["TP"]?.ToObject<double>() ?? 0;
                        double entry = newOrder.Value["Entry"]?.ToObject<double>() ?? 0;
                        // A ticket that is not numeric throws here, which skips this order in the
                        // catch below.
                        ulong ticketNo = newOrder.Value["TLTicket"]?.ToObject<ulong>() ?? 0;

                        string side = newOrder.Value["side"]?.ToString();
                        string type = newOrder.Value["type"]?.ToString();

                        // Reverse copy flips the side, turns limit into stop and every other type
                        // into limit, and swaps SL with TP. Example: a buy limit with SL 1.10 and
                        // TP 1.20 becomes a sell stop with SL 1.20 and TP 1.10. The buy flag in
                        // orderType keeps its unreversed value.
                        if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_reverse.IsChecked ?? false))
                        {
                            side = side == "buy" ? "sell" : "buy";
                            type = type == "limit" ? "stop" : "limit";
                            sl = newOrder.Value["TP"]?.ToObject<double>() ?? 0;
                            tp = newOrder.Value["SL"]?.ToObject<double>() ?? 0;
                        }

                        // These checks run after the reverse swap, so cb_copy_sl decides the value
                        // that ended up as SL. IsChecked is a bool?, and only an explicit false
                        // clears the value; an indeterminate box keeps it.
                        if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_sl.IsChecked) == false)
                        {
                            sl = 0;
                        }

                        if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_tp.IsChecked) == false)
                        {
                            tp = 0;
                        }

                        // A ticket missing from the last snapshot is new. trigger starts true, and
                        // each filter below is still checked after an earlier one has failed, so
                        // one order may log several reasons.
                        if (!oldOrders.ContainsKey(newOrder.Key))
                        {
                            if (!isOrderPartOfPosition)
                            {
                                // Default Trigger
                                bool trigger = true;                            

                                // copy buy 
                                if (side == "buy" && await Dispatcher.UIThread.InvokeAsync(() => cb_copy_buy.IsChecked) == false)
                                {
                                    trigger = false;
                                    LogMessageSlave($"Buy Order {ticketNo} was Ignored Dur to Buy Filter");
                                }

                                // copy sell  
                                if (side == "sell" && await Dispatcher.UIThread.InvokeAsync(() => cb_copy_sell.IsChecked) == false)
                                {
                                    trigger = false;
                                    LogMessageSlave($"Sell Order {ticketNo} was Ignored Dur to Sell Filter");
                                }                            

                                // ignore no sl trades                      
                                if (sl == 0 && await Dispatcher.UIThread.InvokeAsync(() => cb_ignore_trades_no_sl.IsChecked) == true)
                                {
                                    trigger = false;
                                    LogMessageSlave($"Order {ticketNo} was Ignored Dur to No SL Filter");
                                }

                                // ignore no tp trades
                                if (tp == 0 && await Dispatcher.UIThread.InvokeAsync(() => cb_ignore_trades_no_tp.IsChecked) == true)
                                {
                                    trigger = false;
                                    LogMessageSlave($"Order {ticketNo} was Ignored Dur to No TP Filter");
                                }                            

                                // ignore pending orders
                                if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_pending.IsChecked) == false)
                                {
                                    trigger = false;
                                    LogMessageSlave($"Order {ticketNo} was Ignored Dur to Pending Orders Filter");
                                }

                                // IsTradingAllowed is awaited for each new order, whatever the
                                // filters above have decided.
                                if (!await IsTradingAllowed())
                                {                                
                                    trigger = false;
                                    LogMessageSlave($"Order {ticketNo} was Ignored Dur to Time Filter");
                                }

                                // Include/exclude symbol check
                                string mastersSymbolName = await GetMasterSymbolNameById(symbol);

                                if (await Dispatcher.UIThread.InvokeAsync(() => cb_include_symbol.IsChecked == true))
                                {
                                    string includeText = await Dispatcher.UIThread.InvokeAsync(() => tb_include_symbols.Text);
                                    // The includeList field is overwritten for every order.
                                    includeList = SplitStringToList(includeText);

                                    // The box text is split afresh for each order, and names are
                                    // compared case-insensitively through ToLower. With the
                                    // include box ticked, a symbol that is not in the list is
                                    // blocked.
                                    bool isSymbolIncluded = includeList.Any(s => s.ToLower() == mastersSymbolName.ToLower());
                                    if (!isSymbolIncluded)
                                    {
                                        LogMessage($"{mastersSymbolName} is not in the Include list.");
                                        trigger = false;
                                    }
                                }

                                // Include and exclude can both be on; a symbol then has to be in
                                // the include list and absent from the exclude list.
                                if (await Dispatcher.UIThread.InvokeAsync(() => cb_exclude_symbols.IsChecked == true))
                                {
                                    string excludeText = await Dispatcher.UIThread.InvokeAsync(() => tb_exclude_symbols.Text);
                                    excludeList = SplitStringToList(excludeText);

                                    bool isSymbolExcluded = excludeList.Any(s => s.ToLower() == mastersSymbolName.ToLower());
                                    if (isSymbolExcluded)
                                    {
                                        LogMessage($"{mastersSymbolName} is in the Execlude list.");
                                        trigger = false;
                                    }
                                }

                                // Trigger further events
                                if (trigger == true && orderInitialize == true)
                                {
                                    // OrderOpened runs only when every filter has passed and a
                                    // first comparison has already finished. On that first
                                    // comparison, orders already present are only recorded.
                                    OrderOpened(symbol, orderType, lotsize, sl, tp, entry, ticketNo, side, type);                                
                                }

                                // The open line is added even for orders that were filtered out or
                                // only recorded as baseline.
                                updateMessage.AppendLine($"Order open: {newOrder.Value.ToString(Formatting.None)}");
                            }
                        }
                        else if (!JToken.DeepEquals(oldOrders[newOrder.Key], newOrder.Value) && !isOrderPartOfPosition && orderInitialize == true)
                        {
                            // A known ticket counts as modified when its stored JObject differs
                            // from the new one in any field. The comparison uses the raw values,
                            // while OrderModify receives the values after the reverse and SL/TP
                            // options. The new-order filters are not applied here.
                            OrderModify(symbol, sl, tp, lotsize, orderType, ticketNo, entry, side, type);                        
                            updateMessage.AppendLine($"Modify Order: {newOrder.Value.ToString(Formatting.None)}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // One failing order is logged and skipped; the others in this pass are still handled.
                        await Dispatcher.UIThread.InvokeAsync(() => LogMessage("Error in CompareOrders: " + ex.Message));
                    }
                }

                // Second pass: tickets in the old snapshot but not in the new one are closes.
                // Whether an order is linked to a position is read from the old snapshot, because
                // the order no longer exists in the new one.
                foreach (var oldOrder in oldOrders)
                {
                    try
                    {
                        long positionId = oldOrder.Value["PositionID"]?.ToObject<long>() ?? 0;
                        bool isOrderPartOfPosition = positionId > 0;                    

                        string symbol = oldOrder.Value["symbol"]?.ToString();
                        ulong ticketNo = oldOrder.Value["TLTicket"]?.ToObject<ulong>() ?? 0;

                        if (!newOrders.ContainsKey(oldOrder.Key) && !isOrderPartOfPosition && orderInitialize == true)
                        {
                            OrderClosed(symbol, ticketNo);
                            updateMessage.AppendLine($"Close Order: {oldOrder.Value.ToString(Formatting.None)}");
                            // Waits 1100 ms after each closed order inside the same poll, as
                            // ComparePositions does after each vanished position.
                            await Task.Delay(1100);
                        }
                    }
                    catch (Exception ex)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => LogMessage("Error in CompareOrders: " + ex.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                // Each order's own failure is caught in its loop above; orderInitialize is still
                // set below.
                await Dispatcher.UIThread.InvokeAsync(() => LogMessage("Error in CompareOrders: " + ex.Message));
            }

            // Set after both passes even when one of them threw, so the first call always ends the
            // baseline phase.
            orderInitialize = true;
            return updateMessage.ToString();
        }



    }
}
