/*
 * Ribbon handlers and command descriptors for constraining a SubD cage to reference breps, and for
 * clearing those constraints again. Most handlers return early when there is no current SubD
 * object. Otherwise they send a Topo command built on SubdExecutive, invalidate the SubD and
 * repaint every view. Each UiCommand property builds its descriptor on first read and keeps it in
 * a static field. Adding a reference takes more than one step: SubDAddBrepAsReference stores the
 * SubD in the shared m_savedSubD field and pushes a selection mode. The pick callback and
 * GeomInsertAfterDonePicking then read that field, so they depend on it being set first. Face
 * MaterialID values above 1000 carry a constraint's SurfaceFaceID, and the removal handlers reset
 * them.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia.Input;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubDModelingCommands
    {
        /// <summary>
        /// Two paths. If the SubD is isolating self-intersections or open edges, it first shows all
        /// reference mesh faces and drops the isolation. Otherwise it sends TopoUnHideAllFacesCmd.
        /// </summary>
        public static void SubDUnHideAllFaces(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            if (SubdObject.SubDExec.IsolatedSelfIntersections || SubdObject.SubDExec.IsolatedOpenEdges)
            {
                // Only a reference mesh has faces hidden by isolation, so other reference geometry
                // is left alone here.
                if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                {
                    var mesh = (SubdObject.ReferenceGeometry as VPGAMeshObject);
                    var iwMesh = mesh.Mesh;
                    // Builds the full index list 0 to NumberOfFaces-1, so every face is shown. For
                    // example, a 4-face mesh gives [0, 1, 2, 3].
                    var faces = new IwTArray<int>();
                    for (int i = 0; i < iwMesh.NumberOfFaces; i++)
                    {
                        faces.Add(i);
                    }
                    mesh.ShowFaces(faces);
                    mesh.Invalidate(ValidationTypes.None);
                }
                SubdObject.SubDExec.IsolatedOpenEdges = false;
                SubdObject.SubDExec.IsolatedSelfIntersections = false;
                SubdObject.SubDExec.UnisolateVisibleFaces();
                // Both isolation flags were cleared just above, so this recursive call skips this
                // branch and runs the TopoUnHideAllFacesCmd path below. Clearing them after the
                // call would make it recurse again.
                SubDUnHideAllFaces(sender, e);
                SubdObject.Invalidate(ValidationTypes.MeshGraphics);
                Global.RepaintAllViews();
                return;
            }

            var cCmd = new TopoUnHideAllFacesCmd(SubdExecutive);
            cCmd.Send();
            SubdObject.Invalidate(ValidationTypes.None);
            SubdObject.Invalidate(ValidationTypes.MeshGraphics);
            Global.RepaintAllViews();
        }
        public static void RemoveBrepConstraintsFromSelected(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // RemoveAllConstriants is left at its default here, unlike the clear-all handlers. The
            // face recoloring below then reflects whatever constraints the command leaves in
            // place.
            var cCmd = new TopoRemoveBrepConstraints(SubdExecutive);
            cCmd.Send();
            // Recomputes each face's MaterialID after the removal. Any value above 1000 is reset
            // to 0, then a face that still has a BrepConstraint gets 1000 + SurfaceFaceID. For
            // example, a face at 1005 with no constraint left becomes 0, and one whose constraint
            // has SurfaceFaceID 7 becomes 1007.
            foreach (var face in SubdObject.SubDExec.ControlMesh.GetPolyFaces())
            {
                if(face.MaterialID > 1000)
                    face.MaterialID = 0;

                var constraintBrep = face.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                if (constraintBrep != null)
                    face.MaterialID = 1000 + constraintBrep.SurfaceFaceID;
            }

            SubdObject.Invalidate(ValidationTypes.All | ValidationTypes.None | ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Built on the first read and cached in removeBrepReferenceCommand, so later reads return
        /// the same descriptor. The id string passed in differs from the property name.
        /// </summary>
        public static UiCommand RemoveBrepConstraintsFromSelectedCommand
        {
            get
            {
                if (removeBrepReferenceCommand == null)
                    removeBrepReferenceCommand =
                        new UiCommand("RemoveBrepReferenceCommand", typeof(Ribbon), "Unconstrain",
                            "avares://PowerSurfacingStudio/Resources/SubD/S_RemoveConstraints_32.png",
                            "avares://PowerSurfacingStudio/Resources/SubD/S_RemoveConstraints_24.png",
                            "Remove all constraints from the selected objects. [SubD RE command: ]");
                return removeBrepReferenceCommand;
            }
        }

        /// <summary>
        /// Sends TopoConstrainToFace for the components currently selected in SubdExecutive. Per
        /// its tooltip, the command needs selected vertices, edges or faces and some reference
        /// geometry.
        /// </summary>
        public static void ConstrainToFace(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            var cCmd = new TopoConstrainToFace(SubdExecutive);
            cCmd.Send();
            SubdObject.Invalidate(ValidationTypes.All | ValidationTypes.None | ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Cached in constrainToFaceCommand after the first read. The button label is "To Faces".
        /// </summary>
        public static UiCommand ConstrainToFaceCommand
        {
            get
            {
                if (constrainToFaceCommand == null)
                    constrainToFaceCommand =
                        new UiCommand("ReferenceoFaceCommand", typeof(Ribbon), "To Faces",
                            "avares://PowerSurfacingStudio/Resources/SubD/S_ConstrainToFaces_32.png",
                            "avares://PowerSurfacingStudio/Resources/SubD/S_ConstrainToFaces_24.png",
                            "Constrain the selected objects to closest reference surfaces. [SubD command: requires selected vertices, edges or faces and reference geometry]");
                return constrainToFaceCommand;
            }
        }

        /// <summary>
        /// Same send-invalidate-repaint sequence as ConstrainToFace, but with
        /// TopoConstrainToTwoFaces. It backs the "Retain Ratio" button.
        /// </summary>
        public static void ConstrainToTwoFaces(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            var cCmd = new TopoConstrainToTwoFaces(SubdExecutive);
            cCmd.Send();
            SubdObject.Invalidate(ValidationTypes.All | ValidationTypes.None | ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Cached in constrainToTwoFacesCommand. The same 24-pixel image is used for both icon
        /// sizes.
        /// </summary>
        public static UiCommand ConstrainToTwoFacesCommand
        {
            get
            {
                if (constrainToTwoFacesCommand == null)
                    constrainToTwoFacesCommand =
                        new UiCommand("ConstrainToTwoFacesCommand", typeof(Ribbon), "Retain Ratio",
                            "avares://PowerSurfacingStudio/Resources/SubD/retain_ratio_24.png",
                            "avares://PowerSurfacingStudio/Resources/SubD/retain_ratio_24.png",
                            "Retain Ratio. [SubD command: ]");
                return constrainToTwoFacesCommand;
            }
        }

        /// <summary>
        /// Sends TopoConstrainToOneFace, which backs the "Retain Offset" button, then invalidates
        /// and repaints like the other constrain handlers.
        /// </summary>
        public static void ConstrainToOneFace(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            var cCmd = new TopoConstrainToOneFace(SubdExecutive);
            cCmd.Send();
            SubdObject.Invalidate(ValidationTypes.All | ValidationTypes.None | ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Cached in constrainToOneFaceCommand after the first read.
        /// </summary>
        public static UiCommand ConstrainToOneFaceCommand
        {
            get
            {
                if (constrainToOneFaceCommand == null)
                    constrainToOneFaceCommand =
                        new UiCommand("ConstrainToOneFaceCommand", typeof(Ribbon), "Retain Offset",
                            "avares://PowerSurfacingStudio/Resources/SubD/retain_offset_24.png",
                            "avares://PowerSurfacingStudio/Resources/SubD/retain_offset_24.png",
                            "Retain Offset. [SubD command: ]");
                return constrainToOneFaceCommand;
            }
        }

        /// <summary>
        /// Sends TopoConstrainToParallelPlanes, which backs the spatial constraint button, using
        /// the same invalidate-and-repaint sequence.
        /// </summary>
        public static void ConstrainToParallelPlanes(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            var cCmd = new TopoConstrainToParallelPlanes(SubdExecutive);
            cCmd.Send();
            SubdObject.Invalidate(ValidationTypes.All | ValidationTypes.None | ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Cached in constrainToParallelPlanesCommand after the first read.
        /// </summary>
        public static UiCommand ConstrainToParallelPlanesCommand
        {
            get
            {
                if (constrainToParallelPlanesCommand == null)
                    constrainToParallelPlanesCommand =
                        new UiCommand("ConstrainToParallelPlanesCommand", typeof(Ribbon), "Spacial Constraint",
                            "avares://PowerSurfacingStudio/Resources/SubD/spatial_guides_24.png",
                            "avares://PowerSurfacingStudio/Resources/SubD/spatial_guides_24.png",
                            "Spatial Constraint. [SubD command: ]");
                return constrainToParallelPlanesCommand;
            }
        }

        /// <summary>
        /// Sends TopoConstrainToEdge. Per its tooltip, it attaches selected edges and vertices to
        /// the nearest reference surface edges.
        /// </summary>
        public static void ConstrainToEdge(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            var cCmd = new TopoConstrainToEdge(SubdExecutive);
            cCmd.Send();
            SubdObject.Invalidate(ValidationTypes.All | ValidationTypes.None | ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Cached in constrainToEdgeCommand. The button label is "To Edges".
        /// </summary>
        public static UiCommand ConstrainToEdgeCommand
        {
            get
            {
                if (constrainToEdgeCommand == null)
                    constrainToEdgeCommand =
                        new UiCommand("ReferenceoEdgeCommand", typeof(Ribbon), "To Edges",
                            "avares://PowerSurfacingStudio/Resources/SubD/S_ConstrainToEdges_32.png",
                            "avares://PowerSurfacingStudio/Resources/SubD/S_ConstrainToEdges_24.png",
                            "Constrain the selected edges and vertices to closest reference surface edges. [SubD command: requires selected vertices, edges or faces and reference geometry]");
                return constrainToEdgeCommand;
            }
        }
        /// <summary>
        /// Sends TopoConstrainToVertex. Per its tooltip, it needs selected vertices, which it
        /// attaches to the nearest reference surface vertices.
        /// </summary>
        public static void ConstrainToVertex(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            var cCmd = new TopoConstrainToVertex(SubdExecutive);
            cCmd.Send();
            SubdObject.Invalidate(ValidationTypes.All | ValidationTypes.None | ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Cached in constrainToVertexCommand after the first read.
        /// </summary>
        public static UiCommand ConstrainToVertexCommand
        {
            get
            {
                if (constrainToVertexCommand == null)
                    constrainToVertexCommand =
                        new UiCommand("ConstrainToVertexCommand", typeof(Ribbon), "To Vertices",
                            "avares://PowerSurfacingStudio/Resources/SubD/S_ConstrainToVertices_32.png",
                            "avares://PowerSurfacingStudio/Resources/SubD/S_ConstrainToVertices_24.png",
                            "Constrain the selected vertices to closest reference surface vertices. [SubD RE command: requiers selected vertices]");
                return constrainToVertexCommand;
            }
        }
        /// <summary>
        /// Matches a surface to a constraint by comparing the surface's VPGASubDReference string
        /// attribute with each constraint's TagString. It stops at the first match. If the surface
        /// has no such attribute, or the array is empty, it returns false and leaves
        /// foundConstraint null. For example, a tag "A" checked against tags ["B", "A", "A"]
        /// returns the element at index 1.
        /// </summary>
        static bool HasConstraintWithInputSurface(IwSurface Surf, 
            IwTArray<BrepConstraintAttribute> brepConstraints,
            out BrepConstraintAttribute foundConstraint)
        {
          foundConstraint = null;
          bool hasConstraintAlready = false;

          for (int j = 0, n = brepConstraints.Size; j < n; j++)
          {
            var constraint = brepConstraints[j];
              // The lookup does not depend on j, so it gives the same attribute on every pass.
              var id = Surf.FindAttribute((int)IwAttributeType.VPGASubDReference) as IwGenericAttribute;
              if(id != null && id.GetString() == constraint.TagString)
              {
                hasConstraintAlready = true;
                foundConstraint = constraint;
                break;
              }
          }
          return hasConstraintAlready;
        }
        /// <summary>
        /// Full teardown of the reference setup. In order, it detaches every brep input and
        /// disposes the child brep object, then clears the selection and resets the tweaker. Next
        /// it sends a remove-all constraints command, strips every BrepConstraint attribute from
        /// faces, edges and vertices, and finally clears ConstraintBrep itself.
        /// </summary>
        public static void SubDClearBrepReferences(object sender, ExecutedRoutedEventArgs e)
        {
            VPGASubDObject subD = SubdObject;

            if (subD != null)
            {
                foreach (VPGABrepObject brep in SubdObject.GetInputs<VPGABrepObject>())
                {
                    SubdObject.RemoveInput(brep);
                }
                //remove constraint Brep from UI
                var brep1 = SubdObject.GetSingleChild<VPGABrepObject>();
                (brep1 as IwAObject)?.Dispose();
                SubdObject.Parent.ExternalSelection.Clear();
                // The tweaker is reset before the remove-all command is sent.
                subD.SubDExec.BrepConstraintTweakerReset();
                subD.SubDExec.Invalidate(ValidationTypes.Geometry);
                subD.SubDExec.Invalidate(ValidationTypes.Geometry);
                var remBreps = new TopoRemoveBrepConstraints(SubdExecutive);
                // With this flag set, the command targets all constraints, not only those on the
                // selected components.
                remBreps.RemoveAllConstriants = true;
                remBreps.Send();
                //need to remove attributes from components.
                foreach (var face in SubdObject.SubDExec.ControlMesh.GetPolyFaces())
                {
                    // MaterialID values above 1000 encode a constraint surface face, so they are
                    // reset to 0 here along with the attributes.
                    if(face.MaterialID > 1000)
                        face.MaterialID = 0;

                    var constraintBrep = face.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                    // FindAttribute returns one BrepConstraint at a time, and a component can
                    // carry several. Looping until it returns null removes all of them. The same
                    // loop is used for edges and vertices below.
                    while (constraintBrep != null)
                    {
                        face.RemoveAttribute(constraintBrep);
                        constraintBrep = face.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                    }
                }

                foreach (var edge in SubdObject.SubDExec.ControlMesh.GetPolyEdges())
                {
                    var constraintBrep = edge.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                    while (constraintBrep != null)
                    {
                        edge.RemoveAttribute(constraintBrep);
                        constraintBrep = edge.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                    }
                }
                foreach (var vertex in SubdObject.SubDExec.ControlMesh.GetPolyVertices())
                {
                    var constraintBrep = vertex.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                    while (constraintBrep != null)
                    {
                        vertex.RemoveAttribute(constraintBrep);
                        constraintBrep = vertex.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                    }
                }
                // The edit command only runs when a constraint brep is still set. Setting
                // NewConstraintBrep to null asks it to clear that brep.
                if (subD.SubDExec.ConstraintBrep != null)
                {
                    // UI actions are switched off while the edit command is sent. The finally
                    // block switches them back on even if Send throws, so the UI is not left
                    // disabled.
                    Global.CommandModeController.UIActionsTurnedOff = true;
                    try
                    {
                        var constraintBrepCmd = new ConstraintBrepEditCmd(subD.SubDExec);
                        constraintBrepCmd.NewConstraintBrep = null;
                        constraintBrepCmd.Send();
                    }
                    finally
                    {
                        Global.CommandModeController.UIActionsTurnedOff = false;
                    }
                }
            }
            // The null-conditional is needed because subD may have been null, in which case
            // nothing above ran. The repaint still happens either way.
            SubdObject?.Invalidate(ValidationTypes.None);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Cached in subDClearReferenceSurfacesCommand. This descriptor backs the "Clear All"
        /// button.
        /// </summary>
        public static UiCommand SubDClearReferenceSurfacesCommand
        {
            get
            {
                if (subDClearReferenceSurfacesCommand == null)
                    subDClearReferenceSurfacesCommand =
                        new UiCommand("SubDClearBrepReferences", typeof(Ribbon), "Clear All",
                            "avares://PowerSurfacingStudio/Resources/SubD/clear_constraint_objects_24.png",
                            "avares://PowerSurfacingStudio/Resources/SubD/clear_constraint_objects_24.png",
                            "Clear all reference surfaces and all corresponding constraints");
                return subDClearReferenceSurfacesCommand;
            }
        }
        /// <summary>
        /// Like SubDClearBrepReferences, it detaches brep inputs, sends a remove-all command,
        /// resets MaterialID values and strips every BrepConstraint attribute. It differs in what
        /// it clears and keeps. It clears all three external selections. It keeps the child brep
        /// object, the tweaker state and ConstraintBrep.
        /// </summary>
        public static void SubDRemoveAllBrepConstraints(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            foreach (VPGABrepObject brep in SubdObject.GetInputs<VPGABrepObject>())
            {
                SubdObject.RemoveInput(brep);
            }
            SubdObject.Parent.ExternalSelection.Clear();
            SubdObject.Parent.ExternalSelection2.Clear();
            SubdObject.Parent.ExternalSelection3.Clear();

            var remBreps = new TopoRemoveBrepConstraints(SubdExecutive);
            remBreps.RemoveAllConstriants = true;
            remBreps.Send();

            // Same reset as in SubDClearBrepReferences: MaterialID values above 1000 go to 0. Each
            // while loop repeats until FindAttribute finds no BrepConstraint on the component.
            foreach (var face in SubdObject.SubDExec.ControlMesh.GetPolyFaces())
            {
                if (face.MaterialID > 1000)
                    face.MaterialID = 0;

                var constraintBrep = face.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                while (constraintBrep != null)
                {
                    face.RemoveAttribute(constraintBrep);
                    constraintBrep = face.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                }
            }

            foreach (var edge in SubdObject.SubDExec.ControlMesh.GetPolyEdges())
            {
                var constraintBrep = edge.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                while (constraintBrep != null)
                {
                    edge.RemoveAttribute(constraintBrep);
                    constraintBrep = edge.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                }
            }
            foreach (var vertex in SubdObject.SubDExec.ControlMesh.GetPolyVertices())
            {
                var constraintBrep = vertex.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                while (constraintBrep != null)
                {
                    vertex.RemoveAttribute(constraintBrep);
                    constraintBrep = vertex.FindAttribute((int)IwAttributeType.BrepConstraint) as BrepConstraintAttribute;
                }
            }
            SubdObject.Invalidate(ValidationTypes.All | ValidationTypes.None | ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Cached in subDRemoveAllBrepConstraintsCommand. It reuses the clear-all icon.
        /// </summary>
        public static UiCommand SubDRemoveAllBrepConstraintsCommand
        {
            get
            {
                if (subDRemoveAllBrepConstraintsCommand == null)
                    subDRemoveAllBrepConstraintsCommand =
                        new UiCommand("SubDRemoveAllBrepConstraints", typeof(Ribbon), "Remove All DependentConstraints",
                            "avares://PowerSurfacingStudio/Resources/SubD/clear_constraint_objects_24.png",
                            "avares://PowerSurfacingStudio/Resources/SubD/clear_constraint_objects_24.png",
                            "Remove all brep constraints");
                return subDRemoveAllBrepConstraintsCommand;
            }
        }
        /// <summary>
        /// Flips IsNodeVisible on the SubD's ConstraintBrepObject. It does nothing unless both the
        /// SubD and its constraint brep exist. The object viewer is refreshed only when a UI
        /// callback is registered.
        /// </summary>
        public static void SubDToggleBrepReferenceVisibility(object sender, ExecutedRoutedEventArgs e)
        {
            AbsGeometricObject go = SubdObject;
            VPGABrepObject constraintBrep = go?.ConstraintBrepObject;
            if (go != null && constraintBrep != null)
            {
                constraintBrep.IsNodeVisible = !constraintBrep.IsNodeVisible;
                SubdObject.Invalidate(ValidationTypes.All | ValidationTypes.None | ValidationTypes.Geometry);
                if (GlobalCore.UICallback != null)
                    GlobalCore.UICallback.RefreshObjectViewer();
                Global.RepaintAllViews();
            }
        }
        /// <summary>
        /// Cached in subDToggleBrepReferenceVisibilityCommand after the first read.
        /// </summary>
        public static UiCommand SubDToggleBrepReferenceVisibilityCommand
        {
            get
            {
                if (subDToggleBrepReferenceVisibilityCommand == null)
                    subDToggleBrepReferenceVisibilityCommand =
                        new UiCommand("SubDToggleBrepReferenceVisibility", typeof(Ribbon), "bool",
                            "avares://PowerSurfacingStudio/Resources/SubD/clear_constraint_objects_24.png",
                            "avares://PowerSurfacingStudio/Resources/SubD/clear_constraint_objects_24.png",
                            "Toggle visibility of reference surfaces");
                return subDToggleBrepReferenceVisibilityCommand;
            }
        }

        /// <summary>
        /// Filter for the transient selection mode. It accepts only VPGABrepObject instances, and a
        /// null object gives false.
        /// </summary>
        public static bool CanPickBrepObject(AbsGeometricObject go)
        {
            if ((go as VPGABrepObject) != null)
                return true;
            return false;
        }
        /// <summary>
        /// Pick callback for SubDAddBrepAsReference. It never sets donePicking to true; it leaves
        /// the mode through PopCommandMode instead. A picked brep becomes an input of m_savedSubD,
        /// the constraint brep is rebuilt, and then selection and hover state are cleared. A pick
        /// that is not a brep changes nothing.
        /// </summary>
        public static void GeomInsertAfterPick2(GraphNode go, out bool donePicking)
        {
            donePicking = false;
            //selected object should be contrained to another nodes surface
            VPGABrepObject otherNode = go as VPGABrepObject;
            if (otherNode != null)
            {
                m_savedSubD.AddInput(otherNode);
                GlobalCore.UICallback.SetEditingObject(m_savedSubD);
                m_savedSubD.UpdateConstraintBrep();
                Global.CommandModeController.PopCommandMode(false, false);
                GlobalCore.UICallback.SetEditingObject(m_savedSubD);
                Global.OpenContext.ObjectExec.ClearSelection();
                Global.HitUnderMouse = null;
                otherNode.Invalidate(ValidationTypes.Geometry);
                Global.RepaintAllViews();
            }
        }
        /// <summary>
        /// Builds a constraint brep from picked faces. brepObjects and faces are parallel arrays,
        /// with faces[i] picked on brepObjects[i]. Each face is copied into its own brep, moved
        /// into the SubD's local frame, and merged into one brep. That brep then replaces or
        /// extends the SubD's constraint brep.
        /// </summary>
        public static void GeomInsertAfterDonePicking(
            IwTArray<VPGABrepObject> brepObjects, 
            IwTArray<IwFace> faces)
        {
          GlobalCore.UICallback.SetEditingObject(m_savedSubD);
          // The tolerance scales with model size. For example, a bounding box diagonal of 200
          // gives 200 × 1e-6 = 2e-4.
          double tol = m_savedSubD.WorldSpaceBoundingBox.DiagonalVector.Length() * 1e-6;
          IwBrep newConstraintBrep = new IwBrep();
          newConstraintBrep.SetTolerance(tol);
          for (int i = 0; i < brepObjects.Size; i++)
          {
            var brepObject = brepObjects[i];
            // Clears the source brep's selection and cursor highlight so the picked face no longer
            // shows as selected.
            brepObject.BrepExec.ClearSelection();
            brepObject.ClearSubObjectsUnderCursor(false, true);
            brepObject.Invalidate(ValidationTypes.Geometry);

            var face = faces[i];
            if (brepObject != null)
            {
              IwBrep b = new IwBrep();
              b.SetTolerance(tol);
              var ip = m_savedSubD.NodePlacement.Invert();
              var otherMeshPlacement = brepObject.NodePlacement;
              // Composing the inverse of the SubD placement with the source brep's placement maps
              // the copied face from the brep's frame into the SubD's local frame.
              IwAxis2Placement newPlacement = ip.TransformAxis2Placement(otherMeshPlacement);
              IwTArray<IwFace> affectedFaces = new IwTArray<IwFace>();
              affectedFaces.Add(face);
              brepObject.Brep.CopyFaces(affectedFaces, b);
              // Only the single picked face is kept in b, and its topological edges and vertices
              // are removed before the transform.
              b.RemoveTopologicalEdgesAndVertices();
              // The scale is taken out of the placement and passed to Transform separately, with
              // the placement's own scale set to 1.
              var scale = newPlacement.Scale;
              newPlacement.Scale = new IwVector3d(1.0, 1.0, 1.0);
              b.Transform(newPlacement, scale);
              var p = m_savedSubD.Parent;
              int index = default;
              // FindElement checks the parent's inputs first, so a brep whose faces are picked
              // more than once is added as an input only once.
              if (!p.GetInputs().FindElement(brepObject, out index))
              {
                p.AddInput(brepObject);
              }
              newConstraintBrep.MergeBrep(b,
                  IwMergeOperationType.CombineOnly);
            }
          }
          // With no existing constraint brep, the new one is set directly. Otherwise the faces are
          // merged, so earlier reference faces are kept and not replaced.
          if (m_savedSubD.SubDExec.ConstraintBrep == null)
          {
            m_savedSubD.SetConstraintBrep(newConstraintBrep);
          }
          else
          {
            // Builds an IwBrep from the current constraint brep before SetConstraintBrep(null)
            // clears it. The new faces are then merged in with CombineOnly, and the combined brep
            // is set back.
            IwBrep newOldConstraintBrep = new IwBrep(m_savedSubD.SubDExec.ConstraintBrep);
            m_savedSubD.SetConstraintBrep(null);
            newOldConstraintBrep.MergeBrep(newConstraintBrep,
                IwMergeOperationType.CombineOnly);
            m_savedSubD.SetConstraintBrep(newOldConstraintBrep);
          }
          Global.RepaintAllViews();
        }
        /// <summary>
        /// Starts the add-reference pick. The callbacks read m_savedSubD, not SubdObject, so it
        /// must be set before the mode is pushed. The pushed selection mode uses CanPickBrepObject
        /// as its filter and GeomInsertAfterPick2 as its pick handler.
        /// </summary>
        public static void SubDAddBrepAsReference(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            m_savedSubD = SubdObject;
          Global.CommandModeController.PushCommandMode(new TransientObjectSelectionCommandMode(
              GeomInsertAfterPick2, //done picking
              CanPickBrepObject //can pick
              ));
        }
    }
}
