/*
 * A code-built property panel that edits one or more material definitions at once. BuildRows runs
 * once from the constructor and creates every row. Each row keeps a getter and setter delegate and
 * is filed in a typed list. SetMaterials takes the current selection and pushes values into every
 * row while the _refreshing flag is set, so the change events those writes raise do not write back
 * into the materials. A user edit is skipped when nothing changes, then runs the same sequence:
 * open a journal scope, capture snapshots, apply the setter to every selected material, capture
 * again, refresh, notify and repaint, and hand an undo/redo action to the host. When the selected
 * materials disagree, a row shows a mixed state instead of a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.AvaloniaUI;

public partial class MaterialColorReflectivityEditor : UserControl
{
    /// <summary>
    /// First material of the selection. It is handed to the texture buttons only when exactly one
    /// material is selected.
    /// </summary>
    private IwMaterialDefinition? _definition;
    /// <summary>
    /// The filtered selection that every edit writes to. It starts empty, so HasDefinitions is
    /// false and edits are ignored until SetMaterials runs.
    /// </summary>
    private IReadOnlyList<IwMaterialDefinition> _definitions = System.Array.Empty<IwMaterialDefinition>();
    private ComboBox? _materialTypeComboBox;
    private ComboBox? _alphaModeComboBox;
    /// <summary>
    /// Reentrancy guard, true while controls are being set from model values. Change handlers
    /// return early while it is set. Callers save and restore the old value instead of clearing it,
    /// so a nested refresh inside SetMaterials leaves the outer refresh still guarded.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Each of these panels is shown only when every selected material has the matching data.
    /// SetMaterials decides this.
    /// </summary>
    private Panel? _copperAgeRows;
    private Panel? _brassAgeRows;
    private Panel? _steelRustRows;
    private Panel? _plasticOpticsRows;
    /// <summary>
    /// Shown and enabled only when every selected material is of the Paint type.
    /// </summary>
    private Grid? _coatingFinishRow;
    private ComboBox? _coatingFinishComboBox;

    /// <summary>
    /// Receives each undoable edit. If it is null, edits are still applied to the materials but no
    /// undo entry is recorded.
    /// </summary>
    public System.Action<MaterialEditAction>? PushAction { get; set; }
    /// <summary>
    /// Material type changes go to the host through this callback. This control never writes the
    /// type itself.
    /// </summary>
    public System.Action<IwMaterialType>? ApplyMaterialTypePreset { get; set; }
    private readonly List<ColorRow> _colorRows = new();
    private readonly List<ScalarRow> _scalarRows = new();
    private readonly List<BooleanRow> _booleanRows = new();
    private readonly List<NullableBooleanRow> _nullableBooleanRows = new();
    private readonly List<MaterialTextureButton> _textureButtons = new();

    /// <summary>
    /// InitializeComponent must run first because BuildRows adds children to essentialsRowsPanel
    /// and advancedRowsPanel from the markup. The controls keep their construction state until the
    /// first SetMaterials call.
    /// </summary>
    public MaterialColorReflectivityEditor() { InitializeComponent(); BuildRows(); }

    /// <summary>
    /// A null material becomes an empty selection, which disables every row.
    /// </summary>
    public void SetMaterial(IwMaterialDefinition? definition) => SetMaterials(definition == null ? System.Array.Empty<IwMaterialDefinition>() : new[] { definition });

    /// <summary>
    /// Sets the selection and refreshes every row. Any write to a control in here happens under the
    /// _refreshing guard.
    /// </summary>
    public void SetMaterials(IEnumerable<IwMaterialDefinition>? definitions)
    {
        // Null and disposed materials are dropped and duplicates are removed, keeping the first
        // occurrence in order. A null argument gives an empty list. RefreshEditedMaterials passes
        // _definitions back in, so a material disposed since the last call drops out of the
        // selection there.
        _definitions = definitions?.Where(definition => definition != null && !definition.IsDisposed).Distinct().ToList() ?? new List<IwMaterialDefinition>();
        _definition = _definitions.FirstOrDefault();
        bool wasRefreshing = _refreshing; _refreshing = true;
        try
        {
            foreach (var row in _colorRows) RefreshColorRow(row);
            foreach (var row in _scalarRows) RefreshScalarRow(row);
            foreach (var row in _booleanRows) RefreshBooleanRow(row);
            foreach (var row in _nullableBooleanRows) RefreshNullableBooleanRow(row);
            // With zero or several materials, each texture button receives null.
            foreach (var button in _textureButtons) button.SetMaterial(_definitions.Count == 1 ? _definition : null);
            // All() is true for an empty list, so HasDefinitions is what hides these panels when
            // nothing is selected. For example, a copper plus brass selection hides both age
            // panels, because neither condition holds for every material.
            if (_copperAgeRows != null) _copperAgeRows.IsVisible = HasDefinitions && _definitions.All(d => d.CopperOxidation.HasValue);
            if (_brassAgeRows != null) _brassAgeRows.IsVisible = HasDefinitions && _definitions.All(d => d.BrassPatina.HasValue);
            if (_steelRustRows != null) _steelRustRows.IsVisible = HasDefinitions && _definitions.All(d => d.SteelRust.HasValue);
            if (_plasticOpticsRows != null) _plasticOpticsRows.IsVisible = HasDefinitions && _definitions.All(PlasticMaterialPresets.HasOpticalControls);
            RefreshMaterialTypeRow();
            RefreshCoatingFinishRow();
            // Shows the shared alpha mode, or no selection when the modes differ.
            if (_alphaModeComboBox != null) { _alphaModeComboBox.SelectedItem = TryGetCommonValue(definition => definition.AlphaMode, out var alpha) ? alpha : null; _alphaModeComboBox.IsEnabled = _definitions.Count > 0; }
        }
        finally { _refreshing = wasRefreshing; }
    }

    private bool HasDefinitions => _definitions.Count > 0;
    private bool IsEditingMultipleMaterials => _definitions.Count > 1;

    /// <summary>
    /// Reads the first value, then compares each later material with
    /// EqualityComparer&lt;T&gt;.Default and stops at the first difference. For roughness values
    /// 0.5, 0.5 and 0.7 it returns false at index 2, with a default value. For nullable getters,
    /// all-null counts as common with a null value, and callers use this to tell "not set" apart
    /// from "mixed".
    /// </summary>
    private bool TryGetCommonValue<T>(System.Func<IwMaterialDefinition, T> getter, out T value)
    {
        // An empty selection has no common value. Callers treat this the same as mixed.
        if (_definitions.Count == 0) { value = default!; return false; }
        value = getter(_definitions[0]);
        for (int i = 1; i < _definitions.Count; i++)
        {
            if (!EqualityComparer<T>.Default.Equals(value, getter(_definitions[i]))) { value = default!; return false; }
        }
        return true;
    }

    /// <summary>
    /// Children are added in display order. Every panel and registry is cleared first, so running
    /// it again rebuilds the rows instead of duplicating them. The helpKey of each row is also its
    /// snapshot key and its texture lookup key.
    /// </summary>
    private void BuildRows()
    {
        essentialsRowsPanel.Children.Clear(); advancedRowsPanel.Children.Clear(); _colorRows.Clear(); _scalarRows.Clear(); _booleanRows.Clear(); _nullableBooleanRows.Clear(); _textureButtons.Clear();
        AddMaterialTypeRow(essentialsRowsPanel);
        AddCoatingFinishRow(essentialsRowsPanel);
        // The arguments after the getter and setter are allowClear, help key and tooltip.
        // allowClear false hides the Clear button, so the base color cannot be unset here.
        AddColorRow(essentialsRowsPanel, "Base Color", MaterialEditorValues.GetBaseColor, MaterialEditorValues.SetBaseColor, allowClear: false, helpKey: "BaseColorFactor", toolTip: "Canonical PBR base-color factor. Multiplies the base-color texture.");
        // The positional arguments are label, step increment, getter, setter, minimum and maximum.
        AddScalarRow(essentialsRowsPanel, "Diffuse Saturation", 0.05, d => d.DiffuseSaturation, (d, v) => d.DiffuseSaturation = v, 0, 2, toolTip: "0 is grayscale, 1 preserves the authored color, and values above 1 increase saturation.", helpKey: "DiffuseSaturation");
        AddScalarRow(essentialsRowsPanel, "Opacity", 0.05, MaterialEditorValues.GetOpacity, MaterialEditorValues.SetOpacity, 0, 1, allowClear: false, toolTip: "0 is fully transparent; 1 is fully opaque.", helpKey: "Opacity");
        AddScalarRow(essentialsRowsPanel, "Roughness", 0.05, MaterialEditorValues.GetRoughness, (d, v) => d.RoughnessFactor = v, 0, 1, roughnessPresets: true, helpKey: "RoughnessFactor");
        AddScalarRow(essentialsRowsPanel, "Metallic", 0.05, MaterialEditorValues.GetMetallic, (d, v) => d.MetallicFactor = v, 0, 1, helpKey: "MetallicFactor");
        // Both the numeric box and the reflectiveness preset combo are bounded to 0–100.
        AddScalarRow(essentialsRowsPanel, "Reflectiveness / IOR", 0.05, d => d.IndexOfRefraction, (d, v) => d.IndexOfRefraction = v, 0, 100, reflectivenessPresets: true, helpKey: "IndexOfRefraction");
        // The panel is created hidden. SetMaterials makes it visible only when every material
        // passes PlasticMaterialPresets.HasOpticalControls.
        _plasticOpticsRows = new StackPanel { Name = "plasticOpticsRows", IsVisible = false };
        essentialsRowsPanel.Children.Add(_plasticOpticsRows);
        // Shown as a percentage of the 0–1 factor, with an unset factor read as 0. Entering 25
        // stores 0.25, and a null value is written as 0.
        AddScalarRow(_plasticOpticsRows, "Light Transmission (%)", 1, d => (d.TransmissionFactor ?? 0) * 100, (d, v) => d.TransmissionFactor = (v ?? 0) / 100, 0, 100, allowClear: false, helpKey: "PlasticTransmission");
        // Reads the resolved roughness through IwMaterialEvaluator, not the raw factor, and writes
        // back only RoughnessFactor. Every edit refreshes every row through SetMaterials, so the
        // Roughness row picks up the new value right away.
        AddScalarRow(_plasticOpticsRows, "Haze Appearance (%)", 1, d => PlasticMaterialPresets.RoughnessToHaze(Teltazo.SolidsSharp.Core.IwMaterialEvaluator.Resolve(d).Roughness), (d, v) => d.RoughnessFactor = PlasticMaterialPresets.HazeToRoughness(v ?? 0), 0, 100, allowClear: false, toolTip: "Visual approximation through surface roughness, not measured haze. Also softens reflections; the Roughness control stays synchronized.", helpKey: "PlasticHazeAppearance");
        _copperAgeRows = new StackPanel { Name = "copperAgeRows", IsVisible = false };
        _brassAgeRows = new StackPanel { Name = "brassAgeRows", IsVisible = false };
        essentialsRowsPanel.Children.Add(_copperAgeRows);
        essentialsRowsPanel.Children.Add(_brassAgeRows);
        // The getter returns null when the material has no copper oxidation data. Writing passes a
        // fraction to ApplyCopperOxidation, so 50 becomes 0.5 and the preset updates the related
        // properties.
        AddScalarRow(_copperAgeRows, "Copper Age / Oxidation (%)", 1, d => d.CopperOxidation is { } amount ? amount * 100.0 : null,
            (d, v) => IwMaterialPresets.ApplyCopperOxidation(d, (v ?? 0) / 100.0), 0, 100, allowClear: false,
            toolTip: "0 is clean copper, 50 is brown tarnish, and 100 is green patina. Adjusts color, roughness and reflectivity together.", helpKey: "CopperOxidation");
        // Same percent-to-fraction mapping, going through ApplyBrassPatina.
        AddScalarRow(_brassAgeRows, "Brass Age / Patina (%)", 1, d => d.BrassPatina is { } amount ? amount * 100.0 : null,
            (d, v) => IwMaterialPresets.ApplyBrassPatina(d, (v ?? 0) / 100.0), 0, 100, allowClear: false,
            toolTip: "0 is bright brass; increasing age darkens and dulls the surface toward antique hardware. Adjusts color, roughness and reflectivity together.", helpKey: "BrassPatina");
        // Created hidden and shown only when every selected material has SteelRust set.
        _steelRustRows = new StackPanel { Name = "steelRustRows", IsVisible = false };
        essentialsRowsPanel.Children.Add(_steelRustRows);
        // Entering 100 passes 1.0 to ApplySteelRust. A null value is treated as 0.
        AddScalarRow(_steelRustRows, "Steel Rust Amount (%)", 1, d => d.SteelRust is { } amount ? amount * 100.0 : null,
            (d, v) => IwMaterialPresets.ApplySteelRust(d, (v ?? 0) / 100.0), 0, 100, allowClear: false,
            toolTip: "0 is bare steel; increasing rust adds a brown color, higher roughness and less metallic reflection.", helpKey: "SteelRust");

        // AddCollapsedSection returns the inner stack panel, so these rows sit inside a collapsed
        // expander.
        var carPaintFlakes = AddCollapsedSection(essentialsRowsPanel, "Car Paint Flakes");
        // An unset size shows 0.2 for CarPaint materials and 0 for others. The fallback is only
        // displayed, and Clear writes null back.
        AddScalarRow(carPaintFlakes, "Flake Size", 0.01,
            d => d.CarPaintFlakeSize ?? (d.MaterialType == IwMaterialType.CarPaint ? 0.2 : 0.0),
            (d, v) => d.CarPaintFlakeSize = v, 0, 1,
            toolTip: "Relative size from fine to coarse (0–1). Procedural flakes export to Cycles Direct and LuxCore; Clear restores the material-type default.", helpKey: "CarPaintFlakeSize");
        // An unset value shows 0.35 for CarPaint materials and 0 otherwise.
        AddScalarRow(carPaintFlakes, "Flake Density", 0.01,
            d => d.CarPaintFlakeDensity ?? (d.MaterialType == IwMaterialType.CarPaint ? 0.35 : 0.0),
            (d, v) => d.CarPaintFlakeDensity = v, 0, 1,
            toolTip: "Procedural flake population (0–1), independently of the overall metal-layer coverage.", helpKey: "CarPaintFlakeDensity");
        // An unset value shows 0.65 for CarPaint materials and 0 otherwise.
        AddScalarRow(carPaintFlakes, "Flake Strength", 0.01,
            d => d.CarPaintFlakeStrength ?? (d.MaterialType == IwMaterialType.CarPaint ? 0.65 : 0.0),
            (d, v) => d.CarPaintFlakeStrength = v, 0, 1, helpKey: "CarPaintFlakeStrength");
        // allowClear true lets the flake color go back to unset.
        AddColorRow(carPaintFlakes, "Flake Color", d => d.CarPaintFlakeColor,
            (d, v) => d.CarPaintFlakeColor = v, allowClear: true, helpKey: "CarPaintFlakeColor");
        // An unset value shows 0.35 for CarPaint materials and 0 otherwise.
        AddScalarRow(carPaintFlakes, "Metal Coverage", 0.01,
            d => d.CarPaintMetalCoverage ?? (d.MaterialType == IwMaterialType.CarPaint ? 0.35 : 0.0),
            (d, v) => d.CarPaintMetalCoverage = v, 0, 1, helpKey: "CarPaintMetalCoverage");
        // While unset, this shows the material's main RoughnessFactor.
        AddScalarRow(carPaintFlakes, "Metal Roughness", 0.01,
            d => d.CarPaintMetalRoughness ?? d.RoughnessFactor,
            (d, v) => d.CarPaintMetalRoughness = v, 0, 1, helpKey: "CarPaintMetalRoughness");

        var clearcoat = AddCollapsedSection(essentialsRowsPanel, "Clearcoat");
        AddScalarRow(clearcoat, "Amount", 0.05, d => d.ClearcoatFactor, (d, v) => d.ClearcoatFactor = v, 0, 1, helpKey: "ClearcoatFactor");
        AddColorRow(clearcoat, "Color", d => d.ClearcoatColor, (d, v) => d.ClearcoatColor = v, helpKey: "ClearcoatColor", toolTip: "Tint of the transparent coating; white is neutral.");
        AddScalarRow(clearcoat, "Roughness", 0.05, d => d.ClearcoatRoughnessFactor, (d, v) => d.ClearcoatRoughnessFactor = v, 0, 1, helpKey: "ClearcoatRoughnessFactor");
        // A null maximum leaves the range open above 0.
        AddScalarRow(clearcoat, "Thickness", 0.10, d => d.ClearcoatThickness, (d, v) => d.ClearcoatThickness = v, 0, null, helpKey: "ClearcoatThickness", toolTip: "Relative optical coating thickness; 1 uses the normal renderer thickness.");
        var emission = AddCollapsedSection(essentialsRowsPanel, "Emission");
        // The getter comes from MaterialEditorValues, while the setter writes EmissiveFactor
        // directly.
        AddColorRow(emission, "Emission", MaterialEditorValues.GetEmission, (d, v) => d.EmissiveFactor = v, helpKey: "EmissiveFactor");
        AddScalarRow(emission, "Emission Strength", 0.10, d => d.EmissiveStrength, (d, v) => d.EmissiveStrength = v, 0, null, helpKey: "EmissiveStrength");
        var alpha = AddCollapsedSection(essentialsRowsPanel, "Alpha");
        // The alpha mode combo is built separately because it lists enum values instead of
        // numbers.
        AddAlphaModeRow(alpha);
        AddScalarRow(alpha, "Alpha Cutoff", 0.05, d => d.AlphaCutoff, (d, v) => d.AlphaCutoff = v, 0, 1, toolTip: "Used when Alpha Mode is Mask.", helpKey: "AlphaCutoff");
        // The two check boxes are plain two-state rows, and the back-face color row can be
        // cleared.
        var misc = AddCollapsedSection(essentialsRowsPanel, "Misc."); AddBooleanRow(misc, "Double Sided", d => d.DoubleSided, (d, v) => d.DoubleSided = v, "DoubleSided"); AddBooleanRow(misc, "Unlit", d => d.Unlit, (d, v) => d.Unlit = v, "Unlit"); AddColorRow(misc, "Back-Face Color", d => d.BackFaceColor, (d, v) => d.BackFaceColor = v, helpKey: "BackFaceColor");
        var specular = AddCollapsedSection(essentialsRowsPanel, "Specular");
        AddScalarRow(specular, "Strength", 0.05, d => d.SpecularFactor, (d, v) => d.SpecularFactor = v, 0, 1, helpKey: "SpecularFactor");
        AddColorRow(specular, "Color", MaterialEditorValues.GetSpecularColor, (d, v) => d.SpecularColorFactor = v, helpKey: "SpecularColorFactor");
        AddScalarRow(specular, "Tint from Base Color", 0.05, d => d.SpecularTint, (d, v) => d.SpecularTint = v, 0, 1, helpKey: "SpecularTint");
        var transparency = AddCollapsedSection(essentialsRowsPanel, "Transmission and Volume");
        AddScalarRow(transparency, "Transmission", 0.05, d => d.TransmissionFactor, (d, v) => d.TransmissionFactor = v, 0, 1, helpKey: "TransmissionFactor");
        AddScalarRow(transparency, "Transmission Roughness", 0.05, d => d.TransmissionRoughness, (d, v) => d.TransmissionRoughness = v, 0, 1, helpKey: "TransmissionRoughness");
        // The minimum is 1, with no upper bound.
        AddScalarRow(transparency, "Exterior Index of Refraction", 0.05, d => d.ExteriorIndexOfRefraction, (d, v) => d.ExteriorIndexOfRefraction = v, 1, null, helpKey: "ExteriorIndexOfRefraction");
        AddColorRow(transparency, "Transmission Tint", d => d.TransmissionFilter, (d, v) => d.TransmissionFilter = v, helpKey: "TransmissionFilter");
        AddColorRow(transparency, "Exterior Transmission Color", d => d.ExteriorTransmissionColor, (d, v) => d.ExteriorTransmissionColor = v, helpKey: "ExteriorTransmissionColor");
        // A three-state check box, where the indeterminate state stores null.
        AddNullableBooleanRow(transparency, "Multiple Scattering", d => d.MultipleScattering, (d, v) => d.MultipleScattering = v, "MultipleScattering");
        // ScalarEditorKind.Unit picks the unit-parsing number box in AddScalarRow.
        AddScalarRow(transparency, "Volume Thickness", 0.05, d => d.VolumeThicknessFactor, (d, v) => d.VolumeThicknessFactor = v, 0, null, helpKey: "VolumeThicknessFactor", editorKind: ScalarEditorKind.Unit);
        AddScalarRow(transparency, "Attenuation Distance", 0.10, d => d.VolumeAttenuationDistance, (d, v) => d.VolumeAttenuationDistance = v, 0, null, helpKey: "VolumeAttenuationDistance", editorKind: ScalarEditorKind.Unit);
        AddColorRow(transparency, "Attenuation Color", d => d.VolumeAttenuationColor, (d, v) => d.VolumeAttenuationColor = v, helpKey: "VolumeAttenuationColor");
        AddScalarRow(transparency, "Dispersion", 0.05, d => d.Dispersion, (d, v) => d.Dispersion = v, 0, null, helpKey: "Dispersion");
        AddScalarRow(transparency, "Subsurface Amount", 0.05, d => d.SubsurfaceFactor, (d, v) => d.SubsurfaceFactor = v, 0, 1, helpKey: "SubsurfaceFactor");
        AddColorRow(transparency, "Subsurface Color", d => d.SubsurfaceColor, (d, v) => d.SubsurfaceColor = v, helpKey: "SubsurfaceColor");
        // Bounded to -0.99…0.99 on both sides.
        AddScalarRow(transparency, "Scattering Directionality", 0.05, d => d.ScatteringAnisotropy, (d, v) => d.ScatteringAnisotropy = v, -0.99, 0.99, helpKey: "ScatteringAnisotropy");
        var sheen = AddCollapsedSection(essentialsRowsPanel, "Sheen"); AddScalarRow(sheen, "Amount", 0.05, d => d.SheenFactor, (d, v) => d.SheenFactor = v, 0, 1, helpKey: "SheenFactor"); AddColorRow(sheen, "Color", d => d.SheenColorFactor, (d, v) => d.SheenColorFactor = v, helpKey: "SheenColorFactor"); AddScalarRow(sheen, "Tint from Base Color", 0.05, d => d.SheenTint, (d, v) => d.SheenTint = v, 0, 1, helpKey: "SheenTint"); AddScalarRow(sheen, "Roughness", 0.05, d => d.SheenRoughnessFactor, (d, v) => d.SheenRoughnessFactor = v, 0, 1, helpKey: "SheenRoughnessFactor");
        var iridescence = AddCollapsedSection(essentialsRowsPanel, "Iridescence");
        AddScalarRow(iridescence, "Amount", 0.05, d => d.IridescenceFactor, (d, v) => d.IridescenceFactor = v, 0, 1, helpKey: "IridescenceFactor");
        AddScalarRow(iridescence, "Index of Refraction", 0.05, d => d.IridescenceIndexOfRefraction, (d, v) => d.IridescenceIndexOfRefraction = v, 1, null, helpKey: "IridescenceIndexOfRefraction");
        AddScalarRow(iridescence, "Thickness / Maximum (nm)", 10, d => d.IridescenceThicknessMaximum, (d, v) => d.IridescenceThicknessMaximum = v, 0, null, helpKey: "IridescenceThicknessMaximum");
        AddScalarRow(iridescence, "Film Extinction", 0.05, d => d.ThinFilmExtinction, (d, v) => d.ThinFilmExtinction = v, 0, null, helpKey: "ThinFilmExtinction");
        // The rotation row has no bounds and uses the angle-parsing number box.
        var anisotropy = AddCollapsedSection(essentialsRowsPanel, "Anisotropy"); AddScalarRow(anisotropy, "Strength", 0.05, d => d.AnisotropyStrength, (d, v) => d.AnisotropyStrength = v, 0, 1, helpKey: "AnisotropyStrength"); AddScalarRow(anisotropy, "Rotation (radians)", 0.05, d => d.AnisotropyRotation, (d, v) => d.AnisotropyRotation = v, null, null, helpKey: "AnisotropyRotation", editorKind: ScalarEditorKind.Angle);
        // A null minimum and maximum leave the ambient strength unbounded.
        var ambient = AddCollapsedSection(essentialsRowsPanel, "Application Ambient Lighting"); AddColorRow(ambient, "Ambient Color", d => d.AmbientColor, (d, v) => d.AmbientColor = v, helpKey: "AmbientColor"); AddScalarRow(ambient, "Ambient Strength", 0.10, d => d.AmbientMultiplier, (d, v) => d.AmbientMultiplier = v, null, null, helpKey: "AmbientMultiplier");
        // The rows from here down go into the advanced panel instead of the essentials panel.
        AddScalarRow(advancedRowsPanel, "Normal Strength", 0.05, d => d.NormalScale, (d, v) => d.NormalScale = v, 0, null, helpKey: "NormalScale");
        AddScalarRow(advancedRowsPanel, "Ambient Occlusion Strength", 0.05, d => d.AmbientOcclusionStrength, (d, v) => d.AmbientOcclusionStrength = v, 0, 1, helpKey: "AmbientOcclusionStrength");
        AddScalarRow(advancedRowsPanel, "Displacement Distance", 0.10, d => d.DisplacementDistance, (d, v) => d.DisplacementDistance = v, null, null, toolTip: "Distance in model units; requires a displacement map.", helpKey: "DisplacementDistance", editorKind: ScalarEditorKind.Unit);
        AddScalarRow(advancedRowsPanel, "Clearcoat Normal Strength", 0.05, d => d.ClearcoatNormalScale, (d, v) => d.ClearcoatNormalScale = v, 0, null, helpKey: "ClearcoatNormalScale");
        AddScalarRow(advancedRowsPanel, "Iridescence Minimum Thickness (nm)", 10, d => d.IridescenceThicknessMinimum, (d, v) => d.IridescenceThicknessMinimum = v, 0, null, helpKey: "IridescenceThicknessMinimum");
        // A row with only a label and a texture button, and no value control.
        AddTextureOnlyRow(advancedRowsPanel, "Bump / Height Map", helpKey: "Bump");
    }

    /// <summary>
    /// Builds a hidden three-column row whose ComboBox items carry a FinishPreset in their Tag.
    /// </summary>
    private void AddCoatingFinishRow(Panel target)
    {
        _coatingFinishRow = new Grid { Name = "coatingFinishRow", Margin = new Avalonia.Thickness(0,0,0,4), IsVisible = false };
        _coatingFinishRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _coatingFinishRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        _coatingFinishRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        var lbl = new TextBlock { Text = "Coating Finish", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        ToolTip.SetTip(lbl, "Choose the gloss level while keeping the color and surface texture. Roughness can still be adjusted below.");
        _coatingFinishRow.Children.Add(lbl);
        _coatingFinishComboBox = new ComboBox { Name = "coatingFinishComboBox", Height = 24, Margin = new Avalonia.Thickness(4,0,0,0), VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center, PlaceholderText = "Custom" };
        // The item order follows PowderCoatingPresets.GlossFinishes.
        foreach (var finish in PowderCoatingPresets.GlossFinishes) _coatingFinishComboBox.Items.Add(new ComboBoxItem { Content = finish.Name, Tag = finish });
        // A finish sets several properties at once, so this handler snapshots four keys per
        // material instead of using CaptureProperty. It ignores refresh-driven changes, selections
        // that are not all Paint, and picks that already match every material.
        _coatingFinishComboBox.SelectionChanged += (_, _) =>
        {
            if (_refreshing || !HasDefinitions || !_definitions.All(d => d.MaterialType == IwMaterialType.Paint)) return;
            if (_coatingFinishComboBox.SelectedItem is not ComboBoxItem { Tag: PowderCoatingPresets.FinishPreset gloss }) return;
            if (_definitions.All(d => PowderCoatingPresets.MatchGloss(d) == gloss)) return;
            // Copying the targets fixes the material set for undo, even if the selection changes
            // later.
            var targets = _definitions.ToArray();
            string[] keys = { "MaterialFinish", "RoughnessFactor", "ClearcoatFactor", "ClearcoatRoughnessFactor" };
            using var edit = DiagnosticMaterialJournal.Begin(targets, "Coating finish");
            // Snapshots are ordered by material, then by key. Two materials give eight snapshots.
            var before = targets.SelectMany(d => keys.Select(key => MaterialEditorValues.Capture(d, key))).ToList();
            foreach (var target in targets) PowderCoatingPresets.ApplyGloss(target, gloss);
            var after = targets.SelectMany(d => keys.Select(key => MaterialEditorValues.Capture(d, key))).ToList();
            // Undo and redo restore the snapshots, notify the original targets, then reload the
            // current selection and repaint, all inside their own journal scope.
            void Restore(IReadOnlyList<MaterialEditorValues.Snapshot> snapshots)
            {
                using var restoreEdit = DiagnosticMaterialJournal.Begin(targets, "Coating finish");
                foreach (var snapshot in snapshots) snapshot.Restore();
                foreach (var target in targets) target.NotifyChanged();
                SetMaterials(_definitions); Global.RepaintAllViews(); restoreEdit?.Complete();
            }
            // Refreshing before the push means the panel already shows the new finish when the
            // host receives the action.
            RefreshEditedMaterials();
            PushAction?.Invoke(new MaterialEditAction("Coating finish", () => Restore(before), () => Restore(after)));
            // Complete runs after the action is pushed, and the using statement disposes the scope
            // afterwards.
            edit?.Complete();
        };
        Grid.SetColumn(_coatingFinishComboBox, 1);
        _coatingFinishRow.Children.Add(_coatingFinishComboBox);
        target.Children.Add(_coatingFinishRow);
    }

    /// <summary>
    /// Shows the row only for all-Paint selections. It selects the item whose Tag equals the shared
    /// MatchGloss result.
    /// </summary>
    private void RefreshCoatingFinishRow()
    {
        if (_coatingFinishRow == null || _coatingFinishComboBox == null) return;
        _coatingFinishRow.IsVisible = HasDefinitions && _definitions.All(d => d.MaterialType == IwMaterialType.Paint);
        _coatingFinishComboBox.IsEnabled = _coatingFinishRow.IsVisible;
        bool common = TryGetCommonValue(PowderCoatingPresets.MatchGloss, out var gloss);
        // "Mixed" appears only when several materials disagree. A single material with no matching
        // finish shows "Custom".
        _coatingFinishComboBox.PlaceholderText = common || !IsEditingMultipleMaterials ? "Custom" : "Mixed";
        // A common but null gloss leaves nothing selected, so the placeholder shows.
        _coatingFinishComboBox.SelectedItem = common && gloss != null ? _coatingFinishComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, gloss)) : null;
    }

    /// <summary>
    /// Each item's Tag holds an IwMaterialType, and the items follow MaterialTypesInDisplayOrder.
    /// </summary>
    private void AddMaterialTypeRow(Panel target)
    {
        var row = new Grid { Margin = new Avalonia.Thickness(0,0,0,4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        var label = new TextBlock { Text = "Material Type", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        MaterialSettingHelp.Attach(label, "MaterialType");
        row.Children.Add(label);

        _materialTypeComboBox = new ComboBox { Height = 24, Margin = new Avalonia.Thickness(4,0,0,0), VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center, [ToolTip.TipProperty] = "Choose a physical material category and apply its rendering defaults" };
        foreach (var type in IwMaterialPresets.MaterialTypesInDisplayOrder)
            _materialTypeComboBox.Items.Add(new ComboBoxItem { Content = IwMaterialPresets.GetDisplayName(type), Tag = type });
        _materialTypeComboBox.SelectionChanged += MaterialTypeComboBox_SelectionChanged;
        Grid.SetColumn(_materialTypeComboBox, 1);
        row.Children.Add(_materialTypeComboBox);
        target.Children.Add(row);
    }


    /// <summary>
    /// It clears the selection first, so a mixed or empty selection shows no type. It is only
    /// called from SetMaterials, whose guard stops these SelectedIndex and SelectedItem writes from
    /// reaching the change handler.
    /// </summary>
    private void RefreshMaterialTypeRow()
    {
        if (_materialTypeComboBox == null) return;
        _materialTypeComboBox.IsEnabled = HasDefinitions;
        _materialTypeComboBox.SelectedIndex = -1;
        // It selects the first item whose Tag equals the shared type.
        bool common = TryGetCommonValue(MaterialEditorValues.GetMaterialType, out var type);
        if (!common) return;
        foreach (var item in _materialTypeComboBox.Items)
        {
            if (item is ComboBoxItem { Tag: IwMaterialType comboType } combo && comboType == type)
            {
                _materialTypeComboBox.SelectedItem = combo;
                break;
            }
        }
    }

    /// <summary>
    /// Ignores refresh-driven changes and a pick equal to the shared type. Otherwise it passes the
    /// new type to the host callback, and records no undo action itself.
    /// </summary>
    private void MaterialTypeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || !HasDefinitions) return;
        if (_materialTypeComboBox?.SelectedItem is not ComboBoxItem { Tag: IwMaterialType newType }) return;
        if (TryGetCommonValue(MaterialEditorValues.GetMaterialType, out var currentType) && newType == currentType) return;

        ApplyMaterialTypePreset?.Invoke(newType);
    }

    /// <summary>
    /// The columns are label, a 40-pixel swatch, Clear, and a trailing texture column. The Border's
    /// background shows the color, and the transparent button inside it opens the picker.
    /// </summary>
    private void AddColorRow(Panel target, string label, System.Func<IwMaterialDefinition, IwVector3d?> getter, System.Action<IwMaterialDefinition, IwVector3d?> setter, bool allowClear = true, string? toolTip = null, string? helpKey = null)
    {
        var grid = new Grid { Margin = new Avalonia.Thickness(0,0,0,4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labelBlock = new TextBlock { Text = label, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, [ToolTip.TipProperty] = toolTip };
        MaterialSettingHelp.Attach(labelBlock, helpKey);
        Grid.SetColumn(labelBlock, 0); grid.Children.Add(labelBlock);
        var swatchHost = new Border { Width = 32, Height = 20, BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(2), Margin = new Avalonia.Thickness(4,0,4,0), BorderBrush = Brushes.Gray };
        var swatch = new Button { Background = Brushes.Transparent, BorderThickness = new Avalonia.Thickness(0) };
        swatch.SetResourceReference(Avalonia.StyledElement.ThemeProperty, "MaterialColorSwatchButtonStyle");
        swatchHost.Child = swatch;
        Grid.SetColumn(swatchHost, 1); grid.Children.Add(swatchHost);
        var clear = new Button { Content = "Clear", Width = 50, Height = 22, IsVisible = allowClear };
        Grid.SetColumn(clear, 2); grid.Children.Add(clear);
        // Adds the fourth column and, when helpKey names a texture slot, a texture button.
        AppendTextureColumn(grid, helpKey);
        target.Children.Add(grid);
        var row = new ColorRow { Swatch = swatchHost, PickButton = swatch, ClearButton = clear, Getter = getter, Setter = setter, PropertyKey = helpKey, AllowClear = allowClear };
        swatch.Click += (_, _) => PickColor(label, row);
        // Clear applies null to every selected material.
        clear.Click += (_, _) => ApplyColorEdit(label, row, null);
        _colorRows.Add(row);
    }

    /// <summary>
    /// Opens a modal color dialog 30 pixels from the owning window's position. It applies the
    /// picked color only when the dialog returns OK.
    /// </summary>
    private void PickColor(string label, ColorRow row)
    {
        if (!HasDefinitions) return;
        var parent = ApplicationWindow.GetWindow(this);
        // Starts from the shared color. If the values are mixed or unset, it starts from white
        // (1,1,1).
        var current = TryGetCommonValue(row.Getter, out var value) ? value ?? new IwVector3d(1,1,1) : new IwVector3d(1,1,1);
        var dialog = new ColorDialogExtension(
            (parent?.Position.X ?? 0) + 30,
            (parent?.Position.Y ?? 0) + 30,
            $"{label} Color")
        {
            AllowFullOpen = true,
            AnyColor = true,
            SolidColorOnly = false,
            Color = IwColor.FromIwVector3dNormalized(current).ToSystemDrawing(),
            FullOpen = true,
            CustomColors = new int[256]
        };

        var owner = parent;
        var result = dialog.ShowDialog(owner);

        if (result == DialogResult.OK)
        {
            // The picked color is converted back into the vector form the setter expects.
            var color = dialog.Color.ToIwColor().ToVector3d();
            ApplyColorEdit(label, row, color);
        }
    }

    /// <summary>
    /// Opens a journal scope, captures before, writes every material, captures after, refreshes,
    /// and pushes the undo action. The label passed on gets " color" appended.
    /// </summary>
    private void ApplyColorEdit(string label, ColorRow row, IwVector3d? newValue)
    {
        if (!HasDefinitions || _refreshing) return;
        using var edit = DiagnosticMaterialJournal.Begin(_definitions, label);
        var before = CaptureProperty(row.PropertyKey);
        foreach (var definition in _definitions)
        {
            row.Setter(definition, newValue);
        }
        var after = CaptureProperty(row.PropertyKey);
        RefreshEditedMaterials();
        PushPropertyEdit($"{label} color", before, after);
        edit?.Complete();
    }

    /// <summary>
    /// Three states: a shared set color paints the swatch, a mix paints dim gray with a "Mixed
    /// values" tip, and a shared unset value paints white smoke with a "Not set" tip.
    /// </summary>
    private void RefreshColorRow(ColorRow row)
    {
        var hasCommon = TryGetCommonValue(row.Getter, out var value);
        row.PickButton.IsEnabled = HasDefinitions;
        // Clear is enabled when at least one selected material has an authored value for the row's
        // key.
        row.ClearButton.IsEnabled = HasDefinitions && row.AllowClear && _definitions.Any(definition => MaterialEditorValues.HasAuthoredValue(definition, row.PropertyKey));
        if (hasCommon && value.HasValue)
        {
            // The normalized vector is converted to an IwColor before its ARGB bytes build the
            // brush.
            var color = IwColor.FromIwVector3dNormalized(value.Value);
            row.Swatch.Background = new SolidColorBrush(Avalonia.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
            ToolTip.SetTip(row.Swatch, null);
        }
        else if (!hasCommon)
        {
            row.Swatch.Background = Brushes.DimGray;
            ToolTip.SetTip(row.Swatch, "Mixed values");
        }
        else
        {
            row.Swatch.Background = Brushes.WhiteSmoke;
            ToolTip.SetTip(row.Swatch, "Not set");
        }
    }

    /// <summary>
    /// The columns are label, slider (zero width when showSlider is false), a 90-pixel number box,
    /// Clear, and a trailing texture column. Several input gestures commit the value, and every one
    /// of them goes through ApplyScalarEdit.
    /// </summary>
    private void AddScalarRow(
        Panel target,
        string label,
        double increment,
        System.Func<IwMaterialDefinition, double?> getter,
        System.Action<IwMaterialDefinition, double?> setter,
        double? minimum = null,
        double? maximum = null,
        bool allowClear = true,
        string? toolTip = null,
        bool showSlider = true,
        string? helpKey = null,
        ScalarEditorKind editorKind = ScalarEditorKind.Number,
        bool roughnessPresets = false,
        bool reflectivenessPresets = false)
    {
        var grid = new Grid { Margin = new Avalonia.Thickness(0,0,0,4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = showSlider ? new GridLength(1, GridUnitType.Star) : new GridLength(0) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labelBlock = new TextBlock { Text = label, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap, [ToolTip.TipProperty] = toolTip };
        MaterialSettingHelp.Attach(labelBlock, helpKey);
        Grid.SetColumn(labelBlock, 0); grid.Children.Add(labelBlock);
        // editorKind only chooses which number box class parses the text. All of them share the
        // IWpfParsedNumberBox interface.
        IWpfParsedNumberBox numberBox = editorKind switch
        {
            ScalarEditorKind.Unit => new WpfParsedUnitNumberBox(),
            ScalarEditorKind.Angle => new WpfParsedAngleNumberBox(),
            ScalarEditorKind.Percent => new WpfParsedPercentNumberBox(),
            _ => new WpfParsedNumberBox()
        };
        // These bounds also feed LimitValue when an edit is applied.
        numberBox.Increment = increment; numberBox.Minimum = minimum; numberBox.Maximum = maximum;
        Control numberControl = (Control)numberBox; numberControl.Width = 82; numberControl.Margin = new Avalonia.Thickness(4,0,4,0); ToolTip.SetTip(numberControl, toolTip); Avalonia.Automation.AutomationProperties.SetName(numberControl, label);
        Grid.SetColumn(numberControl, 2); grid.Children.Add(numberControl);
        WpfParsedNumberSlider? slider = null;
        if (showSlider)
        {
            // The slider is bound to the number box, so both show the same value.
            slider = new WpfParsedNumberSlider { NumberBox = numberBox, Margin = new Avalonia.Thickness(6,0,4,0) };
            Avalonia.Automation.AutomationProperties.SetName(slider, label);
            Grid.SetColumn(slider, 1); grid.Children.Add(slider);
        }
        var clear = new Button { Content = "Clear", Width = 50, Height = 22, IsVisible = allowClear };
        Grid.SetColumn(clear, 3); grid.Children.Add(clear);
        AppendTextureColumn(grid, helpKey);
        target.Children.Add(grid);
        var row = new ScalarRow { NumberBox = numberBox, Slider = slider, ClearButton = clear, Getter = getter, Setter = setter, AllowClear = allowClear, PropertyKey = helpKey };
        // When enabled, a preset combo takes the slider column and the slider moves beside it.
        // Each item's Tag holds the numeric value from IwMaterialPresets.GetValue.
        if (roughnessPresets || reflectivenessPresets)
        {
            var presets = new ComboBox
            {
                Name = roughnessPresets ? "roughnessPresetComboBox" : "reflectivenessPresetComboBox",
                MinWidth = 155,
                Margin = new Avalonia.Thickness(6,0,4,0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                PlaceholderText = "Custom",
                ItemsSource = roughnessPresets
                    ? Enum.GetValues<IwMaterialRoughness>().Select(value => new ComboBoxItem { Content = IwMaterialPresets.GetDisplayName(value), Tag = IwMaterialPresets.GetValue(value) }).ToArray()
                    : Enum.GetValues<IwMaterialReflectiveness>().Select(value => new ComboBoxItem { Content = value == IwMaterialReflectiveness.Low ? "Low Reflectivity" : IwMaterialPresets.GetDisplayName(value), Tag = IwMaterialPresets.GetValue(value) }).ToArray()
            };
            Avalonia.Automation.AutomationProperties.SetName(presets, roughnessPresets ? "Roughness preset" : "Reflectiveness preset");
            ToolTip.SetTip(presets, roughnessPresets
                ? "Choose a roughness preset, then fine-tune the numeric value if needed."
                : "Choose a reflectiveness preset using the same IOR values as Quick Settings, then fine-tune the numeric value if needed.");
            row.Preset = presets;
            var presetHost = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Grid.SetColumn(presetHost, 1); presetHost.Children.Add(presets);
            // The slider is re-parented into the "Auto,*" host: the combo sits in the Auto column
            // and the slider fills the rest.
            if (slider != null) { grid.Children.Remove(slider); Grid.SetColumn(slider, 1); presetHost.Children.Add(slider); }
            grid.Children.Add(presetHost);
            // Picking a preset applies its stored number like any typed value. Refresh-driven
            // selection changes are ignored.
            presets.SelectionChanged += (_, _) =>
            {
                if (!_refreshing && presets.SelectedItem is ComboBoxItem { Tag: double scalar })
                    ApplyScalarEdit(label, row, scalar);
            };
        }
        // Several gestures can commit the same value. ApplyScalarEdit's unchanged check keeps the
        // repeats from adding extra undo entries.
        numberBox.EditorTextBox.LostFocus += (_, _) => CommitScalar();
        // handledEventsToo makes the Enter handler run even after another handler has marked the
        // key event handled.
        numberBox.EditorTextBox.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) CommitScalar(); }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        numberBox.IncreaseSpinnerButton.Click += (_, _) => CommitScalar(); numberBox.DecreaseSpinnerButton.Click += (_, _) => CommitScalar();
        // Pointer release and wheel events on the box also commit, catching changes that did not
        // come through typing.
        numberControl.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, _) => CommitScalar(), Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        numberControl.AddHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, (_, _) => CommitScalar(), Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        if (slider != null) slider.ValueCommitted += (_, e) => { if (!_refreshing) ApplyScalarEdit(label, row, e.NewValue); };
        void CommitScalar() { if (!_refreshing) ApplyScalarEdit(label, row, numberBox.Value); }
        // force makes Clear run even when the no-change check would skip it.
        clear.Click += (_, _) => ApplyScalarEdit(label, row, null, force: true);
        _scalarRows.Add(row);
    }

    /// <summary>
    /// Non-finite input reverts the display. Finite input is passed through the box's LimitValue. A
    /// value equal on every material only refreshes the row, and anything else is applied with
    /// undo.
    /// </summary>
    private void ApplyScalarEdit(string label, ScalarRow row, double? newValue, bool force = false)
    {
        if (!HasDefinitions || _refreshing) return;
        if (newValue.HasValue)
        {
            if (!double.IsFinite(newValue.Value)) { RefreshScalarRow(row); return; }
            newValue = row.NumberBox.LimitValue(newValue);
        }
        // Nullable double equality treats null as equal to null. If every material has 0.5 and 0.5
        // is committed, no undo entry is recorded.
        if (!force && _definitions.All(definition => row.Getter(definition) == newValue)) { RefreshScalarRow(row); return; }
        using var edit = DiagnosticMaterialJournal.Begin(_definitions, label);
        var before = CaptureProperty(row.PropertyKey);
        foreach (var definition in _definitions)
        {
            row.Setter(definition, newValue);
        }
        var after = CaptureProperty(row.PropertyKey);
        RefreshEditedMaterials();
        PushPropertyEdit(label, before, after);
        edit?.Complete();
    }

    /// <summary>
    /// Shows the shared value, or blank when values are mixed. A preset is matched within 1e-9, so
    /// computed values that differ only by rounding still select it.
    /// </summary>
    private void RefreshScalarRow(ScalarRow row)
    {
        var hasCommon = TryGetCommonValue(row.Getter, out var value);
        row.NumberBox.Value = hasCommon ? value : null;
        if (row.Preset != null)
        {
            // Setting SelectedItem raises SelectionChanged, and without this guard the preset
            // would be applied again as an edit.
            bool wasRefreshing = _refreshing;
            _refreshing = true;
            try
            {
                row.Preset.IsEnabled = HasDefinitions;
                // "Mixed" is shown only when several materials disagree. Otherwise an unmatched
                // value shows "Custom".
                row.Preset.PlaceholderText = IsEditingMultipleMaterials && !TryGetCommonValue(row.Getter, out _) ? "Mixed" : "Custom";
                row.Preset.SelectedItem = row.NumberBox.Value is not { } scalar ? null : row.Preset.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(item => item.Tag is double itemValue && Math.Abs(itemValue - scalar) < 1e-9);
            }
            finally { _refreshing = wasRefreshing; }
        }
        row.NumberBox.IsEnabled = HasDefinitions;
        // Clear is enabled only if some material has an authored value for this key.
        row.ClearButton.IsEnabled = HasDefinitions && row.AllowClear && _definitions.Any(definition => MaterialEditorValues.HasAuthoredValue(definition, row.PropertyKey));
    }

    /// <summary>
    /// A two-state check box. The separate true and false handlers mean an indeterminate state, set
    /// during a mixed refresh, triggers no edit.
    /// </summary>
    private void AddBooleanRow(Panel target, string label, System.Func<IwMaterialDefinition, bool> getter, System.Action<IwMaterialDefinition, bool> setter, string? helpKey = null)
    {
        var check = new CheckBox { Content = label, Margin = new Avalonia.Thickness(0,2,0,6) };
        MaterialSettingHelp.Attach(check, helpKey);
        target.Children.Add(check);
        var row = new BooleanRow { CheckBox = check, Getter = getter, Setter = setter, PropertyKey = helpKey };
        check.IsCheckedChanged += (_, _) => { if (check.IsChecked == true) ApplyBooleanEdit(label, row, true); };
        check.IsCheckedChanged += (_, _) => { if (check.IsChecked == false) ApplyBooleanEdit(label, row, false); };
        _booleanRows.Add(row);
    }

    /// <summary>
    /// Skips the edit when every material already has the new value. Otherwise it follows the
    /// shared journal, snapshot, set and push sequence.
    /// </summary>
    private void ApplyBooleanEdit(string label, BooleanRow row, bool newValue)
    {
        if (!HasDefinitions || _refreshing) return;
        if (_definitions.All(definition => row.Getter(definition) == newValue)) return;
        using var edit = DiagnosticMaterialJournal.Begin(_definitions, label);
        var before = CaptureProperty(row.PropertyKey);
        foreach (var definition in _definitions)
        {
            row.Setter(definition, newValue);
        }
        var after = CaptureProperty(row.PropertyKey);
        RefreshEditedMaterials();
        PushPropertyEdit(label, before, after);
        edit?.Complete();
    }

    /// <summary>
    /// The check box is three-state only for multiple materials, so disagreement shows as
    /// indeterminate. The guard stops the IsChecked write from triggering an edit.
    /// </summary>
    private void RefreshBooleanRow(BooleanRow row)
    {
        bool wasRefreshing = _refreshing;
        _refreshing = true;
        row.CheckBox.IsThreeState = IsEditingMultipleMaterials;
        row.CheckBox.IsChecked = TryGetCommonValue(row.Getter, out var value) ? value : null;
        row.CheckBox.IsEnabled = HasDefinitions;
        _refreshing = wasRefreshing;
    }

    /// <summary>
    /// Always three-state, because the null state is a real value that is written as "unset" on
    /// every material.
    /// </summary>
    private void AddNullableBooleanRow(Panel target, string label, System.Func<IwMaterialDefinition, bool?> getter, System.Action<IwMaterialDefinition, bool?> setter, string? helpKey = null)
    {
        var check = new CheckBox { Content = label, IsThreeState = true, Margin = new Avalonia.Thickness(0,2,0,6) };
        MaterialSettingHelp.Attach(check, helpKey);
        target.Children.Add(check);
        var row = new NullableBooleanRow { CheckBox = check, Getter = getter, Setter = setter, PropertyKey = helpKey };
        check.IsCheckedChanged += (_, _) => { if (check.IsChecked == true) ApplyNullableBooleanEdit(label, row, true); };
        check.IsCheckedChanged += (_, _) => { if (check.IsChecked == false) ApplyNullableBooleanEdit(label, row, false); };
        check.IsCheckedChanged += (_, _) => { if (check.IsChecked == null) ApplyNullableBooleanEdit(label, row, null); };
        _nullableBooleanRows.Add(row);
    }

    /// <summary>
    /// Skips the edit if every material already holds newValue, including when all are null.
    /// </summary>
    private void ApplyNullableBooleanEdit(string label, NullableBooleanRow row, bool? newValue)
    {
        if (!HasDefinitions || _refreshing || _definitions.All(definition => row.Getter(definition) == newValue)) return;
        using var edit = DiagnosticMaterialJournal.Begin(_definitions, label);
        var before = CaptureProperty(row.PropertyKey);
        foreach (var definition in _definitions)
        {
            row.Setter(definition, newValue);
        }
        var after = CaptureProperty(row.PropertyKey);
        RefreshEditedMaterials();
        PushPropertyEdit(label, before, after);
        edit?.Complete();
    }

    /// <summary>
    /// Both a mixed selection and a shared null value show as indeterminate.
    /// </summary>
    private void RefreshNullableBooleanRow(NullableBooleanRow row)
    {
        bool wasRefreshing = _refreshing; _refreshing = true;
        row.CheckBox.IsChecked = TryGetCommonValue(row.Getter, out var value) ? value : null;
        row.CheckBox.IsEnabled = HasDefinitions;
        _refreshing = wasRefreshing;
    }

    /// <summary>
    /// The items are the IwGltfAlphaMode values, with Opaque selected until the first refresh. The
    /// handler's snapshot key is the AlphaMode property name.
    /// </summary>
    private void AddAlphaModeRow(Panel target)
    {
        var grid = new Grid { Margin = new Avalonia.Thickness(0,0,0,4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        var label = new TextBlock { Text = "Alpha Mode", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        MaterialSettingHelp.Attach(label, "AlphaMode");
        grid.Children.Add(label);
        _alphaModeComboBox = new ComboBox { ItemsSource = Enum.GetValues<IwGltfAlphaMode>(), SelectedItem = IwGltfAlphaMode.Opaque };
        Grid.SetColumn(_alphaModeComboBox, 1); grid.Children.Add(_alphaModeComboBox);
        target.Children.Add(grid);
        _alphaModeComboBox.SelectionChanged += (_, _) =>
        {
            // Ignores refresh-driven changes and a null selection, which occurs when the selected
            // materials disagree.
            if (!HasDefinitions || _refreshing || _alphaModeComboBox.SelectedItem is not IwGltfAlphaMode newValue) return;
            if (_definitions.All(definition => definition.AlphaMode == newValue)) return;
            const string key = nameof(IwMaterialDefinition.AlphaMode);
            using var edit = DiagnosticMaterialJournal.Begin(_definitions, "Alpha mode");
            var before = CaptureProperty(key);
            foreach (var definition in _definitions) definition.AlphaMode = newValue;
            var after = CaptureProperty(key);
            RefreshEditedMaterials();
            PushPropertyEdit("Alpha mode", before, after);
            edit?.Complete();
        };
    }

    /// <summary>
    /// Produces one snapshot per selected material, in selection order. Undo depends on that order.
    /// </summary>
    private List<MaterialEditorValues.Snapshot> CaptureProperty(string? propertyKey) => _definitions.Select(definition => MaterialEditorValues.Capture(definition, propertyKey)).ToList();
    /// <summary>
    /// SetMaterials filters _definitions again here, so a material disposed in the meantime leaves
    /// the selection.
    /// </summary>
    private void RefreshEditedMaterials(IEnumerable<IwMaterialDefinition> notified = null)
    {
        // Refreshing before notifying means the controls show the new values before listeners
        // react and before the views repaint. The edited materials are notified unless others
        // are named.
        SetMaterials(_definitions);
        foreach (var definition in notified ?? _definitions) definition.NotifyChanged();
        Global.RepaintAllViews();
    }
    private void PushPropertyEdit(string label, IReadOnlyList<MaterialEditorValues.Snapshot> before, IReadOnlyList<MaterialEditorValues.Snapshot> after)
    {
        // Undo and redo restore the snapshots in their captured order and refresh whatever
        // selection is current, so the panel matches the restored values. The materials edited
        // at push time are the ones journaled and notified.
        var targets = _definitions.ToArray();
        // Each restore opens its own journal scope and notifies the original targets instead of
        // the current selection.
        void Restore(IReadOnlyList<MaterialEditorValues.Snapshot> snapshots)
        {
            using var edit = DiagnosticMaterialJournal.Begin(targets, label);
            for (int i = 0; i < snapshots.Count; i++) snapshots[i].Restore();
            RefreshEditedMaterials(targets);
            edit?.Complete();
        }
        // If no host callback is set, the edit stays applied but cannot be undone.
        PushAction?.Invoke(new MaterialEditAction(label, () => Restore(before), () => Restore(after)));
    }


    /// <summary>
    /// Adds a semibold heading with 10 pixels above it and 5 below.
    /// </summary>
    private static void AddSectionHeader(Panel target, string text) { target.Children.Add(new TextBlock { Text = text, FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Avalonia.Thickness(0,10,0,5) }); }
    /// <summary>
    /// The expander starts collapsed. Callers add rows to the returned inner panel, not to the
    /// expander.
    /// </summary>
    private static Panel AddCollapsedSection(Panel target, string text)
    {
        var rows = new StackPanel { Margin = new Avalonia.Thickness(0,5,0,0) };
        var expander = new Expander { Header = new TextBlock { Text = text, FontWeight = Avalonia.Media.FontWeight.SemiBold }, Content = rows, IsExpanded = false, Margin = new Avalonia.Thickness(0,10,0,0) };
        target.Children.Add(expander);
        return rows;
    }

    /// <summary>
    /// Always adds a 180-pixel column, with or without a button, so rows stay aligned. The button's
    /// PushAction lambda reads this control's PushAction when it runs, so a host callback assigned
    /// after construction still receives texture edits.
    /// </summary>
    private void AppendTextureColumn(Grid grid, string? helpKey)
    {
        int column = grid.ColumnDefinitions.Count;
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        foreach (var definition in IwMaterialSchema.TextureDefinitions)
        {
            // Only the first texture definition whose topic key equals helpKey gets a button.
            if (MaterialSettingHelp.TextureTopicKey(definition.Slot) != helpKey) continue;
            var button = new MaterialTextureButton(definition.Slot){ PushAction = action => PushAction?.Invoke(action) };
            Grid.SetColumn(button, column);
            grid.Children.Add(button);
            _textureButtons.Add(button);
            break;
        }
    }
    /// <summary>
    /// A label plus an optional texture button, with no value control or Clear button.
    /// </summary>
    private void AddTextureOnlyRow(Panel target, string label, string? helpKey)
    {
        var grid = new Grid { Margin = new Avalonia.Thickness(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var labelBlock = new TextBlock { Text = label, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        MaterialSettingHelp.Attach(labelBlock, helpKey);
        grid.Children.Add(labelBlock);
        AppendTextureColumn(grid, helpKey);
        target.Children.Add(grid);
    }

    /// <summary>
    /// In each row record, PropertyKey serves as the help topic, the snapshot key and the
    /// authored-value key. AllowClear gates the Clear button's enabled state.
    /// </summary>
    private sealed class ColorRow { public required Border Swatch; public required Button PickButton; public required Button ClearButton; public required System.Func<IwMaterialDefinition, IwVector3d?> Getter; public required System.Action<IwMaterialDefinition, IwVector3d?> Setter; public string? PropertyKey; public bool AllowClear; }
    private sealed class ScalarRow { public required IWpfParsedNumberBox NumberBox; public WpfParsedNumberSlider? Slider; public ComboBox? Preset; public required Button ClearButton; public required System.Func<IwMaterialDefinition, double?> Getter; public required System.Action<IwMaterialDefinition, double?> Setter; public bool AllowClear; public string? PropertyKey; }
    private sealed class BooleanRow { public required CheckBox CheckBox; public required System.Func<IwMaterialDefinition, bool> Getter; public required System.Action<IwMaterialDefinition, bool> Setter; public string? PropertyKey; }
    private sealed class NullableBooleanRow { public required CheckBox CheckBox; public required System.Func<IwMaterialDefinition, bool?> Getter; public required System.Action<IwMaterialDefinition, bool?> Setter; public string? PropertyKey; }
    /// <summary>
    /// Chooses the number box class that AddScalarRow creates.
    /// </summary>
    [Teltazo.SolidsSharp.Core.Persistence.PersistedEnum("psiw.avaloniaui.materialcolorreflectivityeditor.scalareditorkind")] private enum ScalarEditorKind { Number, Unit, Angle, Percent }
}
