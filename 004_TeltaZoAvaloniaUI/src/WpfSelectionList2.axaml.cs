/*
 * Shows one selection list of a command and forwards pointer and menu actions to that command,
 * which knows this list by its selection-list index. The constructor wires the list-level release
 * and hover handlers once, and the list box's container events hook per-item handlers onto each
 * item container when it is prepared and unhook them when it is cleared. Hovering an item finds
 * the item's position and reports hover start and finish. A left release makes this list the
 * active external selection, previews the selected entry and repaints all views.
 */
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System;

/// <summary>
/// Interaction logic for WpfSelectionList2.axaml
/// </summary>
public partial class WpfSelectionList2 : UserControl
{
    /// <summary>
    /// Set by AttachAvaloniaEvents so that a repeated call adds no second set of list-level
    /// handlers.
    /// </summary>
    bool avaloniaEventsAttached;
    AbstractTopLevelCommand myCommand;
    /// <summary>
    /// Position of this list among the command's selection lists; every call into myCommand passes
    /// it.
    /// </summary>
    int mySelectionListIndex;

    void AttachSelectionItem(Control item)
    {
        // Removing first keeps a container that is prepared again from holding each handler twice;
        // removing a handler that was never added does nothing.
        DetachSelectionItem(item);
        item.PointerEntered   += my_mouseEnterItem;
        item.PointerExited    += my_mouseLeaveItem;
        item.PointerReleased  += SelectionItemReleased;
    }

    void DetachSelectionItem(Control item)
    {
        item.PointerEntered   -= my_mouseEnterItem;
        item.PointerExited    -= my_mouseLeaveItem;
        item.PointerReleased  -= SelectionItemReleased;
    }

