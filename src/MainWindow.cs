/*
 * Keeps the copier's pending-order and position maps in per-server JSON files, and drives the main
 * window: tab switching, license and trial checks, credential storage, and trade events that are
 * forwarded to order methods. The two maps are each saved as one JSON object whose keys are the
 * text form of a (ticket, account) tuple; ParseKey turns those keys back into tuples, and each
 * restored entry is handed to AddPendingOrder or AddPositionMapping. Every file name starts with
 * slaveserver, so each slave server has its own pair of files. A license check runs GetUserName
 * first and, only if it returns a non-empty name, GetSubscriptionStatus; that unlocks the other
 * tabs and shows the connection panel. The position and order event handlers read the optional
 * signal delay from the UI thread, wait that long, log the event, and then call the matching
 * market or pending order method.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Http;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Controls.ApplicationLifetimes;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using System;
using System.Threading;
using System.IO;
using Newtonsoft.Json.Linq;

namespace DradaNix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resets the saved pending orders for the current slaveserver to an empty JSON object; a
    /// missing file is left missing rather than created.
    /// </summary>
    public void EmptyPendingOrders(string filePath)
    {
        try
        {
            string filename = Path.Combine(filePath, $"{slaveserver}_orders.json");
            if (File.Exists(filename))
            {
                // Writing "{}" instead of deleting keeps a valid empty object, which
                // LoadMappingsFromFile reads back as zero entries.
                File.WriteAllText(filename, "{}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error emptying pending orders: " + ex.Message);
        }
    }



    /// <summary>
    /// Same reset as EmptyPendingOrders, applied to the positions file of the current slaveserver.
    /// </summary>
    public void EmptyPositionMappings(string filePath)
    {
        try
        {
            string filename = Path.Combine(filePath, $"{slaveserver}_positions.json");
            if (File.Exists(filename))
            {
                File.WriteAllText(filename, "{}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error emptying position mappings: " + ex.Message);
        }
    }


    /// <summary>
    /// The file names used by these save and load pairs must match, or a saved map is never found
    /// again; both sides build them from slaveserver plus a fixed suffix.
    /// </summary>
    public void SavePendingOrdersToFile(string filePath)
    {
        SaveMappingsToFile(pendingOrders, Path.Combine(filePath, $"{slaveserver}_orders.json"), "pending orders");
    }

    public void SavePositionMappingsToFile(string filePath)
    {
        SaveMappingsToFile(positionMappings, Path.Combine(filePath, $"{slaveserver}_positions.json"), "position mappings");
    }

    /// <summary>
    /// Restored entries go through AddPendingOrder one at a time, so the in-memory map is filled by
    /// the same path that adds live orders.
    /// </summary>
    public void PopulatePendingOrdersFromFile(string filePath)
    {
        LoadMappingsFromFile(Path.Combine(filePath, $"{slaveserver}_orders.json"), AddPendingOrder, "pending orders");
    }

    public void PopulatePositionMappingsFromFile(string filePath)
    {
        LoadMappingsFromFile(Path.Combine(filePath, $"{slaveserver}_positions.json"), AddPositionMapping, "position mappings");
    }

    // One JSON object: the (master id, accNum) key as its text, read back with ParseKey.
    private void SaveMappingsToFile(ConcurrentDictionary<(ulong, string), (string, ulong)> mappings, string filename, string what)
    {
        try
        {
            // The lock on the dictionary object holds the map and the file write together, so two
            // saves through this method can't interleave their writes to the same file.
            lock (mappings)
            {
                // Creates the target folder first so the first save on a new machine doesn't fail
                // on a missing directory.
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
                // The tuple key becomes text through its ToString form, for example (123, "A1")
                // becomes "(123, A1)", which is the shape ParseKey expects; each value tuple is
                // stored as its Item1 and Item2 fields.
                var data = mappings.ToDictionary(entry => entry.Key.ToString(), entry => entry.Value);
                File.WriteAllText(filename, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving {what}: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads a file written by SaveMappingsToFile and calls add with ticket, account and the two
    /// value parts for each entry; a missing file means nothing is added, and any read or parse
    /// error is logged and stops the load partway.
    /// </summary>
    private void LoadMappingsFromFile(string filename, Action<ulong, string, string, ulong> add, string what)
    {
        try
        {
            if (!File.Exists(filename))
            {
                return;
            }
            // Deserializing into the same value-tuple type used when saving lets Item1 and Item2
            // map straight back onto the stored fields.
            var data = JsonConvert.DeserializeObject<Dictionary<string, (string, ulong)>>(File.ReadAllText(filename));
            // A file holding JSON null gives a null dictionary; the empty fallback makes that case
            // add nothing instead of throwing.
            foreach (var entry in data ?? new Dictionary<string, (string, ulong)>())
            {
                // Keys that ParseKey rejects are skipped silently, so one malformed entry doesn't
                // stop the rest of the file from loading.
                var key = ParseKey(entry.Key);
                if (key != null)
                {
                    add(key.Value.ticketNo, key.Value.accountNumber, entry.Value.Item1, entry.Value.Item2);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading {what}: " + ex.Message);
        }
    }

    /// <summary>
    /// Turns "(123, A1)" into (123, "A1"): the parentheses are trimmed, the text is split on the
    /// comma, and the first part must parse as ulong. An account with a comma in it gives three
    /// parts and is rejected.
    /// </summary>
    private (ulong ticketNo, string accountNumber)? ParseKey(string key)
    {
        // Remove any leading/trailing parentheses
        key = key.Trim('(', ')');

        // Split the string based on the comma
        var parts = key.Split(new[] { ',' });

        // Ensure there are exactly 2 parts (ticketNo and accountNumber)
        if (parts.Length == 2)
        {
            // Parse the ticketNo and accountNumber
            if (ulong.TryParse(parts[0].Trim(), out ulong ticketNo))
            {
                // Trim removes the space that tuple ToString puts after the comma, so the account
                // text matches the original value.
                string accountNumber = parts[1].Trim();
                return (ticketNo, accountNumber);
            }
        }
        // Null covers both a wrong part count and a ticket that isn't a valid ulong.
        return null;
    }


    // Custom method to show a message box using the CustomMessageBox class
    public async Task ShowMessageBox(string message)
    {
        // Made and shown on the UI thread, so the polling threads may call it too
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Re-enters this method on the UI thread and waits there, so a caller on another
            // thread gets a task that finishes when the dialog does.
            await Dispatcher.UIThread.InvokeAsync(() => ShowMessageBox(message));
            return;
        }
        // Create a new CustomMessageBox
        var messageBox = new CustomMessageBox(message, "Info");

        // Show the message box as a modal dialog
        messageBox.WindowStartupLocation = WindowStartupLocation.CenterOwner; // Ensure it's centered
        // The main window of the desktop lifetime is used as the owner, which CenterOwner needs in
        // order to place the dialog.
        var lifetime = Avalonia.Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        await messageBox.ShowDialog(lifetime?.MainWindow);
    }

    // Method to activate a specific tab
    private void ActivateTab(Button btnSender, Border panelToShow)
    {
        // Hide all panels
        borderLicense.IsVisible = false;
        borderConnection.IsVisible = false;
        borderGeneral.IsVisible = false;
        borderSymbols.IsVisible = false;
        borderFilters.IsVisible = false;
        borderTime.IsVisible = false;
        borderLog.IsVisible = false;

        // Show the selected panel
        panelToShow.IsVisible = true;

        // Reset all buttons
        ResetButtons();

        // Highlight the active button
        btnSender.Background = new SolidColorBrush(Color.Parse("#0a3286"), 1); // Active color
        // These colors are set after ResetButtons because the reset clears every tab button, this
        // one included; in the reverse order no tab would appear active.
        btnSender.Foreground = Brushes.White;
    }

    // Reset button colors
    private void ResetButtons()
    {
        // Each tab button goes back to a transparent background with grey text; ActivateTab then
        // highlights only the chosen one.
        bt_panelLicense.Background = Brushes.Transparent;
        bt_panelLicense.Foreground = new SolidColorBrush(Color.Parse("#B6B8BA"), 1);

        bt_panelConnection.Background = Brushes.Transparent;
        bt_panelConnection.Foreground = new SolidColorBrush(Color.Parse("#B6B8BA"), 1);

        bt_panelGeneral.Background = Brushes.Transparent;
        bt_panelGeneral.Foreground = new SolidColorBrush(Color.Parse("#B6B8BA"), 1);

        bt_panelSymbols.Background = Brushes.Transparent;
        bt_panelSymbols.Foreground = new SolidColorBrush(Color.Parse("#B6B8BA"), 1);

        bt_panelFilters.Background = Brushes.Transparent;
        bt_panelFilters.Foreground = new SolidColorBrush(Color.Parse("#B6B8BA"), 1);

        bt_panelTime.Background = Brushes.Transparent;
        bt_panelTime.Foreground = new SolidColorBrush(Color.Parse("#B6B8BA"), 1);

        bt_panelLog.Background = Brushes.Transparent;
        bt_panelLog.Foreground = new SolidColorBrush(Color.Parse("#B6B8BA"), 1);
    }

    /// <summary>
    /// Locks the user out of every tab except License, and also disables the slave login fields,
    /// its login button and the loop button until a license or demo is set up.
    /// </summary>
    private void DisableAllButtonsExceptLicense()
    {
        bt_panelConnection.IsEnabled = false;
        bt_panelGeneral.IsEnabled = false;
        bt_panelSymbols.IsEnabled = false;
        bt_panelFilters.IsEnabled = false;
        bt_panelTime.IsEnabled = false;
        bt_panelLog.IsEnabled = false;

        bt_StlLogin.IsEnabled = false; tb_StlEmail.IsEnabled = false; tb_StlPassword.IsEnabled = false; tb_StlServer.IsEnabled = false; cmb_slave_demo_live.IsEnabled = false;
        bt_tlLoop.IsEnabled = false;
    }

    /// <summary>
    /// Turns the tab buttons back on and switches off the License tab. The slave login controls and
    /// the loop button disabled by DisableAllButtonsExceptLicense are not re-enabled here.
    /// </summary>
    private void EnableAllButtonsExceptLicense()
    {
        bt_panelConnection.IsEnabled = true;
        bt_panelGeneral.IsEnabled = true;
        bt_panelSymbols.IsEnabled = true;
        bt_panelFilters.IsEnabled = true;
        bt_panelTime.IsEnabled = true;
        bt_panelLog.IsEnabled = true;

        // Once a license or demo is active, the License tab can't be opened again during this
        // session.
        bt_panelLicense.IsEnabled = false;
    }

    // Button event handlers
    private void bt_panelLicense_Click(object sender, RoutedEventArgs e)
    {
        // Each tab handler casts its sender to Button, so these handlers are only meant to be
        // wired to Button clicks.
        ActivateTab((Button)sender, borderLicense);
    }

    private void bt_panelConnection_Click(object sender, RoutedEventArgs e)
    {
        ActivateTab((Button)sender, borderConnection);
    }

    private void bt_panelGeneral_Click(object sender, RoutedEventArgs e)
    {
        ActivateTab((Button)sender, borderGeneral);
    }

    private void bt_panelSymbols_Click(object sender, RoutedEventArgs e)
    {
        ActivateTab((Button)sender, borderSymbols);
    }

    private void bt_panelFilters_Click(object sender, RoutedEventArgs e)
    {
        ActivateTab((Button)sender, borderFilters);
    }

    private void bt_panelTime_Click(object sender, RoutedEventArgs e)
    {
        ActivateTab((Button)sender, borderTime);
    }

    private void bt_panelLog_Click(object sender, RoutedEventArgs e)
    {
        ActivateTab((Button)sender, borderLog);
    }

    private void bt_help_Click(object sender, RoutedEventArgs e)
    {
        string url = "https://brivavan.example/user-guides/";
        OpenUrl(url);
    }

    private void bt_more_Click(object sender, RoutedEventArgs e)
    {
        string url = "https://brivavan.example/products/";
        OpenUrl(url);
    }

    private void bt_log_Click(object sender, RoutedEventArgs e)
    {
        OpenLogDirectory();
    }

    private void OpenUrl(string url)
    {
        // UseShellExecute lets the operating system open the address in its default handler;
        // without it, Process.Start would try to run the address as a program file.
        var psi = new ProcessStartInfo { FileName = url, UseShellExecute = true };
        Process.Start(psi);
    }

    // Demo Button Click Method for Avalonia
    private async void DemoButton_Click(object sender, RoutedEventArgs e)
    {
        // Handle login and demo mode setup
        bt_panelLicense.IsEnabled = false;
        // The tab is activated in code with the Connection button as the sender, so the UI looks
        // the same as if that button had been clicked.
        ActivateTab(bt_panelConnection, borderConnection);
        // Enable all buttons after setting up the demo mode
        EnableAllButtonsExceptLicense();

        tb_loginstatus.Text = "License Status: Demo";         tb_loginstatus.Foreground = Brushes.Yellow;

        
        // The trial end date is the stored date plus seven days; for example, a stored start of
        // the 1st shows a valid-until time on the 8th.
        DateTime fileDateTime = GetOrCreateFileDateTime();
        // The message box task is not awaited, so the monitoring below starts while the dialog is
        // still open.
        ShowMessageBox($"This TradeLocker To TradeLocker Trial can be used for 4 Hours at a time on demo accounts only.\n\nThe Trial is Valid until: {fileDateTime.AddDays(7)}");
        // Monitor the shutdown date/time after the delay
        await MonitorShutdownDateTimeAsync(fileDateTime);
        // These awaits run one after another: the manual trial check starts only after the
        // date-based monitor finishes, and the countdown starts only after both are done.
        await MonitorShutdownDateTimeManual(trialManual);
        await StartShutdownCountdownAsync();
    }

    /// <summary>
    /// Writes the whole dictionary back to the credentials file, creating its folder if needed; a
    /// failure is only logged, and the previous file contents stay in place.
    /// </summary>
    private void SaveCredentials(Dictionary<string, string> data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(credentialsFilePath));
            string json = JsonConvert.SerializeObject(data, Formatting.Indented);
            File.WriteAllText(credentialsFilePath, json);
        }
        catch (Exception ex)
        {
            LogMessage("Failed to save credentials: " + ex.Message, "");
        }
    }

    /// <summary>
    /// Returns an empty dictionary when the file is missing, unreadable or holds JSON null, so
    /// callers can always add keys to the result.
    /// </summary>
    private Dictionary<string, string> LoadCredentials()
    {
        try
        {
            if (File.Exists(credentialsFilePath))
            {
                string json = File.ReadAllText(credentialsFilePath);
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            }
        }
        catch (Exception ex)
        {
            LogMessage("Failed to load credentials: " + ex.Message, "");
        }
        return new Dictionary<string, string>();
    }

    // Subscription check method
    private async void VerifyButton_Click(object sender, RoutedEventArgs e)
    {
        // Loading before saving keeps the Master and Slave entries written by the other login
        // buttons; if the file can't be read, the save that follows holds only the keys set here.
        var data = LoadCredentials();
        data["VerifyEmail"] = tb_email.Text; 
        data["VerifyPassword"] = tb_password.Text;
        SaveCredentials(data);

        // Verify and Demo stay disabled while the check runs, so a second click can't start
        // another check at the same time.
        bt_verify.IsEnabled = false;
        bt_demo.IsEnabled = false;

        gif_buffer.IsVisible = true;
        gif_bar.IsVisible = true;

        bool subscriptionCheckSuccessful = await HandleSubscriptionCheck();

        // Controls are restored only on failure; after a successful check the verify buttons stay
        // disabled and only gif_bar is hidden by HandleSubscriptionCheck.
        if (!subscriptionCheckSuccessful)
        {
            bt_verify.IsEnabled = true;
            bt_demo.IsEnabled = true;
            gif_buffer.IsVisible = false;
            gif_bar.IsVisible = false;
        }
    }

    /// <summary>
    /// Returns true only when a username is found and the subscription reports active; every
    /// failure path shows its own message and returns false.
    /// </summary>
    private async Task<bool> HandleSubscriptionCheck()
    {
        // Retrieve email and password from TextBoxes
        string email = tb_email.Text;
        string password = tb_password.Text;

        // First, attempt to get the username
        string username = await GetUserName(email, password);

        if (!string.IsNullOrEmpty(username))
        {
            // Get the subscription status

            (bool isActive, string newestVersion) = await GetSubscriptionStatus(username, product);
            if (isActive)
            {
                string remoteVersion = newestVersion;
                // Removing every "v" turns a reply such as "v1.4.2" into "1.4.2" so System.Version
                // can parse it.
                remoteVersion = remoteVersion.ToString();
                remoteVersion = remoteVersion.Replace("v", string.Empty);

                // The notice needs both versions to parse; if either fails, no update message
                // appears and the license still activates.
                if (System.Version.TryParse(remoteVersion, out System.Version remoteSubversion) && System.Version.TryParse(currentVersion, out System.Version currentSubversion))
                {
                    // Compare the version numbers properly
                    if (remoteSubversion > currentSubversion)
                    {
                        ShowMessageBox($"New Version Available: {remoteVersion} | Your Version: {currentVersion} | Please Go To Brivavan.example and Download It");
                    }
                }
                bt_panelLicense.IsEnabled = false;
                ActivateTab(bt_panelConnection, borderConnection);
                // Enable all buttons
                EnableAllButtonsExceptLicense();
                tb_loginstatus.Text = "License Status: Active License";             tb_loginstatus.Foreground = Brushes.Green;
                // Hides only the progress bar; gif_buffer, shown by VerifyButton_Click, is left
                // visible on success.
                gif_bar.IsVisible = false;
                return true;
            }
            else
            {
                ShowMessageBox("Subscription status could not be verified.");
            }
        }
        else
        {
            ShowMessageBox("Failed to retrieve username.");
        }

        return false; // Return false if no subscription found or login failed
    }

    // Get the username based on the provided email and password
    private async Task<string> GetUserName(string email, string password)
    {
        // The timestamp makes each request URL different, and EscapeDataString turns a null email
        // or password into an empty value instead of throwing.
        string endpoint = $"https://brivavan.example/check-login.php?email={Uri.EscapeDataString(email ?? string.Empty)}&password={Uri.EscapeDataString(password ?? string.Empty)}&timestamp={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        return await SendRequestAndGetResponse(endpoint, "Invalid email or password.");
    }

    // Get the subscription status based on the username and product name
    private async Task<(bool, string)> GetSubscriptionStatus(string username, string product)
    {
        string endpoint = $"https://brivavan.example/check-subscription.php?username={Uri.EscapeDataString(username ?? string.Empty)}&product_name={Uri.EscapeDataString(product ?? string.Empty)}&timestamp={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        return await SendSubscriptionRequest(endpoint);
    }

    // Generalized method to send a request and get the response
    private async Task<string> SendRequestAndGetResponse(string endpoint, string errorMessage)
    {
        try
        {
            // Any non-200 status shows "Request failed."; network errors and exceptions end in the
            // catch below, so this method always returns either a username or null.
            HttpResponseMessage response = await client.GetAsync(endpoint);

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                string result = await response.Content.ReadAsStringAsync();

                // The reply body is matched as exact text, so these two messages only appear for
                // those exact strings.
                if (result == "Incorrect password")
                {
                    ShowMessageBox("Login Failed: Incorrect Password. Please Try Again");
                    return null;
                }
                else if (result == "User not found")
                {
                    ShowMessageBox("Login Failed: User Not Found. \nPlease Register an Account at Brivavan.example");
                    return null;
                }
                else
                {
                    // Any other non-empty reply without "Error" in it is taken as the username
                    // itself.
                    if (!string.IsNullOrEmpty(result) && !result.Contains("Error"))
                    {
                        return result;
                    }
                    else
                    {
                        ShowMessageBox(errorMessage);
                        return null;
                    }
                }
            }
            else
            {
                ShowMessageBox("Request failed.");
                return null;
            }
        }
        catch (Exception ex)
        {
            ShowMessageBox("An error occurred: " + ex.Message);
            return null;
        }
    }

    // Send request for subscription status and get response
    private async Task<(bool, string)> SendSubscriptionRequest(string endpoint)
    {
        try
        {
            HttpResponseMessage response = await client.GetAsync(endpoint);
            // The body is read before the status is checked, but it is only used for a 200 reply.
            string result = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // Contains is used here while the other replies need an exact match, so an active
                // reply with extra text still counts as active.
                if (result.Contains("Active account"))
                {
                    // Strip the "Active account, version: " part to isolate the version number
                    string version = result.Replace("Active account, version: ", "");

                    // For "Active account, version: v2.0" the version returned is "v2.0";
                    // HandleSubscriptionCheck removes the "v" later.
                    return (true, version); // Return true and the version
                }
                else if (result == "Not Enough Activations")
                {
                    ShowMessageBox("License Status: Activation Limit Reached. \nPlease Purchase a New License If You Want To Use More Devices");
                }
                else if (result == "Not Active")
                {
                    ShowMessageBox("License Status: No Active License. \nPlease Purchase a License at Brivavan.example");
                }
                else if (result == "Subscription Expired")
                {
                    ShowMessageBox("License Status: License Has Expired, \nPlease Purchase a New License at Brivavan.example");
                }
                else
                {
                    ShowMessageBox("Unexpected Error");
                }

                // Each known inactive reply shows its own message, but all of them return the same
                // (false, null).
                return (false, null); // Return false if the subscription is not active
            }
            else
            {
                ShowMessageBox("Check Request Failed");
                return (false, null); // Request failed
            }
        }
        catch (Exception ex)
        {
            ShowMessageBox("An error occurred: " + ex.Message);
            return (false, null); // Error occurred
        }
    }

    private async void bt_tlLogin_Click(object sender, RoutedEventArgs e)
    {
        // Same load, merge and save as VerifyButton_Click, so the master login keeps the verify
        // and slave entries already stored.
        var data = LoadCredentials();
        data["MasterEmail"] = tb_tlEmail.Text;
        data["MasterPassword"] = tb_tlPassword.Text;
        data["MasterServer"] = tb_tlServer.Text;
        SaveCredentials(data);

        bt_tlLogin.IsEnabled = false;
        gif_bar.IsVisible = true;
        await HandleLogin();
    }

    private async void bt_StlLogin_Click(object sender, RoutedEventArgs e)
    {
        var data = LoadCredentials();
        data["SlaveEmail"] = tb_StlEmail.Text;
        data["SlavePassword"] = tb_StlPassword.Text;
        data["SlaveServer"] = tb_StlServer.Text;
        SaveCredentials(data);

        // The login button stays disabled here; re-enabling it is left to HandleSlaveLogin.
        bt_StlLogin.IsEnabled = false;
        gif_bar.IsVisible = true;
        await HandleSlaveLogin();
    }

    /// <summary>
    /// isCopying decides which call runs, so the same button starts copying when idle and stops it
    /// when running.
    /// </summary>
    private void bt_tlLoop_Click(object sender, RoutedEventArgs e)
    {
        if (!isCopying)
        {
            StartPositionLoop();
        }
        else
        {
            StopPositionLoop();
        }
    }

    /// <summary>
    /// Waits the optional signal delay, then logs the event and copies the opened position as a
    /// market order. The check box and the number box are read through the UI dispatcher because
    /// this handler may run off the UI thread.
    /// </summary>
    private async void PositionOpened(string master_ticket, string symbol, string side, string volume, string entry, string sl, string tp)
    {
        bool? IsChecked = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            return cb_signal_delay.IsChecked;
        });
        if (IsChecked == true)
        {
            decimal? DelayValue = await Dispatcher.UIThread.InvokeAsync(() => nud_signal_delay.Value);
            // The delay is in milliseconds and the decimal is truncated, so 250.9 waits 250 ms; a
            // null value waits 0 ms.
            int Delay = (int)(DelayValue ?? 0);
            await Task.Delay(Delay);
        }

        LogMessage($"Position Opened: TLTicket: {master_ticket} | Symbol: {symbol} | Side: {side} | Volume={volume} | Entry: {entry}, SL: {sl} | TP: {tp}", "");
        await SendMarketOrder(master_ticket, volume, symbol, side, sl, tp);
    }


    /// <summary>
    /// Uses the same delay step as PositionOpened, then closes the copied position for the given
    /// volume.
    /// </summary>
    private async void PositionClosed(string masterTicket, string volume, string symbol)
    {
        bool? IsChecked = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            return cb_signal_delay.IsChecked;
        });
        if (IsChecked == true)
        {
            decimal? DelayValue = await Dispatcher.UIThread.InvokeAsync(() => nud_signal_delay.Value);
            int Delay = (int)(DelayValue ?? 0);
            await Task.Delay(Delay);
        }

        LogMessage($"Position Closed: TLTicket=" + masterTicket, "");
        await CloseMarketOrder(masterTicket, volume, symbol);
    }


    /// <summary>
    /// Uses the same delay step, then passes the master ticket's new SL and TP to
    /// ModifyMarketOrder.
    /// </summary>
    private async void PositionModified(string master_ticket, string SL, string TP)
    {
        bool? IsChecked = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            return cb_signal_delay.IsChecked;
        });
        if (IsChecked == true)
        {
            decimal? DelayValue = await Dispatcher.UIThread.InvokeAsync(() => nud_signal_delay.Value);
            int Delay = (int)(DelayValue ?? 0);
            await Task.Delay(Delay);
        }

        LogMessage($"Position Modified: Master Ticket: {master_ticket} | SL: {SL} | TP: {TP}", "");
        await ModifyMarketOrder(master_ticket, SL, TP);
    }

    /// <summary>
    /// Uses the same path as a full close: CloseMarketOrder receives only the closed volume, so a
    /// partial close and a full close differ only in that value.
    /// </summary>
    private async void PositionPartiallyClosed(string masterTicket, string volume, string symbol)
    {
        bool? IsChecked = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            return cb_signal_delay.IsChecked;
        });
        if (IsChecked == true)
        {
            decimal? DelayValue = await Dispatcher.UIThread.InvokeAsync(() => nud_signal_delay.Value);
            int Delay = (int)(DelayValue ?? 0);
            await Task.Delay(Delay);
        }

        LogMessage($"Position Partially Closed " + volume, "");
        await CloseMarketOrder(masterTicket, volume, symbol);
    }

    /// <summary>
    /// Uses the same delay step, then closes the copied pending order found by TicketNo.
    /// </summary>
    private async void OrderClosed(string symbol, ulong TicketNo)
    {
        bool? IsChecked = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            return cb_signal_delay.IsChecked;
        });
        if (IsChecked == true)
        {
            decimal? DelayValue = await Dispatcher.UIThread.InvokeAsync(() => nud_signal_delay.Value);
            int Delay = (int)(DelayValue ?? 0);
            await Task.Delay(Delay);
        }

        LogMessage($"Order Closed: Symbol: {symbol} | TicketNo: {TicketNo}", "");
        await ClosePendingOrder(TicketNo, 0.01);
    }

    /// <summary>
    /// Uses the same delay step; every order detail is passed on unchanged to ModifyPendingOrder.
    /// </summary>
    private async void OrderModify(string symbol, double sl, double tp, double lotsize, long orderType, ulong TicketNo, double entry, string side, string type)
    {
        bool? IsChecked = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            return cb_signal_delay.IsChecked;
        });
        if (IsChecked == true)
        {
            decimal? DelayValue = await Dispatcher.UIThread.InvokeAsync(() => nud_signal_delay.Value);
            int Delay = (int)(DelayValue ?? 0);
            await Task.Delay(Delay);
        }

        LogMessage($"Order Modified: Symbol: {symbol} | SL: {sl} | TP: {tp} | Lotsize: {lotsize} | OrderType: {orderType} | TicketNo: {TicketNo}", "");
        await ModifyPendingOrder(symbol, sl, tp, lotsize, orderType, TicketNo, entry, side, type);
    }

    /// <summary>
    /// Uses the same delay step, then copies the new pending order with the master's TicketNo, so
    /// the copy can be matched to it later.
    /// </summary>
    private async void OrderOpened(string symbol, long orderType, double lotsize, double sl, double tp, double entry, ulong TicketNo, string side, string type)
    {
        bool? IsChecked = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            return cb_signal_delay.IsChecked;
        });
        if (IsChecked == true)
        {
            decimal? DelayValue = await Dispatcher.UIThread.InvokeAsync(() => nud_signal_delay.Value);
            int Delay = (int)(DelayValue ?? 0);
            await Task.Delay(Delay);
        }

        LogMessage($"Order Opened: Symbol: {symbol} | OrderType: {orderType} | Lotsize: {lotsize} | SL: {sl} | TP: {tp} | Entry: {entry} | TicketNo: {TicketNo}", "");
        await SendPendingOrder(symbol, orderType, lotsize, sl, tp, entry, TicketNo, side, type);
    }

    /// <summary>
    /// Returns the Entry field of the order with this id, or 0.0 when the id is not in the map or
    /// the order has no Entry.
    /// </summary>
    private double GetOrderEntry(string orderId, Dictionary<string, JObject> orders)
    {
        if (orders.TryGetValue(orderId, out JObject? orderData))
        {
            return orderData["Entry"]?.ToObject<double>() ?? 0.0;
        }
        return 0.0;
    }




}
