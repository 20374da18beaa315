/*
 * Signs the master and the slave into the trading backend and loads what the copier needs from
 * each side. A login posts the email, password and server fields as JSON to the token endpoint on
 * the host picked in that side's demo/live combo box. It stores the returned access and refresh
 * tokens, then sends the access token as a bearer header to fetch the account list into parallel
 * arrays and a per-id dictionary. Last, it builds the account picker from those arrays and loads
 * symbol info. The steps must run in that order, since each reads what the one before stored.
 * Every failure path shows a message, re-enables that side's login button and hides gif_bar; the
 * success path leaves both as they are.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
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
        /// masterDemoOrLive is assigned before the fields are validated, so even a rejected attempt
        /// changes the host that later master requests, such as GetAccountMetrics and
        /// GetOpenOrders, are sent to.
        /// </summary>
        private async Task HandleLogin()
        {

            string email = tb_tlEmail.Text;
            string password = tb_tlPassword.Text;
            string server = tb_tlServer.Text;
            // SelectionBoxItem is null while nothing is selected, and the demo host is used then.
            // The value is placed straight into https URLs, so the combo box items have to be bare
            // host names.
            masterDemoOrLive = cmb_master_demo_live.SelectionBoxItem?.ToString() ?? "demo.tradelocker.com";


            // A null or empty field stops the attempt before any request is made. The button and
            // busy indicator are restored here because nothing else restores them on this path.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(server))
            {
                ShowMessageBox("Please fill all fields and try again");
                bt_tlLogin.IsEnabled = true;
                gif_bar.IsVisible = false;
                return;
            }

            // Master and slave use the same endpoint path and differ only in host, so each side
            // can sign in against a different environment.
            string loginUrl = $"https://{masterDemoOrLive}/backend-api/auth/jwt/token";
            var jsonObject = new JObject
            {
                { "email", email },
                { "password", password },
                { "server", server }
            };
            var content = new StringContent(jsonObject.ToString(), Encoding.UTF8, "application/json");

            try
            {
                // The body is read before the status check so that the server's own text can be
                // shown in the failure message.
                var response = await client.PostAsync(loginUrl, content);
                string responseString = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {

                    // Extract the session token from the JSON response
                    if (GetSessionToken(responseString))
                    {
                        // Order matters from here on: GetAccountMetrics needs the token stored
                        // just above, and DisplayAccountSelection reads the arrays that
                        // GetAccountMetrics fills. GetAccountMetrics reports its own errors and
                        // returns normally, so the picker is still rebuilt from whatever the
                        // arrays hold at that point.
                        LogMessage("Master Login successful");
                        await GetAccountMetrics();
                        DisplayAccountSelection();
                        await GetMasterTradelockerSymbolInfo();
                    }
                    else
                    {
                        // Token parsing failed and has already shown its own message, so only the
                        // controls are restored.
                        bt_tlLogin.IsEnabled = true;
                        gif_bar.IsVisible = false;
                    }

                }
                else
                {
                    ShowMessageBox("Login failed: " + responseString);
                    bt_tlLogin.IsEnabled = true;
                    gif_bar.IsVisible = false;
                }
            }
            catch (Exception ex)
            {
                ShowMessageBox("An error occurred: " + ex.Message);
                bt_tlLogin.IsEnabled = true;
                gif_bar.IsVisible = false;
            }
        }

        /// <summary>
        /// Same chain as HandleLogin, run against the slave fields, tokens and host, with two extra
        /// steps: the slave server name is stored, and the saved order and position mappings are
        /// reloaded before the account list is fetched.
        /// </summary>
        private async Task HandleSlaveLogin()
        {

            string email = tb_StlEmail.Text;
            string password = tb_StlPassword.Text;
            string server = tb_StlServer.Text;
            slaveDemoOrLive = cmb_slave_demo_live.SelectionBoxItem?.ToString() ?? "demo.tradelocker.com";

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(server))
            {
                ShowMessageBox("Please fill all fields and try again");
                bt_StlLogin.IsEnabled = true;
                gif_bar.IsVisible = false;
                return;
            }

            string loginUrl = $"https://{slaveDemoOrLive}/backend-api/auth/jwt/token";
            var jsonObject = new JObject
            {
                { "email", email },
                { "password", password },
                { "server", server }
            };
            var content = new StringContent(jsonObject.ToString(), Encoding.UTF8, "application/json");

            try
            {
                var response = await client.PostAsync(loginUrl, content);
                string responseString = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {

                    // Extract the session token from the JSON response
                    if (GetSlaveSessionToken(responseString))
                    {
                        LogMessageSlave("Slave Login successful");
                        // slaveserver is stamped into every line that LogMessage and
                        // LogMessageSlave write. The success line logged just above therefore
                        // still carries the earlier value.
                        slaveserver = server;
                        // The pending-order and position maps are rebuilt from the orderslog and
                        // positionslog files at each slave login, before any copying can use them.
                        PopulatePendingOrdersFromFile(orderslog);
                        PopulatePositionMappingsFromFile(positionslog);

                        await GetSlaveAccountMetrics();
                        DisplaySlaveAccountSelection();

                        await GetSlaveTradelockerSymbolInfo();
                    }
                    else
                    {
                        bt_StlLogin.IsEnabled = true;
                        gif_bar.IsVisible = false;
                    }

                }
                else
                {
                    ShowMessageBox("Login failed: " + responseString);
                    bt_StlLogin.IsEnabled = true;
                    gif_bar.IsVisible = false;
                }
            }
            catch (Exception ex)
            {
                ShowMessageBox("An error occurred: " + ex.Message);
                bt_StlLogin.IsEnabled = true;
                gif_bar.IsVisible = false;
            }
        }

        /// <summary>
        /// Returns false only when the response does not parse as a JSON object. A JSON object
        /// without accessToken or refreshToken still returns true and leaves the missing token
        /// null, because the ?. operator yields null instead of throwing.
        /// </summary>
        private bool GetSessionToken(string data)
        {
            try
            {
                JObject parsedResponse = JObject.Parse(data);
                m_MasterAccessToken = parsedResponse["accessToken"]?.ToString();
                m_MasterRefreshToken = parsedResponse["refreshToken"]?.ToString();
                return true;
            }
            catch (Exception e)
            {
                ShowMessageBox($"Error extracting token: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Slave counterpart of GetSessionToken: it writes m_SlaveAccessToken and
        /// m_SlaveRefreshToken and follows the same true/false rule.
        /// </summary>
        private bool GetSlaveSessionToken(string data)
        {
            try
            {
                JObject parsedResponse = JObject.Parse(data);
                m_SlaveAccessToken = parsedResponse["accessToken"]?.ToString();
                m_SlaveRefreshToken = parsedResponse["refreshToken"]?.ToString();
                return true;
            }
            catch (Exception e)
            {
                ShowMessageBox($"Error extracting slave token: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Loads every account of the signed-in master user. The five arrays are replaced as a set
        /// and filled at the same index i, so index i in each array refers to one account.
        /// GetMasterAccountBalance relies on this when it finds an id's position in
        /// masterAccountIds and reads masterAccountBalances at that position.
        /// </summary>
        private async Task GetAccountMetrics()
        {
            string metricsUrl = $"https://{masterDemoOrLive}/backend-api/auth/jwt/all-accounts";
            var request = new HttpRequestMessage(HttpMethod.Get, metricsUrl);
            request.Headers.Add("Authorization", "Bearer " + m_MasterAccessToken);

            try
            {
                var response = await client.SendAsync(request);
                string result = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    JObject parsedResponse = JObject.Parse(result);
                    // If the body has no accounts property, the cast yields null and
                    // accounts.Count throws before any array is replaced. The catch then shows the
                    // error, and the previous arrays stay as they were.
                    JArray accounts = (JArray)parsedResponse["accounts"];

                    // Resize the arrays for 5 attributes now
                    masterAccountIds = new string[accounts.Count];
                    masterAccountNames = new string[accounts.Count];
                    masterAccountCurrencies = new string[accounts.Count];
                    masterAccountNumbers = new string[accounts.Count];
                    masterAccountBalances = new string[accounts.Count];  // New array for balance

                    for (int i = 0; i < accounts.Count; i++)
                    {
                        masterAccountIds[i] = (string)accounts[i]["id"];
                        masterAccountNames[i] = (string)accounts[i]["name"];
                        masterAccountCurrencies[i] = (string)accounts[i]["currency"];
                        masterAccountNumbers[i] = (string)accounts[i]["accNum"];
                        masterAccountBalances[i] = (string)accounts[i]["accountBalance"];  // Retrieve balance

                        // accountsInfo is keyed by account id and is only added to or overwritten
                        // here, never cleared, so ids from an earlier fetch remain in it.
                        // GetOpenOrders takes the accNum header value from this entry.
                        var accountInfo = new Dictionary<string, string>
                        {
                            { "id", masterAccountIds[i] },
                            { "name", masterAccountNames[i] },
                            { "currency", masterAccountCurrencies[i] },
                            { "accNum", masterAccountNumbers[i] },
                            { "balance", masterAccountBalances[i] }
                        };
                        accountsInfo[masterAccountIds[i]] = accountInfo;
                    }
                }
                else
                {
                    ShowMessageBox($"Failed to retrieve account metrics | Code: {(int)response.StatusCode} | {result}");
                }
            }
            catch (Exception ex)
            {
                ShowMessageBox("An error occurred: " + ex.Message);
            }
        }


        /// <summary>
        /// Slave counterpart of GetAccountMetrics: it fills the slave arrays and slaveAccountsInfo
        /// from the slave host, using the slave token.
        /// </summary>
        private async Task GetSlaveAccountMetrics()
        {
            string metricsUrl = $"https://{slaveDemoOrLive}/backend-api/auth/jwt/all-accounts";
            var request = new HttpRequestMessage(HttpMethod.Get, metricsUrl);
            request.Headers.Add("Authorization", "Bearer " + m_SlaveAccessToken);

            try
            {
                var response = await client.SendAsync(request);
                string result = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    JObject parsedResponse = JObject.Parse(result);
                    JArray accounts = (JArray)parsedResponse["accounts"];

                    // Resize the arrays for the 5 attributes
                    slaveAccountIds = new string[accounts.Count];
                    slaveAccountNames = new string[accounts.Count];
                    slaveAccountCurrencies = new string[accounts.Count];
                    slaveAccountNumbers = new string[accounts.Count];
                    slaveAccountBalances = new string[accounts.Count];  // New array for balance

                    for (int i = 0; i < accounts.Count; i++)
                    {
                        slaveAccountIds[i] = (string)accounts[i]["id"];
                        slaveAccountNames[i] = (string)accounts[i]["name"];
                        slaveAccountCurrencies[i] = (string)accounts[i]["currency"];
                        slaveAccountNumbers[i] = (string)accounts[i]["accNum"];
                        slaveAccountBalances[i] = (string)accounts[i]["accountBalance"];  // Retrieve balance

                        var accountInfo = new Dictionary<string, string>
                        {
                            { "id", slaveAccountIds[i] },
                            { "name", slaveAccountNames[i] },
                            { "currency", slaveAccountCurrencies[i] },
                            { "accNum", slaveAccountNumbers[i] },
                            { "balance", slaveAccountBalances[i] }
                        };
                        slaveAccountsInfo[slaveAccountIds[i]] = accountInfo;
                    }
                }
                else
                {
                    ShowMessageBox($"Failed to retrieve slave account metrics | Code: {(int)response.StatusCode} | {result}");
                }
            }
            catch (Exception ex)
            {
                ShowMessageBox("An error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the master picker as radio buttons in one panel, so at most one master account
        /// can be chosen. The loop is bounded by masterAccountNames but indexes masterAccountIds;
        /// both were sized to the same count. The Tag holds the id that GetOpenOrders reads from
        /// the checked button.
        /// </summary>
        private void DisplayAccountSelection()
        {
            flp_Accounts.Children.Clear();

            for (int i = 0; i < masterAccountNames.Length; i++)
            {
                var accountRadioButton = new RadioButton
                {
                    Content = masterAccountIds[i] ?? "",
                    Tag = masterAccountIds[i],
                    VerticalAlignment = VerticalAlignment.Center
                };
                flp_Accounts.Children.Add(accountRadioButton);
            }
        }

        /// <summary>
        /// Uses check boxes rather than radio buttons, so any number of slave accounts can be
        /// ticked at once. Each box's Tag holds its account id.
        /// </summary>
        private void DisplaySlaveAccountSelection()
        {
            flp_SAccounts.Children.Clear();

            for (int i = 0; i < slaveAccountNames.Length; i++)
            {
                var accountCheckBox = new CheckBox
                {
                    Content = slaveAccountIds[i] ?? "",
                    Tag = slaveAccountIds[i],
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0)
                };
                flp_SAccounts.Children.Add(accountCheckBox);
            }
        }

    }


}
