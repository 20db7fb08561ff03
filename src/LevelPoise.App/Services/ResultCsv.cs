/*
 * Writes a run's report as a CSV file in the given directory, named by formatting the start time
 * with the invariant culture. It builds one list of rows: the plan settings as label and value
 * pairs, then a header of localized column names, then one row per track built from the display
 * texts the track view model already holds. Every field is quoted, and the rows are joined with
 * the configured separator.
 */
using System.Globalization;
using System.IO;
using System.Text;
using LevelPoise.App.ViewModels;
using LevelPoise.Core.Audio;
using LevelPoise.Core.Planning;
using Loc = LevelPoise.App.Localization.LocalizationService;

namespace LevelPoise.App.Services;

/// <summary>
/// The CSV written beside the exported files: the settings the plan was made with, then one row
/// per track with the texts the track list shows.
/// </summary>
public static class ResultCsv
{
    /// <returns>The path written.</returns>
    public static string Write(string directory, DateTime startedAt, TrackViewModel[] tracks, PlanSettings settings, AudioFormat format)
    {
        // The invariant culture keeps the file name the same whatever the user's regional settings
        // are.
        var path = Path.Combine(directory,
            string.Format(CultureInfo.InvariantCulture, AppConstants.ResultCsv.FileNameFormat, startedAt));
        // Rows have different lengths: settings rows have two fields, while the header and track
        // rows have nine. The header order must match the order of the track texts below. Single
        // throws if the settings' mode or scope matches no option or more than one.
        List<string[]> rows =
        [
            [Loc.L("Label_Mode"), ChoiceOptions.Modes().Single(option => option.Value == settings.Mode).Label],
            [Loc.L("Label_Scope"), ChoiceOptions.Scopes().Single(option => option.Value == settings.Scope).Label],
            [Loc.L("Csv_MaxReduction"), DisplayText.UnsignedGain(settings.MaxReductionDb)],
            [Loc.L("Csv_Ceiling"), DisplayText.UnsignedGain(settings.CeilingDbtp)],
            [Loc.L("Csv_Lookahead"), settings.LookaheadMilliseconds.ToString(AppConstants.Symbols.LookaheadFormat, CultureInfo.InvariantCulture)],
            [Loc.L("Csv_Release"), settings.ReleaseMilliseconds.ToString(AppConstants.Symbols.ReleaseFormat, CultureInfo.InvariantCulture)],
            [Loc.L("Label_OutputFormat"), ChoiceOptions.FormatName(format)],
            [
                Loc.L("Column_File"), Loc.L("Column_Format"), Loc.L("Column_Lufs"), Loc.L("Column_TruePeak"), Loc.L("Column_Gain"),
                Loc.L("Column_Reduction"), Loc.L("Column_ResultLufs"), Loc.L("Column_ResultTruePeak"), Loc.L("Column_Note"),
            ],
            .. tracks.Select(track => new[]
            {
                track.FileName, track.FormatText, track.LufsText, track.TruePeakText, track.GainText,
                track.ReductionText, track.OutputLufsText, track.OutputTruePeakText, track.NoteText,
            }),
        ];
        // With a byte order mark, so spreadsheet programs read the localized names as UTF-8.
        File.WriteAllLines(path, rows.Select(row => string.Join(AppConstants.ResultCsv.Separator, row.Select(Quoted))),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return path;
    }

    /// <summary>
    /// Every field is wrapped in quote marks, even one with nothing to escape, and each quote mark
    /// inside it is doubled. A field a"b comes out as "a""b", so the separators and quotes inside a
    /// field stay part of it. A null field throws.
    /// </summary>
    private static string Quoted(string field)
    {
        var quote = AppConstants.ResultCsv.Quote;
        return quote + field.Replace(quote, quote + quote, StringComparison.Ordinal) + quote;
    }
}
