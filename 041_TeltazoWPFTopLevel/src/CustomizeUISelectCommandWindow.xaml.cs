/*
 * Shows a dialog for picking ribbon commands from the main window's command bindings. The list on
 * the left can be narrowed by a search text and is sorted by label. Double-clicking a row, or
 * pressing the Add button, copies a command into SelectedCommands; after that, both lists are
 * rebuilt from scratch. The order of sortedFilteredRibbonCommands must match the order of rows in
 * myCommands, because Add_Click turns a row index into a command through that list. Cancel empties
 * SelectedCommands before closing, while OK keeps it.
 */
using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using ActiproSoftware.Windows.Controls.Ribbon.Implementation;
namespace Teltazo.WPFTopLevel
{
    public partial class CustomizeUISelectCommandWindow : Window
    {
        /// <summary>
        /// Commands the user has picked, held without duplicates through AddUnique; Cancel_Click
        /// empties it.
        /// </summary>
        public SolidsSharp.Core.IwTArray<RibbonCommand> SelectedCommands { get; set; }
        /// <summary>
        /// Rebuilt by AddContainer on each reload; holds only non-null commands with non-null
        /// labels, in the same order as the rows of myCommands.
        /// </summary>
        public SolidsSharp.Core.IwTArray<RibbonCommand> sortedFilteredRibbonCommands=new SolidsSharp.Core.IwTArray<RibbonCommand>();
        public static RibbonCommand selectedCommand;
        public CustomizeUISelectCommandWindow()
        {
            // Created before InitializeComponent so the list exists before anything reads it;
            // LoadTreeFromContainer reads SearchFilter and the list controls, so it must run after
            // InitializeComponent.
            SelectedCommands = new SolidsSharp.Core.IwTArray<RibbonCommand>();
            this.InitializeComponent();

            this.Left = VPGASubObjectCommands.GlobalFramework.UICallback.NewWindowLeft();
            this.Top = VPGASubObjectCommands.GlobalFramework.UICallback.NewWindowTop();
            
            LoadTreeFromContainer();
        }

        public void LoadTreeFromContainer()
        {
            // While this global flag is set, the reload is skipped and both lists keep their
            // current rows.
            if (VPGATopLevelObjects.Global.OpenContext.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled)
                return;
            // Both lists are cleared before refilling, so each reload fully replaces them; this
            // also drops the current row selection in myCommands.
            myCommands.Items.Clear();
            mySelectedCommands.Items.Clear();
            AddContainer((VPGASubObjectCommands.GlobalFramework.UICallback.GetMainWindow() as System.Windows.Controls.Control).CommandBindings);
            AddSelectedCommandsToDialog();
        }

        public void AddSelectedCommandsToDialog()
        {
            // With no selection, a single placeholder row with no double-click handler is shown,
            // and Accept is left in whatever state it already had.
            if (SelectedCommands.Size == 0)
            {
                TextBlock myTextBox;
                myTextBox = new TextBlock();
                myTextBox.Text="Nothing Selected - Please double click command or use Add To Selected Commands button";
                myTextBox.Margin = new System.Windows.Thickness(5, 5, 5, 0);
                StackPanel mystackpanel = new StackPanel();
                mystackpanel.Height = 24;
                mystackpanel.Children.Add(myTextBox);
                mystackpanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
                mystackpanel.Margin = new System.Windows.Thickness(1);
                ListViewItem lvi=new ListViewItem();
                lvi.Content = mystackpanel;
                mySelectedCommands.Items.Add(lvi);
                return;
            }
            // Accept is enabled once anything is selected, and nothing in this class disables it
            // again.
            Accept.IsEnabled = true;
            foreach (RibbonCommand rc in this.SelectedCommands)
            {
                if (rc == null) continue;
                ImageSource src = rc.ImageSourceSmall;
                string name = rc.Name;
                ListViewItem item2 = this.CreateFromCommand(rc);
                // The command is stored as the item's only resource, keyed by its Name;
                // GetCommandFromTVItem reads it back from there.
                item2.Resources.Add(name, rc);
                this.mySelectedCommands.Items.Add(item2);
            }
        }

        /// <summary>
        /// Insertion sort by lower-cased label: the new command goes before the first entry whose
        /// label sorts after it, and at the end if there is none. Equal labels land after the ones
        /// already present. Example: with labels Copy and Paste, "move" compares greater than
        /// "copy" and less than "paste", so it is inserted at index 1.
        /// </summary>
        private void AddSorted(SolidsSharp.Core.IwTArray<RibbonCommand> sortedFilteredRibbonCmds,RibbonCommand rcToInsert)
        {
            int insertLocation=sortedFilteredRibbonCmds.Size;
            // Null commands, which are non-ribbon bindings cast with as, and commands with null
            // labels are dropped here, so every stored entry has a label and the loop below can
            // lower-case it without a check.
            if (rcToInsert == null) return;
            if (rcToInsert.Label== null) return;
            string temp1 = rcToInsert.Label.ToLowerInvariant();
            for (int i=0;i<sortedFilteredRibbonCmds.Size;i++)
            {
                RibbonCommand rc = sortedFilteredRibbonCmds[i];
                if (rc == null) continue;
                string temp2 = rc.Label.ToLowerInvariant();
                if (String.Compare(temp1, temp2) < 0)
                {
                    insertLocation = i;
                    break;
                }
            }
            sortedFilteredRibbonCmds.InsertAt(insertLocation, rcToInsert);
        }
        
