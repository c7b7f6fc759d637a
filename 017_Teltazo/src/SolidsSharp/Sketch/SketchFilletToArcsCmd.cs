/*
 * Replaces fillet dimensions with explicit tangent arcs. It works on either one fillet named by
 * the persisted FilletDimensionID or, when that ID is Guid.Empty, every dimension in the current
 * dimension selection. For each fillet, straight edges are moved off the fillet's vertices onto
 * new endpoint vertices, and a tangent three-point arc is built through each endpoint pair and the
 * old arc's midpoint. A tangent dimension is then created for the new edges. Afterwards the old
 * arcs, any vertices left without edges and the fillet dimension are disposed, and undo relies on
 * the sketch snapshot written at the start.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using System;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.sketchfillettoarcscmd", 1)]
    [System.Serializable]
	public class SketchFilletToArcsCmd : AbstractNonInteractiveSketchingCmd
    {
        public static string GetToolTip()
        {
            return "Convert Fillets into Tangent Arcs";
        }

        public static string GetCommandName()
        {
            return "Fillet To Arcs";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/Fillets_to_arcs_32.png";
        }
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/Fillets_to_arcs_32.png";
        }

        [field: PersistedField(1)]
        public Guid FilletDimensionID { get; set; } = System.Guid.Empty;

        public SketchFilletToArcsCmd()
            : base(null)
        {
        }

        public SketchFilletToArcsCmd(SketchExecutive executive)
            : base(executive)
        {
        }

        /// <summary>
        /// Passing a null dimension leaves the command in selection mode.
        /// </summary>
        public SketchFilletToArcsCmd(SketchExecutive executive, IwSketchDimension filletDim) : base (executive)
        {
            if(filletDim != null)
            {
                FilletDimensionID = filletDim.UniqueGUID; 
            }
            else
            {
                FilletDimensionID = System.Guid.Empty;
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            WriteSketchToUndoStream(SketchExec.Sketch);

            IwTArray<IwSketchDimension> fillets = null;

            if (FilletDimensionID == System.Guid.Empty)
            {
                // In selection mode every selected dimension is treated as a fillet; the cast
                // assumes the current selection is a SketchDimensionSelection.
                fillets = (SketchExec.CurrentSelection as SketchDimensionSelection).GetSelectedDimensions();
            }
            else
            {
                // A single targeted fillet is wrapped in a one-element array so that both modes
                // share the loop below.
                var singleFillet = SketchExec.Sketch.GetDimensionFromGuid(FilletDimensionID);

                fillets = new IwTArray<IwSketchDimension>();
                fillets.Add(singleFillet);

            }
            foreach (var fillet in fillets)
            {
                var sketchEdges = new IwTArray<IwSketchEdge>();
                var indicies = new IwTArray<int>();
                var vertices = fillet.Vertices;
                var newDims = new IwTArray<IwSketchDimension>();

                CreateSketchGenericDimensionCmd genericDimCommand = null;

                var TVertices = new IwTArray<IwTArray<IwSketchVertex>>();
                var stayHardLineEdges = new IwTArray<IwSketchEdge>();
                foreach (var v in vertices)//A fillet has two vertices.
                {
                    // Fills sketchEdges with the vertex's non-construction edges, and indicies
                    // with one value per edge. Below, 0 picks the edge's trim start, any other
                    // value picks its trim end, and -1 also means the last entry of the edge's
                    // vertex list.
                    v.GetNonConstructionSketchEdges(sketchEdges, indicies);
                    // Only a vertex with exactly three such edges is processed. Each one gets its
                    // own list of new endpoints, appended to TVertices in vertex order.
                    if(sketchEdges.Size == 3)//The -1 edge is the Arc on the vertex as all of the other edges are terminated at 90 degrees
                    {
                        var TVert = new IwTArray<IwSketchVertex>();
                        TVertices.Add(TVert);
                        for (int i = 0; i < sketchEdges.Size; i++)
                        {
                            var edge = sketchEdges[i];
                            var direction = indicies[i];

                            if(edge.EdgeType != IwSketchEdgeType.Arc)
                            {
                                IwVector3d pToKeep = IwVector3d.Zero;
                                if (direction == 0)
                                {
                                    // The new vertex is placed at the straight edge's evaluated
                                    // end point, chosen by direction, so the edge keeps its
                                    // geometry but stops sharing the fillet vertex.
                                    edge.Curve.EvaluatePoint(edge.TrimInterval.Min, out pToKeep);

                                }
                                else
                                {
                                    edge.Curve.EvaluatePoint(edge.TrimInterval.Max, out pToKeep);
                                }

                                var newV = new IwSketchVertex(SketchExec.Sketch, pToKeep);
                                TVert.Add(newV);

                                var edgeVerts = edge.Vertices;
                                foreach (var edgeV in edgeVerts)
                                {
                                    // The edge is unlinked from all of its vertices, the list is
                                    // edited, and every vertex is linked again. For example,
                                    // direction 1 swaps entry 1 for newV, while -1 drops the last
                                    // entry and appends newV.
                                    edge.UnlinkObjects(edgeV);
                                }


                                if (direction == -1)
                                {
                                    edgeVerts.RemoveLast();
                                    edgeVerts.Add(newV);
                                }
                                else
                                {
                                    edgeVerts[direction] = newV;
                                }

                                foreach (var edgeV in edgeVerts)
                                {
                                    edge.AddSketchVertex(edgeV);
                                }
                            }
                            else//Save off the edges to lock down and not delete as we only need to do something for TWO Tangent Point (Not 3 so that other side does not have to lock down).
                            {
                                // Arc edges are not rewired. One entry is appended per arc found,
                                // and it is later paired by position with the same vertex's new
                                // endpoints.
                                stayHardLineEdges.Add(edge);
                            }
                        }
                    }
                }

                var stayHardIndex = 0;
                // Arcs and new endpoint lists are paired with vertices by position. This assumes
                // each fillet vertex matched the three-edge case above; otherwise the lists are
                // shorter and only the collected entries are processed.
                foreach (var v in vertices)//A fillet has two vertices.
                {
                    if (stayHardIndex >= stayHardLineEdges.Size || stayHardIndex >= TVertices.Size)
                    {
                        break;
                    }
                    // stayHardIndex pairs the n-th collected arc with the n-th list of new
                    // endpoints; both advance together.
                    var hardEdge = stayHardLineEdges[stayHardIndex];
                    var TPoints = TVertices[stayHardIndex++];
                    // An arc is rebuilt only when its vertex yielded exactly two new endpoints,
                    // which are the two straight edges of a three-edge vertex with one arc.
                    if (hardEdge != null && TPoints.Size == 2)
                    {
                        var curve = hardEdge.Curve;
                        var tangentEdges = new IwTArray<IwSketchEdge>();
                        IwAxis2Placement sPlane = new IwAxis2Placement(false);
                        double radius = 0, sAngle = 0, eAngle = 0;

                        // IsArc tests the old curve with the arguments shown. On success it
                        // returns the arc's plane, radius and angles, and only the plane origin is
                        // read afterwards.
                        if (curve.IsArc(10, 1e-06, ref sPlane, out radius, out sAngle, out eAngle))
                        {

                            var vertData = new IwTArray<IwSketchVertexCreationInfo>();
                            // Creation points: the two new endpoints reuse their vertices' GUIDs,
                            // and the midpoint at normalized parameter 0.5 of the old curve takes
                            // the old arc edge's GUID with TopologyType.Unknown.
                            vertData.Add(new IwSketchVertexCreationInfo(TPoints[0].Point, TPoints[0].UniqueGUID, TopologyType.Vertex));
                            vertData.Add(new IwSketchVertexCreationInfo(TPoints[1].Point, TPoints[1].UniqueGUID, TopologyType.Vertex));
                            IwVector3d midPoint = IwVector3d.Zero;
                            curve.EvaluatePointNormalized(0.5, out midPoint);
                            vertData.Add(new IwSketchVertexCreationInfo(midPoint, hardEdge.UniqueGUID, TopologyType.Unknown));

                            var cmd = new CreateSketchThreePointArcCmd(SketchExec, vertData);
                            cmd.CreateTangentArc = true;

                            // The fillet's value is carried over as the value of the tangent
                            // dimension created below.
                            var constrainedValue = fillet.Value;

                            // The arc command runs inside this command through
                            // PublicExecuteInternal; its NewSelection lists the edges it produced,
                            // which become tangentEdges.
                            var edges = cmd.PublicExecuteInternal().NewSelection as AbstractTopologySelection;
                            foreach (var e in edges.GetSelectedObjects())
                            {
                                tangentEdges.Add(e as IwSketchEdge);
                            }

                            // genericDimCommand stays null in this method, so a tangent dimension
                            // is created for every rebuilt arc.
                            if (genericDimCommand == null)
                            {
                                //tangentEdges should be ordered correctly.
                                IwTArray<Guid> ObjectIDs = new IwTArray<Guid>();
                                IwVector3d dirPoint = (midPoint - sPlane.Origin);

                                dirPoint.Unitize();
                                var tol = Teltazo.SolidsSharp.Core.GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(midPoint);
                                var textPoint = midPoint + 30 * tol * dirPoint;


                                IwConstraintType constraintType = IwConstraintType.Tangent;
                                var labelPosition = IwVector3d.Zero;
                                // The label is placed from the first new edge when that edge is an
                                // arc; otherwise labelPosition stays at the zero vector.
                                if (tangentEdges.FirstElement as IwSketchArcEdge is IwSketchArcEdge arcEdge)
                                {
                                    var vector3s = arcEdge.Vertices;
                                    var V0 = vector3s[1].Point;
                                    var V1 = vector3s[0].Point;
                                    var V2 = vector3s[2].Point;
                                    // normal runs from V0 toward the midpoint of V1 and V2,
                                    // falling back to V1 - V0 when those cancel. Example:
                                    // V0=(0,0,0), V1=(2,0,0), V2=(0,2,0) gives (1,1,0), unitized
                                    // to about (0.707,0.707,0). With radius 2, the label sits 2.6
                                    // from V0.
                                    var normal = (V1 + V2) / 2 - V0;
                                    if (normal.Length() < 1e-12)
                                    {
                                        normal = V1 - V0;
                                    }

                                    normal.Unitize();
                                    labelPosition = V0 + normal * (arcEdge.Radius * 1.3); //Most spread out label spacing with constraints. but it does not really convey the point right with leaders lines

                                }

                                IwTArray<IwSketchVertex> noVertices = new IwTArray<IwSketchVertex>();
                                //Now we create Tangent Constraints between them.
                                var newDim = new IwSketchDimension(SketchExec.Sketch, tangentEdges, noVertices, labelPosition, constraintType, constrainedValue);
                                newDims.Add(newDim);
                            }

                        }
                    }

                }


                // A tangent constraint across the new dimensions is created only when more than
                // one dimension was produced for this fillet.
                if (newDims.Size > 1)
                {
                    var tangentCommand = new IwSketchConstraint(IwConstraintType.Tangent, SketchExec.Sketch, newDims);
                }


                // Disposes each arc edge still attached to the fillet's original vertices, then
                // each of those vertices left with no edges. The straight edges were already moved
                // to new vertices above, so they survive.
                foreach (var fV in fillet.Vertices)
                {
                    foreach (var e in fV.Edges)
                    {
                        if (e.EdgeType == IwSketchEdgeType.Arc)
                        {
                            e.Dispose();
                        }
                    }

                    if (fV.Edges.Size == 0)
                    {
                        fV.Dispose(); ;
                    }
                }

                fillet.Dispose();

                // Runs once per fillet, after that fillet's arcs, vertices and dimension are
                // disposed.
                SketchExec.Sketch.CleanupInvalidObjects();
            }
            // A geometry change is reported even when no fillet met the three-edge case.
            return new GeomCommandExecutionResult(GeomOperationTypes.Geometry);
        }
	} 
}
