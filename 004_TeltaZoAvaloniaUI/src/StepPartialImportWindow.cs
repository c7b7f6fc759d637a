/*
 * Shows a dialog for choosing which solid parts of a STEP file to import, where a part can be
 * limited to a list of surface IDs. When the window opens, it parses the file on a background
 * task, unless parsed data was passed in. It then lists the parts as check boxes and restores the
 * selection saved for this file. The check boxes and the text box are kept in step: ticking a box
 * rewrites the text through RefreshFromChecks, and typing parses the text through ApplyOrdinals,
 * which re-ticks the boxes. The shared updating flag stops each path from re-triggering the other.
 * Import resolves the surface filters, builds Selection and saves it before closing with
 * DialogResult true.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.StepFileReader;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace Teltazo.AvaloniaUI;

public sealed class StepPartialImportWindow : ApplicationWindow
{
    private readonly TextBlock status = new TextBlock { Text = "Reading the part list...", TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Stays disabled until the part list has loaded with at least one part, so ApplyOrdinals never
    /// runs against an empty list.
    /// </summary>
    private readonly TextBox ordinals = new TextBox { Name = "PartOrdinals", PlaceholderText = "For example: 1,4-7,25(331+,361,591)", IsEnabled = false };
    private readonly ListBox partsList = new ListBox { Name = "PartsList" };
    /// <summary>
    /// IsDefault lets Enter trigger import. ShowSelectionCount enables it only when at least one
    /// part is ticked and the face filters validate.
    /// </summary>
    private readonly Button import = new Button { Name = "ImportSelectedParts", Content = "Import selected", IsDefault = true, IsEnabled = false };
    private readonly Button all = new Button { Name = "SelectAllParts", Content = "Select all", IsEnabled = false };
    private readonly Button none = new Button { Name = "ClearPartSelection", Content = "Clear", IsEnabled = false };
    private List<PartChoice> choices = new();
    /// <summary>
    /// Face filters keyed by part ordinal. A part with no entry is imported whole.
    /// </summary>
    private Dictionary<int, StepImportFaceSelection[]> faceSelections = new();
    /// <summary>
    /// Stays null until the Opened handler finishes, and ApplyOrdinals returns early while it is
    /// null.
    /// </summary>
    private StepFileData data;
    private string savedSelectionNotice = "";
    /// <summary>
    /// updating suppresses the check-box/text feedback loop. closed lets the background load
    /// discard its results if the window has already gone.
    /// </summary>
    private bool updating, closed;
    /// <summary>
    /// Null unless the import click both resolved the faces and saved the request.
    /// </summary>
    public StepImportSelection Selection { get; private set; }

    /// <summary>
    /// Public entry point that builds a selection store from a null argument.
    /// </summary>
    public StepPartialImportWindow(string fileName, StepFileData parsedData = null) : this(fileName, parsedData, new(null)) { }

    internal StepPartialImportWindow(string fileName, StepFileData parsedData, StepPartialImportSelectionStore selectionStore)
    {
        Title = "Partial STEP import — " + System.IO.Path.GetFileName(fileName);
        Width = 850; Height = 600; MinWidth = 560; MinHeight = 380; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Grid grid = new() { Margin = new(20), RowSpacing = 12, RowDefinitions = new("Auto,Auto,Auto,*,Auto,Auto") };
        grid.Children.Add(new TextBlock { Text = "Choose object numbers or ranges. Use 25(331,361,591) for SurfaceIDs; 331+ also includes direct edge-adjacent faces. Import an object once without a surface list to record its IDs. Selections are remembered for this file.", TextWrapping = TextWrapping.Wrap });
        Grid lookup = new() { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 12 }; lookup.Children.Add(new TextBlock { Text = "Objects / SurfaceIDs", VerticalAlignment = VerticalAlignment.Center });
        ToolTip.SetTip(ordinals, "Numbers in parentheses are IwSurface.SurfaceID values, not face UniqueIds, face ordinals or STEP entity numbers. The saved mapping resolves them to stable STEP faces. Surface selections skip the units prompt and use document units. Use + for one level of shared-edge neighbors.\nHeadless request: " + selectionStore.LastRequestPath);
        Grid.SetColumn(ordinals, 1); lookup.Children.Add(ordinals); Grid.SetRow(lookup, 1); grid.Children.Add(lookup);
        StackPanel bulk = new() { Orientation = Orientation.Horizontal, Spacing = 10 }; bulk.Children.Add(all); bulk.Children.Add(none);
        Grid.SetRow(bulk, 2); grid.Children.Add(bulk);
        partsList.ItemTemplate = new FuncDataTemplate<PartChoice>((choice, _) =>
        {
            StepImportPart part = choice?.Part;
            if (part is null) return null;
            CheckBox check = new()
            {
                Content = new TextBlock { Text = $"#{part.Ordinal}  {part.DisplayName}", TextWrapping = TextWrapping.Wrap },
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new(4)
            };
            // The two-way binding writes a tick back to PartChoice.Selected, whose setter then
            // calls RefreshFromChecks.
            check.Bind(CheckBox.IsCheckedProperty, new Avalonia.Data.Binding(nameof(PartChoice.Selected)) { Mode = Avalonia.Data.BindingMode.TwoWay });
            ToolTip.SetTip(check, $"STEP entity #{part.EntityId}; {part.FaceCount} faces");
            return check;
        });
        Grid.SetRow(partsList, 3); grid.Children.Add(partsList);
        Grid.SetRow(status, 4); grid.Children.Add(status);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 12 };
        Button cancel = new() { Name = "CancelPartialImport", Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => DialogResult = false;
        buttons.Children.Add(cancel); buttons.Children.Add(import);
        Grid.SetRow(buttons, 5); grid.Children.Add(buttons);
        Content = grid;
        ordinals.TextChanged += (_, _) => ApplyOrdinals();
        all.Click += (_, _) => SetAll(true);
        none.Click += (_, _) => SetAll(false);
        import.Click += (_, _) =>
        {
            // Returns early while import is disabled, so no Selection is built from an empty or
            // invalid state.
            if (!import.IsEnabled) return;
            // Resolves surface IDs to STEP faces again right before use. Only I/O, data, access
            // and JSON errors are caught and shown; any other exception is not handled here.
            try { faceSelections = new(data.BindSurfaceSelections(faceSelections)); }
            catch (Exception error) when (error is System.IO.InvalidDataException or System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                status.Text = error.Message; import.IsEnabled = false; return;
            }
            StepImportPart[] selectedParts = choices.Where(choice => choice.Selected).Select(choice => choice.Part).ToArray();
            // Faces gets its own dictionary copy, so later edits to faceSelections cannot change
            // the returned Selection.
            Selection = new(data, selectedParts.Select(part => part.Ordinal).ToArray()) { Faces = new Dictionary<int, StepImportFaceSelection[]>(faceSelections) };
            // Model units are null when no context is open. If saving fails, Selection is reset to
            // null and the dialog stays open with the error shown.
            if (!selectionStore.TrySave(fileName, selectedParts, out string saveError, faceSelections, ((IwCoreContext)Global.OpenContext)?.ModelUnits))
            { Trace.TraceWarning($"Unable to remember the partial STEP import selection for '{fileName}': {saveError}"); Selection = null; status.Text = "Unable to save the import selection/headless request: " + saveError; return; }
            Console.WriteLine("Partial STEP import request: " + selectionStore.LastRequestPath);
            DialogResult = true;
        };
        Closed += (_, _) => closed = true;
        Opened += async (_, _) =>
        {
            try
            {
                (StepFileData itemsData, System.Collections.Generic.IReadOnlyList<StepImportPart> parts, StepPartialImportSelectionStore.RestoredSelection restored) = await System.Threading.Tasks.Task.Run(() =>
                {
                    // Parsing and restoring run off the UI thread. A pre-parsed file skips the
                    // parser.
                    StepFileData fileData = parsedData ?? new StepFileParser().ParseStepFile(fileName);
                    System.Collections.Generic.IReadOnlyList<StepImportPart> importParts = fileData.GetImportParts();
                    return (fileData, importParts, selectionStore.Load(fileName, importParts));
                });
                // The window may have closed while parsing ran. Touching its controls then would
                // be pointless, so the results are dropped.
                if (closed) return;
                data = itemsData; faceSelections = new(restored.Faces);
                choices = parts.Select(part => new PartChoice(part, RefreshFromChecks)).ToList();
                // While updating is set, each Selected change's callback returns at once. This
                // avoids rewriting the text box once per part; a single refresh follows at the
                // end.
                updating = true;
                foreach (PartChoice choice in choices) choice.Selected = restored.Ordinals.Contains(choice.Part.Ordinal);
                updating = false;
                // Lookup and bulk buttons enable only when the file has at least one part.
                partsList.ItemsSource = choices; ordinals.IsEnabled = all.IsEnabled = none.IsEnabled = choices.Count > 0;
                if (restored.Found)
                {
                    savedSelectionNotice = " Restored the last imported selection.";
                    // For example, a MissingCount of 2 appends " 2 saved part(s) no longer match
                    // this file; review the selection."
                    if (restored.MissingCount > 0) savedSelectionNotice += $" {restored.MissingCount} saved part(s) no longer match this file; review the selection.";
                }
                else if (restored.Error is not null) savedSelectionNotice = " " + restored.Error;
                // Rebuilds the text from the restored ticks and face filters and updates the
                // status line.
                RefreshFromChecks();
            }
            catch (Exception error) { if (!closed) status.Text = "Unable to read the part list: " + error.Message; }
        };
    }

    private void SetAll(bool selected)
    {
        // Selecting all or none means whole parts, so every surface filter is dropped first.
        faceSelections.Clear();
        updating = true;
        foreach (PartChoice choice in choices) choice.Selected = selected;
        updating = false;
        RefreshFromChecks();
    }

    private void RefreshFromChecks()
    {
        // Ignores the many Selected changes made by bulk updates; the caller refreshes once
        // afterwards.
        if (updating) return;
        HashSet<int> selected = choices.Where(choice => choice.Selected).Select(choice => choice.Part.Ordinal).ToHashSet();
        // Removes face filters for parts that are no longer ticked, so unticking a part also
        // discards its surface list.
        foreach (int part in faceSelections.Keys.Where(part => !selected.Contains(part)).ToArray()) faceSelections.Remove(part);
        // Setting Text raises TextChanged. With updating set, ApplyOrdinals returns instead of
        // parsing the text it was just given.
        updating = true;
        ordinals.Text = StepImportRequest.FormatObjects(selected.Select(part => new StepImportObjectSelection(part, faceSelections.GetValueOrDefault(part))));
        updating = false;
        ShowSelectionCount();
    }

    private void ApplyOrdinals()
    {
        if (updating || data is null) return;
        // On a parse error the message is shown and import is disabled, but the ticks and the face
        // filters keep their previous state.
        if (!StepImportRequest.TryParseObjects(ordinals.Text, choices.Count, out StepImportObjectSelection[] selected, out string error)) { status.Text = error; import.IsEnabled = false; return; }
        // Only parts written with a parenthesised surface list get face filters; bare numbers
        // select the whole part.
        Dictionary<int, StepImportFaceSelection[]> candidate = selected.Where(part => part.Faces is not null).ToDictionary(part => part.Number, part => part.Faces);
        // Reuses an already resolved entry with the same SurfaceId, taking the new IncludeAdjacent
        // flag. For example, if 331 was resolved before and the text now says 331+, the old STEP
        // faces are kept and adjacency is switched on.
        foreach (int part in candidate.Keys.ToArray())
            if (faceSelections.TryGetValue(part, out StepImportFaceSelection[] previous))
                candidate[part] = candidate[part].Select(surface => previous.FirstOrDefault(old => old.SurfaceId == surface.SurfaceId && old.StepFaceIds is not null) is { } existing ? existing with { IncludeAdjacent = surface.IncludeAdjacent } : surface).ToArray();
        // Resolve now so unpersisted Face(SurfaceID) entries stay part-scoped in
        // this dialog and cannot collide between objects with equal surface IDs.
        try { candidate = new(data.BindSurfaceSelections(candidate)); }
        catch (Exception boundError) when (boundError is System.IO.InvalidDataException or System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            status.Text = boundError.Message; import.IsEnabled = false; return;
        }
        // faceSelections is replaced only after binding succeeds, so a failed bind leaves the
        // previous filters in place.
        faceSelections = candidate;
        HashSet<int> set = selected.Select(part => part.Number).ToHashSet();
        updating = true;
        // Ticks follow the parsed numbers. With updating set, the callbacks do not rewrite the
        // text the user is typing.
        foreach (PartChoice choice in choices) choice.Selected = set.Contains(choice.Part.Ordinal);
        updating = false;
        ShowSelectionCount();
    }

    /// <summary>
    /// Parses the same syntax as the text box but returns only the part numbers, with surface lists
    /// discarded.
    /// </summary>
    public static bool TryParseOrdinals(string text, int partCount, out HashSet<int> selected, out string error)
    {
        bool parsed = StepImportRequest.TryParseObjects(text, partCount, out StepImportObjectSelection[] objects, out error);
        selected = objects.Select(part => part.Number).ToHashSet();
        return parsed;
    }

    private void ShowSelectionCount()
    {
        // A face-filter error takes over the status line and blocks import, whatever parts are
        // ticked.
        if (!data.ValidateFaceSelections(faceSelections, out string faceError))
        {
            status.Text = faceError;
            import.IsEnabled = false;
            return;
        }
        int count = choices.Count(choice => choice.Selected);
        // For example, with 3 of 10 parts ticked and one filtered part, the status line reads "3
        // of 10 parts selected. Face filters on 1 part(s); using document units without
        // prompting." plus any restore notice.
        status.Text = choices.Count == 0 ? "No supported solid parts were found in this STEP file." : $"{count} of {choices.Count} parts selected.{(faceSelections.Count > 0 ? $" Face filters on {faceSelections.Count} part(s); using document units without prompting." : "")}" + savedSelectionNotice;
        import.IsEnabled = count > 0;
    }

    /// <summary>
    /// Row model for one part. Setting Selected to its current value does nothing. A real change
    /// raises PropertyChanged for the check-box binding, then calls the callback given by the
    /// window.
    /// </summary>
    private sealed class PartChoice : INotifyPropertyChanged
    {
        private readonly Action changed; private bool selected;
        public PartChoice(StepImportPart part, Action changed) { this.changed = changed; Part = part; }
        public StepImportPart Part { get; }
        public bool Selected { get => selected; set { if (selected == value) return; selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); changed(); } }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
