/*
 * A command that builds a strip of quad faces on the control mesh, one face per
 * IwFaceBuildDescriptor in faceBuilders. SmoothFaceBuilders can first adjust neighbouring
 * descriptors so that their shared sides line up. ExecuteInternal passes the descriptor list to
 * IwCreatePolyFacePMO. When reference geometry exists, it pulls the corner vertices onto that
 * geometry. If AutoSmooth is on and there is more than one face, it smooths boundary vertices
 * between faces. The new faces are returned as the selection. The operation object is kept so that
 * UndoInternal can reverse it.
 */
using System;


using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Geometry;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Operations;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.GraphicalRepresentations;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources;
using SolidsApplications.UI;
using SolidsApplications.UI.Snapping;
using SolidsApplications.UI.Drawing;

namespace Teltazo.VPGASubObjectCommands {
   [Serializable]
   public class CreatePolyFaceCmd : AbstractSnappingCmd {
      /// <summary>
      /// Created in ExecuteInternal and cleared in UndoInternal; its FaceBuilders hold the vertex
      /// IDs and new faces after execution.
      /// </summary>
      private IwCreatePolyFacePMO m_createFacePMO;

      public bool ImplyLengthWidthRatio {
         get;
         set;
      }

      public double LengthWidthRatio {
         get;
         set;
      }

      public double SnappingAngleDeg {
         get;
         set;
      }

      /// <summary>
      /// Defaults to 75 and is copied and scripted with the other settings.
      /// </summary>
      public double AdjacentEdgeEndSnapPercentage {
         get;
         set;
      }

      /// <summary>
      /// When true, ExecuteInternal smooths boundary vertices between consecutive faces; that needs
      /// at least two descriptors.
      /// </summary>
      public bool AutoSmooth {
         get;
         set;
      }

      /// <summary>
      /// Ordered list, one entry per face; SmoothFaceBuilders and the smoothing pass treat index
      /// i-1 and i as neighbours, so the order matters.
      /// </summary>
      public IwTArray<IwFaceBuildDescriptor> faceBuilders = new IwTArray<IwFaceBuildDescriptor>();

      /// <summary>
      /// Defaults: 75 percent edge-end snap, 30 degree snapping angle, implied ratio on at 1.0,
      /// auto smooth off, and all three snap kinds on.
      /// </summary>
      public CreatePolyFaceCmd(SubDExecutive executive)
         : base(executive) {
         this.AdjacentEdgeEndSnapPercentage = 75;
         this.SnappingAngleDeg = 30;
         this.ImplyLengthWidthRatio = true;
         this.LengthWidthRatio = 1.0;
         this.SketchInViewPlane = false;
         this.VertexSnapping = true;
         this.EdgeSnapping = true;
         this.FaceSnapping = true;
         this.AutoSmooth = false;
      }

      public void AddFaceBuildDescriptor(IwFaceBuildDescriptor faceBuildDesc) {
         this.faceBuilders.Add(faceBuildDesc);
      }

      /// <summary>
      /// Each descriptor goes through the copy constructor, so adjusting the copy's builders leaves
      /// this command's list unchanged.
      /// </summary>
      public override AbstractSubObjectCommand Copy() {
         CreatePolyFaceCmd newCommand = new CreatePolyFaceCmd(this.SubDExec);
         foreach (IwFaceBuildDescriptor iwFaceBuilder in this.faceBuilders) {
            newCommand.faceBuilders.Add(new IwFaceBuildDescriptor(iwFaceBuilder));
         }
         newCommand.ImplyLengthWidthRatio = this.ImplyLengthWidthRatio;
         newCommand.LengthWidthRatio = this.LengthWidthRatio;
         newCommand.SnappingAngleDeg = this.SnappingAngleDeg;
         newCommand.AdjacentEdgeEndSnapPercentage = this.AdjacentEdgeEndSnapPercentage;
         newCommand.AutoSmooth = this.AutoSmooth;
         this.CopyTo(newCommand);
         return newCommand;
      }

