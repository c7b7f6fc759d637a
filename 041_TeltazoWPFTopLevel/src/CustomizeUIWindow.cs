/*
 * Edits the per-mode user-interface customization: toolbar rows, context-menu rows and keyboard
 * shortcuts. The combo box picks a mode, and LoadDialogsFromContainer rebuilds all three list
 * views from that mode's CustomizationOfContext. While doing so it records, for every toolbar and
 * context-menu list item, the zero-based row and slot it stands for. The add, remove and move
 * handlers read that map through the list's SelectedIndex, change the model directly, then call
 * LoadDialogsFromContainer again so the lists and the map match the model before the next edit.
 * Commands are picked in a separate window whose Closed event does the insertion, and the
 * customization is saved when this window closes.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WPFCustomizeUIWindow.xaml
    /// </summary>
    public partial class CustomizeUIWindow : Window
    {
        public static RibbonCommand selectedCommand = null;

        /// <summary>
        /// Builds the window, places it where the framework's UI callback says a new window should
        /// go, and fills the mode list when a context is open. With no open context, no container
        /// event is hooked and the mode combo box gets no items.
        /// </summary>
        public CustomizeUIWindow()
        {
            // DataContext is set before InitializeComponent, so XAML bindings to this window's
            // properties resolve against it from the start.
            this.DataContext = this;

            InitializeComponent();
            this.Left = Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.NewWindowLeft();
            this.Top = Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.NewWindowTop();
            if (Context != null)
            {
                Context.GraphicObjContainer.ContainerChanged += ContainerChanged;
                // This first load runs while SelectedContextIndex is still 0, so it shows the
                // customization of context type 0.
                LoadDialogsFromContainer();

                ContextNames = new ObservableCollection<string>();
                string[] names = Enum.GetNames(typeof(CustomizationUIContextType));

                // The position of each label is what later gets cast to
                // CustomizationUIContextType, so this order has to follow that enum's numeric
                // values; the labels themselves are display text only.
                ContextNames.Add("All Modes");
                ContextNames.Add("Object Selection Mode");
                ContextNames.Add("Object(s) are Selected Mode");
                ContextNames.Add("SubD Editing Mode");
                ContextNames.Add("SubD Reverse Engineering Mode");
                ContextNames.Add("Brep Editing Mode");
                ContextNames.Add("Mesh Editing Mode");

                this.ContextNamesCB.ItemsSource = ContextNames;
                // Index 3 is the fourth label, "SubD Editing Mode". If
                // ContextName_SelectionChanged is attached to this combo box, the assignment
                // raises it, which copies the index and reloads the lists for that mode.
                this.ContextNamesCB.SelectedIndex = 3;
            }
        }

        /// <summary>
        /// Reads the globally open context on every access, so it can return null whenever no
        /// context is open.
        /// </summary>
        public PlatformContext Context { get { return VPGATopLevelObjects.Global.OpenContext; } }
        private int Current { get; set; }
        /// <summary>
        /// When true, container-change notifications do not reload the lists; ResetContainer still
        /// reloads them.
        /// </summary>
        public bool UpdatingDisabled { get; set; }
        public ObservableCollection<string> CustomizationNames { get; set; }
        public int SelectedCustomizationIndex { get; set; }
        public ObservableCollection<string> ContextNames { get; set; }
        public int SelectedContextIndex { get; set; }
        public ObservableCollection<string> KeyboardNames { get; set; }
        public int SelectedKeyboardIndex { get; set; }

        /// <summary>
        /// ToolBarRowIndices and ToolBarColIndices run in parallel with the toolbar list's items,
        /// with one entry per item, and both are rebuilt on every load. The row is zero-based and
        /// the column is the zero-based slot, or -1 for a "Row n:" header. For toolbars [[A,B],[C]]
        /// the items are header, A, B, header, C, the rows are 0,0,0,1,1 and the columns are
        /// -1,0,1,-1,0.
        /// </summary>
        public IwTArray<int> ToolBarRowIndices { get; set; }
        public IwTArray<int> ToolBarColIndices { get; set; }
        /// <summary>
        /// The context-menu counterparts of the toolbar index arrays, built the same way from
        /// ContextMenus.
        /// </summary>
        public IwTArray<int> ContextMenuRowIndices { get; set; }
        public IwTArray<int> ContextMenuColIndices { get; set; }

        /// <summary>
        /// Handler for the context's container-changed event. Its bool argument is ignored, and a
        /// reload happens only when updating is not disabled.
        /// </summary>
        public void ContainerChanged(bool nothing)
        {
            if (!UpdatingDisabled)
            {
                LoadDialogsFromContainer();
            }
        }

        /// <summary>
        /// Forces a full rebuild of the three lists regardless of UpdatingDisabled.
        /// </summary>
        public void ResetContainer()
        {
            LoadDialogsFromContainer();
        }

        public void SelectionChangeHandler()
        {
            if (UpdatingDisabled)
                return;

        }

        /// <summary>
        /// Builds one keyboard-list row: the key text in a fixed 50-wide column, then the command's
        /// small icon if it has one, then "label - description".
        /// </summary>
        public ListViewItem CreateFromKeybaoardShortcut(KeyBoardShortcutCommand kbc)
        {
            // The command is found by its stored name. An unknown name, or a command that is not a
            // RibbonCommand, falls back to a plain row that shows just that name.
            RibbonCommand command = VPGASubObjectCommands.GlobalFramework.UICallback.GetCommandByName(kbc.CommandName) as RibbonCommand;
            if (command == null)
            {
                ListViewItem missingLi = new ListViewItem();
                TextBlock missingText = new TextBlock();
                missingText.Text = kbc.CommandName;
                missingLi.Content = missingText;
                return missingLi;
            }
            ImageSource imageSource = command.ImageSourceSmall;
            Image imageContent = new Image();

            imageContent.Source = imageSource;
            imageContent.RenderSize = new Size(24, 24);

            string strName = command.Name;
            string strLabel = command.Label;
            object description = command.ScreenTipDescription;
            string strCommand = command.ToString();

            TextBlock textContent = new TextBlock();
            // The description is an object and is joined through its string form; a null
            // description leaves just "label - ".
            textContent.Text = strLabel + @" - " + description;
            textContent.Margin = new Thickness(5, 5, 5, 0);

            TextBlock keyContent = new TextBlock();
            StringBuilder sb = new StringBuilder();
            // Only the Ctrl modifier is rendered. A shortcut with IsControl set shows "Ctrl-"
            // followed by the key's ToString, while an Alt flag stored in the shortcut does not
            // appear here.
            if ( kbc.IsControl)
            {
                sb.Append("Ctrl-");
            }
            sb.Append(kbc.PressedKey.ToString());
            keyContent.Text = sb.ToString();

            keyContent.Margin = new Thickness(5, 5, 5, 0);
            keyContent.Width = 50;

            StackPanel sp = new StackPanel();
            sp.Height = 24;
            sp.Children.Add(keyContent);
            // The Image element is added only when the command has a small icon, so rows without
            // one start the text right after the key column.
            if (imageSource != null)
            {
                sp.Children.Add(imageContent);
            }
            sp.Children.Add(textContent);
            sp.Orientation = Orientation.Horizontal;
            sp.Margin = new Thickness(1);

            ListViewItem li = new ListViewItem();
            li.Content = sp;
            li.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            li.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;

            return li;
        }

        /// <summary>
        /// Builds a toolbar or context-menu row as "Slot n:", then the optional icon, then "label -
        /// description". The command must be non-null, since its members are read without a check;
        /// LoadDialogsFromContainer calls this only after its null test.
        /// </summary>
        public ListViewItem CreateFromCommandWithSlot(RibbonCommand command, int slot)
        {
            ImageSource imageSource = command.ImageSourceSmall;
            Image imageContent = new Image();

            imageContent.Source = imageSource;
            imageContent.RenderSize = new Size(24, 24);

            string strName = command.Name;
            string strLabel = command.Label;
            object description = command.ScreenTipDescription;
            string strCommand = command.ToString();

            TextBlock textContent = new TextBlock();
            textContent.Text = strLabel + @" - " + description;
            textContent.Margin = new Thickness(5, 5, 5, 0);

            TextBlock slotNumber = new TextBlock();
            slotNumber.Text = @"Slot " + slot + @":";
            slotNumber.Margin = new Thickness(5, 5, 5, 0);

            StackPanel sp = new StackPanel();
            sp.Height = 24;
            sp.Children.Add(slotNumber);
            if (imageSource != null)
            {
                sp.Children.Add(imageContent);
            }
            sp.Children.Add(textContent);
            sp.Orientation = Orientation.Horizontal;
            sp.Margin = new Thickness(1);

            ListViewItem li = new ListViewItem();
            li.Content = sp;
            li.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            li.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            
            return li;
        }

        /// <summary>
        /// Rebuilds the keyboard, toolbar and context-menu lists for the mode in
        /// SelectedContextIndex. It also rebuilds the row and column maps that the edit handlers
        /// rely on.
        /// </summary>
        public void LoadDialogsFromContainer()
        {
            // The selected combo-box index is cast straight to the enum, which is why the label
            // order in the constructor matters.
            CustomizationUIContextType contextType = (CustomizationUIContextType) SelectedContextIndex;
            CustomizationOfContext contextCustomization = CustomizeUI.GetSingleton.GetCustomizationForContext(contextType);

            // All three lists are cleared first, so the new item indexes start at 0 and line up
            // with the freshly built index arrays.
            toolbarCommands.Items.Clear();
            contextMenuCommands.Items.Clear();
            keyboardCommands.Items.Clear();

            KeyboardNames = new ObservableCollection<string>();
            if (contextCustomization != null)
            {
                // Shortcuts are added in list order, so the keyboard list's SelectedIndex is also
                // the index into KeyboardShortCuts; RemoveKey_Click and SetKey_Click depend on
                // this.
                foreach (KeyBoardShortcutCommand kbc in contextCustomization.KeyboardShortCuts)
                {
                    ListViewItem li = CreateFromKeybaoardShortcut(kbc);
                    keyboardCommands.Items.Add(li);
                }
            }

            if (contextCustomization != null)
            {
                int row = 1;

                // The previous index arrays are disposed before being replaced, because IwTArray
                // instances are disposed explicitly here rather than just dropped.
                if (ToolBarRowIndices != null)
                    ToolBarRowIndices.Dispose();
                if (ToolBarColIndices != null)
                    ToolBarColIndices.Dispose();
                ToolBarRowIndices = new IwTArray<int>();
                ToolBarColIndices = new IwTArray<int>();

                foreach (IwTArray<string> toolbarSimpleNames in contextCustomization.ToolBars)
                {
                    // The header item gets its row and column -1, which marks "whole row" for
                    // remove and move.
                    ToolBarRowIndices.Add(row-1);
                    ToolBarColIndices.Add(-1);

                    ListViewItem li = new ListViewItem();
                    TextBlock rowNumber = new TextBlock();
                    rowNumber.Text = @"Row " + row + @":";
                    li.Content = rowNumber;
                    toolbarCommands.Items.Add(li);
                    int slot = 1;
                    // Each name adds exactly one list item and one row/column pair, whether or not
                    // the command is found. This keeps the arrays the same length as the list's
                    // items.
                    foreach (string simpleName in toolbarSimpleNames)
                    {
                        ToolBarRowIndices.Add(row-1);
                        ToolBarColIndices.Add(slot - 1);

                        RibbonCommand command = VPGASubObjectCommands.GlobalFramework.UICallback.GetCommandByName(simpleName) as RibbonCommand;
                        if (command != null)
                        {
                            // The slot counter advances on both branches, so a missing command
                            // still uses its slot number and later slots keep their real
                            // positions.
                            ListViewItem commandLi = CreateFromCommandWithSlot(command, slot++);
                            toolbarCommands.Items.Add(commandLi);
                        }
                        else
                        {
                            // Names with no matching RibbonCommand are shown as "Slot n: name"
                            // text, so stale entries stay visible and can be selected and removed.
                            ListViewItem missingLi = new ListViewItem();
                            TextBlock missingText = new TextBlock();
                            missingText.Text = @"Slot " + slot++ + @": " + simpleName;
                            missingLi.Content = missingText;
                            toolbarCommands.Items.Add(missingLi);
                        }
                    }
                    row++;
                }

                if (ContextMenuRowIndices != null)
                    ContextMenuRowIndices.Dispose();
                if (ContextMenuColIndices != null)
                    ContextMenuColIndices.Dispose();
                ContextMenuRowIndices = new IwTArray<int>();
                ContextMenuColIndices = new IwTArray<int>();
                // Row numbering restarts for the context-menu list, which has its own index
                // arrays.
                row = 1;

                foreach (IwTArray<string> contextMenuCommandNames in contextCustomization.ContextMenus)
                {
                    ContextMenuRowIndices.Add(row - 1);
                    ContextMenuColIndices.Add(-1);

                    ListViewItem li = new ListViewItem();
                    TextBlock rowNumber = new TextBlock();
                    rowNumber.Text = @"Row " + row + @":";
                    li.Content = rowNumber;
                    contextMenuCommands.Items.Add(li);
                    int slot = 1;
                    foreach (string cmName in contextMenuCommandNames)
                    {
                        ContextMenuRowIndices.Add(row - 1);
                        ContextMenuColIndices.Add(slot - 1);

                        RibbonCommand command = VPGASubObjectCommands.GlobalFramework.UICallback.GetCommandByName(cmName) as RibbonCommand;
                        if (command != null)
                        {
                            ListViewItem commandLi = CreateFromCommandWithSlot(command, slot++);
                            contextMenuCommands.Items.Add(commandLi);
                        }
                        else
                        {
                            ListViewItem missingLi = new ListViewItem();
                            TextBlock missingText = new TextBlock();
                            missingText.Text = @"Slot " + slot++ + @": " + cmName;
                            missingLi.Content = missingText;
                            contextMenuCommands.Items.Add(missingLi);
                        }
                    }
                    row++;
                }
            }
            else
            {
                // With no customization for this mode, placeholder texts are shown instead. The
                // index arrays are not rebuilt in this branch, and the keyboard list stays empty.
                ListViewItem li = new ListViewItem();
                TextBlock noToolbar = new TextBlock();
                noToolbar.Text = @"No toolbar defined in this context.";
                li.Content = noToolbar;
                toolbarCommands.Items.Add(li);

                ListViewItem li2 = new ListViewItem();
                TextBlock noContextMenu = new TextBlock();
                noContextMenu.Text = @"No context menu defined in this context.";
                li2.Content = noContextMenu;
                contextMenuCommands.Items.Add(li2);
            }
        }

        /// <summary>
        /// Inserts a command binding into a list kept ordered by case-insensitive label. It goes
        /// before the first existing entry whose lowercased label compares greater, so equal labels
        /// keep their insertion order. Bindings whose command is not a RibbonCommand, or whose
        /// label is null, are silently not inserted.
        /// </summary>
        private void AddSorted(IwTArray<CommandBinding> sortedFilteredCommandBindings, CommandBinding cbToInsert)
        {
            int insertAt = sortedFilteredCommandBindings.Size;
            RibbonCommand rcToInsert = cbToInsert.Command as RibbonCommand;
            if (rcToInsert == null)
                return;
            if (rcToInsert.Label == null)
                return;
            string insertString = rcToInsert.Label.ToLowerInvariant();
            // For existing labels "copy" and "paste", inserting "Move" compares "move" first with
            // "copy" (greater) and then with "paste" (less), so it goes in at index 1. If no label
            // is greater, insertAt stays at Size and the binding is appended.
            for ( int i=0; i<sortedFilteredCommandBindings.Size; i++ )
            {
                RibbonCommand rc = sortedFilteredCommandBindings[i].Command as RibbonCommand;
                // Existing entries that are not RibbonCommands are skipped in the comparison, but
                // they still hold their positions in the list.
                if ( rc != null )
                {
                    string strLabel = rc.Label.ToLowerInvariant();

                    int res = String.Compare(insertString, strLabel);
                    if (res < 0)
                    {
                        insertAt = i;
                        break;
                    }
                }
            }
            sortedFilteredCommandBindings.InsertAt(insertAt, cbToInsert);
        }

        /// <summary>
        /// Builds a row that also shows the command's internal name, as "label - ( name )
        /// description", with an optional icon and a one-unit border.
        /// </summary>
        private ListViewItem CreateFromCommand(RibbonCommand command)
        {
            ImageSource imageSource = command.ImageSourceSmall;
            Image imageContent = new Image();

            imageContent.Source = imageSource;
            imageContent.RenderSize = new Size(24, 24);

            string strName = command.Name;
            string strLabel = command.Label;
            object description = command.ScreenTipDescription;
            string strCommand = command.ToString();

            TextBlock textContent = new TextBlock();
            textContent.Text = strLabel + @" - ( " + strName + @" ) " + description;
            textContent.Margin = new Thickness(5, 5, 5, 0);

            StackPanel sp = new StackPanel();
            sp.Height = 24;
            if (imageSource != null)
            {
                sp.Children.Add(imageContent);
            }
            sp.Children.Add(textContent);
            sp.Orientation = Orientation.Horizontal;
            sp.Margin = new Thickness(1);

            ListViewItem li = new ListViewItem();
            li.Content = sp;

            li.BorderThickness = new Thickness(1);
            li.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            li.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            return li;
        }

        /// <summary>
        /// Search only triggers a full reload of the lists for the current mode.
        /// </summary>
        private void Search_Click(object sender, RoutedEventArgs e)
        {
            LoadDialogsFromContainer();
        }


        /// <summary>
        /// Returns the value of the first entry in the item's Resources dictionary, cast to
        /// RibbonCommand. The item must carry at least one resource; otherwise MoveNext returns
        /// false and reading the enumerator's Key throws. A non-command value makes the cast throw.
        /// </summary>
        private RibbonCommand GetCommandFromTVItem(ListViewItem itm)
        {
            System.Collections.IDictionaryEnumerator enumerator = itm.Resources.GetEnumerator();
            enumerator.MoveNext();
            object key = enumerator.Key;
            object val = enumerator.Value;
            RibbonCommand cmd = (RibbonCommand)enumerator.Value; 
            return cmd;
        }

        private void ContextName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is stored before reloading because LoadDialogsFromContainer reads
            // SelectedContextIndex, not the combo box.
            this.SelectedContextIndex = this.ContextNamesCB.SelectedIndex;
            LoadDialogsFromContainer();
        }

        private void SaveCustomizations_Click(object sender, RoutedEventArgs e)
        {
            // Runs the "save as" path of CustomizeUI, then stops the save button from taking
            // keyboard focus.
            CustomizeUI.SaveAsUICustomization();
            this.SaveButton.Focusable = false;
        }

        private void LoadCustomizations_Click(object sender, RoutedEventArgs e)
        {
            // After loading a customization the lists are rebuilt, so they show the loaded model
            // rather than the old items.
            CustomizeUI.LoadUICustomization();
            this.SaveButton.Focusable = false;
            LoadDialogsFromContainer();
        }
        private void ClearCustomizations_Click(object sender, RoutedEventArgs e)
        {
            CustomizeUI.ClearUICustomization();
            LoadDialogsFromContainer();
        }

        /// <summary>
        /// Removes the selected toolbar entry. A header (column -1) removes the whole row with all
        /// its commands; any other item removes just that command from its row.
        /// </summary>
        private void RemoveTB_Click(object sender, RoutedEventArgs e)
        {
            CustomizationUIContextType contextType = (CustomizationUIContextType)SelectedContextIndex;
            CustomizationOfContext contextCustomization = CustomizeUI.GetSingleton.GetCustomizationForContext(contextType);

            if (contextCustomization == null || toolbarCommands.SelectedIndex < 0)
                return;
            // These lookups rely on the index arrays from the most recent load, which is why every
            // edit ends by reloading.
            int insertAtRow = ToolBarRowIndices[toolbarCommands.SelectedIndex];
            int insertAtCol = ToolBarColIndices[toolbarCommands.SelectedIndex];

            if ( insertAtCol < 0 )
            {
                contextCustomization.ToolBars.RemoveAt(insertAtRow);
            }
            else
            {
                contextCustomization.ToolBars[insertAtRow].RemoveAt(insertAtCol);
            }
            LoadDialogsFromContainer();
        }

        /// <summary>
        /// Runs when the command picker closes, and appends each picked command's name to the last
        /// toolbar row.
        /// </summary>
        private void AddTBClose(object sender, EventArgs e)
        {
            CustomizeUISelectCommandWindow csc = sender as CustomizeUISelectCommandWindow;
            CustomizationUIContextType contextType = (CustomizationUIContextType)SelectedContextIndex;
            CustomizationOfContext contextCustomization = CustomizeUI.GetSingleton.GetCustomizationForContext(contextType);

            if (contextCustomization == null)
                return;

            foreach ( RibbonCommand cmd in csc.SelectedCommands)
            {
                string simpleName = cmd.Name;
                IwTArray<String> barToInsert = contextCustomization.ToolBars.Size > 0 ? contextCustomization.ToolBars.LastElement : null;
                // A new row is started when there are no rows yet or the last row already holds 8
                // commands. For example, with 7 in the last row and 3 picked, the first fills it
                // to 8 and the other two start a new row.
                if ( barToInsert == null || barToInsert.Size >= 8 )    // each row of toolbar can have up to 8 commands
                {
                    barToInsert = new IwTArray<string>();
                    contextCustomization.ToolBars.Add(barToInsert);
                }
                barToInsert.Add(simpleName);
            }

            LoadDialogsFromContainer();

            // Scrolls to the last item so the newly appended commands are in view.
            if (toolbarCommands.Items.Count > 0)
                toolbarCommands.ScrollIntoView(toolbarCommands.Items[toolbarCommands.Items.Count-1]);
        }

        /// <summary>
        /// The picker is shown modelessly, so its result is only applied in AddTBClose once it
        /// closes. Owner keeps the picker tied to this window.
        /// </summary>
        private void AddTB_Click(object sender, RoutedEventArgs e)
        {
            CustomizeUISelectCommandWindow csc = new CustomizeUISelectCommandWindow();
            csc.Closed += AddTBClose;
            csc.Owner = this;
            csc.Show();
        }

        /// <summary>
        /// Moves the selected toolbar item one step up. A header moves its whole row; slot 0 moves
        /// the command to the end of the previous row; any other slot swaps with its left
        /// neighbour. newSelection is adjusted so that, after the reload, the moved command stays
        /// selected.
        /// </summary>
        private void UpTB_Click(object sender, RoutedEventArgs e)
        {
            CustomizationUIContextType contextType = (CustomizationUIContextType)SelectedContextIndex;
            CustomizationOfContext contextCustomization = CustomizeUI.GetSingleton.GetCustomizationForContext(contextType);
 
            if (contextCustomization == null || toolbarCommands.SelectedIndex < 0)
                return;

            int newSelection = toolbarCommands.SelectedIndex;

            int insertAtRow = ToolBarRowIndices[toolbarCommands.SelectedIndex];
            int insertAtCol = ToolBarColIndices[toolbarCommands.SelectedIndex];

            if (insertAtCol < 0)
            {
                // If ReverseArray's end bound is one past the last entry it reverses, the range
                // from r-1 to r+1 swaps row r with the row above it. The selection is then
                // cleared, which also disables the move buttons. The first row's header cannot
                // move up.
                if ( insertAtRow > 0 )
                {
                    contextCustomization.ToolBars.ReverseArray(insertAtRow-1, insertAtRow+1);
                    newSelection = -1;
                }
            }
            else if ( insertAtCol == 0 )
            {
                // Move first command of current toolbar to end of prior toolbar
                if (insertAtRow > 0)
                {
                    // One step back is needed because the current row's header sat between the
                    // command and the previous row. For example, with rows [A,B] and [C,D], C at
                    // item 4 ends up at item 3 in [A,B,C].
                    newSelection--;
                    IwTArray<String> barPrior = contextCustomization.ToolBars[insertAtRow-1];
                    IwTArray<String> barCurrent = contextCustomization.ToolBars[insertAtRow];
                    string toMove2 = null;
                    if (barPrior.Size == 8)
                    {
                        newSelection--;
                        toMove2 = barPrior.LastElement;
                        barPrior.RemoveLast();
                    }
                    barPrior.Add(barCurrent[0]);
                    barCurrent.RemoveFirst();
                    if ( toMove2 != null )
                    {
                        barCurrent.InsertAt(0, toMove2);
                    }
                    else
                    {
                        // If the current row became empty and nothing was swapped in, the row is
                        // deleted so no empty header is left behind.
                        if ( barCurrent.Size == 0 )
                        {
                            contextCustomization.ToolBars.RemoveAt(insertAtRow);
                        }
                    }
                }
            }
            else
            {
                // Within a row, the range from col-1 to col+1 is reversed to swap the command with
                // its left neighbour. The selection follows it one item up.
                contextCustomization.ToolBars[insertAtRow].ReverseArray(insertAtCol-1, insertAtCol + 1);
                newSelection--;
            }

            LoadDialogsFromContainer();
            toolbarCommands.SelectedIndex = newSelection;
        }

        /// <summary>
        /// Moves the selected toolbar item one step down. A header swaps its row with the next one;
        /// the last command of a row moves to the front of the next row, or into a new row when it
        /// is the last row; any other command swaps with its right neighbour.
        /// </summary>
        private void DownTB_Click(object sender, RoutedEventArgs e)
        {
            CustomizationUIContextType contextType = (CustomizationUIContextType)SelectedContextIndex;
            CustomizationOfContext contextCustomization = CustomizeUI.GetSingleton.GetCustomizationForContext(contextType);

            if (contextCustomization == null || toolbarCommands.SelectedIndex < 0)
                return;

            int newSelection = toolbarCommands.SelectedIndex;

            int insertAtRow = ToolBarRowIndices[toolbarCommands.SelectedIndex];
            int insertAtCol = ToolBarColIndices[toolbarCommands.SelectedIndex];

            if (insertAtCol < 0)
            {
                // The last row's header cannot move down; for the others, the range from r to r+2
                // is reversed and the selection is cleared.
                if ( insertAtRow < contextCustomization.ToolBars.Size-1 )
                {
                    contextCustomization.ToolBars.ReverseArray(insertAtRow, insertAtRow+2);
                    newSelection = -1;
                }
            }
            else
            {
                // Move last command of current toolbar to beginning of next toolbar
                int rowSize = contextCustomization.ToolBars[insertAtRow].Size;
                if ( insertAtCol == rowSize-1 )
                {
                    if (insertAtRow < contextCustomization.ToolBars.Size - 1)
                    {
                        // The next row's header now sits before the moved command, hence +1. For
                        // example, with rows [A,B] and [C], B at item 2 becomes item 3 in [B,C].
                        newSelection++;
                        IwTArray<String> barNext = contextCustomization.ToolBars[insertAtRow+1];
                        IwTArray<String> barCurrent = contextCustomization.ToolBars[insertAtRow];
                        string toMove2 = null;
                        // A full next row passes its first command back to the end of the current
                        // row so it stays at 8, which adds one more item before the moved command.
                        // Unlike the upward move, a current row left empty here is kept as an
                        // empty row.
                        if (barNext.Size == 8)
                        {
                            newSelection++;
                            toMove2 = barNext.FirstElement;
                            barNext.RemoveFirst();
                        }
                        barNext.InsertAt(0, barCurrent.LastElement);
                        barCurrent.RemoveLast();
                        if (toMove2 != null)
                        {
                            barCurrent.Add(toMove2);
                        }
                    }
                    else if ( insertAtCol > 0 )
                    {
                        // In the last row, the last command moves into a new row of its own at the
                        // end. A command that is alone in the last row (column 0) does not move.
                        IwTArray<String> barCurrent = contextCustomization.ToolBars[insertAtRow];
                        IwTArray<String> barNext = new IwTArray<string>();
                        barNext.Add(barCurrent.LastElement);
                        barCurrent.RemoveLast();
                        contextCustomization.ToolBars.Add(barNext);
                    }
                }
                else
                {
                    // The range from col to col+2 is reversed, swapping the command with its right
                    // neighbour, and the selection follows it one item down.
                    contextCustomization.ToolBars[insertAtRow].ReverseArray(insertAtCol, insertAtCol + 2);
                    newSelection++;
                }
            }

            LoadDialogsFromContainer();
            toolbarCommands.SelectedIndex = newSelection;
        }

        /// <summary>
        /// Remove, Up and Down are enabled only while a toolbar item is selected, which keeps their
        /// handlers from working on index -1.
        /// </summary>
        private void toolbarCommands_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (toolbarCommands.SelectedIndex < 0)
            {
                RemoveTBButton.IsEnabled = false;
                UpTBButton.IsEnabled = false;
                DownTBButton.IsEnabled = false;
            }
            else
            {
                RemoveTBButton.IsEnabled = true;
                UpTBButton.IsEnabled = true;
                DownTBButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Closing the window always saves the customization through the plain save path, not the
        /// "save as" one.
        /// </summary>
        private void myCustomizeUI_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CustomizeUI.SaveUICustomization();
        }

        /// <summary>
        /// Enables the context-menu edit buttons only while an item is selected.
        /// </summary>
        private void contextMenuCommands_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (contextMenuCommands.SelectedIndex < 0)
            {
                RemoveCMButton.IsEnabled = false;
                UpCMButton.IsEnabled = false;
                DownCMButton.IsEnabled = false;
            }
            else
            {
                RemoveCMButton.IsEnabled = true;
                UpCMButton.IsEnabled = true;
                DownCMButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Context-menu counterpart of RemoveTB_Click, using the context-menu index arrays: column
        /// -1 removes the whole row, any other item removes that command.
        /// </summary>
        private void RemoveCM_Click(object sender, RoutedEventArgs e)
        {
            CustomizationUIContextType contextType = (CustomizationUIContextType)SelectedContextIndex;
            CustomizationOfContext contextCustomization = CustomizeUI.GetSingleton.GetCustomizationForContext(contextType);

            if (contextCustomization == null || contextMenuCommands.SelectedIndex < 0)
                return;
            int insertAtRow = ContextMenuRowIndices[contextMenuCommands.SelectedIndex];
            int insertAtCol = ContextMenuColIndices[contextMenuCommands.SelectedIndex];

            if (insertAtCol < 0)
            {
                contextCustomization.ContextMenus.RemoveAt(insertAtRow);
            }
            else
            {
                contextCustomization.ContextMenus[insertAtRow].RemoveAt(insertAtCol);
            }
            LoadDialogsFromContainer();
        }

        /// <summary>
        /// Appends the picked commands to the last context-menu row, opening a new row when there
        /// is none or the last one holds 8.
        /// </summary>
        private void AddCMClose(object sender, EventArgs e)
        {
            CustomizeUISelectCommandWindow csc = sender as CustomizeUISelectCommandWindow;
            CustomizationUIContextType contextType = (CustomizationUIContextType)SelectedContextIndex;
            CustomizationOfContext contextCustomization = CustomizeUI.GetSingleton.GetCustomizationForContext(contextType);

            if (contextCustomization == null)
                return;

            foreach (RibbonCommand cmd in csc.SelectedCommands)
            {
                string simpleName = cmd.Name;
                IwTArray<String> barToInsert = contextCustomization.ContextMenus.Size > 0 ? contextCustomization.ContextMenus.LastElement : null;
                if (barToInsert == null || barToInsert.Size >= 8)    // each row of context menu can have up to 8 commands
                {
                    barToInsert = new IwTArray<string>();
                    contextCustomization.ContextMenus.Add(barToInsert);
                }
                barToInsert.Add(simpleName);
            }

            LoadDialogsFromContainer();

            // Scrolls the newly appended items into view at the end of the context-menu list.
            contextMenuCommands.ScrollIntoView(contextMenuCommands.Items[contextMenuCommands.Items.Count - 1]);
        }

        /// <summary>
        /// Opens the command picker modelessly; AddCMClose applies the choice when it closes.
        /// </summary>
        private void AddCM_Click(object sender, RoutedEventArgs e)
        {
            CustomizeUISelectCommandWindow csc = new CustomizeUISelectCommandWindow();
            csc.Closed += AddCMClose;
            csc.Owner = this;
            csc.Show();
        }

        /// <summary>
        /// Context-menu counterpart of UpTB_Click, with the same header, first-slot and swap cases
        /// and the same adjustments to the selection.
        /// </summary>
        private void UpCM_Click(object sender, RoutedEventArgs e)
        {
            CustomizationUIContextType contextType = (CustomizationUIContextType)SelectedContextIndex;
            CustomizationOfContext contextCustomization = CustomizeUI.GetSingleton.GetCustomizationForContext(contextType);

            if (contextCustomization == null || contextMenuCommands.SelectedIndex < 0)
                return;

            int newSelection = contextMenuCommands.SelectedIndex;

            int insertAtRow =  ContextMenuRowIndices[contextMenuCommands.SelectedIndex];
            int insertAtCol =  ContextMenuColIndices[contextMenuCommands.SelectedIndex];

            if (insertAtCol < 0)
            {
                if (insertAtRow > 0)
                {
                    contextCustomization.ContextMenus.ReverseArray(insertAtRow - 1, insertAtRow + 1);
                    newSelection = -1;
                }
            }
            else if (insertAtCol == 0)
            {
                // Move first command of current contextMenu to end of prior contextMenu
                if (insertAtRow > 0)
                {
                    newSelection--;
                    IwTArray<String> barPrior = contextCustomization.ContextMenus[insertAtRow - 1];
                    IwTArray<String> barCurrent = contextCustomization.ContextMenus[insertAtRow];
                    string toMove2 = null;
                    // A full previous menu row keeps 8 entries by sending its last command to the
                    // front of the current row, which puts the moved command one further item
                    // back.
                    if (barPrior.Size == 8)
                    {
                        toMove2 = barPrior.LastElement;
                        barPrior.RemoveLast();
                        newSelection--;
                    }
                    barPrior.Add(barCurrent[0]);
                    barCurrent.RemoveFirst();
                    if (toMove2 != null)
                    {
                        barCurrent.InsertAt(0, toMove2);
                    }
                    else
                    {
                        // A current row emptied by the move is removed from ContextMenus.
                        if (barCurrent.Size == 0)
                        {
                            contextCustomization.ContextMenus.RemoveAt(insertAtRow);
                        }
                    }
                }
            }
            else
            {
                contextCustomization.ContextMenus[insertAtRow].ReverseArray(insertAtCol - 1, insertAtCol + 1);
                newSelection--;
            }

            LoadDialogsFromContainer();
            contextMenuCommands.SelectedIndex = newSelection;
        }

        /// <summary>
        /// Context-menu counterpart of DownTB_Click: a header swaps rows, a row's last command
        /// moves to the next row or to a new last row, and any other command swaps right.
        /// </summary>
        private void DownCM_Click(object sender, RoutedEventArgs e)
        {
            CustomizationUIContextType contextType = (CustomizationUIContextType)SelectedContextIndex;
            CustomizationOfContext contextCustomization = CustomizeUI.GetSingleton.GetCustomizationForContext(contextType);

            if (contextCustomization == null || contextMenuCommands.SelectedIndex < 0)
                return;

            int newSelection = contextMenuCommands.SelectedIndex;

            int insertAtRow = ContextMenuRowIndices[contextMenuCommands.SelectedIndex];
            int insertAtCol = ContextMenuColIndices[contextMenuCommands.SelectedIndex];

            if (insertAtCol < 0)
            {
                if (insertAtRow < contextCustomization.ContextMenus.Size - 1)
                {
                    contextCustomization.ContextMenus.ReverseArray(insertAtRow, insertAtRow + 2);
                    newSelection = -1;
                }
            }
            else
            {
                // Move last command of current context menu to beginning of next context menu
                int rowSize = contextCustomization.ContextMenus[insertAtRow].Size;
                if (insertAtCol == rowSize - 1)
                {
                    if (insertAtRow < contextCustomization.ContextMenus.Size - 1)
                    {
                        newSelection++;
                        IwTArray<String> barNext = contextCustomization.ContextMenus[insertAtRow + 1];
                        IwTArray<String> barCurrent = contextCustomization.ContextMenus[insertAtRow];
                        string toMove2 = null;
                        // When the next row is full, its first command goes back to the end of the
                        // current row, and the selection moves down one more item.
                        if (barNext.Size == 8)
                        {
                            newSelection++;
                            toMove2 = barNext.FirstElement;
                            barNext.RemoveFirst();
                        }
                        barNext.InsertAt(0, barCurrent.LastElement);
                        barCurrent.RemoveLast();
                        if (toMove2 != null)
                        {
                            barCurrent.Add(toMove2);
                        }
                    }
                    else if (insertAtCol > 0)
                    {
                        // The last command of the final row is split into a new row, but only if
                        // it is not alone there.
                        IwTArray<String> barCurrent = contextCustomization.ContextMenus[insertAtRow];
                        IwTArray<String> barNext = new IwTArray<string>();
                        barNext.Add(barCurrent.LastElement);
                        barCurrent.RemoveLast();
                        contextCustomization.ContextMenus.Add(barNext);
                    }
                }
                else
                {
                    contextCustomization.ContextMenus[insertAtRow].ReverseArray(insertAtCol, insertAtCol + 2);
                    newSelection++;
                }
            }

            LoadDialogsFromContainer();
            contextMenuCommands.SelectedIndex = newSelection;
        }

        /// <summary>
        /// Remove and Change for shortcuts are enabled only while a keyboard entry is selected.
        /// </summary>
        private void keyCommands_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (keyboardCommands.SelectedIndex < 0)
            {
                RemoveKeyButton.IsEnabled = false;
                ChangeKeyButton.IsEnabled = false;
            }
            else
            {
                RemoveKeyButton.IsEnabled = true;
                ChangeKeyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// For each command picked, asks for a key combination in a modal InputShortcutKey dialog,
        /// one command after another.
        /// </summary>
        private void AddKeyClose(object sender, EventArgs e)
        {
            CustomizeUISelectCommandWindow csc = sender as CustomizeUISelectCommandWindow;
            CustomizationUIContextType contextType = (CustomizationUIContextType)SelectedContextIndex;
            CustomizationOfContext contextCustomization = CustomizeUI.GetSingleton.GetCustomizationForContext(contextType);

            if (contextCustomization == null)
                return;

            int atWhichSlot = 0;
            foreach (RibbonCommand cmd in csc.SelectedCommands)
            {
                string simpleName = cmd.Name;
                InputShortcutKey sk = new InputShortcutKey(cmd);
                sk.ShowDialog();
                // A cancelled dialog skips just that command; the others are still asked for and
                // added.
                if ( sk.Canceled )
                {
                    continue;
                }
            
                // atWhichSlot starts at 0 and grows only on success, so new shortcuts go to the
                // top of the list in the order they were picked. Picking X then Y puts X at 0 and
                // Y at 1, ahead of the existing shortcuts.
                contextCustomization.KeyboardShortCuts.InsertAt(atWhichSlot++, 
                    new KeyBoardShortcutCommand(sk.KeyPressed, cmd.Name, sk.CtrlHeld, sk.AltHeld));
            }
            // Every edit of KeyboardShortCuts is followed by setting KeyboardShortCutMap to null,
            // so the stored map no longer reflects the list as it was before the change.
            contextCustomization.KeyboardShortCutMap = null;
            LoadDialogsFromContainer();

            // Scrolls to the first item, where the new shortcuts were inserted.
            if (keyboardCommands.Items.Count > 0)
                keyboardCommands.ScrollIntoView(keyboardCommands.Items[0]);
        }

        /// <summary>
        /// Opens the command picker modelessly; AddKeyClose asks for the keys and inserts the
        /// shortcuts when it closes.
        /// </summary>
        private void AddKey_Click(object sender, RoutedEventArgs e)
        {
            CustomizeUISelectCommandWindow csc = new CustomizeUISelectCommandWindow();
            csc.Closed += AddKeyClose;
            csc.Owner = this;
            csc.Show();
        }

        /// <summary>
        /// Removes the selected shortcut. The list index maps directly to KeyboardShortCuts because
        /// the load adds one item per shortcut in order.
        /// </summary>
        private void RemoveKey_Click(object sender, RoutedEventArgs e)
        {
            CustomizationUIContextType contextType = (CustomizationUIContextType)SelectedContextIndex;
            CustomizationOfContext contextCustomization = CustomizeUI.GetSingleton.GetCustomizationForContext(contextType);

            if (keyboardCommands.SelectedIndex >= 0)
                contextCustomization.KeyboardShortCuts.RemoveAt(keyboardCommands.SelectedIndex);
            contextCustomization.KeyboardShortCutMap = null;
            LoadDialogsFromContainer();
        }

        /// <summary>
        /// Re-asks the key combination for the selected shortcut's command and writes it back in
        /// place.
        /// </summary>
        private void SetKey_Click(object sender, RoutedEventArgs e)
        {
            CustomizationUIContextType contextType = (CustomizationUIContextType)SelectedContextIndex;
            CustomizationOfContext contextCustomization = CustomizeUI.GetSingleton.GetCustomizationForContext(contextType);

            if (keyboardCommands.SelectedIndex >= 0)
            {
                // The command is looked up by the shortcut's stored name only to pass it to the
                // key dialog.
                RibbonCommand rc = VPGASubObjectCommands.GlobalFramework.UICallback.GetCommandByName(contextCustomization.KeyboardShortCuts[keyboardCommands.SelectedIndex].CommandName) as RibbonCommand;

                InputShortcutKey sk = new InputShortcutKey(rc);
                sk.ShowDialog();
                // Cancelling the dialog leaves the shortcut unchanged and skips the reload.
                if (sk.Canceled)
                {
                    return;
                }

                // Only the Ctrl flag and the key are written back; the dialog's Alt state is not
                // stored on an existing shortcut.
                contextCustomization.KeyboardShortCuts[keyboardCommands.SelectedIndex].IsControl = sk.CtrlHeld;
                contextCustomization.KeyboardShortCuts[keyboardCommands.SelectedIndex].PressedKey = sk.KeyPressed;
                contextCustomization.KeyboardShortCutMap = null;
                LoadDialogsFromContainer();
            }
        }
    }
}
