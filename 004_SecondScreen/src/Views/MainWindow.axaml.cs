/*
 * Forwards every key release in the window to the view model, which is taken from DataContext when
 * the window opens; key releases before that are dropped.
 */
using Avalonia.Controls;
using Avalonia.Input;
using SecondScreen.ViewModels;
using System;

namespace SecondScreen.Views
{
    public partial class MainWindow : Window
    {
        private MainWindowViewModel vm;

        public MainWindow()
        {
            InitializeComponent();
            this.Opened += MainWindow_Opened;
            this.KeyUp += MainWindow_KeyUp;
        }

        private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

        private void MainWindow_Opened(object? sender, EventArgs e)
        {
            // Read once, so a later DataContext change is not seen; the cast throws if DataContext
            // is another type.
            vm = (MainWindowViewModel)this.DataContext;
        }

        private void MainWindow_KeyUp(object? sender, KeyEventArgs e)
        {
            // Null until Opened runs, or if DataContext was null.
            if (vm is not null)
            {
                vm.KeyUpHandler(e.Key);
            }
        }

    }
}
