using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DradaNix;

/// <summary>
/// The main window of another version of the program (a ping sender). This version builds it but
/// opens it nowhere.
/// </summary>
public partial class PingSenderWindow : Window
{
    public PingSenderWindow()
    {
        InitializeComponent();
    }

    // The custom URL is typed in the master server box.
    private void CustomRadio_Click(object sender, RoutedEventArgs e)
    {
        MasterServerURLBox.Focus();
    }
}
