/*
 * Copies trades from a master trading account to one or more slave accounts through the backend's
 * REST endpoints. SendPendingOrder places one master pending order on every checked slave account.
 * It records each slave order id in pendingOrders, keyed by master ticket and slave account
 * number, and saves that map to a file. StartPositionLoop starts two fire-once 1100 ms timers that
 * re-arm themselves; the position timer runs GetOpenPositions, which turns the master's position
 * rows into JObject snapshots and passes the previous and current snapshot to ComparePositions.
 * ComparePositions applies the copy options and filters, then calls PositionOpened,
 * PositionModified, PositionPartiallyClosed or PositionClosed, while positionInitialize keeps the
 * first pass from copying anything. Most controls are read through Dispatcher.UIThread because
 * this code runs on timer threads.
 */
using Avalonia.Controls;
using Avalonia.Threading;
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
        /// Places a copy of one master pending order on every checked slave account. The master
        /// instrument id is resolved to the slave route and instrument once, before the loop, and
        /// if either is missing nothing is sent. Each account runs in its own try, so a failure on
        /// one is logged and the others still get the order. Side, type and the SL and TP levels
        /// are sent as given; only the quantity is recalculated per account.
        /// </summary>
        private async Task SendPendingOrder(string masterTradableInstrumentId, long orderType, double lotSize, double stopLoss, double takeProfit, double entryPrice, ulong masterTicketNo, string side, string type)
        {
            // Exceptions from the shared lookups end the whole call and are logged by the outer
            // catch. This includes a FormatException from int.Parse on a non-numeric route or
            // instrument id.
            try
            {
                string slaveRouteId = await GetSlaveSymbolRouteByMasterId(masterTradableInstrumentId);
                // The master route is only an input to GetSlaveLotSize further down.
                string masterRouteId = GetMasterSymbolRouteById(masterTradableInstrumentId);
                if (string.IsNullOrEmpty(slaveRouteId))
                {
                    LogMessageSlave("Could not find slave route for master symbol ID " + masterTradableInstrumentId + ". Cannot send pending order.", "");
                    return;
                }

                // The order body needs routeId and tradableInstrumentId as JSON numbers, hence the
                // parse from the lookup strings.
                int routeId = int.Parse(slaveRouteId);

                string slaveSymbolId = await GetSlaveSymbolIdByMasterId(masterTradableInstrumentId);
                if (string.IsNullOrEmpty(slaveSymbolId))
                {
                    LogMessageSlave("Could not find slave symbol ID for master symbol ID " + masterTradableInstrumentId + ". Cannot send pending order.", "");
                    return;
                }

                int tradableInstrumentId = int.Parse(slaveSymbolId);

                string mastersSymbolName = await GetMasterSymbolNameById(masterTradableInstrumentId);
                // The slave name is looked up with the parsed id turned back into text, so an id
                // given as "007" is passed on as "7".
                string slaveSymbolName = await GetSlaveSymbolNameById(tradableInstrumentId.ToString());

                // Avalonia controls may only be read on the UI thread, so the checked slave boxes
                // are collected there into a list that this method can loop over afterwards.
                List<CheckBox>? checkedCheckboxes = await Dispatcher.UIThread.InvokeAsync(() =>
                    flp_SAccounts.Children
                        .OfType<CheckBox>()
                        .Where(cb => cb.IsChecked == true)
                        .ToList()
                );

                // With no slave account checked, the user is told and nothing is sent.
                if (checkedCheckboxes == null || !checkedCheckboxes.Any())
                {
                    await Dispatcher.UIThread.InvokeAsync(() => ShowMessageBox("Please select at least one slave account."));
                    return;
                }

                foreach (var checkBox in checkedCheckboxes)
                {
                    try
                    {
                        // Each checkbox's Tag holds the slave account id, which is both the key
                        // into slaveAccountsInfo and the id in the order URL.
                        string? accountId = await Dispatcher.UIThread.InvokeAsync(() => checkBox.Tag?.ToString());

                        if (!slaveAccountsInfo.TryGetValue(accountId, out var accountDetails))
                        {
                            await Dispatcher.UIThread.InvokeAsync(() => ShowMessageBox("Slave account information not found for ID: " + accountId));
                            LogMessageSlave("Slave account information not found for ID: " + accountId, "");
                            continue;
                        }

                        // accNum is the account number sent in the accNum header, and it is the
                        // second half of the pendingOrders key, not the account id.
                        string accountNumber = accountDetails["accNum"];

                        // This check makes a repeat call for the same master ticket do nothing on
                        // accounts that already hold a copy, so the order is never placed twice on
                        // one account.
                        if (pendingOrders.ContainsKey((masterTicketNo, accountNumber)))
                        {
                            LogMessageSlave($"Master pending order {masterTicketNo} is already mapped to slave account {accountNumber}. Skipping duplicate copy.", "");
                            continue;
                        }

                        // The master account is read again for each slave. While none is selected,
                        // every slave is skipped, because the lot size depends on the master
                        // account.
                        var selectedRadioButton = await Dispatcher.UIThread.InvokeAsync(() =>
                            flp_Accounts.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.IsChecked == true)
                        );

                        if (selectedRadioButton == null)
                        {
                            LogMessageSlave("No master account selected. Cannot determine lot size for pending order.", "");
                            continue;
                        }
                        string masterAccountId = await Dispatcher.UIThread.InvokeAsync(() => selectedRadioButton.Tag?.ToString());
                        // GetSlaveLotSize turns the master's lot size into the quantity for this
                        // slave account and returns it as text; lotSize.ToString() formats with
                        // the current culture.
                        string slaveLotSize = await GetSlaveLotSize(masterTradableInstrumentId, masterRouteId, mastersSymbolName, tradableInstrumentId.ToString(), slaveRouteId, slaveSymbolName, lotSize.ToString(), masterAccountId, accountId);
                        // Only the exact string "0" counts as a zero size; it skips this account
                        // without sending.
                        if (slaveLotSize == "0")
                        {
                            LogMessageSlave($"Calculated slave lot size is 0 for master pending order {masterTicketNo} on slave {accountNumber}. Skipping.", "");
                            continue;
                        }

                        // The order is posted to the slave account's orders endpoint on the host
                        // held in slaveDemoOrLive.
                        string orderUrl = $"https://{slaveDemoOrLive}/backend-api/trade/accounts/{accountId}/orders";
                        // For a limit order, price carries entryPrice and stopPrice is null; for a
                        // stop order, price is 0 and stopPrice carries entryPrice. For example,
                        // type "stop" with entryPrice 1.2345 sends price 0 and stopPrice 1.2345.
                        // SL and TP are sent as absolute prices only when above 0; otherwise they
                        // and their type fields go as JSON null. Validity GTC keeps the order
                        // until it is cancelled.
                        var content = new StringContent(new JObject
                        {
                            { "price", type == "limit" ? entryPrice : 0 },
                            { "qty", slaveLotSize },
                            { "routeId", routeId },
                            { "side", side },
                            { "stopLoss", stopLoss > 0 ? (JToken)stopLoss : null },
                            { "stopLossType", stopLoss > 0 ? "absolute" : null },
                            { "stopPrice", type == "stop" ? (JToken)entryPrice : null },
                            { "takeProfit", takeProfit > 0 ? (JToken)takeProfit : null },
                            { "takeProfitType", takeProfit > 0 ? "absolute" : null },
                            { "tradableInstrumentId", tradableInstrumentId },
                            { "type", type },
                            { "validity", "GTC" }
                        }.ToString(), Encoding.UTF8, "application/json");

                        // The headers go on this request alone, since the shared client is used by
                        // other calls at the same time and accNum differs per account.
                        var request = new HttpRequestMessage(HttpMethod.Post, orderUrl) { Content = content };
                        request.Headers.Add("Authorization", "Bearer " + m_SlaveAccessToken);
                        request.Headers.Add("accNum", accountNumber);

                        try
                        {
                            // The inner try keeps network and response-parsing errors for this
                            // request apart from errors in the preparation above; both are logged
                            // and the loop goes on.
                            var response = await client.SendAsync(request);
                            string result = await response.Content.ReadAsStringAsync();

                            if (response.IsSuccessStatusCode)
                            {
                                // On success, the slave order id is read from d.orderId in the
                                // response body.
                                JObject json = JObject.Parse(result);
                                string? slaveOrderId = json["d"]?["orderId"]?.ToString();

                                if (!string.IsNullOrEmpty(slaveOrderId))
                                {
                                    // The mapping lets later steps find the slave order for this
                                    // master ticket and account. The map is written to orderslog
                                    // after every new entry, so the file stays in step with
                                    // memory.
                                    pendingOrders[(masterTicketNo, accountNumber)] = (slaveOrderId, masterTicketNo);
                                    SavePendingOrdersToFile(orderslog);
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        LogMessageSlave($"Pending Order Sent Successfully for {accountId}. MasterTicket: {masterTicketNo} -> SlaveOrder: {slaveOrderId}", "");
                                    });
                                }
                                else
                                {
                                    // A success answer without an order id stores no mapping, so a
                                    // later call for the same ticket will try this account again.
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        LogMessageSlave($"Slave Order ID not found for master pending order {masterTicketNo} on account {accountId}", "");
                                    });
                                }
                            }
                            else
                            {
                                // A failed request logs the HTTP status code and the response
                                // body.
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    LogMessageSlave($"Failed to send pending order for master {masterTicketNo} to account {accountId} | Code: {(int)response.StatusCode} | {result}", "");
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                LogMessageSlave($"Error sending pending order for master {masterTicketNo} to account {accountId}: {ex.Message}", "");
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // This catch covers errors before the request is built, such as a failed
                        // lookup; it reads the Tag again on the UI thread only for the log line.
                        string currentCheckboxTag = "Unknown";
                        if (checkBox != null)
                        {
                            currentCheckboxTag = await Dispatcher.UIThread.InvokeAsync(() => checkBox.Tag?.ToString() ?? "NullTag");
                        }
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            LogMessageSlave($"Error processing slave account {currentCheckboxTag} for master pending order {masterTicketNo}: {ex.Message}", "");
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    LogMessageSlave($"An error occurred in SendPendingOrder for master ticket {masterTicketNo}: {ex.Message}", "");
                });
            }
        }

        /// <summary>
        /// Stores the slave order for a master ticket and slave account, replacing any entry for
        /// the same pair. Unlike SendPendingOrder, it does not write the map to a file.
        /// </summary>
        private void AddPendingOrder(ulong ticketNo, string accountNumber, string orderId, ulong ticketNo2)
        {
            pendingOrders[(ticketNo, accountNumber)] = (orderId, ticketNo2);
        }

        /// <summary>
        /// Same store-or-replace for filled positions, keyed by master position id and slave
        /// account number in positionMappings.
        /// </summary>
        private void AddPositionMapping(ulong masterPositionId, string accountNumber, string orderId, ulong ticketNo)
        {
            positionMappings[(masterPositionId, accountNumber)] = (orderId, ticketNo);
        }

        /// <summary>
        /// Returns the slave order id stored for the pair, or null when there is none. Entries from
        /// SendPendingOrder use the accNum value as the second key part, so that value is what has
        /// to be passed here.
        /// </summary>
        private string GetOrderIdByTicketNoAndAccount(ulong ticketNo, string accountId)
        {
            if (pendingOrders.TryGetValue((ticketNo, accountId), out var id))
                return id.Item1;

            return null;
        }

        /// <summary>
        /// Same lookup in positionMappings; returns null when the master position has no copy on
        /// that account.
        /// </summary>
        private string GetOrderIdByMasterPositionAndAccount(ulong masterPositionId, string accountId)
        {
            if (positionMappings.TryGetValue((masterPositionId, accountId), out var id))
                return id.Item1;

            return null;
        }

        /// <summary>
        /// Looks up one order in the slave account's order history and returns the id of the
        /// position it opened (row index 16). It returns 0 for an unknown account, a failed request,
        /// an unexpected payload, an order not found or any exception, so callers cannot tell these
        /// cases from a real 0.
        /// </summary>
        private async Task<ulong> GetPositionIdByOrderIdAsync(string orderId, string accountId, bool isClose = false)
        {
            if (!slaveAccountsInfo.TryGetValue(accountId, out var accountDetails))
            {
                LogMessageSlave("Slave account information not found for ID: " + accountId, "");
                return 0;
            }

            // As in every request in this file, the account number goes in the accNum header
            // beside the account id in the URL.
            string accountNumber = accountDetails["accNum"];

            // The whole order history is fetched and searched here; no filter goes with the
            // request.
            string url = $"https://{slaveDemoOrLive}/backend-api/trade/accounts/{accountId}/ordersHistory";

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Authorization", "Bearer " + m_SlaveAccessToken);
            request.Headers.Add("accNum", accountNumber);

            try
            {
                var response = await client.SendAsync(request);
                string result = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var json = JObject.Parse(result);
                    // If d is missing, indexing it throws, and the catch below logs the error and
                    // returns 0.
                    if (json["d"]["ordersHistory"] is not JArray ordersHistory)
                    {
                        LogMessageSlave("Unexpected JSON format: 'ordersHistory' is not an array.", "");
                        return 0;
                    }

                    foreach (var order in ordersHistory)
                    {
                        // History rows are arrays. Column 0 is the order id, compared as text, and
                        // the first matching row wins.
                        if (order[0]?.ToString() == orderId)
                        {
                            if (!isClose)
                            {
                                double trackOrderId = order[8]?.ToObject<double>() ?? 0;
                                TrackOpenOrders(trackOrderId);
                            }

                            // Column 16 holds the position id; a null column gives 0.
                            return order[16]?.ToObject<ulong>() ?? 0;
                        }
                    }

                    LogMessageSlave($"Order ID {orderId} not found.", "");
                }
                else
                {
                    LogMessageSlave($"Failed to retrieve orders history | Code: {(int)response.StatusCode} | {result}", "");
                }
            }
            catch (Exception ex)
            {
                LogMessageSlave($"An error occurred: {ex.Message}", "");
            }

            return 0;
        }

        private void TrackOpenOrders(double trackOrderId)
        {
        }

        /// <summary>
        /// Starts copying. It needs a master account to be selected, then starts both poll timers
        /// and switches the button and status text to the copying state. It reads and changes
        /// controls directly, so it must run on the UI thread.
        /// </summary>
        private void StartPositionLoop()
        {
            var selectedRadioButton = flp_Accounts.Children
                .OfType<RadioButton>()
                .FirstOrDefault(r => r.IsChecked == true);

            if (selectedRadioButton == null)
            {
                ShowMessageBox("Please select an account.");
                return;
            }

            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the
            // handlers reach controls through the Dispatcher. Each timer fires once and is started
            // again when its poll has finished, so a poll slower than 1100 ms never overlaps the
            // next one (which would still see the old baseline and report the same events again).
            positionLoopTimer = new System.Timers.Timer(1100) { AutoReset = false }; // Loop interval in milliseconds
            positionLoopTimer.Elapsed += async (sender, e) => { await GetOpenPositions(); positionLoopTimer?.Start(); };
            positionLoopTimer.Start();

            orderLoopTimer = new System.Timers.Timer(1100) { AutoReset = false }; // Loop interval in milliseconds
            // A second, independent timer polls the master's open orders with the same
            // fire-once-and-rearm pattern.
            orderLoopTimer.Elapsed += async (sender, e) => { await GetOpenOrders(); orderLoopTimer?.Start(); };
            orderLoopTimer.Start();

            bt_tlLoop.Content = "Stop Copying";
            bt_tlLoop.Background = Avalonia.Media.Brushes.Red;
            tb_connectionstatus.Text = "Connection Status: Copying";
            tb_connectionstatus.Foreground = Avalonia.Media.Brushes.Green;
            // isCopying is flipped here and flipped back in StopPositionLoop, so calls to the two
            // methods have to alternate.
            isCopying = !isCopying;
        }

        /// <summary>
        /// Stops both polls and restores the idle button and status text; like StartPositionLoop,
        /// it changes controls directly.
        /// </summary>
        private void StopPositionLoop()
        {
            if (positionLoopTimer != null)
            {
                positionLoopTimer.Stop();
                positionLoopTimer.Dispose();
                // With the field set to null, the positionLoopTimer?.Start() at the end of a poll
                // that is still running does nothing. A stopped loop is therefore not re-armed,
                // and Start is never called on the disposed timer.
                positionLoopTimer = null;
            }

            if (orderLoopTimer != null)
            {
                orderLoopTimer.Stop();
                orderLoopTimer.Dispose();
                orderLoopTimer = null;
            }

            bt_tlLoop.Content = "Start Copying";
            bt_tlLoop.Background = Avalonia.Media.Brushes.Green;
            tb_connectionstatus.Text = "Connection Status: Connected";
            tb_connectionstatus.Foreground = Avalonia.Media.Brushes.Yellow;
            isCopying = !isCopying;
        }

        /// <summary>
        /// Polls the master account's positions and passes the old and new snapshots to
        /// ComparePositions. Every exception is logged, and a missing or unknown master
        /// selection ends the tick without a message.
        /// </summary>
        private async Task GetOpenPositions()
        {
            try
            {
                // The master is whichever radio button is checked right now, so choosing another
                // master while copying changes the polled account on the next tick.
                var selectedRadioButton = await Dispatcher.UIThread.InvokeAsync(() =>
                    flp_Accounts.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)
                );

                if (selectedRadioButton == null) return;

                string masterAccountId = await Dispatcher.UIThread.InvokeAsync(() => selectedRadioButton.Tag?.ToString());

                if (string.IsNullOrEmpty(masterAccountId)) return;
                // Master accounts are looked up in accountsInfo, apart from the slave accounts in
                // slaveAccountsInfo.
                if (!accountsInfo.TryGetValue(masterAccountId, out var accountDetails)) return;

                string accountNumber = accountDetails["accNum"];

                // Master requests use masterDemoOrLive and m_MasterAccessToken, separate from the
                // slave host and token.
                string url = $"https://{masterDemoOrLive}/backend-api/trade/accounts/{masterAccountId}/positions";

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Authorization", "Bearer " + m_MasterAccessToken);
                request.Headers.Add("accNum", accountNumber);

                var response = await client.SendAsync(request);
                string result = await response.Content.ReadAsStringAsync();

                // A non-success status changes nothing. previousPositions is kept, so the next
                // good poll is compared with the last good snapshot.
                if (response.IsSuccessStatusCode)
                {
                    // Without a positions array, the stored position mappings are cleared and the
                    // tick ends before ComparePositions, leaving previousPositions as it was.
                    if (JObject.Parse(result)["d"]["positions"] is not JArray positions)
                    {
                        EmptyPositionMappings(positionslog);
                        return;
                    }

                    // An empty array also clears the mappings, but the compare still runs: every
                    // previous position is then missing and is handled as closed.
                    if (!positions.Any())
                    {
                        EmptyPositionMappings(positionslog);
                    }

                    Dictionary<string, JObject> currentPositions = new Dictionary<string, JObject>();

                    // Each row is cast to JArray; a row of another shape throws, and the outer
                    // catch drops the whole tick.
                    foreach (JArray position in positions)
                    {
                        // The position id is the dictionary key that links this poll to the
                        // previous one.
                        string positionId = (string)position[0];

                        string? slId = position[6]?.ToString();
                        string? tpId = position[7]?.ToString();

                        // A position that has just opened waits for the next poll until the
                        // order loop has seen its SL and TP orders, so the filters and the copy
                        // get its levels rather than 0.
                        if (positionInitialize && !previousPositions.ContainsKey(positionId)
                            && ((!string.IsNullOrEmpty(slId) && !previousOrders.ContainsKey(slId)) || (!string.IsNullOrEmpty(tpId) && !previousOrders.ContainsKey(tpId))))
                        {
                            // A deferred position is left out of currentPositions, so the next
                            // poll sees it as new again. Deferring only happens once
                            // positionInitialize is true; on the first pass, positions are taken
                            // as they are.
                            continue;
                        }

                        // SL and TP prices are looked up in previousOrders by order id through
                        // GetOrderEntry; a position without such an order gets 0.
                        double slPrice = !string.IsNullOrEmpty(slId) ? GetOrderEntry(slId, previousOrders) : 0;
                        double tpPrice = !string.IsNullOrEmpty(tpId) ? GetOrderEntry(tpId, previousOrders) : 0;

                        // Row columns used are 0 position id, 1 instrument id, 3 side, 4 volume
                        // and 5 entry price; 6 and 7 are the SL and TP order ids read above.
                        var positionJson = new JObject
                        {
                            ["TLTicket"] = position[0],
                            ["symbol"] = position[1],
                            ["Side"] = position[3],
                            ["Volume"] = position[4],
                            ["Entry"] = position[5],
                            ["SL_ID"] = slId,
                            ["TP_ID"] = tpId,
                            ["SL"] = slPrice,
                            ["TP"] = tpPrice
                        };

                        // Keyed by position id, so a repeated id keeps the last row.
                        currentPositions[positionId] = positionJson;

                    }

                    // ComparePositions has to run before previousPositions is replaced, since it
                    // needs the old snapshot.
                    await ComparePositions(previousPositions, currentPositions);

                    // The snapshot, SL and TP prices included, becomes the baseline for the next
                    // tick, so a later price change shows up there as a modification.
                    previousPositions = new Dictionary<string, JObject>(currentPositions);
                }
            }
            catch (Exception ex)
            {
                LogMessage("Error in GetOpenPositions: " + ex.Message, "");
            }
        }


        /// <summary>
        /// Compares two position snapshots keyed by position id. A key found only in newPositions
        /// is an open. A key in both with different content is a partial close when Volume differs,
        /// and a modification otherwise. A key found only in oldPositions is a close. Trade actions
        /// are only taken while positionInitialize is true, and the returned text lists the changes
        /// seen.
        /// </summary>
        private async Task<string> ComparePositions(Dictionary<string, JObject> oldPositions, Dictionary<string, JObject> newPositions)
        {
            var updateMessage = new StringBuilder();
            try
            {

                foreach (var newPosition in newPositions)
                {
                    try
                    {
                        if (!oldPositions.ContainsKey(newPosition.Key))
                        {
                            string tlTicket = newPosition.Value["TLTicket"]?.ToString();
                            string symbol = newPosition.Value["symbol"]?.ToString();
                            string side = newPosition.Value["Side"]?.ToString();
                            string volume = newPosition.Value["Volume"]?.ToString();
                            string entry = newPosition.Value["Entry"]?.ToString();
                            string sl = newPosition.Value["SL"]?.ToString();
                            string tp = newPosition.Value["TP"]?.ToString();

                            // trigger starts true and any filter below may clear it. All filters
                            // still run and log after an earlier one has cleared it.
                            bool trigger = true;
                            // Reverse copying swaps buy and sell and swaps the SL and TP prices;
                            // any other side text is left as it is.
                            if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_reverse.IsChecked) == true)
                            {
                                if (side == "buy")
                                {
                                    side = "sell";
                                }
                                else if (side == "sell")
                                {
                                    side = "buy";
                                }

                                sl = newPosition.Value["TP"]?.ToString();
                                tp = newPosition.Value["SL"]?.ToString();
                            }

                            // With SL or TP copying off, 0 is sent for that level. This happens
                            // before the no-SL and no-TP filters, so those filters see the 0.
                            if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_sl.IsChecked) == false)
                            {
                                sl = "0";
                            }

                            if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_tp.IsChecked) == false)
                            {
                                tp = "0";
                            }

                            // The side filters use the side after reversing, so with reverse on, a
                            // master buy is checked against the sell filter.
                            if (side == "buy")
                            {
                                if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_buy.IsChecked) == false)
                                {
                                    trigger = false;
                                    LogMessageSlave("Buy Order " + tlTicket + " was Ignored Dur to Buy Filter", "");
                                }
                            }
                            if (side == "sell")
                            {
                                if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_sell.IsChecked) == false)
                                {
                                    trigger = false;
                                    LogMessageSlave("Sell Order " + tlTicket + " was Ignored Dur to Sell Filter", "");
                                }
                            }
                            // An empty level or a level of "0" counts as missing, which includes
                            // the 0 given to a position without an SL order.
                            if (string.IsNullOrEmpty(sl) || sl == "0")
                            {
                                if (await Dispatcher.UIThread.InvokeAsync(() => cb_ignore_trades_no_sl.IsChecked) == true)
                                {
                                    trigger = false;
                                    LogMessageSlave("Order " + tlTicket + " was Ignored Dur to No SL Filter", "");
                                }
                            }
                            if (string.IsNullOrEmpty(tp) || tp == "0")
                            {
                                if (await Dispatcher.UIThread.InvokeAsync(() => cb_ignore_trades_no_tp.IsChecked) == true)
                                {
                                    trigger = false;
                                    LogMessageSlave("Order " + tlTicket + " was Ignored Dur to No TP Filter", "");
                                }
                            }

                            // With market copying off, every new position is ignored, whatever its
                            // side or symbol.
                            if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_market.IsChecked) == false)
                            {
                                trigger = false;
                                LogMessageSlave("Order " + tlTicket + " was Ignored Dur to Market Orders Filter", "");
                            }

                            // IsTradingAllowed is awaited for each new position, and false blocks
                            // the copy.
                            if (!await IsTradingAllowed())
                            {
                                trigger = false;
                                LogMessageSlave("Order " + tlTicket + " was Ignored Dur to Time Filter", "");
                            }

                            // The symbol filters compare the master's symbol name, not the
                            // instrument id held in the snapshot.
                            var mastersSymbolName = await GetMasterSymbolNameById(symbol);

                            if (await Dispatcher.UIThread.InvokeAsync(() => cb_include_symbol.IsChecked) == true)
                            {
                                var includesymbol = await Dispatcher.UIThread.InvokeAsync(() => tb_include_symbols.Text);
                                // The include list is rebuilt from the text box for each new
                                // position, so edits take effect while copying. A match ignores
                                // case: with the list EURUSD and GBPUSD, a master symbol eurusd
                                // passes and XAUUSD is skipped.
                                includeList = SplitStringToList(includesymbol);

                                if (!includeList.Any(s => s.ToLower() == mastersSymbolName.ToLower()))
                                {
                                    LogMessage("Trade not send for " + mastersSymbolName + " due to Include Symbol Filter.", "");
                                    trigger = false;
                                }
                            }

                            if (await Dispatcher.UIThread.InvokeAsync(() => cb_exclude_symbols.IsChecked) == true)
                            {
                                var excludesymbol = await Dispatcher.UIThread.InvokeAsync(() => tb_exclude_symbols.Text);
                                // Exclude works the other way round: a case-insensitive match
                                // blocks the copy. Both filters can be on at the same time.
                                excludeList = SplitStringToList(excludesymbol);

                                if (excludeList.Any(s => s.ToLower() == mastersSymbolName.ToLower()))
                                {
                                    LogMessage(" Trade not send for " + mastersSymbolName + " due to Exclude Symbol Filter.", "");
                                    trigger = false;
                                }
                            }

                            // PositionOpened gets the side after any reversing, the adjusted
                            // levels and the instrument id rather than the symbol name.
                            if (trigger && positionInitialize)
                            {
                                PositionOpened(tlTicket, symbol, side, volume, entry, sl, tp);
                            }
                            // The open is listed in the summary even when it was filtered out or
                            // seen on the first pass.
                            updateMessage.AppendLine($"Position open: {newPosition.Value.ToString(Newtonsoft.Json.Formatting.None)}");
                        }
                        else if (!JToken.DeepEquals(oldPositions[newPosition.Key], newPosition.Value))
                        {
                            string tlTicket = newPosition.Value["TLTicket"]?.ToString();
                            string sl = newPosition.Value["SL"]?.ToString();
                            string tp = newPosition.Value["TP"]?.ToString();
                            string oldVolume = oldPositions[newPosition.Key]["Volume"]?.ToString();
                            string volume = newPosition.Value["Volume"]?.ToString();
                            string symbol = newPosition.Value["symbol"]?.ToString();
                            // The closed volume as text, old minus new. For example, 1.0 lots before
                            // and 0.4 now gives "0.6". double.Parse uses the current culture. A parse
                            // failure is logged in the catch below and skips only this position.
                            string closedVolume = (double.Parse(oldVolume) - double.Parse(volume)).ToString();

                            // No side is sent for a change, so reversing here only swaps the
                            // levels.
                            if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_reverse.IsChecked) == true)
                            {
                                sl = newPosition.Value["TP"]?.ToString();
                                tp = newPosition.Value["SL"]?.ToString();
                            }
                            if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_sl.IsChecked) == false)
                            {
                                sl = "0";
                            }
                            if (await Dispatcher.UIThread.InvokeAsync(() => cb_copy_tp.IsChecked) == false)
                            {
                                tp = "0";
                            }

                            // Volume is compared as text. A volume change takes precedence: only
                            // the partial close is passed on, and level changes from the same poll
                            // are not sent. Otherwise the new SL and TP go to PositionModified.
                            if (oldVolume != volume)
                            {
                                if (positionInitialize)
                                {
                                    PositionPartiallyClosed(tlTicket, closedVolume, symbol);
                                }
                            }
                            else
                            {
                                if (positionInitialize)
                                {
                                    PositionModified(tlTicket, sl, tp);
                                    updateMessage.AppendLine($"Modify Position: {newPosition.Value.ToString(Newtonsoft.Json.Formatting.None)}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // One failing position is logged and skipped; the others in this pass are still handled.
                        LogMessage("Error in ComparePositions: " + ex.Message, "");
                    }
                }
                // Keys missing from the new snapshot are positions closed on the master; their
                // last known volume and symbol are passed on.
                foreach (var oldPosition in oldPositions)
                {
                    if (!newPositions.ContainsKey(oldPosition.Key))
                    {
                        var tlTicket = oldPosition.Value["TLTicket"]?.ToString();
                        var volume = oldPosition.Value["Volume"]?.ToString();
                        var symbol = oldPosition.Value["symbol"]?.ToString();

                        if (positionInitialize)
                        {
                            PositionClosed(tlTicket, volume, symbol);
                            updateMessage.AppendLine($"Close position: {oldPosition.Value.ToString(Newtonsoft.Json.Formatting.None)}");
                        }
                        // Each closed position adds an 1100 ms pause, even on the first pass, so
                        // three closes in one poll delay it by 3.3 s. Because the timer fires
                        // once, the next poll waits for this.
                        await Task.Delay(1100);
                    }
                }
                // This is reached after every pass that gets past its positions. On the first pass
                // every live master position looks new, but positionInitialize is still false, so
                // those positions only become the baseline and are never copied.
                positionInitialize = true;

            }
            catch (Exception)
            {
            }
            // The summary holds one line per open, modification and close recorded in this pass.
            return updateMessage.ToString();
        }


    }
}
