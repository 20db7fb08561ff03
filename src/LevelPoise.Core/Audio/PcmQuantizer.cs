/*
 * Converts normalized floats to signed PCM integers by scaling by 2^(bits-1), rounding to nearest
 * (ties to even) and clamping. At 16 bits, 1.0 gives 32768, which is clamped to 32767.
 */
namespace LevelPoise.Core.Audio;

public static class PcmQuantizer
{
    public static short ToInt16(float sample) => (short)Quantize(sample, LevelPoiseConstants.Pcm.Bits16);

    public static int ToInt24(float sample) => (int)Quantize(sample, LevelPoiseConstants.Pcm.Bits24);

    public static int ToInt32(float sample) => (int)Quantize(sample, LevelPoiseConstants.Pcm.Bits32);

    private static long FullScale(int bits) => 1L << (bits - 1);

    private static long Quantize(float sample, int bits)
    {
        var full = FullScale(bits);
        return (long)Math.Clamp(Math.Round((double)sample * full), -full, full - 1);
    }
}
