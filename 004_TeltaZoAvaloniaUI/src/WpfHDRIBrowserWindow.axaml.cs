/*
 * Lets the user browse a folder of HDR and EXR environments, view the list produced by a
 * background scan, and apply one to the open scene. The starting folder comes from the constructor
 * argument, the scene's current HDRI file, or an HDRI folder beside the assembly. The list is
 * rescanned on load, on Refresh, after choosing a folder, and when a folder or supported file is
 * dropped on the window. A shared version counter lets only the newest scan write its results.
 */
using System.Collections;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

public partial class WpfHDRIBrowserWindow : ApplicationWindow
{
    /// <summary>
    /// Guards AttachAvaloniaEvents so the handlers are registered only once.
    /// </summary>
    bool avaloniaEventsAttached;
    /// <summary>
    /// Incremented by every RefreshAsync call; a scan's results are shown only while its captured
    /// value still matches.
    /// </summary>
    int _refreshVersion;
    bool _closed;
    /// <summary>
    /// Kept from the last press because DoDragDropAsync needs the triggering pointer event to start
    /// a drag.
    /// </summary>
    PointerPressedEventArgs? _dragPress;
    Point? _dragStartPoint;

    private void AttachAvaloniaEvents()
    {
        if (avaloniaEventsAttached)
        {
            return;
        }

        avaloniaEventsAttached = true;
        // Tunnel routing lets the window see drag events before child controls do; DragOver reuses
        // the enter handler so the effect is recomputed as the pointer moves.
        AddHandler(DragDrop.DragEnterEvent, Window_PreviewDragEnter, RoutingStrategies.Tunnel, false);
        AddHandler(DragDrop.DragOverEvent, Window_PreviewDragEnter, RoutingStrategies.Tunnel, false);
        AddHandler(DragDrop.DropEvent, Window_PreviewDrop, RoutingStrategies.Tunnel, false);
        environmentsList.AddHandler(InputElement.PointerPressedEvent, EnvironmentsList_PreviewMouseLeftButtonDown, RoutingStrategies.Tunnel, false);
    }

    public WpfHDRIBrowserWindow( string? initialDirectory = null )
    {
        InitializeComponent();
        AttachAvaloniaEvents();
        folderTextBox.Text = ResolveInitialDirectory( initialDirectory );
        Loaded += async ( _, _ ) => await RefreshAsync();
        Closed += ( _, _ ) => _closed = true;
    }

    /// <summary>
    /// Tries the explicit folder, then the scene HDRI's folder, then the bundled HDRI folder. It
    /// returns an empty string when none exist, which makes RefreshAsync show its prompt.
    /// </summary>
    static string ResolveInitialDirectory( string? initialDirectory )
    {
        if ( Directory.Exists( initialDirectory ) )
        {
            return Path.GetFullPath( initialDirectory! );
        }

        var sceneFile = Global.OpenContext?.HDRIImage?.HDRIFIleName;
        // A blank file name becomes null, which Directory.Exists rejects.
        var sceneDirectory = string.IsNullOrWhiteSpace( sceneFile ) ? null : Path.GetDirectoryName( sceneFile );
        if ( Directory.Exists( sceneDirectory ) )
        {
            return sceneDirectory!;
        }

        var defaultDirectory = Path.Combine(
            Path.GetDirectoryName( typeof( WpfHDRIBrowserWindow ).Assembly.Location ) ?? string.Empty,
            "PowerSurfaceExtraFiles",
            "HDRI" );


        if ( !Directory.Exists( defaultDirectory ) )
        {
            return string.Empty;
        }

        return defaultDirectory;
    }

    async Task RefreshAsync()
    {
        // Example: refresh A takes version 1 and refresh B takes 2. When A's scan ends, the
        // counter is 2, so A discards its items.
        var refreshVersion = ++_refreshVersion;
        var folder = folderTextBox.Text?.Trim();
        // Clearing the list and disabling Use first means stale entries can't be applied while the
        // new scan runs.
        environmentsList.ItemsSource = null;
        useButton.IsEnabled = false;

        if ( !Directory.Exists( folder ) )
        {
            statusText.Text = "Choose an existing HDRI library folder.";
            return;
        }

        folder = Path.GetFullPath( folder! );
        folderTextBox.Text = folder;
        statusText.Text = "Scanning HDR and EXR files; missing PNG icons are being created…";

        try
        {
            // The scan runs off the UI thread; the code after the await touches controls again.
            var items = await Task.Run( () => HdriThumbnailService.Scan( folder ) );
            if ( _closed || refreshVersion != _refreshVersion )
            {
                return;
            }

            environmentsList.ItemsSource = items;
            var errorCount = items.Count( item => !string.IsNullOrWhiteSpace( item.Error ) );
            // Example: 3 items with 1 error gives "3 environments; 1 icon could not be created."
            statusText.Text = items.Count == 0
                ? "No HDR or EXR files were found."
                : errorCount == 0
                ? $"{items.Count:N0} environment{( items.Count == 1 ? string.Empty : "s" )}."
                : $"{items.Count:N0} environments; {errorCount:N0} icon{( errorCount == 1 ? string.Empty : "s" )} could not be created.";
        }
        catch ( Exception ex )
        {
            // Failures from superseded scans or scans that finish after close are dropped
            // silently.
            if ( !_closed && refreshVersion == _refreshVersion )
            {
                statusText.Text = $"The HDRI library could not be scanned: {ex.Message}";
            }
        }
    }

