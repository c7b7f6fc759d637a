/*
 * Lists the model's visible brep objects, and references to brep objects, in a tree so the user
 * can tick which to export. It then exports them: each brep is moved and scaled into export units,
 * optionally turned to Y-up and centred, and hung under a top-level assembly. STEP output is
 * written directly; any other type is written as a binary IwProd file that an external translator
 * converts on a background worker. Each tree item keeps its VPGAExportGeom in its Resources, and
 * the check boxes flip ExportNode, which StartExport reads. Export works on Jobs[0], so AddJob
 * must run first; translator output lines become progress and a log shown at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGATopLevelObjects;
using Teltazo.AvaloniaUI;
using System.ComponentModel;
using System.Threading;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.StepFileReader;
using Path = System.IO.Path;
using GlobalCore = Teltazo.SolidsSharp.Core.GlobalCore;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia;
using Avalonia.Input;
namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for ExportTracker.axaml
    /// </summary>
    public partial class ExportTracker : ApplicationWindow
    {
        /// <summary>
        /// Expression-bodied, so every access reads Global.OpenContext afresh rather than a copy
        /// taken at construction.
        /// </summary>
        public PlatformContext Context => Global.OpenContext;

        /// <summary>
        /// Starts as the model's units; exportButton_Click passes the combo's selected item to
        /// StartExport rather than reading this property.
        /// </summary>
        public Teltazo.SolidsSharp.Core.IwUnits ExportUnits { get; set; }
        /// <summary>
        /// Static, so all windows share one list; each constructor replaces it, and
        /// StartTranslation always uses the element at index 0.
        /// </summary>
        static List<BackgroundWorker> Workers { get; set; }
        /// <summary>
        /// StartExport and bw_RunWorkerCompleted read only Jobs[0], so at least one job must be
        /// added through AddJob before an export starts.
        /// </summary>
        public BindingList<FileTransInfo> Jobs { get; set; }

        public ExportTracker()
        {
            Jobs = new BindingList<FileTransInfo>();
            int numWorkers = 1;
            Workers = new List<BackgroundWorker>(numWorkers);
            for (int i = 0; i < numWorkers; i++)
                Workers.Add(new BackgroundWorker());
            // Set before InitializeComponent, so the property already holds the model units when
            // the window's controls are created.
            ExportUnits = Context.ModelUnits;
            InitializeComponent();
            var converter = new EnumTypeConverter(typeof(Teltazo.SolidsSharp.Core.IwUnits));
            // The label shows the model units under their display name from EnumTypeConverter, not
            // the raw enum text.
            appUnitsLabelString.Content = converter.GetDisplayName(Context.ModelUnits);
            expUnitsCombo.DataContext = this;
            // Must follow InitializeComponent, because it fills myObjTree, which only exists once
            // the markup is loaded.
            LoadTreeFromNodes();

            this.Left = GlobalCore.UICallback.NewWindowLeft();
            this.Top = GlobalCore.UICallback.NewWindowTop();

            this.Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            // Both options start unticked, so by default the export neither rotates to Y-up nor
            // moves the parts to the origin.
            this.YUPCheck.IsChecked = false;
            this.CenterCheck.IsChecked = false;
        }
        /// <summary>
        /// Rebuilds the tree from scratch with one item per eligible visible object, so calling it
        /// again drops any ticks already made.
        /// </summary>
        private void LoadTreeFromNodes()
        {
            myObjTree.Items.Clear();
            var containerNode = Context.GraphicObjContainer;
            int counter = 0;
            var geomObjs = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);
            foreach (AbsGeometricObject geoObj in geomObjs)
            {
                if (geoObj != null && geoObj.IsNodeVisible)
                {
                    // The is test also accepts subclasses of VPGABrepObject, while the reference
                    // test below needs the exact type on both the reference and its target.
                    if (geoObj is VPGABrepObject)
                    {
                        VPGAExportGeom vpgaEGeom = new VPGAExportGeom(geoObj as VPGABrepObject);
                        counter++;
                        var tvItem = new TreeViewItem();
                        tvItem = CreateFromNode(vpgaEGeom);
                        // The item's Resources hold the export node under its type as key;
                        // GetNodeFromTVItem reads back the first entry, so nothing else may be
                        // added to these resources ahead of it.
                        tvItem.Resources.Add(vpgaEGeom.GetType(), vpgaEGeom);
                        myObjTree.Items.Add(tvItem);
                    }
                    if (geoObj.GetType() == typeof(VPGAReferenceObject))
                    {
                        VPGAReferenceObject refObj = geoObj as VPGAReferenceObject;
                        if (refObj.ObjectBeingReferenced.GetType() == typeof(VPGABrepObject))
                        {
                            // The node wraps the reference itself, not its target, so StartExport
                            // takes the geometry from the target but the placement and scale from
                            // the reference.
                            VPGAExportGeom vpgaEGeom = new VPGAExportGeom(refObj);
                            counter++;
                            var tvItem = new TreeViewItem();
                            tvItem = CreateFromNode(vpgaEGeom);
                            tvItem.Resources.Add(vpgaEGeom.GetType(), vpgaEGeom);
                            myObjTree.Items.Add(tvItem);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds the item's header: a horizontal row with the object's icon, from GetURI, and its
        /// ToString text. It also hooks the pointer handlers that highlight the object in the views
        /// while the pointer is over the item.
        /// </summary>
        private TreeViewItem CreateFromNode(VPGAExportGeom node)
        {
            var anImage = new Image();
            BitmapImage bitImg = new BitmapImage();
            bitImg.BeginInit();
            bitImg.UriSource = node.geomObject.GetURI();
            bitImg.EndInit();
            anImage.Source = bitImg;
            var aTextBlock = new TextBlock();
            aTextBlock.Text = " " + node.geomObject.ToString();
            var sp = new StackPanel();
            sp.Children.Add(anImage);
            sp.Children.Add(aTextBlock);
            sp.Orientation = Avalonia.Layout.Orientation.Horizontal;
            sp.Margin = new Thickness(3);
            var item = new TreeViewItem();
            item.Header = sp;
            item.IsExpanded = true;
            item.PointerMoved += tvItem_MouseMove;
            item.PointerExited += tvItem_MouseLeave;
            item.PointerReleased += tvItem_MouseLeftButtonUp;
            item.BorderThickness = new Thickness(1.0);
            return item;
        }
        /// <summary>
        /// Each branch returns the same resource URI, so the type tests do not change the result.
        /// </summary>
        private System.Uri GetMyUri(GraphNode child)
        {
            if (child.GetType() == typeof(VPGABrepObject))
            {
                return new Uri("avares://PowerSurfacingStudio/Resources/box_16.png");
            }
            if (child.GetType() == typeof(VPGASubDObject))
            {
                return new Uri("avares://PowerSurfacingStudio/Resources/box_16.png");
            }
            if (child.GetType() == typeof(GraphicObjContainer))
            {
                return new Uri("avares://PowerSurfacingStudio/Resources/box_16.png");
            }
            return new Uri("avares://PowerSurfacingStudio/Resources/box_16.png");
        }
        /// <summary>
        /// Sets outputFile to the job's target path with its extension changed to IwProd, e.g.
        /// C:\parts\wing.stp gives C:\parts\wing.IwProd. StartExport writes the intermediate file
        /// there, and the translator reads it back.
        /// </summary>
        public void AddJob(FileTransInfo input)
        {
            string locDir = GlobalCore.GetLocalUserAppDataPath();

            // the output goes into the same directory as the input file being converted
            input.outputFile = Path.ChangeExtension(input.LongName, "IwProd").ToString();
            Jobs.Add(input);
        }
        /// <summary>
        /// Static; StartTranslation stores the target path here, and bw_RunWorkerCompleted uses its
        /// file name as the title of the result message.
        /// </summary>
        private static string ExportFileName { get; set; }
        /// <summary>
        /// Writes the translator's task (Translation.xml in the user's application data: the job's
        /// options, the IwProd file to read and the file to write) and runs the translator on it in
        /// the tracker's worker.
        /// </summary>
        private void StartTranslation(FileTransInfo info)
        {
            ExportFileName = info.LongName;
            // The text returned by GenerateTaskXML is completed with a file element and the
            // closing task tag, so that text must leave the task element open. nameIn is the
            // IwProd file and nameOut the final target, both escaped for XML. The path is joined
            // by plain concatenation, so the app-data path must end with a separator;
            // bw_DoExportWork builds the same path.
            File.WriteAllText(GlobalCore.GetLocalUserAppDataPath() + "Translation.xml", XmlHelper.GenerateTaskXML(info)
                + " <file nameIn=\"" + System.Security.SecurityElement.Escape(info.outputFile) + "\" nameOut=\""
                + System.Security.SecurityElement.Escape(info.LongName) + "\" />" + Environment.NewLine + "</task>" + Environment.NewLine);
            // BackgroundWorker raises ProgressChanged and RunWorkerCompleted through the
            // synchronization context captured when RunWorkerAsync is called. That lets those
            // handlers touch the window's controls.
            BackgroundWorker worker = Workers[0];
            worker.WorkerReportsProgress = true;
            worker.DoWork += bw_DoExportWork;
            worker.ProgressChanged += bw_ProgressChanged;
            worker.RunWorkerCompleted += bw_RunWorkerCompleted;
            worker.RunWorkerAsync(info);
        }
        /// <summary>
        /// Static, so it reaches the window through UICallback.ExportTrackerWindow rather than
        /// through the sender. When no tracker window is registered, the progress is dropped.
        /// </summary>
        private static void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (Teltazo.SolidsSharp.Core.GlobalCore.UICallback.ExportTrackerWindow != null)
            {
                (Teltazo.SolidsSharp.Core.GlobalCore.UICallback.ExportTrackerWindow as ExportTracker).myProgressBar.Value = e.ProgressPercentage;
                (Teltazo.SolidsSharp.Core.GlobalCore.UICallback.ExportTrackerWindow as ExportTracker).myProgressBar.Refresh();
                (Teltazo.SolidsSharp.Core.GlobalCore.UICallback.ExportTrackerWindow as ExportTracker).Refresh();
                // The short pause after the forced refresh gives the bar time to redraw before the
                // next report.
                Thread.Sleep(10);
            }
        }
        /// <summary>
        /// Runs on the worker thread. It starts the translator with the task file, reads its
        /// standard output line by line into the job's TransLog and reports each line's percentage.
        /// Afterwards it deletes the IwProd file and the task file.
        /// </summary>
        private static void bw_DoExportWork(object sender, DoWorkEventArgs e)
        {
            // The culture is set on the worker thread itself; StartExport's culture setting
            // applies only to the thread that called it.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            string locDir = GlobalCore.GetLocalUserAppDataPath();
            var parms = (e.Argument as FileTransInfo);
            BackgroundWorker worker = sender as BackgroundWorker;
            string configFileName = locDir + @"Translation.xml";
            try
            {   // run all processes until done
                string tpFixAMFile = Path.Combine(GlobalCore.UICallback.GetApplicationDirectory(), "quadaTroTranslator.exe");
                System.Diagnostics.ProcessStartInfo pi = null;
                if (File.Exists(tpFixAMFile))
                {
                    pi = new System.Diagnostics.ProcessStartInfo(tpFixAMFile,
                        " -f " + "\"" + configFileName + "\"");
                }
                else
                {
                    // When no translator is found, the user is told and the worker reports 100
                    // with a failure text. The finally block still deletes the intermediate files,
                    // and RunWorkerCompleted still fires with an empty log.
                    GlobalCore.UICallback.DisplayMessage("Unable to Find File", tpFixAMFile + " Unable to Locate File");
                    worker.ReportProgress(100, "[Failed...No Translator Found]");
                    Thread.Sleep(100);
                    return;
                }
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                // Standard output can only be redirected when UseShellExecute is false.
                pi.UseShellExecute = false;
                pi.RedirectStandardOutput = true;
                pi.CreateNoWindow = true;
                pi.ErrorDialog = true;
                p.StartInfo = pi;
                p.Start();
                StreamReader s = p.StandardOutput;
                String str = "";
                int total = 0;
                // ReadLine returns null only once the translator closes its output, so the loop
                // keeps the worker busy for the whole run.
                while ((str = s.ReadLine()) != null)
                {
                    // For a line such as "[45 Writing faces]", total becomes 45 and the stored and
                    // reported line is "[ Writing faces]"; lines without a leading number report
                    // 0.
                    ExtractPercent(ref str, out total);
                    parms.TransLog.Add(str);
                    if (worker != null)
                    {
                        worker.ReportProgress(total, str);
                        System.Threading.Thread.Sleep(10);
                    }
                }
                // Sent after the output ends, so the bar finishes at 100 even if the last
                // translator line carried a lower figure.
                worker.ReportProgress(100, "[Done Translation.]");
                System.Threading.Thread.Sleep(100);
            }
            finally
            {
                // Rebuilds the same IwProd path that AddJob stored in outputFile. Any failure
                // while deleting is swallowed, so cleanup never replaces an earlier exception.
                string inputFile = Path.ChangeExtension(parms.LongName, "IwProd").ToString();
                try
                {
                    if (File.Exists(inputFile))
                        File.Delete(inputFile);
                    if (File.Exists(configFileName))
                        File.Delete(configFileName);
                }
                catch { }
            }
        }
        /// <summary>
        /// Treats any line containing '[' as if the two characters at index 1 and 2 were a
        /// percentage. If they parse, they are removed from the line, e.g. "[07 Reading]" gives 7
        /// and "[ Reading]". If they do not, as in "[Done]", TryParse leaves total at 0 and the
        /// line is kept unchanged.
        /// </summary>
        private static void ExtractPercent(ref string status, out int total)
        {
            total = 0;
            if (status.Contains('['))
            {
                string s = "";
                s = s + status.ElementAt(1) + status.ElementAt(2);
                if (int.TryParse(s, out total))
                    status = status.Remove(1, 2);
            }
        }
        /// <summary>
        /// Closes the tracker, shows the first job's translator log with one line per output line,
        /// restores the default cursor and turns the application's UI actions back on.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            (Teltazo.SolidsSharp.Core.GlobalCore.UICallback.ExportTrackerWindow as ExportTracker).Close();
            var mainWin = GlobalCore.UICallback.GetMainWindow();
            var fileName = Path.GetFileName(ExportFileName);
            // What the translator answered is shown once it has ended.
            GlobalCore.UICallback.DisplayMessage("Export " + fileName, string.Join(Environment.NewLine, Jobs[0].TransLog));
            GlobalCore.UICallback.SetDefaultCursor();
            Global.CommandModeController.UIActionsTurnedOff = false;
        }
        /// <summary>
        /// Exports either the breps passed in or, when exportBrepsIn is null or empty, the tree
        /// items whose ExportNode is set. brepNames and placements are read by index alongside
        /// exportBrepsIn, so they must be non-null whenever breps are passed. When an entry is
        /// missing, the name defaults and the placement stays canonical at the origin.
        /// </summary>
        public void StartExport(Teltazo.SolidsSharp.Core.IwUnits expUnits, bool yUpChecked, bool centerChecked,
            Teltazo.SolidsSharp.Core.IwTArray<IwBrep> exportBrepsIn = null,
            Teltazo.SolidsSharp.Core.IwTArray<String> brepNames = null,
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwAxis2Placement> placements = null)
        {
            // all files are written in US culture.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            // Holds the copies made from exportBrepsIn, which the finally block disposes.
            IwTArray<IwBrep> singletons = new IwTArray<IwBrep>();
            FileTransInfo parms = Jobs[0];
            var modUnits = Global.OpenContext.ModelUnits;
            var worker = parms.m_worker;
            IwTArray<IwBrep> exportBreps = new IwTArray<IwBrep>();
            try
            {
                // Every brep is scaled from model units to the chosen export units at this point;
                // CreateEntities converts nothing and names those units in the file.
                var scale = IwMath.ConversionScale(modUnits, expUnits);
                var affineScale = IwAxis2Placement.Identity; // reserved for yup rotation
                // A −90° turn about the X axis carries the model's +Z direction onto +Y under the
                // right-hand rule; the turn is later applied to every placement through
                // TransformAxis2Placement.
                if (yUpChecked)
                    affineScale.RotateAboutAxisDegrees(-90.0, new IwVector3d(1.0, 0.0, 0.0));
                IwAxis2Placement localPlacement = new IwAxis2Placement(false);
                IwAssembly quadaTroSurfacingStudioAssy = new IwAssembly("TopLevelAssembly");
                _ = new IwAssemblyInstance("TopLevelAssemblyInstance", quadaTroSurfacingStudioAssy, localPlacement, 1.0);
                bool needAssembly = false;
                // extent collects the union of every exported brep's box in export units, for
                // centring; testExtent is reused for each brep's own box.
                IwExtent3d extent = new IwExtent3d();
                extent.Init();
                IwExtent3d testExtent = new IwExtent3d();
                if (exportBrepsIn != null && exportBrepsIn.Size > 0)
                {
                    int iBrepIdx = 0;
                    foreach (IwBrep iBrep in exportBrepsIn)
                    {
                        IwAxis2Placement placement = new IwAxis2Placement();
                        placement.SetCanonical(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
                        double iscale = 1.0;
                        // Only the X component of the placement's scale is used, as a uniform
                        // factor. The origin is divided by it and the scale reset to 1. E.g.
                        // origin (10,0,0) with scale 2 becomes origin (5,0,0) with iscale 2 before
                        // the unit factor is applied.
                        if (placements.Size > iBrepIdx)
                        {
                            IwAxis2Placement p = placements[iBrepIdx];
                            iscale = p.Scale.x;
                            IwVector3d o = p.Origin / iscale; // or p.Origin if you intend to scale at export
                            placement = new IwAxis2Placement(o, p.XAxis, p.YAxis);
                            placement.Scale = new IwVector3d(1.0, 1.0, 1.0);
                        }
                        string brepName = "PowerSurfaceBrep";
                        if (brepNames.Size > iBrepIdx)
                            brepName = brepNames[iBrepIdx];
                        iBrepIdx++;
                        IwAssembly singleAssembly = new IwAssembly(brepName);
                        // The IwBrep built from iBrep is what gets transformed, stored in the
                        // assembly and disposed in finally.
                        var xBrep = new IwBrep(iBrep);
                        placement = placement.TransformAxis2Placement(affineScale);
                        iscale *= scale;
                        xBrep.Transform(placement, new IwVector3d(iscale, iscale, iscale));
                        xBrep.CalculateBoundingBox(ref testExtent);
                        extent.Union(testExtent, ref extent);
                        singleAssembly.PostInsert(xBrep);
                        singletons.Add(xBrep);
                        IwAssemblyInstance anInstance =
                            new IwAssemblyInstance(brepName, singleAssembly, IwAxis2Placement.Identity, 1.0);
                        quadaTroSurfacingStudioAssy.PostInsert(anInstance);
                        needAssembly = true;
                    }
                }
                else
                {
                    // Items are visited in tree order. Each solid that BreakIntoSeparateSolids
                    // yields gets its own assembly and instance, all named after the object, so
                    // several instances can share one name.
                    foreach (var viewHost in myObjTree.Items)
                    {
                        TreeViewItem tvItem = (TreeViewItem)viewHost;
                        VPGAExportGeom vpgaExpGeom = GetNodeFromTVItem(tvItem);
                        if (vpgaExpGeom.ExportNode)
                        {
                            // Set once any item is ticked, even a reference whose target turns out
                            // not to be a brep.
                            needAssembly = true;
                            VPGABrepObject brepObj = vpgaExpGeom.geomObject as VPGABrepObject;
                            VPGAReferenceObject refObj = vpgaExpGeom.geomObject as VPGAReferenceObject;
                            if (brepObj != null)
                            {
                                foreach (var brep in brepObj.Brep.BreakIntoSeparateSolids())
                                {
                                    // Same placement rule as for passed-in breps, but the scale
                                    // and placement come from the tree node; for a reference these
                                    // are the reference's own, applied to the target's solids.
                                    double iscale = vpgaExpGeom.geomObject.NodeScale.x;
                                    IwAxis2Placement placement = vpgaExpGeom.geomObject.NodePlacement;
                                    IwVector3d o = placement.Origin / iscale; // or p.Origin if you intend to scale at export
                                    placement = new IwAxis2Placement(o, placement.XAxis, placement.YAxis);
                                    placement.Scale = new IwVector3d(1.0, 1.0, 1.0);
                                    IwAssembly singleAssembly = new IwAssembly(vpgaExpGeom.geomObject.Name);
                                    placement = placement.TransformAxis2Placement(affineScale);
                                    iscale *= scale;
                                    brep.Transform(placement, new IwVector3d(iscale, iscale, iscale));
                                    brep.CalculateBoundingBox(ref testExtent);
                                    extent.Union(testExtent, ref extent);
                                    singleAssembly.PostInsert(brep);
                                    IwAssemblyInstance anInstance =
                                        new IwAssemblyInstance(vpgaExpGeom.geomObject.Name, singleAssembly, IwAxis2Placement.Identity,
                                           1.0);
                                    quadaTroSurfacingStudioAssy.PostInsert(anInstance);
                                }
                            }
                            else if (refObj != null)
                            {
                                brepObj = refObj.ObjectBeingReferenced as VPGABrepObject;
                                if (brepObj != null)
                                {
                                    foreach (var brep in brepObj.Brep.BreakIntoSeparateSolids())
                                    {
                                        double iscale = vpgaExpGeom.geomObject.NodeScale.x;
                                        IwAxis2Placement placement = vpgaExpGeom.geomObject.NodePlacement;
                                        IwVector3d o = placement.Origin / iscale; // or p.Origin if you intend to scale at export
                                        placement = new IwAxis2Placement(o, placement.XAxis, placement.YAxis);
                                        placement.Scale = new IwVector3d(1.0, 1.0, 1.0);
                                        IwAssembly singleAssembly = new IwAssembly(vpgaExpGeom.geomObject.Name);
                                        placement = placement.TransformAxis2Placement(affineScale);
                                        iscale *= scale;
                                        brep.Transform(placement, new IwVector3d(iscale, iscale, iscale));
                                        brep.CalculateBoundingBox(ref testExtent);
                                        extent.Union(testExtent, ref extent);
                                        singleAssembly.PostInsert(brep);
                                        IwAssemblyInstance anInstance =
                                            new IwAssemblyInstance(vpgaExpGeom.geomObject.Name, singleAssembly, IwAxis2Placement.Identity,
                                               1.0);
                                        quadaTroSurfacingStudioAssy.PostInsert(anInstance);
                                    }
                                }
                            }
                        }
                    }
                }
                IwTArray<IwBrep> ibreps = new IwTArray<IwBrep>();
                // Collects the breps inserted above, which now carry every placement, scale and
                // Y-up turn, for centring and writing.
                quadaTroSurfacingStudioAssy.GetBreps(ibreps);
                if (centerChecked)
                {
                    // Evaluating the box at 0.5 on each axis gives its middle, and translating by
                    // the negative moves that point to the origin. E.g. a box from (0,0,0) to
                    // (10,4,2) is shifted by (−5,−2,−1). Centring comes after unit scaling and
                    // Y-up, so the shift is in export units.
                    var offVec = -extent.Evaluate(0.5, 0.5, 0.5);
                    var plac = IwAxis2Placement.Identity;
                    plac.Translate(offVec);
                    foreach (var aBrep in ibreps)
                        aBrep.Transform(plac);
                }
                // When nothing was ticked and no breps were passed, no file is written and the
                // finally block just closes the window.
                if (needAssembly)
                {
                    // Only shells is filled; the curve, surface, reference-count and instance
                    // arrays go to the writers empty.
                    IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
                    IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
                    IwTArray<int> refCount = new IwTArray<int>();
                    IwTArray<IwAssemblyInstance> asyInstList = new IwTArray<IwAssemblyInstance>();
                    IwTArray<IwBrep> shells = new IwTArray<IwBrep>();
                    shells.Append(ibreps);
                    GlobalCore.GetLocalUserAppDataPath();
                    string tempOutputFile = parms.LongName;
                    // StartExport runs on the UI thread from the button, so the bar is set
                    // directly here rather than through the worker.
                    myProgressBar.Value = 3;
                    (GlobalCore.UICallback.ExportTrackerWindow as ExportTracker).myProgressBar.Refresh();
                    (GlobalCore.UICallback.ExportTrackerWindow as ExportTracker).Refresh();
                    Thread.Sleep(10);
                    if (parms.OutputType != ExportType.STEP)
                    {
                        // The other formats are the translator's: it reads the breps from the
                        // IwProd file AddJob named and writes the chosen file.
                        IwBrepData.WritePartToFile(parms.outputFile, curves, surfaces, refCount, asyInstList, shells,
                            expUnits, IwFileType.BinaryFileType, 0, IwBrepData.CurrentVersion);
                        StartTranslation(parms);
                        // The finally block still runs on this return: it disposes the copies and
                        // closes the window while the worker carries on with the translation.
                        return;
                    }
                    // STEP is written in-process to the job's target path, with no intermediate
                    // file and no translator, so no log is shown for it.
                    var stpp = new StepFileParser();
                    string filename = tempOutputFile;
                    var sfData = new StepFileData();
                    var header = new StepHeader();
                    // Only the header's file name depends on the job; every other header field is
                    // a fixed string.
                    header.Name = Path.GetFileName(filename);
                    header.IsoStandard = "STEP AP242";
                    header.Description = @"AP242 mechanical design 3D part/assembly";
                    header.ImplementationLevel = @"2;1";
                    header.Author = @"Alex Sample";
                    header.Organization = @"quadaTroSoftware a division of TeltaZo, Inc.";
                    header.PreprocessorVersion = @"TeltaZo Solids# STEP Exporter v1.0";
                    header.OriginatingSystem = @"PelsaVia Reverse Engineering";
                    header.Authorization = @"Released for manufacturing";
                    header.SchemaIdentifiers.Add(@"AP203_CONFIGURATION_CONTROLLED_3D_DESIGN_OF_MECHANICAL_PARTS_AND_ASSEMBLIES_MIM_LF { 1 0 10303 403 2 1 2}");
                    sfData.Header = header;
                    sfData.CreateEntities(curves, surfaces, asyInstList, shells,
                        expUnits); // all unit conversion is done above
                    stpp.WriteStepFile(sfData, filename);
                    myProgressBar.Value = 100;
                    (GlobalCore.UICallback.ExportTrackerWindow as ExportTracker).myProgressBar.Refresh();
                    (GlobalCore.UICallback.ExportTrackerWindow as ExportTracker).Refresh();
                    Thread.Sleep(10);
                }
            }
            finally
            {
                // Runs on success, on return and on exceptions; an exception still propagates
                // after the copies are disposed and the window closed.
                foreach (IwBrep sing in singletons)
                    sing.Dispose();
                singletons.Dispose();
                (GlobalCore.UICallback.ExportTrackerWindow as ExportTracker).Close();
            }
        }
        /// <summary>
        /// Passes no breps, names or placements, so StartExport exports the ticked tree items; the
        /// combo's selected item must be an IwUnits value.
        /// </summary>
        private void exportButton_Click(object sender, RoutedEventArgs e)
        {
            IwUnits expUnits = (IwUnits)(this.expUnitsCombo.SelectedItem);
            StartExport(expUnits, (bool)YUPCheck.IsChecked, (bool)CenterCheck.IsChecked);
        }
        private void tvItem_MouseLeftButtonUp(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            TreeViewItem tvItem = (TreeViewItem)sender;
            if (tvItem == null)  return;
            VPGAExportGeom partNode = GetNodeFromTVItem(tvItem);
        }
        /// <summary>
        /// Highlights the item and makes its object the hit under the mouse. The repaint happens
        /// only while Global.ObjectUnderMouse is some other object, so repeated move events over
        /// the same item do not repaint each time.
        /// </summary>
        private void tvItem_MouseMove(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            TreeViewItem tvItem = (TreeViewItem)sender;
            if (tvItem == null)
                return;
            VPGAExportGeom vpgaExpGeom = GetNodeFromTVItem(tvItem);
            if (vpgaExpGeom != null)
            {
                // The exact type test skips subclasses of VPGAExportGeom.
                if (vpgaExpGeom.GetType() == typeof(VPGAExportGeom))
                {
                    AbsGeometricObject g = vpgaExpGeom.geomObject;
                    if (!ReferenceEquals(Global.ObjectUnderMouse, g))
                    {
                        tvItem.Background = Avalonia.Media.Brushes.Yellow;
                        Global.HitUnderMouse = new SelectionHit { hitNode = g };
                        g.SetAllMeshesAttributes(true);
                        Global.RepaintAllViews();
                    }
                }
            }
        }
        /// <summary>
        /// Clears the hover hit only when this item's object is the one under the mouse, but always
        /// returns the item's background to white.
        /// </summary>
        private void tvItem_MouseLeave(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            TreeViewItem tvItem = (TreeViewItem)sender;
            if (tvItem == null)
                return;
            VPGAExportGeom vpgaExpGeom = GetNodeFromTVItem(tvItem);
            if (vpgaExpGeom != null)
            {
                if (vpgaExpGeom.GetType() == typeof(VPGAExportGeom))
                {
                    AbsGeometricObject g = vpgaExpGeom.geomObject;
                    if (ReferenceEquals(Global.ObjectUnderMouse, g))
                    {
                        Global.HitUnderMouse = null;
                        g.SetAllMeshesAttributes(true);
                        Global.RepaintAllViews();
                    }
                    tvItem.Background = Avalonia.Media.Brushes.White;
                }
            }
        }
        /// <summary>
        /// Returns the value of the item's first resource and ignores its key, which relies on the
        /// export node being the item's first resource.
        /// </summary>
        private VPGAExportGeom GetNodeFromTVItem(TreeViewItem itm)
        {
            var keys = itm.Resources.GetEnumerator();
            keys.MoveNext();
            var key = keys.Current.Key;
            var VPGAnode = (VPGAExportGeom)keys.Current.Value;
            return VPGAnode;
        }
        /// <summary>
        /// Reaches the tree item through the check box's parent Grid and that Grid's templated
        /// parent, so the check box must sit directly in a Grid of the item's template. The
        /// ExportNode flag is mirrored into the model's selection: ticking adds the object to the
        /// selection list, and unticking turns its selection off.
        /// </summary>
        private void myCheck_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            TreeViewItem tvi = ((((sender as CheckBox).Parent as Grid).TemplatedParent) as TreeViewItem);
            VPGAExportGeom vpgaExpGeom = GetNodeFromTVItem(tvi);
            vpgaExpGeom.ExportNode = !vpgaExpGeom.ExportNode;
            if (vpgaExpGeom.ExportNode)
                Global.OpenContext.ObjectExec.Select(vpgaExpGeom.geomObject, SelectAction.AddToSelectionList);
            else
                vpgaExpGeom.geomObject.SelectionOff();
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Whatever the flip leaves, ExportNode ends equal to whether the object is currently
        /// selected. An unselected object's box is unticked, while a selected object's box keeps
        /// the state the template gave it.
        /// </summary>
        private void myCheck_Loaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            TreeViewItem tvi = ((((sender as CheckBox).Parent as Grid).TemplatedParent) as TreeViewItem);
            VPGAExportGeom vpgaExpGeom = GetNodeFromTVItem(tvi);
            vpgaExpGeom.ExportNode = !vpgaExpGeom.ExportNode;
            if (!Global.OpenContext.ObjectExec.IsObjectSelected(vpgaExpGeom.geomObject))
            {
                (sender as CheckBox).IsChecked = false;
                vpgaExpGeom.ExportNode = false;
                return;
            }
            vpgaExpGeom.ExportNode = true;
        }
    }
}
