using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LevelPoise.App;

/// <summary>Public facts about the running application, taken from its assembly information.</summary>
public static class AppInfo
{
    private static readonly Assembly Self = typeof(AppInfo).Assembly;

    /// <summary>The brand under which the application ships ("LevelPoise").</summary>
    public static string ProductName => Self.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty;

    /// <summary>The released version.</summary>
    public static string Version =>
        Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Self.GetName().Version?.ToString()
        ?? string.Empty;

    /// <summary>
    /// Decoded once, on first access.
    /// </summary>
    private static readonly Lazy<ImageSource> LazyIcon = new(LoadIcon);

    /// <summary>A frozen frame of the application icon, loaded on first use.</summary>
    public static ImageSource Icon => LazyIcon.Value;

    private static ImageSource LoadIcon()
    {
        // GetResourceStream has to name the home assembly by the path Pack URIs use, so it is read
        // from the assembly rather than assumed.
        var resource = Application.GetResourceStream(
            new Uri($"/{Self.GetName().Name};component/Assets/LevelPoise.ico", UriKind.Relative));

        using var stream = resource.Stream;
        // OnLoad reads all pixel data during decoding, so the stream can be disposed as soon as
        // this method returns.
        var decoder = new IconBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

        // The smallest frame at least 128 pixels wide; failing that, the largest frame.
        var frame = decoder.Frames
            .Where(candidate => candidate.PixelWidth >= AppConstants.Icon.ScreenFrameSide)
            .MinBy(candidate => candidate.PixelWidth)
            ?? decoder.Frames.MaxBy(candidate => candidate.PixelWidth);
        // The icon must contain at least one frame. Freezing makes the image immutable and usable
        // from any thread.
        frame!.Freeze();
        return frame;
    }

    /// <summary>The .NET desktop runtime actually hosting the application.
    /// Null when the runtime does not report a usable version.</summary>
    public static string? DesktopRuntimeVersion
    {
        get
        {
            // The WPF framework assembly, so this reports the hosting desktop runtime rather than
            // the application.
            var informational = typeof(Window).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (string.IsNullOrEmpty(informational))
            {
                // Callers then show the "unknown" text.
                return null;
            }

            // The runtime appends provenance after its version: "10.0.7+3e0c7b64..." on releases,
            // "10.0.7-lc.cmm04.001-rtm.25.517.14" on source builds. The version itself is the part
            // before either separator.
            var suffixStart = informational.IndexOfAny(AppConstants.About.RuntimeVersionSuffixStarts);
            // Cut at the first separator found; without one, the whole string is the version.
            return suffixStart < 0 ? informational : informational[..suffixStart];
        }
    }

    /// <summary>The copyright notice carried by the executable.</summary>
    public static string Copyright => Self.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;
}
