/*
 * Code-behind for a user control whose constructor loads the control's XAML content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SecondScreen.Views
{
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passing false skips loading the markup entirely.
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
