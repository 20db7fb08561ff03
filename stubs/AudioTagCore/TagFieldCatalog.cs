// Stand-in for AudioTagCore, which no package registry serves: only what LevelPoise calls.
using AudioTagCore.Models;

namespace AudioTagCore.Tags;

/// <summary>The fields a music library usually carries, as <see cref="AudioFile"/> reads and writes them.</summary>
public static class TagFieldCatalog
{
    public static IReadOnlyList<TagField> CarriedFields { get; } =
    [
        new("title"), new("artist"), new("album"), new("albumartist"), new("composer"), new("genre"),
        new("year"), new("track"), new("trackcount"), new("disc"), new("disccount"), new("comment"),
    ];
}
