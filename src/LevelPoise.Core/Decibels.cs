namespace LevelPoise.Core;

/// <summary>
/// Conversions between decibels and amplitude ratios.
/// </summary>
public static class Decibels
{
    /// <summary>The amplitude ratio of a level in dB: 10^(db/20), so -6.02 dB gives about 0.5.</summary>
    public static double ToGain(double db) => Math.Pow(10, db / 20);

    /// <summary>The level in dB of an amplitude ratio: 20·log10(gain); 0 gives negative infinity.</summary>
    public static double FromGain(double gain) => 20 * Math.Log10(gain);
}
