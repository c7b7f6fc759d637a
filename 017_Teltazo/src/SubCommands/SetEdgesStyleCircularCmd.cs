/*
 * Sets a circular crease on the selected control-mesh edges. The edges are split into groups of
 * adjacent edges, and a circle is fitted to each group. Each circle is added to the reference
 * B-rep as a wire edge, and a crease constraint pointing at that edge is registered. The
 * constraint is then attached to the group's edges and vertices through the base class, which
 * records the change for undo.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Class representing the Set Edges Attribute command for assigning circular creases to selected edges
    /// </summary>
    [PersistedContract("psiw.subcommands.setedgesstylecircularcmd", 1)]
    [Serializable]
    public class SetEdgesStyleCircularCmd : SetEdgesStyleAbstract
    {
        public SetEdgesStyleCircularCmd(SubDExecutive executive) :
            base(executive)
        {
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwCurve> referenceCurves = new IwTArray<IwCurve>();

            var selectionProxy = SubDExec.CurrentSelection as PolyEdgeSelection;
            // The current selection must be a PolyEdgeSelection.
            IwAssert.NotNull(selectionProxy);

            var selectedEdges = selectionProxy.GetSelectedEdges(false);
            var edgeGroups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(selectedEdges, IwPolyEdgeGroupingType.VertexAdjacencyByTypeGrouping);
            for (int i = 0; i < edgeGroups.Size; i++)
            {
                // selectedEdges now receives the edges of group i. The rest of the loop works on
                // that group, not the whole selection.
                edgeGroups.GetObjectsInGroup(i, selectedEdges);
                // The circle's center is the average of the edge start points.
                IwVector3d centerPoint = new IwVector3d(0.0, 0.0, 0.0);
                foreach (var g in selectedEdges)
                {
                    centerPoint += g.StartPoint;
                }
                centerPoint /= selectedEdges.Size;

                double avgRadius = 0.0;
                foreach (var g in selectedEdges)
                {
                    IwVector3d delta = centerPoint - g.StartPoint;
                    avgRadius += delta.Length();
                }
                // Radius is the mean distance from the center to each start point. Start points
                // (1,0,0), (0,1,0), (-1,0,0) and (0,-1,0) give center (0,0,0) and radius 1.
                avgRadius /= selectedEdges.Size;

                IwVector3d normal = new IwVector3d();
                //normal should use average normals rather than just the normal from the last face in the group
                IwVector3d previousNormal = selectedEdges.LastElement.CCWVector;
                // Starts from the last edge's CCWVector, so the first product pairs the last edge
                // with the first. The same pass marks every edge's end vertices as constrained to
                // reference.
                for (int j = 0; j < selectedEdges.Size; j++)
                {
                    var e = selectedEdges[j];
                    e.StartVertex.IsConstrainedToReference = true;
                    e.EndVertex.IsConstrainedToReference = true;
                    var cross = previousNormal * e.CCWVector;
                    normal += cross;
                    previousNormal = e.CCWVector;
                }

                // xAxis points from the center to the first edge's midpoint, then is rebuilt from
                // its products with the unit normal. yAxis is built from the normal and xAxis, and
                // only yAxis is then unitized.
                IwVector3d xAxis = selectedEdges[0].Evaluate(.5) - centerPoint;
                normal.Unitize();
                xAxis = normal * xAxis * normal;
                IwVector3d yAxis = normal * xAxis;
                yAxis.Unitize();
                IwAxis2Placement xform = new IwAxis2Placement(false);
                xform.SetCanonical(centerPoint, xAxis, yAxis);

                IwCircle circle = new IwCircle(centerPoint, xAxis, yAxis, new IwPeriodicExtent1d(0.0, 360.0), avgRadius, 3);
                referenceCurves = new IwTArray<IwCurve>();
                referenceCurves.Add(circle);

                IwTArray<IwEdge> referenceEdge = new IwTArray<IwEdge>();
                // Faces is passed as null, which is allowed because surfaces is also null. On
                // return, referenceEdge holds the single new wire edge, with its ID already set.
                CreateOrAddReferenceCurvesAndSurfaces(SubDExec, referenceCurves, null, referenceEdge, null);
                //create a comstraint from the resulting edge
                var constraint = new BrepConstraintAttribute(ConstraintType.SetRelative, OneOffConstraintType.Crease);
                // The constraint names the circle edge by ID, and its target is the B-rep that
                // holds that edge.
                constraint.CurveEdgeID = referenceEdge[0].UniqueId;
                constraint.ConstraintTarget = referenceEdge[0].Brep;
                //set as curve constraint
                SubDExec.AddConstraint(constraint);

                //attach the constraint to each selected edge
                AddAttributesToEdgesAndVertices(selectedEdges, constraint);
            }

            // The same flags are returned whatever number of groups was processed.
            return new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Topology);
        }
    }
}
