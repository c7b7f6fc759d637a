/*
 * Lets the user pick visible brep objects of the open context, or takes breps passed in directly,
 * and exports them as an intermediate binary part file that an external translator process then
 * converts to the requested output file. The export button calls StartExport, which reads the
 * first queued job, transforms each solid into export units with optional Y-up rotation and
 * centering, and writes the part file. It then calls StartTranslation, which writes a task XML
 * into the local app data folder and starts a BackgroundWorker. That worker runs the translator,
 * turns percentages in its output lines into progress reports, and deletes the temporary files.
 * Completion closes the window, may upload the result, and restores the cursor and UI actions that
 * StartTranslation turned off. The static handlers reach this window only through
 * GlobalFramework.UICallback.ExportTrackerWindow, and the worker list and export path are static
 * fields shared between calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFCommon;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for ExportTracker.xaml
    /// </summary>
    public partial class ExportTracker : Window
    {
        /// <summary>
        /// Reads the global open context on every access rather than caching it, so it always
        /// reflects whichever context is open now.
        /// </summary>
        public PlatformContext Context { get { return Teltazo.VPGATopLevelObjects.Global.OpenContext; } }

        /// <summary>
        /// The units combo binds to this property, because the constructor sets the combo's
        /// DataContext to the window; the constructor presets it to the model units.
        /// </summary>
        public IwUnits ExportUnits { get; set; }
        
        // Worker thread that handles the export
        private static List<System.ComponentModel.BackgroundWorker> Workers { get; set; }

        /// <summary>
        /// A BindingList, so bound UI sees jobs as they are added. StartExport always consumes
        /// Jobs[0], and ProcessPendingJobs starts the first job still marked Pending.
        /// </summary>
        public System.ComponentModel.BindingList<FileTransInfo> Jobs { get; set; }

        /// <summary>
        /// Each new window replaces the static Workers list, so any list an earlier instance used
        /// is dropped.
        /// </summary>
        public ExportTracker()
        {
            Jobs = new System.ComponentModel.BindingList<FileTransInfo>();
            // With one slot, StartTranslation can run at most one translation at a time; a job
            // finding the slot busy stays Pending.
            int numWorkers = 1;
            Workers = new List<System.ComponentModel.BackgroundWorker>(numWorkers);
            for (int i = 0; i < numWorkers; i++)
            {
                Workers.Add(new System.ComponentModel.BackgroundWorker());
            }
            ExportUnits = Global.OpenContext.ModelUnits; // preset
            // Must run before the named controls (appUnitsLabelString, expUnitsCombo, myObjTree,
            // the check boxes) are touched below.
            this.InitializeComponent();
            var enumMaterialConverter = new Teltazo.SolidsSharp.Brep.EnumTypeConverter(typeof(Teltazo.SolidsSharp.Brep.IwUnits));
            this.appUnitsLabelString.Content = enumMaterialConverter.GetDisplayName(Global.OpenContext.ModelUnits);
            this.expUnitsCombo.DataContext = this;

            // Fills the object tree before the window is positioned and shown.
            LoadTreeFromNodes();
            // Places the window 20 units right of and below the main window's top-left corner, and
            // makes the main window its owner.
            Left = GlobalFramework.UICallback.MainWindowLeft() + 20;
            Top = GlobalFramework.UICallback.MainWindowTop() + 20;
            Owner = GlobalFramework.UICallback.GetMainWindow() as Window;
            // Y-up rotation and centering both start unchecked.
            YUPCheck.IsChecked = false;
            CenterCheck.IsChecked = false;
        }

        /// <summary>
        /// Rebuilds the tree with one item per visible top-level child that is exactly a
        /// VPGABrepObject, or a VPGARefObject whose referenced object is exactly a VPGABrepObject.
        /// The comparison uses GetType equality, so subclasses and null-free but other types are
        /// skipped.
        /// </summary>
        private void LoadTreeFromNodes()
        {
            // Clearing first keeps a rebuild from duplicating items.
            myObjTree.Items.Clear();
            var graphicObjContainer = Context.GraphicObjContainer;

            int itemID = 0;

            foreach (var child in graphicObjContainer.Children)
            {
                if (child != null)
                {
                    {
                        if (child.IsVisible)
                        {
                            if (child.GetType() == typeof(Teltazo.VPGATopLevelObjects.VPGABrepObject))
                            {
                                var assyNode = new VPGAExportGeom((child as Teltazo.VPGATopLevelObjects.VPGABrepObject));
                                itemID++;
                                var item = new TreeViewItem();
                                item = CreateFromNode(assyNode);
                                // Stores the node in the item's Resources, keyed by its type;
                                // GetNodeFromTVItem later reads it back as the item's first
                                // resource entry.
                                item.Resources.Add(assyNode.GetType(), assyNode);
                                myObjTree.Items.Add(item);
                            }
                            if (child.GetType() == typeof(Teltazo.VPGATopLevelObjects.VPGARefObject))
                            {
                                var refObject = child as Teltazo.VPGATopLevelObjects.VPGARefObject;
                                // Only references to plain brep objects are offered; references to
                                // anything else are left out of the tree.
                                if (refObject.ObjectBeingReferenced.GetType() == typeof(Teltazo.VPGATopLevelObjects.VPGABrepObject))
                                {
                                var assyNode = new VPGAExportGeom(refObject);
                                    itemID++;
                                    var item = new TreeViewItem();
                                    item = CreateFromNode(assyNode);
                                    item.Resources.Add(assyNode.GetType(), assyNode);
                                    myObjTree.Items.Add(item);
                                }
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Builds a tree item whose header is an icon and the object's ToString text side by side.
        /// It also wires the hover and click handlers that highlight the object in the views.
        /// </summary>
        private TreeViewItem CreateFromNode(VPGAExportGeom node)
        {
            Image img = new Image();
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            // The icon comes from GetMyUri; BeginInit and EndInit bracket the property assignment,
            // as BitmapImage requires.
            bitmap.UriSource = GetMyUri(node.geomObject);
            bitmap.EndInit();
            img.Source = bitmap;
            TextBlock txt = new TextBlock();
            // The leading space separates the name from the icon.
            txt.Text = " " + node.geomObject.ToString();
            StackPanel st = new StackPanel();
            st.Children.Add(img);
            st.Children.Add(txt);
            st.Orientation = Orientation.Horizontal;
            st.Margin = new System.Windows.Thickness(3.0f);

            TreeViewItem itm = new TreeViewItem();
                
            itm.Header = st;
            itm.IsExpanded = true;
            itm.MouseMove += new MouseEventHandler(tvItem_MouseMove);
            itm.MouseLeave += new MouseEventHandler(tvItem_MouseLeave);
            itm.MouseLeftButtonUp += new MouseButtonEventHandler(tvItem_MouseLeftButtonUp);
            itm.BorderThickness = new System.Windows.Thickness(1);
            return itm;
        }

        /// <summary>
        /// Chooses the icon by exact runtime type; every branch currently returns the same 16-pixel
        /// box resource.
        /// </summary>
        private Uri GetMyUri(Node child)
        {
            if (child.GetType() == typeof(Teltazo.VPGATopLevelObjects.VPGABrepObject))
            {
                return new Uri("pack://application:,,,/Cyborg3D;component/Resources/box_16.png");
            }
            else if (child.GetType() == typeof(Teltazo.VPGATopLevelObjects.VPGASubDObject))
            {
                return new Uri("pack://application:,,,/Cyborg3D;component/Resources/box_16.png");
            }
            else if (child.GetType() == typeof(Teltazo.VPGATopLevelObjects.GraphicObjContainer))
            {
                return new Uri("pack://application:,,,/Cyborg3D;component/Resources/box_16.png");
            }
            else
            {
                return new Uri("pack://application:,,,/Cyborg3D;component/Resources/box_16.png");
            }
        }

        #region Handle Jobs
        /// <summary>
        /// Queues a job and sets its outputFile to LongName with the extension replaced. For
        /// example, "C:\out\part.step" becomes "C:\out\part.IwProd", the same intermediate path
        /// that StartExport writes and the worker later deletes.
        /// </summary>
        public void AddJob(FileTransInfo input)
        {
            string userAppDataPath = GlobalFramework.UICallback.GetLocalUserAppDataPath();
            String outFileName = Path.ChangeExtension(input.LongName, "IwProd").ToString();


            input.outputFile = outFileName;
            // StartExport reads Jobs[0], so AddJob must run before the export button is used.
            this.Jobs.Add(input);
        }

        /// <summary>
        /// Set by StartTranslation to the job's inputFile and read by bw_RunWorkerCompleted as the
        /// path to upload.
        /// </summary>
        private static string ExportFileName { get; set; }

        /// <summary>
        /// Turns on the busy cursor and disables UI actions, which only bw_RunWorkerCompleted
        /// restores. It then writes the task XML and hands the job to a free worker.
        /// </summary>
        private void StartTranslation(FileTransInfo info)
        {
            GlobalFramework.UICallback.SetBusyCursor();
            Teltazo.VPGATopLevelObjects.Global.CommandModeController.UIActionsTurnedOff = true;

            ExportFileName = info.inputFile;

            string userAppDataPath = GlobalFramework.UICallback.GetLocalUserAppDataPath();
            // The generated header is followed by one file element: nameIn is the intermediate
            // IwProd file and nameOut is the final target. SecurityElement.Escape turns XML
            // specials such as & into &amp; so paths with them stay well formed.
            String xmlText = XmlHelper.GenerateTaskXML(info);
            xmlText += " <file nameIn=\"" + System.Security.SecurityElement.Escape(Path.ChangeExtension(info.LongName, "IwProd").ToString()) + "\" " + "nameOut=\"" + System.Security.SecurityElement.Escape(info.LongName) + "\" />" + Environment.NewLine;
            xmlText += "</task>" + Environment.NewLine;

            string jobStr = xmlText;

            // The job file has a fixed name, so each job overwrites the last one. The path is
            // joined without a separator, so the app data path must already end with one.
            System.IO.StreamWriter w = new System.IO.StreamWriter(userAppDataPath + "Translation.xml");
            w.WriteLine(jobStr);

            w.Close();

            // Takes the first slot that is empty or idle. If every worker is busy, no worker
            // starts and the job's status is left unchanged.
            for (int j = 0; j < Workers.Count; j++)
            {
                if (Workers[j] == null || !Workers[j].IsBusy)
                {
                    var bw = new System.ComponentModel.BackgroundWorker();
                    bw.WorkerReportsProgress = true;
                    bw.WorkerSupportsCancellation = true;
                    // A job is marked Running only here, once a worker is actually started for it.
                    info.MyStatus = TranslationJobStatus.Running;
                    bw.DoWork += new DoWorkEventHandler(bw_DoExportWork);
                    bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
                    bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
                    // The job object arrives in bw_DoExportWork as e.Argument.
                    bw.RunWorkerAsync(info);
                    Workers[j] = bw;
                    break;
                }
            }
        }

        /// <summary>
        /// Starts at most one job per call: the first with Pending status.
        /// </summary>
        public void ProcessPendingJobs()
        {
            for (int i = 0; i < Jobs.Count; i++)
            {
                if (Jobs[i].MyStatus == TranslationJobStatus.Pending)
                {
                    StartTranslation(Jobs[i]);
                    break;
                }
            }
        }

        /// <summary>
        /// Static handler that finds the window through UICallback; if no tracker window is
        /// registered, the report is ignored. BackgroundWorker raises this on the thread that
        /// started the worker, so the controls can be touched directly.
        /// </summary>
        private static void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if ( GlobalFramework.UICallback.ExportTrackerWindow != null)
            {
                var win = (GlobalFramework.UICallback.ExportTrackerWindow as ExportTracker);
                // Only the percentage is shown; the status text passed as UserState is not
                // displayed here.
                win.myProgressBar.Value = e.ProgressPercentage;
                win.myProgressBar.Refresh();
                win.Refresh();
                System.Threading.Thread.Sleep(10); // give the brep time to respond to repaint     
            }
        }

        /// <summary>
        /// Runs on the worker thread. It fixes the thread culture to en-US, starts the translator
        /// with the task file, and reports progress for each line the translator writes to standard
        /// output. The finally block always removes the intermediate IwProd file and the task file,
        /// including on the early return when no translator is found.
        /// </summary>
        private static void bw_DoExportWork(object sender, DoWorkEventArgs e)
        {
            CultureInfo ci = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = ci;

            string userAppDataPath = GlobalFramework.UICallback.GetLocalUserAppDataPath();
            FileTransInfo info = e.Argument as FileTransInfo;

            BackgroundWorker worker = sender as BackgroundWorker;
            string jobPath = userAppDataPath + "Translation.xml";

            try
            {
                // construct a process to call the nPower translator
                ProcessStartInfo si = null;
                // A relative name, so the translator is looked up in the current working
                // directory.
                if( File.Exists("nPowerTranslator.exe"))
                {
                    // The translator receives the task file path after -f, quoted so paths with
                    // spaces survive.
                    si = new ProcessStartInfo("nPowerTranslator.exe", " -f \"" + jobPath + "\"");
                }
                else
                {
                    // can't open process - so fail here.
                    worker.ReportProgress(100, "[Failed...No Translator Found]");
                    Thread.Sleep(100);
                    return;
                }
                Process pr = new Process();
                // Shell execution must be off for standard output to be redirected.
                si.UseShellExecute = false;
                si.RedirectStandardOutput = true;
                si.CreateNoWindow = true;
                si.ErrorDialog = true;

                pr.StartInfo = si;
                pr.Start();
                StreamReader reader = pr.StandardOutput;

                String prLine = "";
                int prPercent = 0;
                // ReadLine returns null once the process closes its output, so the loop ends when
                // the translator does.
                while ((prLine = reader.ReadLine()) != null)
                {
                    // Strips the two percent digits from the line and returns them, so a line such
                    // as "[42] writing" reports 42.
                    ExtractPercent(ref prLine, out prPercent);
                    if (worker != null)
                    {
                        worker.ReportProgress(prPercent, prLine);
                        System.Threading.Thread.Sleep(10); // give the brep time to respond to repaint
                    }
                }
                
                worker.ReportProgress(100, "[Done Translation.]");
                System.Threading.Thread.Sleep(100);
            }
            finally
            {
                // Same path as AddJob's outputFile and StartExport's output, so the intermediate
                // part file is removed after translation.
                string statusFile = Path.ChangeExtension(info.LongName, "IwProd").ToString();
                try
                {
                    if (File.Exists(statusFile))
                    { File.Delete(statusFile); }
                    if (File.Exists(jobPath))
                    { File.Delete(jobPath); }
                }
                catch
                { }
                
            }
        }

        // Format for the ExportStrings is [NN]/done
        // so just pull out the NN for purposes of the progress bar
        // but replace the string with a part withoug the percent info
        // Otherwise the percent reporting messes up the display
        static private void ExtractPercent(ref String status, out int total)
        {
            // Stays 0 when the line carries no readable percent, because TryParse also writes 0 on
            // failure.
            total = 0;
            // Only the characters at positions 1 and 2 are parsed, whatever position the bracket
            // has in the line. For "[07]Meshing" the text "07" gives 7, and Remove(1, 2) leaves
            // "[]Meshing".
            if (status.Contains('[')
                    && int.TryParse("" + status.ElementAt(1).ToString() + status.ElementAt(2).ToString(), out total))
            {
                status = status.Remove(1, 2);
            }
        }

        #endregion

        /// <summary>
        /// Runs on the UI thread after the worker finishes. It closes the tracker first, uploads
        /// the exported file only when a path, a document ID and an API instance all exist, and
        /// then undoes StartTranslation's busy cursor and UI lock.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            (GlobalFramework.UICallback.ExportTrackerWindow as ExportTracker).Close();

            // This is the job's inputFile as saved by StartTranslation, not the IwProd
            // intermediate.
            string expPath = ExportFileName;
            var mainWin = GlobalFramework.UICallback.GetMainWindow() as Window;
            String fileName = System.IO.Path.GetFileName(expPath);
            // use the the output path to upload to Dorviria, if we have the correct id's
            if (expPath != null && UISubdApplicationCommands.dorviriaDocumentID != null &&
                DorviriaAPI.IwDorviRiaAPICall.Instance != null)
            {
                FileInfo uploadFileInfo = new FileInfo(expPath);
                // Anything other than IW_SUCCESS counts as a failed upload and replaces the
                // message with an error shown in an error box.
                IwStatus uploadSuccess = DorviriaAPI.IwDorviRiaAPICall.Instance.ExecuteUploadPostRequest(uploadFileInfo,
                    UISubdApplicationCommands.dorviriaDocumentID, UISubdApplicationCommands.dorviriaWorkspaceID, UISubdApplicationCommands.dorviriaElementID);

                var sb = new System.Text.StringBuilder();
                // The document name is fetched for the message in both the success and failure
                // cases.
                String documentName = DorviriaAPI.IwDorviRiaAPICall.Instance.GetDocumentNameFromDocumentID(UISubdApplicationCommands.dorviriaDocumentID);
                sb.AppendFormat("File {0} uploaded to document {1}", fileName, documentName);

                GlobalFramework.UICallback.SetDefaultCursor();

                string documentAction = "Dorviria Upload Success";
                if (uploadSuccess != IwStatus.IW_SUCCESS)
                {
                    documentAction = "Dorviria Upload Fail";
                    sb.Clear();
                    sb.AppendFormat("Error - File {0} not uploaded to document {1}", fileName, documentName);

                    MessageBoxButton btnMessageBox = MessageBoxButton.OK;
                    MessageBoxImage icnMessageBox = MessageBoxImage.Error;

                    // Alert the user to what happened.
                    MessageBox.Show(mainWin, sb.ToString(), "Error", btnMessageBox, icnMessageBox);
                }
                else
                {
                    MessageBox.Show(mainWin, sb.ToString(), documentAction);
                }

                // Called after either outcome, only on the upload path.
                UISubdApplicationCommands.Reset();
            }

            GlobalFramework.UICallback.SetDefaultCursor();

            // Re-enables UI actions, whether or not an upload took place.
            Teltazo.VPGATopLevelObjects.Global.CommandModeController.UIActionsTurnedOff = false;

        }

        /// <summary>
        /// Runs synchronously on the caller's thread and builds one top-level assembly. Each
        /// exported solid gets its own named assembly, wrapped in an instance with identity
        /// placement. Solids come from exportBrepsIn when that array is non-empty, with optional
        /// names and placements matched by index. Otherwise they come from the tree items whose
        /// ExportNode flag is set.
        /// </summary>
        public void StartExport(Teltazo.SolidsSharp.Brep.IwUnits expUnits, bool yUpChecked, bool centerChecked,
            IwTArray<IwBrep> exportBrepsIn = null, IwTArray<String> brepNames = null, IwTArray<IwAxis2Placement> placements = null )
        {

            // Sets en-US culture on the calling thread, and it stays in effect after this method
            // returns.
            CultureInfo ci = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = ci;

            IwTArray<IwBrep> exportBreps = new IwTArray<IwBrep>();

            // Throws if no job was queued with AddJob first.
            FileTransInfo info = Jobs[0];
            var appInMeters = Teltazo.VPGATopLevelObjects.Global.OpenContext.ModelUnits;
            try
            {
                // Has to be transformed before we use it, since the VPGA brep sits at the Brep AppUnits. 
                // NOTE - in the future, this unit handling code could be improved to let us
                // export to values other than meters and still get a reasonable file out.
                double dUnitConv = 1;
                
                // The factor converting model units into the chosen export units; it multiplies
                // each solid's own scale below.
                dUnitConv = PlatformContext.ConversionScale(appInMeters, expUnits);
                IwAxis2Placement axes = IwAxis2Placement.Identity;
                IwVector3d rotAxis = new IwVector3d(1, 0, 0);
                if (yUpChecked)
                {
                    // A -90 degree turn about the X axis is folded into every solid's placement
                    // when Y-up is checked.
                    axes.RotateAboutAxisDegrees(-90.0f, rotAxis);
                }
                IwAxis2Placement placementPntMkrs;
                IwAssembly geoSolidContainerAssembly = null;
                IwAssemblyInstance geoSolidContainerAssemblyInstance = null;
                placementPntMkrs = new IwAxis2Placement(false);
                    geoSolidContainerAssembly = new IwAssembly("TopLevelAssembly");
                    // The top-level instance is the only root passed to the file writer; every
                    // per-solid instance is inserted under its assembly.
                    geoSolidContainerAssemblyInstance = new IwAssemblyInstance("TopLevelAssemblyInstance", geoSolidContainerAssembly, placementPntMkrs, 1);


                // Stays false when nothing is selected or passed in, in which case no part file is
                // written, though StartTranslation still runs.
                bool doingExport = false;
                IwExtent3d extentTotal = new IwExtent3d();
                // The combined extent starts empty and grows by union with each transformed solid;
                // centering uses it.
                extentTotal.Init();
                IwExtent3d brepExtent = new IwExtent3d();

                if (exportBrepsIn != null && exportBrepsIn.Size > 0)
                {
                    // exporting the arguments
                    int cbrepCount = 0;
                    foreach (IwBrep geoSolidOut in exportBrepsIn)
                    {
                        // Default placement with origin at zero and the standard X and Y axes,
                        // used when no placement is given at this index.
                        IwAxis2Placement pl = new IwAxis2Placement(new IwVector3d(0,0,0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
                        double scaleFactor = 1.0;
                        {
                            // A placement is used only when the array reaches this index; its X
                            // scale becomes the uniform scale for the solid.
                            if (placements != null && placements.Size > cbrepCount)
                            {
                                IwAxis2Placement axis = placements[cbrepCount];
                                scaleFactor = axis.Scale.x;
                                // The origin is divided by the X scale and the placement's scale
                                // is reset to 1, because the scale is passed separately to
                                // Transform below.
                                IwVector3d origin = axis.Origin / scaleFactor;

                                pl = new IwAxis2Placement(origin, axis.XAxis, axis.YAxis);

                                pl.Scale = new IwVector3d(1, 1, 1);
                            }
                            // Solids without a matching entry in brepNames are named
                            // "PowerSurfaceBrep".
                            String strName = "PowerSurfaceBrep";
                            if (brepNames != null && brepNames.Size > cbrepCount)
                            {
                                strName = brepNames[cbrepCount];
                            }
                            cbrepCount++;
                            // This is the actual assembly instance from VPGA layer, not IwAssemblyInstance in Model.
                            // Need to add a new assembly instance
                            IwAssembly geoSolidContainerAssembly1 = new IwAssembly(strName);

                            // Makes a copy of the brep into a new one for transforming
                            IwBrep geoSolid = new IwBrep(geoSolidOut);

                            // Composes the per-solid placement with the Y-up axes, so the rotation
                            // applies to every solid alike.
                            pl = pl.TransformAxis2Placement(axes);
                            // For example, a placement scale of 2 and a unit factor of 0.5 give a
                            // uniform factor of 1.
                            scaleFactor = scaleFactor * dUnitConv;
                            geoSolid.Transform(pl, new IwVector3d(scaleFactor, scaleFactor, scaleFactor));

                            // get extents
                            geoSolid.CalculateBoundingBox(ref brepExtent);
                            // Grows the running extent with this solid's box after it has been
                            // transformed.
                            extentTotal.Union(brepExtent, ref extentTotal);

                            geoSolidContainerAssembly1.PostInsert(geoSolid);

                            // The copies are tracked here so the finally block can dispose them
                            // once the file is written.
                            exportBreps.Add(geoSolid);

                            // Have to make a new one
                            IwAssemblyInstance geoSolidContainerAssemblyInstance1 =
                                new IwAssemblyInstance(strName, geoSolidContainerAssembly1,
                                IwAxis2Placement.Identity, 1);

                            geoSolidContainerAssembly.PostInsert(geoSolidContainerAssemblyInstance1);
                        }
                        doingExport = true;
                    }
                }
                else
                {
                    // Tree path: only items whose checkbox set ExportNode are exported, and each
                    // separate solid of a brep becomes its own assembly.
                    foreach (TreeViewItem item in myObjTree.Items)
                    {
                        // Get the geoSolid according to axis2Placements and scale

                        // grab all assemblies that are selected and export them
                        VPGAExportGeom node = GetNodeFromTVItem(item);

                        if (node.ExportNode)
                        {
                            doingExport = true;
                            var geoObj = node.geomObject;
                            var castVic = geoObj as Teltazo.VPGATopLevelObjects.VPGABrepObject;
                            var castRef = geoObj as Teltazo.VPGATopLevelObjects.VPGARefObject;
                            if (castVic != null)
                            {
                                // These solids are transformed in place and are not added to
                                // exportBreps, so the finally block does not dispose them.
                                foreach (IwBrep geoSolidOut in castVic.Brep.BreakIntoSeparateSolids())
                                {
                                    // original
                                    double scaleFactor = geoObj.NodeScale.x;
                                    IwAxis2Placement pl = geoObj.NodePlacement;

                                    IwVector3d pt = pl.Origin / scaleFactor;

                                    pl = new IwAxis2Placement(pt, pl.XAxis, pl.YAxis);
                                    
                                    pl.Scale = new IwVector3d(1, 1, 1);
                                    
                                    IwAssembly geoSolidContainerAssembly1 = new IwAssembly(geoObj.Name);

                                    pl = pl.TransformAxis2Placement(axes);
                                    scaleFactor = scaleFactor * dUnitConv;
                                    geoSolidOut.Transform(pl, new IwVector3d(scaleFactor, scaleFactor, scaleFactor));
                                    
                                    /// get extents
                                    geoSolidOut.CalculateBoundingBox(ref brepExtent);
                                    extentTotal.Union(brepExtent, ref extentTotal);

                                    geoSolidContainerAssembly1.PostInsert(geoSolidOut);

                                    IwAssemblyInstance geoSolidContainerAssemblyInstance1 =
                                        new IwAssemblyInstance(geoObj.Name, geoSolidContainerAssembly1,
                                        IwAxis2Placement.Identity, 1);

                                    geoSolidContainerAssembly.PostInsert(geoSolidContainerAssemblyInstance1);
                                }
                            }
                            else if (castRef != null)
                            {
                                // For a reference, geometry comes from the referenced brep, while
                                // placement, scale and name come from the reference node itself.
                                castVic = castRef.ObjectBeingReferenced as Teltazo.VPGATopLevelObjects.VPGABrepObject;
                                if( castVic != null )
                                {
                                    foreach (IwBrep geoSolidOut in castVic.Brep.BreakIntoSeparateSolids())
                                    {
                                        // original
                                        double scaleFactor = geoObj.NodeScale.x;
                                        IwAxis2Placement pl = geoObj.NodePlacement;

                                        IwVector3d pt = pl.Origin / scaleFactor;

                                        pl = new IwAxis2Placement(pt, pl.XAxis, pl.YAxis);
                                        pl.Scale = new IwVector3d(1, 1, 1);

                                        IwAssembly geoSolidContainerAssembly1 = new IwAssembly(geoObj.Name);

                                        pl = pl.TransformAxis2Placement(axes);
                                        scaleFactor = scaleFactor * dUnitConv;
                                        geoSolidOut.Transform(pl, new IwVector3d(scaleFactor, scaleFactor, scaleFactor));

                                        /// get extents
                                        geoSolidOut.CalculateBoundingBox(ref brepExtent);
                                        extentTotal.Union(brepExtent, ref extentTotal);

                                        geoSolidContainerAssembly1.PostInsert(geoSolidOut);

                                        IwAssemblyInstance geoSolidContainerAssemblyInstance1 =
                                            new IwAssemblyInstance(geoObj.Name, geoSolidContainerAssembly1,
                                            IwAxis2Placement.Identity, 1);

                                        geoSolidContainerAssembly.PostInsert(geoSolidContainerAssemblyInstance1);
                                    }
                                }
                            }
                        }
                    }
                }

                // list for building the brep data structures
                IwTArray<IwBrep> breps = new IwTArray<IwBrep>();


                // Collects the breps held under the top-level assembly so the centering step can
                // move each of them.
                geoSolidContainerAssembly.GetBreps(breps);

                // Compute center of the extents and move it there
                if (centerChecked)
                {
                    // Evaluating the extent at (.5, .5, .5) gives its center, and negating that
                    // gives the shift to the origin. For example, an extent from (0,0,0) to
                    // (4,2,6) gives a center of (2,1,3) and a translation of (-2,-1,-3).
                    IwVector3d xlateToCenter = -extentTotal.Evaluate(.5, .5, .5);
                    IwAxis2Placement translateAxis = IwAxis2Placement.Identity;
                    translateAxis.Translate(new IwVector3d(xlateToCenter.x, xlateToCenter.y, xlateToCenter.z));
                    
                    foreach (IwBrep b in breps)
                    {
                        // the assembly owns the breps and is translated
                        b.Transform(translateAxis, null);
                    }
                }

                // The part file is written only when at least one solid was added.
                if (doingExport)
                {
                    // Curve, surface, key and brep arrays are passed empty; all geometry reaches
                    // the writer through the top-level instance in xAssy.
                    IwTArray<IwCurve> curveArray = new IwTArray<IwCurve>();
                    IwTArray<IwSurface> surfaceArray = new IwTArray<IwSurface>();
                    IwTArray<int> surfaceKeys = new IwTArray<int>();

                    IwTArray<IwAssemblyInstance> xAssy = new IwTArray<IwAssemblyInstance>();
                    IwTArray<IwBrep> brepArray = new IwTArray<IwBrep>();

                    xAssy.Add(geoSolidContainerAssemblyInstance);

                    String userAppDataPath = GlobalFramework.UICallback.GetLocalUserAppDataPath();

                    // Same intermediate path as AddJob's outputFile and the task XML's nameIn,
                    // which the translator reads.
                    String outFileName = Path.ChangeExtension(info.LongName, "IwProd").ToString();

                    // The write blocks the calling thread, so the bar is set to 3 and repainted by
                    // hand before it, then to 15 after it.
                    myProgressBar.Value = 3;
                    (GlobalFramework.UICallback.ExportTrackerWindow as ExportTracker).myProgressBar.Refresh();
                    (GlobalFramework.UICallback.ExportTrackerWindow as ExportTracker).Refresh();
                    System.Threading.Thread.Sleep(10);
                    // Binary XML is used; the trailing remark names the ASCII alternative.
                    IwBrepData.WritePartToFile(outFileName,
                        curveArray,
                        surfaceArray,
                        surfaceKeys, xAssy, brepArray,
                        expUnits,
                        IwFileType.IW_FILE_TYPE_XML_BINARY); // IW_FILE_TYPE_XML_ASCII - for ascii version

                    myProgressBar.Value = 15;
                    (GlobalFramework.UICallback.ExportTrackerWindow as ExportTracker).myProgressBar.Refresh();
                    (GlobalFramework.UICallback.ExportTrackerWindow as ExportTracker).Refresh();
                    System.Threading.Thread.Sleep(10); // give the brep time to respond to repaint       
                }
            }
            finally
            {
                // Disposes only the copies made in the explicit path, then the array itself, even
                // if the export threw.
                foreach (IwBrep brep in exportBreps)
                {
                    brep.Dispose();
                }
                exportBreps.Dispose();
            }
            // Reached only when no exception escaped above, and then always, even if nothing was
            // written.
            StartTranslation(info);
        }

        /// <summary>
        /// Exports the tree selection: no explicit breps are passed, so StartExport takes its tree
        /// path.
        /// </summary>
        private void exportButton_Click(object sender, RoutedEventArgs e)
        {
            IwUnits expUnits = (IwUnits)expUnitsCombo.SelectedItem;
            StartExport(expUnits, YUPCheck.IsChecked.Value, CenterCheck.IsChecked.Value);
        }

        private void tvItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem itm = (TreeViewItem)sender;
            if (itm == null)
            {
                return;
            }
            VPGAExportGeom node = GetNodeFromTVItem(itm);
            if (node.GetType() == typeof(Teltazo.VPGATopLevelObjects.VPGABrepObject) ||
                    node.GetType() == typeof(VPGAExportGeom))
            {
                if (node.geomObject != null)
                {

                }
            }

        }

        /// <summary>
        /// Highlights the object under the hovered item in the views. It acts only when the global
        /// hover object changes, so repeated moves over the same item do not repaint.
        /// </summary>
        private void tvItem_MouseMove(object sender, MouseEventArgs e)
        {
            TreeViewItem itm = (TreeViewItem)sender;
            if (itm == null)
            {
                return;
            }

            VPGAExportGeom node = GetNodeFromTVItem(itm);
            if (node != null && node.GetType() == typeof(VPGAExportGeom))
            {
                var geoObj = node.geomObject;
                if (Teltazo.VPGATopLevelObjects.Global.ObjectUnderMouse != geoObj)
                {
                    itm.Background = Brushes.Yellow;
                    Teltazo.VPGATopLevelObjects.Global.ObjectUnderMouse = geoObj;
                    Teltazo.VPGATopLevelObjects.Global.ObjectUnderMouse.SetAllMeshesAttributes(true);
                    Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
                }
            }
        }


        // Mouse Leaves an item, evaulate if it's time to highlight it or something else

        private void tvItem_MouseLeave(object sender, MouseEventArgs e)
        {
            TreeViewItem itm = (TreeViewItem)sender;
            if (itm == null)
            {
                return;
            }

            var node = GetNodeFromTVItem(itm);

            if (node != null && node.GetType() == typeof(VPGAExportGeom))
            {
                var geoObj = node.geomObject;
                if (Teltazo.VPGATopLevelObjects.Global.ObjectUnderMouse == geoObj)
                {
                    Teltazo.VPGATopLevelObjects.Global.ObjectUnderMouse = null;
                    geoObj.SetAllMeshesAttributes(true);
                    Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
                }
                itm.Background = Brushes.White;

            }
        }

        /// <summary>
        /// Returns the first entry of the item's Resources, relying on LoadTreeFromNodes having
        /// stored exactly one VPGAExportGeom there; any other entry makes the cast throw.
        /// </summary>
        private VPGAExportGeom GetNodeFromTVItem(TreeViewItem itm)
        {
            var x = itm.Resources.GetEnumerator();
            x.MoveNext();
            var objVPGA = (VPGAExportGeom)x.Value;
            return objVPGA;
        }

        /// <summary>
        /// Each checkbox lives in a Grid inside the item template, so the Grid's TemplatedParent is
        /// the owning TreeViewItem. Toggling ExportNode also adds the object to or removes it from
        /// the model selection, keeping the two in step.
        /// </summary>
        private void myCheck_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chk = (CheckBox)sender;
            TreeViewItem item = (TreeViewItem)((Grid)chk.Parent).TemplatedParent as TreeViewItem;

            VPGAExportGeom myAssembly = GetNodeFromTVItem(item);
            myAssembly.ExportNode = !myAssembly.ExportNode;

            if (myAssembly.ExportNode)
            {
                Global.OpenContext.ObjectExec.Select(myAssembly.geomObject, Teltazo.VPGATopLevelObjects.SelectAction.Add);
            }
            else
            {
                myAssembly.geomObject.SelectionOff();
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Sets the checkbox's initial state from the model selection: selected objects end with
        /// ExportNode true, and unselected ones have the box cleared and ExportNode false.
        /// </summary>
        private void myCheck_Loaded(object sender, RoutedEventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            TreeViewItem item = (TreeViewItem)((Grid)chk.Parent).TemplatedParent as TreeViewItem;

            VPGAExportGeom myAssembly = GetNodeFromTVItem(item);
            myAssembly.ExportNode = !myAssembly.ExportNode;

            if (!Global.OpenContext.ObjectExec.IsSelected(myAssembly.geomObject))
            {
                chk.IsChecked = false;
                myAssembly.ExportNode = false;
            }
            else
            {
                myAssembly.ExportNode = true;
            }

        }
    }
}
