/*
 * Configures a quad tessellator for a surface face and supplies static helpers that rework its
 * polygon mesh. The constructor fixes the sizing, smoothing and cleanup settings. AddTopEdge
 * records each new row-end edge with the 3D length of the edge below it. BrokenEdgeToolKit scans a
 * brep for loops with an odd edge count and hands each to StitchUVBoundaryToTess. That method
 * searches outward across shared edges to a boundary or another odd loop and splits the edges on
 * that path, and the scan repeats until no search succeeds. AdjustP merges two sorted parameter
 * lists and inserts new breaks opposite existing ones where the gaps allow.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

#endregion

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessellator : IwQuadTessellatorCommon
    {
        /// <summary>
        /// Integer value per poly vertex; public and initially empty.
        /// </summary>
        public Dictionary<IwPolyVertex, int> vertexValences = new Dictionary<IwPolyVertex, int>();

        /// <summary>
        /// The angle limit goes to the base constructor and is also stored in MaximumAngleDeg. The
        /// edge length limit becomes Maximum3DEdgeLength, which also fixes Minimum3DEdgeLength.
        /// Five-sided faces and topological cleanup are allowed and QuadOnly is off, so the mesh is
        /// not restricted to quads.
        /// </summary>
        public IwQuadTessellator(double max3DEdgeLength, double maximumAngleDeg = 180.0)
            : base(maximumAngleDeg)
        {
            AllowFiveSided = true;
            EnableTopologicalCleanupOfMesh = true;

            MaximumAngleDeg = maximumAngleDeg;
            Maximum3DEdgeLength = max3DEdgeLength;
            QuadOnly = false;
            SmoothingVertexLevels = 4; //Determines how many successive sets of internal vertices will be iteratively smoothed 
            SmoothingConvergenceRatio = 10; //This sets the prescribed ratio of row-to-row member 3d edge lengths convergence

            MaxBoundarySmoothIterations = 15; //Sets the maximum number of iterations for boundary interpolation optimization.
                                              //MaxBoundarySmoothIterations = 0; turns off boundary optimization
            InteriorSmoothingEnabled = true; //Turns on/off the interior vertex smoothing portion of our meshing algorithms.
            BoundarySmoothingEnabled = true;
            AdjustmentEnabled = true;
        }

        public double QuadSize { get; set; }

        public QuadSizes QuadSizingFunction { get; protected set; }

        public double MaxBoundaryEdgeLength { get; protected set; }

        public double MinBoundaryEdgeLength { get; protected set; }

        public double Maximum3DEdgeLength { get; protected set; }

        /// <summary>
        /// Always one fifth of the maximum, e.g. 10.0 gives 2.0, so it follows any later change to
        /// Maximum3DEdgeLength.
        /// </summary>
        public double Minimum3DEdgeLength
        {
            get { return Maximum3DEdgeLength/5.0; }
        }

        public IwSurface Surface { get; set; }

        public IwExtent2d UVDomainTrimmed { get; protected set; }

        public IwVector3d? PlaneNormal { get; set; }

        public bool AdjustmentEnabled { get; set; }
        public bool BuildingCorners { get; set; }

        public override void AddTopEdge(IwPolyEdge endEdge, IwPolyEdge belowEndEdge)
        {
            m_currentRowEdges.Add(endEdge); //keep track of the row end edges

            // The lower edge's 3D length is computed only once and cached; later calls for the
            // same edge reuse the stored value.
            if (!boundaryEdgeLengthMap.ContainsKey(belowEndEdge))
            {
                double lengthBelowEdge = Get3DLengthOf2DPolyEdge(belowEndEdge);

                boundaryEdgeLengthMap.Add(belowEndEdge, lengthBelowEdge);
            }

            double lengthEndEdge = boundaryEdgeLengthMap[belowEndEdge];

            // The new top edge takes the lower edge's length rather than its own, overwriting any
            // earlier entry, so stacked row-end edges share one 3D length.
            boundaryEdgeLengthMap[endEdge] = lengthEndEdge;

            var startVertex = endEdge.StartVertex;
            var endVertex = endEdge.EndVertex;

            UpdateVertexOrdinal(startVertex);
            UpdateVertexOrdinal(endVertex);
        }

        /// <summary>
        /// Breadth-first search over loops joined by radial edges, starting at polyLoop.
        /// polyLoopMap keeps, for each reached loop, the edge in that loop through which it was
        /// entered (null for the start), so the path can be walked back. Returns true after
        /// splitting edges when the search stops at a qualifying loop, and false when it runs out
        /// of loops.
        /// </summary>
        private static bool StitchUVBoundaryToTess(IwPolyLoop polyLoop, IwTess tess)
        {
            var polyEdgeSetAlreadyAdded = new HashSet<IwPolyEdge>();
            var polyLoopsSoFar = new HashSet<IwPolyLoop>();
            var polyLoopMap = new Dictionary<IwPolyLoop, IwPolyEdge>();
            var orphanedEdges = new IwTArray<IwPolyEdge>();

            var polyLoopsToTraverse = new Queue<IwPolyLoop>();
            polyLoopsToTraverse.Enqueue(polyLoop);
            polyLoopMap.Add(polyLoop, null);
            var added = polyLoopsSoFar.Add(polyLoop);

            IwPolyLoop borderSearch = null;
            while (polyLoopsToTraverse.Count != 0 && borderSearch == null)
            {
                var pl = polyLoopsToTraverse.Dequeue();
                var polyEdges = new IwTArray<IwPolyEdge>();
                var filteredEdges = new IwTArray<IwPolyEdge>();

                pl.GetPolyEdges(polyEdges);

                // When TessellationMesh is set and this loop was entered across an edge of a
                // naturally trimmed face, only one edge of the loop is followed instead of all of
                // them.
                if (TessellationMesh)
                {
                    var edge = polyLoopMap[pl];
                    if (edge != null)
                    {
                        var aux = edge.AuxillaryEdgeData as TessAux;
                        if (aux.edgeuse.Face.IsNaturallyTrimmed())
                        {
                            var uvPolyEdge = aux.uvPolyEdge;
                            var n = 1;

                            var lastV = uvPolyEdge.CCWVector;
                            var edgeAfter = uvPolyEdge;
                            var nCrossings = 0;
                            // Walks CCW from the uv edge, counting changes of dominant axis. n
                            // grows until the first change, holds after it and shrinks after the
                            // second. E.g. two steps without a change raise n to 3, and the walk
                            // ends on the third step counted from the one that makes the second
                            // change.
                            while (n != 0)
                            {
                                edgeAfter = edgeAfter.CCWPolyEdge;
                                var cv = edgeAfter.CCWVector;
                                var change = Math.Abs(cv.x) > Math.Abs(cv.y) != (Math.Abs(lastV.x) > Math.Abs(lastV.y));
                                if (change)
                                {
                                    nCrossings++;
                                }

                                if (nCrossings == 0)
                                {
                                    n++;
                                }
                                else if (nCrossings >= 2)
                                {
                                    n--;
                                }
                                lastV = cv;
                            }

                            filteredEdges.ReSet();
                            // The edge reached carries a poly edge in its auxiliary data, and that
                            // edge becomes the only one examined.
                            var uvAfter = edgeAfter.AuxillaryEdgeData as IwPolyEdge;
                            filteredEdges.Add(uvAfter);
                        }
                    }
                }

                // Otherwise every edge of the loop is examined.
                if (filteredEdges.Size == 0)
                {
                    var j = filteredEdges.Append(polyEdges);
                }

                orphanedEdges.ReSet();
                foreach (var edge in filteredEdges)
                {
                    // A lamina edge has no radial partner, so it lies on the mesh boundary and
                    // cannot lead to another loop.
                    if (edge.IsLamina())
                    {
                        orphanedEdges.Add(edge); //A boundary-edge
                        continue;
                    }
                    var opposingEdge = edge.Radial; //Get 'opposing' edge for stitching
                    var opposingLoop = opposingEdge.PolyLoop; //Get face that opposes edge for stitching
                    // Each loop is queued only once, and the map keeps the first edge through
                    // which it was reached.
                    if (!polyLoopsSoFar.Contains(opposingLoop))
                    {
                        added = polyLoopsSoFar.Add(opposingLoop);
                        polyLoopsToTraverse.Enqueue(opposingLoop); //If the opposing face is not among collect faces, add it 
                        polyLoopMap.Add(opposingLoop, opposingEdge);
                    }
                }

                // Another loop with an odd edge count ends the search; the start loop never ends
                // it for being odd.
                if (pl != polyLoop)
                {
                    if (polyEdges.Size % 2 == 1)
                    {
                        borderSearch = pl;
                        continue;
                    }
                }

                // Boundary edges in this loop also end the search; orphanedEdges keeps them for
                // the split step below.
                if (orphanedEdges.Size != 0)
                {
                    borderSearch = pl;
                    continue;
                }
            }

            if (borderSearch != null)
            {
                //Select the longest orphaned edge of the polyloop found at the border
                if (orphanedEdges.Size != 0)
                {
                    // orphanedEdges still holds the boundary edges of the last loop processed,
                    // which is borderSearch. The longest is chosen, and the very large negative
                    // start lets any length win.
                    IwPolyEdge winnEdge = null;
                    var maxLength = -1.7976931348623158e+307;
                    foreach (var edge in orphanedEdges)
                    {
                        if (edge.Length() > maxLength)
                        {
                            winnEdge = edge;
                            maxLength = edge.Length();
                        }
                    }

                    var localEdges = new IwTArray<IwPolyEdge>();
                    var pl = winnEdge.PolyLoop;
                    pl.GetPolyEdges(localEdges);

                    // The chosen edge is split at its midpoint only if its loop is the start loop
                    // or has an even edge count.
                    if (polyLoop == pl || localEdges.Size % 2 == 0)
                    {
                        IwPolyEdge splitEdge, newEdge;
                        IwPolyVertex newVert;
                        IwTess.MakeVertexSplitPolyEdge3D(polyEdgeSetAlreadyAdded, polyLoop.PolyBrep, winnEdge, 0.5, out splitEdge, out newEdge,
                            out newVert);
                    }
                }

                IwPolyLoop nextPolyLoop;
                // Walks back from borderSearch to the start loop, splitting at its midpoint each
                // edge the search entered through. The next loop is the one across that edge via
                // m_pLastRadialE.
                for (var currentLoop = borderSearch; currentLoop != polyLoop; currentLoop = nextPolyLoop)
                {
                    var nextEdge = polyLoopMap[currentLoop];
                    IwPolyEdge splitEdge, newEdge;
                    IwPolyVertex newVert;
                    IwTess.MakeVertexSplitPolyEdge3D(polyEdgeSetAlreadyAdded, polyLoop.PolyBrep, nextEdge, 0.5, out splitEdge, out newEdge, out newVert);
                    nextPolyLoop = nextEdge.m_pLastRadialE.PolyLoop;
                }
                return true; //done
            }
            // No odd loop or boundary was reached, so nothing was split.
            return false;
        }

        /// <summary>
        /// Splits uvPolyEdge at parameter. Without a tess, the point is evaluated on the edge and
        /// split in the edge's own brep, leaving newUVEdge null. With one, the parameter is mapped
        /// to the matching 3D parameter through the edge's TessAux data. Outputs are nulled first
        /// so the early return leaves defined values.
        /// </summary>
        private static void BreakOneEdge(HashSet<IwPolyEdge> polyEdgeSet, 
            IwPolyEdge uvPolyEdge, double parameter, IwTess tess, 
            out IwPolyEdge uvEdge, out IwPolyEdge newUVEdge, out IwPolyVertex newUVVert)
        {
            if (uvPolyEdge == null)
            {
                throw new ArgumentNullException("uvPolyEdge");
            }
            uvEdge = null;
            newUVEdge = null;
            newUVVert = null;

            var stageBrep = uvPolyEdge.PolyBrep;

            if (tess == null)
            {
                var pnt3d = uvPolyEdge.Evaluate(parameter);
                stageBrep.MakeVertexSplitPolyEdge(uvPolyEdge, pnt3d, out uvEdge, out newUVVert);
                return;
            }
            var helperEdge = uvPolyEdge.AuxillaryEdgeData as TessAux;
            var poly3dParam = helperEdge.Get3DParameter(parameter);

            IwTess.MakeVertexSplitPolyEdge3D(polyEdgeSet, stageBrep, uvPolyEdge, poly3dParam,
                out uvEdge, out newUVEdge, out newUVVert);
        }


        /// <summary>
        /// Runs repeated passes over the brep's faces and loops. The first odd-sided loop whose
        /// stitch succeeds restarts the scan from the first face, since the splits may change other
        /// loops' edge counts. Loops whose stitch returns false are passed over. Stops after a pass
        /// with no successful stitch; the face list is read only once, before the passes.
        /// </summary>
        private static void BrokenEdgeToolKit(IwPolyBrep stageBrep, IwTess tess)
        {
            var polyFaces = new IwTArray<IwPolyFace>();
            var polyLoops = new IwTArray<IwPolyLoop>();
            var polyEdges = new IwTArray<IwPolyEdge>();

            stageBrep.GetPolyFaces(polyFaces);
            var additionalEdgeStatus = false;
            do
            {
                additionalEdgeStatus = false;
                foreach (var face in polyFaces)
                {
                    face.GetPolyLoops(polyLoops);
                    foreach (var polyLoop in polyLoops)
                    {
                        polyLoop.GetPolyEdges(polyEdges);
                        if (polyEdges.Size%2 == 1)
                        {
                            var foundAdditionalEdge = StitchUVBoundaryToTess(polyLoop, tess);

                            if (foundAdditionalEdge)
                            {
                                additionalEdgeStatus = true;
                                break;
                            }
                        }
                        if (additionalEdgeStatus)
                        {
                            break;
                        }
                    }
                    if (additionalEdgeStatus)
                    {
                        break;
                    }
                }
            } while (additionalEdgeStatus);
        }


        /// <summary>
        /// Merges two ascending parameter lists along one direction of the face's UV domain. Array1
        /// entries are evaluated on the max side of the other direction and Array2 entries on the
        /// min side. An entry from one list can cause a new value in the other. New values go into
        /// p itself and into the result, whose Array1 holds values added opposite Array2 entries
        /// and whose Array2 holds the reverse.
        /// </summary>
        private static IwQuadTessellator.ParameterBreaks
            AdjustP(IwQuadTessellator.ParameterBreaks p,
                double targetlen, Teltazo.SolidsSharp.Surface.IwSrfParamType type,
                Teltazo.SolidsSharp.Brep.IwFace istp)
        {
            var p2 = new IwQuadTessellator.ParameterBreaks();

            var dom = istp.UVDomain;
            var tol = 0.3;

            var surface = istp.Surface;

            // pmin and pmax bound the chosen direction: the domain's y for VDirection, x
            // otherwise.
            double pmax;
            if (type == IwSrfParamType.VDirection)
            {
                pmax = dom.Max.y;
            }
            else
            {
                pmax = dom.Max.x;
            }
            double pmin;
            if (type == IwSrfParamType.VDirection)
            {
                pmin = dom.Min.y;
            }
            else
            {
                pmin = dom.Min.x;
            }

            var bounds = new IwExtent1d(pmin, pmax);

            // Twice the range over the total count plus two; e.g. range 1.0 with 3 and 1 entries
            // gives 2/6 ≈ 0.333, and spacing below is capped at a third of that, about 0.111.
            double nomstep;
            if (type == IwSrfParamType.VDirection)
            {
                nomstep = (dom.DiagonalVector.y*2)/(p.Array1.Size + p.Array2.Size + 2);
            }
            else
            {
                nomstep = (dom.DiagonalVector.x*2)/(p.Array1.Size + p.Array2.Size + 2);
            }

            var i1 = 0;
            var i2 = 0;
            var lastparam = 0.0;

            // Each flag turns true once its index reaches its list's end, and the merge runs until
            // both are true.
            var s1Empty = p.Array1.Size == 0;
            var s2Empty = p.Array2.Size == 0;

            while (!(s1Empty && s2Empty))
            {
                var param1 = 0.0;
                var param2 = 0.0;

                // The smaller head is processed first; once Array2 is exhausted, only Array1
                // entries are taken.
                if (s2Empty || !s1Empty && (p.Array1[i1] < p.Array2[i2]))
                {
                    param1 = p.Array1[i1++];
                    if (s2Empty)
                    {
                        // With no Array2 entry left, the gap runs to pmax.
                        param2 = pmax;
                    }
                    else
                    {
                        param2 = p.Array2[i2];
                    }

                    var surface_eval_point =
                        new IwVector2d(type == IwSrfParamType.VDirection ? dom.Max.x : param1,
                            type == IwSrfParamType.VDirection ? param1 : dom.Max.y);
                    IwVector3d srferiv1, srferiv2, n;
                    // The derivative length along the chosen direction converts targetlen to a
                    // parameter step, scaled by tol and capped. E.g. targetlen 2.0 and length 10.0
                    // give 0.2 × 0.3 = 0.06, under a 0.111 cap.
                    surface.Evaluate1stDerivatives(surface_eval_point, false, false, out n, out srferiv1, out srferiv2);
                    var slen = (type == IwSrfParamType.VDirection ? srferiv2 : srferiv1).Length();

                    var spaceU = targetlen/slen;
                    spaceU *= tol;
                    spaceU = Math.Min(spaceU, nomstep/3.0);

                    //check to make sure symmetrically we didnt just add one since the above discretization
                    //makes the first interval sometimes large
                    var addnew = false;
                    var distTo125 = param2 - param1;
                    // addnew forces an insertion when the next Array1 entry is nearer to param2
                    // than param1 is.
                    if (i1 < p.Array1.Size)
                        if (Math.Abs(param2 - p.Array1[i1]) < distTo125)
                            addnew = true; //there is another 1 parameter coming up, when we are done

                    if ((param2 - param1 >= spaceU || addnew))
                    {
                        // The new value sits spaceU past the last consumed value (lastparam starts
                        // at 0.0) but never before param1.
                        var newparam = Math.Max(param1, (lastparam + spaceU));

                        // If that lands within two thirds of spaceU of param2, the midpoint of
                        // param2 and the previous Array2 entry (or pmin) is used instead.
                        if ((param2 - newparam) < (spaceU*2.0/3.0))
                        {
                            var prevparam = bounds.Min;
                            if (i2 > 0)
                            {
                                prevparam = p.Array2[i2 - 1];
                            }
                            newparam = (param2 + prevparam)/2.0;
                        }

                        p2.Array2.Add(newparam);
                        // Inserting at i2 places the new value ahead of param2, so the step below
                        // consumes it and param2 stays the next head.
                        p.Array2.InsertAt(i2, newparam);
                    }

                    // Without an insertion, this consumes the entry at i2, which is param2 itself.
                    if (i2 < p.Array2.Size)
                    {
                        lastparam = p.Array2[i2];
                        i2++;
                    }
                }
                else if (!s2Empty)
                {
                    // Mirror case for an Array2 head: the gap runs to the next Array1 entry or
                    // pmax, derivatives are taken on the min side, and new values go into Array1.
                    param1 = p.Array2[i2++];

                    if (i1 >= p.Array1.Size)
                    {
                        param2 = pmax;
                    }
                    else
                    {
                        param2 = p.Array1[i1];
                    }

                    var surface_eval_point =
                        new IwVector2d(type == IwSrfParamType.VDirection ? dom.Min.x : param1,
                            type == IwSrfParamType.VDirection ? param1 : dom.Min.y);
                    IwVector3d srferiv1, srferiv2, n;
                    surface.Evaluate1stDerivatives(surface_eval_point, false, false, out n, out srferiv1, out srferiv2);

                    var slen = (type == IwSrfParamType.VDirection ? srferiv2 : srferiv1).Length();
                    var spaceU = targetlen/slen;
                    spaceU *= tol;
                    spaceU = Math.Min(spaceU, nomstep/3.0);

                    //check to make sure symmetrically we didnt just add one since the above discretization
                    //makes the first interval sometimes large
                    var addnew = false;
                    var distTo125 = param2 - param1;
                    // Here addnew compares param2's distance to the next Array2 entry, or to pmax
                    // when none is left, with the gap from param1.
                    var distToEnd = 1.7976931348623158e+307;
                    if (i2 < p.Array2.Size)
                    {
                        distToEnd = Math.Abs(param2 - p.Array2[i2]);
                    }
                    else
                    {
                        distToEnd = Math.Abs(param2 - pmax);
                    }
                    if (distToEnd < distTo125)
                        addnew = true; //there is another 1 parameter coming up, when we are done

                    if ((param2 - param1 >= spaceU || addnew))
                    {
                        var newparam = Math.Max(param1, (lastparam + spaceU));

                        if ((param2 - newparam) < (spaceU*2.0/3.0))
                        {
                            var prevparam = bounds.Min;
                            if (i1 > 0)
                            {
                                prevparam = p.Array1[i1 - 1];
                            }
                            newparam = (param2 + prevparam)/2.0;
                        }

                        p2.Array1.Add(newparam);
                        p.Array1.InsertAt(i1, newparam);
                    }

                    if (i1 < p.Array1.Size)
                    {
                        lastparam = p.Array1[i1];
                        i1++;
                    }
                }
                // A flag is never reset, so a later append at the end of an exhausted list is not
                // revisited.
                if (i1 == p.Array1.Size)
                {
                    s1Empty = true;
                }
                if (i2 == p.Array2.Size)
                {
                    s2Empty = true;
                }
            }
            // Only the inserted values are returned; p holds the merged lists.
            return p2;
        }
    }
}
