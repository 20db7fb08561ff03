using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using LevelPoise.Core.Audio;
using LevelPoise.Core.Planning;

namespace LevelPoise.App.ViewModels;

using Loc = Localization.LocalizationService;

/// <summary>
/// One row of the track list. The source file and its measurement are kept, so
/// the plan and the export can both react to changes in the options without
/// the file being read again.
/// </summary>
public sealed partial class TrackViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The source columns are computed once here. Only the plan and export columns change after
    /// construction.
    /// </summary>
    public TrackViewModel(SourceTrack track)
    {
        Track = track;
        FileName = Path.GetFileName(track.Path);
        FormatText = FormatOf(track.Audio.Source);

        LufsText = DisplayText.Loudness(track.Measured.IntegratedLufs);
        TruePeakText = DisplayText.Loudness(track.Measured.TruePeakDbtp);
    }

    /// <summary>
    /// The source file and its measurement.
    /// </summary>
    public SourceTrack Track { get; }

    public string FullPath => Track.Path;

    public string FileName { get; }

    public string FormatText { get; }

    public string LufsText { get; }

    public string TruePeakText { get; }

    /// <summary>
    /// A new plan also refreshes the output columns, because before export they show planned
    /// values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GainText), nameof(ReductionText), nameof(IsLimited),
        nameof(OutputLufsText), nameof(OutputTruePeakText), nameof(NoteText))]
    private TrackPlan? _plan;

    public string GainText => Plan is null ? string.Empty : DisplayText.Gain(Plan.GainDb);

    public string ReductionText => Plan is null ? string.Empty : DisplayText.Reduction(Plan.MaxReductionDb);

    /// <summary>
    /// The marker for "the limiter intervened on this track" - shown only when
    /// the reduction is large enough to be displayed.
    /// </summary>
    public bool IsLimited => Plan is not null && DisplayText.IsReductionShown(Plan.MaxReductionDb);

    /// <summary>
    /// Setting an export switches the output columns from planned to measured values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OutputLufsText), nameof(OutputTruePeakText), nameof(NoteText))]
    private TrackExport? _export;

    public string OutputLufsText => OutputValue(Plan?.PlannedLufs, Export?.Measured?.IntegratedLufs);

    public string OutputTruePeakText => OutputValue(Plan?.PlannedTruePeakDbtp, Export?.Measured?.TruePeakDbtp);

    public string NoteText => string.Join(Loc.L("Status_NoteSeparator"), Notes());

    public void Dispose() => Track.Dispose();

    /// <summary>
    /// The notes are localized text, so raising NoteText again makes bindings re-read them in the
    /// current language.
    /// </summary>
    public void RefreshText() => OnPropertyChanged(nameof(NoteText));

    /// <summary>
    /// Planned values are shown before export, measured values after it, so
    /// exactly one of them fills the column.
    /// </summary>
    private string OutputValue(double? planned, double? measured)
        => Export is null
            ? planned is { } p ? DisplayText.Loudness(p) : string.Empty
            : measured is { } m ? DisplayText.Loudness(m) : string.Empty;

    private IEnumerable<string> Notes()
    {
        // An unknown note throws instead of being hidden, so a new PlanNote member needs text
        // here.
        string? planNote = Plan?.Note switch
        {
            null => null,
            PlanNote.Silent => Loc.L("Note_Silent"),
            PlanNote.NotConverged => Loc.L("Note_NotConverged"),
            _ => throw new ArgumentOutOfRangeException(nameof(Plan), Plan!.Note, null),
        };
        if (planNote is not null)
        {
            yield return planNote;
        }

        if (Export?.Status == ExportStatus.Failed)
        {
            yield return Loc.L("Note_ExportFailed");
        }

        if (Export?.Status == ExportStatus.Canceled)
        {
            yield return Loc.L("Note_ExportCanceled");
        }

        // A tag failure can come with a successful export, so it is checked apart from the status.
        if (Export is { TagFailed: true })
        {
            yield return Loc.L("Note_TagsNotCopied");
        }
    }

    private static string FormatOf(SourceInfo source)
    {
        string format = ChoiceOptions.FormatName(source.Format);
        if (source.Format == AudioFormat.Dsd)
        {
            // DSD is named by its bit rate as a multiple of 44.1 kHz.
            long bitRate = (long)source.SampleRate * source.BitsPerSample;
            return DisplayText.Format("{0}{1}", format, bitRate / AppConstants.Symbols.DsdBaseSampleRate);
        }

        // For example, 24-bit at 96,000 Hz shows "24bit 96kHz", and 44,100 Hz shows "44.1kHz".
        return DisplayText.Format(
            source.IsFloat ? "{0} {1}bit float {2:0.#}kHz" : "{0} {1}bit {2:0.#}kHz",
            format,
            source.BitsPerSample,
            source.SampleRate / AppConstants.Symbols.HertzPerKilohertz);
    }
}
