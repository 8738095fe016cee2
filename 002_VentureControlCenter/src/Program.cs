using System;
using Avalonia;
using VentureControlCenter.Views;

namespace VentureControlCenter
{
    public class Program
    {
        /// <summary>
        /// The menu window, closed by the view model when a command has been chosen.
        /// </summary>
        public static MainWindow WindowMain { get; set; }

        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace();
    }
}
