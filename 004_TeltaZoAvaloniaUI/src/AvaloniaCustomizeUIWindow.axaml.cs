/*
 * Builds code-defined templates for tab controls and tab headers, describes the nodes of a ribbon
 * layout tree editor, and starts drag-and-drop of ribbon items from that tree. Each
 * RibbonEditorNode pairs a level kind with the tab, group, row or item definition it stands for.
 * The pointer-moved handler reads the drag fields dragStartItem, dragStartPoint and
 * ribbonDragPress. Once the left button is held and the pointer has moved far enough, it clears
 * the start item and hands the item's id to a move drag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using SolidWorks.Interop.swconst;

namespace Teltazo.AvaloniaUI;

public partial class CustomizeUIWindow : ApplicationWindow
{
    /// <summary>
    /// The four levels a node in the ribbon layout tree can stand for, from tab down to a single
    /// item.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.customizeuiwindow.ribboneditornodekind")]
    private enum RibbonEditorNodeKind
    {
        Tab,
        Group,
        Row,
        Item
    }

    /// <summary>
    /// Kind says which level the node is, and the matching definition property holds that level's
    /// object; every property is nullable and init-only, so unused ones stay null.
    /// </summary>
    private sealed class RibbonEditorNode
    {
        public RibbonEditorNodeKind Kind { get; init; }
        public RibbonTabDefinition? Tab { get; init; }
        public RibbonGroupDefinition? Group { get; init; }
        public RibbonControlRowDefinition? Row { get; init; }
        public RibbonItemDefinition? Item { get; init; }
        public List<RibbonControlRowDefinition>? Rows { get; init; }
    }

    /// <summary>
    /// One shared template instance; each TabControl that applies it calls BuildTabControlTemplate
    /// to get its own visual tree.
    /// </summary>
    private static readonly FuncControlTemplate<TabControl> TabControlTemplate = new(BuildTabControlTemplate);

    private static readonly FuncControlTemplate<HeaderedContentControl> TabItemTemplate = new(BuildTabItemTemplate);

    /// <summary>
    /// Header strip in the Auto row, bordered selected-content area in the star row. Both
    /// presenters are registered under their PART_ names so the TabControl can find them.
    /// </summary>
    private static Control BuildTabControlTemplate(TabControl tabControl, INameScope scope)
    {
        var grid = new Grid
        {
            UseLayoutRounding = true,
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        KeyboardNavigation.SetTabNavigation(grid, KeyboardNavigationMode.Local);

        // ZIndex 1 draws the header strip above the content border where the two meet.
        var itemsPresenter = new ItemsPresenter
        {
            Name = "PART_ItemsPresenter",
            Margin = new Thickness(2, 2, 2, 0),
            ZIndex = 1,
            TabIndex = 1
        };
        scope.Register("PART_ItemsPresenter", itemsPresenter);
        Grid.SetRow(itemsPresenter, 0);
        // Forwards the control's ItemsPanel, so a panel set on the TabControl still lays out the
        // headers.
        itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
        grid.Children.Add(itemsPresenter);

        var border = new Border();
        Grid.SetRow(border, 1);
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        grid.Children.Add(border);

        var contentPresenter = new ContentPresenter { Name = "PART_SelectedContentHost" };
        scope.Register("PART_SelectedContentHost", contentPresenter);
        // Shows the selected tab's content with that tab's content template.
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(TabControl.SelectedContentProperty));
        contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(TabControl.SelectedContentTemplateProperty));
        contentPresenter.Bind(Layoutable.UseLayoutRoundingProperty, new TemplateBinding(Layoutable.UseLayoutRoundingProperty));
        border.Child = contentPresenter;

        return grid;
    }

    /// <summary>
    /// Header-only template: one named border whose presenter shows the item's Header rather than
    /// its Content.
    /// </summary>
    private static Control BuildTabItemTemplate(HeaderedContentControl item, INameScope scope)
    {
        var headerBorder = new Border { Name = "HeaderBorder" };
        scope.Register("HeaderBorder", headerBorder);
        headerBorder.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        headerBorder.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        headerBorder.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        headerBorder.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        // Lets an access key marked in the header text work.
        var contentPresenter = new ContentPresenter { RecognizesAccessKey = true };
        contentPresenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        contentPresenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
        contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty));
        headerBorder.Child = contentPresenter;

        return headerBorder;
    }

    private async void RibbonLayoutTree_PointerMoved(object? sender, PointerEventArgs e)
    {
        // Only movement with the left button held can start a drag; any other move returns at
        // once.
        if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
            return;

        // Only a node wrapping an item whose Kind equals the enum's default value can be dragged;
        // tab, group and row nodes, and items of other kinds, are ignored.
        if (dragStartItem?.Tag is not RibbonEditorNode node || node.Item == null || node.Item.Kind != default)
            return;

        var position = e.GetPosition(RibbonLayoutTree);
        // The drag starts once either axis reaches its system minimum. For example, with both
        // minimums at 4, a move of 3 across and 2 down is still treated as a click.
        if (Math.Abs(position.X - dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        // DoDragDropAsync needs the press that began the gesture, so without it no drag starts.
        if (ribbonDragPress == null)
            return;

        // Cleared before the await, so later move events fail the check above and cannot start a
        // second drag.
        dragStartItem = null;

        var data = new DataTransfer();
        // The payload is only the item's Id string, under the RibbonItemDragFormat key.
        data.Add(DataTransferItem.Create<string>(RibbonItemDragFormat, node.Item.Id));
        await DragDrop.DoDragDropAsync(ribbonDragPress, data, DragDropEffects.Move);
    }
}
