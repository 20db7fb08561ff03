using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LevelPoise.Core;

namespace LevelPoise.App.Services;

/// <summary>
/// Reads and writes <see cref="LevelPoiseSettings"/> as JSON in
/// <see cref="LevelPoisePaths.SettingsFilePath"/>.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>Enums are written by name, so the file stays readable and survives reordering.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// A missing, unreadable or malformed file gives the defaults, so the program always starts.
    /// </summary>
    public LevelPoiseSettings Load()
    {
        try
        {
            var text = File.ReadAllText(LevelPoisePaths.SettingsFilePath);
            return (JsonSerializer.Deserialize<LevelPoiseSettings>(text, Json) ?? new LevelPoiseSettings()).Clamped();
        }
        catch (Exception exception) when (exception is JsonException || FileSystemFailure.Is(exception))
        {
            return new LevelPoiseSettings();
        }
    }

    /// <summary>
    /// A file-system failure goes to the error log and does not stop the window from closing.
    /// </summary>
    public void Save(LevelPoiseSettings settings)
    {
        try
        {
            Directory.CreateDirectory(LevelPoisePaths.DataDirectory);
            File.WriteAllText(LevelPoisePaths.SettingsFilePath, JsonSerializer.Serialize(settings, Json));
        }
        catch (Exception exception) when (FileSystemFailure.Is(exception))
        {
            ErrorLog.Write(exception, LevelPoisePaths.SettingsFilePath);
        }
    }
}
