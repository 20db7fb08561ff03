using System.Text.Json;
using System.Text.Json.Serialization;
using LevelPoise.Core;
using LevelPoise.Core.Audio;
using LevelPoise.Core.Planning;

namespace LevelPoise.App.Services;

/// <summary>
/// The remembered options, stored as JSON.
/// </summary>
public sealed record LevelPoiseSettings
{
    /// <summary>
    /// The initializers supply values for properties missing from the JSON. Clamped repairs values
    /// that are present but out of range.
    /// </summary>
    public NormalizeMode Mode { get; init; } = NormalizeMode.Lufs;

    public MatchScope Scope { get; init; } = MatchScope.Album;

    public double MaxReductionDb { get; init; } = AppConstants.Settings.MaxReductionDbDefault;

    public double CeilingDbtp { get; init; } = AppConstants.Settings.CeilingDbtpDefault;

    public double LookaheadMilliseconds { get; init; } = AppConstants.Settings.LookaheadMillisecondsDefault;

    public double ReleaseMilliseconds { get; init; } = AppConstants.Settings.ReleaseMillisecondsDefault;

    public AudioFormat OutputFormat { get; init; } = AudioFormat.Flac;

    public string? OutputDirectory { get; init; }

    public int Threads { get; init; } = ThreadCount.Max;

    /// <summary>
    /// Clamped turns an unsupported language into null.
    /// </summary>
    public string? Language { get; init; }

    public WindowPlacement? Window { get; init; }

    /// <summary>
    /// Re-apply on load what the main view model's setters enforce, so a
    /// hand-edited value cannot reach the engine. <see cref="MaxReductionDb"/>
    /// and <see cref="CeilingDbtp"/> snap to 0.1 dB - the screen's slider step -
    /// so they read back the same value they were saved with.
    /// </summary>
    public LevelPoiseSettings Clamped() => this with
    {
        Mode = Enum.IsDefined(Mode) ? Mode : NormalizeMode.Lufs,
        Scope = Enum.IsDefined(Scope) ? Scope : MatchScope.Album,
        MaxReductionDb = SliderValue(
            MaxReductionDb,
            AppConstants.Settings.MaxReductionDbMin,
            AppConstants.Settings.MaxReductionDbMax,
            AppConstants.Settings.MaxReductionDbDefault),
        CeilingDbtp = SliderValue(
            CeilingDbtp,
            AppConstants.Settings.CeilingDbtpMin,
            AppConstants.Settings.CeilingDbtpMax,
            AppConstants.Settings.CeilingDbtpDefault),
        LookaheadMilliseconds = SliderValue(
            LookaheadMilliseconds,
            AppConstants.Settings.LookaheadMillisecondsMin,
            AppConstants.Settings.LookaheadMillisecondsMax,
            AppConstants.Settings.LookaheadMillisecondsDefault),
        ReleaseMilliseconds = double.IsFinite(ReleaseMilliseconds) && ReleaseMilliseconds > 0
            ? ReleaseMilliseconds
            : AppConstants.Settings.ReleaseMillisecondsDefault,
        OutputFormat = AudioFormats.OutputFormats.Contains(OutputFormat)
            ? OutputFormat
            : AudioFormat.Flac,
        Threads = ThreadCount.Snap(Threads),
        Language = Localization.LocalizationService.IsSupported(Language) ? Language : null,
        Window = Window?.Usable(),
    };

    /// <summary>
    /// What the settings screen's sliders allow: non-finite falls back, and the
    /// value is held inside the range and to 0.1 dB.
    /// </summary>
    private static double SliderValue(double value, double min, double max, double fallback)
    {
        // Math.Clamp passes NaN through unchanged, so non-finite values take the fallback instead.
        if (!double.IsFinite(value))
        {
            return fallback;
        }

        // Rounding after the clamp stays in range because both bounds are multiples of 0.1. For
        // example, 3.14 becomes 3.1, and 12 with a range of 0.1 to 10 becomes 10.
        return Math.Round(Math.Clamp(value, min, max), AppConstants.Settings.SliderDecimals);
    }
}
