/*
 * Collects, as string constants, the keys for looking up on-screen text in the per-language
 * strings resources, so callers never write a key literal themselves. Each value is a category
 * prefix (Startup, Mode, Scope, Status, Note, Column, Label, Csv, Open, Uninstall, About and
 * others), an underscore, then the rest of the constant's name. OpenDialogTitle and
 * OpenFolderDialogTitle break that rule: their values drop the word Dialog. Only the values matter
 * at run time, so renaming a value means renaming the matching entry in each language's strings
 * resource.
 */
namespace LevelPoise.App.Localization;

/// <summary>
/// 語句資産のキー。キーの文字列をこの一覧にまとめる。
/// </summary>
public static class TextKeys
{
    /// <summary>
    /// 起動失敗の知らせの書式。
    /// </summary>
    public const string StartupFailedFormat = "Startup_FailedFormat";

    /* 設定 */

    /// <summary>
    /// 基準モードの表示名。
    /// </summary>
    public const string ModeTruePeak = "Mode_TruePeak";

    /// <summary>
    /// 基準モードの表示名。
    /// </summary>
    public const string ModeLufs = "Mode_Lufs";

    /// <summary>
    /// 集計単位の表示名。
    /// </summary>
    public const string ScopePerTrack = "Scope_PerTrack";

    /// <summary>
    /// 集計単位の表示名。
    /// </summary>
    public const string ScopeAlbum = "Scope_Album";

    /// <summary>
    /// 出力先が未選択のときの表示。
    /// </summary>
    public const string OutputDirectoryNotSelected = "OutputDirectory_NotSelected";

    /// <summary>
    /// 出力先フォルダーの選択ダイアログの題名。
    /// </summary>
    public const string OutputDirectoryDialogTitle = "OutputDirectory_DialogTitle";

    /* 状態表示 */

    /// <summary>
    /// 作業の結果の書式。
    /// </summary>
    public const string StatusSummaryFormat = "Status_SummaryFormat";

    /// <summary>
    /// 平均値を含む作業の結果の書式。
    /// </summary>
    public const string StatusSummaryWithAverageFormat = "Status_SummaryWithAverageFormat";
    /// <summary>
    /// Kept apart from StatusLoadingFormat below. As with the documented summary keys above, the
    /// Format suffix marks the key whose text is a format, so the two resource entries must stay
    /// distinct.
    /// </summary>
    public const string StatusLoading = "Status_Loading";
    public const string StatusLoadingFormat = "Status_LoadingFormat";
    public const string StatusLoadedFormat = "Status_LoadedFormat";
    public const string StatusLoadedWithNotesFormat = "Status_LoadedWithNotesFormat";
    /// <summary>
    /// Status key for a load stopped by the user, set beside StatusLoadedFormat and
    /// StatusLoadedWithNotesFormat for the other ways a load can end.
    /// </summary>
    public const string StatusLoadCanceled = "Status_LoadCanceled";
    /// <summary>
    /// These StatusNote keys name parts of a load summary. StatusNoteSeparator, further down, is a
    /// key of its own, so the text between notes also comes from each language resource.
    /// </summary>
    public const string StatusNoteUnreadableFormat = "Status_NoteUnreadableFormat";
    public const string StatusNoteFoldersWithoutTracksFormat = "Status_NoteFoldersWithoutTracksFormat";
    public const string StatusNoteDuplicatesFormat = "Status_NoteDuplicatesFormat";
    public const string StatusNoteSeparator = "Status_NoteSeparator";
    /// <summary>
    /// Plain key with no Format suffix, unlike StatusUnexpectedErrorFormat just after it.
    /// </summary>
    public const string StatusFfmpegMissing = "Status_FfmpegMissing";
    public const string StatusUnexpectedErrorFormat = "Status_UnexpectedErrorFormat";
    /// <summary>
    /// The calculation keys come in plain, album and album-peak variants. Only the two album
    /// variants carry the Format suffix.
    /// </summary>
    public const string StatusCalculating = "Status_Calculating";
    public const string StatusCalculated = "Status_Calculated";
    public const string StatusCalculatedAlbumFormat = "Status_CalculatedAlbumFormat";
    public const string StatusCalculatedAlbumPeakFormat = "Status_CalculatedAlbumPeakFormat";
    public const string StatusCanceling = "Status_Canceling";
    public const string StatusCalculationCanceled = "Status_CalculationCanceled";
    /// <summary>
    /// These values start with Note_ and have no Status prefix. They are a different set from the
    /// StatusNote keys, and their resource entries must use the Note_ prefix.
    /// </summary>
    public const string NoteSilent = "Note_Silent";
    public const string NoteNotConverged = "Note_NotConverged";
    public const string NoteExportFailed = "Note_ExportFailed";
    public const string NoteTagsNotCopied = "Note_TagsNotCopied";
    public const string NoteExportCanceled = "Note_ExportCanceled";
    /// <summary>
    /// The export status keys follow the same plan as the load keys: progress, done, done with
    /// notes, a note for each failure kind, and canceled. NoteExportFailed and
    /// StatusNoteExportFailedFormat are separate keys.
    /// </summary>
    public const string StatusExportingFormat = "Status_ExportingFormat";
    public const string StatusExportedFormat = "Status_ExportedFormat";
    public const string StatusExportedWithNotesFormat = "Status_ExportedWithNotesFormat";
    public const string StatusNoteExportFailedFormat = "Status_NoteExportFailedFormat";
    public const string StatusNoteTagsNotCopiedFormat = "Status_NoteTagsNotCopiedFormat";
    public const string StatusExportCanceledFormat = "Status_ExportCanceledFormat";
    /// <summary>
    /// Separate from the export keys, since CSV writing has its own failure line.
    /// </summary>
    public const string StatusCsvFailedFormat = "Status_CsvFailedFormat";

