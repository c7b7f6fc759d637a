/*
 * Snaps selected control-mesh faces onto cone patches added to the reference brep. The border of
 * the selection decides the mode. When the border forms exactly two connected loops, one full cone
 * is fitted between the loops, and the nearby vertices are also moved onto it. Otherwise, each
 * four-sided face gets its own half-cone patch. Every executed operation is recorded, and
 * UndoInternal and Dispose work over those records.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.VPGASubObjectCommands {
   [Serializable]
   public class SetFacesStyleConicalCmd : SubDCommand {
      public SetFacesStyleConicalCmd(SubDExecutive executive) : base(executive) { }

      public override AbstractSubObjectCommand Copy() {
         return new SetFacesStyleConicalCmd(SubDExec);
      }

      /// <summary>
      /// Runs once, guarded by the disposed flag. It frees every recorded operation list and the
      /// single vertex move when there is one.
      /// </summary>
      protected override void Dispose(bool disposing) {
         if (!disposed) {
            if (disposing) {
               if (m_setFaceShapeAttributes != null) {
                  m_setFaceShapeAttributes.DisposeContents();
                  m_setFaceShapeAttributes.Dispose();
               }
               if (m_setEdgeShapeAttributes != null) {
                  m_setEdgeShapeAttributes.DisposeContents();
                  m_setEdgeShapeAttributes.Dispose();
               }
               if (m_setVertexShapeAttributes != null) {
                  m_setVertexShapeAttributes.DisposeContents();
                  m_setVertexShapeAttributes.Dispose();
               }
               if (m_moveVertices != null) {
                  m_moveVertices.Dispose();
               }
            }
            base.Dispose(disposing);
         }
      }

      protected override GeomCommandExecutionResult ExecuteInternal() {
         var surfaces = new IwTArray<IwSurface>();

         var faceSelection = SubDExec.CurrentSelection as PolyFaceSelection;
         IwAssert.NotNull(faceSelection);
         var selectedFaces = faceSelection.GetSelectedFaces();

         // context ends up with every edge of the selected faces, plus the Radial of each border
         // edge whose face lies outside the selection. edges ends up with just the border edges.
         var selectedEdges = new IwTArray<IwPolyEdge>();
         var edges = new IwTArray<IwPolyEdge>();
         var context = new IwTArray<IwPolyEdge>(); //consists of edges that are adjacent to 2+ trianges, but are not included in the conical comp(which will have their vertices projected)
         foreach (var face in selectedFaces) {
            face.GetPolyEdges(selectedEdges);
            context.Append(selectedEdges);
            foreach (var edge in selectedEdges) {

               //build edge arrays
               var other = edge.Radial;
               if (other == null) //assuming this edge is on the border
                  edges.Add(edge);
               else if (other.PolyFace == null) //this edge is an open mesh
                  edges.Add(edge);
               else {
                  // An interior edge is one whose Radial face is also selected. It goes to neither
                  // list here.
                  if (!selectedFaces.DoesContainElement(other.PolyFace)) {
                     context.Add(other);
                     edges.Add(edge);
                  }
               }
            }
         }

         //Group all the border edges
         var edgeGroups = new IwTGroups<IwPolyEdge>();
         IwPolyModelerFunctions.GroupEdgesIfConnected(edges, edgeGroups);
         // Two loops, as at the two ends of a band of faces, give the cone mode. Any other count
         // falls through to the per-quad mode.
         if (edgeGroups.Size == 2) {
            const double kWheelDiameterScale = 0.625;

            // The fit for each loop is the mean start point as its centre and the mean distance to
            // that centre as its radius, then scaled by 0.625.
            edgeGroups.GetObjectsInGroup(0, edges);
            var wheelPoint = new IwVector3d(0, 0, 0);
            foreach (var edge in edges) {
               wheelPoint += edge.StartPoint;
            }
            wheelPoint /= edges.Size;
            var radius = 0.0;
            foreach (var edge in edges) {
               radius += wheelPoint.DistanceBetween(edge.StartPoint);
            }
            radius /= edges.Size;
            radius *= kWheelDiameterScale;

            edgeGroups.GetObjectsInGroup(1, edges);
            var axlePoint = new IwVector3d(0, 0, 0);
            foreach (var edge in edges) {
               axlePoint += edge.StartPoint;
            }
            axlePoint /= edges.Size;
            var radius2 = 0.0;
            foreach (var edge in edges) {
               radius2 += axlePoint.DistanceBetween(edge.StartPoint);
            }
            radius2 /= edges.Size;
            radius2 *= kWheelDiameterScale;

            // The cone starts 0.3 of the loop-to-loop distance behind the first loop and runs 1.6
            // of it. For a distance of 10, it starts 3 behind the first loop and ends 3 past the
            // second.
            var tangent = axlePoint - wheelPoint;
            var distance = tangent.Length();
            tangent.Unitize();
            wheelPoint -= (distance * 0.3 * tangent);
            var height = distance * 1.6;

            // edges holds loop 1 here, so the reference direction points from the second centre to
            // one of its border points. The same vector later becomes the projection direction.
            var normal = edges[0].StartPoint - axlePoint;
            var biNormal = tangent * normal * tangent; //ensures that the normal is perpendicular to the tangent... if is isn't, the cross product would be 0.
            biNormal.Unitize();
            biNormal = -biNormal; //conical axis should be along -x, to match cylinder axis by default
            var normal2 = tangent * biNormal;
            normal2.Unitize();

            var isCircular = false;
            // Radii within 10% of radius2 are averaged into one. For example, 4.6 and 5 differ by
            // 0.4, which is less than 0.5, so both become 4.8.
            if (Math.Abs(radius2 - radius) < (0.1 * radius2)) {
               radius = (radius2 + radius) / 2.0;
               radius2 = radius;
               isCircular = true;
            }

            var move = new IwAxis2Placement(false);
            move.SetCanonical(wheelPoint, biNormal, normal2);

            IwBSplineSurface surface = null;
            if (isCircular)
               IwBSplineSurface.CreateConePatch(move, radius, radius2, 0, 360, height, IwNurbCircleParam.ByNumSpans, IwSrfParamType.Chordal, ref surface);
            else
               IwBSplineSurface.CreateConePatch(move, radius, radius2, 0, 360, height, IwNurbCircleParam.ByNumSpans, IwSrfParamType.Chordal, ref surface);
            surfaces.Add(surface);

            var constraintFaces = new IwTArray<IwFace>();
            // Only one surface is passed in, so constraintFaces[0] is the face made for this cone
            // when the merge yields one.
            SetEdgesStyleAbstract.MergeReferenceSurfaces(SubDExec, surfaces, constraintFaces);

            var surfaceConstraint = new BrepConstraintAttribute(ConstraintType.Snap, OneOffConstraintType.LocalUV);
            surfaceConstraint.SurfaceFaceID = constraintFaces[0].UniqueId;
            surfaceConstraint.ConstraintTarget = constraintFaces[0].Brep;
            SubDExec.AddConstraint(surfaceConstraint);
            surfaceConstraint.ProjectionDirection = normal;
            // The same constraint goes on the selected faces, the context edges and those edges'
            // vertices, and each operation is recorded for undo.
            var setFaceShapePMO = new IwSetFacesAttributePMO(selectedFaces, surfaceConstraint);
            setFaceShapePMO.ExecuteCommand(SubDExec.ControlMesh);
            m_setFaceShapeAttributes.Add(setFaceShapePMO);

            var setEdgeShapePMO = new IwSetEdgesAttributePMO(context, surfaceConstraint, false);
            setEdgeShapePMO.ExecuteCommand(SubDExec.ControlMesh);
            m_setEdgeShapeAttributes.Add(setEdgeShapePMO);

            // AddUnique leaves each vertex in the list once. That matters for the dictionary
            // below, whose Add would throw on a repeated key.
            var linearVertices = new IwTArray<IwPolyVertex>();
            foreach (var edge in context) {
               linearVertices.AddUnique(edge.StartVertex);
               linearVertices.AddUnique(edge.EndVertex);
            }
            foreach (var vertex in linearVertices) {
               vertex.IsConstrainedToReference = true;
            }

            var setVerticesShapePMO = new IwSetVerticesAttributePMO(linearVertices, surfaceConstraint, false);
            setVerticesShapePMO.ExecuteCommand(SubDExec.ControlMesh);
            m_setVertexShapeAttributes.Add(setVerticesShapePMO);

            // Each entry maps a vertex to the offset from its current point to its projection on
            // the constraint surface. The move operation applies these offsets to the control
            // mesh.
            var dict = new Dictionary<IwPolyVertex, IwVector3d>();
            foreach (var vertex in linearVertices) {
               var pointOnProjectedSurface = surfaceConstraint.ProjectPoint(vertex.Point, vertex);
               dict.Add(vertex, pointOnProjectedSurface - vertex.Point);
            }

            // The single vertex move is undone by UndoInternal.
            m_moveVertices = new IwMoveVerticesPMO(dict, false);
            m_moveVertices.ExecuteCommand(SubDExec.ControlMesh);

         }
         else {
            // Only faces with exactly four edges get a patch. Faces with other counts are left
            // unchanged.
            foreach (var face in selectedFaces) {
               face.GetPolyEdges(edges);
               // After this step, edges[0] and edges[2] are the pair with the smaller total
               // length. For example, lengths 4, 2, 4, 2 give 8 against 4, so the array is
               // rotated. With either rotation direction, the 2-long edges land at 0 and 2.
               if (edges.Size == 4) {
                  var countA = edges[0].Length() + edges[2].Length();
                  var countB = edges[1].Length() + edges[3].Length();
                  if (countA > countB) {
                     edges.RotateArray(1);
                  }

                  var normal = face.GetNormal();

                  //find center of edges[0]
                  var wheelPoint = edges[0].Evaluate(.5);
                  var tangent = edges[2].Evaluate(.5) - wheelPoint;
                  var distance = tangent.Length();
                  tangent.Unitize();
                  wheelPoint -= (distance * 0.3 * tangent);
                  var height = distance * 1.6;

                  var biNormal = tangent * normal * tangent; //ensures that the normal is perpendicular to the tangent... if is isn't, the cross product would be 0.
                  biNormal.Unitize();
                  biNormal = -biNormal; //conical axis should be along -x, to match cylinder axis by default
                  var normal2 = tangent * biNormal;
                  normal2.Unitize();

                  // The radii are half the short edges. The patch below uses them scaled by 1.2
                  // and covers only 90 to 270 degrees. With both radii 1, the centre drops 0.4
                  // along the face normal and the patch radii are 1.2.
                  var radius = edges[0].Length() / 2.0;
                  var radius2 = edges[2].Length() / 2.0;
                  //move the center below the face a little bit
                  wheelPoint -= normal * (radius + radius2) * 0.2;

                  var move = new IwAxis2Placement(false);
                  move.SetCanonical(wheelPoint, biNormal, normal2);

                  IwBSplineSurface surface = null;
                  IwBSplineSurface.CreateConePatch(move, radius * 1.2, radius2 * 1.2, 90, 270, height, IwNurbCircleParam.ByNumSpans, IwSrfParamType.Chordal, ref surface);
                  surfaces = new IwTArray<IwSurface>();
                  surfaces.Add(surface);

                  var constraintSurface = new IwTArray<IwFace>();
                  // surfaces holds only this face's patch, so each face merges just its own. Index
                  // 0 is the first new face from the merge.
                  SetEdgesStyleAbstract.MergeReferenceSurfaces(SubDExec, surfaces, constraintSurface);

                  var surfaceConstraint = new BrepConstraintAttribute(ConstraintType.Snap, OneOffConstraintType.GlobalCylinder);
                  surfaceConstraint.SurfaceFaceID = constraintSurface[0].UniqueId;
                  surfaceConstraint.ConstraintTarget = constraintSurface[0].Brep;
                  SubDExec.AddConstraint(surfaceConstraint);
                  surfaceConstraint.ProjectionDirection = normal;
                  // This branch applies the constraint one face at a time, and each face's
                  // operation is recorded separately.
                  var setOneFacePMO = new IwSetFacesAttributePMO(new IwTArray<IwPolyFace>() { face }, surfaceConstraint);
                  setOneFacePMO.ExecuteCommand(SubDExec.ControlMesh);
                  m_setFaceShapeAttributes.Add(setOneFacePMO);

                  // The face's own edges plus the Radial of each get the attribute, and so do the
                  // face's vertices. No vertex move is made in this branch.
                  var linearEdges = face.GetPolyEdges();
                  var radialEdges = new IwTArray<IwPolyEdge>();
                  foreach (var linearEdge in linearEdges) {
                     if (linearEdge.Radial != null)
                        radialEdges.Add(linearEdge.Radial);
                  }
                  linearEdges.Append(radialEdges);

                  var setEdgesShapePMO = new IwSetEdgesAttributePMO(linearEdges, surfaceConstraint, false);
                  setEdgesShapePMO.ExecuteCommand(SubDExec.ControlMesh);
                  m_setEdgeShapeAttributes.Add(setEdgesShapePMO);

                  var linearVertices = face.GetPolyVertices();
                  var setVerticesShapePMO = new IwSetVerticesAttributePMO(linearVertices, surfaceConstraint, false);
                  setVerticesShapePMO.ExecuteCommand(SubDExec.ControlMesh);
                  m_setVertexShapeAttributes.Add(setVerticesShapePMO);

               }
            }
         }
         return new GeomCommandExecutionResult(GeomOperationTypes.All);
      }

      /// <summary>
      /// Reverses the single vertex move first, when the two-loop mode made one. Then it undoes the
      /// face operations in recorded order, and the edge and vertex operations from last to first.
      /// It reports every operation type as changed.
      /// </summary>
      protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
         if (m_moveVertices != null)
            m_moveVertices.Undo(SubDExec.ControlMesh);
         if (m_setFaceShapeAttributes != null) {
            foreach (var setFaceShapeAttribute in m_setFaceShapeAttributes)
               setFaceShapeAttribute.Undo(SubDExec.ControlMesh);
         }
         if (m_setEdgeShapeAttributes != null) {
            for (int i = m_setEdgeShapeAttributes.Size - 1; i >= 0; i--)
               m_setEdgeShapeAttributes[i].Undo(SubDExec.ControlMesh);
         }
         if (m_setVertexShapeAttributes != null) {
            for (int i = m_setVertexShapeAttributes.Size - 1; i >= 0; i--)
               m_setVertexShapeAttributes[i].Undo(SubDExec.ControlMesh);
         }
         return GeomOperationTypes.All;
      }

      //===================================================================================
      // Properties
      //===================================================================================
      public override bool IsGeometricOnly => true;

      //===================================================================================
      // Private Variables
      //
      private IwMoveVerticesPMO m_moveVertices = null;
      /// <summary>
      /// Operations already run on the control mesh, in the order they were applied.
      /// </summary>
      private IwTArray<IwSetFacesAttributePMO> m_setFaceShapeAttributes = new IwTArray<IwSetFacesAttributePMO>();
      private IwTArray<IwSetEdgesAttributePMO> m_setEdgeShapeAttributes = new IwTArray<IwSetEdgesAttributePMO>();
      private IwTArray<IwSetVerticesAttributePMO> m_setVertexShapeAttributes = new IwTArray<IwSetVerticesAttributePMO>();
   }
}
