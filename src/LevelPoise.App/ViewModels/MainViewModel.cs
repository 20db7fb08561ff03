/*
 * Main-window view model that loads audio files into Tracks, plans per-track or album gain over
 * them, and exports the adjusted files with a results CSV, using ffmpeg and ffprobe found on the
 * machine. The usual order is load, then calculate, then export. Each long step runs on the thread
 * pool between StartWork and EndWork: `_work` and `_runningWork` record the one running operation,
 * and IsBusy gates the commands. Calculation stores `_plan` and `_planSettings`. Any change to the
 * track list, mode, scope or limiter sliders drops the plan, so Export needs a fresh Calculate.
 * Settings are read in the constructor and written back by SaveSettings.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using LevelPoise.App.Localization;
using LevelPoise.App.Services;
using LevelPoise.Core;
using LevelPoise.Core.Audio;
using LevelPoise.Core.Planning;

namespace LevelPoise.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Handed to every SourceTrack.Load and TrackExporter.Export call, including those running in
    /// parallel.
    /// </summary>
    private readonly TempWorkspace _workspace;
    private readonly SettingsStore _settingsStore;
    /// <summary>
    /// The `with` copy in SaveSettings carries over every field this class does not edit, so this
    /// must hold the last loaded or saved record.
    /// </summary>
    private LevelPoiseSettings _settings;
    /// <summary>
    /// Null when idle. Each async command owns its source through `using`. EndWork clears this
    /// field in `finally`, before the source is disposed, so Cancel never reaches a disposed
    /// source.
    /// </summary>
    private CancellationTokenSource? _work;
    /// <summary>
    /// Replaced wholesale by SetSelection from the view; the empty default keeps RemoveSelected
    /// disabled until a selection arrives.
    /// </summary>
    private IReadOnlyList<TrackViewModel> _selection = [];

    public ObservableCollection<TrackViewModel> Tracks { get; } = [];
    public IReadOnlyList<EnumOption<AudioFormat>> OutputFormatOptions { get; } = ChoiceOptions.OutputFormats();

    /// <summary>
    /// The culture is set before the option lists are built, because those lists hold translated
    /// names. Assigning Mode, Scope and the sliders fires their change hooks, but ClearPlan returns
    /// at once because no plan exists yet. The final OnTracksChanged call fills Summary and command
    /// states for the empty list.
    /// </summary>
    public MainViewModel(TempWorkspace workspace, SettingsStore settingsStore)
    {
        ArgumentNullException.ThrowIfNull(settingsStore);

        _workspace = workspace;
        _settingsStore = settingsStore;
        _settings = settingsStore.Load();
        // A null Language means the user never chose one, so the system-preferred culture is used.
        LocalizationService.SetCulture(_settings.Language ?? LocalizationService.PreferredCultureForSystem());
        ModeOptions = ChoiceOptions.Modes();
        ScopeOptions = ChoiceOptions.Scopes();
        Mode = _settings.Mode;
        Scope = _settings.Scope;
        MaxReductionDb = _settings.MaxReductionDb;
        CeilingDbtp = _settings.CeilingDbtp;
        LookaheadMilliseconds = _settings.LookaheadMilliseconds;
        // The file stores release time in milliseconds, while the slider works in indexes, so the
        // stored value is mapped to the nearest choice.
        ReleaseIndex = ReleaseIndexOf(_settings.ReleaseMilliseconds);
        OutputFormat = _settings.OutputFormat;
        OutputDirectory = _settings.OutputDirectory;
        Threads = _settings.Threads;
        // Every add or remove, including ones made from load and remove commands, goes through
        // OnTracksChanged.
        Tracks.CollectionChanged += (_, _) => OnTracksChanged();
        OnTracksChanged();
    }

    public WindowPlacement WindowPlacement => _settings.Window;

    /// <summary>
    /// Release is saved as milliseconds, not as the slider index, so the file stays valid if the
    /// choice list changes. Clamped() is applied before saving and is kept as the in-memory copy
    /// too.
    /// </summary>
    public void SaveSettings(WindowPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        _settings = (_settings with
        {
            Mode = Mode,
            Scope = Scope,
            MaxReductionDb = MaxReductionDb,
            CeilingDbtp = CeilingDbtp,
            LookaheadMilliseconds = LookaheadMilliseconds,
            ReleaseMilliseconds = ReleaseMilliseconds,
            OutputFormat = OutputFormat,
            OutputDirectory = OutputDirectory,
            Threads = Threads,
            Language = LocalizationService.CurrentCulture,
            Window = placement,
        }).Clamped();
        _settingsStore.Save(_settings);
    }

    public bool IsJapanese => IsCurrentLanguage("ja-JP");
    public bool IsEnglish => IsCurrentLanguage("en-US");

    /// <summary>
    /// Compared case-insensitively, so "JA-jp" still matches the Japanese entry.
    /// </summary>
    private static bool IsCurrentLanguage(string culture)
    {
        return string.Equals(LocalizationService.CurrentCulture, culture, StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    private void SelectLanguage(string culture)
    {
        if (!IsCurrentLanguage(culture))
        {
            LocalizationService.SetCulture(culture);
            // The option lists hold translated names, so rebuilding them re-renders the combo-boxes.
            // Setting Mode or Scope again would be ignored as unchanged, so raise each property explicitly.
            ModeOptions = ChoiceOptions.Modes();
            OnPropertyChanged(nameof(Mode));
            ScopeOptions = ChoiceOptions.Scopes();
            OnPropertyChanged(nameof(Scope));
            Summary = BuildSummary();
            OnPropertyChanged(nameof(OutputDirectoryText));
            // Track text is not observable; regenerate it, and drop the current status,
            // which would otherwise keep the previous language.
            foreach (var track in Tracks) track.RefreshText();
            StatusMessage = string.Empty;
        }
        OnPropertyChanged(nameof(IsJapanese));
        OnPropertyChanged(nameof(IsEnglish));
    }

    public bool IsEmpty => Tracks.Count == 0;

    public bool IsIdle => !IsBusy;

    /// <summary>
    /// Drives busy indicators for load and calculate, kept separate from export, which has its own
    /// pair below.
    /// </summary>
    public bool IsLoadingOrCalculating => IsRunning(CancellableWork.Load) || IsRunning(CancellableWork.Calculate);

    public bool IsNotLoadingOrCalculating => !IsLoadingOrCalculating;

    public bool IsExporting => IsRunning(CancellableWork.Export);

    public bool IsNotExporting => !IsExporting;

    public IReadOnlyList<int> ThreadOptions => ThreadCount.Options;

    public bool IsLufsMode => Mode == NormalizeMode.Lufs;

    /// <summary>
    /// Every IsBusy change re-queries each listed command, so none of them can start a second
    /// operation while one is running.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle)),
     NotifyCanExecuteChangedFor(nameof(LoadDroppedPathsCommand)), NotifyCanExecuteChangedFor(nameof(AddTracksCommand)),
     NotifyCanExecuteChangedFor(nameof(AddFoldersCommand)), NotifyCanExecuteChangedFor(nameof(RemoveSelectedCommand)), NotifyCanExecuteChangedFor(nameof(ClearCommand)),
     NotifyCanExecuteChangedFor(nameof(CalculateCommand)), NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    private bool _isBusy;
    /// <summary>
    /// Set true only in ExportAsync's finally; ClearExports resets it.
    /// </summary>
    [ObservableProperty] private bool _hasResults;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLufsMode))] private NormalizeMode _mode;
    [ObservableProperty] private MatchScope _scope;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MaxReductionText))] private double _maxReductionDb;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CeilingDbtpText))] private double _ceilingDbtp;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LookaheadText))] private double _lookaheadMilliseconds;
    /// <summary>
    /// Slider position as a double; ReleaseMilliseconds and ReleaseText derive from it, so both are
    /// notified with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReleaseMilliseconds)), NotifyPropertyChangedFor(nameof(ReleaseText))]
    private double _releaseIndex;
    [ObservableProperty] private AudioFormat _outputFormat;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OutputDirectoryText))] private string? _outputDirectory;
    [ObservableProperty] private int _threads;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty] private IReadOnlyList<EnumOption<NormalizeMode>> _modeOptions = [];
    [ObservableProperty] private IReadOnlyList<EnumOption<MatchScope>> _scopeOptions = [];

    /// <summary>
    /// Highest valid index into the release choice list; with five choices it is 4.
    /// </summary>
    public static double ReleaseIndexMax => AppConstants.Settings.ReleaseMillisecondsChoices.Count - 1;
    /// <summary>
    /// The slider may report a fractional or out-of-range value, so it is rounded, then clamped.
    /// For example, 2.6 becomes index 3, and 7 with five choices becomes 4.
    /// </summary>
    public double ReleaseMilliseconds => AppConstants.Settings.ReleaseMillisecondsChoices[
        Math.Clamp((int)Math.Round(ReleaseIndex), 0, (int)ReleaseIndexMax)];

    public string MaxReductionText => DisplayText.Format("{0:0.0} dB", MaxReductionDb);
    public string CeilingDbtpText => DisplayText.Format("{0:0.0} dBTP", CeilingDbtp);
    public string LookaheadText => DisplayText.Format("{0:0.0} ms", LookaheadMilliseconds);
    public string ReleaseText => DisplayText.Format("{0:0.#} ms", ReleaseMilliseconds);
    /// <summary>
    /// Falls back to a translated placeholder while no directory is chosen.
    /// </summary>
    public string OutputDirectoryText => OutputDirectory ?? LocalizationService.L("OutputDirectory_NotSelected");

    /// <summary>
    /// Only replaces the status line; the caller decides what else to do with the exception.
    /// </summary>
    public void ReportUnexpectedError(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        StatusMessage = LocalizationService.L("Status_UnexpectedErrorFormat", exception.Message);
    }

    /// <summary>
    /// CanExecute of RemoveSelected depends on the selection count, so it must be re-queried here.
    /// </summary>
    public void SetSelection(IReadOnlyList<TrackViewModel> selection)
    {
        _selection = selection;
        RemoveSelectedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns silently for null or empty input; a missing tool sets a status message instead. The
    /// set of loaded paths is a case-insensitive copy, and ReadTracks adds to it to count
    /// duplicates. Threads is read on the UI thread before Task.Run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task LoadDroppedPathsAsync(string[]? paths)
    {
        if (paths is not { Length: > 0 } || !TryFindTools(out var ffmpeg, out var ffprobe))
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        StartWork(CancellableWork.Load, cancellation);
        try
        {
            var loaded = new HashSet<string>(Tracks.Select(track => track.FullPath), StringComparer.OrdinalIgnoreCase);
            var progress = ProgressUntilCanceled("Status_LoadingFormat", cancellation);
            StatusMessage = LocalizationService.L("Status_Loading");
            var threads = Threads;
            var result = await Task.Run(() => ReadTracks(
                paths, loaded, ffmpeg, ffprobe, threads, progress, cancellation.Token));
            // Adding happens back on the UI thread after the await. Each Add fires
            // OnTracksChanged, which clears the status, so the loaded message must be set after
            // this loop.
            foreach (var track in result.Tracks)
            {
                Tracks.Add(new TrackViewModel(track));
            }

            StatusMessage = LoadedMessage(result);
        }
        catch (Exception exception) when (IsCancellation(exception))
        {
            StatusMessage = LocalizationService.L("Status_LoadCanceled");
        }
        finally
        { EndWork(); }
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task AddTracksAsync()
    {
        // Picked files go straight into the drop path, so dialog and drag-and-drop share
        // expansion, dedupe and messages.
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.L("Open_Title"),
            Filter = OpenFilter(),
            Multiselect = true,
        };
        if (dialog.ShowDialog() == true)
            await LoadDroppedPathsAsync(dialog.FileNames);
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task AddFoldersAsync()
    {
        // Folders are expanded by the same drop logic, which reports folders that held no tracks.
        var dialog = new OpenFolderDialog
        {
            Title = LocalizationService.L("OpenFolder_Title"),
            Multiselect = true,
        };
        if (dialog.ShowDialog() == true)
            await LoadDroppedPathsAsync(dialog.FolderNames);
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSelected))]
    private void RemoveSelected()
    {
        // Copied to an array first, because removing rows can change the collection and selection
        // being enumerated.
        Remove(_selection.ToArray());
    }

    [RelayCommand(CanExecute = nameof(CanClear))]
    private void Clear()
    {
        // Snapshot for the same reason: Remove mutates Tracks while iterating.
        Remove(Tracks.ToArray());
    }

    [RelayCommand]
    private void SelectOutputDirectory()
    {
        var dialog = new OpenFolderDialog
        {
            Title = LocalizationService.L("OutputDirectory_DialogTitle"),
        };
        // Opens at the current choice when there is one; a canceled dialog leaves OutputDirectory
        // unchanged.
        if (OutputDirectory is not null) dialog.InitialDirectory = OutputDirectory;
        if (dialog.ShowDialog() == true)
            OutputDirectory = dialog.FolderName;
    }

    [RelayCommand]
    private void OpenReadMe()
    {
        // TryOpen returns null on success and a failure text otherwise, which is shown in the
        // status line.
        var failure = WebPage.TryOpen("https://levelpoise.example/software/LevelPoise_ReadMe.html");
        if (failure is not null)
            StatusMessage = LocalizationService.L("Status_ReadMeFailedFormat", failure);
    }

    [RelayCommand]
    private void OpenAbout()
    {
        // Owner may be null when there is no current application or main window; the dialog is
        // modal either way.
        new AboutWindow { Owner = Application.Current?.MainWindow }.ShowDialog();
    }

    [RelayCommand(CanExecute = nameof(CanCalculate))]
    private async Task CalculateAsync()
    {
        // Drops any earlier plan and its export results before the new run; this also clears the
        // status line.
        ClearPlan();
        var tracks = Tracks.ToArray();
        var outputFormat = OutputFormat;
        var planTracks = tracks.Select(track => new PlanTrack(
            track.Track.Audio,
            AudioFormats.OutputKind(track.Track.Audio.Source, outputFormat),
            track.Track.Original)).ToArray();
        var settings = CurrentPlanSettings();
        var threads = Threads;
        using var cancellation = new CancellationTokenSource();
        StartWork(CancellableWork.Calculate, cancellation);
        StatusMessage = LocalizationService.L("Status_Calculating");
        try
        {
            var watch = Stopwatch.StartNew();
            var plan = await Task.Run(() => GainPlanner.Plan(
                planTracks, settings, threads, cancellation.Token));
            Trace.WriteLine($"[Calculate] {settings} {tracks.Length} tracks ({threads} threads) in {watch.ElapsedMilliseconds} ms");
            for (var i = 0; i < tracks.Length; i++) tracks[i].Plan = plan.Tracks[i];
            // Set after every track has its plan, then ExportCommand is re-queried, since
            // CanExport depends on `_plan`.
            _plan = plan;
            _planSettings = settings;
            ExportCommand.NotifyCanExecuteChanged();
            // A null album means per-track matching. In true-peak mode the album gain is
            // reported instead of loudness.
            StatusMessage = plan.Album is null
                ? LocalizationService.L("Status_Calculated")
                : settings.Mode == NormalizeMode.TruePeak
                    ? LocalizationService.L(
                        "Status_CalculatedAlbumPeakFormat",
                        DisplayText.Gain(plan.Album.GainDb),
                        DisplayText.Loudness(plan.Album.TruePeakDbtp))
                    : LocalizationService.L(
                        "Status_CalculatedAlbumFormat",
                        DisplayText.Loudness(plan.Album.Lufs),
                        DisplayText.Loudness(plan.Album.TruePeakDbtp));
        }
        catch (Exception exception) when (IsCancellation(exception))
        {
            StatusMessage = LocalizationService.L("Status_CalculationCanceled");
        }
        finally
        { EndWork(); }
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        if (OutputDirectory is null)
        {
            SelectOutputDirectory();
            if (OutputDirectory is null) return;
        }
        var directory = OutputDirectory;
        if (!Directory.Exists(directory))
        {
            StatusMessage = LocalizationService.L("Status_OutputDirectoryMissingFormat", directory);
            return;
        }
        if (!TryFindTools(out var ffmpeg, out var ffprobe)) return;
        var tracks = Tracks.ToArray();
        var plans = tracks.Select(track => track.Plan!).ToArray();
        var format = OutputFormat;
        // Gives one output path per source path, in the same order, so ExportTracks can pair them
        // by index.
        var outputPaths = TrackExporter.AssignOutputPaths(
            [.. tracks.Select(track => track.FullPath)], directory, format);
        var exports = new TrackExport[tracks.Length];
        var threads = Threads;
        // Non-null whenever `_plan` is, because both are set together in CalculateAsync.
        var settings = _planSettings!;
        // Local start time handed to the CSV writer.
        var startedAt = DateTime.Now;
        ClearExports();
        using var cancellation = new CancellationTokenSource();
        StartWork(CancellableWork.Export, cancellation);
        var progress = ProgressUntilCanceled("Status_ExportingFormat", cancellation);
        StatusMessage = LocalizationService.L("Status_ExportingFormat", 0, tracks.Length);
        // Decides in `finally` whether tracks never reached count as canceled or as failed.
        var canceled = false;
        try
        {
            var watch = Stopwatch.StartNew();
            await Task.Run(() => ExportTracks(
                tracks, plans, format, outputPaths, ffmpeg,
                ffprobe, threads, exports, progress, cancellation.Token));
            Trace.WriteLine($"[Export] {tracks.Length} tracks ({threads} threads) in {watch.ElapsedMilliseconds} ms");
            StatusMessage = ExportedMessage(exports, directory);
        }
        catch (Exception exception) when (IsCancellation(exception))
        {
            canceled = true;
            // The message counts only tracks whose files were written before cancellation took
            // effect.
            StatusMessage = LocalizationService.L(
                "Status_ExportCanceledFormat",
                exports.Count(export => export?.Status == ExportStatus.Written));
        }
        finally
        {
            // A canceled track is not a failed one.
            var unfinished = canceled ? TrackExport.Canceled : TrackExport.Failed;
            // Also runs when a non-cancellation exception escapes. In that case, unreached tracks
            // become Failed and the CSV is still attempted before the exception propagates.
            for (var i = 0; i < tracks.Length; i++)
                tracks[i].Export = exports[i] ?? unfinished;
            HasResults = true;
            EndWork();
            // Runs after EndWork, whatever the outcome. On failure, the existing status message is
            // wrapped rather than replaced, so the export outcome stays visible.
            if (!TryWriteResultCsv(directory, startedAt, tracks, settings, format))
                StatusMessage = LocalizationService.L("Status_CsvFailedFormat", StatusMessage);
        }
    }

    /// <summary>
    /// Only failures that FileSystemFailure.Is accepts are caught. They are logged next to the
    /// output directory and turned into false; anything else propagates.
    /// </summary>
    private static bool TryWriteResultCsv(
        string directory,
        DateTime startedAt,
        TrackViewModel[] tracks,
        PlanSettings settings,
        AudioFormat format)
    {
        try
        {
            var path = ResultCsv.Write(directory, startedAt, tracks, settings, format);
            Trace.WriteLine("[Export] results CSV: " + path);
            return true;
        }
        catch (Exception exception) when (FileSystemFailure.Is(exception))
        {
            Trace.WriteLine($"[Export] results CSV failed ({exception.GetType().Name}: {exception.Message})");
            ErrorLog.Write(exception, directory);
            return false;
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread. Each iteration writes only its own `exports` slot, so the
    /// array needs no lock, and `done` is incremented atomically for progress. A per-track failure
    /// accepted by TrackFailure.Is is recorded as Failed and does not stop the loop. Cancellation
    /// through the options token makes Parallel.For throw, which ExportAsync handles.
    /// </summary>
    private void ExportTracks(
        TrackViewModel[] tracks,
        TrackPlan[] plans,
        AudioFormat format,
        IReadOnlyList<string> outputPaths,
        string ffmpeg,
        string ffprobe,
        int threads,
        TrackExport?[] exports,
        IProgress<(int Done, int Total)> progress,
        CancellationToken cancellationToken)
    {
        var done = 0;
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = ThreadCount.Clamp(threads),
            CancellationToken = cancellationToken,
        };
        Parallel.For(0, tracks.Length, options, index =>
        {
            var track = tracks[index].Track;
            var output = outputPaths[index];
            try
            {
                var result = TrackExporter.Export(
                    ffmpeg,
                    ffprobe,
                    track,
                    plans[index],
                    format,
                    output,
                    _workspace,
                    cancellationToken);
                // A tag-copy error is logged, but the audio was written, so the track still counts
                // as Written with its tag flag set.
                if (result.TagError is not null)
                    ErrorLog.WriteFailure(output, result.TagError);
                Trace.WriteLine(
                    $"[Export] {output}: planned LUFS {plans[index].PlannedLufs:F6} " +
                    $"TP {plans[index].PlannedTruePeakDbtp:F6}, " +
                    $"written LUFS {result.Measured.IntegratedLufs:F6} " +
                    $"TP {result.Measured.TruePeakDbtp:F6}");
                exports[index] = new TrackExport(ExportStatus.Written, result.Measured, result.TagError is not null);
            }
            catch (Exception exception) when (TrackFailure.Is(exception))
            {
                Trace.WriteLine($"[Export] {output}: failed ({exception.GetType().Name}: {exception.Message})");
                ErrorLog.Write(exception, output);
                exports[index] = TrackExport.Failed;
            }

            // Reported after success and failure alike, so Done reaches Total when every track has
            // been tried.
            progress.Report((Interlocked.Increment(ref done), tracks.Length));
        });
    }

    /// <summary>
    /// Example: ten tracks, eight written with one missing tags, two failed. That yields the
    /// with-notes message for eight written, plus two notes joined by the localized separator. A
    /// tag failure is also Written, so it counts in the written total.
    /// </summary>
    private static string ExportedMessage(TrackExport?[] exports, string directory)
    {
        var written = exports.Count(export => export?.Status == ExportStatus.Written);
        List<string> notes = [];
        notes.AddRange(CountNote("Status_NoteExportFailedFormat",
            exports.Count(export => export?.Status == ExportStatus.Failed)));
        notes.AddRange(CountNote("Status_NoteTagsNotCopiedFormat",
            exports.Count(export => export?.TagFailed == true)));
        return notes.Count == 0
            ? LocalizationService.L("Status_ExportedFormat", written, directory)
            : LocalizationService.L(
                "Status_ExportedWithNotesFormat",
                written,
                directory,
                string.Join(LocalizationService.L("Status_NoteSeparator"), notes));
    }

    private bool TryFindTools(out string ffmpeg, out string ffprobe)
    {
        // Only the UI-facing wrapper sets a status message; FindTools itself has no side effects.
        if (FindTools(out ffmpeg, out ffprobe)) return true;
        StatusMessage = LocalizationService.L("Status_FfmpegMissing");
        return false;
    }

    /// <summary>
    /// Static, so the tool check can run before any view model exists.
    /// </summary>
    public static bool AreToolsFound() => FindTools(out _, out _);

    private static bool FindTools(out string ffmpeg, out string ffprobe)
    {
        // Both tools are needed; a missing one of either is reported alike.
        var foundFfmpeg = FfmpegTools.FindFfmpeg();
        // ffprobe is looked up only once ffmpeg is found; either missing gives false with both
        // outputs empty.
        var foundFfprobe = foundFfmpeg is null ? null : FfmpegTools.FindFfprobe();
        if (foundFfprobe is not null)
        {
            ffmpeg = foundFfmpeg!;
            ffprobe = foundFfprobe;
            return true;
        }
        ffmpeg = string.Empty;
        ffprobe = string.Empty;
        return false;
    }

    [RelayCommand(CanExecute = nameof(IsWorkCancelable))]
    private void Cancel()
    {
        _work?.Cancel();
        StatusMessage = LocalizationService.L("Status_Canceling");
        CancelCommand.NotifyCanExecuteChanged();
    }

    private bool CanCalculate => IsIdle && Tracks.Count > 0;
    private bool CanExport => IsIdle && _plan is not null;
    /// <summary>
    /// False both when idle and once cancellation has been requested, so Cancel can be issued at
    /// most once per operation.
    /// </summary>
    private bool IsWorkCancelable => _work is not null && !_work.IsCancellationRequested;

    /// <summary>
    /// `_runningWork` keeps its last value after EndWork, so `_work` being non-null is what marks
    /// the operation as still running.
    /// </summary>
    private bool IsRunning(CancellableWork work) => _work is not null && _runningWork == work;

    /// <summary>
    /// Created on the UI thread, so Progress posts its callback back there and StatusMessage is set
    /// on the UI thread.
    /// </summary>
    private Progress<(int Done, int Total)> ProgressUntilCanceled(
        string formatKey, CancellationTokenSource cancellation)
    {
        // Reports arriving after cancellation must not overwrite the "canceling" message.
        return new Progress<(int Done, int Total)>(step =>
        {
            if (!cancellation.IsCancellationRequested)
                StatusMessage = LocalizationService.L(formatKey, step.Done, step.Total);
        });
    }

    private enum CancellableWork { Load, Calculate, Export }
    private CancellableWork _runningWork;

    /// <summary>
    /// Both fields are set before IsBusy changes, so the notifications raised afterwards see the
    /// new operation.
    /// </summary>
    private void StartWork(CancellableWork work, CancellationTokenSource cancellation)
    {
        _work = cancellation;
        _runningWork = work;
        IsBusy = true;
        NotifyWorkChanged();
    }

    /// <summary>
    /// `_runningWork` is left as it was; IsRunning ignores it once `_work` is null.
    /// </summary>
    private void EndWork()
    {
        _work = null;
        IsBusy = false;
        NotifyWorkChanged();
    }

    private void NotifyWorkChanged()
    {
        OnPropertyChanged(nameof(IsLoadingOrCalculating));
        OnPropertyChanged(nameof(IsNotLoadingOrCalculating));
        OnPropertyChanged(nameof(IsExporting));
        OnPropertyChanged(nameof(IsNotExporting));
        CancelCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Clears each row's export result, so a new export or plan starts with blank result columns.
    /// </summary>
    private void ClearExports()
    {
        HasResults = false;
        foreach (var track in Tracks) track.Export = null;
    }

    /// <summary>
    /// Slider values are rounded to SliderDecimals places before planning. With one decimal, a
    /// slider value of 2.96 is planned as 3.0. Release is already an exact choice from the list.
    /// </summary>
    private PlanSettings CurrentPlanSettings()
    {
        return new PlanSettings(
            Mode,
            Scope,
            Math.Round(MaxReductionDb, AppConstants.Settings.SliderDecimals),
            Math.Round(CeilingDbtp, AppConstants.Settings.SliderDecimals),
            Math.Round(LookaheadMilliseconds, AppConstants.Settings.SliderDecimals),
            ReleaseMilliseconds);
    }

    /// <summary>
    /// Parallel loops can wrap cancellation in an AggregateException, so an aggregate counts as
    /// cancellation only when every flattened inner exception is one.
    /// </summary>
    private static bool IsCancellation(Exception exception)
    {
        return exception is OperationCanceledException
            || exception is AggregateException aggregate
                && aggregate.Flatten().InnerExceptions.All(inner => inner is OperationCanceledException);
    }

    private NormalizePlan? _plan;
    /// <summary>
    /// Not cleared by ClearPlan; it is read only where `_plan` is known to be non-null.
    /// </summary>
    private PlanSettings? _planSettings;

    private void ClearPlan()
    {
        // Does nothing without a plan, so moving a slider before any calculation leaves the status
        // line alone.
        if (_plan is null) return;
        _plan = null;
        StatusMessage = string.Empty;
        ClearExports();
        foreach (var track in Tracks) track.Plan = null;
        ExportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only settings that feed PlanSettings drop the plan here; changes to output directory and
    /// thread count keep it.
    /// </summary>
    partial void OnModeChanged(NormalizeMode value) => ClearPlan();
    partial void OnScopeChanged(MatchScope value) => ClearPlan();
    partial void OnMaxReductionDbChanged(double value) => ClearPlan();
    partial void OnCeilingDbtpChanged(double value) => ClearPlan();
    partial void OnLookaheadMillisecondsChanged(double value) => ClearPlan();
    partial void OnReleaseIndexChanged(double value) => ClearPlan();

    private bool CanRemoveSelected => IsIdle && _selection.Count > 0;

    private bool CanClear => IsIdle && Tracks.Count > 0;

    /// <summary>
    /// Each removed track is disposed right after it leaves the list. Every Remove fires
    /// OnTracksChanged once.
    /// </summary>
    private void Remove(IReadOnlyList<TrackViewModel> tracks)
    {
        foreach (var track in tracks)
        {
            Tracks.Remove(track);
            track.Dispose();
        }
    }

    /// <summary>
    /// Any change to the track list invalidates the plan and the status, and recomputes the
    /// summary, IsEmpty and the Clear and Calculate command states.
    /// </summary>
    private void OnTracksChanged()
    {
        ClearPlan();
        StatusMessage = string.Empty;
        Summary = BuildSummary();
        OnPropertyChanged(nameof(IsEmpty));
        ClearCommand.NotifyCanExecuteChanged();
        CalculateCommand.NotifyCanExecuteChanged();
    }

    private string BuildSummary()
    {
        // Non-finite loudness values are skipped for the average but still counted. For example,
        // tracks at -14 and -16 LUFS plus one non-finite value give three tracks with a -15
        // average.
        var values = Tracks.Select(track => track.Track.Measured.IntegratedLufs)
            .Where(double.IsFinite)
            .ToArray();
        return values.Length == 0
            ? LocalizationService.L("Status_SummaryFormat", Tracks.Count)
            : LocalizationService.L(
                "Status_SummaryWithAverageFormat",
                Tracks.Count,
                DisplayText.Loudness(values.Average()));
    }

    private sealed record LoadResult(
        IReadOnlyList<SourceTrack> Tracks,
        int Unreadable,
        int FoldersWithoutTracks,
        int Duplicates);

    /// <summary>
    /// Dropped paths are expanded to files with input extensions, made absolute and put in natural
    /// order. Each file is added to `loaded`, which drops duplicates against existing tracks and
    /// within the drop itself. Results go into an array by index, so track order does not depend on
    /// which load finishes first. If the parallel loop throws, every track already read is disposed
    /// before rethrowing, so nothing partial reaches Tracks.
    /// </summary>
    private LoadResult ReadTracks(string[] paths, ISet<string> loaded, string ffmpeg,
        string ffprobe, int threads, IProgress<(int Done, int Total)> progress,
        CancellationToken cancellationToken)
    {
        var dropped = DroppedPaths.Expand(paths, AudioFormats.InputExtensions);
        List<string> files = [];
        var duplicates = 0;
        foreach (var file in dropped.Files.Select(Path.GetFullPath).Order(NaturalStringComparer.Instance))
        {
            if (loaded.Add(file)) files.Add(file);
            else duplicates++;
        }

        var tracks = new SourceTrack[files.Count];
        var done = 0;
        var watch = Stopwatch.StartNew();
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = ThreadCount.Clamp(threads),
            CancellationToken = cancellationToken,
        };
        // One prefetcher is shared by all parallel loads in this call.
        var prefetcher = new SourceFilePrefetcher();
        try
        {
            Parallel.For(0, files.Count, options, index =>
            {
                tracks[index] = TryLoad(files[index], ffmpeg, ffprobe, prefetcher, cancellationToken);
                progress.Report((Interlocked.Increment(ref done), files.Count));
            });
        }
        catch (Exception exception)
        {
            var loadedCount = tracks.Count(track => track is not null);
            foreach (var track in tracks) track?.Dispose();
            Trace.WriteLine($"[Load] {files.Count} files ({threads} threads) stopped after {watch.ElapsedMilliseconds} ms " +
                $"({(IsCancellation(exception) ? "canceled" : "failed")}, {loadedCount} read and discarded)");
            throw;
        }
        Trace.WriteLine($"[Load] {files.Count} files ({threads} threads) in {watch.ElapsedMilliseconds} ms");
        // Null slots are files TryLoad could not read; their count becomes the unreadable note.
        var loadedTracks = tracks.OfType<SourceTrack>().ToArray();
        var unreadable = files.Count - loadedTracks.Length;
        return new LoadResult(loadedTracks, unreadable, dropped.FoldersWithoutTracks, duplicates);
    }

    /// <summary>
    /// Returns null only for errors that TrackFailure.Is accepts, after logging them beside the
    /// source path; other exceptions, including cancellation, propagate to ReadTracks.
    /// </summary>
    private SourceTrack? TryLoad(
        string path,
        string ffmpeg,
        string ffprobe,
        SourceFilePrefetcher prefetcher,
        CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            var track = SourceTrack.Load(ffmpeg, ffprobe, path, _workspace, prefetcher, cancellationToken);
            Trace.WriteLine(
                $"[Load] {path}: {track.Audio.Source} LUFS {track.Measured.IntegratedLufs:F2} " +
                $"TP {track.Measured.TruePeakDbtp:F2} ({watch.ElapsedMilliseconds} ms)");
            return track;
        }
        catch (Exception exception) when (TrackFailure.Is(exception))
        {
            Trace.WriteLine($"[Load] {path}: failed ({exception.GetType().Name}: {exception.Message})");
            ErrorLog.Write(exception, path);
            return null;
        }
    }

    /// <summary>
    /// Notes appear only for nonzero counts; with none, the plain loaded message is used.
    /// </summary>
    private static string LoadedMessage(LoadResult result)
    {
        List<string> notes = [];
        notes.AddRange(CountNote("Status_NoteUnreadableFormat", result.Unreadable));
        notes.AddRange(CountNote("Status_NoteFoldersWithoutTracksFormat", result.FoldersWithoutTracks));
        notes.AddRange(CountNote("Status_NoteDuplicatesFormat", result.Duplicates));
        return notes.Count == 0
            ? LocalizationService.L("Status_LoadedFormat", result.Tracks.Count)
            : LocalizationService.L(
                "Status_LoadedWithNotesFormat",
                result.Tracks.Count,
                string.Join(LocalizationService.L("Status_NoteSeparator"), notes));
    }

    private static IEnumerable<string> CountNote(string key, int count)
        => count <= 0 ? [] : [LocalizationService.L(key, count)];

    /// <summary>
    /// Builds the Win32 dialog filter as name|pattern pairs joined by bars. With inputs .wav and
    /// .flac, the first entry would read "name (*.wav;*.flac)|*.wav;*.flac".
    /// </summary>
    private static string OpenFilter()
    {
        string[] filters =
        [
            FilterEntry(
                LocalizationService.L("Open_FilterTracks"),
                string.Join(";", AudioFormats.InputExtensions.Select(extension => "*" + extension))),
            FilterEntry(LocalizationService.L("Open_FilterAll"), "*.*"),
        ];
        return string.Join("|", filters);
    }

    private static string FilterEntry(string name, string patterns) =>
        $"{name} ({patterns})|{patterns}";

    /// <summary>
    /// Picks the choice nearest by ratio rather than by difference, since the log of the quotient
    /// is compared. With choices 50, 100 and 200 and a stored value of 150, |ln(100/150)| is 0.41
    /// and |ln(200/150)| is 0.29, so 200 wins. The strict less-than keeps the earlier index on a
    /// tie.
    /// </summary>
    private static double ReleaseIndexOf(double milliseconds)
    {
        var choices = AppConstants.Settings.ReleaseMillisecondsChoices;
        var best = 0;
        for (var i = 1; i < choices.Count; i++)
            if (Math.Abs(Math.Log(choices[i] / milliseconds)) < Math.Abs(Math.Log(choices[best] / milliseconds))) best = i;
        return best;
    }
}
