/*
 * Runs the master and slave ping loops endlessly, each waiting one interval before its first ping
 * and between pings.
 */
using System.Threading.Tasks;
using Avalonia.Controls;

namespace DradaNix;

public partial class MainWindow : Window
{
    private async Task MasterPingLoopAsync()
    {
        await Task.Delay(_interval);
        while (true)
        {
            await ExecuteMasterPing();
            // Waiting only after each ping finishes means a slow ping lengthens the cycle instead
            // of overlapping the next one.
            await Task.Delay(_interval);
        }
    }

    private async Task SlavePingLoopAsync()
    {
        await Task.Delay(_interval);
        while (true)
        {
            await ExecuteSlavePing();
            await Task.Delay(_interval);
        }
    }
}
