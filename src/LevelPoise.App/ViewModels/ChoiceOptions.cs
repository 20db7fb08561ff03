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
    public static IReadOnlyList<EnumOption<Core.Planning.NormalizeMode>> Modes() =>
    [
        new EnumOption<Core.Planning.NormalizeMode>(Core.Planning.NormalizeMode.TruePeak, Localization.LocalizationService.L("Mode_TruePeak")),
        new EnumOption<Core.Planning.NormalizeMode>(Core.Planning.NormalizeMode.Lufs, Localization.LocalizationService.L("Mode_Lufs")),
    ];

    public static IReadOnlyList<EnumOption<Core.Planning.MatchScope>> Scopes() =>
    [
        new EnumOption<Core.Planning.MatchScope>(Core.Planning.MatchScope.Album, Localization.LocalizationService.L("Scope_Album")),
        new EnumOption<Core.Planning.MatchScope>(Core.Planning.MatchScope.PerTrack, Localization.LocalizationService.L("Scope_PerTrack")),
    ];

    public static IReadOnlyList<EnumOption<Core.Audio.AudioFormat>> OutputFormats()
    {
        var options = new List<EnumOption<Core.Audio.AudioFormat>>();
        options.AddRange(
            Core.Audio.AudioFormats.OutputFormats.Select(format => new EnumOption<Core.Audio.AudioFormat>(
                format, FormatName(format))));
        return options.AsReadOnly();
    }

    /// <summary>
    /// The format's own acronym, the same in every UI language.
    /// </summary>
    public static string FormatName(Core.Audio.AudioFormat format) => format switch
    {
        Core.Audio.AudioFormat.Wav => "WAV",
        Core.Audio.AudioFormat.Flac => "FLAC",
        Core.Audio.AudioFormat.Alac => "ALAC",
        Core.Audio.AudioFormat.Dsd => "DSD",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
    };
}
