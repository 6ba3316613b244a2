/*
 * Starts the application by setting the UI language from saved settings and installing handlers
 * that log unhandled and unobserved-task exceptions rather than letting them end the process. On
 * launch it applies the saved theme and opens windows for the paths given on the command line,
 * then starts optional background services. Later activations redirected to this instance have
 * their arguments parsed the same way and opened through the window dispatcher.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using PyEditor.Core.Localization;
using PyEditor.Desktop;
using PyEditor.App.Services;
using Windows.ApplicationModel.Activation;

namespace PyEditor.App;

public partial class App : Application
{
    public App()
    {
        // Runs before InitializeComponent, so the language is set before any XAML is loaded.
        AppText.Configure(AppServices.Settings.Current.Language);
        InitializeComponent();

        UnhandledException += (_, e) =>
        {
            Log.Error("Unhandled exception", e.Exception);
            // Marking the exception handled keeps the app running after the error is shown.
            e.Handled = true;
            WindowManager.ShowErrorOnActiveWindow(AppText.T("Something went wrong"), e.Exception.Message);
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("Unobserved task exception", e.Exception);
            e.SetObserved();
        };
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        ThemeService.Apply(AppServices.Settings.Current.Theme);
        AppServices.RegisterStarterProjects();
        Telemetry.Configure();
        var paths = CommandLine.Paths(Environment.GetCommandLineArgs().Skip(1));
        Log.Info($"Launched with {string.Join(" | ", Environment.GetCommandLineArgs())}");
        WindowManager.Open(paths);
        AutomationServer.StartIfEnabled();
        // Discarding the task lets launch finish without waiting for the update check.
        _ = UpdateService.CheckInBackgroundAsync(UpdateUi.Instance);

        AppInstance.GetCurrent().Activated += (_, activation) =>
        {
            // Activations that are not launches yield an empty argument string.
            var raw = activation.Data is ILaunchActivatedEventArgs launch ? launch.Arguments : "";
            Log.Info($"Activation redirected: {activation.Kind} '{raw}'");
            // An unpackaged app's launch arguments begin with the executable path, which Skip(1)
            // drops as at start-up.
            var forwarded = CommandLine.Paths(CommandLine.Split(raw).Skip(1));
            // Window creation is queued on the dispatcher because this handler may run off the UI
            // thread.
            WindowManager.Dispatcher.TryEnqueue(() => WindowManager.Open(forwarded));
        };
    }
}
