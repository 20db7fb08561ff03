namespace LevelPoise.Core;

/// <summary>
/// Which exceptions are failures of reading or writing files and folders.
/// </summary>
public static class FileSystemFailure
{
    public static bool Is(Exception exception) =>
        exception is IOException or UnauthorizedAccessException;
}
