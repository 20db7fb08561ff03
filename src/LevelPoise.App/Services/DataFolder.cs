using System.IO;
using LevelPoise.Core;

namespace LevelPoise.App.Services;

/// <summary>
/// Deleting the settings, logs, and planner memory. Only a fully qualified,
/// existing data directory is deleted.
/// </summary>
public static class DataFolder
{
    /// <summary>
    /// Delete the folder itself, not its contents - the next start rebuilds what
    /// it needs. The debug log is stopped first so its file handle does not keep
    /// the folder alive.
    /// </summary>
    public static void Delete()
    {
        string root = LevelPoisePaths.DataDirectory;
        // A relative path would resolve against the working directory, so only a fully qualified
        // one is deleted. A missing folder leaves nothing to do.
        if (Path.IsPathFullyQualified(root) && Directory.Exists(root))
        {
            // Restore logging if the deletion fails, so a failed reset does not
            // silently go unrecorded.
            DebugLog.Stop();
            try
            {
                Directory.Delete(root, recursive: true);
            }
            catch
            {
                // Resume appends, so the log from before the attempt continues and the rethrown
                // failure can still be traced.
                DebugLog.Resume();
                throw;
            }
        }
    }
}
