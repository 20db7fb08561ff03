using System;

namespace LevelPoise.Core.Audio;

/// <summary>
/// Carries the codec that was found rather than a generic decoder
/// failure.
/// </summary>
public sealed class UnsupportedAudioException(string path, string codecName) : Exception(codecName)
{
    public string Path { get; } = path;

    /// <summary>
    /// Empty when the file has no audio stream or no codec name.
    /// </summary>
    public string CodecName { get; } = codecName;
}
