/*
 * Handles the add-in's command and toolbar callbacks in SolidWorks, each public method reacting to
 * one user action on the subdivision editor reached through the shared Global state. Most creation
 * commands set GlobalOptionsWindow.SwBodyVisibleByDefault to true and call InitializePrimitive,
 * which checks the license, settles which part document is edited and loads a blank
 * VPGASubDObject; the command then hands that object to a SketchPage setup method and redraws. The
 * reference-mesh methods attach, flip or detach a VPGAMeshObject on the object being edited. The
 * window methods toggle editor panels by inverting their IsShown flag, and ExecuteCommand is the
 * shared route for running a named UI command and refreshing icons and the view.
 */
using Microsoft.CSharp.RuntimeBinder;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksTools;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using SolidWorks.Interop.swpublished;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.LicenseInterface;
using static Teltazo.VPGASubObjectCommands.GlobalFramework;
using static SolidWorks.Interop.swconst.swDocumentTypes_e;

namespace SolidWorksImporter
{
    public partial class SwAddin : ISwAddin, ISwComFeature
    {
        //-----------EventCallbacks

        public void FlipReferenceMeshNormals()
        {
            // Each guard returns silently, so the flip does nothing unless a VPGASubDObject is
            // being edited and its reference geometry is a VPGAMeshObject.
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd == null)
                return;
            VPGAMeshObject mesh = subd.ReferenceGeometry as VPGAMeshObject;
            if (mesh == null)
                return;
            mesh.FlipMeshNormals();
        }

        public void ClearReferenceMesh()
        {

            // Same guards as FlipReferenceMeshNormals: without an edited subd holding a mesh
            // reference, nothing is cleared.
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd == null)
                return;
            VPGAMeshObject mesh = subd.ReferenceGeometry as VPGAMeshObject;
            if (mesh == null)
                return;
            // The remove-all-reference-constraint command runs while subd.ReferenceGeometry still
            // holds the mesh; the references are nulled only after it.
            ExecuteCommand(Strings.CommandLabels.RemoveAllReferenceConstraint);
            subd.ReferenceGeometry = null;

            // The executive keeps its own reference and constraint flag, separate from the
            // object's, so both must be cleared along with the object's drawing and mode flags.
            subd.SubDExec.IsConstrainedToReferenceGeometry = false;
            subd.SubDExec.ReferenceGeometry = null;
            subd.DrawOverReferenceMesh = false;
            subd.inRefMeshMode = false;
            // The mesh may be shared, so it is disposed only if no child in the graphic container
            // still references it. subd's own reference was nulled above, so subd never counts.
            // Example: two subds share one mesh; clearing the first finds the second still holding
            // it, dispose stays false and the mesh survives.
            bool dispose = true;
            foreach (VPGASubDObject obj in Global.OpenContext.GraphicObjContainer.Children)//Most likely won't have more than 2 VPGASubDObject
            {
                // Compared by reference identity; the loop stops at the first holder found.
                if (obj.ReferenceGeometry != null && obj.ReferenceGeometry as VPGAMeshObject == mesh)
                {
                    dispose = false;
                    break;
                }
            }
            // mesh is non-null here because of the earlier guard; setting the local to null only
            // drops this method's own reference.
            if (dispose == true && mesh != null)
            {
                mesh.Dispose();
                mesh = null;
            }

            // Invalidates executive, display, graphics, bounding box and tree state and rebuilds
            // the parent, so the object is recomputed and redrawn without the reference mesh.
            subd.Invalidate(ValidationTypes.ExecutiveInvalidations
                          | ValidationTypes.DPInvalidations
                          | ValidationTypes.GraphicsInvalidation
                          | ValidationTypes.BoundingBoxInvalidation
                          | ValidationTypes.TreeUpdateRequired
                          | ValidationTypes.RebuildParent);

            // Hides the retopology panel now that no reference mesh remains.
            SubDEditor.SetRetopoPanelVisibility(false);

