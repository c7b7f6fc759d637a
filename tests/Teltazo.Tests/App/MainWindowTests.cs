using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.Cyborg3D;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.App;

/// <summary>
/// The application's own App (its styles and resources) under Avalonia.Headless.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Teltazo.Cyborg3D.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    /// <summary>
    /// A window session ends with its test: the program's handles on the windows of an earlier one
    /// (GlobalUI's, made on first use by its UI callback) and the requery listeners of its controls
    /// are let go, as they are when that process ends.
    /// </summary>
    public static void ForgetWindows()
    {
        foreach (PropertyInfo window in typeof(GlobalUI).GetProperties(BindingFlags.Static | BindingFlags.Public))
            if (typeof(AvaloniaObject).IsAssignableFrom(window.PropertyType) && window.CanWrite)
                window.SetValue(null, null);
        typeof(CommandManager).GetField(nameof(CommandManager.RequerySuggested), BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
    }
}

/// <summary>
/// The test process's one main window (the program makes one per process), made as App makes it
/// once the licence check has passed: the window, ApplicationLifecycle.Initialize on it (the bridge
/// starts) and ViewportDiagnostics. The check itself is not passed here: the window is built
/// directly. It writes its settings, window position and docking layout into the user's
/// application-data folder, which is put back afterwards; its automatic script recording writes
/// under a new documents folder.
/// </summary>
public sealed class MainWindowSession : System.IDisposable
{
    readonly HeadlessUnitTestSession session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
    readonly string userFolder = GlobalCore.GetLocalUserAppDataPath();
    readonly string savedUserFiles = Path.Combine(Path.GetTempPath(), "teltazo-appdata-" + System.Guid.NewGuid().ToString("N"));
    readonly string documents = Path.Combine(Path.GetTempPath(), "teltazo-documents-" + System.Guid.NewGuid().ToString("N"));
    System.IDisposable answering;

    public WpfUIRibbonWindowArtToPart Window { get; private set; }

    /// <summary>The message boxes the program opened while its window was built and shown.</summary>
    public List<string> BoxesWhileStarting { get; private set; }

    /// <summary>The object types of the open document's scene once the window was shown.</summary>
    public string[] SceneAtStart { get; private set; }

    public MainWindowSession()
    {
        Copy(userFolder, savedUserFiles);
        Directory.CreateDirectory(documents);
        System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documents);
        HeadlessApp.ForgetWindows();
        Run(() =>
        {
            var boxes = new List<string>();
            answering = AnswerMessageBoxes(boxes);
            Window = new WpfUIRibbonWindowArtToPart();
            ApplicationLifecycle.Initialize(Window);
            ViewportDiagnostics.Start(Window);
            Window.Show();
            Dispatcher.UIThread.RunJobs();
            BoxesWhileStarting = boxes.ToList();
            SceneAtStart = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<AbsGeometricObject>().Select(item => item.GetType().Name).ToArray();
            return 0;
        });
    }

    public T Run<T>(System.Func<T> action) => session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    public T Run<T>(System.Func<Task<T>> action) => session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Runs the work in a new document (as File ▸ Close leaves one) and leaves the window as the
    /// work found it: editing ended, a new document again and the ribbon on the tab it showed.
    /// </summary>
    public T RunInNewDocument<T>(System.Func<T> work) => Run(() =>
    {
        Ribbon ribbon = Window.FindControl<Ribbon>("ribbon");
        object tab = ribbon.SelectedItem;
        UISubdApplicationCommands.CloseCurrentDocument();
        try
        {
            return work();
        }
        finally
        {
            UISubdApplicationCommands.CloseCurrentDocument();
            ribbon.SelectedItem = tab;
        }
    });

    /// <summary>
    /// Closing the main window ends the process (the program exits from its Closing handler), so
    /// the window stays; the bridge the app stops as it exits is stopped, and the program's handles
    /// on this session's windows are let go, as they are when the process ends.
    /// </summary>
    public void Dispose()
    {
        Run(() =>
        {
            answering.Dispose();
            typeof(ApplicationLifecycle).GetMethod("ShutDown", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            return 0;
        });
        session.Dispose();
        HeadlessApp.ForgetWindows();
        System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", null);
        Directory.Delete(userFolder, true);
        Copy(savedUserFiles, userFolder);
        Directory.Delete(savedUserFiles, true);
        Directory.Delete(documents, true);
    }

    /// <summary>
    /// Plays the user at the message boxes the program opens while it runs (the main window's own
    /// licence look-up refuses and says so): each is read and closed with its default button.
    /// The one started with the window does not tick in later dispatches, so a test whose job
    /// opens a box answers it with its own for the length of its dispatch.
    /// </summary>
    public static System.IDisposable AnswerMessageBoxes(List<string> seen)
    {
        var open = new List<Window>();
        var opened = Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => open.Add((Window)s));
        var timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(20) };
        timer.Tick += (_, _) =>
        {
            foreach (Window box in open.Where(w => w.IsVisible && w.GetType() == typeof(Window)).ToList())
            {
                seen.Add(box.GetVisualDescendants().OfType<SelectableTextBlock>().FirstOrDefault()?.Text);
                open.Remove(box);
                box.Close();
            }
        };
        timer.Start();
        return new Stop(() => { timer.Stop(); opened.Dispose(); });
    }

    sealed class Stop(System.Action stop) : System.IDisposable
    {
        public void Dispose() => stop();
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }
}

