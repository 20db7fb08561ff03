namespace LevelPoise.Core.Planning;

/// <summary>
/// What the normalize pass targets.
/// </summary>
public enum NormalizeMode
{
    /// <summary>Targets the true-peak ceiling offset from zero dBFS.</summary>
    TruePeak,

    /// <summary>Targets a loudness in LUFS.</summary>
    Lufs,
}
