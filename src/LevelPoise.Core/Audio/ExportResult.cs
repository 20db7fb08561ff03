using LevelPoise.Core.Loudness;

namespace LevelPoise.Core.Audio;

/// <summary>
/// The measured result of exporting one track.
/// </summary>
public sealed record ExportResult(LoudnessMeter.LoudnessResult Measured, string? TagError);