      public override void WriteScript(ScriptBuilder sb) {
         this.WriteScriptStart(sb);
         sb.AppendFormat("newCommand.AdjacentEdgeEndSnapPercentage = {0};", this.AdjacentEdgeEndSnapPercentage);
         sb.AppendFormat("newCommand.SnappingAngleDeg = {0};", this.SnappingAngleDeg);
         // bool.ToString gives "True" or "False", and C# literals must be lowercase, so each flag
         // is lowercased before it is written.
         sb.AppendFormat("newCommand.ImplyLengthWidthRatio = {0};", this.ImplyLengthWidthRatio.ToString().ToLowerInvariant());
         sb.AppendFormat("newCommand.SketchInViewPlane = {0};", this.SketchInViewPlane.ToString().ToLowerInvariant());
         sb.AppendFormat("newCommand.VertexSnapping = {0};", this.VertexSnapping.ToString().ToLowerInvariant());
         sb.AppendFormat("newCommand.EdgeSnapping = {0};", this.EdgeSnapping.ToString().ToLowerInvariant());
         sb.AppendFormat("newCommand.FaceSnapping = {0};", this.FaceSnapping.ToString().ToLowerInvariant());
         sb.AppendFormat("newCommand.AutoSmooth = {0};", this.AutoSmooth.ToString().ToLowerInvariant());
         sb.AppendFormat("newCommand.LengthWidthRatio = {0};", this.LengthWidthRatio);
         // The descriptors are flattened into parallel arrays, written as array literals, and
         // rebuilt in the script by CreateBuildersFromArrays with the arguments in the same order
         // as ConvertBuildersToArrays.
         IwTArray<IwVector3d> aRefNormals = new IwTArray<IwVector3d>();
         IwTArray<IwVector3d> aPoints = new IwTArray<IwVector3d>();
         IwTArray<int> aEdges = new IwTArray<int>();
         IwTArray<int> aVerts = new IwTArray<int>();
         IwTArray<int> aExistingEdges = new IwTArray<int>();
         IwTArray<IwVector3d> aSpinePoints = new IwTArray<IwVector3d>();
         IwTArray<double> aLengthsAbove = new IwTArray<double>();
         IwTArray<double> aLengthsBelow = new IwTArray<double>();
         IwFaceBuildDescriptor.ConvertBuildersToArrays(this.faceBuilders, aRefNormals, aPoints, aEdges, aVerts, aExistingEdges, aSpinePoints, aLengthsAbove, aLengthsBelow);
         sb.AppendPointArray("refNormals", aRefNormals);
         sb.AppendPointArray("points", aPoints);
         sb.AppendIntArray("edges", aEdges);
         sb.AppendIntArray("verts", aVerts);
         sb.AppendIntArray("existingEdges", aExistingEdges);
         sb.AppendPointArray("spinePoints", aSpinePoints);
         sb.AppendDoubleArray("lengthsAbove", aLengthsAbove);
         sb.AppendDoubleArray("lengthsBelow", aLengthsBelow);
         sb.AppendLine("IwTArray<IwFaceBuildDescriptor> faceBuildersAr = IwFaceBuildDescriptor.CreateBuildersFromArrays(");
         sb.AppendLine("   refNormals, points, edges, verts, existingEdges, spinePoints, lengthsAbove, lengthsBelow);");
         sb.AppendLine("newCommand.faceBuilders = faceBuildersAr;");
         this.WriteScriptEnd(sb);
      }

