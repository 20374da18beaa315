/*
 * Works out follower lot sizes and maps leader instruments to follower instruments for the
 * copy-trading window. The instrument lists fetched for each side are stored in dictionaries keyed
 * by instrument name. Each value is a tuple of id, route ids, lot step, min lot, tick size,
 * contract size and max lot, and the last five start empty. GetSlaveLotSize fills them from the
 * single-instrument endpoint the first time they are needed. PopulateMasterSymbols builds one row
 * per leader symbol in symbolPanel, PopulateSlaveSymbols then fills those rows' ComboBoxes, and
 * the lookups by master id read the user's choices back from those rows. The check-box handlers
 * keep the three sizing methods mutually exclusive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Newtonsoft.Json.Linq;

namespace DradaNix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the follower lot size as a string, and "0" means no trade should be sent. It
        /// reads the cached instrument details for both sides and fetches any missing ones. It then
        /// sizes by the checked method, snaps the result to the follower's lot step, applies the
        /// optional max and min filters and, if enabled, raises the size to the broker's min lot.
        /// </summary>
        private async Task<string> GetSlaveLotSize(string masterSymbolId, string masterRouteId, string masterSymbolname, string slaveSymbolId, string slaveRouteId, string slaveSymbolname, string masterLots, string masterAccountId, string slaveAccountId)
        {
            // Retrieve master instrument details
            var masterDetails = GetMasterValuesBySymbolId(masterSymbolId);
            // The null-forgiving .Value throws InvalidOperationException when the lookup has no
            // value, so the symbol id must already be present in the cached instrument data.
            var (masterLotStep, masterMinLot, masterTickSize, masterContractSize, masterMaxLot) = masterDetails!.Value;

            var slaveDetails = GetSlaveValuesBySymbolId(slaveSymbolId);
            var (slaveLotStep, slaveMinLot, slaveTickSize, slaveContractSize, slaveMaxLot) = slaveDetails!.Value;


            // Check if master instrument data is missing
            if (string.IsNullOrEmpty(masterLotStep) || string.IsNullOrEmpty(masterMinLot) || string.IsNullOrEmpty(masterTickSize) || string.IsNullOrEmpty(masterContractSize))
            {
                // Fetches the single-instrument record for this symbol and route from the master
                // host, which is only done while any of the four required fields is still empty.
                string url = $"https://{masterDemoOrLive}/backend-api/trade/instruments/{masterSymbolId}?routeId={masterRouteId}";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Authorization", "Bearer " + m_MasterAccessToken);
                // The accNum header comes from the first entry of masterAccountNumbers, not from
                // the masterAccountId parameter.
                request.Headers.Add("accNum", (masterAccountNumbers[0]).ToString());

                try
                {
                    // A fresh client is created for this request and disposed when the try block
                    // ends.
                    using var client = new HttpClient();
                    HttpResponseMessage response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();

                    JObject instrumentDetails = JObject.Parse(await response.Content.ReadAsStringAsync());
                    // Each field is taken from the response only if it is still empty, so values
                    // already cached are never overwritten.
                    masterLotStep = string.IsNullOrEmpty(masterLotStep) ? instrumentDetails["d"]["lotStep"]?.ToString() : masterLotStep;
                    masterMinLot = string.IsNullOrEmpty(masterMinLot) ? instrumentDetails["d"]["minLot"]?.ToString() : masterMinLot;
                    var tickSizeToken = instrumentDetails["d"]["tickSize"];
                    // tickSize can come back either as an array of objects, each with its own
                    // tickSize, or as a plain value. For an array only the first element is used,
                    // so [{"tickSize":0.01},{"tickSize":0.1}] gives "0.01". A plain value is used
                    // as is.
                    if (tickSizeToken is JArray tickSizeArray && tickSizeArray.Count > 0)
                    {
                        masterTickSize = string.IsNullOrEmpty(masterTickSize) ? tickSizeArray[0]["tickSize"]?.ToString() : masterTickSize;
                    }
                    else
                    {
                        masterTickSize = string.IsNullOrEmpty(masterTickSize) ? tickSizeToken?.ToString() : masterTickSize;
                    }
                    // The contract size is read from the response's lotSize field. Below, the
                    // tuple is rewritten with the existing id and route list kept, and the master
                    // name must already be a key or the indexer throws into the catch.
                    masterContractSize = string.IsNullOrEmpty(masterContractSize) ? instrumentDetails["d"]["lotSize"]?.ToString() : masterContractSize;
                    masterMaxLot = string.IsNullOrEmpty(masterMaxLot) ? instrumentDetails["d"]["maxLot"]?.ToString() : masterMaxLot;

                    // Store updated master instrument info
                    masterInstrumentData[masterSymbolname] = (
                        masterInstrumentData[masterSymbolname].Item1,
                        masterInstrumentData[masterSymbolname].Item2,
                        masterLotStep, masterMinLot, masterTickSize, masterContractSize, masterMaxLot
                    );
                }
                catch (Exception ex)
                {
                    // Sizing continues with whatever values were cached before the request failed.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Only the risk-factor branch below reads masterContractSize, so the other
                        // sizing methods still work after this failure.
                        LogMessage($"Failed to update symbol data for {masterSymbolId}: {ex.Message}");
                    });
                }
            }

            // Check if slave instrument data is missing
            if (string.IsNullOrEmpty(slaveLotStep) || string.IsNullOrEmpty(slaveMinLot) || string.IsNullOrEmpty(slaveTickSize) || string.IsNullOrEmpty(slaveContractSize))
            {
                // Same fetch as the master side, but against the slave host with the slave token
                // and the first slave account number.
                string url = $"https://{slaveDemoOrLive}/backend-api/trade/instruments/{slaveSymbolId}?routeId={slaveRouteId}";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Authorization", "Bearer " + m_SlaveAccessToken);
                request.Headers.Add("accNum", (slaveAccountNumbers[0]).ToString());

                try
                {
                    using var client = new HttpClient();
                    HttpResponseMessage response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();

                    JObject instrumentDetails = JObject.Parse(await response.Content.ReadAsStringAsync());
                    // As on the master side, fields that are already cached take priority over the
                    // response.
                    slaveLotStep = string.IsNullOrEmpty(slaveLotStep) ? instrumentDetails["d"]["lotStep"]?.ToString() : slaveLotStep;
                    slaveMinLot = string.IsNullOrEmpty(slaveMinLot) ? instrumentDetails["d"]["minLot"]?.ToString() : slaveMinLot;
                    var tickSizeToken = instrumentDetails["d"]["tickSize"];
                    if (tickSizeToken is JArray tickSizeArray && tickSizeArray.Count > 0)
                    {
                        // The first tick size in an array wins, and a scalar token is used
                        // directly.
                        slaveTickSize = string.IsNullOrEmpty(slaveTickSize) ? tickSizeArray[0]["tickSize"]?.ToString() : slaveTickSize;
                    }
                    else
                    {
                        slaveTickSize = string.IsNullOrEmpty(slaveTickSize) ? tickSizeToken?.ToString() : slaveTickSize;
                    }
                    // Contract size again comes from lotSize. The write-back below needs
                    // slaveSymbolname to exist as a key in slaveInstrumentData.
                    slaveContractSize = string.IsNullOrEmpty(slaveContractSize) ? instrumentDetails["d"]["lotSize"]?.ToString() : slaveContractSize;
                    slaveMaxLot = string.IsNullOrEmpty(slaveMaxLot) ? instrumentDetails["d"]["maxLot"]?.ToString() : slaveMaxLot;

                    // Store updated slave instrument info
                    slaveInstrumentData[slaveSymbolname] = (
                        slaveInstrumentData[slaveSymbolname].Item1,
                        slaveInstrumentData[slaveSymbolname].Item2,
                        slaveLotStep, slaveMinLot, slaveTickSize, slaveContractSize, slaveMaxLot
                        );
                }
                catch (Exception ex)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        LogMessageSlave($"Failed to update symbol data for {slaveSymbolId}: {ex.Message}");
                    });
                    // Without the follower's lot step no size can be worked out, so no trade is sent.
                    return "0";
                }
            }

            // Lot size calculation based on selected risk management method
            double slaveLotsDouble = 0;
            // Every control read is marshalled to the UI thread because this method awaits network
            // calls and may resume elsewhere. The checks run in this order, so fixed lots would
            // win if more than one box were somehow checked.
            if (await Dispatcher.UIThread.InvokeAsync(() => cb_fixed_lots.IsChecked ?? false))
            {
                // NumericUpDown.Value is nullable, so a cleared box makes this cast throw.
                slaveLotsDouble = (double)(await Dispatcher.UIThread.InvokeAsync(() => nud_fixed_lots.Value))!;
            }
            else if (await Dispatcher.UIThread.InvokeAsync(() => cb_risk_factor.IsChecked ?? false))
            {
                // Both balances are strings and are parsed with double.Parse using the current
                // culture.
                double slaveBalance = double.Parse(GetSlaveAccountBalance(slaveAccountId));
                double masterBalance = double.Parse(GetMasterAccountBalance(masterAccountId));
                // Example: a slave balance of 5000 against a master balance of 10000 gives a ratio
                // of 0.5. With risk factor 2 and master lots 1.0, the slave gets 0.5 × 2 × 1.0 =
                // 1.0 lots before rounding.
                double ratio = slaveBalance / masterBalance;
                double contractSizeRatio = double.Parse(masterContractSize) / double.Parse(slaveContractSize);

                double riskFactor = (double)(await Dispatcher.UIThread.InvokeAsync(() => nud_risk_factor.Value))!;
                slaveLotsDouble = ratio * riskFactor * double.Parse(masterLots);
            }
            else if (await Dispatcher.UIThread.InvokeAsync(() => cb_lot_multiplier.IsChecked ?? false))
            {
                // Example: a multiplier of 1.5 on 0.4 master lots gives 0.6 lots before rounding.
                slaveLotsDouble = (double)(await Dispatcher.UIThread.InvokeAsync(() => nud_lot_multiplier.Value))! * double.Parse(masterLots);
            }
            else
            {
                // With no sizing method checked, no trade is sent.
                await Dispatcher.UIThread.InvokeAsync(() => ShowMessageBox("Select One Of The Risk Managements To Open Trades"));
                return "0";
            }

            // Adjust lot size based on lot step and min/max lot requirements
            slaveLotsDouble = Math.Round(slaveLotsDouble / double.Parse(slaveLotStep)) * double.Parse(slaveLotStep);
            // Math.Round defaults to round-half-to-even. With a 0.1 lot step, 0.37 becomes
            // Round(3.7) × 0.1 = 0.4, but 0.25 becomes Round(2.5) × 0.1 = 0.2. The second rounding
            // trims floating-point noise such as 0.4000000000000001 and drops any precision beyond
            // two decimals.
            slaveLotsDouble = Math.Round(slaveLotsDouble, 2);

            // Validate against max and min lots
            if (await Dispatcher.UIThread.InvokeAsync(() => cb_max_lots_to_copy.IsChecked ?? false) && slaveLotsDouble > (double)(await Dispatcher.UIThread.InvokeAsync(() => nud_max_lots_to_copy.Value))!)
            {
                LogMessageSlave("Trade Ignored As Lot Size Is Above Max Lot Size Filter");
                return "0";
            }
            // The min filter runs before round-up, so a size below this filter is rejected even
            // when round-up would have raised it.
            if (await Dispatcher.UIThread.InvokeAsync(() => cb_min_lots_to_copy.IsChecked ?? false) && slaveLotsDouble < (double)(await Dispatcher.UIThread.InvokeAsync(() => nud_min_lots_to_copy.Value))!)
            {
                LogMessageSlave("Trade Ignored As Lot Size Is Below Min Lot Size Filter");
                return "0";
            }

            // Round up if necessary
            if (await Dispatcher.UIThread.InvokeAsync(() => cb_round_up.IsChecked ?? false) && slaveLotsDouble < double.Parse(slaveMinLot))
            {
                slaveLotsDouble = double.Parse(slaveMinLot);
            }

            // The result is formatted with the current culture's number format.
            return slaveLotsDouble.ToString();
        }
    
        /// <summary>
        /// Scans the dictionary for the entry whose id (Item1) matches and returns its first route
        /// id. It returns null when no entry matches or when the matching entry has an empty route
        /// list.
        /// </summary>
        private string GetSymbolRouteById(Dictionary<string, (string, List<string>, string, string, string, string, string)> instrumentData, string symbolId)
        {
            foreach (var symbolInfo in instrumentData)
            {
                if (symbolInfo.Value.Item1 == symbolId)
                {
                    return symbolInfo.Value.Item2.FirstOrDefault();
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan restricted to masterInstrumentData. It rejects a null or empty id and returns
        /// null while the data is missing or empty.
        /// </summary>
        private string GetMasterSymbolRouteById(string masterSymbolId)
        {
            if (string.IsNullOrEmpty(masterSymbolId))
                throw new ArgumentException("Master symbol ID cannot be null or empty.", nameof(masterSymbolId));

            if (masterInstrumentData == null || masterInstrumentData.Count == 0)
                return null;

            foreach (var symbolInfo in masterInstrumentData)
            {
                if (symbolInfo.Value.Item1 == masterSymbolId)
                {
                    return symbolInfo.Value.Item2.FirstOrDefault();
                }
            }
            return null;
        }

        /// <summary>
        /// Reverse lookup from instrument id to the dictionary key, which is the instrument name,
        /// or null when no entry matches.
        /// </summary>
        private string GetSymbolNameById(Dictionary<string, (string, List<string>, string, string, string, string, string)> instrumentData, string symbolId)
        {
            foreach (var symbolInfo in instrumentData)
            {
                if (symbolInfo.Value.Item1 == symbolId)
                {
                    return symbolInfo.Key;
                }
            }
            return null;
        }
    
        /// <summary>
        /// Returns the five cached detail strings for an id, which stay empty strings until
        /// GetSlaveLotSize fills them. It returns null when the id is not found and throws when the
        /// dictionary itself is null.
        /// </summary>
        private (string LotStep, string MinLot, string TickSize, string ContractSize, string MaxLot)? GetValuesBySymbolId(Dictionary<string, (string, List<string>, string, string, string, string, string)> instrumentData, string symbolId)
        {
            if (instrumentData == null)
            {
                throw new InvalidOperationException("Instrument data is not initialized.");
            }

            foreach (var symbolInfo in instrumentData)
            {
                if (symbolInfo.Value.Item1 == symbolId)
                {
                    return (symbolInfo.Value.Item3, symbolInfo.Value.Item4, symbolInfo.Value.Item5, symbolInfo.Value.Item6, symbolInfo.Value.Item7);
                }
            }

            return null;
        }

        /// <summary>
        /// Validates the id on the calling thread, then runs the name scan on the UI thread. It
        /// returns null when the data is empty or no entry has this id.
        /// </summary>
        private async Task<string> GetMasterSymbolNameById(string masterSymbolId)
        {
            if (string.IsNullOrEmpty(masterSymbolId))
                throw new ArgumentException("Master symbol ID cannot be null or empty.", nameof(masterSymbolId));

            if (masterInstrumentData == null || masterInstrumentData.Count == 0)
                return null;

            return await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var symbolInfo in masterInstrumentData)
                {
                    if (symbolInfo.Value.Item1 == masterSymbolId)
                    {
                        return symbolInfo.Key;
                    }
                }
                return null;
            });
        }

        /// <summary>
        /// Slave counterpart of GetMasterSymbolNameById, with the same argument check and UI-thread
        /// scan.
        /// </summary>
        private async Task<string> GetSlaveSymbolNameById(string slaveSymbolId)
        {
            if (string.IsNullOrEmpty(slaveSymbolId))
                throw new ArgumentException("Slave symbol ID cannot be null or empty.", nameof(slaveSymbolId));

            if (slaveInstrumentData == null || slaveInstrumentData.Count == 0)
                return null;


            return await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var symbolInfo in slaveInstrumentData)
                {
                    if (symbolInfo.Value.Item1 == slaveSymbolId)
                    {
                        return symbolInfo.Key;
                    }
                }
                return null;
            });
        }

        /// <summary>
        /// Resolves the follower instrument the user mapped to a leader instrument. It finds the
        /// leader's name, then the row in symbolPanel whose TextBlock matches that name
        /// case-insensitively. It then looks up that row's ComboBox selection in
        /// slaveInstrumentData. The result is null when there is no such row, no selection, or the
        /// selection is not a known slave symbol.
        /// </summary>
        private async Task<string> GetSlaveSymbolIdByMasterId(string masterSymbolId)
        {
            string? masterSymbol = await GetMasterSymbolNameById(masterSymbolId);
            if (masterSymbol == null)
                return null;

            return await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var child in symbolPanel.Children)
                {
                    if (child is StackPanel symbolBlock && symbolBlock.Children.Count >= 2)
                    {
                        if (symbolBlock.Children[0] is TextBlock masterText && symbolBlock.Children[1] is ComboBox symbolComboBox)
                        {
                            if (masterText.Text.Equals(masterSymbol, StringComparison.OrdinalIgnoreCase))
                            {
                                var selectedSlaveSymbol = symbolComboBox.SelectedItem?.ToString();
                                if (!string.IsNullOrEmpty(selectedSlaveSymbol) && slaveInstrumentData.TryGetValue(selectedSlaveSymbol, out var slaveDetails))
                                {
                                    return slaveDetails.Item1;
                                }
                            }
                        }
                    }
                }
                return null;
            });
        }

        /// <summary>
        /// Same row lookup as GetSlaveSymbolIdByMasterId, but returns the first route id of the
        /// selected follower instrument.
        /// </summary>
        private async Task<string> GetSlaveSymbolRouteByMasterId(string masterSymbolId)
        {
            string? masterSymbol = await GetMasterSymbolNameById(masterSymbolId);
            if (masterSymbol == null)
                return null;

            return await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var child in symbolPanel.Children)
                {
                    if (child is StackPanel symbolBlock && symbolBlock.Children.Count >= 2)
                    {
                        if (symbolBlock.Children[0] is TextBlock masterText && symbolBlock.Children[1] is ComboBox symbolComboBox)
                        {
                            if (masterText.Text.Equals(masterSymbol, StringComparison.OrdinalIgnoreCase))
                            {
                                var selectedSlaveSymbol = symbolComboBox.SelectedItem?.ToString();
                                if (!string.IsNullOrEmpty(selectedSlaveSymbol) && slaveInstrumentData.TryGetValue(selectedSlaveSymbol, out var slaveDetails))
                                {
                                    return slaveDetails.Item2.FirstOrDefault();
                                }
                            }
                        }
                    }
                }
                return null;
            });
        }

        /// <summary>
        /// Math.Round uses round-half-to-even here too, so 0.125 with 2 digits gives 0.12.
        /// </summary>
        private double NormalizeDouble(double value, int digits)
        {
            return Math.Round(value, digits); // Rounds the value to the specified number of digits
        }

        /// <summary>
        /// Checking one sizing method unchecks the other two. Unchecking a box leaves the others
        /// alone, so all three can end up unchecked, and then GetSlaveLotSize returns "0".
        /// </summary>
        private void cb_fixed_lots_CheckedChanged(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (cb_fixed_lots.IsChecked == true)
            {
                cb_lot_multiplier.IsChecked = false;
                cb_risk_factor.IsChecked = false;
            }
        }

        private void cb_lot_multiplier_CheckedChanged(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (cb_lot_multiplier.IsChecked == true)
            {
                cb_fixed_lots.IsChecked = false;
                cb_risk_factor.IsChecked = false;
            }
        }

        private void cb_risk_factor_CheckedChanged(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (cb_risk_factor.IsChecked == true)
            {
                cb_fixed_lots.IsChecked = false;
                cb_lot_multiplier.IsChecked = false;
            }
        }
   
        /// <summary>
        /// Uses the first RadioButton in flp_Accounts. Its Tag holds the account id, which keys
        /// accountsInfo and supplies the accNum header.
        /// </summary>
        private async Task GetMasterTradelockerSymbolInfo()
        {
            var selectedRadioButton = flp_Accounts.Children.OfType<RadioButton>().FirstOrDefault();

            if (selectedRadioButton != null)
            {
                string selectedAccountId = selectedRadioButton.Tag.ToString();

                if (!accountsInfo.TryGetValue(selectedAccountId, out var accountDetails))
                {
                    ShowMessageBox("Master account information not found.");
                    return;
                }

                string selectedAccNum = accountDetails["accNum"];
                string url = $"https://{masterDemoOrLive}/backend-api/trade/accounts/{selectedAccountId}/instruments";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Authorization", "Bearer " + m_MasterAccessToken);
                request.Headers.Add("accNum", selectedAccNum);

                try
                {
                    // Uses the shared client field rather than a per-call client.
                    var response = await client.SendAsync(request);
                    string result = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        JObject data = JObject.Parse(result);
                        // Success needs both an HTTP success code and "s" equal to "ok" in the
                        // body, with "d.instruments" being an array.
                        if (data["s"]?.ToString() == "ok")
                        {
                            var instruments = data["d"]["instruments"] as JArray;
                            if (instruments == null)
                            {
                                ShowMessageBox("Unexpected JSON format: 'instruments' is not an array.");
                                return;
                            }

                            // The dictionary is replaced wholesale, so any instrument details
                            // cached by earlier sizing calls are discarded.
                            masterInstrumentData = new Dictionary<string, (string, List<string>, string, string, string, string, string)>();

                            for (int i = 0; i < instruments.Count; i++)
                            {
                                string tradableInstrumentId = instruments[i]["tradableInstrumentId"]?.ToString();
                                // An instrument without a routes array gets an empty list, and
                                // route lookups for it then return null.
                                var routes = (instruments[i]["routes"] as JArray)?.Select(r => r["id"]?.ToString()).ToList() ?? new List<string>();

                                string name = instruments[i]["name"]?.ToString();

                                // Entries are keyed by name, so a later instrument with the same
                                // name overwrites an earlier one. The empty detail fields make
                                // GetSlaveLotSize fetch them on first use.
                                masterInstrumentData[name] = (tradableInstrumentId, routes, "", "", "", "", "");
                            }

                            LogMessage("Master symbols retrieved successfully.");
                            // The symbol rows are built before the ping loop is awaited, and this
                            // is what unlocks the slave login controls.
                            PopulateMasterSymbols();

                            await StartMasterPingAsync();

                            return;
                        }
                        else
                        {
                            ShowMessageBox("Failed to retrieve instruments. Response: " + data.ToString());
                            return;
                        }
                    }
                    else
                    {
                        ShowMessageBox($"Failed to retrieve master symbols | Code: {(int)response.StatusCode} | {result}");
                    }
                }
                catch (Exception ex)
                {
                    ShowMessageBox("An error occurred: " + ex.Message);
                }
            }
            else
            {
                ShowMessageBox("Please select a master account.");
                return;
            }
        }

        /// <summary>
        /// Slave counterpart: it uses the first CheckBox in flp_SAccounts, with its Tag as the key
        /// into slaveAccountsInfo.
        /// </summary>
        private async Task GetSlaveTradelockerSymbolInfo()
        {
            var selectedCheckBox = flp_SAccounts.Children.OfType<CheckBox>().FirstOrDefault();

            if (selectedCheckBox != null)
            {
                string selectedAccountId = selectedCheckBox.Tag.ToString();

                if (!slaveAccountsInfo.TryGetValue(selectedAccountId, out var accountDetails))
                {
                    ShowMessageBox("Slave account information not found.");
                    return;
                }

                string selectedAccNum = accountDetails["accNum"];
                string url = $"https://{slaveDemoOrLive}/backend-api/trade/accounts/{selectedAccountId}/instruments";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Authorization", "Bearer " + m_SlaveAccessToken);
                request.Headers.Add("accNum", selectedAccNum);

                try
                {
                    var response = await client.SendAsync(request);
                    string result = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        JObject data = JObject.Parse(result);
                        if (data["s"]?.ToString() == "ok")
                        {
                            var instruments = data["d"]["instruments"] as JArray;
                            if (instruments == null)
                            {
                                ShowMessageBox("Unexpected JSON format: 'instruments' is not an array.");
                                return;
                            }

                            // Replacing the dictionary here also discards slave details cached by
                            // earlier sizing calls.
                            slaveInstrumentData = new Dictionary<string, (string, List<string>, string, string, string, string, string)>();

                            for (int i = 0; i < instruments.Count; i++)
                            {
                                string tradableInstrumentId = instruments[i]["tradableInstrumentId"]?.ToString();
                                var routes = (instruments[i]["routes"] as JArray)?.Select(r => r["id"]?.ToString()).ToList() ?? new List<string>();

                                string name = instruments[i]["name"]?.ToString();

                                // Duplicate names overwrite earlier entries, and the five detail
                                // fields start empty.
                                slaveInstrumentData[name] = (tradableInstrumentId, routes, "", "", "", "", "");
                            }

                            LogMessageSlave("Slave symbols retrieved successfully.");
                            // PopulateSlaveSymbols only fills rows that PopulateMasterSymbols has
                            // already created, so the master symbols must be loaded first.
                            PopulateSlaveSymbols();

                            await StartSlavePingAsync();

                            return;
                        }
                        else
                        {
                            ShowMessageBox("Failed to retrieve instruments. Response: " + data.ToString());
                        }
                    }
                    else
                    {
                        ShowMessageBox($"Failed to retrieve slave symbols | Code: {(int)response.StatusCode} | {result}");
                    }
                }
                catch (Exception ex)
                {
                    ShowMessageBox("An error occurred: " + ex.Message);
                }
            }
            else
            {
                ShowMessageBox("Please select a slave account.");
                return;
            }
        }

        private void PopulateMasterSymbols()
        {
            // Clearing the panel drops any earlier slave selections along with the rows.
            symbolPanel.Children.Clear(); // Clears any existing UI elements

            // Retrieve the symbol keys from masterInstrumentData
            var symbolList = masterInstrumentData.Keys.ToList();

            foreach (var symbol in symbolList)
            {
                // Create a StackPanel for each symbol row
                var symbolBlock = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Margin = new Avalonia.Thickness(0, 5) // Add spacing between rows
                };

                // Create a TextBlock for the symbol name
                var symbolText = new TextBlock
                {
                    Text = symbol,
                    Width = 140,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#B6B8BA"))
                };
                // Each row must hold the TextBlock at index 0 and the ComboBox at index 1, because
                // PopulateSlaveSymbols and the lookups by master id match children by those
                // positions.
                symbolBlock.Children.Add(symbolText);

                // Create a ComboBox for user input (e.g., mapping symbols)
                var symbolComboBox = new ComboBox
                {
                    Width = 140,
                    ItemsSource = new List<string>(), // Will be populated in PopulateSlaveSymbols
                    SelectedIndex = -1 // No selection by default
                };
                // The ComboBox starts empty and unselected, and PopulateSlaveSymbols fills it
                // later.
                symbolBlock.Children.Add(symbolComboBox);

                // Add the row to symbolPanel
                symbolPanel.Children.Add(symbolBlock);
            }

            // Hide loading bar once symbols are populated
            gif_bar.IsVisible = false;
            // Unlocks the slave login and locks the master login, so the slave can only log in
            // after the master symbols are loaded.
            bt_StlLogin.IsEnabled = true;
            tb_StlEmail.IsEnabled = true;
            tb_StlPassword.IsEnabled = true;
            tb_StlServer.IsEnabled = true;
            cmb_slave_demo_live.IsEnabled = true;

            bt_tlLogin.IsEnabled = false;
            tb_tlEmail.IsEnabled = false;
            tb_tlPassword.IsEnabled = false;
            tb_tlServer.IsEnabled = false;
            cmb_master_demo_live.IsEnabled = false;
        }

        private void PopulateSlaveSymbols()
        {
            // A missing slave dictionary yields an empty list, which leaves every ComboBox empty
            // with a null selection.
            var symbolList = slaveInstrumentData?.Keys?.ToList() ?? new List<string>();

            foreach (var child in symbolPanel.Children)
            {
                if (child is StackPanel symbolBlock && symbolBlock.Children.Count >= 2)
                {
                    if (symbolBlock.Children[0] is TextBlock masterText && symbolBlock.Children[1] is ComboBox symbolComboBox)
                    {
                        string masterSymbol = masterText.Text;

                        // Populate the ComboBox with symbols
                        symbolComboBox.ItemsSource = symbolList;

                        // Find a case-insensitive exact match
                        var bestMatch = symbolList.FirstOrDefault(slaveSymbol =>
                            slaveSymbol.Equals(masterSymbol, StringComparison.OrdinalIgnoreCase)) ??
                            symbolList.FirstOrDefault(); // Fallback to first symbol if no match

                        // Example: for master "EURUSD" and slave list ["eurusd", "GBPUSD"],
                        // "eurusd" is chosen. With no case-insensitive match the first slave
                        // symbol is chosen, even though it is unrelated. Every ComboBox shares the
                        // same list instance.
                        symbolComboBox.SelectedItem = bestMatch;
                    }
                }
            }

            // Hide loading bar
            gif_bar.IsVisible = false;
            // The bt_tlLoop button is enabled only once slave symbols are mapped, and the slave
            // login is then locked.
            bt_tlLoop.IsEnabled = true;
            bt_StlLogin.IsEnabled = false;
            tb_StlEmail.IsEnabled = false;
            tb_StlPassword.IsEnabled = false;
            tb_StlServer.IsEnabled = false;
            cmb_slave_demo_live.IsEnabled = false;
            // The status shows as connected once both symbol lists are loaded and mapped.
            tb_connectionstatus.Text = "Connection Status: Connected";
            tb_connectionstatus.Foreground = Avalonia.Media.Brushes.Yellow;
        }
    }
}
