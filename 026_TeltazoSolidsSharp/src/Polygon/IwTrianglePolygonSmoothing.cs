/*
 * Measures and smooths a triangulated poly brep that is being offset from a base mesh.
 * Construction fills FaceArea and MeanEdgeLength. NormalAveraging or SimpleSmoothComputeNormals
 * fill AveragedNormals per face, and GetVertexNormalFromAverageFaceNormals weights those normals
 * by FaceArea to get vertex normals. AveragedNormals must therefore hold every face before any
 * vertex normal or measurement is asked for. The measuring methods create or refresh one
 * IwOffsetDistanceSlider per vertex or edge in a caller-owned dictionary, storing each point's
 * signed distance to the closest mesh point; SmoothVerticesWithDistanceSliders then moves the
 * vertices along their sliding vectors to the shell distance. Parallel loops write results by
 * index into preallocated arrays, and the brep or the dictionaries are changed only in serial
 * loops afterwards.
 */
namespace Teltazo.SolidsSharp.Polygon
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    using Core;
    using Mesh;

    using A;


    /// <summary>
    /// Smoothing and offset measurement for triangulated poly breps.
    /// </summary>
    public partial class IwTrianglePolygonSmoothing
    {
        #region Constructors and Destructor

        /// <summary>
        /// Fills FaceArea and MeanEdgeLength but not AveragedNormals, so one of the
        /// normal-averaging methods must run before vertex normals are read.
        /// </summary>
        public IwTrianglePolygonSmoothing(IwPolyBrep triangleBrep)
        {
            TriangleBrep = triangleBrep;

            foreach (var face in TriangleBrep.GetPolyFaces())
            {
                var normal = face.GetNormal();
                var p = face.GetPoint();
            }

            // FaceArea holds the weights that GetVertexNormalFromAverageFaceNormals applies to
            // each face normal around a vertex.
            ComputeFaceAreas();

            var edges = TriangleBrep.GetPolyEdges();
            var tot = 0.0;
            foreach (var edge in edges)
            {
                tot += edge.Length();
            }

            // Plain mean over all poly edges: edges of length 1, 2 and 3 give 2.0. With no edges
            // this is 0.0 / 0, which is NaN. The smoothing methods scale their neighborhood radii
            // by this value.
            this.MeanEdgeLength = tot / edges.Size;
        }

        #endregion Constructors and Destructor

        #region Properties

        public IwPolyBrep TriangleBrep { get; set; }

        /// <summary>
        /// Filled per face by NormalAveraging or SimpleSmoothComputeNormals. Readers use the
        /// indexer, and Dictionary throws KeyNotFoundException for a face without an entry.
        /// </summary>
        public Dictionary<IwPolyFace, IwVector3d> AveragedNormals { get; set; } = new Dictionary<IwPolyFace, IwVector3d>();

        /// <summary>
        /// Normalized area per face, used as the weight of that face's normal in vertex normals;
        /// ComputeFaceAreas rebuilds it and NormalAveraging overwrites it.
        /// </summary>
        public Dictionary<IwPolyFace, double> FaceArea { get; set; } = new Dictionary<IwPolyFace, double>();

        /// <summary>
        /// Average edge length fixed at construction. It scales every smoothing radius and the
        /// small extra push in MoveVerticesWithSoftSelection.
        /// </summary>
        public double MeanEdgeLength { get; set; }

        #endregion Properties

        #region Functions

        #region Public Functions

        /// <summary>
        /// Measures the given edges against the tessellated mesh and updates their distance sliders.
        /// </summary>
        /// <param name="edgesToMeasure"></param>
        /// <param name="mesh"></param>
        /// <param name="shellDistanceSigned"></param>
        /// <param name="thicken"></param>
        /// <param name="distanceSliders"></param>
        public void MeasureEdgesToTessellated(
            IwTArray<IwPolyEdge> edgesToMeasure, 
            IwMesh mesh, 
            double shellDistanceSigned, 
            bool thicken, 
            IwDictionary<object, IwOffsetDistanceSlider> distanceSliders)
        {
            var watch = new HiPerfTimer();
            watch.Start();

            // For store sharp edge if we need..
            var sharpEdges = new IwTArray<IwPolyEdge>();
            // First pick up the edges to measure
            var added = new HashSet<IwPolyEdge>();
            // Picks the edges to measure. An edge without a slider gets a new one whose sliding
            // vector is the unitized sum of its two end vertices' weighted normals. An edge whose
            // slider has NeedsUpdating set is measured again. The set holds each chosen edge and
            // its radial partner, so a partner later in the list is skipped and gets no slider
            // here.
            foreach (var edge in edgesToMeasure)
            {
                if (added.Contains(edge))
                {
                    continue;
                }

                var normal = (this.GetVertexNormalFromAverageFaceNormals(edge.StartVertex) + 
                              this.GetVertexNormalFromAverageFaceNormals(edge.EndVertex));
                // A null lookup is taken to mean the edge has no slider yet; the new slider is
                // stored under the edge itself.
                if (distanceSliders[edge] == null)
                {
                    // The two vertex normals can cancel, for example on a thin fold where they
                    // point opposite ways. The face's averaged normal is then used so that the
                    // sliding vector is not zero. The 1E-24 bound on the squared length means a
                    // length below 1E-12.
                    if (normal.LengthSquared() < 1E-24)
                    {
                        normal = this.AveragedNormals[edge.PolyFace];
                    }
                    // Unitized so that a step of d along SlidingVector moves the point exactly d.
                    normal.Unitize();
                    distanceSliders.Add(edge, new IwOffsetDistanceSlider(normal));
                    sharpEdges.Add(edge);
                    var as_ = added.Add(edge);
                    if (edge.Radial != null)
                    {
                        var added1 = added.Add(edge.Radial);
                    }
                } else if(distanceSliders[edge].NeedsUpdating)
                {
                    sharpEdges.Add(edge);
                    var added1 = added.Add(edge);
                    if (edge.Radial != null)
                    {
                        added1 = added.Add(edge.Radial);
                    }
                }

                
            }

            // Nothing to do
            if (sharpEdges.Size == 0)
            {
                return;
            }

            var bvhTree = mesh.BVHTree;
            const int MaxSolns = 5;
            var results = new IwSolutionArray(MaxSolns);
            var tolerance = mesh.Tolerance;

            // Parallel implementation
            var distanceInPar = new IwTArray<double>();
            var partitionCT = sharpEdges.Size;
            distanceInPar.SetSize(partitionCT);
            // Range size is count / cores / 8, at least 1. For example, 1000 edges on 8 cores give
            // ranges of 15, about 67 ranges in all, so the load spreads evenly when some
            // measurements take longer.
            var partitions = Partitioner.Create(0, partitionCT, Math.Max(1, partitionCT / Environment.ProcessorCount / 8));

            // Each edge writes only into its own slider, so the ranges share no writes. The
            // closest-point search uses 20 times the mesh tolerance.
            Parallel.ForEach(partitions, (i, state) =>
            {
                for (var k = i.Item1; k < i.Item2 && k < sharpEdges.Size; k++)
                {
                    var edge = sharpEdges[k];
                    this.MeasureEdgeToTessellated(edge, mesh, shellDistanceSigned, thicken, 
                        distanceSliders[edge], 20.0 * mesh.Tolerance);

                }
            });
            watch.ShowAndReStart(ac.ij(16268) + sharpEdges.Size);
        }

        /// <summary>
        /// Moves the vertices along their distance sliders toward the shell distance.
        /// </summary>
        /// <param name="shellDistance"></param>
        /// <param name="fixRatio"></param>
        /// <param name="distanceSliders"></param>
        public void SmoothVerticesWithDistanceSliders(
            double shellDistance, 
            double fixRatio,
            IwDictionary<object, IwOffsetDistanceSlider> distanceSliders)
        {
            const int SMOOTHING_PASSES = 5;

            // The vertex list is fetched again at the start of each pass. Each pass measures every
            // gap before it moves any vertex.
            for (var i = 0; i < SMOOTHING_PASSES; i++)
            {

                var vertices = TriangleBrep.GetPolyVertices();
                // First step is to get and measure the space
                // Find if we need to expand or contract
                var distances = new IwTArray<double>();
                distances.SetSize(vertices.Size);
                var verticeCt = vertices.Size;
                var partitions = Partitioner.Create(0, verticeCt, 
                    Math.Max(1, verticeCt / Environment.ProcessorCount));
                // Each index writes only distances[k], so the ranges need no locking. The moves
                // come afterwards in a serial loop, so every gap in a pass is taken from the
                // positions before that pass moves anything.
                Parallel.ForEach(partitions, (i1, state) =>
                {
                    for (var k = i1.Item1; k < i1.Item2 && k < vertices.Size; k++)
                    {
                        var v = vertices[k];
                        if (!distanceSliders.ContainsKey(v))
                        {
                            continue;
                        }
                        // The step along the sliding vector that brings the vertex to the shell
                        // distance: the vector points toward the original for an inward shell and
                        // away from it for an outward one, as FindOptimalSliderDistance slides.
                        // Vertices without a slider keep the default zero and are skipped below.
                        distances[k] = shellDistance - distanceSliders[v].DistanceToOriginal;
                    }
                });

                // Last step set
                for (var j = 0; j < vertices.Size; j++)
                {

                    var d = distances[j];
                    if (d == 0)
                    {
                        continue;
                    }
                    var currentVertix = vertices[j];
                    var aDistanceSlider = distanceSliders[currentVertix];
                    // Moves by the full remaining gap along the sliding vector. For example,
                    // DistanceToOriginal 1.3 with shellDistance 1.0 gives d = -0.3, a step of 0.3
                    // back toward the original. The slider then holds the distance moved to, so
                    // the later passes do not apply the same d again.
                    currentVertix.Point = currentVertix.Point + (d) * aDistanceSlider.SlidingVector;
                    aDistanceSlider.DistanceToOriginal = shellDistance;
                }
            }
        }

        /// <summary>
        /// Draws each vertex-keyed slider's sliding vector as a short segment starting at its
        /// vertex. Sliders keyed by edges or other objects are ignored in both loops.
        /// </summary>
        public void DrawDistanceSliders(IwDictionary<object, IwOffsetDistanceSlider> distanceSliders)
        {
            // Used to compute max distance bounds
            var ext = new IwExtent3d();
            ext.Init();
            foreach (var kv in distanceSliders)
            {
                var v = kv.Key as IwPolyVertex;
                if (v != null)
                {
                    ext.AddPoint3d(v.Point);
                }
            }

            // The segment length is 1/300 of the diagonal of the box around the slider vertices,
            // so a diagonal of 600 gives segments 2 long whatever the model's scale.
            var lengthLine = ext.DiagonalVector.Length() / 300.0;

            // Now, draw
            foreach (var kvp in distanceSliders)
            {
                var vertex = kvp.Key as IwPolyVertex;
                var point = IwVector3d.Zero;
                if (vertex != null)
                {
                    point = vertex.Point;
                    var v = kvp.Value.SlidingVector;
                    v.Unitize();
                    v *= lengthLine;
                    v.Draw(point);
                }
            }
            Gfx.Show(false);

        }

        /// <summary>
        /// Measures the given vertices against the tessellated mesh and updates their distance sliders.
        /// </summary>
        /// <param name="vertsToMeasure"></param>
        /// <param name="mesh"></param>
        /// <param name="shellDistanceSigned"></param>
        /// <param name="thicken"></param>
        /// <param name="distanceSliders"></param>
        public void MeasureVerticesToTessellated(
            IwTArray<IwPolyVertex> vertsToMeasure, 
            IwMesh mesh, 
            double shellDistanceSigned, 
            bool thicken, 
            IwDictionary<object, IwOffsetDistanceSlider> distanceSliders)
        {
            // Start here..Two steps here, the first one is get the points to smooth, and the vector
            var watch = new HiPerfTimer();
            watch.Start();
            // First pick up the vertices to smooth
            var sharpVertices = new IwTArray<IwPolyVertex>();
            // Same selection as for edges, but there is no dedupe set and no fallback normal. A
            // new slider takes the weighted vertex normal as it comes, which stays the zero vector
            // when the weighted sum is zero.
            foreach (var vertex in vertsToMeasure)
            {
                if (distanceSliders[vertex] == null)
                {
                    var normal = this.GetVertexNormalFromAverageFaceNormals(vertex);
                    distanceSliders.Add(vertex, new IwOffsetDistanceSlider(normal));
                    sharpVertices.Add(vertex);
                } else if (distanceSliders[vertex].NeedsUpdating)
                {
                    sharpVertices.Add(vertex);
                }
            }

            // Nothing to do
            if (sharpVertices.Size == 0)
            {
                return;
            }

            var bvhTree = mesh.BVHTree;
            const int MaxSolns = 5;
            var results = new IwSolutionArray(MaxSolns);
            var tolerance = mesh.Tolerance;

            // Parallel implementation
            var distanceInPar = new IwTArray<double>();
            var partitionCT = sharpVertices.Size;
            distanceInPar.SetSize(partitionCT);
            var distanceVecInPar = new IwTArray<IwVector3d>();
            distanceVecInPar.SetSize(partitionCT);
            var partitions = Partitioner.Create(
                0, 
                partitionCT, 
                Math.Max(1, partitionCT / Environment.ProcessorCount / 8));

            // Ranges from Partitioner.Create(0, count, size) stay inside [0, count), so this loop
            // needs no extra bound check. Each vertex writes only into its own slider.
            Parallel.ForEach(partitions,  (i, state) =>
            {
                for (var k = i.Item1; k < i.Item2; k++)
                {
                    var vertex = sharpVertices[k];

                    this.MeasureVertexToTessellated(

                        vertex, mesh, 
                        shellDistanceSigned, thicken, 
                        distanceSliders[vertex],  
                        mesh.Tolerance * 20.0);

                }
            });
            watch.ShowAndReStart(ac.ij(16337) + sharpVertices.Size);
        }

        /// <summary>
        /// Classifies a point as inside or outside the mesh by firing rays at it.
        /// </summary>
        /// <param name="pntToTest"></param>
        /// <param name="mesh"></param>
        /// <param name="thicken"></param>
        /// <param name="pntOnMesh"></param>
        /// <param name="isInside"></param>
        public static void FireRayOnMeshToClassify(IwVector3d pntToTest, 
            IwMesh mesh, 
            bool thicken, 
            IwVector3d pntOnMesh, 
            out bool isInside)
        {

            
            // Starts with six rays along the positive and negative coordinate axes.
            var raysSamples = new IwTArray<IwVector3d>();
            raysSamples.Add(IwVector3d.UnitX);
            raysSamples.Add(-IwVector3d.UnitX);
            raysSamples.Add(IwVector3d.UnitY);
            raysSamples.Add(-IwVector3d.UnitY);
            raysSamples.Add(IwVector3d.UnitZ);
            raysSamples.Add(-IwVector3d.UnitZ);

            // When thickening, each ray is re-aimed from pntToTest at a point a tenth of the gap
            // away from the closest mesh point. For pntToTest at the origin and pntOnMesh at
            // (10,0,0), the targets are (11,0,0), (9,0,0), (10,1,0) and so on, so all six rays
            // head toward the nearby surface and not into distant parts of the mesh.
            if (thicken)
            {
                var dist = pntOnMesh - pntToTest;
                var lengthRay = dist.Length() / 10;
                for (var i = 0; i < raysSamples.Size; i++)
                {
                    var p = pntOnMesh + lengthRay * raysSamples[i] - pntToTest;
                    p.Unitize();
                    raysSamples[i] = p;
                }
            }
            

            var yesIn = 0;
            var noIn = 0;
            // Votes: a ray counts as inside when it hits a face whose normal points along the ray
            // (dot > 0). From inside a closed mesh with outward normals, the first face hit is the
            // one the ray leaves through. A miss, or a hit on a face that points back at the ray,
            // counts as outside.
            foreach (var ray in raysSamples)
            {
                bool hit;
                IwVector3d intersectionPoint;
                IwVector3d normalAtIntersection;
                int whichFace;
                mesh.RayFireOnMesh(pntToTest, ray, 
                    1.7976931348623158e+307, mesh.Tolerance, out hit, out intersectionPoint, 
                    out normalAtIntersection, out whichFace);
                if (!hit)
                {
                    noIn++;
                    continue;
                }

                var dot = normalAtIntersection.Dot(ray);
                
            if (dot <= 0)
                {
                    noIn++;
                 continue;
                }

                yesIn++;
            }

            // The thickened case needs at least 3 of the 6 aimed rays to vote inside. The axis
            // case needs at least 5 of 6, so one stray vote cannot mark a point inside.
            if (thicken)
            {
                if (yesIn > 2)
                {
                    isInside = true;
                    return;
                }
                isInside = false;

                return;
            }

            if (yesIn > 4)
            {
                isInside = true;
                return;
            }

            isInside = false;
        }

        public void MeasurePointForSlider(
            IwVector3d pointToMeasure, 
            IwMesh mesh, 
            double shellDistanceSigned, 
            bool thicken, 
            IwOffsetDistanceSlider distanceSlider)
        {
            IwVector3d closestPoint;
            bool  found;
            var pnt = pointToMeasure;
            double u, v;
            int whichFace;
            IwVector3d normalAtIntersection;
            // Finds the closest mesh point and the normal of the face it lies on. The distance is
            // made negative when the point lies behind that normal.
            mesh.ClosestPointFindFaceNormal(
                pnt, mesh.Tolerance, null, out found, out closestPoint,out u, out  whichFace, out normalAtIntersection);
            if (found)
            {
                var dist = closestPoint.DistanceBetween(pnt);

                if ((pnt - closestPoint).Dot(normalAtIntersection) < 0)
                {
                    dist = -dist;
                }
                
                // The sign disagrees with an inward shell, so rays decide. If they say inside, the
                // sign flips. For example, dist 0.5 with shellDistanceSigned -1 and an inside
                // result becomes -0.5.
                if (dist > 0 && shellDistanceSigned < 0)
                {
                    bool isInside;
                    FireRayOnMeshToClassify(pnt, mesh, thicken, closestPoint, out isInside);
                    if (isInside)
                    {
                        dist = -dist;
                        IwAssert.Message(ac.ij(16412));
                }
                }

                // Need to invert this...
                if (dist < 0 && shellDistanceSigned > 0)
                {
                    // Mirror case for an outward shell: a negative distance is flipped to positive
                    // when the rays say the point is outside.
                    var isInside = false;
                    FireRayOnMeshToClassify(pnt, mesh, thicken, closestPoint, out isInside);
                    if (!isInside)
                    {
                        dist = -dist;
                        IwAssert.Message(ac.ij(16412));
                    }
                }

                // Only these two slider fields are set here. NeedsUpdating and OnWrongSideOfMesh
                // are left as they were.
                distanceSlider.DistanceToOriginal = dist;
                distanceSlider.PointOnOriginal = closestPoint;
                
            } else
            {
                // When no closest point is found, the slider is not written and IwAssert.Fails is
                // called.
                IwAssert.Fails();
            }
        }

        #region Smoothing


        public IwTArray<IwPolyVertex> SmoothSharpEdgesWithVertexAveraging(
            double sharpAngle, 
            double smoothRadius, 
            int smoothingPasses,
            int vertexRings, 
            bool isShellToInside, bool isShellToOutside, 
            IwMesh baseMesh, double offsetDistance)
        {
            // Selects sharp vertices. A vertex qualifies when it is not a lamina vertex, has a
            // nonzero average normal, and has at least one adjacent face whose normal is more than
            // sharpAngle degrees from that average. If a vertex's average normal is the (1,1,1)
            // diagonal and its faces point along the axes, each face is 54.7 degrees off, so
            // sharpAngle 30 marks the vertex sharp.
            this.TriangleBrep.UpdateNormalInformation();
            var polyEdges = IwPolyEdge.CreateArray();
            var vertices = this.TriangleBrep.GetPolyVertices();
            var verticesToCheck = new IwTArray<IwPolyVertex>();
            foreach (var v in vertices)
            {
                if (v.IsLaminaVertex())
                {
                    continue;
                }

                var vn = v.ComputeAverageNormal();
                if (vn.LengthSquared() < 1e-24)
                {
                    continue;
                }

                v.GetStartingPolyEdges(polyEdges);
                var isSharp = false;
                foreach (var e in polyEdges)
                {

                    // Edges with no face, or with a degenerate face normal, give no angle and do
                    // not count toward sharpness.
                    if (e.PolyFace == null)
                    {
                        continue;
                    }

                    var fn = e.PolyFace.GetNormal();
                    if (fn.LengthSquared() < 1e-24)
                    {
                        continue;
                    }

                    var angle = fn.AngleBetweenInDegrees(vn);
                    if (angle > sharpAngle)
                    {
                        isSharp = true;
                    }

                }

                if (isSharp)
                {
                    verticesToCheck.Add(v);
                }
            }

            // Now execute this..
            var addedVertices = new HashSet<IwPolyVertex>();
            var polyVertices = IwPolyVertex.CreateArray();
            // Grows the region to smooth. Each sharp vertex is added along with the non-lamina
            // vertices that GetAdjacentVertexRingsInDistance gives within smoothRadius. The
            // HashSet drops repeats where these neighborhoods overlap.
            foreach (var v in verticesToCheck)
            {
                var added = addedVertices.Add(v);
                v.GetAdjacentVertexRingsInDistance(smoothRadius, polyVertices);
                foreach (var pv in polyVertices)
                {
                    if (pv.IsLaminaVertex())
                    {
                        continue;
                    }

                    var added1 = addedVertices.Add(pv);
                }
            }

            // The array follows the HashSet's enumeration, which has no guaranteed order. The same
            // array is passed to SimpleTriangleSmooth and returned, so the caller gets exactly the
            // vertices that were handed over.
            var toSmooth = new IwTArray<IwPolyVertex>(addedVertices);
            // Passes the region together with the smoothing settings, the shell flags,
            // MeanEdgeLength, the base mesh and the offset distance. The first argument is null
            // and the fixed factor is 0.5.
            this.TriangleBrep.SimpleTriangleSmooth(
                null, toSmooth, smoothingPasses, vertexRings, 0.5, 
                isShellToInside, isShellToOutside, this.MeanEdgeLength, 
                baseMesh, offsetDistance);
            return toSmooth;
        }


        /// <summary>
        /// Projects the point onto the plane through the face's GetPoint result, with the face's
        /// averaged normal as the plane normal. The face must have an entry in AveragedNormals. For
        /// a degenerate normal, IwAssert.Fails is called and the point is returned unmoved.
        /// </summary>
        public IwVector3d ProjectionOfPointToFacePlane(IwVector3d originalPoint, IwPolyFace face)
        {
            var faceCentroid = face.GetPoint();
            var normal = this.AveragedNormals[face];
            if (normal.LengthSquared() < 1E-24)
            {
                IwAssert.Fails(ac.ij(16542));
                return originalPoint;
            }

            IwVector3d projectedPoint;
            IwGeometryUtilities.PointProjectToPlane(originalPoint, faceCentroid, normal, out  projectedPoint);
            return projectedPoint;
        }

        /// <summary>
        /// Measures the midpoint of the edge against the tessellated mesh into its slider.
        /// </summary>
        public void MeasureEdgeToTessellated(IwPolyEdge edge, IwMesh mesh, double shellDistanceSigned, bool thicken,
            IwOffsetDistanceSlider slider, double searchTolerance)
        {
            // Measures at the edge midpoint: an edge from (0,0,0) to (2,0,0) is measured at
            // (1,0,0).
            MeasurePointToTessellated((edge.StartPoint + edge.EndPoint) * 0.5, mesh, shellDistanceSigned, thicken, slider, searchTolerance);
        }

        /// <summary>
        /// Measures the vertex against the tessellated mesh into its slider.
        /// </summary>
        public void MeasureVertexToTessellated(IwPolyVertex vertex, IwMesh mesh, double shellDistanceSigned, bool thicken,
            IwOffsetDistanceSlider slider, double searchTolerance)
        {
            MeasurePointToTessellated(vertex.Point, mesh, shellDistanceSigned, thicken, slider, searchTolerance);
        }

        // Stores the closest mesh point and its signed distance (negative behind the normal of the
        // face hit, as MeasurePointForSlider gives it) in the slider and clears NeedsUpdating.
        // The point is on the wrong side when it lies against its sliding vector for an outward
        // (positive) shell distance, or along it for an inward one; a thickened shell has no wrong
        // side. A point with no closest point leaves the slider to be updated again.
        private static void MeasurePointToTessellated(IwVector3d point, IwMesh mesh, double shellDistanceSigned, bool thicken,
            IwOffsetDistanceSlider slider, double searchTolerance)
        {
            mesh.ClosestPointFindFaceNormal(point, searchTolerance, null, out bool found, out IwVector3d closest, out _, out _, out IwVector3d faceNormal);
            if (!found)
            {
                return;
            }
            slider.PointOnOriginal = closest;
            slider.DistanceToOriginal = (point - closest).Dot(faceNormal) < 0.0 ? -point.DistanceBetween(closest) : point.DistanceBetween(closest);
            // Example: shellDistanceSigned 1.0, sliding vector (0,0,1) and point - closest =
            // (0,0,-0.2) give -0.2 * 1 < 0, so the point is on the wrong side. A zero shell
            // distance gives Math.Sign 0, so nothing is ever marked as on the wrong side.
            slider.OnWrongSideOfMesh = !thicken && (point - closest).Dot(slider.SlidingVector) * Math.Sign(shellDistanceSigned) < 0.0;
            // Cleared only after a successful search, so the selection loops skip this slider
            // until something sets the flag again.
            slider.NeedsUpdating = false;
        }

        public void ComputeFaceAreas()
        {
            // Cleared first so that a repeated call rebuilds the map and drops faces that no
            // longer exist.
            this.FaceArea.Clear();
            var faces = this.TriangleBrep.GetPolyFaces();
            var areaInPar = new IwTArray<double>();
            areaInPar.SetSize(faces.Size);
            var partitions = Partitioner.Create(
                0, faces.Size, Math.Max(1, faces.Size / Environment.ProcessorCount));
            // Area per face by index in parallel. Each k writes only areaInPar[k].
            Parallel.ForEach(partitions, (i, state) =>
            {
                for (var k = i.Item1; k < i.Item2 && k < faces.Size; k++)
                {
                    var f = faces[k];
                    areaInPar[k] = f.ComputeNormalizedArea();
                }
            });
            var partitionCt = faces.Size;
            // Dictionary is not safe for concurrent writes, so the entries are added here,
            // serially.
            for (var i = 0; i < partitionCt; i++)
            {
                this.FaceArea.Add(faces[i], areaInPar[i]);
            }
        }
        #region Simple Smooth
        /// <summary>
        /// Smooth only the guys coming arguments.
        /// Will not compute normals or mean length.
        /// This one is simple, it does not compute the averaged normals again and neither the mean edge length.
        /// It just do what you're asking for...
        /// </summary>
        /// <param name="standardDeviationConstant"></param>
        /// <param name="verticesToSmooth"></param>
        public void SimpleSmooth(double standardDeviationConstant, IwTArray<IwPolyVertex> verticesToSmooth)
        {

            var watch = new HiPerfTimer();
            watch.Start();

            var verticesArray = verticesToSmooth;


            // For each vertex, get average centroid and then set the new points...
            var centroidsInPar = new IwTArray<IwVector3d>();
            centroidsInPar.SetSize(verticesArray.Size);
            var partitions = Partitioner.Create(0, verticesArray.Size, 
                Math.Max(1, verticesArray.Size / Environment.ProcessorCount));
            Parallel.ForEach(partitions, (i, state) =>
            {
                for (var counter = i.Item1; counter < i.Item2 && counter < verticesArray.Size; counter++)
                {
                    var vertex = verticesArray[counter];
                    // The neighborhood radius is 4 mean edge lengths times the constant. A mean
                    // edge of 0.5 and a constant of 1 give a radius of 2.0.
                    var distanceToSmooth = this.MeanEdgeLength * standardDeviationConstant * 4;
                    var newCentroid = vertex.GetSmoothedNeighborhoodPoint(distanceToSmooth, standardDeviationConstant);
                    var normal = vertex.ComputeAverageNormal();
                    // Keeps the vertex's offset from the centroid along its average normal and
                    // takes the centroid's tangential position. With a unit normal, point (0,0,1),
                    // centroid (1,0,0) and normal (0,0,1) give (1,0,1). The vertex slides along
                    // the surface without moving in or out.
                    var projection = newCentroid + ((vertex.Point - newCentroid) * normal) * normal;
                    centroidsInPar[counter] = projection;
                }
            });

            // Points are written only after every centroid is computed, so each vertex's
            // neighborhood is read unmoved.
            for (var i = 0; i < verticesArray.Size; i++)
            {
                verticesArray[i].Point = centroidsInPar[i];
            }
            watch.ShowAndReStart(ac.ij(16619));
        }

        public void SimpleSmoothComputeNormals(double standardDeviationConstant)
        {
            var watch = new HiPerfTimer();
            watch.Start();

            // The radius here is 3 mean edge lengths times the constant, a smaller factor than
            // SimpleSmooth's 4.
            var distanceToSmooth = MeanEdgeLength * standardDeviationConstant * 3;
            var stdev1 = standardDeviationConstant;
            var distLength = this.MeanEdgeLength;
            // Called before the neighborhoods are read. It is called again after the original
            // points are put back.
            this.TriangleBrep.UpdateNormalsAndPoints();

            var verticesArray = this.TriangleBrep.GetPolyVertices();


            // For each vertex, get average centroid and then set the new points...
            var centroidsInPar = new IwTArray<IwVector3d>();
            centroidsInPar.SetSize(verticesArray.Size);
            // The points are smoothed only for the normals: the original points are kept and put
            // back once AveragedNormals is filled.
            var originalPointsInPar = new IwTArray<IwVector3d>();
            originalPointsInPar.SetSize(verticesArray.Size);
            var partitions = Partitioner.Create(0, verticesArray.Size, 
                Math.Max(1, verticesArray.Size / Environment.ProcessorCount));
            Parallel.ForEach(partitions, (i, state) =>
            {
                for (var k = i.Item1; k < i.Item2 && k < verticesArray.Size; k++)
                {
                    var vertex = verticesArray[k];
                    var newCentroid = vertex.GetSmoothedNeighborhoodPoint(
                        distanceToSmooth, stdev1);

                    centroidsInPar[k] = newCentroid;
                    originalPointsInPar[k] = vertex.Point;
                }
            });

            
            
            // The smoothed points are applied only so that the face normals below come from
            // smoothed geometry.
            for (var i = 0; i < verticesArray.Size; i++)
            {

                verticesArray[i].Point = centroidsInPar[i];
            }

            // Each face gets the normal of its smoothed shape, which evens out noise in the
            // orientations without changing the final geometry.
            foreach (var face in TriangleBrep.GetPolyFaces())
            {

                var normal0 = face.GetNormal(false);
                var normal1 = face.GetNormal(true);
                // Taken afresh from the smoothed points; if degenerate, the unsmoothed face's stored
                // normal (GetNormal(false)) is used. Only when both are degenerate is it reported.
                if (normal1.LengthSquared() < 1E-24)
                {
                    normal1 = normal0;
                }
                if (normal1.LengthSquared() < 1E-24)
                {
                    IwAssert.Fails(ac.ij(16704));
                }

                AveragedNormals[face] = normal1;
            }



            for (var i = 0; i < verticesArray.Size; i++)
            {
                verticesArray[i].Point = originalPointsInPar[i];
            }
            // Runs once the original points are back, so the brep's own normals match the
            // unsmoothed geometry while AveragedNormals keeps the smoothed ones.
            TriangleBrep.UpdateNormalsAndPoints();

            watch.ShowAndReStart(ac.ij(16783) + standardDeviationConstant);
        }
        #endregion Simple Smooth


        public IwTArray<IwPolyVertex> MoveVerticesWithSoftSelection(
            double standardDeviation, 
            Dictionary<IwPolyVertex, double> distancesToMove)
        {
            var watch = new HiPerfTimer();
            watch.Start();

            // Radius of 4 mean edge lengths times the deviation, as in SimpleSmooth.
            var distanceToSmooth = this.MeanEdgeLength * standardDeviation * 4;
            var verticesArray = new IwTArray<IwPolyVertex>();
            var distancesArray = new IwTArray<double>();
            foreach (var kv in distancesToMove)
            {
                verticesArray.Add(kv.Key);
                distancesArray.Add(kv.Value);
            }

            var hashSet = verticesArray.CreateHashSet();
            // Nothing to do...
            if (verticesArray.Size == 0)
            {
                // Returns null, not an empty array, when there is nothing to move, so callers must
                // check for null.
                return null;
            }

            // For each vertex, get average centroid and then set the new points...
            var centroidsInPar = new IwTArray<IwVector3d>();
            centroidsInPar.SetSize(verticesArray.Size);
            var partitions = Partitioner.Create(0, verticesArray.Size, 
                Math.Max(1, verticesArray.Size / Environment.ProcessorCount));
            Parallel.ForEach(partitions, (i, state) =>
            {
                for (var k = i.Item1; k < i.Item2 && k < verticesArray.Size; k++)
                {
                    var vertex = verticesArray[k];
                    var newCentroid = vertex.GetSmoothedNeighborhoodPoint(distanceToSmooth, standardDeviation);
                    centroidsInPar[k] = newCentroid;
                }
            });

            var resultList = new IwTArray<IwPolyVertex>();
            // Moves each vertex against its weighted normal by its value plus a thousandth of
            // MeanEdgeLength. A value of 0.2 with a mean edge of 0.5 moves it 0.2005, and a
            // negative value moves it along the normal. The normals come from AveragedNormals and
            // FaceArea, not from current positions, so earlier moves do not change later normals.
            // The result follows the dictionary's enumeration order.
            foreach (var kv in distancesToMove)
            {
                var v = kv.Key;

                resultList.Add(v);

                var dist = kv.Value + (MeanEdgeLength) / 1000.0;
                var normal = GetVertexNormalFromAverageFaceNormals(v);
                IwVector3d vertInterpolated;

                // Project along normal!
                vertInterpolated = v.Point - dist * normal;
                v.Point = vertInterpolated;
            }


            watch.ShowAndReStart(ac.ij(16925));
            return resultList;
        }
        #region Vertex Normals

        /// <summary>
        /// Sums area times averaged normal over the faces of the vertex's starting edges, then
        /// unitizes. Faces with areas 1 and 3 and normals (0,0,1) and (1,0,0) give
        /// (3,0,1)/sqrt(10). Edges without a face are skipped. Every face reached must be in both
        /// dictionaries, or the indexer throws. A zero sum is returned as the zero vector.
        /// </summary>
        public IwVector3d GetVertexNormalFromAverageFaceNormals(IwPolyVertex v)
        {
                var edges = new IwTArray<IwPolyEdge>();
                v.GetStartingPolyEdges(edges);
                var weightedNormal = IwVector3d.Zero;
                foreach (var edge in edges)
                {
                    if (edge.PolyFace == null)
                    {
                        continue;
                    }
                    var normalFaceAvg = this.AveragedNormals[edge.PolyFace];
                    var area = this.FaceArea[edge.PolyFace];
                    weightedNormal += area * normalFaceAvg;
                }

                weightedNormal.UnitizeIfNonZero();
                return weightedNormal;
        }


        #endregion Vertex Normals

        #region Nonlinear


        /// <summary>
        /// Main function for feature preserving mesh smoothing
        /// </summary>
        /// <param name="verticesToSmooth"></param>
        /// <param name="standardDeviationConstantCentroidDistance"></param>
        /// <param name="standardDeviationConstantProjectedToPlaneDistance"></param>
        /// <param name="dontExpandToOutside"></param>
        /// <param name="dontContractToInside"></param>
        public void FeaturePreservingSmooth(
            IwTArray<IwPolyVertex> verticesToSmooth, 
            double standardDeviationConstantCentroidDistance, 
            double standardDeviationConstantProjectedToPlaneDistance, 
            bool dontExpandToOutside, bool dontContractToInside)
        {
            var watch = new HiPerfTimer();
            watch.Start();

            // Lauch normal smoothing for orientation
            this.SimpleSmoothComputeNormals(Math.Max(0.2, standardDeviationConstantCentroidDistance / 2.0));
            // Centroid distance
            var distanceToSmooth = this.MeanEdgeLength * Math.Max(
                standardDeviationConstantCentroidDistance, 
                standardDeviationConstantProjectedToPlaneDistance) * 3;
            var deltaNormal = this.MeanEdgeLength * this.MeanEdgeLength / 2.0;


            var addedVertices = verticesToSmooth.CreateHashSet();
            var verticesArray = verticesToSmooth;


            // For each vertex, get average centroid and then set the new points...
            var candidatePointsInPar = new IwTArray<IwVector3d>();
            candidatePointsInPar.SetSize(verticesArray.Size);
            var newPointsInPar = new IwTArray<IwVector3d>();
            newPointsInPar.SetSize(verticesArray.Size);
            var partitions = Partitioner.Create(0, verticesArray.Size, 
                Math.Max(1, verticesArray.Size / Environment.ProcessorCount));

            // All candidate points are computed from unmoved positions before any vertex is set.
            Parallel.ForEach(partitions, (i, state) =>
            {
                for (var k = i.Item1; k < i.Item2 && k < verticesArray.Size; k++)
                {
                    var stdev1 = standardDeviationConstantCentroidDistance;
                    var stdev2 = standardDeviationConstantProjectedToPlaneDistance;
                    var vertex = verticesArray[k];
                    var newCentroid = vertex.GetSmoothedNeighborhoodPoint(distanceToSmooth, stdev1);
                    var normalOnFaceCentroid = AveragedNormals[vertex.Faces[0]];

                    candidatePointsInPar[k] = newCentroid;
                    // For each vertex we get a candidate point to be moved!
                }
            });

            // Now move!

            // Now from the candidate points, lets find the correct candidates to move...
            for (var k = 0; k < verticesArray.Size; k++)
            {
                var originalVertex = verticesArray[k];

                // The computation above makes false relaxations,
                // exactly where we cannot have, we have shells to apply after these refinements,
                // so we do not make any oscilations in the model..
                // Also we dont want to have a lot of "echelons", the vertex has to stay in the position where it is
                // and it cannot shoot off the way the tool-path goes...
                if (dontExpandToOutside | dontContractToInside)
                {
                    // The candidate is rejected when its move points along the vertex's average
                    // normal under dontExpandToOutside, or against it under dontContractToInside.
                    // A move at right angles to the normal, with a zero dot product, passes both.
                    // The normal is read from current geometry, so vertices moved earlier in this
                    // loop can tilt it.
                    var normalAtOriginalVtx = originalVertex.ComputeAverageNormal();
                    var ray = candidatePointsInPar[k] - originalVertex.Point;
                    if (dontExpandToOutside && normalAtOriginalVtx.Dot(ray) > 0)
                    {
                        continue;
                    }
                    if (dontContractToInside && normalAtOriginalVtx.Dot(ray) < 0)
                    {
                        continue;
                    }
                }

                // Set the point to candidate point
                originalVertex.Point = candidatePointsInPar[k];
            }

            watch.ShowAndReStart(ac.ij(17044));
        }

        public void NormalAveraging(double width)
        {
            var watch = new HiPerfTimer();
            watch.Start();
            var faces = TriangleBrep.GetPolyFaces();
            foreach (var face in faces)
            {

                var normal = face.GetNormal();
                var p = face.GetPoint();
            }
            // A local copy of width is used inside the parallel lambda.
            var width1 = width;
            var normalInPar = new IwTArray<IwVector3d>();
            normalInPar.SetSize(faces.Size);
            var areaInPar = new IwTArray<double>();
            areaInPar.SetSize(faces.Size);
            var partitions = Partitioner.Create(
                0, faces.Size, 
                Math.Max(1, faces.Size / Environment.ProcessorCount));
            // Each face computes its own averaged normal and normalized area over the given width.
            // The values go into per-index arrays, so the ranges share no writes.
            Parallel.ForEach(partitions, (i, state) =>
            {
                for (var itPS = i.Item1; itPS < i.Item2 && itPS < faces.Size; itPS++)
                {
                    var face = faces[itPS];
                    IwVector3d polyNormal;
                    double normalizedArea;
                    face.ComputeAverageNormal(width1, out polyNormal, out normalizedArea);
                    normalInPar[itPS] = polyNormal;
                    areaInPar[itPS] = normalizedArea;
                }
            });

            // Written serially after the parallel loop. The indexer adds or replaces entries, so
            // faces missing since construction are filled in as well, and the areas from
            // ComputeFaceAreas are replaced by those from ComputeAverageNormal.
            for (var i = 0; i < faces.Size; i++)
            {
                AveragedNormals[faces[i]] = normalInPar[i];
                FaceArea[faces[i]] = areaInPar[i];
            }
            watch.ShowAndReStart(ac.ij(17157));
        }


        #endregion Nonlinear
        #endregion Smoothing
        #endregion Public Functions

        #endregion Functions

    }
}
