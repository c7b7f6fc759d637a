/*
 * A user control that shows one of a command's numbered selection lists and turns pointer and menu
 * events into calls on that command, always passing mySelectionListIndex to say which list is
 * meant. It is set up either by the two-argument constructor or by the parameterless constructor
 * followed by SetCommand. Both paths call AttachAvaloniaEvents, which wires the list-box handlers
 * once. Per-item handlers are added as the list box prepares item containers and removed as it
 * clears them. The hover handlers find an item's position by matching its DataContext by reference
 * against the list's Items.
 */
using System;
using Teltazo.VPGATopLevelObjects;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for WpfSelectionList.xaml
    /// </summary>
    public partial class WpfSelectionList : UserControl
    {

        AbstractTopLevelCommand myCommand = null;
        /// <summary>
        /// Says which of the command's selection lists this control shows. It stays 0 when the
        /// parameterless constructor and SetCommand are used.
        /// </summary>
        int mySelectionListIndex = 0;

        /// <summary>
        /// Both the constructor and SetCommand call AttachAvaloniaEvents, and SetCommand may run
        /// repeatedly. Without this flag the list-box handlers would be added again each time, and
        /// one release would preview the selection several times.
        /// </summary>
        private bool avaloniaEventsAttached;

        private void AttachSelectionItem(Control item)
        {
            // Detaching first keeps a container that is prepared again from getting a second set
            // of handlers. Removing a delegate that was never added does nothing.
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
        /// The press button decides the handler. Marking the release handled stops it bubbling to
        /// the list box's own PointerReleased handler, so one click previews once.
        /// </summary>
        private void SelectionItemReleased(object sender, Avalonia.Input.PointerReleasedEventArgs e)
        {
            if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left)
            {
                my_leftMouseUpItem(sender, e);
            }
            else if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Right)
            {
                my_rightMouseUpItem(sender, e);
            }
            e.Handled = true;
        }

        /// <summary>
        /// These four adapters forward routed events to the matching menu handlers below.
        /// </summary>
        private void AvaloniaEvent1(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            menu_remove(sender, e);
        }

        private void AvaloniaEvent2(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            menu_remove_invalid(sender, e);
        }

        private void AvaloniaEvent3(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            menu_remove_all(sender, e);
        }

        private void AvaloniaEvent4(object sender, Avalonia.Interactivity.RoutedEventArgs e)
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
            commandSelectionListBox.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left)
                {
                    my_leftMouseUp(_, e);
                }
                else if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Right)
                {
                    my_rightMouseUp(_, e);
                }
            };
            commandSelectionListBox.PointerEntered += my_mouseEnter;
            commandSelectionListBox.PointerExited += my_mouseLeave;
            // These two handlers keep the per-item handlers in step with the containers the list
            // box creates and recycles.
            commandSelectionListBox.ContainerPrepared += (_, e) => AttachSelectionItem(e.Container);
            commandSelectionListBox.ContainerClearing += (_, e) => DetachSelectionItem(e.Container);
        }

        public WpfSelectionList()
        {
        }
		
        public WpfSelectionList(AbstractTopLevelCommand objWithParam, int indexOfSelection)
        {
            mySelectionListIndex = indexOfSelection;
            this.myCommand = objWithParam;
            InitializeComponent(); 
            AttachAvaloniaEvents();
            // Only list index 3 is bound here, and only when the command is a Brep command. In
            // every other case this constructor sets no ItemsSource.
            if ( indexOfSelection == 3)
            {
                AbstractTopLevelBrepCommand cmd = objWithParam as AbstractTopLevelBrepCommand;
                if (cmd != null)
                {
                    // Setting Source to the command resolves the path against it rather than
                    // against DataContext.
                    this.commandSelectionListBox.Bind(
                        Avalonia.Controls.ItemsControl.ItemsSourceProperty,
                        new Avalonia.Data.Binding("BooleanTargetSelector.Items") { Source = cmd });
                }
            }
        }

        public void SetCommand(AbstractTopLevelCommand command)
        {
            this.myCommand = command;
            // The markup is built on the first call only: the parameterless constructor never
            // initializes the component, and a reused panel hands its list each new command.
            if (commandSelectionListBox == null)
                InitializeComponent();
            AttachAvaloniaEvents();
            // Bindings inside the list box then resolve against the command.
            this.commandSelectionListBox.DataContext = command;
            command.AttachedUIComponent = AbstractUIComponent.GetUIGroup(this.myCommand);
        }

        public void SetColoringAsActiveInActive()
        {
            if (myCommand == null)
                return;
            // For example, if the active external selection index is 2 and this list is 2, the
            // border turns LightGreen; any other value makes it White.
            if (myCommand.GetActiveExternalSelectionIndex() == this.mySelectionListIndex)
            { myBorder.Background = Avalonia.Media.Brushes.LightGreen; }
            else
                myBorder.Background = Avalonia.Media.Brushes.White;
        }

        void menu_remove(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and it is passed on unchanged.
            int indx = this.commandSelectionListBox.SelectedIndex;
            myCommand.SelectionRemove(mySelectionListIndex, indx);
        }

        void menu_remove_all (object sender, EventArgs e)
        {
            myCommand.SelectionRemoveAll(mySelectionListIndex);
        }

        void menu_deactivate_selection(object sender, EventArgs e)
        {
            // This passes -1 rather than this list's index, whichever list's menu raised it.
            myCommand.SetActiveExternalSelection(-1, false);
        }
        void my_leftMouseUp(object sender, PointerEventArgs args)
        {
            int indx = this.commandSelectionListBox.SelectedIndex;
            // This list is made active before its selected entry is previewed, and all views are
            // then repainted so the preview shows.
            myCommand.SetActiveExternalSelection(mySelectionListIndex, false);
            myCommand.SelectionPreview(mySelectionListIndex, indx);
            Global.RepaintAllViews();
        }

        void my_rightMouseUp(object sender, PointerEventArgs args)
        {
            int indx = this.commandSelectionListBox.SelectedIndex;
            
        }

        void my_mouseEnter(object sender, PointerEventArgs args)
        {
        }

        void my_mouseLeave(object sender, PointerEventArgs args)
        {
        }

        /// <summary>
        /// The same steps as my_leftMouseUp, but raised from an item container rather than from the
        /// list box.
        /// </summary>
        void my_leftMouseUpItem(object sender, PointerEventArgs args)
        {
            int indx = this.commandSelectionListBox.SelectedIndex;
            myCommand.SetActiveExternalSelection(mySelectionListIndex, false);
            myCommand.SelectionPreview(mySelectionListIndex, indx);
            Global.RepaintAllViews();
        }

        void my_rightMouseUpItem(object sender, PointerEventArgs args)
        {
            int indx = this.commandSelectionListBox.SelectedIndex;

        }

        void my_mouseEnterItem(object sender, PointerEventArgs args)
        {
            // Only containers get this handler, so the sender is expected to be a ListBoxItem.
            // Anything else fails the assertion and is ignored.
            ListBoxItem item = sender as ListBoxItem;
            if (item == null)
            {
                IwAssert.Fails();
                return;
            }
            // The index is found by walking Items; for example, the third item gives idx 2. If
            // nothing matches by reference, no hover call is made.
            int idx = 0;
            foreach (var itmListBox in this.commandSelectionListBox.Items)
            {
                if (Object.ReferenceEquals(itmListBox, item.DataContext))
                {
                    myCommand.SelectionHoverStart(mySelectionListIndex, idx);
                    break;
                }
                idx += 1;
            }
        }

        void my_mouseLeaveItem(object sender, PointerEventArgs args)
        {
            // This mirrors my_mouseEnterItem, ending the hover that SelectionHoverStart began for
            // the same index.
            ListBoxItem item = sender as ListBoxItem;
            if (item == null)
            {
                IwAssert.Fails();
                return;
            }
            int idx = 0;
            foreach (var itmListBox in this.commandSelectionListBox.Items)
            {
                if (Object.ReferenceEquals(itmListBox, item.DataContext))
                {
                    myCommand.SelectionHoverFinish(mySelectionListIndex, idx);
                    break;
                }
                idx += 1;
            }
        }

        void menu_remove_invalid(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Works on the whole list, so the current SelectedIndex is not read.
            myCommand.SelectionRemoveInvalid(mySelectionListIndex);
        }

    }
}
