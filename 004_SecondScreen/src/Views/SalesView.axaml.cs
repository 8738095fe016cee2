/*
 * Code-behind for a user control that loads its XAML content when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SecondScreen.Views
{
    public partial class SalesView : UserControl
    {
        public SalesView()
        {
            InitializeComponent(true);
        }

        /// <summary>
        /// The XAML is loaded only when loadXaml is true; the constructor always passes true.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