[CollectionDefinition("Main window")]
public sealed class MainWindowCollection : ICollectionFixture<MainWindowSession>
{
}

[Collection("Main window")]
public sealed class MainWindowTests(MainWindowSession app)
{
    [Fact]
    public void MainWindowShowsItsRibbonTabsOverAnEmptyDocument()
    {
        var (title, tabs, selected, document) = app.Run(() =>
        {
            Ribbon ribbon = app.Window.FindControl<Ribbon>("ribbon");
            string[] labels = ribbon.Items.OfType<RibbonTabItem>().Where(tab => tab.IsVisible).Select(tab => tab.Label).ToArray();
            var graphics = GlobalCore.UICallback.GetGraphicsWindow() as GraphicsDockingWindow;
            return (app.Window.Title, labels, (ribbon.SelectedItem as RibbonTabItem)?.Label, graphics?.IsOpen);
        });

        // The window's own licence look-up refuses too: it says so and goes on in demo mode.
        Assert.StartsWith("No valid Power Surfacing license.", Assert.Single(app.BoxesWhileStarting));
        Assert.StartsWith("Power Surfacing Studio (Demo)", title);
        Assert.Subset(tabs.ToHashSet(), new[] { "Viewing", "Creation", "Object", "Animate" }.ToHashSet());
        Assert.Equal("Creation", selected);
        // The document: its graphics window is open in the dock site and its scene holds only the
        // three construction planes a new document starts with.
        Assert.True(document);
        Assert.Equal(new[] { "VPGAConstructionPlane", "VPGAConstructionPlane", "VPGAConstructionPlane" }, app.SceneAtStart);
    }

    /// <summary>
    /// Object ▸ Get Physical Properties of a selected 10 x 20 x 30 B-rep box (the box command's
    /// result object, as the program makes it) shows the box's area and volume.
    /// </summary>
    [Fact]
    public void PhysicalPropertiesOfABrepBoxShowItsAreaAndVolume()
    {
        string shown = app.Run(() =>
        {
            Global.OpenContext.CleanupBeforeNewCommand();
            var box = new CreateBrepBoxCmd(Global.OpenContext.GetPartForGeometryCreation())
            {
                XLength = new Distance(10), YWidth = new Distance(20), ZHeight = new Distance(30)
            };
            var boxObject = new VPGARealBrepObject(box);
            boxObject.SetWorldTransformMatrix(AssemblyTransforms.Identity);
            boxObject.SetBrepPreservingMaterials(box.GetPrimitiveBrep());
            Global.OpenContext.ObjectExec.Select(boxObject, SelectAction.ClearSelectionListFirst);
            MassPropertiesTextBox properties = null;
            using (Window.WindowOpenedEvent.AddClassHandler(typeof(MassPropertiesTextBox), (w, _) => properties = (MassPropertiesTextBox)w))
                UIObjectLevelCommands.GetVolumeSelectedObjectRibbonCmd.Execute(null, app.Window);
            string text = properties.FindControl<TextBox>("text").Text;
            properties.Close();
            return text;
        });

        Assert.Contains("Surface Area: 2200.000 square", shown);
        Assert.Contains("Volume: 6000.000 cubic", shown);
    }