    /// <summary>
    /// Dispatches on the button that began the press. Marking the event handled keeps it from
    /// bubbling to the list box's own PointerReleased handler, so an item release is acted on once.
    /// </summary>
    void SelectionItemReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton == MouseButton.Left)
            my_leftMouseUpItem(sender, e);
        else if (e.InitialPressMouseButton == MouseButton.Right)
            my_rightMouseUpItem(sender, e);
        e.Handled = true;
    }

    /// <summary>
    /// These four forward routed menu events to the menu handlers below.
    /// </summary>
    void AvaloniaEvent1(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => menu_remove(sender, e);
    void AvaloniaEvent2(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => menu_remove_invalid(sender, e);
    void AvaloniaEvent3(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => menu_remove_all(sender, e);
    void AvaloniaEvent4(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => menu_deactivate_selection(sender, e);

    void AttachAvaloniaEvents()
    {
        if (avaloniaEventsAttached)
            return;
        avaloniaEventsAttached = true;

        // Releases outside any item container reach this handler; item releases are handled and
        // stopped by SelectionItemReleased.
        commandSelectionListBox.PointerReleased += (s, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Left)
                my_leftMouseUp(s, e);
            else if (e.InitialPressMouseButton == MouseButton.Right)
                my_rightMouseUp(s, e);
        };
        commandSelectionListBox.PointerEntered += my_mouseEnter;
        commandSelectionListBox.PointerExited += my_mouseLeave;

        // Items are hooked through container events rather than once, because the list box creates
        // and clears containers as items change.
        commandSelectionListBox.ContainerPrepared += (s, e) => AttachSelectionItem(e.Container);
        commandSelectionListBox.ContainerClearing += (s, e) => DetachSelectionItem(e.Container);
    }

    /// <param name="objWithParam">The object with parameter.</param>
    /// <param name="indexOfSelection">The index of selection.</param>
    public WpfSelectionList2(AbstractTopLevelCommand objWithParam, int indexOfSelection)
    {
        mySelectionListIndex = indexOfSelection;
        myCommand = objWithParam;
        InitializeComponent();
        AttachAvaloniaEvents();
    }

    /// <summary>
    /// Requires the command's AttachedUIComponent to be a WpfGroup whose Content is a StackPanel.
    /// Every WpfSelectionList2 among its children, or one nesting level down inside child
    /// StackPanels, gets the same colour: light green when the active index is 1, white otherwise.
    /// </summary>
    public void SetColoringAsActiveInActive()
    {
        int index = myCommand.GetActiveExternalSelectionIndex();

        foreach (Control control in ((myCommand.AttachedUIComponent as WpfGroup)!.Content
                     as StackPanel)!.Children)
        {
            if (control is WpfSelectionList2)
            {
                Border border = (control as WpfSelectionList2)!.myBorder;
                if (index == 1)
                    border.Background = Brushes.LightGreen;
                else
                    border.Background = Brushes.White;
            }

            if (control is StackPanel stackPanel)
                foreach (Control control2 in stackPanel.Children)
                {
                    if (control2 is WpfSelectionList2)
                    {
                        Border border = (control2 as WpfSelectionList2)!.myBorder;
                        if (index == 1)
                            border.Background = Brushes.LightGreen;
                        else
                            border.Background = Brushes.White;
                    }
                }
        }

        Global.RepaintAllViews();
    }

    void menu_remove_invalid(object? sender, RoutedEventArgs e)
    {
        myCommand.SelectionRemoveInvalid(mySelectionListIndex);
    }

    void menu_remove(object? sender, EventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, and that value is passed on as is.
        var activeIndex = commandSelectionListBox.SelectedIndex;
        myCommand.SelectionRemove(mySelectionListIndex, activeIndex);
    }

    void menu_deactivate_selection(object? sender, EventArgs e)
    {
        // -1 passed as the active index turns off the active external selection.
        myCommand.SetActiveExternalSelection(-1, false);
    }

    void menu_remove_all(object? sender, EventArgs e)
    {
        myCommand.SelectionRemoveAll(mySelectionListIndex);
    }

    void my_leftMouseUp(object? sender, PointerEventArgs args)
    {
        // The index is read before SetActiveExternalSelection so the preview uses the entry that
        // the user's click selected.
        int activeIndex = commandSelectionListBox.SelectedIndex;
        myCommand.SetActiveExternalSelection(mySelectionListIndex, false);
        myCommand.SelectionPreview(mySelectionListIndex, activeIndex);

        Global.RepaintAllViews();
    }

    void my_rightMouseUp(object? sender, PointerEventArgs args)
    {
        int activeIndex = commandSelectionListBox.SelectedIndex;
    }

    void my_mouseEnter(object? sender, PointerEventArgs args)
    {
    }


    void my_mouseLeave(object? sender, PointerEventArgs args)
    {
    }

    void my_leftMouseUpItem(object? sender, PointerEventArgs args)
    {
        int activeIndex = commandSelectionListBox.SelectedIndex;
        myCommand.SetActiveExternalSelection(mySelectionListIndex, false);
        myCommand.SelectionPreview(mySelectionListIndex, activeIndex);

        Global.RepaintAllViews();
    }


    void my_rightMouseUpItem(object? sender, PointerEventArgs args)
    {
        int activeIndex = commandSelectionListBox.SelectedIndex;
    }

    void my_mouseEnterItem(object? sender, PointerEventArgs args)
    {
        // Resolve the hovered item by matching its DataContext against the list's items.
        if (sender is not ListBoxItem lbi)
        {
            IwAssert.Fails();
            return;
        }

        // Items are compared by reference with the container's DataContext. The match position
        // becomes the item index: for the third item, count ends at 2. If nothing matches, no
        // hover call is made.
        int count = 0;
        foreach (var item in commandSelectionListBox.Items)
            if (item == lbi.DataContext)
            {
                myCommand.SelectionHoverStart(mySelectionListIndex, count);
                break;
            }
            else
                ++count;
    }

    void my_mouseLeaveItem(object? sender, PointerEventArgs args)
    {
        if (sender is not ListBoxItem lbi)
        {
            IwAssert.Fails();
            return;
        }

        // Uses the same search as my_mouseEnterItem, so the finish call gets the same index as the
        // start call for the same item.
        int count = 0;
        foreach (var item in commandSelectionListBox.Items)
            if (item == lbi.DataContext)
            {
                myCommand.SelectionHoverFinish(mySelectionListIndex, count);
                break;
            }
            else
                ++count;
    }
}
