/*
 * Code-behind for the status flash view; its constructor loads the matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SecondScreen.Views
{
    public partial class StatusFlashView : UserControl
    {
        public StatusFlashView()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
