/*
 * For each group of adjacent selected edges, fits a circle through the edges' start points and
 * adds it as a wire edge in the reference brep. Each group gets a snap-to-curve constraint naming
 * that edge, and the constraint is applied to the group's edges and vertices.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands {
   [Serializable]
   public class SetEdgesStyleCircularCmd : SetEdgesStyleAbstract {
      public SetEdgesStyleCircularCmd(SubDExecutive executive) : base(executive) { }

      public override AbstractSubObjectCommand Copy() {
         return new SetEdgesStyleCircularCmd(SubDExec);
      }

      protected override GeomCommandExecutionResult ExecuteInternal() {
         var curves = new IwTArray<IwCurve>();

         var edgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
         IwAssert.NotNull(edgeSelection);
         var selectedEdges = edgeSelection.GetSelectedEdges(false);

         // Each pass loads group i into selectedEdges, so everything below sees only that group's
         // edges.
         var groups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(selectedEdges, IwPolyEdgeGroupingType.VertexAdjacencyByTypeGrouping);
         for (int i = 0; i < groups.Size; i++) {
            groups.GetObjectsInGroup(i, selectedEdges);

            // The centre is the mean of the start points and the radius is their mean distance
            // from it. For example, start points (1,0,0), (0,1,0), (-1,0,0) and (0,-1,0) give
            // centre (0,0,0) and radius 1.
            var point = new IwVector3d(0, 0, 0);
            foreach (var edge in selectedEdges) {
               point += edge.StartPoint;
            }
            point /= selectedEdges.Size;

            var radius = 0.0;
            foreach (var edge in selectedEdges) {
               var diff = point - edge.StartPoint;
               radius += diff.Length();
            }
            radius /= selectedEdges.Size;

            // With * as the cross product, this sums the crosses of consecutive CCWVectors. It
            // starts from the last edge, so the pair that wraps around the group is counted too.
            var normal = new IwVector3d(0, 0, 0);
            var lastEdge = selectedEdges.LastElement;
            var lastCCWVector = lastEdge.CCWVector;
            for (int index = 0; index < selectedEdges.Size; index++) {
               var edge = selectedEdges[index];
               edge.StartVertex.IsConstrainedToReference = true;
               edge.EndVertex.IsConstrainedToReference = true;
               var cross = lastCCWVector * edge.CCWVector;
               normal += cross;
               lastCCWVector = edge.CCWVector;
            }

            var tangent = selectedEdges[0].Evaluate(.5) - point;
            normal.Unitize();
            // Crossing twice with the normal keeps the part of the centre-to-midpoint vector that
            // lies in the circle's plane, so tangent and biNormal span that plane.
            tangent = normal * tangent * normal; //common practice is for tangent to be x-axis, and bi-normal to be z-axis, so the cone tube is tangent to the curve.
            var biNormal = normal * tangent;
            biNormal.Unitize();

            var move = new IwAxis2Placement(false);
            move.SetCanonical(point, tangent, biNormal);

            var circle = new IwCircle(point, tangent, biNormal, new IwPeriodicExtent1d(0, 360), radius, 3);
            curves = new IwTArray<IwCurve>();
            curves.Add(circle);

            var constraintEdges = new IwTArray<IwEdge>();


            CreateOrAddReferenceCurvesAndSurfaces(SubDExec, curves, null, constraintEdges, null);

            var curveEdgeConstraint = new BrepConstraintAttribute(ConstraintType.Snap, OneOffConstraintType.Curve);
            // The id is read from constraintEdges[0], the wire edge made for this group's single
            // circle.
            curveEdgeConstraint.CurveEdgeID = constraintEdges[0].UniqueId;
            curveEdgeConstraint.ConstraintTarget = constraintEdges[0].Brep;
            SubDExec.AddConstraint(curveEdgeConstraint);

            AddAttributesToEdgesAndVertices(selectedEdges, curveEdgeConstraint);
         }
         return new GeomCommandExecutionResult(GeomOperationTypes.All);
      }
   }
}
