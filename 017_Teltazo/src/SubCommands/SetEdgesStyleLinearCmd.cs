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
    /// Class representing the Set Edges Attribute command for assigning straight creases to selected edges
    /// </summary>
    [PersistedContract("psiw.subcommands.setedgesstylelinearcmd", 1)]
    [Serializable]
    public class SetEdgesStyleLinearCmd : SetEdgesStyleAbstract
    {
        public SetEdgesStyleLinearCmd(SubDExecutive executive) :
            base(executive)
        {
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwCurve> referenceCurves = new IwTArray<IwCurve>();

            //establish selection
            var selectionProxy = SubDExec.CurrentSelection as PolyEdgeSelection;
            IwAssert.NotNull(selectionProxy);

            var selectedEdges = selectionProxy.GetSelectedEdges(false);
            //group edges - each curve will be a line spanning the extent of each group
            var edgeGroups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(selectedEdges, IwPolyEdgeGroupingType.VertexAdjacencyByTypeGrouping);
            for (int i = 0; i < edgeGroups.Size; i++)
            {
                // The group's edges overwrite selectedEdges, so from here on it holds only the
                // current group.
                edgeGroups.GetObjectsInGroup(i, selectedEdges);

                // The line runs from the first edge's start to the last edge's end, so the group
                // is taken as ordered end to end.
                IwVector3d start = selectedEdges.FirstElement.StartPoint;
                IwVector3d end = selectedEdges.LastElement.EndPoint;

                IwVector3d delta = end - start;
                double len = delta.Length();
                // With zero length, the start and end points coincide and the direction cannot be
                // unitized.
                delta.Unitize();
                //add a small extension to the extents when creating the line
                IwLine line = new IwLine(start, delta, new IwExtent1d(-len / 3, 4 * len / 3), 1.0, 3);
                referenceCurves = new IwTArray<IwCurve>();
                referenceCurves.Add(line);
                //create a temporary IwEdge
                IwTArray<IwEdge> referenceEdge = new IwTArray<IwEdge>();
                // Each group gets its own reference edge, and referenceEdge[0] is that edge.
                CreateOrAddReferenceCurvesAndSurfaces(SubDExec, referenceCurves, null, referenceEdge, null);
                //create a comstraint from the resulting edge
                var constraint = new BrepConstraintAttribute(ConstraintType.SetRelative, OneOffConstraintType.Crease);
                constraint.CurveEdgeID = referenceEdge[0].UniqueId;
                constraint.ConstraintTarget = referenceEdge[0].Brep;
                //sset as line constraint
                SubDExec.AddConstraint(constraint);

                // Endpoints are flagged as constrained before attributes are attached, so every
                // vertex in the group follows the reference line.
                foreach (var p in selectedEdges)
                {
                    p.StartVertex.IsConstrainedToReference = true;
                    p.EndVertex.IsConstrainedToReference = true;
                }

                //attach the constraint to each selected edge
                AddAttributesToEdgesAndVertices(selectedEdges, constraint);
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Topology);
        }
    }
}
