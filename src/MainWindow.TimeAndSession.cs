using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.Net;
using Avalonia.Controls.ApplicationLifetimes;
using System.Collections.Generic;

namespace DradaNix;

public partial class MainWindow : Window
{
    private async Task<bool> IsTradingAllowed()
    {
        // The time and the weekday come from two separate clock reads. Right at midnight they can
        // belong to different days.
        var now = DateTime.Now.TimeOfDay;
        var today = DateTime.Now.DayOfWeek;

        // Ensure the UI thread retrieves the checkbox states safely
        bool isDaySelected = false;

        // Checkboxes are read on the UI thread because this method may run elsewhere. A null
        // IsChecked counts as not selected.
        if (today == DayOfWeek.Monday)
            isDaySelected = await Dispatcher.UIThread.InvokeAsync(() => cb_trade_monday.IsChecked) == true;
        else if (today == DayOfWeek.Tuesday)
            isDaySelected = await Dispatcher.UIThread.InvokeAsync(() => cb_trade_tuesday.IsChecked) == true;
        else if (today == DayOfWeek.Wednesday)
            isDaySelected = await Dispatcher.UIThread.InvokeAsync(() => cb_trade_wednesday.IsChecked) == true;
        else if (today == DayOfWeek.Thursday)
            isDaySelected = await Dispatcher.UIThread.InvokeAsync(() => cb_trade_thursday.IsChecked) == true;
        else if (today == DayOfWeek.Friday)
            isDaySelected = await Dispatcher.UIThread.InvokeAsync(() => cb_trade_friday.IsChecked) == true;
        else if (today == DayOfWeek.Saturday)
            isDaySelected = await Dispatcher.UIThread.InvokeAsync(() => cb_trade_saturday.IsChecked) == true;
        else if (today == DayOfWeek.Sunday)
            isDaySelected = await Dispatcher.UIThread.InvokeAsync(() => cb_trade_sunday.IsChecked) == true;

        // Ensure checking the time filter state is also done on the UI thread
        var use_time_filter = await Dispatcher.UIThread.InvokeAsync(() => cb_use_time_filter.IsChecked);

        // This tests for false only. An indeterminate (null) time filter checkbox still goes
        // through the time window check.
        if (use_time_filter == false)
            return isDaySelected; // If not filtering by time, return day filter result only

        // Fetch start and end times safely
        TimeSpan tradingStartTime = TimeSpan.FromHours((double)(await Dispatcher.UIThread.InvokeAsync(() => nud_trading_start_time.Value))!.Value);
        // Spinner values are hours as decimals, so 9.5 becomes 09:30. A null value throws here.
        TimeSpan tradingEndTime = TimeSpan.FromHours((double)(await Dispatcher.UIThread.InvokeAsync(() => nud_trading_end_time.Value))!.Value);
        
        // Both ends are inclusive, so start 9 and end 17.5 allow 09:00 through 17:30 exactly. If
        // the start is later than the end, as in 22 to 2, the window runs across midnight.
        bool isTimeInRange = tradingStartTime <= tradingEndTime
            ? (now >= tradingStartTime && now <= tradingEndTime)
            : (now >= tradingStartTime || now <= tradingEndTime);

        // Combine day and time filter results
        return isDaySelected && isTimeInRange;
    }

    // Pings the slave account: swaps its refresh token for new tokens
    public async Task PingSlaveAccountAsync()
    {
        // Assemble the URI
        string requestUri = "https://" + slaveDemoOrLive + "/backend-api/auth/jwt/refresh";

        JObject requestBody = new JObject
        {
            {"refreshToken", m_SlaveRefreshToken}
        };

        using (var request = new HttpRequestMessage(HttpMethod.Post, requestUri))
        {
            request.Headers.TryAddWithoutValidation("Content-Type", "application/json; charset=utf-8");

            HttpContent content = new StringContent(requestBody.ToString(), System.Text.Encoding.UTF8, "application/json");

            try
            {
                // Sending the request using HttpClient
                HttpResponseMessage response = await client.PostAsync(requestUri, content);
                string responseContent = await response.Content.ReadAsStringAsync();
                HttpStatusCode statusCode = response.StatusCode;

                // Handling the response based on the status code
                GetSlaveSessionToken(responseContent);

                // The token is parsed before the status is checked, so error bodies reach it too.
                // Statuses other than 201 and 401 cause no further action.
                switch (statusCode)
                {
                    case HttpStatusCode.Created:
                        break;
                    case HttpStatusCode.Unauthorized:
                        // A 401 means the refresh token no longer works, so a full login replaces
                        // the session.
                        LogMessageSlave("Connection has timed out. Logging in again...", string.Empty);
                        await Dispatcher.UIThread.InvokeAsync(async () => { gif_bar.IsVisible = true; await HandleSlaveLogin(); });
                        break;
                }
            }
            catch (Exception ex)
            {
                LogMessageSlave("An error occurred: " + ex.Message, string.Empty);
            }
        }
    }

