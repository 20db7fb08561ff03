namespace LevelPoise.Core;

/// <summary>
/// Where the program keeps its settings and logs: a folder of its own in the user's local
/// application data.
/// </summary>
public static class LevelPoisePaths
{
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        LevelPoiseConstants.Storage.AppFolderName);

    public static string SettingsFilePath => InData(LevelPoiseConstants.Storage.SettingsFileName);
    public static string ErrorLogFilePath => InData(LevelPoiseConstants.Storage.ErrorLogFileName);
    public static string ErrorLogBackupFilePath => InData(LevelPoiseConstants.Storage.ErrorLogBackupFileName);
    public static string DebugLogFilePath => InData(LevelPoiseConstants.Storage.DebugLogFileName);
    public static string DebugLogBackupFilePath => InData(LevelPoiseConstants.Storage.DebugLogBackupFileName);

    private static string InData(string fileName) => Path.Combine(DataDirectory, fileName);
}
