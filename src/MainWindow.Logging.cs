using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

namespace DradaNix
{
    public partial class MainWindow : Window
    {
        // Method to log message for Master Account
        private void LogMessage(string message, string additionalString = "")
        {
            // The line reaches lb_Log through the dispatcher, so the polling threads may log too.
            // The date in the file name starts a new file each day, and additionalString goes just
            // before ".txt".
            try
            {
                if (message == null)
                {
                    message = "No message provided.";
                }

                // Construct the log message with a timestamp
                string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: -{slaveserver}- {message}";

                // Add the log message to the ListBox
                Dispatcher.UIThread.Post(() => lb_Log.Items.Add(logMessage));

                // Scroll to the end of the ScrollViewer
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Scrolling is queued on the dispatcher rather than run inline, so it runs
                    // after the new item has been added.
                    sv_MLog.ScrollToEnd();
                });

                // Construct the log file path with optional additionalString
                string filePath = Path.Combine(logDirectory, $"Master_{DateTime.Now:yyyy-MM-dd}{additionalString}.txt");

                // Append the log message to the log file
                AppendToLogFile(filePath, logMessage);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error logging message to Master: " + ex.Message);
            }
        }


        // Method to log message for Slave Account
        private void LogMessageSlave(string message, string additionalString = "")
        {
            try
            {
                if (message == null)
                {
                    message = "No message provided.";
                }

                // Construct the log message with a timestamp
                string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: -{slaveserver}- {message}";

                // Add the log message to the ListBox
                Dispatcher.UIThread.Post(() => lb_SLog.Items.Add(logMessage));

                // Scroll to the end of the ScrollViewer
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    sv_SLog.ScrollToEnd();
                });

                // Construct the log file path with optional additionalString
                string filePath = Path.Combine(logDirectory, $"Slave_{DateTime.Now:yyyy-MM-dd}{additionalString}.txt");

                // Append the log message to the log file
                AppendToLogFile(filePath, logMessage);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error logging message to Slave: " + ex.Message);
            }
        }



        /// <summary>
        /// Opens and closes the file for every line, so each entry is on disk before this returns.
        /// Failures only reach the console.
        /// </summary>
        private void AppendToLogFile(string filePath, string logEntry)
        {
            try
            {
                Directory.CreateDirectory(logDirectory); // Ensure the directory exists

                using (StreamWriter file = File.AppendText(filePath))
                {
                    file.WriteLine(logEntry);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing to log file: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens logDirectory, where the log files are written. UseShellExecute is what lets a
        /// folder be opened with the system file manager.
        /// </summary>
        public static void OpenLogDirectory()
        {
            // Check if the directory exists to avoid exceptions
            if (Directory.Exists(logDirectory))
            {
                // Open the directory in File Explorer
                Process.Start(new ProcessStartInfo
                {
                    FileName = logDirectory,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            else
            {
                Console.WriteLine("Directory does not exist: " + logDirectory);
            }
        }

    }
}
