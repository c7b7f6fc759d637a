/*
 * Implements a dialog for choosing a document, one of its workspaces and a Part Studio element
 * from a remote service, with thumbnail previews. All lookups go through the shared
 * IwDorviRiaAPICall singleton, whose DocumentIDs, DocumentNames and paging URLs hold the current
 * page of documents. Choices cascade: picking a document loads its workspaces, picking a workspace
 * rebuilds the element list with small thumbnails, and picking an element shows a large preview.
 * Search, Previous and Next change the singleton's URL, fetch a new page and refill the bound
 * collections. Callers read the three Selected indices afterwards, where SelectedDocument is -1
 * for any close other than OK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Collections.ObjectModel;
using Teltazo.DorviriaAPI;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WpfDorviriaImport.xaml
    /// </summary>
    public partial class WpfDorviriaImport : Window
    {
        /// <summary>
        /// The selected element in the user interface
        /// </summary>
        public int SelectedDocument { get; set; }
        /// <summary>
        /// The selected element in the user interface
        /// </summary>
        public int SelectedWorkspace { get; set; }
        /// <summary>
        /// The selected element in the user interface 
        /// </summary>
        public int SelectedElement { get; set; }
        /// <summary>
        /// Document names 
        /// </summary>
        public ObservableCollection<string> DocumentNames { get; set; }
        /// <summary>
        /// Workspace names
        /// </summary>
        public ObservableCollection<string> WorkspaceNames { get; set; }
        /// <summary>
        /// Element names
        /// </summary>
        public ObservableCollection<string> ElementNames { get; set; }
        /// <summary>
        /// Workspace IDs
        /// </summary>
        public ObservableCollection<string> WorkspaceIDs { get; set; }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="docNames"></param>
        public WpfDorviriaImport(List<string> docNames)
        {
            // Bindings in the XAML resolve against this window's properties, and DocumentNames is
            // filled before InitializeComponent so the document list has its items when the
            // controls first bind.
            DataContext = this;
            SelectedDocument = 0;
            SelectedWorkspace = 0;
            SelectedElement = 0;
            DocumentNames = new ObservableCollection<string>();
            // The caller's names are copied, and the handlers later index DocumentIDs by the same
            // position, so docNames is expected to be in the same order as the singleton's
            // DocumentIDs.
            for (int i = 0; i < docNames.Count; i++)
                DocumentNames.Add(docNames[i]);
            InitializeComponent();
            // The window position comes from UICallback rather than from the XAML.
            Left = UICallback.NewWindowLeft();
            Top = UICallback.NewWindowTop();
            WorkspaceNames = new ObservableCollection<string>();
            ElementNames = new ObservableCollection<string>();
            WorkspaceIDs = new ObservableCollection<string>();
            IwDorviRiaAPICall osObj = IwDorviRiaAPICall.Instance;
            // Only the first document is preloaded; if the page is empty, the workspace and
            // element lists stay empty.
            if (osObj.DocumentIDs.Size > 0)
            {
                string docid = osObj.DocumentIDs[0];
                osObj.GetWorkspacesFromDocumentID(docid, WorkspaceIDs, WorkspaceNames);
                if (WorkspaceIDs.Count > 0)
                {
                    string wsid = WorkspaceIDs[0];
                    // Passing null for the ID list collects element names only; IDs are looked up
                    // by position later with GetElementIDFromWorkspaceWithTypeAndIndex.
                    osObj.GetElementsFromWorkspaceIDWithElementType(wsid, DorviRiaElementType.PartStudio, null, ElementNames);
                }
            }
        }

        /// <summary>
        /// Refreshes workspace IDs and names for the document at lDocuIdx, then loads the Part
        /// Studio elements of its first workspace. lDocuIdx must be below DocumentIDs.Size. Only
        /// workspaceIDs is cleared here.
        /// </summary>
        private void LoadFromAPIObject(IwDorviRiaAPICall osObj, int lDocuIdx, 
			ObservableCollection<string> WSNames, 
			ObservableCollection<string> EleNames,
            ObservableCollection<string> workspaceIDs)
        {
            workspaceIDs.Clear();
            string docid = osObj.DocumentIDs[lDocuIdx];
            osObj.GetWorkspacesFromDocumentID(docid, workspaceIDs, WSNames);
            // With no workspaces the element list is left as it was.
            if (workspaceIDs.Count == 0)
                return;
            //just use the first one for now
            string wsid = workspaceIDs[0];
            osObj.GetElementsFromWorkspaceIDWithElementType(wsid, DorviRiaElementType.PartStudio, null, EleNames);
        }

        private void DocumentListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var comboBox = sender as System.Windows.Controls.ListBox;
            // A negative index means the selection was cleared, for example by the paging handlers
            // setting SelectedIndex to -1. The dependent lists are emptied and SendButton is left
            // unchanged.
            if (comboBox.SelectedIndex < 0)
            {
                WorkspaceNames.Clear();
                ElementNames.Clear();
                return;
            }
            SendButton.IsEnabled = true;
            SelectedDocument = comboBox.SelectedIndex;
            IwDorviRiaAPICall osObj = IwDorviRiaAPICall.Instance;
            // This guards against the displayed list being longer than the singleton's current
            // page of IDs.
            if (SelectedDocument < osObj.DocumentIDs.Size)
                LoadFromAPIObject(osObj, SelectedDocument, WorkspaceNames, ElementNames, WorkspaceIDs);
            WorkspaceComboBox.ItemsSource = this.WorkspaceNames;
            // WorkspaceNames and WorkspaceIDs are filled together, so a combo index also indexes
            // WorkspaceIDs.
            if (WorkspaceNames.Count > 0)
                WorkspaceComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Save leaves the stream at its end, so it is rewound before BitmapImage reads it. The PNG
        /// bytes then live in the stream, and the source Bitmap can be disposed after this returns.
        /// </summary>
        public static BitmapImage CreateBitmapImageFromBitmap(System.Drawing.Bitmap bitmap)
        {
            var ms = new MemoryStream();
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

            var image = new BitmapImage();
            image.BeginInit();
            ms.Seek(0, System.IO.SeekOrigin.Begin);
            image.StreamSource = ms;
            image.EndInit();

            return image;
        }

        /// <summary>
        /// Builds PartStudioListBox items directly rather than through binding. Each row is a
        /// horizontal panel holding a thumbnail and the element name.
        /// </summary>
        private void ComboBox2_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as System.Windows.Controls.ComboBox;
            if (comboBox.SelectedIndex < 0)
                return;
            SelectedWorkspace = comboBox.SelectedIndex;
            // This bounds check keeps WorkspaceIDs[SelectedWorkspace] valid in the loop below.
            if (SelectedWorkspace != -1 && WorkspaceIDs.Count > 0 && SelectedWorkspace < WorkspaceIDs.Count)
            {
                IwDorviRiaAPICall osObj = IwDorviRiaAPICall.Instance;
                string wsid = WorkspaceIDs[SelectedWorkspace];
                osObj.GetElementsFromWorkspaceIDWithElementType(wsid, DorviRiaElementType.PartStudio, null, ElementNames);
                PartStudioListBox.Items.Clear();
                for (int i = 0; i < ElementNames.Count; i++)
                {
                    var item = new ListBoxItem();
                    StackPanel sp = new StackPanel();
                    sp.Orientation = Orientation.Horizontal;
                    Label label = new Label();
                    label.Content = ElementNames[i];
                    System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                    // See if we have the data and then display
                    string tempPngFileName = UICallback.GetLocalUserAppDataPath() + "TempPngImage.png";
                    try
                    {
                        if (System.IO.File.Exists(tempPngFileName))
                        {
                            System.IO.File.Delete(tempPngFileName);
                        }
                    }
                    catch { }
                    // The element ID is found by its position i among Part Studio elements, which
                    // relies on ElementNames listing them in the same order.
                    string eleid = osObj.GetElementIDFromWorkspaceWithTypeAndIndex(WorkspaceIDs[SelectedWorkspace], DorviRiaElementType.PartStudio, i);
                    IwStatus status = osObj.GetHttpRequestElementThumbnailImage(osObj.DocumentIDs[SelectedDocument],
                            WorkspaceIDs[SelectedWorkspace], eleid, DorviriaThumbnailImageSize.S70x40, tempPngFileName);
                    // The 70x40 thumbnail is shown at 53x30, which roughly keeps its aspect ratio:
                    // 70/40 = 1.75 and 53/30 ≈ 1.77.
                    image.Width = 53;
                    image.Height = 30;
                    // If the download fails, the Image has no source and the row shows only the
                    // label.
                    if (status == IwStatus.IW_SUCCESS)
                    {
                        Bitmap btmap = new Bitmap(tempPngFileName);
                        BitmapImage myImage = CreateBitmapImageFromBitmap(btmap);
                        // Bitmap(string) keeps the file locked until it is disposed. Disposing it
                        // right after copying the data into memory frees the temp file for the
                        // next iteration's delete and download.
                        btmap.Dispose();
                        image.Source = myImage;
                    }
                    sp.Children.Add(image);
                    sp.Children.Add(label);
                    item.Content = sp;
                    PartStudioListBox.Items.Add(item);
                }
            }
            // After a rebuild no element is selected, so the user must pick one to get the large
            // preview.
            PartStudioListBox.SelectedIndex = -1;
        }

        private void ComboBox3_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as System.Windows.Controls.ComboBox;
            if (comboBox.SelectedIndex < 0)
                return;
            // Negative indices are ignored above, so SelectedElement keeps its last real choice
            // when the combo is cleared.
            SelectedElement = comboBox.SelectedIndex;
        }

        /// <summary>
        /// Shows a 300x170 preview of the selected element in BigImage. When the download fails, or
        /// when the selection is -1, the embedded logo resource is shown instead.
        /// </summary>
        private void PartStudioListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var comboBox = sender as System.Windows.Controls.ListBox;
            SendButton.IsEnabled = true;
            SelectedElement = comboBox.SelectedIndex;
            if (SelectedElement >= 0)
            {
                IwDorviRiaAPICall osObj = IwDorviRiaAPICall.Instance;
                // The element ID is looked up by list position, as in the workspace handler, so
                // list order must match the API's Part Studio order.
                string eleid = osObj.GetElementIDFromWorkspaceWithTypeAndIndex(WorkspaceIDs[SelectedWorkspace], DorviRiaElementType.PartStudio, SelectedElement);
                string tempPngFileName = UICallback.GetLocalUserAppDataPath() + "TempPngImage.png";
                if (System.IO.File.Exists(tempPngFileName))
                {
                    System.IO.File.Delete(tempPngFileName);
                }
                IwStatus status = osObj.GetHttpRequestElementThumbnailImage(osObj.DocumentIDs[SelectedDocument],
                        WorkspaceIDs[SelectedWorkspace], eleid, DorviriaThumbnailImageSize.S300x170, tempPngFileName);
                if (status == IwStatus.IW_SUCCESS)
                {
                    Bitmap btmap = new Bitmap(tempPngFileName);
                    BitmapImage myImage = CreateBitmapImageFromBitmap(btmap);
                    btmap.Dispose();
                    BigImage.Source = myImage;
                }
                else
                {
                    // The pack URI loads an image compiled into the application as a resource.
                    BitmapImage defaultImage = new BitmapImage(new Uri(@"pack://application:,,,/Cyborg3D;component/Resources/DorviriaLogoTransparent.png"));
                    BigImage.Source = defaultImage;
                }
            }
            else
            {
                BitmapImage defaultImage = new BitmapImage(new Uri(@"pack://application:,,,/Cyborg3D;component/Resources/DorviriaLogoTransparent.png"));
                BigImage.Source = defaultImage;
            }
        }

        private void searchFilter_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // Enter runs the same search as the Search button; null event args are passed
                // because Search_Click reads only SearchFilter.Text.
                Search_Click(sender, null);
            }
        }
        /// <summary>
        /// Makes the DorviRia call with a wait cursor
        /// </summary>
        /// <param name="newDorviRiaAuth"></param>
        /// <param name="searchFilter"></param>
        /// <returns></returns>
        public IwStatus GetAndParseDocumentsStream(IwDorviRiaAPICall newDorviRiaAuth, string searchFilter = null)
        {
            // The blocking fetch runs with a wait cursor, the previous cursor is put back
            // afterwards, and the API status is returned unchanged.
            var oldCursor = Cursor;
            Cursor = System.Windows.Input.Cursors.Wait;
            IwStatus res = newDorviRiaAuth.GetAndParseDocumentsStream(searchFilter);
            Cursor = oldCursor;
            return res;
        }

        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            string sFilter = SearchFilter.Text;
            IwDorviRiaAPICall osObj = IwDorviRiaAPICall.Instance;
            if (osObj.previousURL != null)
            {
                // Paging works by moving the singleton's currentURL before fetching; the current
                // filter text is sent again with the request.
                osObj.currentURL = osObj.previousURL;
                if (GetAndParseDocumentsStream(osObj, sFilter) != IwStatus.IW_SUCCESS)
                {
                    // On failure the method returns before resetting the buttons or lists, but
                    // currentURL has already moved to the previous page.
                    UICallback.DisplayError("Unable to Connect to Dorviria");
                    return;
                }

                // The first document of the new page is preloaded, the same as in the constructor.
                LoadFromAPIObject(osObj, 0, WorkspaceNames, ElementNames, WorkspaceIDs);
                DocumentNames.Clear();
                for (int i = 0; i < osObj.DocumentNames.Size; i++)
                    DocumentNames.Add(osObj.DocumentNames[i]);
                DocumentComboBox.ItemsSource = DocumentNames;
                DocumentComboBox.SelectedIndex = 0;
                NextButton.IsEnabled = true;
            }
            // The Prev button's state follows the singleton after every click, including when
            // there was no previous page to load.
            if (osObj.previousURL == null)
                PrevButton.IsEnabled = false;
            else
                PrevButton.IsEnabled = true;
            // Every path that gets here ends with the list scrolled to the top, SendButton
            // disabled and no document selected, so a new choice is needed before sending.
            DocumentScroller.ScrollToTop();
            SendButton.IsEnabled = false;
            DocumentComboBox.SelectedIndex = -1;
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            var sFilter = SearchFilter.Text;
            IwDorviRiaAPICall osObj = IwDorviRiaAPICall.Instance;
            if (osObj.nextURL != null)
            {
                osObj.currentURL = osObj.nextURL;
                if (GetAndParseDocumentsStream(osObj, sFilter) != IwStatus.IW_SUCCESS)
                {
                    UICallback.DisplayError("Unable to Connect to Dorviria");
                    return;
                }
                // An empty next page is not shown: Previous_Click reloads the page the API now
                // reports as previous, and Next is disabled because no further documents exist.
                if (osObj.DocumentIDs.Size == 0)
                {
                    Previous_Click(sender, e);
                    NextButton.IsEnabled = false;
                    return;
                }
                LoadFromAPIObject(osObj, 0, WorkspaceNames, ElementNames, WorkspaceIDs);
                DocumentNames.Clear();
                for (int i = 0; i < osObj.DocumentNames.Size; i++)
                    DocumentNames.Add(osObj.DocumentNames[i]);
                DocumentComboBox.ItemsSource = DocumentNames;
                DocumentComboBox.SelectedIndex = 0;
                if (osObj.nextURL == null)
                    NextButton.IsEnabled = false;
                else
                    NextButton.IsEnabled = true;
            }
            else
                NextButton.IsEnabled = false;
            // Prev is only ever enabled here, never disabled.
            if (osObj.previousURL != null)
                PrevButton.IsEnabled = true;
            DocumentScroller.ScrollToTop();
            SendButton.IsEnabled = false;
            DocumentComboBox.SelectedIndex = -1;
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            var sFilter = SearchFilter.Text;
            IwDorviRiaAPICall osObj = IwDorviRiaAPICall.Instance;
            // ResetURL starts the search from the first page. The first fetch's status is not
            // checked; only the resulting document count decides what happens next.
            osObj.ResetURL();
            GetAndParseDocumentsStream(osObj, sFilter);
            // When the filter matches nothing, the filter box is cleared, the unfiltered list is
            // fetched instead, and the user is told that nothing matched.
            if (osObj.DocumentIDs.Size == 0)
            {
                SearchFilter.Text = null;
                if (GetAndParseDocumentsStream(osObj, null) != IwStatus.IW_SUCCESS)
                {
                    UICallback.DisplayError("Unable to Connect to Dorviria");
                    return;
                }
                UICallback.DisplayError("No Documents Matching Search Filter");
            }
            // Workspaces are loaded only when there is at least one document, but the document
            // list is rebuilt even when empty.
            if (osObj.DocumentIDs.Size > 0)
                LoadFromAPIObject(osObj, 0, WorkspaceNames, ElementNames, WorkspaceIDs);
            DocumentNames.Clear();
            for (int i = 0; i < osObj.DocumentNames.Size; i++)
                DocumentNames.Add(osObj.DocumentNames[i]);
            DocumentComboBox.ItemsSource = DocumentNames;

            if (osObj.nextURL == null)
                NextButton.IsEnabled = false;
            else
                NextButton.IsEnabled = true;
            if (osObj.previousURL == null)
                PrevButton.IsEnabled = false;
            else
                PrevButton.IsEnabled = true;
            DocumentScroller.ScrollToTop();
            SendButton.IsEnabled = false;
            DocumentComboBox.SelectedIndex = -1;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // OnClosed reads this flag to tell OK apart from every other way of closing.
            okClicked = true;
            this.Close();
        }

        private bool okClicked = false;

        /// <summary>
        /// Callers check SelectedDocument against -1 after the window closes. Cancel_Click also
        /// sets it before closing; this check covers the title-bar close button.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Any close other than OK counts as a cancel.
            if (!okClicked)
                SelectedDocument = -1;
            base.OnClosed(e);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The -1 is set before Close, so OnClosed sees the same result when it runs.
            SelectedDocument = -1;
            this.Close();
        }
    }
}
