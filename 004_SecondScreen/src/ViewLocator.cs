using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using SecondScreen.ViewModels;

namespace SecondScreen
{
    /// <summary>
    /// Shows each view model through the view of the same name: SecondScreen.ViewModels.AdsViewModel
    /// through SecondScreen.Views.AdsView.
    /// </summary>
    public class ViewLocator : IDataTemplate
    {
        public Control Build(object? data)
        {
            var name = data!.GetType().FullName!.Replace("ViewModel", "View");
            var type = Type.GetType(name);
            return type != null ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = "Not Found: " + name };
        }

        public bool Match(object? data) => data is iViewModel;
    }
}
