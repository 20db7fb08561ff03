namespace LevelPoise.Core.Audio;

/// <summary>
/// Output container/codec choices.
/// </summary>
public enum AudioFormat { Wav, Flac, Alac, Dsd }

/// <summary>
/// PCM sample widths the pipeline distinguishes.
/// </summary>
public enum SampleKind { Int16, Int24, Int32, Float32 }