    // Pings the master account: swaps its refresh token for new tokens
    public async Task PingMasterAccountAsync()
    {
        // Assemble the URI
        string requestUri = "https://" + masterDemoOrLive + "/backend-api/auth/jwt/refresh";

        JObject requestBody = new JObject
        {
            {"refreshToken", m_MasterRefreshToken}
        };

        using (var request = new HttpRequestMessage(HttpMethod.Post, requestUri))
        {
            request.Headers.TryAddWithoutValidation("Content-Type", "application/json; charset=utf-8");

            HttpContent content = new StringContent(requestBody.ToString(), System.Text.Encoding.UTF8, "application/json");

            try
            {
                // Sending the request using HttpClient
                HttpResponseMessage response = await client.PostAsync(requestUri, content);
                string responseContent = await response.Content.ReadAsStringAsync();
                HttpStatusCode statusCode = response.StatusCode;

                // Handling the response based on the status code
                GetSessionToken(responseContent);

                switch (statusCode)
                {
                    case HttpStatusCode.Created:
                        break;
                    case HttpStatusCode.Unauthorized:
                        // A 401 means the refresh token no longer works, so a full login replaces
                        // the session.
                        LogMessage("Connection has timed out. Logging in again...", string.Empty);
                        await Dispatcher.UIThread.InvokeAsync(async () => { gif_bar.IsVisible = true; await HandleLogin(); });
                        break;
                }
            }
            catch (Exception ex)
            {
                LogMessage("An error occurred: " + ex.Message, string.Empty);
            }
        }
    }

    // Method to start the ping on a separate task
    public Task StartMasterPingAsync()
    {
        // Runs the token refresh loop on the thread pool, so the caller is not tied to the UI context.
        return Task.Run(async () => await MasterPingLoopAsync());
    }

    private async Task ExecuteMasterPing()
    {
        await PingMasterAccountAsync();
    }

    // Method to start the ping on a separate task
    public Task StartSlavePingAsync()
    {
        // Runs the token refresh loop on the thread pool, so the caller is not tied to the UI context.
        return Task.Run(async () => await SlavePingLoopAsync());
    }

    private async Task ExecuteSlavePing()
    {
        await PingSlaveAccountAsync();
    }