      /// <summary>
      /// Works only on descriptors, not on the mesh, so it should run before ExecuteInternal for
      /// the adjusted points to take effect.
      /// </summary>
      public void SmoothFaceBuilders() {
         // A single face has no neighbour to line up with.
         if (faceBuilders.Size < 2) {
            return;
         }

         IwPolyBrep mesh = SubDExec.ControlMesh;

         // Starts at 1 so each face is paired with the one before it; an adjustment to face i-1 is
         // made before face i is looked at as the previous one.
         for (int i = 1; i < faceBuilders.Size; ++i) {
            IwFaceBuildDescriptor thisFaceTool = faceBuilders[i];
            IwFaceBuildDescriptor prevFaceTool = faceBuilders[i - 1];

            IwPolyEdge prevLeftEdge = null;
            // An ExistingEdge of 0 means no mesh edge, so the lookup is skipped and the edge stays
            // null.
            if (prevFaceTool.left.ExistingEdge != 0) {
               prevLeftEdge = mesh.IDMappersGetPolyEdge(prevFaceTool.left.ExistingEdge);
            }
            IwPolyEdge thisRightEdge = null;
            if (thisFaceTool.right.ExistingEdge != 0) {
               thisRightEdge = mesh.IDMappersGetPolyEdge(thisFaceTool.right.ExistingEdge);
            }

            // Only one end of the previous right side is snapped
            if (prevFaceTool.right.Start.IsSnapped() != prevFaceTool.right.End.IsSnapped()) {
               // Only one end of the previous right side is snapped, so the two branches below
               // can't both run; the adjustment also needs an existing edge on the previous left
               // or this right side.
               if (prevLeftEdge != null || thisRightEdge != null) {
                  // The start is fixed, so the free end point is moved.
                  if (prevFaceTool.right.Start.IsSnapped()) {
                     var leftVector = prevFaceTool.left.StartPoint - prevFaceTool.left.EndPoint;
                     // Pairs the previous face's left side with this face's right side and
                     // averages the two.
                     var offsetToRight = thisFaceTool.right.GetClosestVector(leftVector);

                     // Example: a left side 4 long and a right side 2 long give a new length of 3.
                     var newLength = (leftVector.Length() + offsetToRight.Length()) / 2.0;
                     leftVector.Unitize();
                     offsetToRight.Unitize();

                     // Averaging the two unit vectors gives the halfway direction; for (0,1,0) and
                     // (1,0,0) the average (0.5,0.5,0) is re-unitized to about (0.707,0.707,0).
                     var newDir = (leftVector + offsetToRight) / 2.0;
                     newDir.Unitize();
                     // The new end lies newLength along that direction from the snapped start.
                     var newHeight = prevFaceTool.right.StartPoint + newLength * newDir;
                     // Moves the point on this face's left side that is closest to the old end, so
                     // the shared side of both faces ends at the same spot.
                     thisFaceTool.left.SetClosestPoint(prevFaceTool.right.EndPoint, newHeight);

                     // The previous right side is changed last because its old end point is needed
                     // just above to find the matching point on this face.
                     prevFaceTool.right.SetEndPoint(newHeight);
                  }

                  // Mirror case: the end is fixed, the direction runs from left end to left start,
                  // and the start point is moved.
                  if (prevFaceTool.right.End.IsSnapped()) {
                     SolidsSharp.Core.IwVector3d fromLeftVector = prevFaceTool.left.EndPoint - prevFaceTool.left.StartPoint;
                     SolidsSharp.Core.IwVector3d rightClosestVector = thisFaceTool.right.GetClosestVector(fromLeftVector);
                     var newLength = (fromLeftVector.Length() + rightClosestVector.Length()) / 2.0;
                     fromLeftVector.Unitize();
                     rightClosestVector.Unitize();
                     var newDir = (fromLeftVector + rightClosestVector) / 2.0;
                     newDir.Unitize();
                     var newHeight = prevFaceTool.right.EndPoint + newLength * newDir;
                     thisFaceTool.left.SetClosestPoint(prevFaceTool.right.StartPoint, newHeight);
                     prevFaceTool.right.SetStartPoint(newHeight);
                  }
               }
            }
         }
      }

