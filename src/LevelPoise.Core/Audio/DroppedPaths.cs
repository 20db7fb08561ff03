/*
 * Turns dropped paths into a flat list of candidate files. Anything that is not an existing
 * directory passes through unchanged. Each directory is replaced by its top-level files whose
 * extension is in the given set. Directories that yield no such file are counted instead.
 */
namespace LevelPoise.Core.Audio;

public sealed record DroppedFiles(IReadOnlyList<string> Files, int FoldersWithoutTracks);

public static class DroppedPaths
{
    public static DroppedFiles Expand(IEnumerable<string> paths, IReadOnlyCollection<string> extensions)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(extensions);

        var files = new List<string>();
        var folders = 0;
        foreach (var path in paths)
        {
            if (!Directory.Exists(path))
            {
                files.Add(path);
                continue;
            }

            try
            {
                // ToArray forces the lazy enumeration inside the try, so listing errors are caught
                // here. The extensions must include the dot, because Path.GetExtension returns
                // values like ".flac".
                var inFolder = Directory.EnumerateFiles(path).Where(file => HasExtension(file, extensions)).ToArray();
                files.AddRange(inFolder);
                if (inFolder.Length == 0)
                {
                    folders++;
                }
            }
            catch (Exception exception) when (FileSystemFailure.Is(exception))
            {
                files.Add(path);
            }
        }

        return new DroppedFiles(files, folders);
    }

    private static bool HasExtension(string path, IReadOnlyCollection<string> extensions)
        => extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
