using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using LevelPoise.Core;

namespace LevelPoise.App.Services;

/// <summary>
/// The debug log: the run's Trace output, written to
/// <see cref="LevelPoisePaths.DebugLogFilePath"/>. It is started once per run.
/// </summary>
public static class DebugLog
{
    /// <summary>
    /// Null before Start and after Stop. Stop and Resume check it so that repeated calls do
    /// nothing.
    /// </summary>
    private static TextWriterTraceListener? _listener;

    /// <summary>
    /// Start a fresh log for this run. The previous run's log is moved aside
    /// first.
    /// </summary>
    public static void Start()
    {
        try
        {
            // The folder may have been removed by a reset or never created, and the StreamWriter
            // in Attach needs it to exist.
            Directory.CreateDirectory(LevelPoisePaths.DataDirectory);
            // This must come before Attach, which opens with append false and would otherwise
            // truncate the previous run's log.
            MovePreviousAside(LevelPoisePaths.DebugLogFilePath);
            Attach(append: false);
            WriteStartupBanner();
        }
        catch (Exception)
        {
            // No log is not a reason to stop the run.
        }
    }

    /// <summary>
    /// Reattach after <see cref="Stop"/>, appending to the existing log.
    /// </summary>
    public static void Resume()
    {
        // Already attached. Attaching again would add a second listener on the same file.
        if (_listener is not null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(LevelPoisePaths.DataDirectory);
            Attach(append: true);
            Trace.WriteLine("[App] debug log resumed");
        }
        catch (Exception)
        {
            // As in Start: a log that cannot be written is not a reason to stop.
        }
    }

    /// <summary>
    /// Stop logging and close the file, so deleting the folder will not fail on
    /// the log's open file. Once stopped, logging stays off until the next
    /// <see cref="Resume"/>.
    /// </summary>
    public static void Stop()
    {
        if (_listener is null)
        {
            return;
        }

        // The listener is removed before it is disposed, so no Trace write reaches a closed
        // writer.
        Trace.Listeners.Remove(_listener);
        _listener.Dispose();
        _listener = null;
    }

    /// <summary>This run's Trace writes go to a file.</summary>
    private static void Attach(bool append)
    {
        // AutoFlush keeps the file current even if the process ends without closing the listener.
        _listener = new TextWriterTraceListener(new StreamWriter(LevelPoisePaths.DebugLogFilePath, append)
        {
            AutoFlush = true,
        });
        Trace.Listeners.Add(_listener);
    }

    /// <summary>
    /// The previous run's log replaces any older backup.
    /// </summary>
    private static void MovePreviousAside(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            File.Move(path, LevelPoisePaths.DebugLogBackupFilePath, overwrite: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
            // One run's log is not worth stopping the run for.
        }
    }

    /// <summary>
    /// One marker per <see cref="Start"/>, with what makes a user's log readable:
    /// which build, when, which OS, which process architecture, and the UI
    /// culture the strings were localized for.
    /// </summary>
    private static void WriteStartupBanner()
    {
        Trace.WriteLine("[App] === " + AppInfo.ProductName + " startup ===");
        Trace.WriteLine("[App] Version      : " + AppInfo.Version);
        // zzz records the UTC offset, so the time stays meaningful on another machine.
        Trace.WriteLine("[App] Started      : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        Trace.WriteLine("[App] OS           : " + RuntimeInformation.OSDescription);
        Trace.WriteLine($"[App] Process Arch : {RuntimeInformation.ProcessArchitecture}");
        Trace.WriteLine("[App] .NET         : " + RuntimeInformation.FrameworkDescription);
        Trace.WriteLine("[App] UI Culture   : " + CultureInfo.CurrentUICulture.Name);
    }
}