      /// <summary>
      /// The descriptors are passed as they stand, so any SmoothFaceBuilders call must come before
      /// this.
      /// </summary>
      protected override GeomCommandExecutionResult ExecuteInternal() {
         IwPolyBrep mesh = SubDExec.ControlMesh;

         this.m_createFacePMO = new IwCreatePolyFacePMO(this.faceBuilders);
         this.m_createFacePMO.ExecuteCommand(mesh);

         // With reference geometry, each of the four corner vertices of every face is moved to its
         // closest point on it and marked as constrained.
         if (SubDExec.ReferenceGeometry != null) {
            double dist = 0;
            IwVector3d point = default(IwVector3d);
            int subIndex = 0;
            for (var i = 0; i < m_createFacePMO.FaceBuilders.Size; ++i) {
               IwFaceBuildDescriptor descriptor = m_createFacePMO.FaceBuilders[i];
               // Vertex IDs are read from the operation's descriptors, which hold the vertices it
               // created or reused; IDs that don't map come back null and are skipped below.
               IwPolyVertex startLeft = mesh.IDMappersGetPolyVertex(descriptor.left.Start.Vertex);
               IwPolyVertex endLeft = mesh.IDMappersGetPolyVertex(descriptor.left.End.Vertex);
               IwPolyVertex startRight = mesh.IDMappersGetPolyVertex(descriptor.right.Start.Vertex);
               IwPolyVertex endRight = mesh.IDMappersGetPolyVertex(descriptor.right.End.Vertex);

               if (startLeft != null) {
                  // A vertex is moved and flagged only when ClosestPoint returns true; point, dist
                  // and subIndex are shared across all calls and overwritten each time.
                  if (SubDExec.ReferenceGeometry.ClosestPoint(startLeft.Point, 1.7976931348623158e+307, ref dist, ref point, ref subIndex)) {
                     startLeft.Point = point;
                     startLeft.IsConstrainedToReference = true;
                  }
               }
               if (endLeft != null) {
                  if (SubDExec.ReferenceGeometry.ClosestPoint(endLeft.Point, 1.7976931348623158e+307, ref dist, ref point, ref subIndex)) {
                     endLeft.Point = point;
                     endLeft.IsConstrainedToReference = true;
                  }
               }
               if (startRight != null) {
                  if (SubDExec.ReferenceGeometry.ClosestPoint(startRight.Point, 1.7976931348623158e+307, ref dist, ref point, ref subIndex)) {
                     startRight.Point = point;
                     startRight.IsConstrainedToReference = true;
                  }
               }
               if (endRight != null) {
                  if (SubDExec.ReferenceGeometry.ClosestPoint(endRight.Point, 1.7976931348623158e+307, ref dist, ref point, ref subIndex)) {
                     endRight.Point = point;
                     endRight.IsConstrainedToReference = true;
                  }
               }
            }
         }

         if (AutoSmooth && faceBuilders.Size > 1) {
            // Collect our verts for final smoothing
            var tessellator = new IwQuadTessellator(1.0, 180.0);
            // Collects at most one vertex per inner side of a face; AddUnique keeps a vertex
            // shared by two faces from being entered twice.
            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
            for (int i = 0; i < m_createFacePMO.FaceBuilders.Size; ++i) {
               IwFaceBuildDescriptor descriptor = m_createFacePMO.FaceBuilders[i];
               IwPolyVertex startLeft = mesh.IDMappersGetPolyVertex(descriptor.left.Start.Vertex);
               IwPolyVertex endLeft = mesh.IDMappersGetPolyVertex(descriptor.left.End.Vertex);
               IwPolyVertex startRight = mesh.IDMappersGetPolyVertex(descriptor.right.Start.Vertex);
               IwPolyVertex endRight = mesh.IDMappersGetPolyVertex(descriptor.right.End.Vertex);
               // The left side is skipped for the first face; otherwise the start vertex is used
               // if it passes IsLaminaVertex, and the end vertex only if the start doesn't.
               if (i > 0) {
                  // The first box always will have open left side
                  if (startLeft != null && startLeft.IsLaminaVertex()) {
                     verts.AddUnique(startLeft);
                  } else if (endLeft != null && endLeft.IsLaminaVertex()) {
                     verts.AddUnique(endLeft);
                  }
               }

               // Same rule for right sides, skipping the last face; with three faces, face 0 gives
               // only a right vertex, face 1 both, and face 2 only a left vertex.
               if (i < (m_createFacePMO.FaceBuilders.Size - 1)) {
                  // The last box always will have open right side
                  if (startRight != null && startRight.IsLaminaVertex()) {
                     verts.AddUnique(startRight);
                  } else if (endRight != null && endRight.IsLaminaVertex()) {
                     verts.AddUnique(endRight);
                  }
               }
            }

            // The tolerance is 100 times the mesh tolerance; the reference geometry is passed
            // along even when it is null.
            tessellator.SmoothBoundaryNodes(verts, mesh.Tolerance * 100.0, SubDExec.ReferenceGeometry);
         }

         // Only descriptors whose NewFace was set by the operation add a face, so the selection
         // can hold fewer faces than there are descriptors.
         PolyFaceSelection newSelection = new PolyFaceSelection(this.SubDExec, 0);
         for (int i = 0; i < m_createFacePMO.FaceBuilders.Size; ++i) {
            IwFaceBuildDescriptor descriptor = m_createFacePMO.FaceBuilders[i];
            if (descriptor.NewFace != null) {
               newSelection.Add(descriptor.NewFace);
            }
         }

         GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.All);
         result.NewSelection = newSelection;
         return result;
      }

      protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
         if (this.m_createFacePMO != null) {
            this.m_createFacePMO.Undo(SubDExec.ControlMesh);
         }
         // Cleared whether or not undo ran, so a repeated undo does nothing.
         this.m_createFacePMO = null;
         return GeomOperationTypes.All;
      }
   }
}
