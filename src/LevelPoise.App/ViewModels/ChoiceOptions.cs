using LevelPoise.App.Localization;
using LevelPoise.Core.Audio;
using LevelPoise.Core.Planning;

namespace LevelPoise.App.ViewModels;

/// <summary>
/// A value paired with the text a selection list renders it as; the text is also what
/// <see cref="ToString"/> returns.
/// </summary>
public sealed record EnumOption<T>(T Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>The normalize modes, match scopes and output formats offered for choice.</summary>
public static class ChoiceOptions
{
    public static IReadOnlyList<EnumOption<NormalizeMode>> Modes() =>
    [
        new EnumOption<NormalizeMode>(NormalizeMode.TruePeak, LocalizationService.L("Mode_TruePeak")),
        new EnumOption<NormalizeMode>(NormalizeMode.Lufs, LocalizationService.L("Mode_Lufs")),
    ];

    public static IReadOnlyList<EnumOption<MatchScope>> Scopes() =>
    [
        new EnumOption<MatchScope>(MatchScope.Album, LocalizationService.L("Scope_Album")),
        new EnumOption<MatchScope>(MatchScope.PerTrack, LocalizationService.L("Scope_PerTrack")),
    ];

    public static IReadOnlyList<EnumOption<AudioFormat>> OutputFormats()
    {
        return [.. AudioFormats.OutputFormats.Select(format => new EnumOption<AudioFormat>(format, FormatName(format)))];
    }

    /// <summary>
    /// The format's own acronym, the same in every UI language.
    /// </summary>
    public static string FormatName(AudioFormat format) => format switch
    {
        AudioFormat.Wav => "WAV",
        AudioFormat.Flac => "FLAC",
        AudioFormat.Alac => "ALAC",
        AudioFormat.Dsd => "DSD",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
    };
}
