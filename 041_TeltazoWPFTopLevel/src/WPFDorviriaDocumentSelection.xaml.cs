/*
 * Shows a window where the user picks a Dorviria document, then one of its workspaces, then one of
 * that workspace's Blob elements, all fetched through the shared IwDorviRiaAPICall singleton.
 * Choosing a document reloads the workspace list; choosing a workspace reloads the element list.
 * Search, Previous and Next refetch the document list and rebuild all three lists. Every list ends
 * with a synthetic entry ("Create New Document..", "Create New Element..") or a ".." placeholder.
 * The caller reads SelectedDocument, SelectedWorkspace and SelectedElement after the window
 * closes, and SelectedDocument is -1 after Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Teltazo.DorviriaAPI;
using Teltazo.SolidsSharp.Collections;
using Teltazo.SolidsSharp.BRep;
using Teltazo.SolidsSharp.SubD;
using Teltazo.SolidsSharp.Common;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WPFDorviriaDocumentSelection.xaml
    /// </summary>
    public partial class WpfDorviriaDocumentSelection : Window
    {
        /// <summary>
        /// Index into DocumentNames. It matches an index into the singleton's DocumentIDs except
        /// for the last entry. For example, with 3 documents, indices 0 to 2 are real documents and
        /// 3 means "Create New Document..".
        /// </summary>
        public int SelectedDocument { get; set; }
        public int SelectedWorkspace { get; set; }
        public int SelectedElement { get; set; }

        /// <summary>
        /// Holds the document names in API order, followed by one trailing "Create New Document.."
        /// entry, so index N equals DocumentIDs.Size exactly when the new-document entry is chosen.
        /// </summary>
        public ObservableCollection<string> DocumentNames { get; set; }
        public ObservableCollection<string> WorkspaceNames { get; set; }
        public ObservableCollection<string> ElementNames { get; set; }
        /// <summary>
        /// Parallel to WorkspaceNames by index. ComboBox2_SelectionChanged turns a workspace
        /// selection into an ID through this list.
        /// </summary>
        public ObservableCollection<string> WorkspaceIDs { get; set; }

        public WpfDorviriaDocumentSelection(List<string> docNames)
        {
            // DocumentNames is filled before InitializeComponent, so the list already holds its
            // items when the XAML loads.
            this.DataContext = this;
            SelectedDocument = 0;
            SelectedWorkspace = 0;
            SelectedElement = 0;
            DocumentNames = new ObservableCollection<string>();
            for (int l = 0; l < docNames.Count; l++)
                DocumentNames.Add(docNames[l]);
            DocumentNames.Add("Create New Document..");

            InitializeComponent();
            // The window position comes from the host framework's UI callback rather than from
            // XAML.
            this.Left = VPGASubObjectCommands.GlobalFramework.UICallback.NewWindowLeft();
            this.Top = VPGASubObjectCommands.GlobalFramework.UICallback.NewWindowTop();

            WorkspaceNames = new ObservableCollection<string>();
            ElementNames = new ObservableCollection<string>();
            WorkspaceIDs = new ObservableCollection<string>(); // don't display these, just save the indicies into this list

            IwDorviRiaAPICall dorviRiaAuth = IwDorviRiaAPICall.Instance;
         
            // Preloads the workspaces and elements of the first document, so the combos hold data
            // before the user selects anything.
            if(dorviRiaAuth.DocumentIDs.Size > 0)
            {
                String documentIDs = dorviRiaAuth.DocumentIDs[0];
                dorviRiaAuth.GetWorkspacesFromDocumentID(documentIDs, WorkspaceIDs, WorkspaceNames); // default workspaces to first one
       
                if (WorkspaceIDs.Count > 0)
                {
                    String workspaceID = WorkspaceIDs[0];
                    dorviRiaAuth.GetElementsFromWorkspaceIDWithElementType(workspaceID, DorviRiaElementType.Blob, null, ElementNames);
                }
            }
            //populate at least one element for the combo to work correctly
            ElementNames.Add("Create New Element..");
        }



        /// <summary>
        /// Clears all three lists, then refills them for document lDocuIdx. The workspace IDs and
        /// names are fetched first, and elements come from the first workspace, so the lists match
        /// a combo at index 0. The element list ends with the "Create New Element.." entry.
        /// </summary>
        private void LoadFromAPIObject(IwDorviRiaAPICall osObj, int lDocuIdx, ObservableCollection<String> WSNames, ObservableCollection<String> EleNames, ObservableCollection<String> workspaceIDs)
        {
            workspaceIDs.Clear();
            WSNames.Clear();
            EleNames.Clear();
            String documentIDs = osObj.DocumentIDs[lDocuIdx];
            osObj.GetWorkspacesFromDocumentID(documentIDs, workspaceIDs, WSNames);
            String workspaceID = workspaceIDs[0];
            osObj.GetElementsFromWorkspaceIDWithElementType(workspaceID, DorviRiaElementType.Blob, null, EleNames);
            EleNames.Add("Create New Element..");
        }

        private void DocumentListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox theListBox = sender as ListBox;
            // A negative index means nothing is selected, so the dependent lists are emptied and
            // nothing is fetched.
            if(theListBox.SelectedIndex < 0)
            {
                WorkspaceNames.Clear();
                ElementNames.Clear();
                return;
            }
            SendButton.IsEnabled = true;
            SelectedDocument = theListBox.SelectedIndex;
            IwDorviRiaAPICall dorviRiaAuth = IwDorviRiaAPICall.Instance;

            // Indices past the real documents point at the trailing "Create New Document.." entry.
            // For that entry there are no workspaces to fetch, so ".." placeholders are shown and
            // WorkspaceIDs is emptied.
            if (SelectedDocument < dorviRiaAuth.DocumentIDs.Size)
            {
                LoadFromAPIObject(dorviRiaAuth, SelectedDocument, WorkspaceNames, ElementNames,WorkspaceIDs);
            }
            else if (SelectedDocument >= dorviRiaAuth.DocumentIDs.Size)
            {
                WorkspaceNames.Clear();
                ElementNames.Clear();
                WorkspaceNames.Add("..");
                ElementNames.Add("..");
                WorkspaceIDs.Clear();
            }

            // Selecting index 0 fires ComboBox2_SelectionChanged, which reloads the elements for
            // the first workspace, or shows ".." when WorkspaceIDs is empty.
            WorkspaceComboBox.ItemsSource = WorkspaceNames;
            if (WorkspaceNames.Count > 0)
                WorkspaceComboBox.SelectedIndex = 0;
        }

        private void ComboBox2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            // Ignores the -1 index a combo reports when its items are cleared or replaced, so the
            // stored selection is kept.
            if(combo.SelectedIndex < 0)
                return;
            SelectedWorkspace = combo.SelectedIndex;
            ElementNames.Clear();
            // When WorkspaceIDs is empty, as after choosing "Create New Document..", the ".."
            // workspace at index 0 takes the else branch and the element list shows only "..".
            if (SelectedWorkspace != -1 && WorkspaceIDs.Count > 0 && SelectedWorkspace < WorkspaceIDs.Count)
            {
                IwDorviRiaAPICall dorviRiaAuth = IwDorviRiaAPICall.Instance;
                String workspaceID = WorkspaceIDs[SelectedWorkspace];
                dorviRiaAuth.GetElementsFromWorkspaceIDWithElementType(workspaceID, DorviRiaElementType.Blob, null, ElementNames);
                
                ElementNames.Add("Create New Element..");
            }
            else
            {
                ElementNames.Add("..");
            }

            ElementComboBox.ItemsSource = ElementNames;
            ElementComboBox.SelectedIndex = 0;
        }

        private void ComboBox3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            if(combo.SelectedIndex < 0)
                return;
            // Stores only the index; the caller maps it back to an element, where the last index
            // is "Create New Element..".
            SelectedElement = combo.SelectedIndex;
        }

        // For Search Bar
        private void searchFilter_KeyDown(object sender, KeyEventArgs e)
        {
            // Passes null event args, which Search_Click does not read.
            if (e.Key == Key.Return)
                Search_Click(sender, null);
        }

        /// <summary>
        /// Shows the wait cursor during the blocking fetch and then restores the earlier cursor.
        /// The fetch status is returned so callers can report a failed connection.
        /// </summary>
        public IwStatus GetAndParseDocumentsStream(IwDorviRiaAPICall newDorviRiaAuth, string searchFilter = null)
        {
            Cursor prevCursor = this.Cursor;
            this.Cursor = Cursors.Wait;
            IwStatus status = newDorviRiaAuth.GetAndParseDocumentsStream(searchFilter);
            this.Cursor = prevCursor;
            return status;
        }

        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            string searchFilter = SearchFilter.Text;
            IwDorviRiaAPICall dorviRiaAuth = IwDorviRiaAPICall.Instance;
            // Going back is possible only when the API holds a previous page URL. Making it
            // current and refetching loads that page with the same search text.
            if (dorviRiaAuth.previousURL != null)
            {
                dorviRiaAuth.currentURL = dorviRiaAuth.previousURL;

                if (GetAndParseDocumentsStream(dorviRiaAuth, searchFilter) != IwStatus.OK)
                {
                    VPGASubObjectCommands.GlobalFramework.UICallback.DisplayError("Unable to Connect to Dorviria");
                    return;
                }

                LoadFromAPIObject(dorviRiaAuth, 0, WorkspaceNames, ElementNames, WorkspaceIDs);
                DocumentNames.Clear();
                for (int l = 0; l < dorviRiaAuth.DocumentNames.Size; l++)
                    DocumentNames.Add(dorviRiaAuth.DocumentNames[l]);
                DocumentNames.Add("Create New Document..");
                DocumentComboBox.ItemsSource = DocumentNames;
                DocumentComboBox.SelectedIndex = 0;
                // After stepping back there is always a later page, so Next is re-enabled.
                NextButton.IsEnabled = true;
            }

            if (dorviRiaAuth.previousURL == null)
                PrevButton.IsEnabled = false;
            else
                PrevButton.IsEnabled = true;

            // Every page change clears the document selection and disables Send until
            // DocumentListBox_SelectionChanged sees a new document chosen.
            DocumentScroller.ScrollToTop();
            SendButton.IsEnabled = false;
            DocumentComboBox.SelectedIndex = -1;
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            string searchFilter = SearchFilter.Text;
            IwDorviRiaAPICall dorviRiaAuth = IwDorviRiaAPICall.Instance;

            if (dorviRiaAuth.nextURL != null)
            {
                dorviRiaAuth.currentURL = dorviRiaAuth.nextURL;
                if (GetAndParseDocumentsStream(dorviRiaAuth, searchFilter) != IwStatus.OK)
                {
                    VPGASubObjectCommands.GlobalFramework.UICallback.DisplayError("Unable to Connect to Dorviria");
                    return;
                }

                // An empty next page is not shown. The handler steps back with Previous_Click,
                // which restores the last non-empty page, and then disables Next.
                if (dorviRiaAuth.DocumentIDs.Size == 0)
                {
                    Previous_Click(sender, e);
                    NextButton.IsEnabled = false;
                    return;
                }

                LoadFromAPIObject(dorviRiaAuth, 0, WorkspaceNames, ElementNames, WorkspaceIDs);
                DocumentNames.Clear();
                for (int l = 0; l < dorviRiaAuth.DocumentNames.Size; l++)
                    DocumentNames.Add(dorviRiaAuth.DocumentNames[l]);
                DocumentNames.Add("Create New Document..");

                DocumentComboBox.ItemsSource = DocumentNames;
                DocumentComboBox.SelectedIndex = 0;
                 
                if (dorviRiaAuth.nextURL == null)
                    NextButton.IsEnabled = false;
                else
                    NextButton.IsEnabled = true;
            }
            else
            {
                NextButton.IsEnabled = false;
            }

            if (dorviRiaAuth.previousURL != null)
                PrevButton.IsEnabled = true;

            DocumentScroller.ScrollToTop();
            SendButton.IsEnabled = false;
            DocumentComboBox.SelectedIndex = -1;
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            string searchFilter = SearchFilter.Text;
            IwDorviRiaAPICall dorviRiaAuth = IwDorviRiaAPICall.Instance;
            // Paging starts over before the filtered fetch. The status of this first fetch is not
            // checked here; a miss is detected through the empty DocumentIDs below.
            dorviRiaAuth.ResetURL();
            GetAndParseDocumentsStream(dorviRiaAuth, searchFilter);

            // No Docs found matching search filter
            if (dorviRiaAuth.DocumentIDs.Size == 0)
            {
                // With no matches, the filter text is cleared and the unfiltered list is loaded,
                // so the user still sees documents alongside the message.
                SearchFilter.Text = null;
                if (GetAndParseDocumentsStream(dorviRiaAuth, null) != IwStatus.OK)
                {
                    VPGASubObjectCommands.GlobalFramework.UICallback.DisplayError("Unable to Connect to Dorviria");
                    return;
                }
                VPGASubObjectCommands.GlobalFramework.UICallback.DisplayError("No Documents Matching Search Filter");
            }

            // Guarded because LoadFromAPIObject reads index 0 of DocumentIDs.
            if (dorviRiaAuth.DocumentIDs.Size > 0)
                LoadFromAPIObject(dorviRiaAuth, 0, WorkspaceNames, ElementNames, WorkspaceIDs);
            DocumentNames.Clear();
            for (int l = 0; l < dorviRiaAuth.DocumentNames.Size; l++)
                DocumentNames.Add(dorviRiaAuth.DocumentNames[l]);
            DocumentNames.Add("Create New Document..");

            DocumentComboBox.ItemsSource = DocumentNames;


            // The Next and Prev buttons are set from whether the API reports a next or previous
            // page URL after this fetch.
            if (dorviRiaAuth.nextURL == null)
                NextButton.IsEnabled = false;
            else
                NextButton.IsEnabled = true;

            if (dorviRiaAuth.previousURL == null)
                PrevButton.IsEnabled = false;
            else
                PrevButton.IsEnabled = true;

            DocumentScroller.ScrollToTop();
            SendButton.IsEnabled = false;
            DocumentComboBox.SelectedIndex = -1;

        }

        /// <summary>
        /// Closes with the current selections in place; only Cancel changes SelectedDocument to -1.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            SelectedDocument = -1;
            Close();
        }
    }
}
