/*
 * SetMaterial stores the shown definition and refreshes the label, tooltip and enabled state. A
 * click opens the picker for this slot, and if a different map comes back, Apply writes it inside
 * a journal edit and repaints every view. The same Apply is then reused by the undo and redo
 * closures.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Texture column of a material editor row: shows the file of one texture slot and opens
/// <see cref="MaterialTexturePickerWindow"/> to choose or remove it. Each change is pushed as an
/// undoable <see cref="MaterialEditAction"/>. Without a material (none or several selected) the
/// button is disabled.
/// </summary>
public sealed class MaterialTextureButton : Button
{
    private readonly IwMaterialTextureSlot _slot;
    private IwMaterialDefinition? _definition;

    public Action<MaterialEditAction>? PushAction { get; set; }

    protected override Type StyleKeyOverride => typeof(Button);

    public MaterialTextureButton(IwMaterialTextureSlot slot)
    {
        _slot = slot;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Click += OnClick;
        // Starts disabled with the placeholder label until a material is assigned.
        SetMaterial(null);
    }

    public void SetMaterial(IwMaterialDefinition? definition)
    {
        _definition = definition;
        IsEnabled = definition != null;
        ShowTexture(definition?.GetTexture(_slot));
    }

    private void ShowTexture(IwTextureMap? texture)
    {
        string? fileName = texture?.FileName;
        // A blank or whitespace name shows the placeholder; otherwise only the file part of the
        // path is shown, while the tooltip keeps the full path.
        Content = string.IsNullOrWhiteSpace(fileName) ? "No texture" : Path.GetFileName(fileName);
        ToolTip.SetTip(this, fileName);
    }

    private void OnClick(object? sender, RoutedEventArgs e)
    {
        // Copied to a local so the undo and redo closures keep editing this definition even after
        // SetMaterial replaces the field.
        IwMaterialDefinition? definition = _definition;
        if (definition == null || definition.IsDisposed)
            return;
        IwTextureMap? before = definition.GetTexture(_slot);
        var picker = new MaterialTexturePickerWindow(_slot, before);
        // Cancelling, or choosing the same map instance (compared by reference), records no
        // action.
        if (picker.ShowDialog() != true || ReferenceEquals(picker.SelectedTexture, before))
            return;
        IwTextureMap? after = picker.SelectedTexture;
        string label = IwMaterialSchema.GetTextureDefinition(_slot).DisplayName + " texture";
        Apply(definition, after, label);
        PushAction?.Invoke(new MaterialEditAction(label, () => Apply(definition, before, label), () => Apply(definition, after, label)));
    }

    private void Apply(IwMaterialDefinition definition, IwTextureMap? texture, string label)
    {
        using var edit = DiagnosticMaterialJournal.Begin(new[] { definition }, label);
        definition.SetTexture(_slot, texture);
        definition.NotifyChanged();
        // The label is refreshed only while the edited definition is still the one shown, so
        // undoing on an earlier material leaves this button's text alone.
        if (ReferenceEquals(definition, _definition))
            ShowTexture(texture);
        Global.RepaintAllViews();
        edit?.Complete();
    }
}
