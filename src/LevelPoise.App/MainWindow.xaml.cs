/*
 * Hosts the main window. It takes a MainViewModel as its data context and restores the last saved
 * size and position before the window is shown. After the first render it warns once if the tools
 * are missing. Columns marked size-to-header are measured and refitted both at render and on every
 * culture change, so translated headers fit. All closing goes through OnClosing, which refuses
 * while the view model is busy and otherwise saves settings with the current placement. The
 * exception is after Prepare-to-uninstall, which sets a flag before calling Close.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LevelPoise.App.Localization;
using LevelPoise.App.Services;
using LevelPoise.App.ViewModels;
using LevelPoise.Core;

namespace LevelPoise.App;

/// <summary>
/// The application window code-behind. It binds to a <see cref="MainViewModel"/>; it carries no
/// loudness logic. What it does carry is the orderly-quit handling — refuse to close on a running
/// job, and skip saving settings after a Prepare-to-uninstall request.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set only after DataFolder.Delete succeeds, and read by OnClosing to skip SaveSettings on
    /// that one way out.
    /// </summary>
    private bool _dataFolderDeleted;

    // The columns sized to their header, captured from the markup so their widths can be refitted
    // whenever the header text changes.
    private readonly HashSet<DataGridColumn> _headerSizedColumns;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // Captured once from the markup, because FitHeaderSizedColumns replaces each width with a
        // fixed pixel value. After that IsSizeToHeader is false, so this set is the only record of
        // which columns to refit.
        _headerSizedColumns = TrackList.Columns.Where(column => column.Width.IsSizeToHeader).ToHashSet();

        // Restore the size the user last left the window, before anything is shown.
        var placement = viewModel.WindowPlacement;
        if (placement is not null)
        {
            // Applied before Maximized is set, so the saved normal bounds become the ones the
            // window returns to when un-maximized.
            RestoreWindowBounds(placement);
            if (placement.Maximized)
            {
                WindowState = WindowState.Maximized;
            }
        }

        Closing += OnClosing;

        // Measured only after the window's own layout, when the grid reports the width its columns will render at.
        ContentRendered += (_, _) => FitHeaderSizedColumns();

        // A second ContentRendered handler; unlike the column fit, it detaches itself after its
        // first run.
        ContentRendered += OnFirstRendered;
        LocalizationService.CultureChanged += OnCultureChanged;
        // CultureChanged is a static event and holds a reference to this window until the handler
        // is removed.
        Closed += (_, _) => LocalizationService.CultureChanged -= OnCultureChanged;
    }

    // Runs once, when the window is first shown. It waits that long because a MessageBox needs a finished window to draw over.
    void OnFirstRendered(object? sender, EventArgs e)
    {
        // Detached first so the tool check and its message run only this once.
        ContentRendered -= OnFirstRendered;

        // Checked here rather than at once: the window is not yet drawn.
        if (!MainViewModel.AreToolsFound())
        {
            MessageBox.Show(this, LocalizationService.L("Status_FfmpegMissing"), AppInfo.ProductName,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void OnCultureChanged(object? sender, EventArgs e) => FitHeaderSizedColumns();

    /// <summary>
    /// Gives each header-sized column the width its header needs for its own text, measured
    /// without limits, so a translated header is neither cut off nor padded out.
    /// </summary>
    void FitHeaderSizedColumns()
    {
        // Forces layout so the header elements exist and are arranged before the tree is searched;
        // otherwise the search can find no headers.
        TrackList.UpdateLayout();
        foreach (var header in FindHeaders(TrackList))
        {
            var column = header.Column;
            if (column is null || !_headerSizedColumns.Contains(column))
            {
                continue;
            }
            // Measuring against infinite space yields the header's unconstrained width. For
            // example, a header whose translated text needs 92 pixels gets 92, even if the column
            // was narrower or wider.
            header.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            column.Width = new DataGridLength(header.DesiredSize.Width);
        }
    }

    // The column headers anywhere in the visual tree below an element.
    static IEnumerable<DataGridColumnHeader> FindHeaders(DependencyObject parent)
    {
        // Walks the visual tree depth first and keeps descending below a header too, yielding
        // every header at any depth.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is DataGridColumnHeader header)
            {
                yield return header;
            }
            foreach (var nestedHeader in FindHeaders(child))
            {
                yield return nestedHeader;
            }
        }
    }

    /// <summary>
    /// Null when the data context is anything other than a MainViewModel; the handlers below then
    /// do nothing.
    /// </summary>
    MainViewModel? ViewModel => DataContext as MainViewModel;

    /// <summary>
    /// Files and folders dropped anywhere on the window are loaded, unless a job is running.
    /// </summary>
    void OnDrop(object sender, DragEventArgs e)
    {
        // Drops that are not file lists fail the type test and are ignored; CanExecute decides
        // whether a running job blocks the load.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths
            && ViewModel?.LoadDroppedPathsCommand is { } load && load.CanExecute(paths))
        {
            load.Execute(paths);
        }
    }

    /// <summary>
    /// Closes the window through the ordinary close request, so the running-job refusal applies
    /// to it as well.
    /// </summary>
    void OnExitClicked(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Removes the data folder — tools included — then ends the program without writing settings.
    /// </summary>
    void OnPrepareUninstallClicked(object sender, RoutedEventArgs e)
    {
        var choice = MessageBox.Show(this,
            LocalizationService.L("Uninstall_ConfirmFormat", AppInfo.ProductName, LevelPoisePaths.DataDirectory),
            AppInfo.ProductName, MessageBoxButton.OKCancel, MessageBoxImage.Warning,
            MessageBoxResult.Cancel);
        if (choice != MessageBoxResult.OK)
        {
            return;
        }

        try
        {
            // Only failures that FileSystemFailure.Is accepts are reported and end here; any other
            // exception propagates.
            DataFolder.Delete();
        }
        catch (Exception ex) when (FileSystemFailure.Is(ex))
        {
            MessageBox.Show(this, LocalizationService.L("Uninstall_FailedFormat", ex.Message), AppInfo.ProductName,
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Set before Close so OnClosing sees it. A busy view model can still cancel this close.
        _dataFolderDeleted = true;
        Close();
    }

    /// <summary>
    /// Tells the view model which tracks are selected. The grid owns the selection, so this is
    /// how the view model learns about it.
    /// </summary>
    void OnTrackSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        // Hands over a snapshot of the selected rows, skipping any item that is not a
        // TrackViewModel.
        viewModel.SetSelection([.. TrackList.SelectedItems.OfType<TrackViewModel>()]);
    }

    // While a job runs, closing would orphan the worker. Refuse and say why. Otherwise save the
    // settings on the way out — unless uninstalling, which must leave nothing behind.
    void OnClosing(object? sender, CancelEventArgs e)
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        if (viewModel.IsBusy)
        {
            // Cancelling keeps the window open. Both the Exit item and the uninstall path reach
            // this same refusal, because they close through Close.
            e.Cancel = true;
            MessageBox.Show(this, LocalizationService.L("Status_BusyRefusal"), AppInfo.ProductName,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!_dataFolderDeleted)
        {
            viewModel.SaveSettings(CurrentPlacement());
        }
    }

    /// <summary>
    /// Applies a saved size and position, never smaller than the window's minimum size.
    /// A position that no longer lands on a screen is dropped.
    /// </summary>
    void RestoreWindowBounds(WindowPlacement placement)
    {
        var bounds = new Rect(placement.Left, placement.Top, placement.Width, placement.Height);
        // Only the position is dropped when off-screen. The size below is still applied, and the
        // startup location stays as the markup sets it.
        if (IsOnScreen(bounds))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = bounds.Left;
            Top = bounds.Top;
        }

        // For example, a saved width of 300 with a MinWidth of 640 gives 640.
        Width = Math.Max(MinWidth, bounds.Width);
        Height = Math.Max(MinHeight, bounds.Height);
    }

    /// <summary>
    /// The size and position in restore terms: the window's own bounds when it is in its normal
    /// state, otherwise <see cref="Window.RestoreBounds"/>.
    /// </summary>
    WindowPlacement CurrentPlacement()
    {
        // When maximized or minimized, Left, Top, Width and Height do not describe the normal
        // window, so RestoreBounds supplies the normal-state rectangle instead.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        // A minimized window is saved with Maximized false, so it comes back in its normal state.
        return new WindowPlacement(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            Maximized: WindowState == WindowState.Maximized);
    }

    /// <summary>Whether the bounds overlap the virtual screen that all monitors span.</summary>
    static bool IsOnScreen(Rect bounds)
    {
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // Any overlap counts, so a window only partly on a monitor keeps its saved position.
        return screen.IntersectsWith(bounds);
    }
}
