using LevelPoise.Core.Loudness;

namespace LevelPoise.App.ViewModels;

/// <summary>
/// One track's export outcome: what happened (<see cref="ExportStatus"/>), the
/// post-write measurement, and whether tag copying failed. The measurement and
/// tag failure are facts about a successful export - they are not independent
/// flags that would allow contradictory combinations.
/// </summary>
public sealed record TrackExport(ExportStatus Status, LoudnessMeter.LoudnessResult? Measured, bool TagFailed)
{
    /// <summary>
    /// Shared instances work because a record is immutable. A canceled or failed export has no
    /// measurement and no tag failure.
    /// </summary>
    public static readonly TrackExport Canceled = new(ExportStatus.Canceled, null, TagFailed: false);
    public static readonly TrackExport Failed = new(ExportStatus.Failed, null, TagFailed: false);
}
