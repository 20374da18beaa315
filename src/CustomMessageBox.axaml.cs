/*
 * Builds a window entirely in code that shows a text message above a centered OK button, which
 * closes the window when clicked.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace DradaNix;

public class CustomMessageBox : Window
{
    public CustomMessageBox(string message, string title = "Message")
    {
        Title = title;
        var stackPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Avalonia.Thickness(20) };
        stackPanel.Children.Add(new TextBlock { Text = message, Margin = new Avalonia.Thickness(0, 0, 0, 20) });
        var okButton = new Button
        {
            Content = "OK",
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Width = 80
        };
        okButton.Click += (sender, e) => Close();
        stackPanel.Children.Add(okButton);
        Content = stackPanel;
        // Sizing to both width and height lets the window fit the message text and the button
        // instead of using a fixed size.
        SizeToContent = SizeToContent.WidthAndHeight;
    }

}