    /// <summary>
    /// Returns the stored first-run date, or creates the file holding the current time on the first
    /// run. Returns DateTime.MinValue on any read, parse or write failure.
    /// </summary>
    public static DateTime GetOrCreateFileDateTime()
    {
        // The file name is the encrypted form of a fixed name. It is found again only because
        // Encrypt always gives the same output for the same input.
        string encryptedFileName = Encrypt(unencypted_FileName);
        string filePath = Path.Combine(DirectoryPath, encryptedFileName);

        // Ensure the current time is calculated only once
        DateTime now = DateTime.Now;

        // Ensure the directory exists
        if (!Directory.Exists(DirectoryPath))
        {
            Directory.CreateDirectory(DirectoryPath);
        }

        if (File.Exists(filePath))
        {
            // File exists, read and decrypt its content
            try
            {
                string encryptedText = File.ReadAllText(filePath);
                string decryptedText = Decrypt(encryptedText);

                // Attempt to parse the decrypted text to a DateTime object
                if (DateTime.TryParse(decryptedText, out DateTime fileDateTime))
                {
                    return fileDateTime;
                }
                else
                {
                    throw new InvalidDataException("File content is not a valid date time.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading or decrypting file: " + ex.Message);
                return DateTime.MinValue;
            }
        }
        else
        {
            // File does not exist, create it with the current date and time, and encrypt the content
            try
            {
                // The date is written in the current culture's format and parsed back the same
                // way. A change of culture between runs can make the parse fail, which gives
                // MinValue.
                string encryptedText = Encrypt(now.ToString());
                File.WriteAllText(filePath, encryptedText);
                return now;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating or writing to file: " + ex.Message);
                return DateTime.MinValue;
            }
        }
    }

    // Encrypt a plaintext string
    static string Encrypt(string plainText)
    {
        using (Aes aesAlg = Aes.Create())
        {
            // The key is padded with spaces to 32 characters. AES needs 16, 24 or 32 bytes, so a
            // key whose UTF-8 form has any other length throws.
            byte[] key = Encoding.UTF8.GetBytes(EncryptionKey.PadRight(32)); // Ensure the key is 256-bits in length
            aesAlg.Key = key;
            // The IV is fixed and must be the same in Decrypt, or stored text cannot be read back.
            aesAlg.IV = new byte[16]; // Static IV

            ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            using (var msEncrypt = new MemoryStream())
            {
                using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                using (var swEncrypt = new StreamWriter(csEncrypt))
                {
                    swEncrypt.Write(plainText);
                }
                // The buffer is read only after the writer and crypto stream are disposed.
                // Disposing them writes the final padded block.
                return Convert.ToBase64String(msEncrypt.ToArray());
            }
        }
    }

    // Decrypt an encrypted string
    static string Decrypt(string encryptedText)
    {
        using (Aes aesAlg = Aes.Create())
        {
            byte[] key = Encoding.UTF8.GetBytes(EncryptionKey.PadRight(32));
            aesAlg.Key = key;
            aesAlg.IV = new byte[16]; // Static IV

            ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

            // Text that is not Base64, or that was made with another key, throws. Callers catch
            // this.
            using (var msDecrypt = new MemoryStream(Convert.FromBase64String(encryptedText)))
            using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
            using (var srDecrypt = new StreamReader(csDecrypt))
            {
                return srDecrypt.ReadToEnd();
            }
        }
    }

    // This method is asynchronous and will wait 4 hours before initiating shutdown
    public async Task StartShutdownCountdownAsync()
    {
        // Copying stops before the wait, so no trades are copied during the last four hours before
        // closing.
        StopPositionLoop();
        await Task.Delay(TimeSpan.FromHours(4)); // Wait for 4 hours

        // Perform the shutdown operation
        await ShowMessageBox("The application will close due to Demo 4 hours session finished.");
        (Application.Current!.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow!.Close();
    }

    // This method checks whether the current time has exceeded the shutdownDateTime value by one week
    public async Task MonitorShutdownDateTimeAsync(DateTime shutdownDateTime)
    {
        // The limit is seven days after the given date, compared against local time.
        if (DateTime.Now > shutdownDateTime.AddDays(7))
        {
            // Shutdown the application because the current time exceeds the one week limit
            StopPositionLoop();
            await ShowMessageBox("The application will close due to Demo one week limit reached.");
            (Application.Current!.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow!.Close();
        }
    }

    // This method checks whether the current time has exceeded the shutdownDateTime value
    public async Task MonitorShutdownDateTimeManual(DateTime shutdownDateTime)
    {
        if (DateTime.Now > shutdownDateTime)
        {
            // Shutdown the application because the current time exceeds the shutdownDateTime
            StopPositionLoop();
            await ShowMessageBox("The application will close due to Demo Expiration.");
            (Application.Current!.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow!.Close();
        }
    }

    /// <summary>
    /// Sums the profit of today's orders for one slave account. A missing account, unexpected JSON,
    /// an HTTP failure or an exception all return 0, the same as a day with no profit.
    /// </summary>
    private async Task<decimal> GetTodaysProfitLossAsync(string accountId)
    {
        if (!slaveAccountsInfo.TryGetValue(accountId, out var accountInfo))
        {
            LogMessageSlave($"Slave account information not found for ID: {accountId}", "");
            return 0;
        }
        var accNum = accountInfo["accNum"];
     
        var requestUri = $"https://{slaveDemoOrLive}/backend-api/trade/accounts/{accountId}/ordersHistory";

        var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        // Auth headers are set on each request, so the latest slave access token is always used.
        request.Headers.Add("Authorization", "Bearer " + m_SlaveAccessToken);
        request.Headers.Add("accNum", accNum);

        try
        {
            HttpResponseMessage response = await client.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                var jsonData = JObject.Parse(content);
                // If "d" is missing, the indexer throws, and the catch below returns 0.
                var ordersHistory = jsonData["d"]["ordersHistory"] as JArray;

                if (ordersHistory == null)
                {
                    LogMessageSlave("Unexpected JSON format: 'ordersHistory' is not an array.", "");
                    return 0;
                }

                var today = DateTime.Today;
                decimal todaysProfitLoss = 0;

                foreach (var order in ordersHistory)
                {
                    // Extract 'createdDate' and parse it as DateTime
                    var createdDate = order[5]?.ToObject<DateTime>() ?? DateTime.MinValue;
                    // Only the date part is compared, against the local today.
                    if (createdDate.Date == today)
                    {
                        // Extract 'profit' value and handle it as decimal
                        var profit = order[16]?.ToObject<decimal>() ?? 0m;
                        todaysProfitLoss += profit;
                    }
                }

                return todaysProfitLoss;
            }
            else
            {
                LogMessageSlave($"Failed to retrieve orders history | Code: {(int)response.StatusCode} | {content}", "");
            }
        }
        catch (Exception ex)
        {
            LogMessageSlave("An error occurred: " + ex.Message, "");
        }

        return 0;
    }

    /// <summary>
    /// Removes every space, including inner ones. Empty entries are kept: "a, ,b" gives
    /// ["a","","b"], and "" gives [""].
    /// </summary>
    public List<string> SplitStringToList(string input)
    {
        return input.Split(',')
                    .Select(s => s.Replace(" ", string.Empty))
                    .ToList();
    }

    /// <summary>
    /// Returns the slave account's total open positions and how many of them are on the given
    /// symbol. Any failure returns (0,0).
    /// </summary>
    private async Task<(int totalTrades, int matchingTrades)> GetOpenPositionsAsync(string accountId, string symbol)
    {
        // Ensure slaveAccountsInfo contains the necessary data before proceeding
        if (!slaveAccountsInfo.TryGetValue(accountId, out var accountInfo))
        {
            LogMessageSlave($"Slave account information not found for ID: {accountId}", "");
            return (0,0);
        }

        // Retrieve accNum using accountId from the pre-loaded mapping
        var accNum = accountInfo["accNum"];
     
        // Assemble the URI
        string requestUri = $"https://{slaveDemoOrLive}/backend-api/trade/accounts/{accountId}/positions";

        var request = new HttpRequestMessage(HttpMethod.Get, requestUri);

        request.Headers.Add("Authorization", "Bearer " + m_SlaveAccessToken);
        request.Headers.Add("accNum", accNum);

        try
        {
            HttpResponseMessage response = await client.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // Parse the content as JSON
                var jsonData = JObject.Parse(content);

                // Retrieve the positions array
                var positionsArray = jsonData["d"]["positions"] as JArray;

                if (positionsArray == null)
                {
                    return (0,0);
                }

                // Get the total number of positions
                var totalPositions = positionsArray.Count;

                // Initialize counter for positions with the specified symbol
                var matchingTrades = 0;

                // Loop through each position and check if the symbol matches
                foreach (var position in positionsArray)
                {
                    // Assuming each position has a 'symbol' value at index 1
                    var positionSymbol = position[1]?.ToString();

                    // The comparison is exact and case-sensitive, so "eurusd" does not match
                    // "EURUSD".
                    if (positionSymbol == symbol)
                    {
                        matchingTrades++;
                    }
                }

                return (totalPositions, matchingTrades);
            }
            else
            {
                LogMessageSlave($"Failed to retrieve positions | Code: {(int)response.StatusCode} | {content}", "");
            }
        }
        catch (Exception ex)
        {
            LogMessageSlave("An error occurred: " + ex.Message, "");
        }
        return (0, 0);
    }
}
