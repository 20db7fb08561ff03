using System.ComponentModel;
using System.Diagnostics;

namespace LevelPoise.App.Services;

/// <summary>
/// Opens a page in the user's browser.
/// </summary>
public static class WebPage
{
    /// <returns>Null when the page opened; otherwise the failure's message.</returns>
    public static string? TryOpen(string url)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return null;
        }
        catch (Win32Exception exception)
        {
            return exception.Message;
        }
    }
}
