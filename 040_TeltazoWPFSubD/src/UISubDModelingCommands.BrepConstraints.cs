/*
 * Builds the ribbon commands and handlers that attach reference surfaces to a subdivision model,
 * constrain its control mesh to them, and remove those constraints. Each command property creates
 * its RibbonCommand lazily on the first get and caches it in a static field. Most handlers return
 * early when there is no current SubdObject, send a topology command to the SubD executive, then
 * invalidate the object's cached drawing data and repaint all views. Adding references takes two
 * steps: the Add handlers store the current SubD in m_savedSubD and push a selection mode, whose
 * callbacks later read m_savedSubD to add inputs and merge the picked geometry into the constraint
 * brep.
 */
using System.Text;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.WPFSubD
{
    using System.Windows;
    using System.Windows.Input;
    using Teltazo.VPGASubObjectCommands;
    using Teltazo.VPGASubObjectCommands.GlobalFramework;
    using Teltazo.VPGAGraphics;

    using ActiproSoftware.Windows.Controls.Ribbon;
    using ActiproSoftware.Windows.Controls.Ribbon.Input;

    using Teltazo.VPGASubObjectCommands.Resources.Strings;

    using Teltazo.VPGASubDCmdModes;


    using Teltazo.SolidsSharp;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Surface;
    using Teltazo.SolidsSharp.Mesh;
    using Teltazo.SolidsSharp.Polygon;

    using System.Windows.Media;
    using Teltazo.VPGAGraphManager;

  
    public partial class UISubDModelingCommands
    {
        #region Remove Brep Constraints

        /// <summary>
        /// Lazily built ribbon entry for removing brep constraints from the current selection;
        /// every get after the first returns the same cached instance.
        /// </summary>
        public static RibbonCommand RemoveBrepConstraintsFromSelectedCommand
        {
            get
            {
                // The command is created only while the backing field is still null, so the label,
                // icons and tip are fixed at that first access.
                if (removeBrepReferenceCommand == null)
                {
                    removeBrepReferenceCommand = new RibbonCommand("RemoveBrepReferenceCommand",
                                                                typeof(Ribbon),
                                                                CommandLabels.RemoveConstraints,
                                                                "pack://application:,,,/Cyborg3D;component/Resources/S_RemoveConstraints_32.png",
                                                                "pack://application:,,,/Cyborg3D;component/Resources/S_RemoveConstraints_24.png",
                                                                CommandStrings.UISubDMod_Tip_RemoveConstraints);
                }
                return removeBrepReferenceCommand;
            }
        }

        /// <summary>
        /// Shows every hidden face again. When the view is isolated to self intersections or open
        /// edges, it first undoes that isolation and then calls itself to do the normal unhide.
        /// </summary>
        public static void SubDUnHideAllFaces(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            // Isolation mode hides faces on the reference mesh and on the SubD, so both have to be
            // restored before the plain unhide path runs.
            if (SubdObject.SubDExec.IsolatedSelfIntersections || SubdObject.SubDExec.IsolatedOpenEdges)
            {
                // Only a mesh reference carries the per-face visibility restored here; any other
                // kind of reference geometry is left untouched.
                if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                {
                    VPGAMeshObject refObject = (VPGAMeshObject)SubdObject.ReferenceGeometry;

                    IwMesh mesh = refObject.Mesh;

                    // Collects every face index from 0 to NumberOfFaces - 1; a mesh with 5 faces
                    // yields {0,1,2,3,4}, so ShowFaces makes the whole mesh visible.
                    IwTArray<int> faces = new IwTArray<int>();
                    for (int i = 0; i < mesh.NumberOfFaces; i++) faces.Add(i);

                    refObject.ShowFaces(faces);
                    // The reference drawing and the render list are cached, so they must be
                    // invalidated or the faces that were just shown would not appear.
                    refObject.Invalidate(ValidationTypes.NodeDrawReferenceGeometry | ValidationTypes.GraphicObjectRenderList);
                }


                // Both flags are cleared before the recursive call below, so that call fails the
                // isolation test and takes the unhide branch instead of recursing again.
                SubdObject.SubDExec.IsolatedOpenEdges = false;
                SubdObject.SubDExec.IsolatedSelfIntersections = false;

                SubdObject.SubDExec.UnisolateVisibleFaces();
                // This reentry sends TopoUnHideAllFacesCmd, invalidates and repaints, so the early
                // return afterwards skips doing that twice.
                SubDUnHideAllFaces(sender, e);

                SubdObject.Invalidate(ValidationTypes.TopLevelCreationParameters);

                Global.RepaintAllViews();

                return;
            }

            // Normal path: the SubD executive handles the unhide as a topology command.
            new TopoUnHideAllFacesCmd(SubdExecutive).Send();

            // The drawing caches are invalidated first and the creation parameters second; both
            // must be stale before the repaint runs.
            SubdObject.Invalidate(ValidationTypes.NodeDrawReferenceGeometry | ValidationTypes.GraphicObjectRenderList);
            
            SubdObject.Invalidate(ValidationTypes.TopLevelCreationParameters);

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Removes brep constraints from the selected elements, then renumbers the material IDs of
        /// the control-mesh faces so their coloring matches the constraints that remain.
        /// </summary>
        public static void RemoveBrepConstraintsFromSelected(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            // The topology command has to run before the loop, because the loop reads whichever
            // BrepConstraintAttribute is still attached to each face.
            new TopoRemoveBrepConstraints(SubdExecutive).Send();

            // Visits every poly face of the control mesh, not only the selected faces, so the
            // coloring is rebuilt from scratch.
            foreach (IwPolyFace polyFace in SubdObject.SubDExec.ControlMesh.GetPolyFaces())
            {
                // Material IDs above 1000 mark constraint coloring. Resetting them to 0 clears the
                // tint of faces that no longer carry a constraint, for example a face at 1003
                // whose constraint was removed.
                if (polyFace.MaterialID > 1000)
                    polyFace.MaterialID = 0;

                // The lookup yields null when the face has no constraint attribute or when the
                // attribute found is of another type.
                BrepConstraintAttribute brepConstraint = polyFace.FindAttribute((int)IwConstants.EAttrClass.BrepConstraintAttribute) as BrepConstraintAttribute;

                if (brepConstraint != null)
                {
                    // A face still constrained to surface face 5 gets material 1005, so the
                    // coloring follows the surface face it is bound to.
                    polyFace.MaterialID = 1000 + brepConstraint.SurfaceFaceID;
                }
            }

            // Constraint changes move the constrained vertices and the reference drawing, so the
            // constraint transform, the render list and the creation parameters are all
            // invalidated together.
            SubdObject.Invalidate(ValidationTypes.NodeDrawReferenceGeometry | ValidationTypes.GraphicObjectRenderList | ValidationTypes.SubdConstraintTransform
                                    | ValidationTypes.GraphicObjectRenderList | ValidationTypes.TopLevelCreationParameters);

            Global.RepaintAllViews();
        }

        #endregion

        #region Reference Surface Constraint Commands

        #region Constrain To Face
        public static RibbonCommand ConstrainToFaceCommand
        {
            get
            {

                if (constrainToFaceCommand == null)
                {
                    constrainToFaceCommand = new RibbonCommand("ReferenceoFaceCommand",
                                                            typeof(Ribbon),
                                                            CommandLabels.ConstrainToFace,
                                                            "pack://application:,,,/Cyborg3D;component/Resources/S_ConstrainToFaces_32.png",
                                                            "pack://application:,,,/Cyborg3D;component/Resources/S_ConstrainToFaces_24.png",
                                                            CommandStrings.UISubDMod_Tip_ConstrainToFace);
                }
                return constrainToFaceCommand;
            }
        }

        /// <summary>
        /// Constrains the current selection to a reference face through the executive, then
        /// refreshes the same caches that every constraint command touches.
        /// </summary>
        public static void ConstrainToFace(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            new TopoConstrainToFace(SubdExecutive).Send();

            // Without SubdConstraintTransform the constrained positions would not be recomputed
            // before the repaint.
            SubdObject.Invalidate(ValidationTypes.NodeDrawReferenceGeometry | ValidationTypes.GraphicObjectRenderList | ValidationTypes.SubdConstraintTransform
                                    | ValidationTypes.GraphicObjectRenderList | ValidationTypes.TopLevelCreationParameters);

            Global.RepaintAllViews();
        }
        #endregion

        #region Constrain To Two Faces
        /// <summary>
        /// Cached ribbon entry whose label, icon and tip are the retain-ratio resources, even
        /// though it drives the two-face constraint handler.
        /// </summary>
        public static RibbonCommand ConstrainToTwoFacesCommand
        {
            get
            {

                if (constrainToTwoFacesCommand == null)
                {
                    constrainToTwoFacesCommand = new RibbonCommand("ConstrainToTwoFacesCommand",
                                                            typeof(Ribbon),
                                                            CommandLabels.RetainRatio,
                                                             "pack://application:,,,/Cyborg3D;component/Resources/retain_ratio_24.png",
                                                            "pack://application:,,,/Cyborg3D;component/Resources/retain_ratio_24.png",
                                                            CommandStrings.UISubDMod_Tip_RetainRatio);
                }
                return constrainToTwoFacesCommand;
            }
        }

        /// <summary>
        /// Sends the two-face constraint topology command; the rest matches ConstrainToFace.
        /// </summary>
        public static void ConstrainToTwoFaces(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            new TopoConstrainToTwoFaces(SubdExecutive).Send();

            SubdObject.Invalidate(ValidationTypes.NodeDrawReferenceGeometry | ValidationTypes.GraphicObjectRenderList | ValidationTypes.SubdConstraintTransform
                                    | ValidationTypes.GraphicObjectRenderList | ValidationTypes.TopLevelCreationParameters);

            Global.RepaintAllViews();
        }
        #endregion

        #region Constrain To One Face
        public static RibbonCommand ConstrainToOneFaceCommand
        {
            get
            {

                if (constrainToOneFaceCommand == null)
                {
                    constrainToOneFaceCommand = new RibbonCommand("ConstrainToOneFaceCommand",
                                                            typeof(Ribbon),
                                                            CommandLabels.RetainOffset,
                                                            "pack://application:,,,/Cyborg3D;component/Resources/retain_offset_24.png",
                                                            "pack://application:,,,/Cyborg3D;component/Resources/retain_offset_24.png",
                                                            CommandStrings.UISubDMod_Tip_RetainOffset);
                }
                return constrainToOneFaceCommand;
            }
        }

        /// <summary>
        /// Sends the one-face constraint command, which this file ties to the retain-offset label;
        /// the refresh sequence is the shared one.
        /// </summary>
        public static void ConstrainToOneFace(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            new TopoConstrainToOneFace(SubdExecutive).Send();

            SubdObject.Invalidate(ValidationTypes.NodeDrawReferenceGeometry | ValidationTypes.GraphicObjectRenderList | ValidationTypes.SubdConstraintTransform
                                    | ValidationTypes.GraphicObjectRenderList | ValidationTypes.TopLevelCreationParameters);

            Global.RepaintAllViews();
        }

        #endregion

        #region Constrain To Parallel Planes
        public static RibbonCommand ConstrainToParallelPlanesCommand
        {
            get
            {

                if (constrainToParallelPlanesCommand == null)
                {
                    constrainToParallelPlanesCommand = new RibbonCommand("ConstrainToParallelPlanesCommand",
                                                            typeof(Ribbon),
                                                            CommandLabels.SpacialConstraint,
                                                            "pack://application:,,,/Cyborg3D;component/Resources/spatial_guides_24.png",
                                                            "pack://application:,,,/Cyborg3D;component/Resources/spatial_guides_24.png",
                                                            CommandStrings.UISubDMod_Tip_SpacialConstraint);
                }
                return constrainToParallelPlanesCommand;
            }
        }

        /// <summary>
        /// Sends the parallel-planes constraint command, which the ribbon shows under the
        /// spacial-constraint label.
        /// </summary>
        public static void ConstrainToParallelPlanes(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            new TopoConstrainToParallelPlanes(SubdExecutive).Send();

            SubdObject.Invalidate(ValidationTypes.NodeDrawReferenceGeometry | ValidationTypes.GraphicObjectRenderList | ValidationTypes.SubdConstraintTransform
                                    | ValidationTypes.GraphicObjectRenderList | ValidationTypes.TopLevelCreationParameters);

            Global.RepaintAllViews();
        }

        #endregion

        #region Constrain to Edge

        public static RibbonCommand ConstrainToEdgeCommand
        {
            get
            {

                if (constrainToEdgeCommand == null)
                {
                    constrainToEdgeCommand = new RibbonCommand("ReferenceoEdgeCommand",
                                                            typeof(Ribbon),
                                                            CommandLabels.ConstrainToEdge,
                                                            "pack://application:,,,/Cyborg3D;component/Resources/S_ConstrainToEdges_32.png",
                                                            "pack://application:,,,/Cyborg3D;component/Resources/S_ConstrainToEdges_24.png",
                                                            CommandStrings.UISubDMod_Tip_ConstrainToEdge);
                }
                return constrainToEdgeCommand;
            }
        }

        /// <summary>
        /// Constrains the selection to a reference edge and then runs the shared
        /// invalidate-and-repaint sequence.
        /// </summary>
        public static void ConstrainToEdge(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            new TopoConstrainToEdge(SubdExecutive).Send();

            SubdObject.Invalidate(ValidationTypes.NodeDrawReferenceGeometry | ValidationTypes.GraphicObjectRenderList | ValidationTypes.SubdConstraintTransform
                                    | ValidationTypes.GraphicObjectRenderList | ValidationTypes.TopLevelCreationParameters);

            Global.RepaintAllViews();
        }
        #endregion

        #region Constrain to Vertex

        public static RibbonCommand ConstrainToVertexCommand
        {
            get
            {

                if (constrainToVertexCommand == null)
                {
                    constrainToVertexCommand = new RibbonCommand("ConstrainToVertexCommand",
                                                            typeof(Ribbon),
                                                            CommandLabels.ConstrainToVertex,
                                                            "pack://application:,,,/Cyborg3D;component/Resources/S_ConstrainToVertices_32.png",
                                                            "pack://application:,,,/Cyborg3D;component/Resources/S_ConstrainToVertices_24.png",
                                                            CommandStrings.UISubDMod_Tip_ConstrainToVertex);
                }
                return constrainToVertexCommand;
            }
        }

        /// <summary>
        /// Constrains the selection to a reference vertex and then runs the shared
        /// invalidate-and-repaint sequence.
        /// </summary>
        public static void ConstrainToVertex(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            new TopoConstrainToVertex(SubdExecutive).Send();

            SubdObject.Invalidate(ValidationTypes.NodeDrawReferenceGeometry | ValidationTypes.GraphicObjectRenderList | ValidationTypes.SubdConstraintTransform
                                    | ValidationTypes.GraphicObjectRenderList | ValidationTypes.TopLevelCreationParameters);

            Global.RepaintAllViews();
        }

        #endregion



        #endregion

        #region Clear Reference Constraints Commands

        /// <summary>
        /// Linear search that matches the surface's generic attribute string against each
        /// constraint's TagString and returns the first match.
        /// </summary>
        private static bool HasConstraintWithInputSurface(IwSurface Surf,
                                                          IwTArray<BrepConstraintAttribute> brepConstraints,
                                                          out BrepConstraintAttribute foundConstraint)
        {
            //By running this function, we can find if the surface is already being used as a contraint.
            //If it is found, we set foundConstraint to the brepConstraint that has the surface.
            foundConstraint = null;
            bool foundSurface = false;
            // The size is read once at loop start. An empty array returns false and leaves
            // foundConstraint null.
            for (int i = 0, size = brepConstraints.Size; i < size; i++)
            {
                BrepConstraintAttribute brepConstraint = brepConstraints[i];
                // The attribute is looked up on every pass but depends only on Surf, so each pass
                // compares the same string against a different constraint.
                IwGenericAttribute g = Surf.FindAttribute(((int)IwConstants.EAttrClass.GenericAttribute)) as IwGenericAttribute;
                // A surface without a generic attribute never matches, so the method returns false
                // no matter how many constraints there are.
                if (g != null && g.GetString() == brepConstraint.TagString)
                {
                    foundSurface = true;
                    foundConstraint = brepConstraint;
                    break;
                }
            }
            return foundSurface;
        }

        public static RibbonCommand SubDClearReferenceSurfacesCommand
        {
            get
            {
                if (subDClearReferenceSurfacesCommand == null)
                {
                    subDClearReferenceSurfacesCommand = new RibbonCommand("SubDClearBrepReferences",
                                                                            typeof(Ribbon),
                                                                            CommandLabels.ClearReferenceSurfaces,
                                                                           "pack://application:,,,/Cyborg3D;component/Resources/clear_constraint_objects_24.png",
                                                                           "pack://application:,,,/Cyborg3D;component/Resources/clear_constraint_objects_24.png",
                                                                           "Clear all reference surfaces and all corresponding constraints");
                }
                return subDClearReferenceSurfacesCommand;
            }
        }

        /// <summary>
        /// Clears every reference surface: resets the constraint tweaker, invalidates the
        /// executive's reference drawing, and replaces the constraint brep with null through an
        /// edit command.
        /// </summary>
        public static void SubDClearBrepReferences(object sender, ExecutedRoutedEventArgs e)
        {
            
            VPGASubDObject subDObj = SubdObject;
            if (subDObj != null)
            {
                // The tweaker is reset even when there is no constraint brep, so its state is
                // cleared on both paths.
                subDObj.SubDExec.BrepConstraintTweakerReset();
                subDObj.SubDExec.Invalidate(ValidationTypes.NodeReferenceGeometry);
                subDObj.SubDExec.Invalidate(ValidationTypes.NodeRenderList);
                
                // The edit command is sent only when a constraint brep exists, so an empty SubD
                // sends nothing.
                if (subDObj.SubDExec.ConstraintBrep != null)
                {
                    try
                    {
                        // UI actions are turned off while the edit command runs, so the command is
                        // applied without UI actions.
                        Global.CommandModeController.UIActionsTurnedOff = true;

                        // Setting NewConstraintBrep to null is how the edit command removes the
                        // reference brep.
                        ConstraintBrepEditCmd Cmd = new ConstraintBrepEditCmd(subDObj.SubDExec) { NewConstraintBrep = null };
                        Cmd.Send();
                    }

                    finally
                    {
                        // This runs in finally so the UI flag is restored even when Send throws;
                        // otherwise UI actions would stay off.
                        Global.CommandModeController.UIActionsTurnedOff = false;
                    }
                }
            }

        }

        #endregion

        #region Remove All Brep Constraint Commands

        public static RibbonCommand SubDRemoveAllBrepConstraintsCommand
        {
            get
            {
                if (subDRemoveAllBrepConstraintsCommand == null)
                {
                    subDRemoveAllBrepConstraintsCommand = new RibbonCommand("SubDRemoveAllBrepConstraints",
                                                                            typeof(Ribbon),
                                                                            CommandLabels.RemoveAllConstraints,
                                                                            "pack://application:,,,/Cyborg3D;component/Resources/clear_constraint_objects_24.png",
                                                                            "pack://application:,,,/Cyborg3D;component/Resources/clear_constraint_objects_24.png",
                                                                            "Remove all brep constraints");
                }
                return subDRemoveAllBrepConstraintsCommand;
            }
        }

        /// <summary>
        /// Like RemoveBrepConstraintsFromSelected, but the command removes every constraint rather
        /// than only the selected ones.
        /// </summary>
        public static void SubDRemoveAllBrepConstraints(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            // With RemoveAllConstriants set, the loop below usually finds no attribute, so faces
            // above 1000 go back to material 0.
            new TopoRemoveBrepConstraints(SubdExecutive) { RemoveAllConstriants = true }.Send();


            // The same material rebuild as the selected-only handler; any attribute the command
            // leaves in place is mapped back to 1000 + SurfaceFaceID.
            foreach (IwPolyFace polyFace in SubdObject.SubDExec.ControlMesh.GetPolyFaces())
            {
                if (polyFace.MaterialID > 1000)
                    polyFace.MaterialID = 0;

                BrepConstraintAttribute brepConstraint = polyFace.FindAttribute((int)IwConstants.EAttrClass.BrepConstraintAttribute) as BrepConstraintAttribute;

                if (brepConstraint != null)
                {
                    polyFace.MaterialID = 1000 + brepConstraint.SurfaceFaceID;
                }
            }

            SubdObject.Invalidate(ValidationTypes.NodeDrawReferenceGeometry | ValidationTypes.GraphicObjectRenderList | ValidationTypes.SubdConstraintTransform
                                    | ValidationTypes.GraphicObjectRenderList | ValidationTypes.TopLevelCreationParameters);

            Global.RepaintAllViews();
        }

        #endregion

        #region Toggle Brep Reference Visibility Commands
        /// <summary>
        /// Lazily built ribbon entry that shows or hides the reference surfaces.
        /// </summary>
        public static RibbonCommand SubDToggleBrepReferenceVisibilityCommand
        {
            get
            {
                if (subDToggleBrepReferenceVisibilityCommand == null)
                {
                    subDToggleBrepReferenceVisibilityCommand = new RibbonCommand("SubDToggleBrepReferenceVisibility",
                                                                                typeof(Ribbon),
                                                                                CommandLabels.ToggleReferenceSurfaceVisibility,
                                                                               "pack://application:,,,/Cyborg3D;component/Resources/clear_constraint_objects_24.png",
                                                                               "pack://application:,,,/Cyborg3D;component/Resources/clear_constraint_objects_24.png",
                                                                               "Toggle visibility of reference surfaces");
                }
                return subDToggleBrepReferenceVisibilityCommand;
            }
        }

        /// <summary>
        /// Flips the visibility of the SubD's constraint geometry. Nothing happens when there is no
        /// SubD or it has no constraint geometry.
        /// </summary>
        public static void SubDToggleBrepReferenceVisibility(object sender, ExecutedRoutedEventArgs e)
        {
            VPGASubDObject subDObj = SubdObject;
            VPGABrepObject refBrepObj = subDObj != null ? subDObj.ConstraintGeometry : null;
            // refBrepObj was computed with a null guard, so it is null whenever subDObj is null
            // and the check covers both.
            if (subDObj != null && refBrepObj != null)
            {
                // The hide flag is stored on the SubD, so a second call restores the previous
                // state.
                subDObj.HideConstraintGeometry = !subDObj.HideConstraintGeometry;
                SubdObject.Invalidate(ValidationTypes.NodeDrawReferenceGeometry | ValidationTypes.GraphicObjectRenderList | ValidationTypes.SubdConstraintTransform
                                    | ValidationTypes.GraphicObjectRenderList | ValidationTypes.TopLevelCreationParameters);

                Global.RepaintAllViews();
            }
        }


        #endregion

        #region Add Brep/Surface as Reference Commands

        /// <summary>
        /// Pick filter for the reference selection modes: only brep objects can be picked.
        /// </summary>
        public static bool CanPickBrepObject(GraphicObject go)
        {
            if (go is VPGABrepObject) return true;

            return false;
        }


        /// <summary>
        /// Callback run when face picking ends. faces[i] is the face picked on brepObjects[i], so
        /// both arrays are expected to have the same length.
        /// </summary>
        public static void GeomInsertAfterDonePicking(IwTArray<VPGABrepObject> brepObjects, IwTArray<IwFace> faces)
        {

            // m_savedSubD must already have been set by SubDAddSurfaceAsReference before the
            // selection mode calls back here.
            UICallback.SetEditingObject(m_savedSubD, false);
            // The tolerance scales with model size: a bounding-box diagonal of 200 gives 2e-4, and
            // every brep built below uses it.
            double tol = m_savedSubD.WorldSpaceBoundingBox.DiagonalVector.Length() * 1e-06;

            IwBrep mergedBrep = new IwBrep();
            mergedBrep.SetTolerance(tol);

            // Each picked face is copied into a small brep, moved into the SubD's space, and then
            // merged into one brep.
            for (int i = 0; i < brepObjects.Size; i++)
            {
                VPGABrepObject brepObject = brepObjects[i];

                brepObject.BrepExec.ClearSelection();
                brepObject.ClearSubObjectsUnderCursor();
                brepObject.Invalidate(ValidationTypes.GraphicObjectRenderList);

                IwFace face = faces[i];


                if (brepObject != null)
                {
                    IwBrep smallbrep = new IwBrep();
                    smallbrep.SetTolerance(tol);

                    // Composing the inverse of the SubD placement with the brep's placement gives
                    // the brep's placement relative to the SubD, so the copied face lands in the
                    // SubD's local frame.
                    IwAxis2Placement cylInverse = m_savedSubD.NodePlacement.Invert();
                    IwAxis2Placement brepPlacement = brepObject.NodePlacement;
                    IwAxis2Placement placement = cylInverse.TransformAxis2Placement(brepPlacement);

                    IwTArray<IwFace> faceArray = new IwTArray<IwFace>();
                    faceArray.Add(face);
                    // Only the picked face is copied, so the reference holds that face and not the
                    // whole source brep.
                    brepObject.Brep.CopyFaces(faceArray, smallbrep, null);
                    // Strips topological edges and vertices from the one-face copy; the false
                    // argument is passed through as given.
                    smallbrep.RemoveTopologicalEdgesAndVertices(false);

                    // Scale is taken out of the placement and passed separately, so Transform gets
                    // a unit-scale frame plus, for example, (2,2,2) as a separate scale.
                    IwVector3d scale = placement.Scale;
                    placement.Scale = new IwVector3d(1, 1, 1);
                    smallbrep.Transform(placement, scale);

                    // The brep object becomes an input only once; picking two faces from the same
                    // object adds it a single time.
                    int index = 0;
                    if (!m_savedSubD.GetInputs().FindElement(brepObject, ref index))
                    {
                        m_savedSubD.AddInput(brepObject);
                    }
                    // Each transformed face is merged into mergedBrep, so all picks end up in one
                    // brep.
                    mergedBrep.MergeBrep(smallbrep);
                }
            }

            // With no existing constraint brep, the merged picks become the constraint brep
            // directly.
            if (m_savedSubD.SubDExec.ConstraintBrep == null)
            {
                m_savedSubD.SetConstraintBrep(mergedBrep);
            }
            else
            {
                // The existing brep is copied first and the SubD's reference is cleared, so the
                // merge works on the copy before the combined brep is set back.
                IwBrep addedBrep = new IwBrep(m_savedSubD.SubDExec.ConstraintBrep);
                m_savedSubD.SetConstraintBrep(null);
                addedBrep.MergeBrep(mergedBrep);

                m_savedSubD.SetConstraintBrep(addedBrep);
            }

            Global.RepaintAllViews();
        }



        /// <summary>
        /// Callback for whole-brep picking. It adds the picked brep as an input and ends the
        /// selection mode itself.
        /// </summary>
        public static void GeomInsertAfterPick2(Node go, out bool donePicking)
        {
            // donePicking stays false on every path; the mode is ended here by PopCommandMode
            // instead.
            donePicking = false;

            VPGABrepObject brepObject = go as VPGABrepObject;

            if (brepObject != null)
            {
                // Unlike face picking, this adds the whole object with no duplicate check and lets
                // UpdateConstraintBrep rebuild the constraint brep from the inputs.
                m_savedSubD.AddInput(brepObject);

                UICallback.SetEditingObject(m_savedSubD, false);
                m_savedSubD.UpdateConstraintBrep();
                // Popping happens after the constraint update, so the selection mode is still
                // active while the new input is processed.
                Global.CommandModeController.PopCommandMode(false, false);
                // The SubD is set as the editing object again once the selection mode is popped,
                // and selection and hover state are then cleared.
                UICallback.SetEditingObject(m_savedSubD, false);
                Global.OpenContext.ObjectExec.ClearSelection();
                Global.ObjectUnderMouse = null;
                brepObject.Invalidate(ValidationTypes.GraphicObjectRenderList);

                Global.RepaintAllViews();
            }
        }

        public static RibbonCommand SubDAddBrepAsReferenceCommand
        {
            get
            {
                if (subDAddBrepAsReferenceCommand == null)
                {
                    subDAddBrepAsReferenceCommand = new RibbonCommand("SubDAddBrepAsReference",
                                                                        typeof(Ribbon),
                                                                        CommandLabels.AddBrepToReferenceSurfaces,
                                                                       "pack://application:,,,/Cyborg3D;component/Resources/select_constraint_objects_24.png",
                                                                       "pack://application:,,,/Cyborg3D;component/Resources/select_constraint_objects_24.png",
                                                                       CommandStrings.Tip_AddBrepToReferenceSurfaces);
                }
                return subDAddBrepAsReferenceCommand;
            }
        }

        /// <summary>
        /// Starts whole-brep reference picking: it saves the current SubD for the callback and
        /// pushes an object selection mode filtered by CanPickBrepObject.
        /// </summary>
        public static void SubDAddBrepAsReference(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            // The static field is the only link between this handler and GeomInsertAfterPick2, so
            // it must be set before the mode is pushed.
            m_savedSubD = SubdObject;
            Global.CommandModeController.PushCommandMode(new TransientObjectSelectionCommandMode(
                GeomInsertAfterPick2, CanPickBrepObject));
        }


        public static RibbonCommand SubDAddSurfaceAsReferenceCommand
        {
            get
            {
                if (subDAddSurfaceAsReferenceCommand == null)
                {
                    subDAddSurfaceAsReferenceCommand = new RibbonCommand("SubDAddSurfaceAsReference",
                                                                        typeof(Ribbon),
                                                                        CommandLabels.AddSurfaceToReferenceSurfaces,
                                                                       "pack://application:,,,/Cyborg3D;component/Resources/select_constraint_objects_24.png",
                                                                       "pack://application:,,,/Cyborg3D;component/Resources/select_constraint_objects_24.png",
                                                                       CommandStrings.Tip_AddSurfaceToReferenceSurfaces);
                }
                return subDAddSurfaceAsReferenceCommand;
            }
        }

        /// <summary>
        /// Starts face-level reference picking: it saves the current SubD and pushes a face
        /// selection mode that calls GeomInsertAfterDonePicking once picking ends.
        /// </summary>
        public static void SubDAddSurfaceAsReference(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            m_savedSubD = SubdObject;
            // The same brep-only filter applies, so faces can be picked only from brep objects.
            Global.CommandModeController.PushCommandMode(new TransientFaceSelectionCommandMode(
                GeomInsertAfterDonePicking, CanPickBrepObject));
        }

        #endregion


    }

}