            //need to set boundary selection back to default mode to avoid closing form
            //when selecting edges to use for constraining
            if (SubDEditor.BoundaryUIGroup != null)
                SubDEditor.BoundaryUIGroup.AddBoundaryUpdate();
        }

        public void ExtractReferenceMeshFromBody()
        {
            // The license check gates the whole command; on failure nothing is loaded and
            // ImportingFromFile is left untouched, since the return comes before the try block.
            if (!CheckPSScanLicense(true))
                return;
            try
            {
                VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
                // The progress dialog runs LoadSelectedBodyTessellationIntoSW as its load
                // callback. The subd read before the dialog is never used.
                LoadFileProgress lfp = new LoadFileProgress(this, "");

                lfp.LoadCallback = new LoadFileProgress.LoadFromFile(SubDObjectToSW.LoadSelectedBodyTessellationIntoSW);
                lfp.ShowDialogAsSWChild();

                // subd is read again after the dialog, so editing is enabled on whatever object is
                // current once loading has finished.
                subd = Global.CurrentEditingObject as VPGASubDObject;
                if (subd != null)
                {
                    // Enables editing on the loaded object and zooms the view to fit it.
                    SubDEditor.EnableEditing(true, subd, true, false, null, true, false);
                    SwUtilities.ZoomToFit();
                }
            }
            catch (Exception e)
            {
                // Any exception during the load is shown to the user as a warning message box with
                // an OK button instead of being propagated.
                SubdivisionEditor.Addin.iSwApp.SendMsgToUser2("quadaTro: Failed to extract from selected Body.  Please contact support.\n", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }
            finally
            {
                // ImportingFromFile is reset on every exit from the try block, whether the load
                // succeeded or threw.
                ImportingFromFile = false;
            }
        }

        public void ExtractReferenceMeshFromSurface()
        {
            // Tessellates the owning body of each selected face, pulls that face's mesh out of the
            // tessellation, then merges all of them into one poly-brep and builds a single mesh
            // from it.
            IwTArray<IwPolyBrep> pbreps = new IwTArray<IwPolyBrep>();
            IwTArray<Face2> surfs = SwUtilities.GetSelectedSurfaces();

            for (int i = 0; i < surfs.Size; i++)
            {
                Body2 bod = surfs[i].GetBody();
                // The whole body is tessellated once for each selected face, so a body with three
                // selected faces is tessellated three times.
                Tessellation t = bod.GetTessellation(null);

                IwPolyBrep pb = SwUtilities.GetTessellationMeshFromFace(t, surfs[i]);
                pbreps.Add(pb);
            }
            IwPolyBrep mergedPB = new IwPolyBrep(1e-12);

            // Every face of every per-face brep is copied into mergedPB, so the resulting mesh
            // spans all selected surfaces together. With no faces selected, both loops are skipped
            // and the mesh is built from an empty brep.
            foreach (IwPolyBrep pb in pbreps)
                mergedPB.CopyFacesFrom(pb, null, true, true, null, null, false, false);

            IwMesh mesh = mergedPB.CreateMeshStructureFromPolyBrep(false, false);

            // Two branches follow. If an object is already being edited, the mesh is only added to
            // the open context and the display switches to Surface. Otherwise a new object is
            // created and given the mesh as its reference.
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if (subd != null)
            {
                Global.OpenContext.AddMeshObject(mesh);
                subd.DisplayMode = DisplayMode.Surface;
            }

            if (subd == null)
            {
                // The active part context is bound to the current part document before anything is
                // added to Global.OpenContext.
                SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.BindContextToModelDoc(SwUtilities.GetPartModDoc() as PartDoc);

                VPGAMeshObject meshObj = Global.OpenContext.AddMeshObject(mesh);
                // An empty poly-brep flagged as closed is loaded in metres to produce the new subd
                // that will carry the reference mesh; ClosedFlags holds one entry per brep in
                // pbArr1.
                IwPolyBrep pb1 = new IwPolyBrep(1e-6);
                IwTArray<IwPolyBrep> pbArr1 = new IwTArray<IwPolyBrep>();
                pbArr1.Add(pb1);
                IwTArray<bool> ClosedFlags = new IwTArray<bool>();
                ClosedFlags.Add(true);
                subd = SubDObjectToSW.LoadPolyBrepsIntoSW(pbArr1, ClosedFlags, null, DisplayMode.Surface, swLengthUnit_e.swMETER, false);

                // Puts the new object into reference-mesh mode: the mesh is its reference,
                // snapping goes onto faces, edges and vertices stay visible, z-buffering is off
                // and the viewport shows wireframe, before editing is enabled.
                subd.ReferenceGeometry = meshObj;
                subd.ZBufferEnabled = false;
                subd.DisplayMode = DisplayMode.Surface;
                subd.HighlightSubDMesh = false;
                subd.HideEdges = false;
                subd.HideVertices = false;
                subd.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.OnFaces);
                subd.inRefMeshMode = true;
                Global.ActiveViewport.DisplayWireframe = true;
                SubDEditor.EnableEditing(true, subd, true, false, null, true, false);
            }
        }

        /// <summary>
        /// Returns 1 only when an open context, an editing object, an EditSubdPMPage user page and
        /// its editSubdPropertyPage all exist; any missing link gives 0.
        /// </summary>
        public int InEditingMode()
        {
            if (Global.OpenContext == null) return 0;
            if (Global.CurrentEditingObject == null) return 0;
            EditSubdPMPage userpage = Global.OpenContext.UserPage as EditSubdPMPage;
            if (userpage == null) return 0;
            if (userpage.editSubdPropertyPage == null) return 0;
            return 1;
        }
        public void CloseWithGreenCheck()
        {
            // ClosePPM is passed true here and false in CloseWithRedX; both methods only forward
            // to it.
            SubdivisionEditor.Addin.ClosePPM(true);
        }
        public void CloseWithRedX()
        {
            SubdivisionEditor.Addin.ClosePPM(false);
        }
        public void ShowEditPage()
        {
            // Shows the edit page only when a context, an editing object and an EditSubdPMPage
            // user page all exist; otherwise it returns silently.
            if (Global.OpenContext == null) return;
            if (Global.CurrentEditingObject == null) return;
            EditSubdPMPage userpage = Global.OpenContext.UserPage as EditSubdPMPage;
            if (userpage == null) return;
            userpage.Show();

        }
        public void ReSetPowerSurfaceToolbars()
        {
            if (GlobalOptionsWindow.s_options != null)
            {
                // Writing the marker string to CurrentVersion changes the options' UI culture, as
                // the existing note says. The current thread then adopts that culture before
                // SaveConfig, and only if OptionsWindow returns a window.
                GlobalOptionsWindow.s_options.CurrentVersion = "Force Reset of Toolbars";//changes GlobalOptions threads CurrentUICulture
                GlobalOptionsWindow options = OptionsWindow;
                if (options != null)
                {
                    //set CurrentUICulture of active thead to GlobalOptions CurrentUICulture
                    System.Threading.Thread.CurrentThread.CurrentUICulture = GlobalOptionsWindow.CurrentUICulture;
                    options.SaveConfig();
                }
            }
        }
        public void LaunchHelp()
        {
            // folder starts empty so the error message still has a value if GetSWAppFolder throws.
            // The PDF name is appended directly, so the folder string must already end in a path
            // separator. An empty folder opens nothing and shows no message.
            string folder = "";
            try
            {
                folder = SwUtilities.GetSWAppFolder();
                if (folder != "")
                {
                    folder = folder + "PowerSurfacingHelp.pdf";
                    // Process.Start on a document path hands the file to the program the system
                    // associates with PDFs; any failure lands in the catch below.
                    System.Diagnostics.Process.Start(folder);
                }
            }
            catch (Exception e)
            {
                SubdivisionEditor.Addin.iSwApp.SendMsgToUser2("Failed to open pdf. The help document can be found at " + folder + ".", 1, 2);
            }
        }

        public void LaunchShellingHelp()
        {
            string folder = "";
            try
            {
                // Same flow as LaunchHelp, with the shelling PDF name appended instead.
                folder = SwUtilities.GetSWAppFolder();
                if (folder != "")
                {
                    folder = folder + "PowerShelling.pdf";
                    Process.Start(folder);
                }
            }
            catch (Exception e)
            {
                SubdivisionEditor.Addin.iSwApp.SendMsgToUser2("Failed to open pdf. The help document can be found at " + folder + ".", 1, 2);
            }
        }

        public void License()
        {
            // Opens the shared license form as a modal dialog.
            TopLevelLicenseForm.Instance.ShowDialog();
        }

        public int EnableObjectLevelPick()//Enables/Disables pickCallback based on condition
        {
            // Returns 1 to enable the pick callback only when the editor exists, a context is
            // open, the graphic container holds at least two children and DrawEverySubD is set.
            // Example: a context with a single child returns 0 whatever DrawEverySubD holds.
            if (SubDEditor == null) return 0;//when removing addin
            if (Global.OpenContext == null) return 0;
            if (Global.OpenContext.GraphicObjContainer.Children.Count < 2) return 0;//only pick faces if 2 or more
            if (!SubDEditor.DrawEverySubD) return 0;

            return 1;//pickCallback enabled
        }


        public void About()
        {
            // The About windows are shown modeless, and a new window is created on each call.
            AboutWindow aw = new AboutWindow("About Power Surfacing");
            aw.Show();
        }

        public void AboutPowerShell()
        {
            AboutWindow aw = new AboutWindow("About Power Shelling");
            aw.Show();
        }

        public void CommandStackPlayer()
        {
            // The player form is reset before it is shown.
            SubDEditor.CommandStackPlayer.ResetForm();
            SubDEditor.CommandStackPlayer.ShowForm();
        }

        public void GlobalOptions()
        {
            // Shows the options window only if it is not already visible, so repeated clicks leave
            // an open window as it is.
            GlobalOptionsWindow options = OptionsWindow;
            if (!options.IsShown())
                options.Show();
        }

        public bool CreateFromSketch()
        {
            // SwBodyVisibleByDefault is forced true while the object is created and is set back to
            // its previous value inside the success branch, once the sketch page is set up.
            bool prevIsBodyVis = GlobalOptionsWindow.SwBodyVisibleByDefault;
            GlobalOptionsWindow.SwBodyVisibleByDefault = true;

            VPGASubDObject subd;
            // Uses the default suppressUI=true path of InitializePrimitive; subd comes back null
            // whenever a guard there stops creation.
            InitializePrimitive(out subd, DisplayMode.Faceted);

            if (subd != null)
            {
                Global.ActiveViewport.DisplayZebra = false;
                SketchPage.UpdateUI(true, false, false);
                SketchPage.SetSketch(subd);
                GlobalOptionsWindow.SwBodyVisibleByDefault = prevIsBodyVis;
                SubDEditor.Redraw();
                return true;
            }
            return false;
        }

        //shelling
        public bool PowerShell()
        {
            bool prevIsBodyVis = GlobalOptionsWindow.SwBodyVisibleByDefault;
            GlobalOptionsWindow.SwBodyVisibleByDefault = true;

            int err;
            // A null result means failure. err 1 is reported as faces from more than one body and
            // err 2 as no faces selected; any other err value returns false with no message.
            var id = CommonShellThicken.GetIDSForSelectedFaces(out err);
            if (id == null)
            {
                if (err == 1)
                {
                    UICallback.DisplayError("Shell Failure: Faces of more than one body selected.  Please select faces of one body and try again.");
                }
                else if (err == 2)
                {
                    UICallback.DisplayError("Shell Failure: No faces selected.  Please select face of body and try again.");
                }
                return false;
            }

            // Marks pre-editing, switches the page UI, binds the active part context to the part
            // document, then starts shell setup with no existing object.
            SubdivisionEditor.IsInPreEditing = true;
            PowerShellPage.UpdateUI(false, false, true);
            SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.BindContextToModelDoc(SwUtilities.GetPartModDoc() as PartDoc);
            PowerShellPage.SetPowerShell(null);
            return true;
        }
        public bool PowerThicken()
        {
            // Same flow as PowerShell except that it ends in SetPowerThicken; the error texts
            // still read "Shell Failure".
            bool prevIsBodyVis = GlobalOptionsWindow.SwBodyVisibleByDefault;
            GlobalOptionsWindow.SwBodyVisibleByDefault = true;

            int err;
            var id = CommonShellThicken.GetIDSForSelectedFaces(out err);
            if (id == null)
            {
                if (err == 1)
                {
                    UICallback.DisplayError("Shell Failure: Faces of more than one body selected.  Please select faces of one body and try again.");
                }
                else if (err == 2)
                {
                    UICallback.DisplayError("Shell Failure: No faces selected.  Please select face of body and try again.");
                }
                return false;
            }

            SubdivisionEditor.IsInPreEditing = true;
            PowerShellPage.UpdateUI(false, false, true);
            SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.BindContextToModelDoc(SwUtilities.GetPartModDoc() as PartDoc);
            PowerShellPage.SetPowerThicken(null);
            return true;
        }

        public bool CreateFromSurface()
        {
            bool prevIsBodyVis = GlobalOptionsWindow.SwBodyVisibleByDefault;
            GlobalOptionsWindow.SwBodyVisibleByDefault = true;

            VPGASubDObject subd;
            // Same flow as CreateFromSketch but in Surface display mode, and it sets up surface
            // conversion on the page.
            InitializePrimitive(out subd, DisplayMode.Surface);

            if (subd != null)
            {
                SketchPage.UpdateUI(false, false, true);
                SketchPage.SetSurfaceConversion(subd);
                GlobalOptionsWindow.SwBodyVisibleByDefault = prevIsBodyVis;
                SubDEditor.Redraw();
                return true;
            }
            return false;
        }

        public bool CreateConstrainedFromSketch()
        {
            bool prevIsBodyVis = GlobalOptionsWindow.SwBodyVisibleByDefault;
            GlobalOptionsWindow.SwBodyVisibleByDefault = true;
            VPGASubDObject subd;
            // Same flow as CreateFromSketch, ending in SetConstrainedSketch.
            InitializePrimitive(out subd, DisplayMode.Faceted);

            if (subd != null)
            {
                Global.ActiveViewport.DisplayZebra = false;
                SketchPage.UpdateUI(true, false, false);
                SketchPage.SetConstrainedSketch(subd);
                GlobalOptionsWindow.SwBodyVisibleByDefault = prevIsBodyVis;
                SubDEditor.Redraw();
                return true;
            }
            return false;
        }

        public bool CreateByDrawingOnPlane()
        {
            VPGASubDObject subd = null;
            // UI is not suppressed here; a failed initialisation returns false.
            InitializePrimitive(out subd, DisplayMode.Surface, false);
            if (subd == null)
                return false;

            SketchPage.UpdateUI(false, true, false);
            SketchPage.SetDrawEdgesOnPlane(subd);
            // Add planes-type stuff
            bool selectedPlane = false;
            IwAxis2Placement plane;
            // Without a selected plane the method returns false, after the object and the sketch
            // page have already been set up.
            SwUtilities.GetSelectedSWPlaneForPrimitives(out selectedPlane, out plane);
            if (!selectedPlane)
                return false;
            // The construction plane is named from the current child count, so with two planes
            // already present it becomes SWPlane_2, and it is made the active child.
            Global.OpenContext.ConstructionPlaneContainer.ActiveChild = new ConstructionPlane("SWPlane_" + Global.OpenContext.ConstructionPlaneContainer.Children.Count, plane, Global.OpenContext.ConstructionPlaneContainer);

            var empty = subd.SubDExec.ControlMesh.GetPolyFaces();
            SubDEditor.Redraw();
            // The draw-edges command starts only after the selected plane is active.
            ExecuteCommand(Strings.CommandLabels.DrawEdgesOn);
            return true;
        }

        public bool CreatePlane(VPGASubDObject subd, IwAxis2Placement creationPlane)
        {
            // Builds a one-by-one-segment square whose side is the SolidWorks grid spacing
            // converted by SwToIwUnitValConvert.
            CreateRectangleCmd cmd = new CreateRectangleCmd(subd.SubDExec);
            swLengthUnit_e uType;
            int decimal_places;
            int gridSpacing;
            SwUtilities.CheckUnits(out uType, out decimal_places, out gridSpacing);

            double len = SwUtilities.SwToIwUnitValConvert(gridSpacing, uType, 15);
            cmd.XLength = new Distance(len);
            cmd.YWidth = new Distance(len);
            cmd.XSegments = 1;
            cmd.YSegments = 1;
            // Moves the placement origin back by half the length along X and half the width along
            // Y, so the square is centred on the original origin. Example: a side of 0.1 shifts
            // the origin by -0.05 along each axis.
            creationPlane.Translate(creationPlane.XAxis *(-0.5* cmd.XLength.DistanceInUnits));
            creationPlane.Translate(creationPlane.YAxis *(-0.5* cmd.YWidth.DistanceInUnits));
            cmd.SetPlacement(creationPlane);
            // Send submits the rectangle command; the method returns true on every path that
            // reaches it.
            cmd.Send();
            return true;
        }

        public bool CreateFromRadialSymmetry()
        {
            bool prevIsBodyVis = GlobalOptionsWindow.SwBodyVisibleByDefault;
            GlobalOptionsWindow.SwBodyVisibleByDefault = true;

            VPGASubDObject subd;
            // Same flow as the other primitives, ending in SetRadialSymmetry.
            InitializePrimitive(out subd, DisplayMode.Faceted);

            if (subd != null)
            {
                SketchPage.UpdateUI(false, true, false);
                SketchPage.SetRadialSymmetry(subd);
                GlobalOptionsWindow.SwBodyVisibleByDefault = prevIsBodyVis;
                SubDEditor.Redraw();
                return true;
            }
            return false;
        }

        public bool SelectionSetManagerClicked()
        {
            // Each toggle method reads IsShown and passes its inverse, so a click opens a hidden
            // window and closes a shown one; each returns true.
            bool val = SubdivisionEditor.Addin.SubDEditor.SelectionSetManager.IsShown;
            SubdivisionEditor.Addin.SubDEditor.SelectionSetManager.ChangeFormVisibility(!val);
            return true;
        }

        public bool HDRISettingsClicked()
        {
            // HDRI settings visibility is toggled entirely inside UICallback.
            UICallback.ToggleHDRISettingsWindow();
            return true;
        }

        public bool SubDCheckerClicked()
        {
            bool val = SubdivisionEditor.Addin.SubDEditor.SubDChecker.IsShown;
            SubdivisionEditor.Addin.SubDEditor.SubDChecker.ChangeFormVisibility(!val);
            return true;
        }

        public bool BoundarySelectionClicked()
        {
            bool val = SubdivisionEditor.Addin.SubDEditor.BoundaryUIGroup.IsShown;
            SubdivisionEditor.Addin.SubDEditor.BoundaryUIGroup.ChangeFormVisibility(!val);
            return true;
        }

        public bool SoftSelBoxClicked()
        {
            bool val = SubdivisionEditor.Addin.SubDEditor.AdvancedSelectionWindow.IsShown;
            SubdivisionEditor.Addin.SubDEditor.AdvancedSelectionWindow.ChangeFormVisibility(!val);
            return true;
        }

        public bool SectionClicked()
        {
            bool val = SubdivisionEditor.Addin.SubDEditor.SectionWindow.IsShown;
            SubdivisionEditor.Addin.SubDEditor.SectionWindow.ChangeFormVisibility(!val);
            return true;
        }

        public bool VertEditorClicked()
        {
            bool val = SubdivisionEditor.Addin.SubDEditor.VertexEditorWindow.IsShown;
            SubdivisionEditor.Addin.SubDEditor.VertexEditorWindow.ChangeFormVisibility(!val);
            return true;
        }

        public bool TriadClicked()
        {
            bool val = SubdivisionEditor.Addin.SubDEditor.AdvancedTriadWindow.IsShown;
            SubdivisionEditor.Addin.SubDEditor.AdvancedTriadWindow.ChangeFormVisibility(!val);
            return true;
        }

        //---Primitive shapes----------------------------------------------//
        public bool CreateBoxPrimitive()
        {
            bool prevIsBodyVis = GlobalOptionsWindow.SwBodyVisibleByDefault;
            GlobalOptionsWindow.SwBodyVisibleByDefault = true;

            VPGASubDObject subd;
            // Box, cylinder, plane and cone primitives share one pattern: force body visibility,
            // initialise, set the shape on the sketch page, restore visibility and redraw.
            InitializePrimitive(out subd, DisplayMode.Faceted);

            if (subd != null)
            {
                SketchPage.UpdateUI(false, true, false);
                SketchPage.SetCube(subd);
                GlobalOptionsWindow.SwBodyVisibleByDefault = prevIsBodyVis;
                SubDEditor.Redraw();
                return true;
            }
            return false;
        }

        public bool CreateTorusPrimitive()
        {
            bool prevIsBodyVis = GlobalOptionsWindow.SwBodyVisibleByDefault;
            GlobalOptionsWindow.SwBodyVisibleByDefault = true;

            VPGASubDObject subd;
            InitializePrimitive(out subd, DisplayMode.Faceted);
            if (subd != null)
            {
                SketchPage.UpdateUI(false, true, false);
                SketchPage.SetTorus(subd);
                GlobalOptionsWindow.SwBodyVisibleByDefault = prevIsBodyVis;
                SubDEditor.Redraw();
                // Unlike the other primitives, the torus also turns off SolidWorks graphics after
                // the redraw.
                SwUtilities.DisableSwGraphics();
                return true;
            }
            return false;
        }

        public bool CreateCylinderPrimitive()
        {
            bool prevIsBodyVis = GlobalOptionsWindow.SwBodyVisibleByDefault;
            GlobalOptionsWindow.SwBodyVisibleByDefault = true;

            VPGASubDObject subd;
            InitializePrimitive(out subd, DisplayMode.Faceted);

            if (subd != null)
            {
                SketchPage.UpdateUI(false, true, false);
                SketchPage.SetCylinder(subd);
                GlobalOptionsWindow.SwBodyVisibleByDefault = prevIsBodyVis;
                SubDEditor.Redraw();
                return true;
            }
            return false;
        }

        public bool CreatePlanePrimitive()
        {
            bool prevIsBodyVis = GlobalOptionsWindow.SwBodyVisibleByDefault;
            GlobalOptionsWindow.SwBodyVisibleByDefault = true;

            VPGASubDObject subd;
            // The plane primitive uses Surface display mode, while the box, torus, cylinder and
            // cone use Faceted.
            InitializePrimitive(out subd, DisplayMode.Surface);

            if (subd != null)
            {
                SketchPage.UpdateUI(false, true, false);
                SketchPage.SetPlane(subd);
                GlobalOptionsWindow.SwBodyVisibleByDefault = prevIsBodyVis;
                SubDEditor.Redraw();
                return true;
            }
            return false;
        }

        public bool CreateConePrimitive()
        {
            bool prevIsBodyVis = GlobalOptionsWindow.SwBodyVisibleByDefault;
            GlobalOptionsWindow.SwBodyVisibleByDefault = true;

            VPGASubDObject subd;
            InitializePrimitive(out subd, DisplayMode.Faceted);

            if (subd != null)
            {
                SketchPage.UpdateUI(false, true, false);
                SketchPage.SetCone(subd);
                GlobalOptionsWindow.SwBodyVisibleByDefault = prevIsBodyVis;
                SubDEditor.Redraw();
                return true;
            }
            return false;
        }

        //User Functions
        void InitializePrimitive(out VPGASubDObject subd, DisplayMode displayMode = DisplayMode.Faceted, bool suppressUI = true)
        {
            // subd is set to null on each early exit; callers test for null to return false.
            if (!CheckLicense())
            {
                UICallback.DisplayError("Invalid License please contact licensing.example. Aborting Creation");
                subd = null;
                return;
            }
            // When no document is active, one is created or fetched and stored as SavedActiveDoc.
            ModelDoc2 swmodel = ActiveModDoc;
            if (swmodel == null)
            {
                swmodel = SwUtilities.CreateOrGetModDoc();
                SubdivisionEditor.Addin.SavedActiveDoc = swmodel;
            }
            bool isAssemblyDoc = SwUtilities.IsAssemblyDoc(swmodel);

            // Both checks refuse creation while EditingPart is a part other than the current part
            // document; the assembly case passes the named icon and button constants, the other
            // passes 1 and 2.
            if (isAssemblyDoc && EditingPart != null && EditingPart != SwUtilities.GetPartModDoc())
            {
                SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(Strings.CommandStrings.SubDNurbs_Err_NoEditingMultiple, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                subd = null;
                return;
            }

            if (EditingPart != null && EditingPart != SwUtilities.GetPartModDoc())
            {
                SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(Strings.CommandStrings.SubDNurbs_Err_NoEditingMultiple, 1, 2);
                subd = null;
                return;
            }

            ModelDoc2 part = SwUtilities.GetPartModDoc();

            // In an assembly with no part available, pre-editing is flagged and an empty part is
            // created inside the assembly before the blank object is loaded.
            if (isAssemblyDoc && part == null)
            {
                SubdivisionEditor.IsInPreEditing = true;
                SwUtilities.CreateEmptyPartDocWithinAssembly(swmodel);
            }

            SubdivisionEditor.Addin.AttachEventsToCurrentDocument(true, false, true);

            bool creatingnew = false;
            // creatingnew is true only when the editor has no current subd, and it is passed on to
            // LoadBlankSubDIntoSW.
            if (SubdivisionEditor.Addin.SubDEditor.GetCurrentSubD() == null)
                creatingnew = true;

            SubDObjectToSW.LoadBlankSubDIntoSW(creatingnew, out subd, displayMode);

            Global.ActiveViewport.DisplayZebra = false;
            
            // With suppressUI and a user page present, SuppressShow is set around EnableEditing
            // and cleared right after, so the page is not shown for this call but later calls
            // behave as usual. The two branches also pass different flags to EnableEditing.
            if (suppressUI && Global.OpenContext.UserPage != null)
            {
                (Global.OpenContext.UserPage as EditSubdPMPage).SuppressShow = true;
                SubdivisionEditor.Addin.SubDEditor.EnableEditing(true, subd, false, true, null, false, false);
                (Global.OpenContext.UserPage as EditSubdPMPage).SuppressShow = false;
            }
            else
                SubdivisionEditor.Addin.SubDEditor.EnableEditing(true, subd, true, false, null, false, false);

            // After loading, the SolidWorks origin display is switched on.
            SwUtilities.SetSWOriginDisplay(true);
            
        }

        public void ExecuteCommand(string cmd)
        {
            // The command runs only if the UI callback allows it, and duplicate UI is connected
            // only then; the icon refresh flag and the redraw happen either way.
            if (UICallback.CanExecuteUICommand(cmd))
            {
                UICallback.ExecuteUICommand(cmd);
                UICallback.ConnectDuplicateUI(cmd);
            }

            AbstractExecutive.IconsNeedUpdate = true;
            SubDEditor.Redraw();
        }
    }
}
