/*
 * For each group of adjacent selected edges, builds a straight line from the group's first start
 * point toward its last end point. The line is added as a wire edge in the reference brep. The
 * group's vertices are flagged as constrained, and a snap-to-curve constraint naming that edge is
 * applied to the group's edges and vertices.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands {
   [Serializable]
   public class SetEdgesStyleLinearCmd : SetEdgesStyleAbstract {
      public SetEdgesStyleLinearCmd(SubDExecutive executive) : base(executive) { }

      public override AbstractSubObjectCommand Copy() {
         return new SetEdgesStyleLinearCmd(SubDExec);
      }

      protected override GeomCommandExecutionResult ExecuteInternal() {
         var curves = new IwTArray<IwCurve>();

         var edgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
         IwAssert.NotNull(edgeSelection);
         var selectedEdges = edgeSelection.GetSelectedEdges(false);

         var groups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(selectedEdges, IwPolyEdgeGroupingType.VertexAdjacencyByTypeGrouping);
         for (int i = 0; i < groups.Size; i++) {
            groups.GetObjectsInGroup(i, selectedEdges);

            var curvePointStart = selectedEdges.FirstElement.StartPoint;
            var curveDirection = selectedEdges.LastElement.EndPoint - curvePointStart;
            var curveLength = curveDirection.Length();
            curveDirection.Unitize();
            // The extent stretches the line a third of its length past each end. For example, a
            // start of (0,0,0) and an end of (3,0,0) give length 3, direction (1,0,0) and extent
            // [-1, 4].
            var line = new IwLine(curvePointStart, curveDirection, new IwExtent1d(-curveLength / 3.0, 4 * curveLength / 3.0), 1.0, 3); //ESP-22704: hardcoding the parameterization to 1 for now because not selecting one of the 3 v's depending on topology
            // curves is started afresh for each group, so it holds only this group's line.
            curves = new IwTArray<IwCurve>();
            curves.Add(line);

            var constraintEdges = new IwTArray<IwEdge>();

            CreateOrAddReferenceCurvesAndSurfaces(SubDExec, curves, null, constraintEdges, null);

            var curveEdgeConstraint = new BrepConstraintAttribute(ConstraintType.Snap, OneOffConstraintType.Curve);
            // The constraint names the group's new wire edge by its unique id, so that edge and
            // its brep become the snap target.
            curveEdgeConstraint.CurveEdgeID = constraintEdges[0].UniqueId;
            curveEdgeConstraint.ConstraintTarget = constraintEdges[0].Brep;

            SubDExec.AddConstraint(curveEdgeConstraint);
            foreach (var e in selectedEdges) {
               e.StartVertex.IsConstrainedToReference = true;
               e.EndVertex.IsConstrainedToReference = true;
            }

            AddAttributesToEdgesAndVertices(selectedEdges, curveEdgeConstraint);
         }
         return new GeomCommandExecutionResult(GeomOperationTypes.All);
      }
   }
}
