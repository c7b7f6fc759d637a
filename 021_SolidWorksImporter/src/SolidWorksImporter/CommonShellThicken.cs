/*
 * Drives a shell or thicken operation on faces selected in a SOLIDWORKS part and keeps its results
 * as named objects in the open graphics context. Selected faces are turned into persistent ID
 * strings that seed a BrepShellCmd. ShellMode finds that command in the context, or creates it
 * along with hidden InputBrep and ResultBrep objects. The preview and full-run methods load the
 * body and face breps once, run a modal progress dialog, and pass its output to
 * UpdateOrCreateSubDAndMeshAndBrep, which reuses or creates the SubD, mesh and brep objects.
 * Objects are found again only by type and by names such as ResultBrep, PreviewSubD, PowerShell
 * and PowerThicken, so those names tie the methods together.
 */
using Teltazo.CoreBrep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGABrepCmdModes;
using Teltazo.VPGASubDCmdModes;
using Teltazo.SolidsSharp.Mesh;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SolidWorksImporter
{
    /// <summary>
    /// Instance members share one cached shell command through currentCommand, while the static
    /// helpers work only through objects looked up in Global.OpenContext.
    /// </summary>
    public class CommonShellThicken
    {

        /// <summary>
        /// Backing store for CurrentCommand. It stays null until ShellMode finds or builds a
        /// command; after that, ShellMode returns it without searching again.
        /// </summary>
        private BrepShellCmd currentCommand;
        private string FeatureName
        {
            set;
            get;
        }

        public CommonShellThicken(string featureName)
        {
            FeatureName = FeatureName;
        }


        /// <summary>
        /// Collects persistent ID strings for the selected faces and checks that they come from a
        /// single body. A null selection returns an empty array with errorCode 0. Faces from two or
        /// more bodies give null with errorCode 1, and an empty selection list gives null with
        /// errorCode 2. Faces whose ID lookup returns null are skipped, but their bodies still
        /// count toward the body check.
        /// </summary>
        public static IwTArray<string> GetIDSForSelectedFaces(out int errorCode)
        {
            errorCode = 0;
            IwTArray<string> persistentIDS = new IwTArray<string>();
            IwTArray<Face2> faces = SwUtilities.GetSelectedSurfaces();
            if (faces == null)
            {
                return persistentIDS;
            }
            else
            {
                ModelDoc2 swDoc = SwUtilities.GetPartModDoc();
                // This is a set, so several faces of one body add a single entry; its count alone
                // decides the error codes below.
                HashSet<Body2> associatedBodies = new HashSet<Body2>();
                foreach (Face2 face in faces)
                {
                    associatedBodies.Add(face.GetBody());
                    string persistentID = SwUtilities.GetIDStringForFace(swDoc, face, "Surface;");
                    if (persistentID != null)
                    {
                        persistentIDS.Add(persistentID);
                    }
                }
                if (associatedBodies.Count > 1)
                {
                    errorCode = 1;
                    return null;
                }
                if (associatedBodies.Count == 0)
                {
                    errorCode = 2;
                    return null;
                }
            }
            return persistentIDS;
        }

        /// <summary>
        /// Returns the shell command. It first looks for any BrepShellCmd already in the graphics
        /// container and creates one only when none exists. Selected face IDs are read only on
        /// creation, so a command found in the container keeps whatever IDs it already held.
        /// </summary>
        public BrepShellCmd ShellMode
        {
            get
            {
                if (CurrentCommand == null)
                {
                    foreach (GraphicObject currentGO in Global.OpenContext.GraphicObjContainer.GetAllObjects())
                    {
                        if (currentGO is BrepShellCmd)
                        {
                            CurrentCommand = currentGO as BrepShellCmd;
                            break;
                        }
                    }
                    if (CurrentCommand == null)
                    {
                        // On the creation path, the command is built around a hidden placeholder
                        // rectangle brep. The real body and face breps are assigned later by the
                        // preview methods.
                        SubdivisionEditor.IsInPreEditing = true;

                        IwAxis2Placement frame = new IwAxis2Placement(false);
                        IwBrep inputBrep = IwPrimitiveCreation.CreateRectangle(0.000001, 1.0, 1.0, frame);
                        VPGABrepObject BrepObjectInput0 = new VPGABrepObject(Global.OpenContext.GraphicObjContainer, inputBrep);
                        BrepObjectInput0.ObjectName = "InputBrep";
                        CurrentCommand = new BrepShellCmd(BrepObjectInput0);
                        BrepObjectInput0.IsVisible = false;
                        // The output object is named ResultBrep so that GetResultBrep and
                        // ClearPreviews can find it again by name.
                        VPGABrepObject resultBrep = CurrentCommand.GetOutputBrepObject();
                        resultBrep.ObjectName = "ResultBrep";
                        resultBrep.IsVisible = false;

                        int errorCode;
                        IwTArray<string> sldPersistentIDS = GetIDSForSelectedFaces(out errorCode);

                        // The ID list is cleared before the selection check, so a failed selection
                        // (null) leaves the new command with no IDs.
                        CurrentCommand.PersistentIDS.ReSet();
                        if (sldPersistentIDS == null)
                        {
                            return CurrentCommand;
                        }
                        CurrentCommand.PersistentIDS.Append(sldPersistentIDS);


                    }
                }
                return CurrentCommand;
            }
        }

        public BrepShellCmd CurrentCommand
        {
            get { return currentCommand; }
            set { currentCommand = value; }
        }

        /// <summary>
        /// Runs the real shell or thicken on the command's stored breps and settings, then writes
        /// the result into the context. It aborts without a license, and if the inputs match the
        /// last saved run it only repaints. Viewport repaints are suspended during the run and
        /// restored in the finally block, even on an early return or an exception.
        /// </summary>
        public static void DoShellingWithExisting(BrepShellCmd shellCommand)
        {
            if (!SubdivisionEditor.Addin.CheckPowerShellLicense())
            {
                GlobalFramework.UICallback.DisplayError("No Valid Power Shell, Power Surfacing or Power Surfacing RE License found. Aborting.");
                return;
            }
            if (shellCommand.HaveSameInputs())
            {
                GlobalFramework.UICallback.RepaintMainWindow();

                return;
            }
            Global.RepaintAllViewsDisabled = true;
            try
            {
                IwBrep bodyBrep = shellCommand.BodyBrep;
                IwBrep facesBrep = shellCommand.FacesBrep;
                // The sign selects the direction: the converted distance stays positive for
                // outward shells and is negated otherwise. Clearance is a percentage of the
                // absolute distance. For example, an inward distance converting to 2 becomes -2,
                // and a ClearencePercentage of 10 gives a clearance of 2 * 10 / 100 = 0.2.
                double shellDistanceInIW = SwUtilities.SwToIwUnitValConvert(shellCommand.ShellDistance.DistanceInUnits);
                if (!shellCommand.ShellOutward)
                {
                    shellDistanceInIW = -shellDistanceInIW;
                }
                double clearence = Math.Abs(shellDistanceInIW) * shellCommand.ClearencePercentage / 100.0;
                double quadSize = shellCommand.QuadSizePercentage;
                bool thicken = shellCommand.Thicken;
                // When shell faces are ignored, an empty brep carrying the body's tolerance stands
                // in for the face set.
                if (shellCommand.IgnoreShellFaces)
                {
                    facesBrep = new IwBrep();
                    facesBrep.SetTolerance(bodyBrep.Tolerance);
                }
                ShellProgress progressFormShell;
                progressFormShell = new ShellProgress(SubdivisionEditor.Addin, bodyBrep, facesBrep, shellDistanceInIW, clearence, quadSize, thicken);
                // The dialog is modal, so the results below are read only after it closes.
                progressFormShell.ShowDialogAsSWChild();

                IwMesh resultMesh = progressFormShell.ResultMesh;
                IwPolyBrep resultQuadMesh = progressFormShell.ResultQuadMesh;
                IwTweakerStructure resultTweaker = progressFormShell.ResultTweaker;
                IwBrep tweakedBrep = progressFormShell.ResultBrep;
                // A null result brep means the computation failed. The message names the operation
                // according to the thicken flag, and nothing is saved.
                if (tweakedBrep == null)
                {
                    if (!thicken)
                    {
                        GlobalFramework.UICallback.DisplayError("Shelling Failure.");
                        return;
                    }
                    else
                    {
                        if (thicken)
                        {
                            GlobalFramework.UICallback.DisplayError("Thicken Failure.");
                            return;
                        }
                    }
                }
                shellCommand.MaximumDistance = new Distance(progressFormShell.MaxDistance);
                shellCommand.MinimumDistance = new Distance(progressFormShell.MinDistance);
                shellCommand.AverageDistance = new Distance(progressFormShell.AverageDistance);
                // Saving the inputs after storing the distance statistics lets HaveSameInputs
                // short-circuit a later call whose settings are unchanged.
                shellCommand.SaveInputs();

                // The feature name becomes the SubD object's name when one is created;
                // GetResultSubD finds either name.
                if (thicken)
                {
                    UpdateOrCreateSubDAndMeshAndBrep(resultQuadMesh, resultMesh, tweakedBrep, "PowerThicken");
                }
                else
                {
                    UpdateOrCreateSubDAndMeshAndBrep(resultQuadMesh, resultMesh, tweakedBrep, "PowerShell");
                }
            }
            finally
            {
                Global.RepaintAllViewsDisabled = false;
            }
            GlobalFramework.UICallback.RepaintMainWindow();

        }


        /// <summary>
        /// Pushes a control mesh, a mesh and a brep into the context's result objects, creating
        /// whatever is missing. For any name other than PreviewSubD, an existing PowerShell or
        /// PowerThicken SubD is updated. For PreviewSubD, an existing preview SubD is updated.
        /// Otherwise a hidden SubD is created under that name and made the current editing object.
        /// All three branches read brepObject.Brep, so they rely on the ResultBrep object that
        /// ShellMode creates.
        /// </summary>
        public static void UpdateOrCreateSubDAndMeshAndBrep(IwPolyBrep poly, IwMesh mesh, IwBrep brep, string featureName)
        {
            VPGASubDObject subDObjectPreview = GetPreviewSubD();
            VPGASubDObject subDObject = GetResultSubD();
            VPGABrepObject brepObject = GetResultBrep();
            VPGAMeshObject meshObject = GetResultMesh();
            if (subDObject != null && featureName != "PreviewSubD")
            {
                subDObject.SubDExec.ControlMesh = poly;
                subDObject.ConvertedBrep = brepObject.Brep;
                subDObject.WasEdited = false;
                subDObject.Invalidate(ValidationTypes.All);
                subDObject.Evaluate();
            }
            else if (subDObjectPreview != null && featureName == "PreviewSubD")
            {
                subDObject = subDObjectPreview;
                subDObject.SubDExec.ControlMesh = poly;
                subDObject.ConvertedBrep = brepObject.Brep;
                subDObject.WasEdited = false;
                subDObject.Invalidate(ValidationTypes.All);
                subDObject.Evaluate();
            }
            else
            {
                subDObject = Global.OpenContext.AddSubDObjectFromPolyBrep(poly, Global.OpenContext.GraphicObjContainer, false, false, null);
                subDObject.ObjectName = featureName;
                Global.CurrentEditingObject = subDObject;
                subDObject.ConvertedBrep = (brepObject.Brep);
                subDObject.IsVisible = false;
                subDObject.WasEdited = false;
                subDObject.SubDExec.SubdivisionSurfaceType = IwSubdivisionSurfaceType.LineType_GERVAISE;
                subDObject.SubDExec.SubDConversionType = IwSSExec.SubDConversionType.SubD_CLOTH;
                subDObject.SubDExec.FeatureType = SolidworksFeatureType.PROJECTED;
                subDObject.HideFaces = false;
                subDObject.HideEdges = false;
                subDObject.ZBufferEnabled = false;
                subDObject.inRefMeshMode = true;
                subDObject.DisplayMode = DisplayMode.DISPLAY_QUAD_MESH;
            }
            // In every branch, the brep argument then replaces ConvertedBrep and the SubD is
            // evaluated again. A null brep, as DoFakeShelling passes, leaves the SubD with no
            // converted brep.
            subDObject.ConvertedBrep = brep;
            subDObject.Invalidate(ValidationTypes.All);
            subDObject.Evaluate();
            // Mesh objects are matched by type alone. The reference-geometry links to the SubD are
            // set only when the mesh object is created here, so a reused object just has its Mesh
            // swapped.
            if (meshObject != null)
            {
                meshObject.Mesh = mesh;
            }
            else
            {
                meshObject = Global.OpenContext.AddMeshObject(mesh, null);
                meshObject.IsVisible = false;
                subDObject.ReferenceGeometry = meshObject;
                subDObject.SubDExec.ReferenceGeometry = new IwMeshClassReferenceGeometryContainer(mesh);
            }
            // Preview runs never change the result brep object.
            if (brepObject != null && featureName != "PreviewSubD")
            {
                brepObject.Brep = (brep);
            }
        }



        /// <summary>
        /// Gives the result SubD a tiny placeholder box when no computed result exists yet. It
        /// returns early when a PowerShell or PowerThicken SubD already has a converted brep.
        /// Otherwise it passes a null brep, so the SubD ends up with none. Reading ShellMode here
        /// can create the shell command as a side effect.
        /// </summary>
        public void DoFakeShelling()
        {
            if (!SubdivisionEditor.Addin.CheckPowerShellLicense())
            {
                GlobalFramework.UICallback.DisplayError("No Valid Power Shell, Power Surfacing or Power Surfacing RE License found. Aborting.");
                return;
            }
            Global.RepaintAllViewsDisabled = true;
            try
            {
                VPGASubDObject subD = GetResultSubD();
                if (subD != null && subD.ConvertedBrep != null)
                {
                    return;
                }

                IwAxis2Placement frame = new IwAxis2Placement(false);
                IwPolyBrep inputPolyBrep;
                IwPolyBrep.CreateBox(0.000000000000000000000001, 0.01, 0.01, 0.01, frame, out inputPolyBrep, null);
                IwMesh mesh = inputPolyBrep.CreateMeshStructureFromPolyBrep(false, false);

                if (ShellMode.Thicken)
                {
                    UpdateOrCreateSubDAndMeshAndBrep(inputPolyBrep, mesh, null, "PowerThicken");
                }
                else
                {
                    UpdateOrCreateSubDAndMeshAndBrep(inputPolyBrep, mesh, null, "PowerShell");
                }
            }
            finally
            {
                Global.RepaintAllViewsDisabled = false;

            }
            GlobalFramework.UICallback.RepaintMainWindow();
        }


        /// <summary>
        /// Builds a lightweight preview. It clears earlier previews, loads the body and face breps
        /// into the command on first use, runs the preview dialog, and shows the resulting mesh as
        /// an edges-only quad mesh under the PreviewSubD name. The distance and clearance math
        /// matches DoShellingWithExisting. A failed brep load or a null preview mesh ends the call
        /// with nothing new shown.
        /// </summary>
        public void UpdateQuickPreview()
        {
            Global.RepaintAllViewsDisabled = true;
            try
            {
                ClearPreviews(true);
                BrepShellCmd command = ShellMode;
                // Breps are loaded only while the command has no body brep, so later previews
                // reuse the same breps.
                if (command.BodyBrep == null)
                {
                    IwBrep bodyBrep;
                    IwBrep facesBrep;
                    bool success;
                    GetShellingBreps(command.PersistentIDS, out bodyBrep, out facesBrep, out success);
                    if (success)
                    {
                        command.FacesBrep = facesBrep;
                        command.BodyBrep = (bodyBrep);
                    }
                    else
                    {
                        GlobalFramework.UICallback.DisplayError("Unable to load SOLIDWORKS Body/Surfaces");
                        return;
                    }
                }
                double shellDistanceInIW = SwUtilities.SwToIwUnitValConvert(command.ShellDistance.DistanceInUnits);
                if (!ShellMode.ShellOutward)
                {
                    shellDistanceInIW = -shellDistanceInIW;
                }
                double clearence = Math.Abs(shellDistanceInIW) * ShellMode.ClearencePercentage / 100.0;
                double quadSize = ShellMode.QuadSizePercentage;
                IwBrep facesBrep2 = command.FacesBrep;
                if (command.IgnoreShellFaces)
                {
                    facesBrep2 = new IwBrep();
                    facesBrep2.SetTolerance(command.BodyBrep.Tolerance);
                }
                ShellPreviewProgress progressFormShellPreview = new ShellPreviewProgress(SubdivisionEditor.Addin, command.BodyBrep, facesBrep2, shellDistanceInIW, clearence, quadSize);
                progressFormShellPreview.ShowDialogAsSWChild();

                IwMesh resultMeshPreview = progressFormShellPreview.ResultMeshOfPreview;
                if (resultMeshPreview == null)
                {
                    return;
                }

                UpdateOrCreateSubDAndMeshAndBrep(resultMeshPreview.CreatePolyBrepFromMesh(false), resultMeshPreview, null, "PreviewSubD");
                VPGASubDObject subDObjectPreview = GetPreviewSubD();
                subDObjectPreview.IsVisible = true;
                subDObjectPreview.HideFaces = true;
                subDObjectPreview.HideEdges = false;
                subDObjectPreview.HideVertices = true;
                subDObjectPreview.ZBufferEnabled = false;
                // Every control face is given material 0 before display.
                foreach (IwPolyFace face in subDObjectPreview.SubDExec.ControlMesh.GetPolyFaces())
                {
                    face.MaterialID = 0;
                }
                subDObjectPreview.DisplayMode = DisplayMode.DISPLAY_QUAD_MESH;
                subDObjectPreview.SetAllMeshesAttributes(true);
                subDObjectPreview.Invalidate(ValidationTypes.All);
                subDObjectPreview.Evaluate();
            }
            finally
            {
                Global.RepaintAllViewsDisabled = false;

            }
        }

        /// <summary>
        /// Runs the full computation through DoShellingWithExisting, then shows the ResultBrep
        /// faces in place of the source bodies. Brep loading follows the same first-use rule as
        /// UpdateQuickPreview.
        /// </summary>
        public void UpdateFullPreview()
        {
            ClearPreviews();
            SubdivisionEditor.Addin.SubDEditor.DrawEveryBrep = true;

            {
                BrepShellCmd command = ShellMode;
                if (command.BodyBrep == null)
                {
                    IwBrep bodyBrep;
                    IwBrep facesBrep;
                    bool success;
                    GetShellingBreps(command.PersistentIDS, out bodyBrep, out facesBrep, out success);
                    if (success)
                    {
                        command.FacesBrep = facesBrep;
                        command.BodyBrep = (bodyBrep);
                    }
                    else
                    {
                        GlobalFramework.UICallback.DisplayError("Unable to load SOLIDWORKS Body/Surfaces");
                        return;
                    }
                }
                DoShellingWithExisting(command);
                VPGABrepObject resultBrep = GetResultBrep();
                resultBrep.IsVisible = true;
                resultBrep.HideEdges = true;
                resultBrep.HideFaces = false;
                resultBrep.HideVertices = true;
                resultBrep.Invalidate(ValidationTypes.All);
                resultBrep.Evaluate();
                IwExtent3d bbox = new IwExtent3d();
                // Display tolerances scale with the extent's diagonal: chord height is the
                // diagonal length times 1e-05, and the maximum edge length is 100 times that chord
                // height.
                double tolerance = bbox.DiagonalVector.Length() * 1e-05;
                resultBrep.AngleToleranceDeg = 10.0;
                resultBrep.ChordHeightAbsolute = tolerance;
                resultBrep.MaxEdgeLengthAbsolute = tolerance * 100.0;
                resultBrep.SurfaceInfoDisplay = SurfaceInfoDisplayType.DISPLAY_FIRST_ONLY;
                Global.RepaintAllViewsDisabled = true;

                // Hides the SOLIDWORKS bodies that own the stored face IDs, so only the computed
                // result is displayed.
                foreach (Body2 body in SwUtilities.GetTagStringBodies(ShellMode.PersistentIDS))
                {//body of surface
                    body.DisableDisplay = true;
                }
            }
        }


        /// <summary>
        /// Asks the UI callback for the body and face breps behind the persistent IDs. On failure,
        /// IwAssert.Fails is called before the false success flag reaches the caller, which then
        /// reports the error.
        /// </summary>
        public static void GetShellingBreps(IwTArray<string> persistentIDSOfFaces, out IwBrep bodyBrep, out IwBrep facesBrep, out bool success)
        {
            GlobalFramework.UICallback.GetBrepsForShelling(persistentIDSOfFaces, out bodyBrep, out facesBrep, out success);
            if (!success)
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Finds the brep object named ResultBrep, the output object that ShellMode creates.
        /// Returns null when there is no open context or no match.
        /// </summary>
        public static VPGABrepObject GetResultBrep()
        {
            if (Global.OpenContext == null)
            {
                return null;
            }
            foreach (GraphicObject currentGO in Global.OpenContext.GraphicObjContainer.GetAllObjects())
            {
                if (currentGO is VPGABrepObject)
                {
                    if (currentGO.ObjectName == "ResultBrep")
                    {
                        return currentGO as VPGABrepObject;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Finds the SubD object named PreviewSubD, or returns null when it is absent or there is
        /// no open context.
        /// </summary>
        public static VPGASubDObject GetPreviewSubD()
        {
            if (Global.OpenContext == null)
            {
                return null;
            }
            foreach (GraphicObject currentGO in Global.OpenContext.GraphicObjContainer.GetAllObjects())
            {
                if (currentGO is VPGASubDObject)
                {
                    if (currentGO.ObjectName == "PreviewSubD")
                        return currentGO as VPGASubDObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first SubD named PowerShell or PowerThicken, whichever comes first in the
        /// container. A thicken run can therefore reuse a PowerShell object without renaming it.
        /// </summary>
        public static VPGASubDObject GetResultSubD()
        {
            if (Global.OpenContext == null)
            {
                return null;
            }

            foreach (GraphicObject currentGO in Global.OpenContext.GraphicObjContainer.GetAllObjects())
            {
                if (currentGO is VPGASubDObject)
                {
                    if (currentGO.ObjectName == "PowerShell")
                        return currentGO as VPGASubDObject;

                }
                if (currentGO is VPGASubDObject)
                {
                    if (currentGO.ObjectName == "PowerThicken")
                        return currentGO as VPGASubDObject;

                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first mesh object in the container, whatever its name.
        /// </summary>
        public static VPGAMeshObject GetResultMesh()
        {
            if (Global.OpenContext == null)
            {
                return null;
            }
            foreach (GraphicObject currentGO in Global.OpenContext.GraphicObjContainer.GetAllObjects())
            {
                if (currentGO is VPGAMeshObject)
                {
                    return currentGO as VPGAMeshObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Selects the stored faces in SOLIDWORKS and replaces the command's ID list with the IDs
        /// that PreselectSWEntities reports back, so later runs use those. Does nothing when the
        /// list is null.
        /// </summary>
        public static void PreSelectFaces(BrepShellCmd shellMode)
        {
            if (shellMode.PersistentIDS != null)
            {
                IwTArray<String> persistentIDSOfFacesToSelect;
                SwUtilities.PreselectSWEntities(shellMode.PersistentIDS, out persistentIDSOfFacesToSelect);
                shellMode.PersistentIDS.ReSet();
                shellMode.PersistentIDS.Append(persistentIDSOfFacesToSelect);
            }
        }

        /// <summary>
        /// Hides the result brep, disposes any SubD whose Name is PreviewSubD, and hides every
        /// other SubD with a display-only invalidation.
        /// </summary>
        public void ClearPreviews(bool leaveBrepAlone = false)
        {
            VPGABrepObject brepObject = GetResultBrep();
            if (brepObject != null)
            {
                brepObject.IsVisible = false;
            }
            if (Global.OpenContext != null)
            {
                foreach (GraphicObject currentGO in Global.OpenContext.GraphicObjContainer.GetAllObjects())
                {
                    if (currentGO is VPGASubDObject)
                    {
                        if (currentGO.Name == "PreviewSubD")
                        {
                            currentGO.Dispose();
                        }
                        else
                        {
                            (currentGO as VPGASubDObject).IsVisible = false;
                            (currentGO as VPGASubDObject).Invalidate(ValidationTypes.Display);
                        }
                    }
                }
            }
        }
    }

}
