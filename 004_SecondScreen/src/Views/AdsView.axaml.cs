/*
 * Code-behind for the ads view; its constructor loads the matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SecondScreen.Views
{
    public partial class AdsView : UserControl
    {
        public AdsView()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
