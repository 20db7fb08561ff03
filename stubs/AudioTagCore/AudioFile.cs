// Stand-in for AudioTagCore, which no package registry serves: only what LevelPoise calls, with
// the tag work handed on to TagLibSharp.
using System.Globalization;
using TagLib;

namespace AudioTagCore.Tags;

/// <summary>The tags of one audio file, read and written by the ids of <see cref="TagFieldCatalog"/>.</summary>
public sealed class AudioFile : IDisposable
{
    private readonly TagLib.File _file;

    /// <param name="preserveUnexposedTags">
    /// TagLibSharp keeps every frame that is not set here when it saves, which is what true asks
    /// for; the stand-in has no other mode.
    /// </param>
    public AudioFile(string path, bool preserveUnexposedTags)
    {
        _file = TagLib.File.Create(path);
    }

    /// <summary>The field's text; empty when it is not set.</summary>
    public string Value(string id)
    {
        var tag = _file.Tag;
        return id switch
        {
            "title" => tag.Title ?? "",
            "artist" => tag.JoinedPerformers ?? "",
            "album" => tag.Album ?? "",
            "albumartist" => tag.JoinedAlbumArtists ?? "",
            "composer" => tag.JoinedComposers ?? "",
            "genre" => tag.JoinedGenres ?? "",
            "comment" => tag.Comment ?? "",
            "year" => Number(tag.Year),
            "track" => Number(tag.Track),
            "trackcount" => Number(tag.TrackCount),
            "disc" => Number(tag.Disc),
            "disccount" => Number(tag.DiscCount),
            _ => throw new ArgumentOutOfRangeException(nameof(id), id, null),
        };
    }

    /// <summary>Sets the field; an empty value clears it.</summary>
    public void SetValue(string id, string value)
    {
        var tag = _file.Tag;
        string? text = value.Length == 0 ? null : value;
        string[] list = text is null ? [] : [text];
        switch (id)
        {
            case "title": tag.Title = text; break;
            case "artist": tag.Performers = list; break;
            case "album": tag.Album = text; break;
            case "albumartist": tag.AlbumArtists = list; break;
            case "composer": tag.Composers = list; break;
            case "genre": tag.Genres = list; break;
            case "comment": tag.Comment = text; break;
            case "year": tag.Year = Number(value); break;
            case "track": tag.Track = Number(value); break;
            case "trackcount": tag.TrackCount = Number(value); break;
            case "disc": tag.Disc = Number(value); break;
            case "disccount": tag.DiscCount = Number(value); break;
            default: throw new ArgumentOutOfRangeException(nameof(id), id, null);
        }
    }

    public IReadOnlyList<IPicture> GetPictures() => _file.Tag.Pictures;

    public void SetPictures(IReadOnlyList<IPicture> pictures) => _file.Tag.Pictures = [.. pictures];

    /// <summary>Writes the tags; an ID3v2 tag in the file is written as that version.</summary>
    public void Save(int id3v2Version)
    {
        if (_file.GetTag(TagTypes.Id3v2) is TagLib.Id3v2.Tag id3v2)
        {
            id3v2.Version = (byte)id3v2Version;
        }
        _file.Save();
    }

    public void Dispose() => _file.Dispose();

    private static string Number(uint value) => value == 0 ? "" : value.ToString(CultureInfo.InvariantCulture);

    private static uint Number(string value) => value.Length == 0 ? 0 : uint.Parse(value, CultureInfo.InvariantCulture);
}