    /// <summary>
    /// A Sub-D box made in its edit (its box command on the Sub-D's undo stack; ending the edit
    /// converts it) and two B-rep boxes made as their command makes them: three commands in the part
    /// after the new document's three construction planes. The Object tab's Clear History opens its
    /// window; OK with its boxes ticked leaves the part no command but the Sub-D's container, the
    /// Sub-D, its solid and the two boxes stay in the part, and the Sub-D's undo stack is empty.
    /// </summary>
    [Fact]
    public void ClearHistoryFromItsButtonEmptiesTheTopLevelAndSubObjectHistories()
    {
        var (before, after, objects, undo) = app.RunInNewDocument(() =>
        {
            using var answering = MainWindowSession.AnswerMessageBoxes(new List<string>());
            VPGASubDObject sub = SubDEditingTests.EditBox();
            GlobalCore.UICallback.EndEditing(false);
            for (int i = 0; i < 2; i++)
            {
                var box = new CreateBrepBoxCmd(Global.OpenContext.GetPartForGeometryCreation()) { XLength = new Distance(10), YWidth = new Distance(20), ZHeight = new Distance(30) };
                new VPGARealBrepObject(box).SetBrepPreservingMaterials(box.GetPrimitiveBrep());
            }
            PartHistoryContainer part = Global.OpenContext.ActivePart;
            int Commands() => part.GetOrderedCommands().Count(command => command is not RollbackCommand);
            int commandsBefore = Commands();
            WpfClearHistoryWindow window = null;
            using (Window.WindowOpenedEvent.AddClassHandler(typeof(WpfClearHistoryWindow), (w, _) => window = (WpfClearHistoryWindow)w))
                UIComponentTopLevel.OLATPTab.ClearHistoryButton.Command.Execute(null);
            window.FindControl<Button>("OkButton").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            int left = part.GetChildrenRecursive<AbsGeometricObject>().Count(item => item is VPGASubDObject || item is VPGARealBrepObject);
            return (commandsBefore, Commands(), left, sub.SubDExec.CommandStack.CurrentCommand);
        });

        Assert.Equal((6, 1, 4), (before, after, objects));
        Assert.Null(undo);
    }

    /// <summary>
    /// A Sub-D box made and its edit ended, then Clear History with its boxes ticked and OK: Object
    /// ▸ Edit on the picked Sub-D opens it for editing again, and Sub-D Box is enabled in the edit.
    /// </summary>
    [Fact]
    public void ASubDOpensForEditingAfterClearHistory()
    {
        var (editing, box) = app.RunInNewDocument(() =>
        {
            using var answering = MainWindowSession.AnswerMessageBoxes(new List<string>());
            VPGASubDObject sub = SubDEditingTests.EditBox();
            GlobalCore.UICallback.EndEditing(false);
            WpfClearHistoryWindow window = null;
            using (Window.WindowOpenedEvent.AddClassHandler(typeof(WpfClearHistoryWindow), (w, _) => window = (WpfClearHistoryWindow)w))
                UIComponentTopLevel.OLATPTab.ClearHistoryButton.Command.Execute(null);
            window.FindControl<Button>("OkButton").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Global.OpenContext.ObjectExec.Select(sub, SelectAction.ClearSelectionListFirst);
            UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
            var result = (Global.CurrentEditingObject == sub, UISubDPrimitiveCommands.SubDBoxCommand.CanExecute(null));
            GlobalCore.UICallback.EndEditing(false);
            return result;
        });

        Assert.True(editing);
        Assert.True(box);
    }

