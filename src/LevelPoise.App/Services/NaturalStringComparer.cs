using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LevelPoise.App.Services;

/// <summary>
/// Ordering that reads like a person: "track2" comes before "track10". A plain
/// ordinal sort puts "10" between "1" and "2".
/// </summary>
/// <remarks>
/// Windows ships this comparison as <c>StrCmpLogicalW</c> in shlwapi, and
/// Explorer sorts names with it - so this matches what the user is reading off
/// the screen, including case-insensitivity and the way it compares runs of
/// digits numerically.
/// </remarks>
internal sealed class NaturalStringComparer : IComparer<string>
{
    /// <summary>
    /// Compare UTF-16 the way Explorer does.
    /// </summary>
    /// <remarks>
    /// CharSet.Unicode so the strings are marshalled as UTF-16.
    /// </remarks>
    [DllImport("shlwapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string x, string y);

    /// <summary>One instance is plenty: <see cref="Compare"/> is stateless.</summary>
    public static readonly NaturalStringComparer Instance = new();

    /// <summary>
    /// Use <see cref="Instance"/>.
    /// </summary>
    private NaturalStringComparer()
    {
    }

    /// <summary>
    /// Compare the way Explorer does. Null is treated as the empty string.
    /// </summary>
    public int Compare(string? x, string? y) => StrCmpLogicalW(x ?? string.Empty, y ?? string.Empty);
}
