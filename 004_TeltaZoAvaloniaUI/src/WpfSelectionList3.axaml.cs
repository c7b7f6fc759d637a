/*
 * Binds a list box to one external selection slot of a top-level command and turns pointer and
 * menu actions into calls on that command. Handlers for the list box are attached once, and
 * handlers for each item container are attached when the container is prepared and detached when
 * it is cleared. Item hover reports the hovered item's position, and a left release activates this
 * slot and previews the selected item. SetColoringAsActiveInActive recolors every sibling list in
 * the command's group panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System;

namespace Teltazo.AvaloniaUI
{
    // Control for External Selection List
    public partial class WpfSelectionList3 : UserControl
    {
        /// <summary>
        /// Set on the first AttachAvaloniaEvents call so the list box handlers are never subscribed
        /// twice for one instance.
        /// </summary>
        private bool avaloniaEventsAttached;

        /// <summary>
        /// Null when the parameterless constructor is used, so any handler that reaches the command
        /// needs the two-argument constructor.
        /// </summary>
        private AbstractTopLevelCommand myCommand;

        private int mySelectionListIndex;

        private void AttachSelectionItem(Control item)
        {
            // Detaching first keeps a prepared container that is prepared again from getting
            // duplicate handlers. Removing a handler that was never added does nothing.
            DetachSelectionItem(item);
            item.PointerEntered += my_mouseEnterItem;
            item.PointerExited += my_mouseLeaveItem;
            item.PointerReleased += SelectionItemReleased;
        }

        private void DetachSelectionItem(Control item)
        {
            item.PointerEntered -= my_mouseEnterItem;
            item.PointerExited -= my_mouseLeaveItem;
            item.PointerReleased -= SelectionItemReleased;
        }

        /// <summary>
        /// Dispatches on the button that started the press. Marking the event handled stops it from
        /// bubbling to the list box's own release handler, which would otherwise run the preview a
        /// second time.
        /// </summary>
        private void SelectionItemReleased(object sender, PointerReleasedEventArgs e)
        {
            if (e.InitialPressMouseButton == MouseButton.Left)
            {
                my_leftMouseUpItem(sender, e);
            }
            else if (e.InitialPressMouseButton == MouseButton.Right)
            {
                my_rightMouseUpItem(sender, e);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Each of these four forwards one menu action to the matching remove or deactivate method.
        /// </summary>
        private void AvaloniaEvent1(object sender, RoutedEventArgs e)
        {
            menu_remove(sender, e);
        }

        private void AvaloniaEvent2(object sender, RoutedEventArgs e)
        {
            menu_remove_invalid(sender, e);
        }

        private void AvaloniaEvent3(object sender, RoutedEventArgs e)
        {
            menu_remove_all(sender, e);
        }

        private void AvaloniaEvent4(object sender, RoutedEventArgs e)
        {
            menu_deactivate_selection(sender, e);
        }

        private void AttachAvaloniaEvents()
        {
            if (avaloniaEventsAttached)
            {
                return;
            }

            avaloniaEventsAttached = true;
            commandSelectionListBox.PointerReleased += delegate (object s, PointerReleasedEventArgs e)
            {
                if (e.InitialPressMouseButton == MouseButton.Left)
                {
                    my_leftMouseUp(s, e);
                }
                else if (e.InitialPressMouseButton == MouseButton.Right)
                {
                    my_rightMouseUp(s, e);
                }
            };
            commandSelectionListBox.PointerEntered += my_mouseEnter;
            commandSelectionListBox.PointerExited += my_mouseLeave;
            // Containers can be realized and cleared many times while the list scrolls, so the
            // item handlers follow each container's lifetime.
            commandSelectionListBox.ContainerPrepared += delegate (object s, ContainerPreparedEventArgs e)
            {
                AttachSelectionItem(e.Container);
            };
            commandSelectionListBox.ContainerClearing += delegate (object s, ContainerClearingEventArgs e)
            {
                DetachSelectionItem(e.Container);
            };
        }

        /// <summary>
        /// The markup loader's constructor: a list not yet tied to a command.
        /// </summary>
        public WpfSelectionList3()
        {
            InitializeComponent();
            AttachAvaloniaEvents();
        }

        public WpfSelectionList3(AbstractTopLevelCommand objWithParam, int indexOfSelection)
        {
            mySelectionListIndex = indexOfSelection;
            myCommand = objWithParam;
            InitializeComponent();
            AttachAvaloniaEvents();
        }

        /// <summary>
        /// Needs the command's AttachedUIComponent to be a WpfGroup whose Content is a StackPanel.
        /// Lists are found directly in that panel or one StackPanel deeper. Each found list gets
        /// the same color: LightGreen when the active index equals 2, otherwise White.
        /// </summary>
        public void SetColoringAsActiveInActive()
        {
            int num = myCommand.GetActiveExternalSelectionIndex();
            Avalonia.Collections.AvaloniaList<Control> avaloniaList = (((WpfGroup)myCommand.AttachedUIComponent).Content as StackPanel).Children;
		    foreach (Control item in avaloniaList)
		    {
			    if (item is WpfSelectionList3)
			    {
				    Border myBorder = ((WpfSelectionList3)item).myBorder;
				    if (num == 2)
				    {
					    myBorder.Background = Brushes.LightGreen;
				    }
				    else
				    {
					    myBorder.Background = Brushes.White;
				    }
			    }

			    StackPanel stackPanel = item as StackPanel;
			    if (stackPanel == null)
			    {
				    continue;
			    }

                foreach (Control child in stackPanel.Children)
                {
				    if (child is WpfSelectionList3)
				    {
					    Border myBorder2 = ((WpfSelectionList3)child).myBorder;
					    if (num == 2)
					    {
						    myBorder2.Background = Brushes.LightGreen;
					    }
					    else
					    {
						    myBorder2.Background = Brushes.White;
					    }
				    }
                }
		    }

		    // Repaints after recoloring so the views match the new state.
		    Global.RepaintAllViews();
        }

        private void menu_remove_invalid(object sender, RoutedEventArgs e)
        {
            myCommand.SelectionRemoveInvalid(mySelectionListIndex);
        }

        private void menu_remove(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and that value is passed to the
            // command unchanged.
            int selectedIndex = commandSelectionListBox.SelectedIndex;
            myCommand.SelectionRemove(mySelectionListIndex, selectedIndex);
        }

        private void menu_remove_all(object sender, EventArgs e)
        {
            myCommand.SelectionRemoveAll(mySelectionListIndex);
        }

        private void menu_deactivate_selection(object sender, EventArgs e)
        {
            // An index of -1 clears the active external selection for
            // the whole command, not only for this list.
            myCommand.SetActiveExternalSelection(-1, false);
        }

        private void my_leftMouseUp(object sender, PointerEventArgs args)
        {
            // The selected index is read first. The slot is made active before the preview, so the
            // preview runs against this list.
            int selectedIndex = commandSelectionListBox.SelectedIndex;
            myCommand.SetActiveExternalSelection(mySelectionListIndex, false);
            myCommand.SelectionPreview(mySelectionListIndex, selectedIndex);
            Global.RepaintAllViews();
        }

        private void my_rightMouseUp(object sender, PointerEventArgs args)
        {
            // The index is read and discarded, so a right release has no effect here.
            _ = commandSelectionListBox.SelectedIndex;
        }

        private void my_mouseEnter(object sender, PointerEventArgs args)
        {
        }

        private void my_mouseLeave(object sender, PointerEventArgs args)
        {
        }

        private void my_leftMouseUpItem(object sender, PointerEventArgs args)
        {
            int selectedIndex = commandSelectionListBox.SelectedIndex;
            myCommand.SetActiveExternalSelection(mySelectionListIndex, false);
            myCommand.SelectionPreview(mySelectionListIndex, selectedIndex);
            Global.RepaintAllViews();
        }

        private void my_rightMouseUpItem(object sender, PointerEventArgs args)
        {
            _ = commandSelectionListBox.SelectedIndex;
        }

        /// <summary>
        /// Finds the hovered item's position by comparing each entry in Items with the container's
        /// DataContext by reference. For example, with items [a, b, c] and b hovered, num reaches 1
        /// and SelectionHoverStart(slot, 1) is called. If no entry matches, no hover call is made.
        /// </summary>
        private void my_mouseEnterItem(object sender, PointerEventArgs args)
        {
            if (!(sender is ListBoxItem listBoxItem))
            {
                IwAssert.Fails();
                return;
            }
            int num = 0;
            foreach (object item in commandSelectionListBox.Items)
            {
                if (item == listBoxItem.DataContext)
                {
                    myCommand.SelectionHoverStart(mySelectionListIndex, num);
                    break;
                }

                num++;
            }
        }

        private void my_mouseLeaveItem(object sender, PointerEventArgs args)
        {
            // Same reference search as hover start, so the finish call reports the same position
            // that the start call reported for that item.
            if (!(sender is ListBoxItem listBoxItem))
            {
                IwAssert.Fails();
                return;
            }
            int num = 0;
            foreach (object item in commandSelectionListBox.Items)
            {
                if (item == listBoxItem.DataContext)
                {
                    myCommand.SelectionHoverFinish(mySelectionListIndex, num);
                    break;
                }

                num++;
            }
        }
    }
}
