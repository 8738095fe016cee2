/*
 * Program starts the Avalonia application with the classic desktop lifetime, built by
 * BuildAvaloniaApp, and catches any exception that escapes, printing it, logging it and closing
 * the main window if one exists. Its static properties let other code share the main window,
 * current control and video viewer.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using NLog;
using SecondScreen.Views;

namespace SecondScreen
{
    internal class Program
    {
        // NLog Logger
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Application-wide reference to the MainWindow
        /// </summary>
        public static MainWindow? WindowMain { get; set; }
        
        /// <summary>
        /// Application-wide reference to the current Control
        /// </summary>
        public static Control? CurrentControl { get; set; }
        
        /// <summary>
        /// Application-wide reference to the VideoPlayer
        /// </summary>
        public static VideoViewer? VideoViewer { get; set; }

        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // StartWithClassicDesktopLifetime blocks until the application exits, so the catch
                // covers errors raised during the whole UI run, not only startup.
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            }
            catch (Exception e)
            {
                Console.WriteLine(
                    "Application encountered an error while loading" + Environment.NewLine +
                    "exiting to administrative menu . . ." + Environment.NewLine + Environment.NewLine + e.Message);
                Logger.Error(e, "Avalonia UI Runtime Error!!!!");

                // WindowMain stays null until App.Init assigns it, so nothing is closed when
                // startup fails before then.
                WindowMain?.Close();
            }
        }
        
        public static AppBuilder BuildAvaloniaApp() 
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace()
                .UseReactiveUI();

        public static bool IsRunningLinux() => System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);
    }
}
