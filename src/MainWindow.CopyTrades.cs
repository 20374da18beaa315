/*
 * Copies trade events from the master account onto every slave account ticked in flp_SAccounts,
 * through the slave platform's REST trade endpoints. Each method reads the ticked checkboxes on
 * the UI thread and looks up each account's number in slaveAccountsInfo. It then sends one request
 * per account through the shared client, with the bearer token and an accNum header.
 * SendMarketOrder maps the master instrument to the slave route and instrument, sizes lots with
 * GetSlaveLotSize, and applies the optional open-trade limits. On success it stores (master
 * position, account number) → slave order id in positionMappings and saves it to file.
 * ModifyMarketOrder and CloseMarketOrder read that mapping back, so they depend on an earlier
 * successful SendMarketOrder for the same ticket and account. The pending-order methods find their
 * order through GetOrderIdByTicketNoAndAccount instead.
 */
using System.Net.Http;
using Avalonia.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Security.Cryptography;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Interactivity;
using System.Linq;
using System.Reflection.Metadata;

namespace DradaNix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens a copy of one master market position on each ticked slave account. volume is the
        /// master lot size as text. sl and tp are absolute prices as text, where 0 means none. A
        /// parse or lookup failure outside the per-account send reaches the outer catch, which logs
        /// it and abandons the remaining accounts.
        /// </summary>
        private async Task SendMarketOrder(string masterTicket, string volume, string masterTradableInstrumentId, string direction, string sl, string tp)
        {
            try
            {
                // A non-numeric volume throws here, before any account is touched.
                double netLots = double.Parse(volume);

                // The slave route is resolved from the master instrument id. When it is missing,
                // every account is skipped, not just one.
                string? slaveRouteId = await GetSlaveSymbolRouteByMasterId(masterTradableInstrumentId);
                string masterRouteId = GetMasterSymbolRouteById(masterTradableInstrumentId);
                if (string.IsNullOrEmpty(slaveRouteId))
                {
                    LogMessageSlave("Could not find slave route for master symbol ID " + masterTradableInstrumentId + ". Cannot send market order.","");
                    return;
                }
                // A route that is not an integer throws into the outer catch.
                int routeId = int.Parse(slaveRouteId);

                // The slave instrument id is needed both in the order body and for the per-symbol
                // position count.
                string? symbolId = await GetSlaveSymbolIdByMasterId(masterTradableInstrumentId);
                if (string.IsNullOrEmpty(symbolId))
                {
                    LogMessageSlave("Could not find slave symbol ID for master symbol ID " + masterTradableInstrumentId + ". Cannot send market order.","");
                    return;
                }
                int tradableInstrumentId = int.Parse(symbolId);

                // The ticket must parse as a ulong. It is the first half of the positionMappings
                // key.
                ulong masterPositionId = ulong.Parse(masterTicket);
                string mastersSymbolName = await GetMasterSymbolNameById(masterTradableInstrumentId);
                string slaveSymbolName = await GetSlaveSymbolNameById(tradableInstrumentId.ToString());

                // Retrieve information of checked checkboxes
                List<CheckBox> checkedCheckBoxes = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => flp_SAccounts.Children
                .OfType<CheckBox>()
                .Where(cb => cb.IsChecked == true)
                .ToList());

                // An empty selection ends the call before any request is sent.
                if (!checkedCheckBoxes.Any())
                {
                    LogMessageSlave("Please select at least one slave account.","");
                    return;
                }
                // Makes tradescount and symbolCounts advance once per master trade, not once per
                // copy. For example, copying to three accounts adds 1 to tradescount, on the first
                // successful copy.
                bool looped = true;
                foreach (var checkBox in checkedCheckBoxes)
                {
                    // The checkbox Tag holds the slave account id. It is the key into
                    // slaveAccountsInfo and part of the orders URL.
                    string accountId = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => checkBox.Tag.ToString());

                    // Supondo que accountInfo seja um Dictionary<string, Dictionary<string, string>>
                    if (!slaveAccountsInfo.TryGetValue(accountId, out var slaveAccountInfo))
                    {
                        LogMessageSlave("Slave account information not found for ID: " + accountId,"");
                        continue;
                    }
                    // accNum is sent as a header and forms the second half of the mapping key. If
                    // the inner dictionary lacks it, a KeyNotFoundException reaches the outer
                    // catch.
                    string accountNumber = slaveAccountInfo["accNum"];
                    string apiEndpoint = $"https://{slaveDemoOrLive}/backend-api/trade/accounts/{accountId}/orders";
                    // If this master position already has a mapping for this account number, for
                    // example from a repeated open event, the copy is skipped.
                    if (positionMappings.ContainsKey((masterPositionId, accountNumber)))
                    {
                        LogMessageSlave($"Master position {masterPositionId} is already mapped to slave account {accountNumber}. Skipping duplicate copy.","");
                        continue;
                    }


                    // The master selection is read again for each account. With no master
                    // selected, each account is skipped in turn.
                    var selectedRadioButton = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => flp_Accounts.Children
                            .OfType<RadioButton>()
                            .FirstOrDefault(rb => rb.IsChecked == true));

                    // Verifica se algum RadioButton foi selecionado
                    if (selectedRadioButton == null)
                    {
                        LogMessageSlave("No master account selected. Cannot determine lot size.","");
                        continue;
                    }
                    string? masterAccountId = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => selectedRadioButton.Tag?.ToString());
                    // Passes the route, id and name on both sides, plus the master volume and both
                    // account ids, and gets the slave quantity back as text.
                    string slavelots = await GetSlaveLotSize(masterTradableInstrumentId, masterRouteId, mastersSymbolName, tradableInstrumentId.ToString(), slaveRouteId, slaveSymbolName, volume, masterAccountId, accountId);
                    // Only the exact text "0" is treated as a zero size.
                    if (slavelots == "0")
                    {
                        LogMessageSlave($"Calculated slave lot size is 0 for master {masterPositionId} on slave {accountNumber}. Skipping.","");
                        continue;
                    }




                    // Returns the slave account's total open positions and the count for this
                    // slave instrument, which feed the two limit checks below.
                    var (totalOpenPositions, openPositionsForSymbol) = await GetOpenPositionsAsync(accountId, tradableInstrumentId.ToString());




                    // When the limit is enabled, a count equal to the maximum already blocks the
                    // copy. For example, with a maximum of 5 and 5 open, this account is skipped.
                    // If the box has no value, the cast to int throws into the outer catch.
                    if (await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => cb_max_trades_to_copy.IsChecked == true))
                    {
                        decimal? maxTrades = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => nud_max_trades_to_copy.Value);
                        if (totalOpenPositions >= (int)maxTrades)
                        {
                            LogMessageSlave("Positions Max Reached for account " + accountId + ", Position will not open","");
                            continue;
                        }
                    }

                    // Applies the same rule per instrument, with its own maximum.
                    if (await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => cb_max_trades_per_symbol_to_copy.IsChecked == true))
                    {
                        if (openPositionsForSymbol >= (int)await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => nud_max_trades_to_copy_per_symbol.Value))
                        {
                            LogMessageSlave($"Positions Max Reached for account {accountId} for symbol {slaveSymbolName}, Position will not open","");
                            continue;
                        }
                    }

                    // A market order is sent with price 0 and IOC validity, so any part not filled
                    // at once is cancelled. SL and TP are absolute prices, sent as null when 0 as
                    // for pending orders. A non-numeric sl or tp throws into the outer catch and
                    // stops the remaining accounts.
                    var requestBody = new JObject
                    {
                        { "price", 0},//price of 0 when market order
                {"qty",slavelots},
                {"routeId",routeId},
                {"side",direction},
                {"stopLoss",double.Parse(sl) > 0 ? (JToken)double.Parse(sl) : null},
                {"stopLossType",double.Parse(sl) > 0 ? "absolute" : null},
                {"takeProfit",double.Parse(tp) > 0 ? (JToken)double.Parse(tp) : null},
                {"takeProfitType",double.Parse(tp) > 0 ? "absolute" : null},
                {"tradableInstrumentId",tradableInstrumentId},
                {"type","market"},
                {"validity","IOC"}

                    };
                    // The JSON body is sent as UTF-8 with a JSON content type.
                    var content = new StringContent(requestBody.ToString(), Encoding.UTF8, "application/json");

                    // The headers go on this request alone, since the shared client is used by
                    // other calls at the same time and accNum differs per follower.
                    var request = new HttpRequestMessage(HttpMethod.Post, apiEndpoint) { Content = content };
                    // The token is read at send time, so a value replaced elsewhere takes effect
                    // on the next account.
                    request.Headers.Add("Authorization", $"Bearer {m_SlaveAccessToken}");

                    request.Headers.Add("accNum", accountNumber);

                    // Network errors and response parse errors are caught here. They are logged
                    // for this account, and the loop goes on to the next.
                    try
                    {
                        HttpResponseMessage response = await client.SendAsync(request);
                        string responseBody = await response.Content.ReadAsStringAsync();

                        if (response.IsSuccessStatusCode)
                        {
                            var responseJson = JObject.Parse(responseBody);
                            // The order id is read from d.orderId. Without it, no mapping is
                            // stored, so later modify or close calls have nothing to look up.
                            string slaveOrderId = responseJson["d"]?["orderId"]?.ToString();
                            // --- Save mapping for master→copier relation ---
                            if (!string.IsNullOrEmpty(slaveOrderId))
                            {
                                // Stores the slave order id next to the master id and writes the
                                // whole mapping to positionslog after each new entry, so it is
                                // kept on disk.
                                positionMappings[(masterPositionId, accountNumber)] = (slaveOrderId, masterPositionId);
                                SavePositionMappingsToFile(positionslog);
                                LogMessageSlave($"Position Opened for account {accountId} | {slaveSymbolName} | {direction} | SL:{sl} | TP:{tp} | MasterTicket:{masterPositionId} -> SlaveOrder:{slaveOrderId}", "");

                                // Runs only on the first successful copy of this master trade.
                                if (looped)
                                {
                                    tradescount++;
                                    if (symbolCounts.ContainsKey(mastersSymbolName))
                                    {
                                        symbolCounts[mastersSymbolName]++;
                                    }
                                    else
                                    {
                                        symbolCounts[mastersSymbolName] = 1;
                                    }
                                    looped = false;
                                }
                            }
                            else
                            {
                                LogMessageSlave($"Slave Order ID not found in the response for master position {masterPositionId} on account {accountId}","");
                            }

                        }
                        else
                        {
                            // A non-success status logs the numeric code and the raw response
                            // body.
                            LogMessageSlave($"Failed to open position for master {masterPositionId} on account {accountId} | Code: {(int)response.StatusCode} | {responseBody}","");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessageSlave($"Error sending market order for master {masterPositionId} to account {accountId}: {ex.Message}","");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessageSlave("An error occurred in SendMarketOrder for master ticket " + masterTicket + ": " + ex.Message,"");
            }
        }

        /// <summary>
        /// Copies a master stop-loss or take-profit change onto the slave positions opened from
        /// masterTicket. A value of 0 leaves that field out of the body, and when both are 0 an
        /// empty object is sent. The values go into the JSON as strings, not numbers.
        /// </summary>
        private async Task ModifyMarketOrder(string masterTicket, string stopLoss, string takeProfit)
        {
            try
            {
                // A ticket that is not a ulong throws into the outer catch before any account is
                // handled.
                ulong masterPositionId = ulong.Parse(masterTicket);
                // Retrieve information of checked checkboxes
                List<CheckBox> checkedCheckBoxes = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => flp_SAccounts.Children
                .OfType<CheckBox>()
                .Where(cb => cb.IsChecked == true)
                .ToList());

                if (!checkedCheckBoxes.Any())
                {
                    LogMessageSlave("Please select at least one slave account.","");
                    return;
                }

                foreach (var checkBox in checkedCheckBoxes)
                {
                    string accountId = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => checkBox.Tag.ToString());

                    // Supondo que accountInfo seja um Dictionary<string, Dictionary<string, string>>
                    if (!slaveAccountsInfo.TryGetValue(accountId, out var slaveAccountInfo))
                    {
                        LogMessageSlave("Slave account information not found for ID: " + accountId,"");
                        continue;
                    }
                    string accountNumber = slaveAccountInfo["accNum"];
                    // Finds the slave order id saved by SendMarketOrder for this master position
                    // and account number.
                    string slaveOrderId = GetOrderIdByMasterPositionAndAccount(masterPositionId, accountNumber);
                    // The id saved when opening is an order id, while the positions endpoint needs
                    // the position id. The order history is queried to translate one into the
                    // other.
                    ulong slavePositionId = await GetPositionIdByOrderIdAsync(slaveOrderId, accountId, false);
                    // The position is addressed by its id in the URL path.
                    var apiEndpoint = $"https://{slaveDemoOrLive}/backend-api/trade/positions/{slavePositionId}";

                    var requestBody = new JObject();
                    // A non-numeric stopLoss or takeProfit throws into the outer catch, which
                    // stops the remaining accounts.
                    if (double.Parse(stopLoss) > 0)
                        requestBody["stopLoss"] = stopLoss;

                    if (double.Parse(takeProfit) > 0)
                        requestBody["takeProfit"] = takeProfit;
                    // The body is logged before it is sent.
                    LogMessageSlave(requestBody.ToString(),"");
                    var content = new StringContent(requestBody.ToString(), Encoding.UTF8, "application/json");

                    // PATCH changes only the fields present in the body.
                    var request = new HttpRequestMessage(HttpMethod.Patch, apiEndpoint) { Content = content };
                    request.Headers.Add("Authorization", $"Bearer {m_SlaveAccessToken}");

                    request.Headers.Add("accNum", accountNumber);

                    try
                    {
                        // Send failures are logged per account, and the loop continues.
                        HttpResponseMessage response = await client.SendAsync(request);
                        string responseBody = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            var responseJson = JObject.Parse(responseBody);
                            if (!string.IsNullOrEmpty(masterTicket))
                            {
                                LogMessageSlave($"Position Opened for account {accountId} | SL:{stopLoss} | TP:{takeProfit} | Ticket:{slavePositionId}","");
                            }
                            else
                            {
                                LogMessageSlave("Position ID not found in the response for account " + accountId,"");
                            }
                        }
                        else
                        {
                            // A rejection logs the status code and the raw response body.
                            LogMessageSlave($"Modify Position for account {accountId} | Code: {(int)response.StatusCode} | {responseBody}","");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessageSlave("An error occurred for account " + accountId + ": " + ex.Message,"");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessageSlave("An error occurred for account " + ex.Message,"");
            }
        }

        /// <summary>
        /// Closes, on each ticked slave account, the position copied from the master ticket. The
        /// closed master volume is resized per account with GetSlaveLotSize, the same sizing used
        /// when opening. Message boxes report selection problems, and the log reports request
        /// results.
        /// </summary>
        private async Task CloseMarketOrder(string ticket, string volume, string mastersymbol)
        {
            try
            {
                // A non-numeric volume throws into the outer catch.
                double netLots = double.Parse(volume);
                string? slaveRouteId = await GetSlaveSymbolRouteByMasterId(mastersymbol);
                string? masterRouteId = GetMasterSymbolRouteById(mastersymbol);
                // A null or non-numeric slave route throws here into the outer catch, before any
                // account is processed.
                int.Parse(slaveRouteId); // Validate it's a number

                string? symbolId = await GetSlaveSymbolIdByMasterId(mastersymbol);
                // A missing or non-numeric slave instrument id throws in the same way.
                int tradableInstrumentId = int.Parse(symbolId);
                string mastersSymbolName = await GetMasterSymbolNameById(mastersymbol);
                string slaveSymbolName = await GetSlaveSymbolNameById(tradableInstrumentId.ToString());

                // Retrieve information of checked checkboxes
                List<CheckBox> checkedCheckBoxes = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => flp_SAccounts.Children
                .OfType<CheckBox>()
                .Where(cb => cb.IsChecked == true)
                .ToList());

                // An empty selection shows a message box and returns.
                if (!checkedCheckBoxes.Any())
                {
                    ShowMessageBox("Please select at least one slave account.");
                    return;
                }

                foreach (var checkBox in checkedCheckBoxes)
                {
                    string accountId = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => checkBox.Tag.ToString());

                    // Supondo que accountInfo seja um Dictionary<string, Dictionary<string, string>>
                    if (!slaveAccountsInfo.TryGetValue(accountId, out var slaveAccountInfo))
                    {
                        ShowMessageBox("Slave account information not found for ID: " + accountId);
                        continue;
                    }

                    var selectedRadioButton = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => flp_Accounts.Children
                            .OfType<RadioButton>()
                            .FirstOrDefault(rb => rb.IsChecked == true));
                    // The null-conditional access turns "no master selected" into null. That case
                    // returns, ending the loop for all remaining accounts, not only this one.
                    string? masterAccountId = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => selectedRadioButton?.Tag?.ToString());
                    if (masterAccountId == null)
                    {
                        ShowMessageBox("Account ID is null.");
                        return;
                    }
                    // The quantity to close on the slave comes from the closed master volume,
                    // through the same sizing as opening.
                    string slavelots = await GetSlaveLotSize(mastersymbol, masterRouteId, mastersSymbolName, tradableInstrumentId.ToString(), slaveRouteId, slaveSymbolName, volume, masterAccountId, accountId);
                    // A zero size skips this account without logging.
                    if (slavelots == "0")
                    {
                        continue;
                    }
                    string accountNumber = slaveAccountInfo["accNum"];

                    // The ticket is parsed inside the loop. A non-numeric ticket throws into the
                    // outer catch on the first account that gets this far.
                    ulong masterPositionId = ulong.Parse(ticket);
                    string slaveOrderId = GetOrderIdByMasterPositionAndAccount(masterPositionId, accountNumber);
                    // Translates the stored order id into the position id that the positions
                    // endpoint needs, as ModifyMarketOrder does.
                    ulong slavePositionId = await GetPositionIdByOrderIdAsync(slaveOrderId, accountId, false);
                    var apiEndpoint = $"https://{slaveDemoOrLive}/backend-api/trade/positions/{slavePositionId}";

                    // The quantity is sent in the body of the DELETE request.
                    var requestBody = new JObject
                    {
                        { "qty", slavelots }
                    };
                    var content = new StringContent(requestBody.ToString(), Encoding.UTF8, "application/json");

                    var request = new HttpRequestMessage(HttpMethod.Delete, apiEndpoint) { Content = content };
                    request.Headers.Add("Authorization", $"Bearer {m_SlaveAccessToken}");

                    request.Headers.Add("accNum", accountNumber);

                    try
                    {
                        // Send failures are logged per account, and the loop continues.
                        HttpResponseMessage response = await client.SendAsync(request);
                        string responseBody = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            LogMessageSlave($"Position Closed for account {accountId} | Ticket:{slavePositionId}","");
                        }
                        else
                        {
                            LogMessageSlave($"Close Position for account {accountId} | Code: {(int)response.StatusCode} | {responseBody}","");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessageSlave("An error occurred for account " + accountId + ": " + ex.Message,"");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessageSlave("An error occurred for account: " + ex.Message,"");
            }
        }

        /// <summary>
        /// Cancels, on each ticked slave account, the pending order copied from the master ticket
        /// number. volume goes into the body as given, without GetSlaveLotSize. Only the send is
        /// inside a try, so any other exception, such as a missing accNum, propagates to the caller
        /// and stops the remaining accounts.
        /// </summary>
        private async Task ClosePendingOrder(ulong ticketNo, double volume)
        {
            // Retrieve information of checked checkboxes
            List<CheckBox> checkedCheckBoxes = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => flp_SAccounts.Children
            .OfType<CheckBox>()
            .Where(cb => cb.IsChecked == true)
            .ToList());

            if (!checkedCheckBoxes.Any())
            {
                ShowMessageBox("Please select at least one slave account.");
                return;
            }

            foreach (var checkBox in checkedCheckBoxes)
            {
                string accountId = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => checkBox.Tag.ToString());

                // Supondo que accountInfo seja um Dictionary<string, Dictionary<string, string>>
                if (!slaveAccountsInfo.TryGetValue(accountId, out var slaveAccountInfo))
                {
                    ShowMessageBox("Slave account information not found for ID: " + accountId);
                    continue;
                }
                string accountNumber = slaveAccountInfo["accNum"];

                // The slave order is found by ticket number through
                // GetOrderIdByTicketNoAndAccount, not through the master-position lookup used for
                // market positions.
                string slaveOrderId = GetOrderIdByTicketNoAndAccount(ticketNo, accountNumber);
                // The order id is appended to the orders URL as returned.
                var apiEndpoint = "https://" + slaveDemoOrLive + "/backend-api/trade/orders/" + slaveOrderId;

                var requestBody = new JObject
                {
                    { "qty", volume }
                };
                var content = new StringContent(requestBody.ToString(), Encoding.UTF8, "application/json");

                // A DELETE request carries the quantity in its body.
                var request = new HttpRequestMessage(HttpMethod.Delete, apiEndpoint) { Content = content };
                request.Headers.Add("Authorization", $"Bearer {m_SlaveAccessToken}");

                request.Headers.Add("accNum", accountNumber);

                try
                {
                    // Network errors are logged, and the loop moves to the next account.
                    HttpResponseMessage response = await client.SendAsync(request);
                    string responseBody = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        LogMessageSlave($"Order Closed Successfully for Ticket#{ticketNo}","");
                    }
                    else
                    {
                        LogMessageSlave($"Close Order for Ticket#{ticketNo} | Code: {(int)response.StatusCode} | {responseBody}","");
                    }
                }
                catch (Exception ex)
                {
                    LogMessageSlave("An error occurred: " + ex.Message,"");
                }
            }
        }
        /// <summary>
        /// Re-sends a changed master pending order to each ticked slave account. It sets price,
        /// size, validity, and optional SL, TP and stop price. symbol is the master instrument id.
        /// There is no outer try, so a failed lookup or parse propagates to the caller and ends the
        /// loop.
        /// </summary>
        private async Task ModifyPendingOrder(string symbol, double stopLoss, double takeProfit, double lotSize, long orderType, ulong ticketNo, double entry, string side, string type)
        {
            // Retrieve information of checked checkboxes
            List<CheckBox> checkedCheckBoxes = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => flp_SAccounts.Children
            .OfType<CheckBox>()
            .Where(cb => cb.IsChecked == true)
            .ToList());

            if (!checkedCheckBoxes.Any())
            {
                ShowMessageBox("Please select at least one slave account.");
                return;
            }

            foreach (var checkBox in checkedCheckBoxes)
            {
                string accountId = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => checkBox.Tag.ToString());

                // Supondo que accountInfo seja um Dictionary<string, Dictionary<string, string>>
                if (!slaveAccountsInfo.TryGetValue(accountId, out var slaveAccountInfo))
                {
                    ShowMessageBox("Slave account information not found for ID: " + accountId);
                    continue;
                }
                string accountNumber = slaveAccountInfo["accNum"];

                // The order id is found by ticket number, as in ClosePendingOrder.
                string orderId = GetOrderIdByTicketNoAndAccount(ticketNo, accountNumber);
                var apiEndpoint = "https://" + slaveDemoOrLive + "/backend-api/trade/orders/" + orderId;


                // The route and instrument are resolved again for every account. A null or
                // non-numeric result throws out of the method.
                int routeId = int.Parse(await GetSlaveSymbolRouteByMasterId(symbol));
                int tradableInstrumentId = int.Parse(await GetSlaveSymbolIdByMasterId(symbol));
                // The master account is read in one expression. With no master selected, null is
                // passed on to the sizing call.
                string? masterAccountId = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => flp_Accounts.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.IsChecked == true)?.Tag?.ToString());
                // The master lotSize is converted to text and resized for this slave account.
                string slaveLotSize = await GetSlaveLotSize(symbol, GetMasterSymbolRouteById(symbol), await GetMasterSymbolNameById(symbol), tradableInstrumentId.ToString(), routeId.ToString(), await GetSlaveSymbolNameById(tradableInstrumentId.ToString()), lotSize.ToString(), masterAccountId, accountId);
                // A zero size skips this account without logging.
                if (slaveLotSize == "0")
                {
                    continue;
                }

                // Limit orders carry the entry as price. Stop orders get price 0 and the entry as
                // stopPrice below. GTC keeps the order until it fills or is cancelled. lotSize is
                // sized for each follower as when the order was placed.
                var requestBody = new JObject
                {
                    { "price", type == "limit" ? entry : 0},
                    {"qty",slaveLotSize},
                    {"validity","GTC"}

            };
                // A stop-loss of 0 or below leaves both stop-loss fields out.
                if (stopLoss > 0)
                {
                    requestBody["stopLoss"] = stopLoss;
                    requestBody["stopLossType"] = "absolute";
                }
                // For example, with entry 1.2, type "stop" sends price 0 and stopPrice 1.2, while
                // "limit" sends price 1.2 and no stopPrice. Any other type sends price 0 and no
                // stopPrice.
                if (type == "stop")
                    requestBody["stopPrice"] = entry;
                // A take-profit of 0 or below leaves both take-profit fields out.
                if (takeProfit > 0)
                {
                    requestBody["takeProfit"] = takeProfit;
                    requestBody["takeProfitType"] = "absolute";
                }
                var content = new StringContent(requestBody.ToString(), Encoding.UTF8, "application/json");

                var request = new HttpRequestMessage(HttpMethod.Patch, apiEndpoint) { Content = content };
                request.Headers.Add("Authorization", $"Bearer {m_SlaveAccessToken}");

                request.Headers.Add("accNum", accountNumber);

                try
                {
                    // Send failures are logged per account, and the loop continues.
                    HttpResponseMessage response = await client.SendAsync(request);
                    string responseBody = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        LogMessageSlave("Order Modified Successfully for Ticket#" + orderId,"");
                    }
                    else
                    {
                        LogMessageSlave($"Modify Pending Order for Ticket#{ticketNo} | Code: {(int)response.StatusCode} | {responseBody}","");
                    }
                }
                catch (Exception ex)
                {
                    LogMessageSlave("An error occurred: " + ex.Message,"");
                }
            }
        }
    }
}
