using System.Globalization;

namespace LevelPoise.App.ViewModels;

/// <summary>
/// The figure forms in which the program displays loudness values.
/// </summary>
public static class DisplayText
{
    /// <summary>
    /// A loudness with one decimal, culture-invariant. Silence (negative infinity) is shown as
    /// the infinity sign rather than the raw double's text.
    /// </summary>
    public static string Loudness(double value) =>
        double.IsNegativeInfinity(value) ? "-∞" : value.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>A gain with one decimal, signed; zero is shown without a sign.</summary>
    public static string Gain(double value) => value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);

    /// <summary>A gain with one decimal, signed only when negative.</summary>
    public static string UnsignedGain(double value) =>
        value.ToString("0.0;-0.0;0.0", CultureInfo.InvariantCulture);

    /// <summary>A loudness reduction with one decimal. Culture-invariant, as <see cref="Loudness"/>.</summary>
    public static string Reduction(double value) => value.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether a reduction displays as anything other than no reduction at all.
    /// </summary>
    public static bool IsReductionShown(double value) => Reduction(value) != Reduction(0);

    /// <summary>Substitutes values into a composed format string with the invariant culture.</summary>
    public static string Format(string format, params object[] values) =>
        string.Format(CultureInfo.InvariantCulture, format, values);
}
