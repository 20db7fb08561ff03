namespace LevelPoise.Core.Limiter;

/// <summary>
/// Determines the behaviour of <see cref="TruePeakLimiter"/>.
/// </summary>
public sealed record LimiterSettings(
    double CeilingDbtp,
    double LookaheadMilliseconds,
    double ReleaseMilliseconds);
