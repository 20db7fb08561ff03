using LevelPoise.App.Localization;
using LevelPoise.App.Services;
using LevelPoise.App.ViewModels;
using LevelPoise.Core;
using LevelPoise.Core.Audio;
using System;
using System.Windows;
using System.Windows.Threading;

namespace LevelPoise.App;

public partial class App : Application
{
    /// <summary>True once the main window has loaded its interface. Before that, a startup failure
    /// has to surface as its own message box; afterwards it can be reported in the window.</summary>
    private bool _windowShown;

    /// <summary>The session's working directory.</summary>
    private TempWorkspace? _workspace;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DebugLog.Start();
        // Subscribed before the workspace and main window are built, so a failure while building
        // them still reaches the startup message box.
        DispatcherUnhandledException += OnUnhandledException;

        _workspace = TempWorkspace.Create();
        var window = new MainWindow(new MainViewModel(_workspace, new SettingsStore()));
        // Set on Loaded rather than after Show, so errors during the first layout still count as
        // startup failures.
        window.Loaded += (_, _) => _windowShown = true;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Null when startup failed before the workspace was created.
        _workspace?.Dispose();
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Handling the exception keeps the process alive. Before the window is up, the app is shut
        // down explicitly instead.
        e.Handled = true;
        ErrorLog.Write(e.Exception, null);

        if (!_windowShown)
        {
            // The innermost exception's message names the root cause rather than a wrapper.
            MessageBox.Show(
                LocalizationService.L("Startup_FailedFormat", e.Exception.GetBaseException().Message, LevelPoisePaths.ErrorLogFilePath),
                AppInfo.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        if (MainWindow?.DataContext is MainViewModel viewModel)
        {
            viewModel.ReportUnexpectedError(e.Exception);
        }
    }
}
