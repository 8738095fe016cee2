/*
 * Avalonia main window that loads its XAML markup when built and closes itself once F8 is
 * released.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Diagnostics;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace VentureControlCenter.Views;

public class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        KeyUp += MainWindow_KeyUp;
    }

    private void MainWindow_KeyUp(object? sender, KeyEventArgs e)
    {
        // Other keys are ignored; the check runs on key release, not press.
        if (e.Key == Key.F8)
        {
            Close();
        }
    }

    public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