        private void AddContainer(System.Windows.Input.CommandBindingCollection commands)
        {
            if (commands == null) return;
            sortedFilteredRibbonCommands.ReSet();
            foreach (CommandBinding cbItem in commands)
            {
                // A non-empty search keeps a binding only if it is a RibbonCommand whose label or
                // screen-tip description contains the search text, ignoring case; an empty search
                // passes every binding to AddSorted.
                if (SearchFilter.Text !=null && SearchFilter.Text.Length>0)
                {
                    RibbonCommand tempRibbonCommand =  cbItem.Command as RibbonCommand;
                    if (tempRibbonCommand == null) continue;
                    object tempObj = tempRibbonCommand.ScreenTipDescription;
                    string tempString = null;
                    if (tempObj != null)
                    {
                        tempString = tempObj.ToString();
                        tempString = tempString.ToLowerInvariant();
                    }
                    bool addCommand=false;
                    string searchString = SearchFilter.Text.ToLowerInvariant();
                    if ((tempRibbonCommand.Label!=null) && (tempRibbonCommand.Label.ToLowerInvariant().Contains(searchString)))
                        addCommand=true;
                    if ((tempString!=null)&&(tempString.Contains(searchString)))
                        addCommand=true;
                    if (!addCommand) continue;
                    
                }
                RibbonCommand rc = cbItem.Command as RibbonCommand;
                AddSorted(sortedFilteredRibbonCommands,rc);
            }

            // Rows are added in sorted order, one per stored command, which keeps a row index
            // equal to the list index.
            foreach (RibbonCommand rc in this.sortedFilteredRibbonCommands)
            {
                if (rc == null) continue;
                ImageSource src = rc.ImageSourceSmall;
                string name = rc.Name;
                ListViewItem item2 = this.CreateFromCommand(rc);
                item2.Resources.Add(name, rc);
                this.myCommands.Items.Add(item2);
            }
        }

        private void itm_dblClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ListViewItem childItem = (ListViewItem)sender;
            IInputElement elm = (sender as IInputElement);
            Point pos = e.GetPosition(elm);
            // The command is recovered from the item's resources, so this handler works for rows
            // in either list; AddUnique makes a repeated double-click harmless.
            RibbonCommand rc = GetCommandFromTVItem(childItem);
            SelectedCommands.AddUnique(rc);
            this.LoadTreeFromContainer();
        }

        
        public ListViewItem CreateFromCommand(RibbonCommand command)
        {
            ImageSource bitmapSource = command.ImageSourceSmall;
            System.Windows.Controls.Image retIm = new Image();
            retIm.Source = bitmapSource;
            retIm.RenderSize = new System.Windows.Size(24, 24);
            string name = command.Name;
            string label = command.Label;
            object tt = command.ScreenTipDescription;
            string tag = command.ToString();
            TextBlock myTextBox = new TextBlock();
            // Row text is the label and the screen-tip description, joined by " - "; the icon is
            // added only when the command has a small image.
            myTextBox.Text = label + " - " + tt;
            myTextBox.Margin = new System.Windows.Thickness(5, 5, 5, 0);
            StackPanel mystackpanel = new StackPanel();
            mystackpanel.Height = 24;
            if (bitmapSource != null)
                mystackpanel.Children.Add(retIm);
            mystackpanel.Children.Add(myTextBox);
            mystackpanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
            mystackpanel.Margin = new System.Windows.Thickness(1);
            ListViewItem item = new ListViewItem {
                Content = mystackpanel,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            // Every row built here responds to double-click, including rows in the
            // selected-commands list.
            item.MouseDoubleClick += itm_dblClick;
            return item;
        }

        private void searchFilter_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key== Key.Return)
            {
                // Enter runs the same reload as the Search button; the null event args are not
                // read.
                this.Search_Click(sender, null);
            }
        }

        private void Search_Click(object sender, System.Windows.RoutedEventArgs e)
        {   
            this.LoadTreeFromContainer();
        }

        private void Add_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (myCommands.SelectedIndex >= 0)
            {
                // The row index is used directly as an index into sortedFilteredRibbonCommands,
                // which relies on both having the same order.
                this.SelectedCommands.AddUnique(this.sortedFilteredRibbonCommands[myCommands.SelectedIndex]);
            }
            this.LoadTreeFromContainer();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SelectedCommands.Clear();
            Close();
        }

        private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand GetCommandFromTVItem(ListViewItem itm)
        {
            // Takes the first resource entry; items built by this class hold exactly one, the
            // command keyed by its name.
            IDictionaryEnumerator enumerator = itm.Resources.GetEnumerator();    
            enumerator.MoveNext();
            Object k = enumerator.Key;
            RibbonCommand first = (RibbonCommand)(enumerator.Value);
            return first;
        }

        private void myCommands_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The Add button is usable only while a row is selected; a reload clears the rows and
            // so disables it again through this handler.
            if (this.myCommands.SelectedIndex >= 0)
            {
                this.AddSelectedCommand.IsEnabled = true;
            }
            else
            {
                this.AddSelectedCommand.IsEnabled = false;
            }
        }

    }
}
