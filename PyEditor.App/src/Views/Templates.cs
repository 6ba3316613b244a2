using Microsoft.UI.Xaml;

namespace PyEditor.App.Views;

/// <summary>The row DataTemplates declared in App.xaml, by key (for example "FileRowTemplate").</summary>
public static class Templates
{
    public static DataTemplate Get(string key) => (DataTemplate)Application.Current.Resources[key];
}
