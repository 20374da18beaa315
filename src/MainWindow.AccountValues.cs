using Avalonia.Controls;
using System;

namespace DradaNix
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Looks the id up by position in the parallel master arrays. It returns null after a
        /// message box when the id is empty or not found, since IndexOf gives -1 when the id is
        /// absent.
        /// </summary>
        private string GetMasterAccountBalance(string masterAccountId)
        {

            if (string.IsNullOrEmpty(masterAccountId))
            {
                ShowMessageBox("Account ID is null or empty.");
                return null;
            }

            int index = Array.IndexOf(masterAccountIds, masterAccountId);
            // The length check covers a balance array shorter than the id array.
            if (index >= 0 && index < masterAccountBalances.Length)
            {
                return masterAccountBalances[index];
            }
            else
            {
                ShowMessageBox("Account ID not found or invalid index.");
                return null;
            }
        }

        /// <summary>
        /// Same lookup as GetMasterAccountBalance, over the slave arrays.
        /// </summary>
        private string GetSlaveAccountBalance(string slaveAccountId)
        {

            if (string.IsNullOrEmpty(slaveAccountId))
            {
                ShowMessageBox("Account ID is null or empty.");
                return null;
            }

            int index = Array.IndexOf(slaveAccountIds, slaveAccountId);
            if (index >= 0 && index < slaveAccountBalances.Length)
            {
                return slaveAccountBalances[index];
            }
            else
            {
                ShowMessageBox("Account ID not found or invalid index.");
                return null;
            }
        }

        /// <summary>
        /// Linear scan that returns Item3 to Item7 of the first entry whose Item1 equals symbolId,
        /// or null when none matches. It throws if the instrument data has not been loaded.
        /// </summary>
        private (string, string, string, string, string)? GetMasterValuesBySymbolId(string symbolId)
        {
            if (masterInstrumentData == null)
            {
                throw new InvalidOperationException("Master instrument data is not initialized.");
            }

            // Loop through the dictionary to find the matching instrumentId
            foreach (var kvp in masterInstrumentData)
            {
                var values = kvp.Value;

                // Check if the instrumentId (Item1 in the tuple) matches symbolId
                if (values.Item1 == symbolId)
                {
                    // Return the tuple of 5 values (Item3 to Item7)
                    return (values.Item3, values.Item4, values.Item5, values.Item6, values.Item7);
                }
            }

            // If not found, return null
            return null;
        }

        /// <summary>
        /// Same scan as GetMasterValuesBySymbolId, over slaveInstrumentData.
        /// </summary>
        private (string, string, string, string, string)? GetSlaveValuesBySymbolId(string symbolId)
        {
            if (slaveInstrumentData == null)
            {
                throw new InvalidOperationException("Master instrument data is not initialized.");
            }

            // Loop through the dictionary to find the matching instrumentId
            foreach (var kvp in slaveInstrumentData)
            {
                var values = kvp.Value;

                // Check if the instrumentId (Item1 in the tuple) matches symbolId
                if (values.Item1 == symbolId)
                {
                    // Return the tuple of 5 values (Item3 to Item7)
                    return (values.Item3, values.Item4, values.Item5, values.Item6, values.Item7);
                }
            }

            // If not found, return null
            return null;
        }








    }
}
