/*
 * Fills an InfoBar with the reason a tool is unavailable. When a package name can be read from
 * that reason, it also adds an install button. The button closes the bar, installs the package
 * through the window's packages panel, and then calls retry so the caller can run the tool again.
 */
using Microsoft.UI.Xaml.Controls;
using PyEditor.Core.Localization;
using PyEditor.Core.Tools;

namespace PyEditor.App.Panels;

/// <summary>
/// Offers a one-click install when the reason a tool is unavailable names its package.
/// </summary>
public static class MissingTool
{
    public static string? PackageFrom(string reason) => ToolUnavailableText.PackageFrom(reason);

    public static void Offer(InfoBar bar, string reason, ProjectWindow window, Action retry)
    {
        bar.Title = AppText.T("Tool not available");
        bar.Message = reason;
        // Cleared first so a button left from an earlier reason does not remain when the new
        // reason names no package.
        bar.ActionButton = null;
        var package = PackageFrom(reason);
        if (package is not null)
        {
            var button = new Button { Content = AppText.F($"Install {package}") };
            button.Click += async (_, _) =>
            {
                bar.IsOpen = false;
                await window.Panel<PackagesPanel>("packages").InstallAsync(package, upgrade: false);
                retry();
            };
            bar.ActionButton = button;
        }
        bar.IsOpen = true;
    }
}