    /* 表・ラベル */

    /// <summary>
    /// 結果表の見出し。
    /// </summary>
    public const string ColumnFile = "Column_File";

    /// <summary>
    /// 結果表の見出し。
    /// </summary>
    public const string ColumnFormat = "Column_Format";

    /// <summary>
    /// 結果表の見出し。
    /// </summary>
    public const string ColumnLufs = "Column_Lufs";

    /// <summary>
    /// 結果表の見出し。
    /// </summary>
    public const string ColumnTruePeak = "Column_TruePeak";

    /// <summary>
    /// 結果表の見出し。
    /// </summary>
    public const string ColumnGain = "Column_Gain";

    /// <summary>
    /// 結果表の見出し。
    /// </summary>
    public const string ColumnReduction = "Column_Reduction";

    /// <summary>
    /// 処理後のラウドネスの見出し。
    /// </summary>
    public const string ColumnResultLufs = "Column_ResultLufs";

    /// <summary>
    /// 処理後のトゥルーピークの見出し。
    /// </summary>
    public const string ColumnResultTruePeak = "Column_ResultTruePeak";

    /// <summary>
    /// 結果表の見出し。
    /// </summary>
    public const string ColumnNote = "Column_Note";
    /// <summary>
    /// Label_ keys for the setting names, kept apart from the Csv_ keys. The screen label and the
    /// CSV item name can differ even for the same setting, as with MaxReduction.
    /// </summary>
    public const string LabelMode = "Label_Mode";
    public const string LabelScope = "Label_Scope";
    public const string LabelMaxReduction = "Label_MaxReduction";
    public const string LabelOutputFormat = "Label_OutputFormat";

    /// <summary>
    /// CSVの設定値の項目名。
    /// </summary>
    public const string CsvMaxReduction = "Csv_MaxReduction";
    /// <summary>
    /// Shares the role of CsvMaxReduction above: the item name for a setting value in the result
    /// CSV.
    /// </summary>
    public const string CsvCeiling = "Csv_Ceiling";
    public const string CsvLookahead = "Csv_Lookahead";
    public const string CsvRelease = "Csv_Release";

    /* ダイアログ */
    public const string StatusOutputDirectoryMissingFormat = "Status_OutputDirectoryMissingFormat";
    /// <summary>
    /// Sits under the dialog group yet keeps the Status_ prefix, so its resource entry must be
    /// named Status_, not after the group.
    /// </summary>
    public const string StatusBusyRefusal = "Status_BusyRefusal";
    public const string StatusReadMeFailedFormat = "Status_ReadMeFailedFormat";

    /// <summary>
    /// 音声ファイルを開くダイアログの題名。
    /// </summary>
    public const string OpenDialogTitle = "Open_Title";

    /// <summary>
    /// ファイルを開くダイアログの絞り込みの名前。
    /// </summary>
    public const string OpenFilterTracks = "Open_FilterTracks";

    /// <summary>
    /// 全ファイルの絞り込みの名前。
    /// </summary>
    public const string OpenFilterAll = "Open_FilterAll";

    /// <summary>
    /// フォルダーを開くダイアログの題名。
    /// </summary>
    public const string OpenFolderDialogTitle = "OpenFolder_Title";

    /// <summary>
    /// アンインストール確認の書式。
    /// </summary>
    public const string UninstallConfirmFormat = "Uninstall_ConfirmFormat";

    /// <summary>
    /// アンインストール失敗の書式。
    /// </summary>
    public const string UninstallFailedFormat = "Uninstall_FailedFormat";

    /// <summary>
    /// バージョン情報ダイアログの版を示す行。
    /// </summary>
    public const string AboutVersionFormat = "About_VersionFormat";

    /// <summary>
    /// 配布元サイトを開けなかったときの行。
    /// </summary>
    public const string AboutSiteOpenFailedFormat = "About_SiteOpenFailedFormat";

    /// <summary>
    /// .NET実行環境の版を示す行。
    /// </summary>
    public const string AboutDesktopRuntimeFormat = "About_DesktopRuntimeFormat";
    /// <summary>
    /// Fallback to AboutDesktopRuntimeFormat; it has no Format suffix, so no version value goes
    /// into it.
    /// </summary>
    public const string AboutDesktopRuntimeUnknown = "About_DesktopRuntimeUnknown";

    /// <summary>
    /// 持ち込みFFmpegの版を示す行。読み取り中、見つからない、読めない場合は別の行を出す。
    /// </summary>
    public const string AboutFfmpegFormat = "About_FfmpegFormat";
    /// <summary>
    /// Alternatives to AboutFfmpegFormat, all without the Format suffix, so none of their entries
    /// receives a version string.
    /// </summary>
    public const string AboutFfmpegReading = "About_FfmpegReading";
    public const string AboutFfmpegMissing = "About_FfmpegMissing";
    public const string AboutFfmpegUnreadable = "About_FfmpegUnreadable";
}
