/*
 * Builds a new mesh of triangles from a mesh of triangles and quads, splitting every edge longer
 * than a maximum length and merging new vertices that fall within the destination mesh's tolerance
 * of an existing one. The constructor seeds the destination mesh with the original points and
 * normals and builds a multi-level voxel grid over the whole bounding box. Subdivide hands each
 * face to AddTriangle or AddQuad, which call each other recursively until all edges fit; finished
 * triangles reach AddPointIntoMesh, which uses the grid to find or append each vertex. Call the
 * constructor, then Subdivide, then GetAndRemoveMesh before Dispose, which otherwise disposes the
 * result.
 */
namespace Teltazo.SolidsSharp.Mesh
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    using Core;
    using Performance;

    /// <summary>
    ///     Used to massively subdivide a mesh, reduceing all facets to triangles.
    ///     Designed to work in a multiple threaded application therby really speeding up the subdivision process.
    /// </summary>
    public class IwMeshSubdivider : IwAObject
    {
        /// <summary>
        ///     Segments that go any longer than this will be subdivided.
        /// </summary>
        private double m_maxEdgeLength = 1.7976931348623158e+307;

        /// <summary>
        /// Spatial index over destination vertices added by AddPointIntoMesh; each entry stores a
        /// vertex index and a tolerance-sized box around that vertex.
        /// </summary>
        private IwGridMultiLevel m_grid;

        /// <summary>
        /// Accumulates the output; shared by all worker threads and locked whenever its vertex or
        /// face arrays grow.
        /// </summary>
        private IwMesh m_destinationMesh;

        private IwMesh m_originalMesh;

        /// <summary>
        /// Index of the source face whose pieces are being emitted, read by AddTriangle to copy
        /// that face's flags, smoothing group and material. ThreadStatic gives each worker thread
        /// its own copy, so concurrent faces do not overwrite each other's value.
        /// </summary>
        [ThreadStatic]
        public static int OriginalFaceBeingBuild;

        /// <summary>
        ///     Used to create a new mesh from the given mesh by subdividing it as it converts each face to a triangle.
        /// </summary>
        /// <param name="maxEdgeLength">The maximum segment length that will not be subdivided.</param>
        public IwMeshSubdivider(IwTArray<IwVector3d> originalPoints, IwTArray<IwVector3d> originalNormals,
                                IwExtent3d bboxOfEntireMesh, double maxEdgeLength = 1e20)
        {
            // Every edge comparison in AddQuad and AddTriangle uses this value; the field
            // initializer above is always replaced here.
            m_maxEdgeLength = maxEdgeLength;
            // The merge tolerance is the box diagonal times 1e-10, so a diagonal of 100 gives
            // 1e-8.
            var tol = bboxOfEntireMesh.DiagonalVector.Length() * 1e-6 / 1e4;

            //Set the constant size, make it so the grid is roughly 500x500x500
            var diagonal = bboxOfEntireMesh.DiagonalVector;
            // Cells per axis scale with the box shape, so the longest axis gets 500; a diagonal of
            // (10, 5, 2) gives 500 x 250 x 100. Math.Max keeps a flat axis at one cell rather than
            // zero.
            var maxDim = diagonal.MaxDimension;
            var numX = (int) Math.Max(1, 500 * diagonal.x / maxDim);
            var numY = (int) Math.Max(1, 500 * diagonal.y / maxDim);
            var numZ = (int) Math.Max(1, 500 * diagonal.z / maxDim);

            //If this is a small thing, make the grid smaller
            if (originalPoints.Size < 30)
            {
                // Below 30 points the whole box is one cell, below 300 a 5x5x5 grid and below 3000
                // a 10x10x10 grid, replacing the 500-based counts.
                const int smallSize = 1;
                numZ = smallSize;
                numY = smallSize;
                numX = smallSize;
            }
            else if (originalPoints.Size < 300)
            {
                const int smallSize = 5;
                numZ = smallSize;
                numY = smallSize;
                numX = smallSize;
            }
            else if (originalPoints.Size < 3000)
            {
                const int smallSize = 10;
                numZ = smallSize;
                numY = smallSize;
                numX = smallSize;
            }


            m_grid = new IwGridMultiLevel(bboxOfEntireMesh, numX, numY, numZ, 20, 3);
            m_destinationMesh = new IwMesh();
            m_destinationMesh.Tolerance = tol;


            // Original points are appended before any new vertex, so the indices that source faces
            // carry still address them. They are not entered into the grid here, so merging only
            // compares points added through AddPointIntoMesh.
            m_destinationMesh.VertexPoints.Append(originalPoints);
            // Normals are optional; without them, only normals that AddPointIntoMesh appends fill
            // the normal array.
            if (originalNormals != null)
            {
                m_destinationMesh.NormalVectors.Append(originalNormals);
            }
        }

        /// <summary>
        /// Set by Subdivide; AddTriangle copies per-face data from it when it is not null.
        /// </summary>
        public IwMesh OriginalMesh
        {
            get { return m_originalMesh; }
            set { m_originalMesh = value; }
        }

        /// <summary>
        /// Processes faces in index ranges; emitted triangles go into the destination mesh and
        /// source faces are left unchanged.
        /// </summary>
        public void Subdivide(IwMesh mesh)
        {
            OriginalMesh = mesh;
            //For each face in the mesh, subdivide it and add it to m_destinationMesh.
            //Make sure to only create unique vertices.
            var numFaces = OriginalMesh.NumberOfFaces;
            // With one creator the range size equals the face count, so Partitioner yields a
            // single range covering all faces. Math.Max keeps the range size at least 1 for an
            // empty mesh, since Partitioner.Create rejects a size of zero.
            var numCreators = 1;
            var result = Parallel.ForEach(Partitioner.Create(0, numFaces, Math.Max(1, numFaces/numCreators)),
                                          a =>
                                              {
                                                  var start = a.Item1;
                                                  var finish = a.Item2;
                                                  // These arrays are created once per range and passed
                                                  // to the per-face getters on every iteration.
                                                  var points = new IwTArray<IwVector3d>();
                                                  var indices = new IwTArray<int>();
                                                  var normals = new IwTArray<IwVector3d>();
                                                  var normalIndices = new IwTArray<int>();
                                                  for (var xx = start; xx < finish; xx++)
                                                  {
                                                      OriginalMesh.GetFacePointsAndIndices(xx, points, indices);
                                                      OriginalMesh.GetFaceNormalsAndIndices(xx, normals, normalIndices);
                                                      // Must be set before the Add calls, because every
                                                      // triangle emitted while handling this face reads
                                                      // it.
                                                      OriginalFaceBeingBuild = xx;
                                                      // Triangles and quads are the only shapes handled;
                                                      // any other vertex count reaches the assert and adds
                                                      // nothing to the output.
                                                      if (points.Size == 3)
                                                      {
                                                          //Create a face out of the points
                                                          AddTriangle(points, indices, normals, normalIndices);
                                                          continue;
                                                      }
                                                      if (points.Size == 4)
                                                      {
                                                          //Create a face out of the points
                                                          AddQuad(points, indices, normals, normalIndices);
                                                          continue;
                                                      }
                                                      IwAssert.Fails();
                                                  }
                                              });
        }


        /// <summary>
        /// Carries a corner through the recursion: a position with its destination vertex index,
        /// and a normal with its destination normal index. An index of -1 means that item is not in
        /// the destination mesh yet; being a struct passed by ref lets AddPointIntoMesh write the
        /// new indices back to the caller's variable.
        /// </summary>
        public struct IwPointIndexPair
        {
            public IwPointIndexPair(IwVector3d pnt, int index, IwVector3d norm, int normIndex)
            {
                Point = pnt;
                Index = index;
                Normal = norm;
                NormalIndex = normIndex;
            }

            public IwVector3d Point { get; set; }

            public int Index { get; set; }

            public IwVector3d Normal { get; set; }

            public int NormalIndex { get; set; }

            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                // Index is format argument 0 and Point argument 1 of the looked-up format string.
                var result = sb.AppendFormat(A.ac.ij(27962), Index, Point);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Hands over the destination mesh; clearing the field means Dispose will no longer dispose
        /// it, so the caller owns the returned mesh.
        /// </summary>
        public IwMesh GetAndRemoveMesh()
        {
            IwMesh retValue = m_destinationMesh;
            m_destinationMesh = null;
            return retValue;
        }

        /// <summary>
        /// Releases the destination mesh, if still held, and the grid only when called with
        /// disposing true and not already disposed; the base call runs in every case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_destinationMesh != null)
                    {
                        m_destinationMesh.Dispose();
                        m_destinationMesh = null;
                    }
                    if (m_grid != null)
                    {
                        m_grid.Dispose();
                        m_grid = null;
                    }
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Per-thread scratch list for grid lookups; it starts null on each thread and is created
        /// on first use in AddPointIntoMesh.
        /// </summary>
        [ThreadStatic]
        private static IwTArray<IwVoxelMultiLevel> m_voxelsInBoxTemp;


        /// <summary>
        /// Gives the pair a destination normal index and vertex index. A vertex within tolerance of
        /// one already registered in the grid is reused, otherwise the point is appended and
        /// registered.
        /// </summary>
        public void AddPointIntoMesh(ref IwPointIndexPair pair)
        {
            // A negative normal index means a normal made by averaging; it is appended as a new
            // entry without any merging.
            if (pair.NormalIndex < 0)
            {
                var normLength = pair.Normal.Length();
                pair.NormalIndex = m_destinationMesh.NormalVectors.Size;
                m_destinationMesh.NormalVectors.Add(pair.Normal);
            }
            // A vertex index of 0 or more already refers to the destination mesh, as original
            // corners and corners resolved earlier in the recursion do, so no lookup is needed.
            if (pair.Index > -1)
            {
                return;
            }
            // The search box is the point grown by the tolerance on every side; only voxels it
            // touches can hold a matching vertex.
            var bbox = new IwExtent3d(pair.Point);
            bbox.ExpandAbsolute(m_destinationMesh.Tolerance);
            if (m_voxelsInBoxTemp == null)
            {
                m_voxelsInBoxTemp = new IwTArray<IwVoxelMultiLevel>();
            }
            m_grid.FindVoxelsInBoxMultiLevel(bbox, m_voxelsInBoxTemp);
            //If only one voxel, we can lock only it			
            if (m_voxelsInBoxTemp.Size == 1)
            {
                // When the box lies in one voxel, only that voxel is locked, so threads working in
                // other voxels are not blocked.
                var voxel = m_voxelsInBoxTemp[0];
                lock (voxel)
                {
                    var minDistance = 1.7976931348623158e+307;
                    var indexOfClosestPoint = -1;
                    if (voxel.m_pElements != null)
                    {
                        foreach (var element in voxel.m_pElements)
                        {
                            if (!bbox.AreDisjoint(element.m_sBBox))
                            {
                                //Somewhere in this voxel might be the good point, we need to look at it.
                                var index = element.m_elementIndex;
                                var possiblePoint = m_destinationMesh.VertexPoints[index];
                                var distSqrd = possiblePoint.DistanceBetween(pair.Point);
                                // A candidate is taken only if its distance is within the
                                // tolerance; of those, the closest wins, so two candidates at
                                // 0.3e-8 and 0.1e-8 with tolerance 1e-8 resolve to the second.
                                if (distSqrd > m_destinationMesh.Tolerance)
                                    continue;
                                if (distSqrd >= minDistance)
                                    continue;
                                minDistance = distSqrd;
                                indexOfClosestPoint = index;
                            }
                        }
                    }
                    if (indexOfClosestPoint < 0)
                    {
                        //We could not find the point, add it in.						
                        lock (m_destinationMesh)
                        {
                            // The new index is read and the point appended under the mesh lock, so
                            // the index matches the slot the point lands in.
                            indexOfClosestPoint = m_destinationMesh.VertexPoints.Size;
                            m_destinationMesh.VertexPoints.Add(pair.Point);
                        }
                        // Registering the point in the same voxel lets later lookups in this box
                        // find and reuse it.
                        m_grid.AddElementToVoxel(indexOfClosestPoint, bbox, voxel);
                    }

                    //Tell the pair what the point index is.
                    pair.Index = indexOfClosestPoint;
                }
            }
            else
            {
                // A box that spans several voxels locks the whole grid, because the search and the
                // later AddElement touch more than one voxel.
                lock (m_grid)
                {
                    var minDistance = 1.7976931348623158e+307;
                    var indexOfClosestPoint = -1;
                    for (var i = 0; i < m_voxelsInBoxTemp.Size; i++)
                    {
                        var voxel = m_voxelsInBoxTemp[i];
                        if (voxel.m_pElements != null)
                        {
                            foreach (var element in voxel.m_pElements)
                            {
                                if (!bbox.AreDisjoint(element.m_sBBox))
                                {
                                    //Somewhere in this voxel might be the good point, we need to look at it.
                                    var index = element.m_elementIndex;
                                    var possiblePoint = m_destinationMesh.VertexPoints[index];
                                    var distSqrd = possiblePoint.DistanceBetween(pair.Point);
                                    if (distSqrd > m_destinationMesh.Tolerance)
                                        continue;
                                    if (distSqrd >= minDistance)
                                        continue;
                                    minDistance = distSqrd;
                                    indexOfClosestPoint = index;
                                }
                            }
                        }
                    }
                    if (indexOfClosestPoint < 0)
                    {
                        //We could not find the point, add it in.						
                        indexOfClosestPoint = m_destinationMesh.VertexPoints.Size;
                        lock (m_destinationMesh)
                        {
                            m_destinationMesh.VertexPoints.Add(pair.Point);
                        }
                        // AddElement lets the grid place the new entry itself, since the box
                        // crosses voxel borders.
                        m_grid.AddElement(indexOfClosestPoint, bbox);
                    }

                    //Tell the pair what the point index is.
                    pair.Index = indexOfClosestPoint;
                }
            }
        }

        /// <summary>
        /// Finds the closest points between diagonals 1-3 and 2-4 and returns a point on diagonal
        /// 1-3, treating p[0] as the parameter along it. For the square (0,0), (2,0), (2,2), (0,2),
        /// a parameter of 0.5 gives the diagonals' crossing (1,1).
        /// </summary>
        public IwVector3d QuadCenteroid(IwVector3d pnt1, IwVector3d pnt2, IwVector3d pnt3, IwVector3d pnt4)
        {
            var p = new double[3];
            var q = new double[3];
            var r = new double[3];
            int res;
            IwGeometryUtilities.SegmentSegmentClosestPoint(pnt1, pnt3, pnt2, pnt4, m_destinationMesh.Tolerance,
                                                           out res, p, q, r);
            return pnt1 + p[0]*(pnt3 - pnt1);
        }

        /// <summary>
        /// Wraps the four corners as pairs; unlike the triangle overload, resolved vertex indices
        /// are not written back into the indices array.
        /// </summary>
        public void AddQuad(IwTArray<IwVector3d> pnts, IwTArray<int> indices, IwTArray<IwVector3d> norms,
                            IwTArray<int> normIndices)
        {
            var pair1 = new IwPointIndexPair(pnts[0], indices[0], norms[0], normIndices[0]);
            var pair2 = new IwPointIndexPair(pnts[1], indices[1], norms[1], normIndices[1]);
            var pair3 = new IwPointIndexPair(pnts[2], indices[2], norms[2], normIndices[2]);
            var pair4 = new IwPointIndexPair(pnts[3], indices[3], norms[3], normIndices[3]);

            var status = AddQuad(ref pair1, ref pair2, ref pair3, ref pair4);
        }

        /// <summary>
        /// Splits a quad until every edge is within the maximum length; whole pieces end up as
        /// triangles through AddTriangle. Edges are named a = 1-2, b = 2-3, c = 3-4 and d = 4-1,
        /// and each case below recurses on smaller pieces.
        /// </summary>
        public IwStatus AddQuad(ref IwPointIndexPair pair1, ref IwPointIndexPair pair2, ref IwPointIndexPair pair3,
                                ref IwPointIndexPair pair4)
        {
            //Create a triangle out of this face

            //Check for degenerancy
            var pnt1 = pair1.Point;
            var pnt2 = pair2.Point;
            var pnt3 = pair3.Point;
            var pnt4 = pair4.Point;
            // An edge shorter than 1e-12 makes the quad degenerate; it is reported and returned as
            // Error. The callers in this class discard the status, so that piece is left out of
            // the output.
            var a = pnt1.DistanceBetween(pnt2);
            var b = pnt2.DistanceBetween(pnt3);
            var c = pnt3.DistanceBetween(pnt4);
            var d = pnt4.DistanceBetween(pnt1);
            if (a < 1e-12 || b < 1e-12 || c < 1e-12 || d < 1e-12)
            {
                IwAssert.Message(A.ac.ij(28018));
                return IwStatus.Error;
            }
            var sortedArr = new IwTArray<double>();
            sortedArr.Add(a);
            sortedArr.Add(b);
            sortedArr.Add(c);
            sortedArr.Add(d);
            var sortedPairs = new IwTArray<IwPointIndexPair>();
            sortedPairs.Add(pair1);
            sortedPairs.Add(pair2);
            sortedPairs.Add(pair3);
            sortedPairs.Add(pair4);
            // All edges fit: if both diagonals also fit, the quad is cut along diagonal 1-3 into
            // two triangles; otherwise it is fanned into four triangles around its center, so no
            // long diagonal becomes an edge.
            if (a <= m_maxEdgeLength && b <= m_maxEdgeLength && c <= m_maxEdgeLength && d <= m_maxEdgeLength)
            {
                var connectorLength13 = pnt1.DistanceBetween(pnt3);
                var connectorLength24 = pnt2.DistanceBetween(pnt4);
                if (connectorLength13 < m_maxEdgeLength && connectorLength24 < m_maxEdgeLength)
                {
                    var s2 = AddTriangle(ref pair1, ref pair2, ref pair3);
                    var s3 = AddTriangle(ref pair3, ref pair4, ref pair1);
                }
                else
                {
                    var quadCenter = QuadCenteroid(pnt1, pnt2, pnt3, pnt4);
                    var avgNormal = (pair1.Normal + pair2.Normal + pair3.Normal + pair4.Normal)/4.0;
                    var pair5 = new IwPointIndexPair(quadCenter, -1, avgNormal, -1);
                    var s1 = AddTriangle(ref pair1, ref pair2, ref pair5);
                    var s2 = AddTriangle(ref pair2, ref pair3, ref pair5);
                    var s3 = AddTriangle(ref pair3, ref pair4, ref pair5);
                    var s4 = AddTriangle(ref pair4, ref pair1, ref pair5);
                }
                return IwStatus.Success;
            }
            // Only the opposite edges b and d are too long: joining their midpoints cuts the quad
            // into two quads, each with b and d halved.
            if (a <= m_maxEdgeLength && b > m_maxEdgeLength && c <= m_maxEdgeLength && d > m_maxEdgeLength)
            {
                var midB = (pnt2 + pnt3)/2.0;
                var midD = (pnt4 + pnt1)/2.0;
                var normalB = (pair2.Normal + pair3.Normal)/2.0;
                var normalD = (pair4.Normal + pair1.Normal)/2.0;
                var pairB = new IwPointIndexPair(midB, -1, normalB, -1);
                var pairD = new IwPointIndexPair(midD, -1, normalD, -1);
                var s1 = AddQuad(ref pair1, ref pair2, ref pairB, ref pairD);
                var s2 = AddQuad(ref pair3, ref pair4, ref pairD, ref pairB);
                return IwStatus.Success;
            }
            // Only the opposite edges a and c are too long: joining their midpoints gives two
            // quads with a and c halved.
            if (a > m_maxEdgeLength && b <= m_maxEdgeLength && c > m_maxEdgeLength && d <= m_maxEdgeLength)
            {
                var midA = (pnt1 + pnt2)/2.0;
                var midC = (pnt3 + pnt4)/2.0;
                var normalA = (pair1.Normal + pair2.Normal)/2.0;
                var normalC = (pair3.Normal + pair4.Normal)/2.0;
                var pairA = new IwPointIndexPair(midA, -1, normalA, -1);
                var pairC = new IwPointIndexPair(midC, -1, normalC, -1);
                var s1 = AddQuad(ref pair1, ref pairA, ref pairC, ref pair4);
                var s2 = AddQuad(ref pairA, ref pair2, ref pair3, ref pairC);
                return IwStatus.Success;
            }
            // All four edges too long: edge midpoints and the center give four quads. For a square
            // of side 3 with a maximum of 2, each piece has side 1.5 and a diagonal of about 2.12,
            // so each is then fanned into four triangles whose edges are 1.5 and about 1.06.
            if (a > m_maxEdgeLength && b > m_maxEdgeLength && c > m_maxEdgeLength && d > m_maxEdgeLength)
            {
                var center = QuadCenteroid(pnt1, pnt2, pnt3, pnt4);
                var centerNormal = (pair1.Normal + pair2.Normal + pair3.Normal + pair4.Normal)/4.0;
                var midA = (pnt1 + pnt2)/2.0;
                var midB = (pnt2 + pnt3)/2.0;
                var midC = (pnt3 + pnt4)/2.0;
                var midD = (pnt4 + pnt1)/2.0;
                var normalA = (pair1.Normal + pair2.Normal)/2.0;
                var normalB = (pair2.Normal + pair3.Normal)/2.0;
                var normalC = (pair3.Normal + pair4.Normal)/2.0;
                var normalD = (pair4.Normal + pair1.Normal)/2.0;
                var pairB = new IwPointIndexPair(midB, -1, normalB, -1);
                var pairC = new IwPointIndexPair(midC, -1, normalC, -1);
                var pairD = new IwPointIndexPair(midD, -1, normalD, -1);
                var pairA = new IwPointIndexPair(midA, -1, normalA, -1);
                var pairCent = new IwPointIndexPair(center, -1, centerNormal, -1);
                var s1 = AddQuad(ref pairD, ref pair1, ref pairA, ref pairCent);
                var s2 = AddQuad(ref pairA, ref pair2, ref pairB, ref pairCent);
                var s3 = AddQuad(ref pairB, ref pair3, ref pairC, ref pairCent);
                var s4 = AddQuad(ref pairC, ref pair4, ref pairD, ref pairCent);
                return IwStatus.Success;
            }
            // For the remaining patterns, counts the long edges and finds a long edge that follows
            // a short one, wrapping from d back to a through j % 4. With a and b long and c and d
            // short, edge d is short and a is long, so the search starts at 0.
            var numTooHigh = 0;
            var idxToStartSearch = -1;
            for (var j = 1; j <= sortedArr.Size; j++)
            {
                var nextIndex = j%4;
                if (sortedArr[j - 1] >= m_maxEdgeLength)
                {
                    //This is too long, increase our count
                    numTooHigh++;
                }
                if (sortedArr[j - 1] <= m_maxEdgeLength && sortedArr[nextIndex] > m_maxEdgeLength)
                {
                    idxToStartSearch = nextIndex;
                }
            }
            // No long edge after a short edge means no edge is too long here, a pattern the
            // branches above already handle, so it is treated as an error.
            if (idxToStartSearch < 0)
            {
                IwAssert.Fails();
                return IwStatus.Error;
            }
            // Rotating edges and corners by the same amount keeps them aligned; after this the
            // code treats corners 0 to 1 as the first long edge.
            if (idxToStartSearch > 0)
            {
                sortedArr.RotateArray(idxToStartSearch);
                sortedPairs.RotateArray(idxToStartSearch);
            }
            var p1 = sortedPairs[0];
            var p2 = sortedPairs[1];
            var p3 = sortedPairs[2];
            var p4 = sortedPairs[3];
            //Now deal with the options
            if (numTooHigh == 1)
            {
                // One long edge: its midpoint is joined to the nearer of the two far corners,
                // cutting off a triangle and leaving a quad with the long edge halved.
                var midPoint = (p1.Point + p2.Point)/2.0;
                var midNormal = (p1.Normal + p2.Normal)/2.0;
                var midPair = new IwPointIndexPair(midPoint, -1, midNormal, -1);
                if (midPoint.DistanceBetween(sortedPairs[2].Point) < midPoint.DistanceBetween(sortedPairs[3].Point))
                {
                    var s1 = AddTriangle(ref midPair, ref p2, ref p3);
                    var s2 = AddQuad(ref p3, ref p4, ref p1, ref midPair);
                }
                else
                {
                    var s1 = AddTriangle(ref midPair, ref p4, ref p1);
                    var s2 = AddQuad(ref p2, ref p3, ref p4, ref midPair);
                }
                return IwStatus.Success;
            }
            // Two adjacent long edges, p1-p2 and p2-p3: both midpoints are added and the quad
            // becomes four triangles, one of them at corner p2.
            if (numTooHigh == 2)
            {
                var mid12 = (p1.Point + p2.Point)/2.0;
                var norm12 = (p1.Normal + p2.Normal)/2.0;
                var mid23 = (p2.Point + p3.Point)/2.0;
                var norm23 = (p2.Normal + p3.Normal)/2.0;
                var pair12 = new IwPointIndexPair(mid12, -1, norm12, -1);
                var pair23 = new IwPointIndexPair(mid23, -1, norm23, -1);
                var s1 = AddTriangle(ref pair12, ref p2, ref pair23);
                var s2 = AddTriangle(ref pair23, ref p3, ref p4);
                var s3 = AddTriangle(ref pair12, ref pair23, ref p4);
                var s4 = AddTriangle(ref pair12, ref p4, ref p1);
                return IwStatus.Success;
            }
            // Three long edges: joining the midpoints of p1-p2 and p3-p4 gives two quads, each
            // with the long edges halved.
            if (numTooHigh == 3)
            {
                var mid12 = (p1.Point + p2.Point)/2.0;
                var norm12 = (p1.Normal + p2.Normal)/2.0;
                var mid34 = (p3.Point + p4.Point)/2.0;
                var norm34 = (p3.Normal + p4.Normal)/2.0;
                var pair12 = new IwPointIndexPair(mid12, -1, norm12, -1);
                var pair34 = new IwPointIndexPair(mid34, -1, norm34, -1);
                var s1 = AddQuad(ref pair12, ref p2, ref p3, ref pair34);
                var s2 = AddQuad(ref pair34, ref p4, ref p1, ref pair12);
                return IwStatus.Success;
            }
            // Reached if the counted long edges are 0 or 4, which the earlier branches already
            // handle.
            IwAssert.Fails();
            return IwStatus.Error;
        }


        /// <summary>
        /// Adds the triangle as a face if all edges fit; otherwise it splits at edge midpoints and
        /// recurses through AddTriangle and AddQuad. Edges are a = A-B, b = B-C and c = C-A.
        /// </summary>
        public IwStatus AddTriangle(ref IwPointIndexPair pair1, ref IwPointIndexPair pair2, ref IwPointIndexPair pair3)
        {
            //Check for degenerancy
            var pnt1 = pair1.Point;
            var pnt2 = pair2.Point;
            var pnt3 = pair3.Point;
            // An edge under 1e-12 marks the triangle as degenerate; it is reported and nothing is
            // added.
            var a = pnt1.DistanceBetween(pnt2);
            var b = pnt2.DistanceBetween(pnt3);
            var c = pnt3.DistanceBetween(pnt1);
            if (a < 1e-12 || b < 1e-12 || c < 1e-12)
            {
                IwAssert.Message(global::A.ac.ij(28073));
                return IwStatus.Error;
            }

            var A = pair1.Point;
            var B = pair2.Point;
            var C = pair3.Point;
            if (a <= m_maxEdgeLength && b <= m_maxEdgeLength && c <= m_maxEdgeLength)
            {
                // Corners are resolved before taking the mesh lock, because AddPointIntoMesh takes
                // its own voxel, grid and mesh locks.
                AddPointIntoMesh(ref pair1);
                AddPointIntoMesh(ref pair2);
                AddPointIntoMesh(ref pair3);

                // The face count, three vertex indices, three normal indices and the per-face data
                // are appended under one lock, so the parallel per-face arrays stay in step
                // between threads.
                lock (m_destinationMesh)
                {
                    m_destinationMesh.FaceVertexCounts.Add(3);
                    m_destinationMesh.FaceVertexIndicies.Add(pair1.Index);
                    m_destinationMesh.FaceVertexIndicies.Add(pair2.Index);
                    m_destinationMesh.FaceVertexIndicies.Add(pair3.Index);
                    m_destinationMesh.FaceNormalIndicies.Add(pair1.NormalIndex);
                    m_destinationMesh.FaceNormalIndicies.Add(pair2.NormalIndex);
                    m_destinationMesh.FaceNormalIndicies.Add(pair3.NormalIndex);
                    if (OriginalMesh != null)
                    {
                        // Flags are copied from the source face without a size check, while
                        // smoothing groups and material IDs are copied only when the source arrays
                        // reach that face index.
                        m_destinationMesh.FaceBitFlags.Add(OriginalMesh.FaceBitFlags[IwMeshSubdivider.OriginalFaceBeingBuild]);
                        if (OriginalMesh.FaceSmoothingGroups.Size > IwMeshSubdivider.OriginalFaceBeingBuild)
                        {
                            m_destinationMesh.FaceSmoothingGroups.Add(OriginalMesh.FaceSmoothingGroups[IwMeshSubdivider.OriginalFaceBeingBuild]);
                        }
                        if (OriginalMesh.FaceMaterialIDs != null && OriginalMesh.FaceMaterialIDs.Size > IwMeshSubdivider.OriginalFaceBeingBuild)
                        {
                            m_destinationMesh.FaceMaterialIDs.Add(OriginalMesh.FaceMaterialIDs[IwMeshSubdivider.OriginalFaceBeingBuild]);
                        }
                    }
                    else
                    {
                        // Without a source mesh each face still gets a flag entry, keeping
                        // FaceBitFlags the same length as the face list.
                        m_destinationMesh.FaceBitFlags.Add(ListNodeBitFlags.NoBits);
                    }
                }

                return IwStatus.Success;
            }
            // Midpoints and averaged normals for all three edges are computed up front; each case
            // below uses the ones it needs.
            var AB = (A + B)/2.0;
            var BC = (B + C)/2.0;
            var CA = (C + A)/2.0;
            var normAB = (pair1.Normal + pair2.Normal)/2.0;
            var normBC = (pair2.Normal + pair3.Normal)/2.0;
            var normCA = (pair3.Normal + pair1.Normal)/2.0;
            if (a > m_maxEdgeLength && b > m_maxEdgeLength && c > m_maxEdgeLength)
            {
                //All segments must be split into two
                var pairP = new IwPointIndexPair(AB, -1, normAB, -1);
                var pairQ = new IwPointIndexPair(BC, -1, normBC, -1);
                var pairR = new IwPointIndexPair(CA, -1, normCA, -1);
                // When all three edges are too long, the ratio of shortest to longest edge picks
                // the pattern. Edges 3, 3, 3 with a maximum of 2 give 3 > 0.85 x 3, so the
                // triangle is cut into four by its midpoints, each with side 1.5.
                var max = Math.Max(a, Math.Max(b, c));
                var min = Math.Min(a, Math.Min(b, c));
                if (min > max*0.85)
                {
                    var s2 = AddTriangle(ref pair1, ref pairP, ref pairR);
                    var s3 = AddTriangle(ref pair2, ref pairQ, ref pairP);
                    var s4 = AddTriangle(ref pair3, ref pairR, ref pairQ);
                    var s5 = AddTriangle(ref pairP, ref pairQ, ref pairR);
                }
                else
                {
                    if (min < max*3)
                    {
                        //We must pentagonal
                        if (c > a && c > b)
                        {
                            // Less even triangles cut off the two corners at the ends of the
                            // longest edge, here c, leaving a quad at the opposite corner.
                            var s6 = AddTriangle(ref pairQ, ref pair3, ref pairR);
                            var s7 = AddTriangle(ref pairP, ref pairR, ref pair1);
                            var s8 = AddQuad(ref pair2, ref pairQ, ref pairR, ref pairP);
                        }
                        else if (a > b && a > c)
                        {
                            // With a longest, corners A and B are cut off and the quad stays at C.
                            var s9 = AddTriangle(ref pair1, ref pairP, ref pairR);
                            var s10 = AddTriangle(ref pair2, ref pairQ, ref pairP);
                            var s11 = AddQuad(ref pair3, ref pairR, ref pairP, ref pairQ);
                        }
                        else
                        {
                            // With b longest, or on ties, corners B and C are cut off and the quad
                            // stays at A.
                            var s12 = AddTriangle(ref pair2, ref pairQ, ref pairP);
                            var s13 = AddTriangle(ref pair3, ref pairR, ref pairQ);
                            var s14 = AddQuad(ref pair1, ref pairP, ref pairQ, ref pairR);
                        }
                    }
                    else
                    {
                        if (a <= b && a <= c)
                        {
                            var s15 = AddTriangle(ref pairQ, ref pair3, ref pairR);
                            var s16 = AddQuad(ref pair1, ref pair2, ref pairQ, ref pairR);
                        }
                        else if (b < c)
                        {
                            var s17 = AddTriangle(ref pair1, ref pairP, ref pairR);
                            var s18 = AddQuad(ref pair2, ref pair3, ref pairR, ref pairP);
                        }
                        else
                        {
                            var s19 = AddTriangle(ref pair3, ref pairR, ref pairQ);
                            var s20 = AddQuad(ref pair1, ref pair2, ref pairQ, ref pairR);
                        }
                    }
                }
                return IwStatus.Success;
            }
            // The three midpoint-to-midpoint distances are half of c, b and a, and ab2, bc2 and
            // ca2 are the medians to C, A and B.
            var abToCentroid = AB.DistanceBetween(BC);
            var abToOpposingVertex = AB.DistanceBetween(CA);
            var bcToCentroid = BC.DistanceBetween(CA);
            var ab2 = AB.DistanceBetween(C);
            var bc2 = BC.DistanceBetween(A);
            var ca2 = CA.DistanceBetween(B);
            // In a flat triangle the longest edge alone is split: zeroing the other two lengths
            // sends control to the one-edge case. In the a branch, a = 4, b = c = 2.1 give a
            // median to C of about 0.64, under both halves of 1.05, so only a is split.
            if (a > b && a > c)
            {
                if (ab2 < abToOpposingVertex && ab2 < abToCentroid)
                {
                    b = 0;
                    c = 0;
                }
            }
            else if (b > a && b > c)
            {
                if (bc2 < bcToCentroid && bc2 < abToCentroid)
                {
                    a = 0;
                    c = 0;
                }
            }
            else if (c > a && c > b)
            {
                if (ca2 < abToOpposingVertex && ca2 < abToOpposingVertex)
                {
                    a = 0;
                    b = 0;
                }
            }
            // Only A-B is too long: its midpoint joined to C gives two triangles.
            if (a > m_maxEdgeLength && b <= m_maxEdgeLength && c <= m_maxEdgeLength)
            {
                var pairQ = new IwPointIndexPair(AB, -1, normAB, -1);
                var s22 = AddTriangle(ref pair1, ref pairQ, ref pair3);
                var s23 = AddTriangle(ref pair2, ref pair3, ref pairQ);
                return IwStatus.Success;
            }
            // Only B-C is too long: its midpoint joined to A gives two triangles.
            if (a <= m_maxEdgeLength && b > m_maxEdgeLength && c <= m_maxEdgeLength)
            {
                var pairR = new IwPointIndexPair(BC, -1, normBC, -1);
                var s24 = AddTriangle(ref pair2, ref pairR, ref pair1);
                var s25 = AddTriangle(ref pair3, ref pair1, ref pairR);
                return IwStatus.Success;
            }
            // Only C-A is too long: its midpoint joined to B gives two triangles.
            if (a <= m_maxEdgeLength && b <= m_maxEdgeLength && c > m_maxEdgeLength)
            {
                var pairP = new IwPointIndexPair(CA, -1, normCA, -1);
                var s26 = AddTriangle(ref pair3, ref pairP, ref pair2);
                var s27 = AddTriangle(ref pair1, ref pair2, ref pairP);
                return IwStatus.Success;
            }
            // A-B and B-C too long: the corner at B becomes a triangle and the rest a quad with
            // both long edges halved.
            if (a > m_maxEdgeLength && b > m_maxEdgeLength && c <= m_maxEdgeLength)
            {
                var pairQ = new IwPointIndexPair(AB, -1, normAB, -1);
                var pairR = new IwPointIndexPair(BC, -1, normBC, -1);
                var s28 = AddTriangle(ref pairQ, ref pair2, ref pairR);
                var s29 = AddQuad(ref pair1, ref pairQ, ref pairR, ref pair3);
                return IwStatus.Success;
            }
            // A-B and C-A too long: the corner at A becomes a triangle and the rest a quad.
            if (a > m_maxEdgeLength && b <= m_maxEdgeLength && c > m_maxEdgeLength)
            {
                var pairP = new IwPointIndexPair(AB, -1, normAB, -1);
                var pairR = new IwPointIndexPair(CA, -1, normCA, -1);
                var s30 = AddTriangle(ref pair1, ref pairP, ref pairR);
                var s31 = AddQuad(ref pair3, ref pairR, ref pairP, ref pair2);
                return IwStatus.Success;
            }
            // B-C and C-A too long: the corner at C becomes a triangle and the rest a quad.
            if (a <= m_maxEdgeLength && b > m_maxEdgeLength && c > m_maxEdgeLength)
            {
                var pairR = new IwPointIndexPair(BC, -1, normBC, -1);
                var pairP = new IwPointIndexPair(CA, -1, normCA, -1);
                var s32 = AddTriangle(ref pair3, ref pairP, ref pairR);
                var s33 = AddQuad(ref pair1, ref pair2, ref pairR, ref pairP);
                return IwStatus.Success;
            }
            // Every pattern with one or more long edges returns above, so this point is not
            // expected to be reached.
            IwAssert.Fails();
            return IwStatus.Error;
        }

        /// <summary>
        /// Wraps the three corners as pairs and, after subdividing, writes the resolved vertex
        /// indices back into the caller's indices array.
        /// </summary>
        public void AddTriangle(IwTArray<IwVector3d> points, IwTArray<int> indices, IwTArray<IwVector3d> norms,
                                IwTArray<int> normIndices)
        {
            var pair1 = new IwPointIndexPair(points[0], indices[0], norms[0], normIndices[0]);
            var pair2 = new IwPointIndexPair(points[1], indices[1], norms[1], normIndices[1]);
            var pair3 = new IwPointIndexPair(points[2], indices[2], norms[2], normIndices[2]);

            var status = AddTriangle(ref pair1, ref pair2, ref pair3);
            indices[0] = pair1.Index;
            indices[1] = pair2.Index;
            indices[2] = pair3.Index;
        }
    }
}
