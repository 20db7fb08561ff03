/*
 * Probed source properties; DSD decodes at LevelPoiseConstants.Dsd.DecodedSampleRate instead of
 * SampleRate.
 */
namespace LevelPoise.Core.Audio;

public sealed record SourceInfo(AudioFormat Format, int SampleRate, int Channels, int BitsPerSample, bool IsFloat)
{
    public int DecodedSampleRate => Format == AudioFormat.Dsd ? LevelPoiseConstants.Dsd.DecodedSampleRate : SampleRate;
}
