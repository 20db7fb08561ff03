using LevelPoise.App.Services;
using LevelPoise.Core.Audio;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;

namespace LevelPoise.App;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Cancelled both by the timeout set in OnLoaded and when the window closes; whichever comes
    /// first ends the query.
    /// </summary>
    private readonly CancellationTokenSource _ffmpegVersionCancellation = new();

    public AboutWindow()
    {
        InitializeComponent();

        VersionText.Text = Localization.LocalizationService.L("About_VersionFormat", AppInfo.Version);
        SiteLink.NavigateUri = new Uri("https://maker.example/");

        var runtimeVersion = AppInfo.DesktopRuntimeVersion;
        DesktopRuntimeText.Text = runtimeVersion is null
            ? Localization.LocalizationService.L("About_DesktopRuntimeUnknown")
            : Localization.LocalizationService.L("About_DesktopRuntimeFormat", runtimeVersion);

        // ffmpeg.exe can take seconds to respond on a loaded machine, so the version query never blocks
        // the opening of this window; the result fills the status line whenever it arrives.
        FfmpegText.Text = Localization.LocalizationService.L("About_FfmpegReading");
        Loaded += OnLoaded;
        Closed += (_, _) => _ffmpegVersionCancellation.Cancel();
    }

    /// <summary>
    /// Exceptions outside the filtered kinds escape this async void handler and reach the
    /// application's dispatcher unhandled-exception handler.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A wedged ffmpeg.exe must not keep this query alive after the window has been closed.
        _ffmpegVersionCancellation.CancelAfter(AppConstants.About.FfmpegVersionTimeout);
        // Captured once so the background work and Task.Run observe the same token.
        var cancellation = _ffmpegVersionCancellation.Token;

        string? path = null;
        string? version = null;
        try
        {
            // Executable discovery and the version query run off the UI thread.
            (path, version) = await Task.Run(() =>
            {
                var foundPath = FfmpegTools.FindFfmpeg();
                // ReadVersion runs only when an executable was found; a null path later means
                // "missing".
                return foundPath is null
                    ? ((string?)null, (string?)null)
                    : (foundPath, FfmpegTools.ReadVersion(foundPath, cancellation));
            }, cancellation);
        }
        catch (Exception exception) when (exception is FfmpegException or OperationCanceledException
                                               || Core.FileSystemFailure.Is(exception))
        {
            // An executable that cannot be checked is reported as unreadable on this screen.
            path = string.Empty;
            version = null;
        }

        // Three outcomes: no path means not found; a path with a version shows it; any other path,
        // including the empty one from a failed check, reads as unreadable.
        FfmpegText.Text = path is null
            ? Localization.LocalizationService.L("About_FfmpegMissing")
            : version is not null
                ? Localization.LocalizationService.L("About_FfmpegFormat", version)
                : Localization.LocalizationService.L("About_FfmpegUnreadable");
    }

    private void OnSiteRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marked handled so the request goes no further; the page is opened here instead.
        e.Handled = true;

        // A null result means the page opened. Otherwise the text describes the failure and is
        // shown under the link.
        var openFailure = WebPage.TryOpen(e.Uri.AbsoluteUri);
        if (openFailure is not null)
        {
            SiteError.Text = Localization.LocalizationService.L("About_SiteOpenFailedFormat", openFailure);
            SiteError.Visibility = Visibility.Visible;
        }
    }
}
