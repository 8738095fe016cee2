/*
 * Loads the XAML and, only under a classic desktop lifetime, creates the main window with a new
 * view model.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using VentureControlCenter.ViewModels;
using VentureControlCenter.Views;

namespace VentureControlCenter
{
    public class App : Application
    {
        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Kept in Program.WindowMain so other code can reach the window; other lifetimes
                // get no window.
                Program.WindowMain = new MainWindow { DataContext = new MainWindowViewModel() };
                desktop.MainWindow = Program.WindowMain;
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
