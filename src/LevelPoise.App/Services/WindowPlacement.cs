namespace LevelPoise.App.Services;

/// <summary>
/// The main window's size and position in restore terms, and whether it was maximized.
/// </summary>
public sealed record WindowPlacement(double Left, double Top, double Width, double Height, bool Maximized)
{
    /// <summary>
    /// Null when a value is not finite or the size is not above zero, so a hand-edited placement
    /// cannot reach the window.
    /// </summary>
    public WindowPlacement? Usable() =>
        double.IsFinite(Left) && double.IsFinite(Top) && double.IsFinite(Width) && double.IsFinite(Height)
        && Width > 0 && Height > 0
            ? this
            : null;
}