    /// <summary>
    /// Object ▸ SubD To Mesh on the picked Sub-D box, accepted: a mesh of the box's faces, each
    /// quad split in two triangles.
    /// </summary>
    [Fact]
    public void SubDToMeshOfASubDBoxMakesAMeshOfItsFaces()
    {
        int triangles = app.RunInNewDocument(() =>
        {
            using var answering = MainWindowSession.AnswerMessageBoxes(new List<string>());
            VPGASubDObject sub = SubDEditingTests.EditBox();
            GlobalCore.UICallback.EndEditing(false);
            Global.OpenContext.ObjectExec.Select(sub, SelectAction.ClearSelectionListFirst);
            UIComponentTopLevel.OLATPTab.SubDToMeshButton.Command.Execute(null);
            Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
            return Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGAMeshObject>().Single().Mesh.NumberOfFaces;
        });

        Assert.Equal(12, triangles);
    }

    /// <summary>
    /// The Scene panel with a box, a sphere and a cylinder made by their commands: each object has
    /// its row, a click on the row selects the object and the row's box hides and shows it.
    /// </summary>
    [Fact]
    public void SceneTreeHasARowForEachObjectThatSelectsAndHidesIt()
    {
        var (rows, selected, hidden, shown) = app.RunInNewDocument(() =>
        {
            Teltazo.Tests.Documents.DocumentFileWindowTests.Place<CreateBrepBoxCmd>(UIBrepModelingCommands.CreateBoxCommand, _ => { });
            Teltazo.Tests.Documents.DocumentFileWindowTests.Place<CreateBrepSphereCmd>(UIBrepModelingCommands.CreateSphereCommand, _ => { });
            Teltazo.Tests.Documents.DocumentFileWindowTests.Place<CreateBrepCylinderCmd>(UIBrepModelingCommands.CreateCylinderCommand, _ => { });
            var viewer = (ObjectViewer)GlobalCore.UICallback.ObjectViewerWindow;
            Control[] objectRows = ((ListBox)viewer.Content).Items.OfType<Control>().Where(row => row.Tag is VPGARealBrepObject).ToArray();
            Control sphereRow = objectRows.Single(row => ((VPGARealBrepObject)row.Tag).Parent is CreateBrepSphereCmd);
            var sphere = (VPGARealBrepObject)sphereRow.Tag;
            // A left click on the row, as its pointer-released handler receives it.
            var pointer = new Avalonia.Input.Pointer(Avalonia.Input.Pointer.GetNextFreeId(), PointerType.Mouse, true);
            sphereRow.RaiseEvent(new PointerReleasedEventArgs(sphereRow, pointer, app.Window, new Point(5, 5), 0,
                new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
            IwTArray<AbsGeometricObject> selection = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            CheckBox visible = ((Panel)sphereRow).Children.OfType<CheckBox>().Single();
            visible.IsChecked = false;
            bool hiddenNow = !sphere.IsNodeVisible;
            visible.IsChecked = true;
            return (objectRows.Length, selection.Size == 1 && selection[0] == sphere, hiddenNow, sphere.IsNodeVisible);
        });

        Assert.Equal(3, rows);
        Assert.True(selected);
        Assert.True(hidden);
        Assert.True(shown);
    }

    /// <summary>
    /// A box and then a sphere placed by their Creation tab buttons; Move Back One with the sphere
    /// picked puts its command before the box's, and both stay ahead of the part's rollback marker.
    /// </summary>
    [Fact]
    public void MoveBackOneSwapsTheLastCommandWithTheOneBeforeIt()
    {
        string[] order = app.RunInNewDocument(() =>
        {
            Teltazo.Tests.Documents.DocumentFileWindowTests.Place<CreateBrepBoxCmd>(UIBrepModelingCommands.CreateBoxCommand, _ => { });
            Teltazo.Tests.Documents.DocumentFileWindowTests.Place<CreateBrepSphereCmd>(UIBrepModelingCommands.CreateSphereCommand, _ => { });
            PartHistoryContainer part = Global.OpenContext.ActivePart;
            var sphere = part.GetChildrenRecursive<VPGARealBrepObject>().Single(item => item.Parent is CreateBrepSphereCmd);
            Global.OpenContext.ObjectExec.Select(sphere, SelectAction.ClearSelectionListFirst);
            UIPartHistoryCommands.MoveBackOneCommand.Execute(null);
            return part.Children.Where(child => child is CreateBrepBoxCmd or CreateBrepSphereCmd or RollbackCommand)
                .Select(child => child.GetType().Name).ToArray();
        });

        Assert.Equal(new[] { "CreateBrepSphereCmd", "CreateBrepBoxCmd", "RollbackCommand" }, order);
    }

    /// <summary>
    /// An SVG drawing of a 40 x 20 rectangle with corners of radius 5, read as the import command's
    /// batch reader reads it: its sketch runs along the outline (two sides of 30, two of 10 and four
    /// quarter circles, about 111.4 around), whatever scale the drawing units are converted by.
    /// </summary>
    [Fact]
    public void SvgRoundedRectangleIsImportedAlongItsOutline()
    {
        string path = Path.Combine(Path.GetTempPath(), "rounded-" + Path.GetRandomFileName() + ".svg");
        File.WriteAllText(path, "<svg xmlns=\"http://www.w3.org/2000/svg\"><rect x=\"0\" y=\"0\" width=\"40\" height=\"20\" rx=\"5\"/></svg>");
        try
        {
            var (length, width) = app.RunInNewDocument(() =>
            {
                using var answering = MainWindowSession.AnswerMessageBoxes(new List<string>());
                var command = new ImportObjectsCmd(null, path, true, false, false, false, false);
                var info = new Teltazo.SolidsSharp.BrepOperations.FileTransInfo(command.FileNames, false) { m_importCmd = command };
                using var worker = new System.ComponentModel.BackgroundWorker { WorkerReportsProgress = true };
                UISubdApplicationCommands.ReadImportForAutomation(info, worker);
                double total = 0;
                var ends = new List<IwVector3d>();
                foreach (var curve in Assert.IsType<VPGASketchObject>(Assert.Single(command.GetOutputs())).Sketch.GetVisibleCurves())
                {
                    curve.Length(curve.NaturalInterval, 1e-6, out double piece);
                    total += piece;
                    curve.GetEnds(out IwVector3d start, out IwVector3d end);
                    ends.Add(start);
                    ends.Add(end);
                }
                // The longest side of the box round the curves' ends is the rectangle's width.
                double width = new[] { ends.Max(p => p.x) - ends.Min(p => p.x), ends.Max(p => p.y) - ends.Min(p => p.y),
                    ends.Max(p => p.z) - ends.Min(p => p.z) }.Max();
                return (total, width);
            });

            // The outline's length in the rectangle's widths: (80 + 10 pi) / 40.
            Assert.Equal((80 + 10 * System.Math.PI) / 40, length / width, 0.01);
        }
        finally { File.Delete(path); }
    }

    /// <summary>Materials ▸ New Material makes a material and opens Quick Settings for it.</summary>
    [Fact]
    public void NewMaterialOpensQuickSettings()
    {
        string[] opened = app.RunInNewDocument(() =>
        {
            var quickSettings = new List<string>();
            using var closing = Window.WindowOpenedEvent.AddClassHandler(typeof(MaterialQuickSettingsWindow), (window, _) =>
            {
                quickSettings.Add(((Window)window).Title);
                Dispatcher.UIThread.Post(((Window)window).Close);
            });
            var materials = (MaterialViewer)GlobalCore.UICallback.MaterialViewerWindow;
            Button newMaterial = materials.GetLogicalDescendants().OfType<Button>().Single(button => button.Content as string == "New Material");
            newMaterial.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            return quickSettings.ToArray();
        });

        Assert.Single(opened);
    }

    /// <summary>
    /// Materials ▸ New Material (its Quick Settings closed), the new material made a plastic of
    /// roughness 0.3, between the Smooth and Medium presets, and Quick Settings applied with
    /// nothing chosen: the roughness stays 0.3.
    /// </summary>
    [Fact]
    public void QuickSettingsAppliedWithNoChoiceKeepsTheRoughness()
    {
        double roughness = app.RunInNewDocument(() =>
        {
            var materials = (MaterialViewer)GlobalCore.UICallback.MaterialViewerWindow;
            void Click(string content) => materials.GetLogicalDescendants().OfType<Button>().Single(button => button.Content as string == content)
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            var before = Global.OpenContext.MaterialContainer.GetAllMaterials().ToList();
            using (Window.WindowOpenedEvent.AddClassHandler(typeof(MaterialQuickSettingsWindow), (window, _) => Dispatcher.UIThread.Post(((Window)window).Close)))
                Click("New Material");
            IwMaterialDefinition definition = Global.OpenContext.MaterialContainer.GetAllMaterials().Except(before).Single().MaterialDef;
            definition.MaterialType = IwMaterialType.Plastic;
            definition.RoughnessFactor = 0.3;
            using (Window.WindowOpenedEvent.AddClassHandler(typeof(MaterialQuickSettingsWindow), (window, _) => Dispatcher.UIThread.Post(() =>
                ((Window)window).GetLogicalDescendants().OfType<Button>().Single(button => button.Content as string == "Apply")
                    .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)))))
                Click("Quick Settings...");
            return definition.RoughnessFactor ?? double.NaN;
        });

        Assert.Equal(0.3, roughness);
    }

