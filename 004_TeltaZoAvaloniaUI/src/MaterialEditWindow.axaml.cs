/*
 * Provides a window for editing one or more material definitions at once, with a shared undo/redo
 * history. The constructor filters the incoming materials, collects their distinct definitions and
 * subscribes to each definition's Changed event, which keeps the finish combo box and the
 * color/reflectivity editor in step. Every edit applies its change first, wraps it in a diagnostic
 * journal mutation, and then pushes a MaterialEditAction whose undo and redo closures replay
 * captured snapshots rather than recomputing the edit. Renaming, saving and loading a PBR texture
 * folder work only on a single material, while preset changes apply to every definition. Handlers
 * on definitions are removed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.Global;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using System.IO;

namespace Teltazo.AvaloniaUI
{
public partial class MaterialEditWindow : ApplicationWindow
{
    /// <summary>
    /// Holds applied edits, newest on top. Undo moves an action to _redoStack, and any new edit
    /// clears _redoStack, so redo only follows an unbroken chain of undos.
    /// </summary>
    private readonly Stack<MaterialEditAction> _undoStack;
    private readonly Stack<MaterialEditAction> _redoStack;
    /// <summary>
    /// Materials in this list are non-null, not disposed, have a definition, and appear once each.
    /// Several materials may share one definition, so this can be longer than _definitions.
    /// </summary>
    private readonly List<IwMaterial> _materials;
    /// <summary>
    /// Distinct definitions of _materials, in first-seen order. Preset snapshots are stored by
    /// index into this list, so the order must stay as captured.
    /// </summary>
    private readonly List<IwMaterialDefinition> _definitions;
    /// <summary>
    /// Set while code fills or reselects the finish combo box, so the resulting SelectionChanged
    /// events are not treated as user edits.
    /// </summary>
    private bool _refreshingMaterialPresetControls;

    /// <summary>
    /// A null material yields an empty list, so the window opens with no definitions and every edit
    /// handler returns early.
    /// </summary>
    public MaterialEditWindow(IwMaterial material)
        : this(material == null ? Array.Empty<IwMaterial>() : new[] { material })
    {
    }

    public MaterialEditWindow(IEnumerable<IwMaterial> materials)
    {
        _undoStack = new Stack<MaterialEditAction>();
        _redoStack = new Stack<MaterialEditAction>();

        InitializeComponent();
        // Help is attached before the window is positioned and before any data is loaded.
        MaterialSettingHelp.Attach(materialFinishLabel, nameof(IwMaterialDefinition.MaterialFinish));

        Left = GlobalCore.UICallback.NewWindowLeft();
        Top = GlobalCore.UICallback.NewWindowTop();

        // Filtering happens before Distinct, so a null entry or a disposed material never reaches
        // the title count. For example, passing [m1, m1, null] gives one material and a
        // single-material title.
        _materials = materials?
            .Where(material => material?.MaterialDef != null && !material.IsDisposed)
            .Distinct()
            .ToList()
            ?? new List<IwMaterial>();
        // Two materials that share one definition give _materials.Count 2 but _definitions.Count
        // 1. The title then reads "Edit Materials (2)" while the definition-based controls below
        // treat it as a single definition.
        _definitions = _materials
            .Select(material => material.MaterialDef)
            .Distinct()
            .ToList();

        var materialName = GetCurrentMaterialName();
        var editingMultiple = _materials.Count > 1;
        Title = editingMultiple ? $"Edit Materials ({_materials.Count})" : $"Edit Material - {materialName}";
        materialNameTextBox.Text = editingMultiple ? "Multiple materials" : materialName;

        colorReflectivityEditor.PushAction = PushAction;
        // A type change from the embedded editor runs through the same preset path as a finish
        // change, using that type's default finish, so it is captured and undone the same way.
        colorReflectivityEditor.ApplyMaterialTypePreset = materialType =>
            ApplyMaterialPresetEdit(
                materialType,
                IwMaterialPresets.GetDefaultFinish(materialType),
                "material type");
        // The combo box must be filled before SetMaterials and before handlers are hooked up. The
        // refresh flag stops this step from applying an edit.
        InitializeMaterialPresetControls();
        colorReflectivityEditor.SetMaterials(_definitions);

        loadPbrTextureFolderButton.IsEnabled = _definitions.Count == 1;
        materialNameTextBox.IsEnabled = _definitions.Count == 1 && _material != null;
        saveMaterialButton.IsEnabled = _definitions.Count == 1 && _material != null;

        // Subscribing after setup means the initial fill does not trigger Refresh. The matching
        // unsubscribe is in MaterialEditWindow_Closed.
        foreach (var definition in _definitions)
            definition.Changed += MaterialDefinition_Changed;
        Closed += MaterialEditWindow_Closed;
    }

    /// <summary>
    /// Returns the first material or definition, or null when the list is empty. The single-item
    /// operations rely on these after checking IsEditingMultipleMaterials.
    /// </summary>
    private IwMaterial _material => _materials.FirstOrDefault();
    private IwMaterialDefinition _definition => _definitions.FirstOrDefault();
    private bool IsEditingMultipleMaterials => _materials.Count > 1;

    /// <summary>
    /// Returns true and the shared value only when every definition gives an equal value under the
    /// default comparer. For example, types [A, A, B] fail at index 2 and yield default/false. An
    /// empty list also returns false, so callers treat "no definitions" like "mixed values".
    /// </summary>
    private bool TryGetCommonValue<T>(Func<IwMaterialDefinition, T> getter, out T value)
    {
        if (_definitions.Count == 0)
        {
            value = default;
            return false;
        }

        value = getter(_definitions[0]);
        for (int i = 1; i < _definitions.Count; i++)
        {
            if (!EqualityComparer<T>.Default.Equals(value, getter(_definitions[i])))
            {
                value = default;
                return false;
            }
        }
        return true;
    }

    private void MaterialNameTextBox_LostKeyboardFocus(object? sender, RoutedEventArgs e)
    {
        CommitMaterialName();
    }

    /// <summary>
    /// Only Enter is handled. Clearing focus may also fire LostKeyboardFocus and commit a second
    /// time, but by then the names already match and the second call returns at the no-change
    /// check.
    /// </summary>
    private void MaterialNameTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        CommitMaterialName();
        AvaloniaDialogs.Owner.FocusManager?.Focus(null);
        e.Handled = true;
    }

    /// <summary>
    /// Commits the trimmed text to both the material name and the definition name. Blank input
    /// restores the current name in the box instead of clearing it.
    /// </summary>
    private void CommitMaterialName()
    {
        if (IsEditingMultipleMaterials || _material == null || _definition == null)
            return;

        var newName = materialNameTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(newName))
        {
            materialNameTextBox.Text = GetCurrentMaterialName();
            return;
        }

        var oldMaterialName = _material.Name;
        var oldDefinitionName = _definition.MaterialName;
        // Nothing is pushed when both names already equal the new text. The box is still
        // rewritten, so any trimmed spaces disappear.
        if (string.Equals(oldMaterialName, newName, StringComparison.Ordinal) &&
            string.Equals(oldDefinitionName, newName, StringComparison.Ordinal))
        {
            materialNameTextBox.Text = newName;
            return;
        }

        // The name is applied before the action is pushed. Undo restores the two old names
        // separately because they may have differed, for example an empty definition name shown
        // through the material name.
        ApplyMaterialName(newName, newName);
        PushAction(new MaterialEditAction(
            "material name",
            () => ApplyMaterialName(oldMaterialName, oldDefinitionName),
            () => ApplyMaterialName(newName, newName)));
    }

    /// <summary>
    /// Always updates the title in its single-material form. That is correct here because renaming
    /// is refused whenever several materials are being edited.
    /// </summary>
    private void ApplyMaterialName(string materialName, string definitionName)
    {
        // Begin may return null, which is why Complete is called through ?. An exception thrown
        // before Complete leaves the mutation only disposed by the using.
        using var mutation = DiagnosticMaterialJournal.Begin(_definitions, "Rename material");
        _material.Name = materialName;
        _definition.MaterialName = definitionName;
        _definition.NotifyChanged();
        materialNameTextBox.Text = GetCurrentMaterialName();
        Title = $"Edit Material - {GetCurrentMaterialName()}";
        mutation?.Complete();
    }

    /// <summary>
    /// Prefers the definition's name and falls back to the material's name, then to the literal
    /// "Material". For example, definition name "  " and material name "Steel" gives "Steel".
    /// </summary>
    private string GetCurrentMaterialName() =>
        string.IsNullOrWhiteSpace(_definition?.MaterialName)
        ? _material?.Name ?? "Material"
        : _definition.MaterialName!;

    private void SaveMaterialButton_Click(object? sender, RoutedEventArgs e)
    {
        if (IsEditingMultipleMaterials || _material == null || _definition == null)
            return;

        // Pending text in the name box is committed first, so both the suggested file name and the
        // saved material use it.
        CommitMaterialName();

        var materialDirectory = MaterialDirectoryStore.EnsureDirectoryExists();

        var dialog = new SaveFileDialog
        {
            Title = "Save Material",
            Filter = "Power Surfacing Material (*.psmat)|*.psmat",
            DefaultExt = ".psmat",
            AddExtension = true,
            OverwritePrompt = true,
            RestoreDirectory = true,
            FileName = GetSafeMaterialFileName(GetCurrentMaterialName()) + ".psmat"
        };
        // The initial directory is set only when the store's path exists. Otherwise the dialog
        // chooses its own starting folder.
        if (!string.IsNullOrWhiteSpace(materialDirectory) && Directory.Exists(materialDirectory))
            dialog.InitialDirectory = materialDirectory;

        if (dialog.ShowDialog(this) != true)
            return;

        // A failed save is reported to the user and swallowed, so the window stays open and no
        // edit state changes.
        try
        {
            MaterialFileSerializer.Save(dialog.FileName, _material);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "The material could not be saved." + Environment.NewLine +
                    Environment.NewLine + exception.Message,
                caption: "Save Material",
                buttons: MessageBoxButton.OK,
                image: MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Every character that Path.GetInvalidFileNameChars lists becomes an underscore, for example
    /// "Red/Blue" becomes "Red_Blue". A result that is empty or only whitespace falls back to
    /// "Material".
    /// </summary>
    private static string GetSafeMaterialFileName(string materialName)
    {
        var safeName = materialName;
        foreach (var character in Path.GetInvalidFileNameChars())
            safeName = safeName.Replace(character, '_');

        return string.IsNullOrWhiteSpace(safeName) ? "Material" : safeName;
    }

    /// <summary>
    /// Adds one item per finish except Default, tagging each item with the enum value that
    /// SelectTaggedItem and the selection handler match on. The finally block clears the flag even
    /// if adding an item throws.
    /// </summary>
    private void InitializeMaterialPresetControls()
    {
        _refreshingMaterialPresetControls = true;
        try
        {
            // Default, the finish of types without one, is never offered as a choice. A
            // definition whose finish is Default therefore shows no selection.
            foreach (IwMaterialFinish finish in Enum.GetValues<IwMaterialFinish>())
            {
                if (finish == IwMaterialFinish.Default)
                    continue;

                materialFinishComboBox.Items.Add(new ComboBoxItem
                {
                    Content = IwMaterialPresets.GetDisplayName(finish),
                    Tag = finish
                });
            }
        }
        finally
        {
            _refreshingMaterialPresetControls = false;
        }

        RefreshMaterialPresetControls();
    }

    /// <summary>
    /// The finish controls are enabled only when every definition has the same type and that type
    /// supports finishes. A finish is shown only when every definition also has the same finish.
    /// For example, two definitions of one supporting type with different finishes show an enabled
    /// combo box with nothing selected.
    /// </summary>
    private void RefreshMaterialPresetControls()
    {
        _refreshingMaterialPresetControls = true;
        try
        {
            bool canApplyFinish = TryGetCommonValue(
                definition => definition.MaterialType,
                out IwMaterialType materialType) &&
                    IwMaterialPresets.SupportsFinish(materialType);

            materialFinishLabel.IsEnabled = canApplyFinish;
            materialFinishComboBox.IsEnabled = canApplyFinish;
            SelectTaggedItem(
                materialFinishComboBox,
                canApplyFinish && TryGetCommonValue(
                    definition => definition.MaterialFinish,
                    out IwMaterialFinish finish)
                        ? finish
                        : null);
        }
        finally
        {
            _refreshingMaterialPresetControls = false;
        }
    }

    /// <summary>
    /// Clears the selection first, so a null value or a value with no item (such as Default) leaves
    /// the combo box empty. Equals compares the boxed enum tags by value.
    /// </summary>
    private static void SelectTaggedItem(ComboBox comboBox, object? value)
    {
        comboBox.SelectedIndex = -1;
        if (value == null)
            return;

        foreach (object? item in comboBox.Items)
        {
            if (item is ComboBoxItem comboBoxItem &&
                Equals(comboBoxItem.Tag, value))
            {
                comboBox.SelectedItem = comboBoxItem;
                break;
            }
        }
    }

    private void MaterialFinishComboBox_SelectionChanged(
        object? sender,
        SelectionChangedEventArgs e)
    {
        // Ignores changes made by the refresh code and changes when there is nothing to edit.
        // Clearing the selection sends a null item and is rejected by the tag check below.
        if (_refreshingMaterialPresetControls || _definitions.Count == 0)
            return;
        if (materialFinishComboBox.SelectedItem is not ComboBoxItem item ||
            item.Tag is not IwMaterialFinish finish)
            return;
        // Mixed types give no type to apply the finish to, so the change is dropped. Choosing the
        // finish that all definitions already share is also a no-op, so it adds no undo entry.
        if (!TryGetCommonValue(
                definition => definition.MaterialType,
                out IwMaterialType materialType) ||
            (TryGetCommonValue(
                definition => definition.MaterialFinish,
                out IwMaterialFinish existingFinish) &&
            finish == existingFinish))
            return;

        ApplyMaterialPresetEdit(materialType, finish, "material finish");
    }

    /// <summary>
    /// Applies the same type and finish to every definition, then records complete before/after
    /// snapshots. Undo and redo restore those snapshots instead of rerunning the preset, so values
    /// the preset overwrote come back exactly.
    /// </summary>
    private void ApplyMaterialPresetEdit(
        IwMaterialType materialType,
        IwMaterialFinish finish,
        string description)
    {
        if (_definitions.Count == 0)
            return;

        using var mutation = DiagnosticMaterialJournal.Begin(_definitions, description);
        // The snapshot is taken before any definition changes. Capturing it later would store
        // already-modified values as the undo state.
        var before = _definitions.Select(MaterialPresetState.Capture).ToList();
        foreach (var definition in _definitions)
        {
            using (definition.DeferChangeNotifications())
            {
                IwMaterialPresets.Apply(definition, materialType, finish);
                // The shading model is synchronized after the preset, inside the same deferral
                // scope, and the definition is notified once its values are consistent.
                MaterialEditorValues.SynchronizeShadingModel(definition, materialType);
                definition.NotifyChanged();
            }
        }

        var after = _definitions.Select(MaterialPresetState.Capture).ToList();
        Global.RepaintAllViews();
        PushAction(new MaterialEditAction(
            description,
            () => ApplyMaterialPresetStates(before, description),
            () => ApplyMaterialPresetStates(after, description)));
        mutation?.Complete();
    }

    /// <summary>
    /// Changes may arrive from another thread, so off-thread calls are posted to the UI dispatcher
    /// and calls on the UI thread refresh at once. Both the combo box and the embedded editor are
    /// re-read from the definitions.
    /// </summary>
    private void MaterialDefinition_Changed(object? sender, EventArgs e)
    {
        void Refresh()
        {
            RefreshMaterialPresetControls();
            colorReflectivityEditor.SetMaterials(_definitions);
        }

        if (Dispatcher.CheckAccess())
            Refresh();
        else
            Dispatcher.Post(Refresh);
    }

    /// <summary>
    /// Removes the handlers added in the constructor, so definitions stop calling into a closed
    /// window.
    /// </summary>
    private void MaterialEditWindow_Closed(object? sender, EventArgs e)
    {
        foreach (var definition in _definitions)
            definition.Changed -= MaterialDefinition_Changed;
    }

    /// <summary>
    /// Any new action drops all redo entries. Redoing them on top of a different state would replay
    /// snapshots taken from another history.
    /// </summary>
    private void PushAction(MaterialEditAction action)
    {
        _undoStack.Push(action);
        _redoStack.Clear();
        UpdateUndoRedoButtons();
    }

    private void UndoButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_undoStack.Count == 0)
            return;

        var action = _undoStack.Pop();
        action.Undo();
        _redoStack.Push(action);
        UpdateUndoRedoButtons();
    }

    private void RedoButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_redoStack.Count == 0)
            return;

        var action = _redoStack.Pop();
        action.Redo();
        _undoStack.Push(action);
        UpdateUndoRedoButtons();
    }

    /// <summary>
    /// Revert is enabled exactly when undo is. Labels show the top action's description, for
    /// example "Undo material name".
    /// </summary>
    private void UpdateUndoRedoButtons()
    {
        undoButton.IsEnabled = _undoStack.Count > 0;
        redoButton.IsEnabled = _redoStack.Count > 0;
        revertButton.IsEnabled = _undoStack.Count > 0;
        undoButton.Content = _undoStack.Count > 0 ? $"Undo {_undoStack.Peek().Description}" : "Undo";
        redoButton.Content = _redoStack.Count > 0 ? $"Redo {_redoStack.Peek().Description}" : "Redo";
    }

    /// <summary>
    /// Undoes every action, newest first, and moves each onto the redo stack. Redo can then step
    /// forward through the same sequence one action at a time.
    /// </summary>
    private void RevertButton_Click(object? sender, RoutedEventArgs e)
    {
        while (_undoStack.Count > 0)
        {
            var action = _undoStack.Pop();
            action.Undo();
            _redoStack.Push(action);
        }
        UpdateUndoRedoButtons();
    }

    private void LoadPbrTextureFolderButton_Click(object? sender, RoutedEventArgs e)
    {
        // Only a single material can load a texture folder. The check uses the material count,
        // which can exceed the definition count.
        if (IsEditingMultipleMaterials || _definition == null)
            return;

        var browser = new TextureBitmapBrowserWindow(
            TextureBitmapBrowserSelectionMode.PbrMaterial,
            allowMultipleMaterialSelection: false)
        {
            Owner = this
        };
        if (browser.ShowDialog() != true || string.IsNullOrWhiteSpace(browser.SelectedMaterialDirectory))
            return;

        using var mutation = DiagnosticMaterialJournal.Begin(_definitions, "Load PBR textures");
        // The before-state is captured before loading, so undo also clears slots that were empty
        // before the load.
        var before = PbrTextureSlots.Capture(_definition);
        // When loading fails, the mutation is completed before the message is shown, no action is
        // pushed and no views are repainted.
        if (!_definition.LoadPbrTextureSet(browser.SelectedMaterialDirectory))
        {
            mutation?.Complete();
            MessageBox.Show(
                this,
                "The selected folder does not contain recognized PBR texture maps.",
                caption: "Load PBR Texture Folder",
                buttons: MessageBoxButton.OK,
                image: MessageBoxImage.Information);
            return;
        }

        var after = PbrTextureSlots.Capture(_definition);
        colorReflectivityEditor.SetMaterial(_definition);
        Global.RepaintAllViews();
        PushAction(new MaterialEditAction(
            "Load PBR texture folder",
            () => ApplyPbrTextureSlots(before),
            () => ApplyPbrTextureSlots(after)));
        mutation?.Complete();
    }

    /// <summary>
    /// A full copy of every preset-affected property on a definition. Capture and ApplyTo must list
    /// the same members; a property missing from either one is not restored by undo or redo.
    /// </summary>
    private sealed class MaterialPresetState
    {
        public IwMaterialType MaterialType;
        public IwMaterialFinish MaterialFinish;
        public int IlluminationModel;
        public double? MetallicFactor;
        public double? RoughnessFactor;
        public double? CopperOxidation;
        public double? BrassPatina;
        public double? SteelRust;
        public double? SpecularFactor;
        public IwVector3d? SpecularColorFactor;
        public double? SpecularTint;
        public double? DiffuseSaturation;
        public double? IndexOfRefraction;
        public double? ClearcoatFactor;
        public IwVector3d? ClearcoatColor;
        public double? ClearcoatThickness;
        public double? ClearcoatRoughnessFactor;
        public double? CarPaintFlakeSize;
        public double? CarPaintFlakeDensity;
        public double? CarPaintFlakeStrength;
        public IwVector3d? CarPaintFlakeColor;
        public double? CarPaintMetalCoverage;
        public double? CarPaintMetalRoughness;
        public double? TransmissionFactor;
        public double? TransmissionRoughness;
        public double? ExteriorIndexOfRefraction;
        public IwVector3d? ExteriorTransmissionColor;
        public bool? MultipleScattering;
        public double? SubsurfaceFactor;
        public IwVector3d? SubsurfaceColor;
        public double? ScatteringAnisotropy;
        public double? SheenFactor;
        public double? SheenTint;
        public double? ThinFilmExtinction;
        public IwVector3d? EmissiveFactor;
        public double? EmissiveStrength;
        public double? TransparencyFactor;
        public IwGltfAlphaMode AlphaMode;
        public bool DoubleSided;
        public bool DoubleSidedExplicitlyAuthored;
        public bool Unlit;

        public static MaterialPresetState Capture(IwMaterialDefinition definition) => new()
        {
            MaterialType = definition.MaterialType,
            MaterialFinish = definition.MaterialFinish,
            IlluminationModel = definition.IlluminationModel,
            MetallicFactor = definition.MetallicFactor,
            RoughnessFactor = definition.RoughnessFactor,
            CopperOxidation = definition.CopperOxidation,
            BrassPatina = definition.BrassPatina,
            SteelRust = definition.SteelRust,
            SpecularFactor = definition.SpecularFactor,
            SpecularColorFactor = definition.SpecularColorFactor,
            SpecularTint = definition.SpecularTint,
            DiffuseSaturation = definition.DiffuseSaturation,
            IndexOfRefraction = definition.IndexOfRefraction,
            ClearcoatFactor = definition.ClearcoatFactor,
            ClearcoatColor = definition.ClearcoatColor,
            ClearcoatThickness = definition.ClearcoatThickness,
            ClearcoatRoughnessFactor = definition.ClearcoatRoughnessFactor,
            CarPaintFlakeSize = definition.CarPaintFlakeSize,
            CarPaintFlakeDensity = definition.CarPaintFlakeDensity,
            CarPaintFlakeStrength = definition.CarPaintFlakeStrength,
            CarPaintFlakeColor = definition.CarPaintFlakeColor,
            CarPaintMetalCoverage = definition.CarPaintMetalCoverage,
            CarPaintMetalRoughness = definition.CarPaintMetalRoughness,
            TransmissionFactor = definition.TransmissionFactor,
            TransmissionRoughness = definition.TransmissionRoughness,
            ExteriorIndexOfRefraction = definition.ExteriorIndexOfRefraction,
            ExteriorTransmissionColor = definition.ExteriorTransmissionColor,
            MultipleScattering = definition.MultipleScattering,
            SubsurfaceFactor = definition.SubsurfaceFactor,
            SubsurfaceColor = definition.SubsurfaceColor,
            ScatteringAnisotropy = definition.ScatteringAnisotropy,
            SheenFactor = definition.SheenFactor,
            SheenTint = definition.SheenTint,
            ThinFilmExtinction = definition.ThinFilmExtinction,
            EmissiveFactor = definition.EmissiveFactor,
            EmissiveStrength = definition.EmissiveStrength,
            TransparencyFactor = definition.TransparencyFactor,
            AlphaMode = definition.AlphaMode,
            DoubleSided = definition.DoubleSided,
            DoubleSidedExplicitlyAuthored = definition.DoubleSidedExplicitlyAuthored,
            Unlit = definition.Unlit
        };

        /// <summary>
        /// Writes every captured value back inside one deferral scope and calls NotifyChanged once
        /// at the end, so listeners see one change instead of one per property.
        /// </summary>
        public void ApplyTo(IwMaterialDefinition definition)
        {
            using (definition.DeferChangeNotifications())
            {
                definition.MaterialType = MaterialType;
                definition.MaterialFinish = MaterialFinish;
                definition.IlluminationModel = IlluminationModel;
                definition.MetallicFactor = MetallicFactor;
                definition.RoughnessFactor = RoughnessFactor;
                definition.CopperOxidation = CopperOxidation;
                definition.BrassPatina = BrassPatina;
                definition.SteelRust = SteelRust;
                definition.SpecularFactor = SpecularFactor;
                definition.SpecularColorFactor = SpecularColorFactor;
                definition.SpecularTint = SpecularTint;
                definition.DiffuseSaturation = DiffuseSaturation;
                definition.IndexOfRefraction = IndexOfRefraction;
                definition.ClearcoatFactor = ClearcoatFactor;
                definition.ClearcoatColor = ClearcoatColor;
                definition.ClearcoatThickness = ClearcoatThickness;
                definition.ClearcoatRoughnessFactor = ClearcoatRoughnessFactor;
                definition.CarPaintFlakeSize = CarPaintFlakeSize;
                definition.CarPaintFlakeDensity = CarPaintFlakeDensity;
                definition.CarPaintFlakeStrength = CarPaintFlakeStrength;
                definition.CarPaintFlakeColor = CarPaintFlakeColor;
                definition.CarPaintMetalCoverage = CarPaintMetalCoverage;
                definition.CarPaintMetalRoughness = CarPaintMetalRoughness;
                definition.TransmissionFactor = TransmissionFactor;
                definition.TransmissionRoughness = TransmissionRoughness;
                definition.ExteriorIndexOfRefraction = ExteriorIndexOfRefraction;
                definition.ExteriorTransmissionColor = ExteriorTransmissionColor;
                definition.MultipleScattering = MultipleScattering;
                definition.SubsurfaceFactor = SubsurfaceFactor;
                definition.SubsurfaceColor = SubsurfaceColor;
                definition.ScatteringAnisotropy = ScatteringAnisotropy;
                definition.SheenFactor = SheenFactor;
                definition.SheenTint = SheenTint;
                definition.ThinFilmExtinction = ThinFilmExtinction;
                definition.EmissiveFactor = EmissiveFactor;
                definition.EmissiveStrength = EmissiveStrength;
                definition.TransparencyFactor = TransparencyFactor;
                definition.AlphaMode = AlphaMode;
                definition.DoubleSided = DoubleSided;
                definition.DoubleSidedExplicitlyAuthored = DoubleSidedExplicitlyAuthored;
                definition.Unlit = Unlit;
                definition.NotifyChanged();
            }
        }
    }

    /// <summary>
    /// Holds one entry per slot in AllTextureSlots, plus the normal-map green-inversion flag that
    /// loading a texture set may also change.
    /// </summary>
    private sealed class PbrTextureSlots
    {
        public readonly Dictionary<IwMaterialTextureSlot, IwTextureMap> Textures = new();
        public bool NormalGreenInverted;

        /// <summary>
        /// Records every slot, filled or not, so ApplyTo writes each slot back and removes textures
        /// that were added after the capture.
        /// </summary>
        public static PbrTextureSlots Capture(IwMaterialDefinition definition)
        {
            var slots = new PbrTextureSlots { NormalGreenInverted = definition.NormalMapGreenChannelInverted };
            foreach (IwMaterialTextureSlot slot in IwMaterialDefinition.AllTextureSlots)
                slots.Textures[slot] = definition.GetTexture(slot);
            return slots;
        }

        public void ApplyTo(IwMaterialDefinition definition)
        {
            using (definition.DeferChangeNotifications())
            {
                foreach (var pair in Textures)
                    definition.SetTexture(pair.Key, pair.Value);
                definition.NormalMapGreenChannelInverted = NormalGreenInverted;
                definition.NotifyChanged();
            }
        }
    }

    /// <summary>
    /// Applies state i to definition i, which assumes the list was captured from _definitions in
    /// its current order and has the same length.
    /// </summary>
    private void ApplyMaterialPresetStates(IReadOnlyList<MaterialPresetState> states, string description)
    {
        using var mutation = DiagnosticMaterialJournal.Begin(_definitions, description);
        for (int i = 0; i < _definitions.Count; i++)
            states[i].ApplyTo(_definitions[i]);
        RepaintAllViews();
        mutation?.Complete();
    }

    /// <summary>
    /// Restores textures on the single definition only, then refreshes the embedded editor so it
    /// stops showing the replaced maps.
    /// </summary>
    private void ApplyPbrTextureSlots(PbrTextureSlots slots)
    {
        using var mutation = DiagnosticMaterialJournal.Begin(_definitions, "Restore PBR textures");
        slots.ApplyTo(_definition);
        colorReflectivityEditor.SetMaterial(_definition);
        RepaintAllViews();
        mutation?.Complete();
    }
}
}
