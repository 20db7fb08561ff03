namespace LevelPoise.Core.Planning;

/// <summary>
/// Per-track condition found while planning or exporting. Frontends choose human
/// wording and whether it is shown as a notice or an error.
/// </summary>
public enum PlanNote
{
    /// <summary>The track is silent.</summary>
    Silent,
    NotConverged,
}