    async void Refresh_Click( object? sender, RoutedEventArgs e )
    {
        await RefreshAsync();
    }

    async void BrowseFolder_Click( object? sender, RoutedEventArgs e )
    {
        var dialog = new CommonOpenFileDialog( null )
        {
            IsFolderPicker = true,
            Title = "Choose HDRI Library Folder",
            InitialDirectory = Directory.Exists( folderTextBox.Text ) ? folderTextBox.Text : null,
        };
        if ( dialog.ShowDialog( null ) != CommonFileDialogResult.Ok )
        {
            return;
        }

        folderTextBox.Text = dialog.FileName;
        await RefreshAsync();
    }

    void EnvironmentsList_SelectionChanged( object? sender, SelectionChangedEventArgs e )
    {
        useButton.IsEnabled = environmentsList.SelectedItem is HdriBrowserItem;
    }

    void EnvironmentsList_MouseDoubleClick( object? sender, TappedEventArgs e )
    {
        ApplySelection();
    }

    void EnvironmentsList_PreviewMouseLeftButtonDown( object? sender, PointerEventArgs e )
    {
        // Null when the routed args aren't a press; the move handler then won't start a drag.
        _dragPress = e as PointerPressedEventArgs;
        _dragStartPoint = e.GetPosition( environmentsList );
    }

    async void EnvironmentsList_PreviewMouseMove( object? sender, PointerEventArgs e )
    {
        var point = e.GetCurrentPoint( null );
        // A drag needs the left button held, a recorded press position and a selected environment.
        if ( !point.Properties.IsLeftButtonPressed || !_dragStartPoint.HasValue
            || environmentsList.SelectedItem is not HdriBrowserItem item )
        {
            return;
        }

        var movement = e.GetPosition( environmentsList ) - _dragStartPoint.Value;
        // Example: with a minimum of 4 on both axes, a move of (2, 3) stays below both and is
        // ignored.
        if ( Math.Abs( movement.X ) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs( movement.Y ) < SystemParameters.MinimumVerticalDragDistance )
        {
            return;
        }

        // Clearing the start point lets one gesture start at most one drag.
        _dragStartPoint = null;
        if ( _dragPress is null )
        {
            return;
        }

        // If the path can't be resolved to a storage file, no drag begins.
        var file = await StorageProvider.TryGetFileFromPathAsync( item.EnvironmentPath );
        if ( file is null )
        {
            return;
        }

        var transfer = new DataTransfer();
        transfer.Add( DataTransferItem.CreateFile( file ) );
        await DragDrop.DoDragDropAsync( _dragPress, transfer, DragDropEffects.Copy );
    }

    void UseButton_Click( object? sender, RoutedEventArgs e )
    {
        ApplySelection();
    }

    void Window_PreviewDragEnter( object? sender, DragEventArgs e )
    {
        // Copy is offered only when the payload holds a usable folder or environment file. Marking
        // the event handled stops later handlers.
        e.DragEffects = GetDroppedLibraryPath( e ) is null
            ? DragDropEffects.None
            : DragDropEffects.Copy;
        e.Handled = true;
    }

    async void Window_PreviewDrop( object? sender, DragEventArgs e )
    {
        var droppedPath = GetDroppedLibraryPath( e );
        if ( droppedPath is null )
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // A dropped file lists its containing folder and is selected after the rescan; a dropped
        // folder is listed directly.
        var environmentFile = WpfHDRISettingsWindow.IsSupportedEnvironmentFile( droppedPath )
            ? Path.GetFullPath( droppedPath )
            : null;
        folderTextBox.Text = environmentFile is null
            ? Path.GetFullPath( droppedPath )
            : Path.GetDirectoryName( environmentFile );
        await RefreshAsync();

        // ItemsSource stays null when the folder is missing or the scan failed, so nothing is
        // selected then. Paths are matched as full paths, ignoring case.
        if ( environmentFile is not null && environmentsList.ItemsSource is IEnumerable<HdriBrowserItem> items )
        {
            var selected = items.FirstOrDefault( item =>
                string.Equals( item.EnvironmentPath, environmentFile, StringComparison.OrdinalIgnoreCase ) );
            if ( selected is not null )
            {
                environmentsList.SelectedItem = selected;
                environmentsList.ScrollIntoView( selected );
            }
        }

        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    static string? GetDroppedLibraryPath( DragEventArgs e )
    {
        // Takes the first local path that is a directory or a supported environment file. Items
        // without a local path are skipped, and the result is null when nothing qualifies.
        return e?.DataTransfer.TryGetFiles()?
            .Select( file => file.TryGetLocalPath() )
            .Where( path => path is not null )
            .FirstOrDefault( path => Directory.Exists( path ) || WpfHDRISettingsWindow.IsSupportedEnvironmentFile( path ) );
    }

    void ApplySelection()
    {
        if ( environmentsList.SelectedItem is not HdriBrowserItem item )
        {
            return;
        }

        // DialogResult is set only on success; with reportErrors true, failures are reported by
        // TryApplyEnvironmentFile and the window stays open.
        if ( WpfHDRISettingsWindow.TryApplyEnvironmentFile( item.EnvironmentPath, reportErrors: true ) )
        {
            DialogResult = true;
        }
    }
}
