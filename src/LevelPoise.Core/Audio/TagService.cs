/*
 * Copies tags and pictures from one audio file to another. ReadTags captures every field in
 * TagFieldCatalog.CarriedFields plus the pictures, and WriteTags applies them to a target file.
 * Reading returns null on any exception during file work, and writing returns the exception
 * message instead of throwing.
 */
using AudioTagCore.Models;
using AudioTagCore.Tags;
using TagLib;

namespace LevelPoise.Core.Audio;

public class CapturedTags
{
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
    public IReadOnlyList<IPicture> Pictures { get; init; } = [];

    /// <summary>
    /// An empty value map also counts as empty, so a capture with no fields and no pictures causes
    /// WriteTags to skip the file.
    /// </summary>
    public bool IsEmpty => Pictures.Count == 0 && Values.Values.All(string.IsNullOrEmpty);
}

public static class TagService
{
    public static CapturedTags? ReadTags(string filePath)
    {
        AudioFile? audioFile = null;
        try
        {
            audioFile = new AudioFile(filePath, preserveUnexposedTags: true);
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var field in TagFieldCatalog.CarriedFields)
            {
                values[field.Id] = audioFile.Value(field.Id);
            }
            return new CapturedTags { Values = values, Pictures = audioFile.GetPictures() };
        }
        catch
        {
            return null;
        }
        finally
        {
            audioFile?.Dispose();
        }
    }

    /// <returns>The failure message, or null on success.</returns>
    public static string? WriteTags(string filePath, CapturedTags tags)
    {
        // When nothing was captured, the target file is left untouched and the call reports
        // success.
        if (tags.IsEmpty)
        {
            return null;
        }

        AudioFile? audioFile = null;
        try
        {
            audioFile = new AudioFile(filePath, preserveUnexposedTags: true);
            foreach (var field in TagFieldCatalog.CarriedFields)
            {
                // Every carried field is written. A field missing from the capture is set to an
                // empty string.
                audioFile.SetValue(field.Id, tags.Values.TryGetValue(field.Id, out var value) ? value : "");
            }
            audioFile.SetPictures(tags.Pictures);
            audioFile.Save(3);
            return null;
        }
        catch (Exception exception)
        {
            return exception.Message;
        }
        finally
        {
            audioFile?.Dispose();
        }
    }
}
