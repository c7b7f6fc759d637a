/*
 * Lets the user pick application commands into a list. The window reads the command bindings
 * registered on the main window and keeps only those that match the chosen subsystem and the
 * search text. It sorts them by label and shows them beside the commands already picked. Every
 * user action (double tap, Add, Search, Enter, a subsystem change) first changes SelectedCommands
 * or the filters, then calls LoadTreeFromContainer, which rebuilds both lists from scratch.
 * Problems show up as highlighted rows in the command list, not as exceptions. Cancel empties
 * SelectedCommands before closing, and OK leaves it as the result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PowerSurfacing.Automation;

using Teltazo.SolidsSharp.Core;


namespace Teltazo.AvaloniaUI
{
	public partial class CustomizeUISelectCommandWindow : ApplicationWindow, System.IDisposable
	{
        public static UiCommand selectedCommand = null;
		#region Member Data

        private bool m_disposed = false;
		#endregion

		#region Properties
        /// <summary>
        /// Commands picked so far, read by the caller after the window closes. Items are added
        /// through AddUnique on double tap or Add, and Cancel clears it.
        /// </summary>
        public IwTArray<UiCommand> 	SelectedCommands { get; set; }
        #endregion

        /// <summary>
        /// Working list of filtered, label-sorted commands. AddContainer refills it on each load,
        /// and Dispose releases it.
        /// </summary>
        public IwTArray<UiCommand> sortedFilteredRibbonCommands = new IwTArray<UiCommand>();

		public CustomizeUISelectCommandWindow()
		{
			// Must exist before LoadTreeFromContainer runs at the end of the constructor, because
			// AddSelectedCommandsToDialog reads its Size.
			this.SelectedCommands = new Teltazo.SolidsSharp.Core.IwTArray<UiCommand>();
			
			
			InitializeComponent(true);
            this.Left = Teltazo.SolidsSharp.Core.GlobalCore.UICallback.NewWindowLeft();
            this.Top = Teltazo.SolidsSharp.Core.GlobalCore.UICallback.NewWindowTop();
			
			// Fills the subsystem combo before the first load, so SelectedSubsystem already
			// resolves to All when MatchesFilters first runs.
			PopulateSubsystemFilter();
			LoadTreeFromContainer();
			
		}

		private void PopulateSubsystemFilter()
		{
			AddSubsystemFilterItem("All subsystems", CommandSubsystem.All);
			AddSubsystemFilterItem("General / object tools", CommandSubsystem.General);
			AddSubsystemFilterItem("Creation", CommandSubsystem.Creation);
			AddSubsystemFilterItem("Sketch", CommandSubsystem.Sketch);
			AddSubsystemFilterItem("Sub-D", CommandSubsystem.SubD);
			AddSubsystemFilterItem("Sub-D reverse engineering", CommandSubsystem.SubDReverseEngineering);
			AddSubsystemFilterItem("B-Rep", CommandSubsystem.Brep);
			AddSubsystemFilterItem("Mesh", CommandSubsystem.Mesh);
			AddSubsystemFilterItem("Mesh reverse engineering", CommandSubsystem.MeshReverseEngineering);
			// Selecting index 0 can raise SubsystemFilter_SelectionChanged. That handler ignores
			// it until the window is loaded, and the constructor loads the lists itself.
			SubsystemFilter.SelectedIndex = 0;
		}

		private void AddSubsystemFilterItem(string label, CommandSubsystem subsystem)
		{
			ComboBoxItem item = new ComboBoxItem();
			item.Content = label;
			// The enum rides in Tag so SelectedSubsystem can read it back without mapping labels.
			item.Tag = subsystem;
			this.SubsystemFilter.Items.Add(item);
		}

		/// <summary>
		/// Falls back to All when nothing is selected or the Tag is not a CommandSubsystem, so
		/// filtering never fails on an empty combo.
		/// </summary>
		private CommandSubsystem SelectedSubsystem
		{
			get
			{
				ComboBoxItem item = this.SubsystemFilter.SelectedItem as ComboBoxItem;
				if (item != null && item.Tag is CommandSubsystem)
					return (CommandSubsystem)item.Tag;
				return CommandSubsystem.All;
			}
		}
        /// <summary>
        /// Clears and refills both lists. The two try blocks are separate, so a failure while
        /// reading the main window's bindings still lets the picked commands show, and each error
        /// becomes a diagnostic row.
        /// </summary>
        public void LoadTreeFromContainer()
        {
            myCommands.Items.Clear();
            mySelectedCommands.Items.Clear();

            try
            {
                Control mainWindow = Teltazo.SolidsSharp.Core.GlobalCore.UICallback.GetMainWindow() as Control;
                if (mainWindow == null)
                {
                    this.ShowDiagnosticMessage(
                        "DIAGNOSTIC: The application main window is not available yet (GetMainWindow() returned null or a non-Control).");
                }
                else if (ControlExtensions.GetCommandBindings(mainWindow) == null || ControlExtensions.GetCommandBindings(mainWindow).Count == 0)
                {
                    this.ShowDiagnosticMessage(
                        "DIAGNOSTIC: No application commands are currently registered on the main window (CommandBindings is empty).");
                }
                else
                {
                    // The binding count was non-zero a moment ago, so any empty result after this
                    // comes from filtering, not from a missing collection.
                    this.AddContainer(ControlExtensions.GetCommandBindings(mainWindow));

                    // Names the likely cause of an empty list. Search text present means it
                    // filtered everything out; otherwise bindings existed but none passed the
                    // checks.
                    if (myCommands.Items.Count == 0)
                    {
                        this.ShowDiagnosticMessage(
                            SearchFilter.Text != null && SearchFilter.Text.Length > 0
                                ? "DIAGNOSTIC: No commands match the current search text."
                                : "DIAGNOSTIC: " + ControlExtensions.GetCommandBindings(mainWindow).Count +
                                  " command binding(s) exist, but none had a UiCommand with a non-null Label.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                ShowDiagnosticMessage("DIAGNOSTIC: Exception while loading commands: " + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                AddSelectedCommandsToDialog();
            }
            catch (System.Exception ex)
            {
                ShowDiagnosticMessage("DIAGNOSTIC: Exception while loading selected commands: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Diagnostic rows carry no Tag, so GetCommandFromTVItem yields null for them and
        /// myCommands_SelectionChanged keeps the Add button disabled.
        /// </summary>
        private void ShowDiagnosticMessage(string message)
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Text = message;
            textBlock.Margin = new Thickness(5, 5, 5, 0);
            textBlock.TextWrapping = TextWrapping.Wrap;
            textBlock.FontWeight = FontWeight.Bold;
            textBlock.Foreground = Brushes.Black;

            Border border = new Border();
            border.Background = Brushes.Yellow;
            border.BorderBrush = Brushes.DarkGoldenrod;
            border.BorderThickness = new Thickness(1);
            border.Padding = new Thickness(4);
            border.Child = textBlock;

            ListBoxItem item = new ListBoxItem();
            item.Content = border;
            this.myCommands.Items.Add(item);
        }

		public void AddSelectedCommandsToDialog()
		{
			// With nothing picked, a single placeholder row is shown and Accept is left as it was.
			if (this.SelectedCommands.Size == 0)
			{
				TextBlock textBlock = new TextBlock(); 
				textBlock.Text = "Nothing Selected - Please double click command or use Add To Selected Commands button";
				textBlock.Margin = new Thickness(5, 5, 5, 0);
				textBlock.Foreground = Brushes.Black;
				

				StackPanel stackPanel = new StackPanel();
				stackPanel.Height = 24;
				
				stackPanel.Background = Brushes.White;
				stackPanel.Children.Add(textBlock);
				stackPanel.Orientation = Orientation.Horizontal;
				stackPanel.Margin = new Thickness(1,1,1,1);

				ListBoxItem item2 = new ListBoxItem();
				item2.Content = stackPanel;
				item2.Foreground = Brushes.Black;
				item2.Background = Brushes.White;
				

				this.mySelectedCommands.Items.Add(item2);
				return;
			}


			// Accept is enabled as soon as at least one command has been picked. Nothing in this
			// method disables it again.
			Accept.IsEnabled = true;
			foreach (UiCommand command in this.SelectedCommands)
			{
				if (command == null)
					continue;

				ListBoxItem item = CreateFromCommand(command);
				this.mySelectedCommands.Items.Add(item);
			}
		}

		/// <summary>
		/// Insertion sort by lower-cased label, placing the new command before the first entry
		/// whose label compares greater. Example: with [alpha, gamma], inserting "Beta" stops at
		/// gamma (i = 1), giving [alpha, Beta, gamma]. An equal label never compares less, so it
		/// lands after the existing one.
		/// </summary>
		private void AddSorted(IwTArray<UiCommand> sortedFilteredRibbonCmds, UiCommand rcToInsert)
		{
			// Defaults to the end, so a label greater than or equal to every existing one is
			// appended.
			int inserti = sortedFilteredRibbonCmds.Size;

            if (rcToInsert == null)
            {
                return;
            }
            // Commands without a label are dropped here. That keeps every stored entry's Label
            // non-null for the comparison loop below.
            if (rcToInsert.Label == null)
            {
                return;
            }
            string labelToInsert = rcToInsert.Label.ToLowerInvariant();
			for (int i = 0; i < sortedFilteredRibbonCmds.Size; i++)
			{
				UiCommand rc = sortedFilteredRibbonCmds[i];
                if (rc != null)
                {
                    string lowerLabel = rc.Label.ToLowerInvariant();
                    if (System.String.Compare(labelToInsert, lowerLabel) < 0)
                    {
                        inserti = i;
                        break;
                    }
                }
			}

			sortedFilteredRibbonCmds.InsertAt(inserti, rcToInsert);
		}

		private void AddContainer(CommandBindingCollection commands)
		{
			if (commands == null)
				return;

			// Empties the previous load's results so repeated reloads do not accumulate
			// duplicates.
			this.sortedFilteredRibbonCommands.ReSet();
			foreach (CommandBinding cb in commands)
			{
				// A binding whose Command is not a UiCommand gives null, which MatchesFilters
				// rejects.
				UiCommand uc = cb.Command as UiCommand;
				if (!this.MatchesFilters(uc))
					continue;

				this.AddSorted(this.sortedFilteredRibbonCommands, uc);
			}

			foreach (UiCommand uc in this.sortedFilteredRibbonCommands)
			{
				if (uc != null)
				{
					ListBoxItem item = this.CreateFromCommand(uc);
					this.myCommands.Items.Add(item);
				}
			}
		}

		/// <summary>
		/// Checks the subsystem first, then a trimmed, case-insensitive substring match against
		/// Label or the text of ScreenTipDescription. Example: search "  ext " trims to "ext" and
		/// matches the label "Extrude". Blank search text accepts every command in the subsystem.
		/// </summary>
		private bool MatchesFilters(UiCommand command)
		{
			if (command == null)
				return false;


			if (!CommandSubsystemCatalog.Matches(command, SelectedSubsystem))
				return false;

			string search = this.SearchFilter.Text != null ? this.SearchFilter.Text.Trim() : string.Empty;
			if (string.IsNullOrEmpty(search))
				return true;

			if (!string.IsNullOrEmpty(command.Label) &&
			    command.Label.IndexOf(search, System.StringComparison.OrdinalIgnoreCase) >= 0)
				return true;

			if (command.ScreenTipDescription != null &&
			    command.ScreenTipDescription.ToString().IndexOf(search, System.StringComparison.OrdinalIgnoreCase) >= 0)
				return true;

			return false;
		}

        /// <summary>
        /// Attached to every row built by CreateFromCommand, in both lists, so the sender's Tag
        /// holds the command to add before the reload.
        /// </summary>
        private	void itm_dblClick(object sender, TappedEventArgs e)
	    {

		    ListBoxItem item = (ListBoxItem)sender;

            UiCommand command = GetCommandFromTVItem(item);
		    this.SelectedCommands.AddUnique(command);
            LoadTreeFromContainer();
	    }

		/// <summary>
		/// Builds a row showing an optional 24×24 icon and "Label - ScreenTip" text. The command is
		/// stored in Tag, which GetCommandFromTVItem reads back.
		/// </summary>
		public ListBoxItem CreateFromCommand(UiCommand command)
		   {
            IImage imageSource = command.ImageSourceSmall;
            Image image = new Image();
            image.Source = imageSource;
            image.Width = 24;
            image.Height = 24;

            string label = command.Label;
            object label_screentip = command.ScreenTipDescription;

		    TextBlock textBlock = new TextBlock();
            // A null ScreenTipDescription concatenates as an empty string, giving "Label - ".
            textBlock.Text = label + " - " + label_screentip;
		    textBlock.Margin = new Thickness(5, 5, 5, 0);
		    textBlock.Foreground = Brushes.Black;
		    textBlock.Background = Brushes.Transparent;

            StackPanel stackPanel = new StackPanel();
            stackPanel.Height = 24;
		    stackPanel.Background = Brushes.White;

            // The image is added only when the command has a small icon, so rows without one start
            // with the text.
            if (imageSource != null)
            {
                stackPanel.Children.Add(image);
            }

		    stackPanel.Children.Add(textBlock);

		    stackPanel.Orientation = Orientation.Horizontal;
		    stackPanel.Margin = new Thickness(1,1,1,1);
            ListBoxItem item2 = new ListBoxItem();
		    item2.Content = stackPanel;
            item2.Tag = command;
		    item2.Foreground = Brushes.Black;
		    item2.Background = Brushes.White;
		    item2.HorizontalContentAlignment = HorizontalAlignment.Left;
            item2.VerticalContentAlignment = VerticalAlignment.Center;

		    item2.DoubleTapped += itm_dblClick;

		    return item2;
		}

        private void searchFilter_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the same reload as the Search button. Null event args are passed because
            // Search_Click does not use them.
            if(e.Key == Key.Enter)
            {
                Search_Click(sender, null);    
            }
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            LoadTreeFromContainer();
        }

		private void SubsystemFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Skips events raised before the window is loaded, such as the constructor setting the
			// initial index.
			if (this.IsLoaded)
				LoadTreeFromContainer();
		}

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            ListBoxItem item = this.myCommands.SelectedItem as ListBoxItem;
            if (item != null)
            {
                UiCommand command = GetCommandFromTVItem(item);
                if (command != null)
                {
                    this.SelectedCommands.AddUnique(command);
                }
            }

            // Reloads even when nothing was added, so the lists stay in step with the current
            // filters.
            LoadTreeFromContainer();
        }

	    private void Cancel_Click(object sender, RoutedEventArgs e)
	    {
		    // Emptied before closing so the caller reading SelectedCommands sees no picks after a
		    // cancel.
		    this.SelectedCommands.Clear();
		    this.Close();
	    }

	    private void Ok_Click(object sender, RoutedEventArgs e)
	    {
		    // SelectedCommands is left intact as the window's result.
		    this.Close();

	    }

        static private UiCommand GetCommandFromTVItem(ListBoxItem item)
	    {
		    if (item == null)
			    return null;

		    UiCommand command = item.Tag as UiCommand;
		    return command;
	    }

	    private void myCommands_SelectionChanged(object sender, SelectionChangedEventArgs e)
	    {

		    Button button = AddSelectedCommand;
            ListBoxItem item = myCommands.SelectedItem as ListBoxItem;

            // Add is enabled only when the highlighted row carries a command. Diagnostic and
            // placeholder rows do not.
            button.IsEnabled = (item != null && GetCommandFromTVItem(item) != null);
	    }

        public void Dispose()
        {
            Dispose(true /*disposing*/);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The m_disposed flag turns repeated calls into no-ops. The sorted list is released only
        /// on the explicit path, where disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    
                    if (sortedFilteredRibbonCommands != null)
                    {
                        this.sortedFilteredRibbonCommands.Dispose();
                    }
                }
                m_disposed = true;
            }
        }
    }
}
