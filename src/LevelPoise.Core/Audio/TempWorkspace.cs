/*
 * Gives each run a private scratch directory under the LevelPoise folder in the system temp path,
 * named "<process id>_<guid>", where decoded audio files go. Create first sweeps that root and
 * deletes directories whose owner process is not running. Dispose deletes the workspace. Deletion
 * errors are ignored, so leftovers wait for a later sweep.
 */
using System.Diagnostics;
using System.Globalization;

namespace LevelPoise.Core.Audio;

public sealed class TempWorkspace : IDisposable
{
    private TempWorkspace(string directory)
    {
        Directory = directory;
    }

    public string Directory { get; }

    public static string RootDirectory => Path.Combine(Path.GetTempPath(), "LevelPoise");

    public static TempWorkspace Create()
    {
        DeleteStale(RootDirectory);
        var name = string.Format(CultureInfo.InvariantCulture, "{0}_{1:N}", Environment.ProcessId, Guid.NewGuid());
        var directory = Path.Combine(RootDirectory, name);
        System.IO.Directory.CreateDirectory(directory);
        return new TempWorkspace(directory);
    }

    public string NewDecodedPath() => Path.Combine(Directory, Guid.NewGuid().ToString("N") + ".f32");

    public void Dispose() => TryDelete(Directory);

    internal static void DeleteStale(string root)
    {
        if (!System.IO.Directory.Exists(root))
        {
            return;
        }

        foreach (var directory in System.IO.Directory.EnumerateDirectories(root))
        {
            // For "1234_abc" the owner is "1234". A prefix that is not plain digits
            // (NumberStyles.None allows no sign or spaces) gets deleted, while one naming a
            // running process id is kept.
            var owner = Path.GetFileName(directory).Split("_")[0];
            if (!int.TryParse(owner, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) || !IsRunning(pid))
            {
                TryDelete(directory);
            }
        }
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id. Both exception types
    /// are treated as not running.
    /// </summary>
    private static bool IsRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts either a file or a directory path. IO and access errors, such as a file still open,
    /// are swallowed, leaving the item in place.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (System.IO.Directory.Exists(path))
            {
                System.IO.Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
