using LevelPoise.Core.Audio;
using LevelPoise.Core.Limiter;
using LevelPoise.Core.Loudness;

namespace LevelPoise.Core.Planning;

/// <summary>The settings a plan is computed under: normalisation mode, match scope, and the<br/>
/// limiter's reduction cap, ceiling, lookahead and release.</summary>
public sealed record PlanSettings(
    NormalizeMode Mode,
    MatchScope Scope,
    double MaxReductionDb,
    double CeilingDbtp,
    double LookaheadMilliseconds,
    double ReleaseMilliseconds);

/// <summary>
/// One track as the planner sees it: its decoded audio, how the processed output will be<br/>
/// quantised, and the original's loudness on which the plan is based.
/// </summary>
public sealed record PlanTrack(DecodedAudio Audio, SampleKind OutputKind, LoudnessMeter Original);

/// <summary>
/// Outcome planned for one track: an optional note, the gain to apply, limiter settings with the
/// reduction cap, and the loudness and true peak expected afterwards.
/// </summary>
public sealed record TrackPlan(
    PlanNote? Note,
    double GainDb,
    LimiterSettings Limiter,
    double MaxReductionDb,
    double PlannedLufs,
    double PlannedTruePeakDbtp);

/// <summary>Gain, loudness and true peak for the tracks taken as one album.</summary>
public sealed record AlbumValues(double GainDb, double Lufs, double TruePeakDbtp);

/// <summary>
/// Per-track plans together with the values computed for the tracks taken as one album.
/// </summary>
public sealed record NormalizePlan(IReadOnlyList<TrackPlan> Tracks, AlbumValues Album);
