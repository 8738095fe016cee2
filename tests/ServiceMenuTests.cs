/*
 * Opens the service menu's main window with a new view model and checks its menu buttons. A menu
 * command writes its name to a fixed command file and hides the window; Exit deletes the file; the
 * OSK button toggles the on-screen keyboard and leaves the menu open. The "CommandFile" collection
 * keeps the tests that touch this file from running in parallel.
 */
using System.IO;
using Avalonia.Headless.XUnit;
using VentureControlCenter;
using VentureControlCenter.ViewModels;
using VentureControlCenter.Views;
using Xunit;

namespace Tests
{
    [Collection("CommandFile")]
    public class ServiceMenuTests
    {
        const string CommandFile = "/home/ubuntu/SecondScreen/ServiceMenu/COMMAND.RUN";

        static (MainWindow, MainWindowViewModel) Open()
        {
            // Writing the command file throws if its folder does not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(CommandFile));
            var vm = new MainWindowViewModel();
            Program.WindowMain = new MainWindow { DataContext = vm };
            Program.WindowMain.Show();
            return (Program.WindowMain, vm);
        }

        [AvaloniaFact]
        public void MenuButtonWritesItsCommandAndClosesAndExitRemovesTheFile()
        {
            var (window, vm) = Open();
            Assert.StartsWith("Build: ", vm.RuntimeVersion);
            vm.MenuCommand.Execute("SERIALPORT");
            // The file holds only the command name followed by a newline.
            Assert.Equal("SERIALPORT\n", File.ReadAllText(CommandFile));
            Assert.False(window.IsVisible);

            (window, vm) = Open();
            vm.ExitCommand.Execute(null);
            Assert.False(File.Exists(CommandFile));
            Assert.False(window.IsVisible);
        }

        [AvaloniaFact]
        public void KeyboardButtonTogglesTheKeyboardAndKeepsTheMenuOpen()
        {
            var (window, vm) = Open();
            // The keyboard image object is replaced on every toggle, so identity shows the change.
            var shown = vm.ToggleKeyboardImage;
            vm.MenuCommand.Execute("OSK");
            Assert.True(vm.KeyboardVisible);
            Assert.Equal("HIDE OSK", vm.ToggleKeyboardText);
            Assert.NotSame(shown, vm.ToggleKeyboardImage);
            vm.MenuCommand.Execute("OSK");
            Assert.False(vm.KeyboardVisible);
            Assert.Equal("SHOW OSK", vm.ToggleKeyboardText);
            Assert.True(window.IsVisible);
            window.Close();
        }
    }
}