    /// <summary>
    /// The Viewing tab's Top, then Right a moment later, then one Undo View: the view is Top's again.
    /// </summary>
    [Fact]
    public void UndoViewAfterTopThenRightReturnsToTop()
    {
        var (top, undone) = app.RunInNewDocument(() =>
        {
            UISubDModelingCommands.TopViewRibbonCmd.Execute(null);
            IwVector3d topDirection = Global.ActiveViewport.CameraPlacement.ZAxis;
            // Camera changes less than 2 s apart count as one, as in a drag; a user's next click
            // comes later.
            Thread.Sleep(2100);
            UISubDModelingCommands.RightViewRibbonCmd.Execute(null);
            UISubdApplicationCommands.ViewportUndoCommand.Execute(null);
            return (topDirection, Global.ActiveViewport.CameraPlacement.ZAxis);
        });

        Assert.True(top.DistanceBetween(undone) < 1e-9, $"{top} != {undone}");
    }

    /// <summary>
    /// Settings' colour theme set to Light, then Dark: the Faces selection button, whose icon has a
    /// ".Dark.png" variant, shows the plain icon under Light and the dark one under Dark.
    /// </summary>
    [Fact]
    public void ThemeSwitchShowsTheLightIconUnderLightAndTheDarkIconUnderDark()
    {
        var (light, dark) = app.Run(() =>
        {
            UIColorThemeType theme = Global.PlatformSettings.ApplicationColorTheme;
            string Icon() => ((BitmapImage)UIObjectLevelCommands.FaceSelectionRibbonCmd.ImageSourceSmall).UriSource.ToString();
            try
            {
                Global.PlatformSettings.ApplicationColorTheme = UIColorThemeType.Light;
                string lightIcon = Icon();
                Global.PlatformSettings.ApplicationColorTheme = UIColorThemeType.Dark;
                return (lightIcon, Icon());
            }
            finally
            {
                Global.PlatformSettings.ApplicationColorTheme = theme;
            }
        });

        Assert.EndsWith("/SubD/A_FaceSel_32.png", light);
        Assert.EndsWith("/SubD/A_FaceSel_32.Dark.png", dark);
    }
}
