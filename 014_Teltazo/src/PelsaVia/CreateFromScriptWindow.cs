/*
 * Dialog that picks a script source and an optional comparison, then starts the script run in a
 * new instance. The Start handler passes either null (internal script) or the typed path to
 * CreateFromScriptJob.Prepare, launches the result, and closes only on success. On failure it
 * shows the exception message and lets the user retry. The radio buttons control whether the path
 * box and both browse buttons are enabled.
 */
using Teltazo.AvaloniaUI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Teltazo.VPGATopLevelObjects;
using Teltazo.Cyborg3D;

namespace Teltazo.PelsaVia;

internal sealed class CreateFromScriptWindow : ApplicationWindow
{
    /// <summary>
    /// The shared GroupName makes the two radio buttons mutually exclusive.
    /// </summary>
    private readonly RadioButton embedded = new() { Name = "UseInternalScript", Content = "Use this model's internal script", GroupName = "ScriptSource" };
    private readonly RadioButton external = new() { Name = "UseExternalScript", Content = "Choose a script file or folder", GroupName = "ScriptSource" };

    private readonly TextBox path = new() { Name = "ExternalScriptPath", PlaceholderText = "events.jsonl or a .PwrSrfScript folder" };
    private readonly CheckBox compare = new() { Name = "CompareCreatedModel", Content = "Compare the completed model with this model", IsChecked = false };
    private readonly TextBlock status = new() { Name = "CreateFromScriptStatus", TextWrapping = TextWrapping.Wrap };
    private readonly Button start = new() { Name = "StartCreateFromScript", Content = "Create in New Instance" };
    internal CreateFromScriptWindow()
    {
        Title = "Create From Script";
        Width = 650;
        SizeToContent = SizeToContent.Height;
        MinWidth = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // When the model has no internal script, that option is disabled and the external option
        // is preselected, so one of them is always checked.
        embedded.IsEnabled = CreateFromScriptJob.HasInternalScript; embedded.IsChecked = embedded.IsEnabled; external.IsChecked = !embedded.IsEnabled;
        // Compare needs an open model because Prepare saves it as the reference snapshot.
        compare.IsEnabled = Global.OpenContext is not null;
        var file = new Button { Content = "Browse file..." };
        // Uses only the first picked file, and only if it has a local path. Every returned item is
        // disposed in the finally block, and picker errors appear in the status text.
        file.Click += async (_, _) => { try { var selected = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Choose a Power Surfacing script", AllowMultiple = false, FileTypeFilter = [new FilePickerFileType("Power Surfacing script") { Patterns = ["*.jsonl"] }] }); try { if (selected.FirstOrDefault()?.TryGetLocalPath() is { } filePath) path.Text = filePath; } finally { foreach (var item in selected) item.Dispose(); } } catch (Exception ex) { status.Text = ex.Message; } };
        var folder = new Button { Content = "Browse folder..." };
        // A null result from the folder chooser leaves the current path unchanged.
        folder.Click += async (_, _) => { try { if (await SessionDiagnosticsWindow.ChooseScriptFolderAsync(StorageProvider) is { } folderPath) path.Text = folderPath; } catch (Exception ex) { status.Text = ex.Message; } };
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Close();
        start.Click += (_, _) =>
        {
            // Disabled while Prepare runs, so a second click cannot start a second job; every
            // failure re-enables it.
            start.IsEnabled = false;
            try
            {
                // An empty external path is rejected here; otherwise Prepare would receive an
                // empty string instead of null.
                if (external.IsChecked == true && string.IsNullOrWhiteSpace(path.Text)) throw new ArgumentException("Choose a script file or folder.");
                CreateFromScriptJob.Prepare(embedded.IsChecked == true ? null : path.Text, compare.IsChecked == true).Launch();
                // Reached only if Prepare and Launch both succeed; otherwise the dialog stays open
                // with the error shown.
                Close();
            }
            catch (Exception ex) { status.Text = ex.Message; start.IsEnabled = true; }
        };
        Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 12,
            Children =
            {
                embedded, external, path,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { file, folder } },
                compare,
                new TextBlock
                {
                    Text = "Optional comparison checks corresponding vertices, topology, curves, surfaces, materials, sketches and animations against a snapshot of this model, including unsaved changes. The original window is unchanged.",
                    TextWrapping = TextWrapping.Wrap
                },
                status,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { start, cancel }
                }
            }
        };
        embedded.IsCheckedChanged += (_, _) => UpdateScriptSelection();
        external.IsCheckedChanged += (_, _) => UpdateScriptSelection();
        // Runs once now to apply the initial radio selection, since the change handlers fire only
        // on later changes.
        UpdateScriptSelection();
        void UpdateScriptSelection() { path.IsEnabled = file.IsEnabled = folder.IsEnabled = external.IsChecked == true; }
    }
}
