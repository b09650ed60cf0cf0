/*
 * Builds a titled message window that shows the given text with margin and wrapping, sizes itself
 * to that text, opens centered on screen and stays above other windows.
 */
using System.Windows;
using System.Windows.Controls;

namespace Resto.Front.Api.IdramPlugin
{
    public class WaitWindow : Window
    {
        public WaitWindow(string message)
        {
            Title = "Idram";
            Content = new TextBlock { Text = message, Margin = new Thickness(20), TextWrapping = TextWrapping.Wrap };
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
        }
    }
}
