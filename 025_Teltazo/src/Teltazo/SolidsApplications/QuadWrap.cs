/*
 * Defines a grid-cell classification and part of a class that holds the state for wrapping a mesh
 * in grid-aligned quads. That state is the source mesh and grid, per-voxel occupancy and box-type
 * arrays, and the wrapping parameters. Static helpers build a spatial grid from a mesh by putting
 * each face's tolerance-widened bounding box into it, in parallel. Grid elements are matched
 * against boxes by a staged triangle-versus-box test that reads from per-thread buffers. Builders
 * turn a face of a unit cube, mapped onto an extent, into quad or fan faces of a poly brep, and
 * they share coincident vertices through a spatial tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// InitBoxTypes starts every cell at IW_UNKNOWN_BOX, the first member and therefore the enum's
    /// default value.
    /// </summary>
    public enum GridBoxType
    {
        IW_UNKNOWN_BOX,
        IW_INSIDE_BOX,
        IW_OUTSIDE_BOX,
        IW_OVERLAP_BOX,
    }

    // uses dictionary
    public partial class IwQuadWrapWithOccTree
    {
        #region class data members
        // constructor data members
        private IwGrid Grid; // set in constructor
        /// <summary>
        /// Face ids stored as grid elements are looked up in this mesh, and ElementIntersectsExtent
        /// checks them against its face count.
        /// </summary>
        private IwMesh Mesh; // set in constructor
        /// <summary>
        /// Chooses the branch ElementIntersectsExtent takes; the constructor fixes it to
        /// IW_SW_MESH, so grid elements are read as boxed mesh face ids.
        /// </summary>
        private IwQuadWrapContainObjectType ContainObjectType; // set in constructor
        private IwOccTree OccTree;
        private Dictionary<IwPolyFace, IwOccTreeNode> faceNodes = new Dictionary<IwPolyFace, IwOccTreeNode>();

        /// <summary>
        /// Indexed [x, y, z] with the three voxel counts given to InitOccupancyFlags.
        /// </summary>
        private bool[,,] OccupancyFlags;
        /// <summary>
        /// Has the same [x, y, z] shape as OccupancyFlags and is allocated by InitBoxTypes.
        /// </summary>
        private GridBoxType[,,] BoxTypes;
        private IwPolyBrep PolyBrep;
        private double InitialSpanX = 20.0;

        private double InitialSpanY = 20.0;
        private double InitialSpanZ = 2.0;
        private double Mu;
        private double Lamda;
        private double EdgeSize;
        /// <summary>
        /// Taken from the constructor's numberRefinements argument.
        /// </summary>
        private int ExtraSubdivisionLevels;

        // optimization data members
        [ThreadStatic]
        private static IwTArray<IwVector3d> TrianglePointBuffer;
        /// <summary>
        /// Both buffers are per thread, so MeshFaceIntersectsExtent can run on several threads
        /// without sharing them; each new thread sees them as null and they are allocated on first
        /// use.
        /// </summary>
        [ThreadStatic]
        private static IwTArray<IwVector3d> FacePointBuffer;
        #endregion

        #region constructor
        /// <summary>
        /// Only stores its arguments; PolyBrep is left null, and the mesh-mode setting means
        /// intersection tests work on face ids of mesh rather than on poly faces.
        /// </summary>
        public IwQuadWrapWithOccTree(
            IwGrid pGrid,
            IwMesh mesh,
            double edgeSize,
            int numberRefinements,
            double muValue,
            double lamdaValue
        ) : base()
        {
            EdgeSize = edgeSize;
            Grid = pGrid;
            Mesh = mesh;
            ContainObjectType = IwQuadWrapContainObjectType.IW_SW_MESH;
            PolyBrep = null;
            ExtraSubdivisionLevels = numberRefinements;
            Mu = muValue;
            Lamda = lamdaValue;
        }
        #endregion

        #region set arrays
        /// <summary>
        /// Reads only the first three entries of voxelCounts as the x, y and z sizes, and replaces
        /// any earlier array with one that is false in every cell.
        /// </summary>
        private void InitOccupancyFlags(int[] voxelCounts)
        {
            int xSize = voxelCounts[0];
            int ySize = voxelCounts[1];
            int zSize = voxelCounts[2];

            // bool[,,] OccupancyFlags
            OccupancyFlags = new bool[xSize, ySize, zSize];
            for (int i = 0; i < xSize; i++)
            {
                for (int j = 0; j < ySize; j++)
                {
                    for (int k = 0; k < zSize; k++)
                    {
                        OccupancyFlags[i, j, k] = false;
                    }
                }
            }
        }
        /// <summary>
        /// Allocates BoxTypes from the same three counts as InitOccupancyFlags and marks every cell
        /// as unknown, so classification starts from a uniform state.
        /// </summary>
        private void InitBoxTypes(int[] voxelCounts)
        {
            int xSize = voxelCounts[0];
            int ySize = voxelCounts[1];
            int zSize = voxelCounts[2];

            // GridBoxType[,,] BoxTypes
            BoxTypes = new GridBoxType[xSize, ySize, zSize];
            for (int i = 0; i < xSize; i++)
            {
                for (int j = 0; j < ySize; j++)
                {
                    for (int k = 0; k < zSize; k++)
                    {
                        BoxTypes[i, j, k] = GridBoxType.IW_UNKNOWN_BOX;
                    }
                }
            }
        }
        #endregion
        #region input data into grids
        /// <summary>
        /// Registers each listed face under its bounding box, widened by dTolerance, and stores the
        /// face id itself as the element. Faces are split into contiguous index ranges that are
        /// handled in parallel, so pGrid.AddElement is called from several threads at once. Faces
        /// whose bounding box cannot be computed are skipped without notice, and the method returns
        /// success in every case.
        /// </summary>
        public static IwStatus InputMeshFacesIntoGrid(
            IwMesh mesh,
            IwTArray<int> meshFaceIds,
            IwGrid pGrid,
            double dTolerance
        )
        {
            // get faces
            int numFaces = meshFaceIds.Size;

            // process in parallel
            int numThreads = System.Environment.ProcessorCount;
            // Partitioner.Create yields ranges [start, end) of about numFaces / processorCount
            // ids; with 100 faces and 8 processors the chunk size is 12, giving [0,12) through
            // [96,100). Math.Max keeps the chunk size at least 1 when there are fewer faces than
            // processors, and the call needs numFaces to be positive.
            var ret = System.Threading.Tasks.Parallel.ForEach(
                System.Collections.Concurrent.Partitioner.Create(0, numFaces, Math.Max(1, numFaces / numThreads)),
                tpl =>
                {
                    var tlpCore =
                        new
                        {
                            start = tpl.Item1,
                            end = tpl.Item2
                        };

                    for (var i = tlpCore.start; i < tlpCore.end; ++i)
                    {
                        // i indexes the id list, not the mesh, so the caller decides which faces
                        // enter the grid.
                        int meshFaceId = meshFaceIds[i];
                        IwExtent3d extent3d = new IwExtent3d();
                        // A face whose box is unavailable is left out of the grid rather than
                        // stopping the whole pass.
                        if (mesh.GetFaceBoundingBox(meshFaceId, ref extent3d) != IwStatus.IW_SUCCESS)
                            continue;

                        // Widens the box by the absolute tolerance on every side, so a face lying
                        // exactly on a cell boundary still overlaps that cell.
                        extent3d.ExpandAbsolute(dTolerance);

                        pGrid.AddElement(meshFaceId, extent3d);
                    }
                }
            );

            return IwStatus.IW_SUCCESS;
        }
        /// <summary>
        /// Runs sequentially, adding each mesh vertex as its own grid element under a point-sized
        /// box widened by dTolerance; it always returns success.
        /// </summary>
        public static IwStatus InputPolyVerticesIntoGrid(
            IwMesh mesh,
            IwGrid pGrid,
            double dTolerance
        )
        {
            // get vertices
            IwTArray<Teltazo.SolidsSharp.Mesh.IwMeshVertex> vertices = mesh.GetVertices();
            int numVertices = vertices.Size;

            // One extent object serves every vertex; Init clears it before each point is added.
            IwExtent3d extent3d = new IwExtent3d();
            for (int i = 0; i < numVertices; i++)
            {
                IwMeshVertex meshVertex = vertices[i];

                // init the bounding box
                extent3d.Init();
                extent3d.AddPoint3d(meshVertex.Point);
                extent3d.ExpandAbsolute(dTolerance);

                // add it to our grid structure
                pGrid.AddElement(meshVertex, extent3d);
            }

            return IwStatus.IW_SUCCESS;
        }
        /// <summary>
        /// Builds a grid over the mesh's tolerance-widened bounding box with the given voxel counts
        /// and puts every face, ids 0 to NumberOfFaces - 1, into it. The status from the face pass
        /// is not checked, and the new grid is returned through rNewGrid with success.
        /// </summary>
        public IwStatus CreateGridFormMesh(
            IwMesh mesh,
            int[] GridVoxelSizes,
            out IwGrid rNewGrid
        )
        {
            // Gives the out parameter a value before any work is done.
            rNewGrid = null;

            // get the bounding box of the mesh
            IwExtent3d extent3d = mesh.GetOrCalculateBoundingBox(expandByTolerance: true, expandByRelativeTolerance: false);

            // The insertion tolerance scales with model size: a bounding-box diagonal of 100 gives
            // 100 * 1E-12 = 1E-10.
            double tolerance = extent3d.DiagonalVector.Length() * 1E-12;
            IwGrid pGrid = new IwGrid(extent3d, GridVoxelSizes);
            IwTArray<int> meshFaceIds = new IwTArray<int>();

            // input faces
            for (int i = 0; i < mesh.NumberOfFaces; i++)
            {
                meshFaceIds.Add(i);
            }
            IwStatus status = InputMeshFacesIntoGrid(
                mesh,
                meshFaceIds,
                pGrid,
                tolerance
            );

            // rNewGrid only refers to the grid once every face has been inserted.
            rNewGrid = pGrid;
            return IwStatus.IW_SUCCESS;
        }
        #endregion
        #region refinement funtions
        /// <summary>
        /// Maps an offset of 0, 1 or 2 to the position one below, at, or one above cenPosition;
        /// with cenPosition 5 these are 4, 5 and 6. Any other offset returns the absolute index 0,
        /// not a position relative to cenPosition.
        /// </summary>
        private static int OffsetIndex(
            int cenPosition,
            int offSet
        )
        {
            if (offSet == 0)
                return (cenPosition - 1);
            else if (offSet == 1)
                return (cenPosition);
            else if (offSet == 2)
                return (cenPosition + 1);

            return 0;
        }
        /// <summary>
        /// Gathers the face's edges into a recycled array and calls Draw on each one.
        /// </summary>
        private static void DrawFaceEdges(
            IwPolyFace face
        )
        {
            IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.Bin.RecycleArray();
            face.GetPolyEdges(polyEdges);
            for (int i = 0; i < polyEdges.Size; i++)
            {
                polyEdges[i].Draw();
            }
        }
        #region intersect box
        /// <summary>
        /// Decides whether a grid element touches boundingBox according to ContainObjectType. Poly
        /// faces and mesh faces get the exact triangle test. Poly vertices count as touching with
        /// no geometric check. A null element, the enum's default type, or any other element type
        /// gives false.
        /// </summary>
        private bool ElementIntersectsExtent(
            IwGridElement element,
            ref IwExtent3d boundingBox
        )
        {
            // initialize inside flag to false
            bool bIntersects = false;
            object objectPointer = element.GetElement();

            // The enum's zero value is treated as "no object type", so no element can match it.
            if (objectPointer != null && ContainObjectType != default(IwQuadWrapContainObjectType))
            {

                if (ContainObjectType == IwQuadWrapContainObjectType.IW_SW_POLYBREP)
                {
                    if (objectPointer is IwPolyFace)
                    {
                        IwPolyFace face = objectPointer as IwPolyFace;
                        // check if this face intersects any of our boxes
                        if (PolyFaceIntersectsExtent(face, ref boundingBox) == true)
                        {
                            bIntersects = true;
                        }
                    }
                    else if (objectPointer is IwPolyVertex)
                    {
                        bIntersects = true;
                    }
                }
                else if (ContainObjectType == IwQuadWrapContainObjectType.IW_SW_MESH)
                {
                    // The pattern unboxes the stored face id; ids outside 0 to NumberOfFaces - 1
                    // skip the test and fall through to false.
                    if (objectPointer is int faceId && faceId >= 0 && faceId < Mesh.NumberOfFaces)
                    {
                        if (MeshFaceIntersectsExtent(faceId, ref boundingBox) == true)
                            bIntersects = true;
                    }
                    else if (objectPointer is IwPolyVertex)
                    {
                        bIntersects = true;
                    }
                }
            }
            return bIntersects;
        }
        /// <summary>
        /// Tests one mesh face against the extent through TriangleIntersectsExtent. Faces with more
        /// than three points are split into a fan around point 0; a pentagon gives triangles
        /// (0,1,2), (0,2,3) and (0,3,4), and the loop stops at the first one that hits. A face with
        /// fewer than three points gives false.
        /// </summary>
        private bool MeshFaceIntersectsExtent(
            int faceId,
            ref IwExtent3d extent3d
        )
        {
            bool bIntersects = false;

            // Lazy allocation here, not in a field initializer, is what gives each thread its own
            // buffer, because a thread-static field is null on every thread that has not yet set
            // it.
            if (FacePointBuffer == null)
                FacePointBuffer = new IwTArray<IwVector3d>(16);

            if (TrianglePointBuffer == null)
                TrianglePointBuffer = new IwTArray<IwVector3d>();

            Mesh.GetFacePoints(faceId, FacePointBuffer);

            if (FacePointBuffer.Size > 3)
            {
                for (int i = 1; i < FacePointBuffer.Size - 1; i++)
                {
                    // The buffer is cleared before each fan triangle so it holds exactly the three
                    // points TriangleIntersectsExtent requires.
                    TrianglePointBuffer.ReSet();
                    TrianglePointBuffer.Add(FacePointBuffer[0]);
                    TrianglePointBuffer.Add(FacePointBuffer[i]);
                    TrianglePointBuffer.Add(FacePointBuffer[i + 1]);
                    // check if this has contact
                    if (TriangleIntersectsExtent(extent3d, TrianglePointBuffer) == true)
                    {
                        bIntersects = true;
                        break;
                    }
                }
            }
            else if (FacePointBuffer.Size == 3)
            {
                if (TriangleIntersectsExtent(extent3d, FacePointBuffer) == true)
                {
                    bIntersects = true;
                }
            }
            return bIntersects;
        }
        /// <summary>
        /// Only triangular poly faces are tested; a face with any other vertex count returns false
        /// without a geometric check. The vertex positions are copied into a recycled point array
        /// for TriangleIntersectsExtent.
        /// </summary>
        private bool PolyFaceIntersectsExtent(
            IwPolyFace face,
            ref IwExtent3d extent3d
        )
        {
            bool bIntersects = false;

            IwTArray<IwPolyVertex> faceVertices = IwPolyVertex.Bin.RecycleArray();
            IwTArray<IwVector3d> points = IwVector3d.Bin.RecycleArray();
            face.GetPolyVertices(faceVertices);

            int numVertices = faceVertices.Size;
            if (numVertices != 3)
                return bIntersects;

            points.SetSize(numVertices);
            for (int i = 0; i < numVertices; i++)
            {
                points[i] = faceVertices[i].Point;
            }

            // check if this has contact
            if (TriangleIntersectsExtent(extent3d, points) == true)
            {
                bIntersects = true;
            }
            return bIntersects;
        }
        /// <summary>
        /// Finds contact in stages and returns at the first stage that decides it. It rejects when
        /// the triangle's own bounding box is disjoint from the extent. It accepts when a triangle
        /// edge meets the box within the segment, or when a triangle corner lies in the box.
        /// Otherwise it accepts only if the box corners lie on both sides of the triangle's plane
        /// and one of their projections onto that plane falls inside the triangle.
        /// </summary>
        private bool TriangleIntersectsExtent(
            IwExtent3d extent3d,
            IwTArray<IwVector3d> points
        )
        {
            bool bIntersects = false;
            if (points.Size != 3)
                return bIntersects; // should never happen but we should check it anyway
            // define a dummy bounding box
            IwExtent3d dummyBox = new IwExtent3d();
            dummyBox.Init();
            for (int j = 0; j < 3; j++)
            {
                dummyBox.AddPoint3d(points[j]);
            }
            // This cheap overlap check on the triangle's own bounding box avoids all the line and
            // plane work for distant boxes.
            if (extent3d.AreDisjoint(dummyBox) == true)
            {
                return bIntersects; // no intersect
            }
            // check if an edge pierces a triangle
            //
            // test if any of the triangle edges pierce test box
            //
            IwExtent1d range = new IwExtent1d(0.0, 1.0);
            for (int i = 0; i < 3; i++)
            {
                IwVector3d p1 = points[i];
                IwVector3d p2;
                // Wrapping to points[0] when i is 2 closes the triangle, so its three edges are
                // 0-1, 1-2 and 2-0.
                if (i == 2)
                    p2 = points[0];
                else
                    p2 = points[i + 1];
                IwVector3d direction = p2 - p1;

                int ipnt = 0;
                double t1 = 0.0, t2 = 0.0;
                extent3d.IntersectLine(p1, direction, ref ipnt, ref t1, ref t2);
                // ipnt is the number of hits between the infinite line and the box; one hit checks
                // only t1, two hits check both parameters.
                if (ipnt == 1)
                {
                    if (range.ContainsValue(t1) == true)
                    {
                        bIntersects = true;
                        break;
                    }
                }
                else if (ipnt == 2)
                {
                    if (range.ContainsValue(t1) == true || range.ContainsValue(t2) == true)
                    {
                        bIntersects = true;
                        break;
                    }
                }
            }
            if (bIntersects == true)
            {
                return bIntersects; // break here
            }
            // test if box contains any of the triangle points
            IwVector3d tp1 = points[0];
            IwVector3d tp2 = points[1];
            IwVector3d tp3 = points[2];
            // A zero tolerance means a corner counts only if ContainsPoint3d places it in the box
            // with no widening.
            if (
                extent3d.ContainsPoint3d(tp1, 0.0) ||
                extent3d.ContainsPoint3d(tp2, 0.0) ||
                extent3d.ContainsPoint3d(tp3, 0.0)
            )
            {
                bIntersects = true;
                return bIntersects;
            }
            // test if any of the box edges pierce triangle
            // test if the 8 points defining the box lie on both sides of the triangle plane
            IwVector3d normal = (tp2 - tp1) * (tp3 - tp1);
            // The limit applies to the squared length, so it is a length of 1e-12; a shorter
            // normal is reported through IwAssert.Fails and is not unitized.
            if (normal.LengthSquared() > 1.0e-24)
            {
                normal.Unitize();
            }
            else
            {
                IwAssert.Fails();
            }
            IwVector3d pointInPlane = tp1;
            bool bOppositeSide = false;
            IwTArray<IwVector3d> projectedPoints = new IwTArray<IwVector3d>();
            IwVector3d firstVector = new IwVector3d();
            // ivth counts the corners from 1 to 8; the first corner's vector to its projection is
            // the reference for the other seven.
            int ivth = 0;
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    for (int k = 0; k < 2; k++)
                    {
                        ivth += 1;
                        // With 0/1 arguments Evaluate visits the eight corners of the extent.
                        IwVector3d sp = extent3d.Evaluate(i, j, k);
                        IwVector3d projectedPoint = new IwVector3d();
                        IwGeometryUtilities.PointProjectToPlane(sp, pointInPlane, normal, ref projectedPoint);
                        projectedPoints.Add(projectedPoint);
                        IwVector3d connectorVector = projectedPoint - sp;
                        if (ivth == 1)
                        {
                            firstVector = connectorVector;
                        }
                        else
                        {
                            // A negative dot product places the corner on the other side of the
                            // plane from the first corner. For the plane z = 0 and a box from z =
                            // -1 to 1, the vectors are +z and -z, and their dot product is
                            // negative. A corner lying in the plane gives a zero vector and never
                            // counts, and if the first corner lies in the plane every dot product
                            // is zero.
                            if (firstVector.Dot(connectorVector) < 0.0)
                            {
                                bOppositeSide = true;
                            }
                        }
                    }
                }
            }
            // When all corners are on one side, the plane misses the box and so does the triangle.
            if (bOppositeSide == false)
            {
                return bIntersects;
            }
            // Only the projected corners are tested for containment; the barycentric output is not
            // used afterwards.
            for (int m = 0; m < 8; m++)
            {
                IwVector3d point = projectedPoints[m];
                IwVector3d barycentricCoords = new IwVector3d();
                bool bContains = IwGeometryUtilities.IsPointInTriangleFast(tp1, tp2, tp3, point, ref barycentricCoords);
                if (bContains == true)
                {
                    bIntersects = true;
                    break;
                }
            }
            return bIntersects;
        }
        #endregion
        #region intersect box helper functions
        /// <summary>
        /// Writes a closed loop of five unit-cube corners, with the first repeated last, for one
        /// face of the cube. Each loop is ordered so that (p2 - p1) x (p3 - p1) points out of the
        /// cube; for xMax that is (0,1,0) x (0,1,1) = (1,0,0). A direction not listed leaves the
        /// array empty.
        /// </summary>
        private static IwStatus FillBoxFacePoints(
            BoxFaceDirection boxFaceDirection,
            IwTArray<IwVector3d> v8Traversal
            )
        {
            v8Traversal.ReSet();

            switch (boxFaceDirection)
            {
                case BoxFaceDirection.xMax:
                    v8Traversal.Add(new IwVector3d(1.0, 0.0, 0.0));
                    v8Traversal.Add(new IwVector3d(1.0, 1.0, 0.0));
                    v8Traversal.Add(new IwVector3d(1.0, 1.0, 1.0));
                    v8Traversal.Add(new IwVector3d(1.0, 0.0, 1.0));
                    v8Traversal.Add(new IwVector3d(1.0, 0.0, 0.0));
                    break;
                case BoxFaceDirection.xMin:
                    v8Traversal.Add(new IwVector3d(0.0, 0.0, 1.0));
                    v8Traversal.Add(new IwVector3d(0.0, 1.0, 1.0));
                    v8Traversal.Add(new IwVector3d(0.0, 1.0, 0.0));
                    v8Traversal.Add(new IwVector3d(0.0, 0.0, 0.0));
                    v8Traversal.Add(new IwVector3d(0.0, 0.0, 1.0));
                    break;
                case BoxFaceDirection.yMax:
                    v8Traversal.Add(new IwVector3d(0.0, 1.0, 0.0));
                    v8Traversal.Add(new IwVector3d(0.0, 1.0, 1.0));
                    v8Traversal.Add(new IwVector3d(1.0, 1.0, 1.0));
                    v8Traversal.Add(new IwVector3d(1.0, 1.0, 0.0));
                    v8Traversal.Add(new IwVector3d(0.0, 1.0, 0.0));
                    break;
                case BoxFaceDirection.yMin:
                    v8Traversal.Add(new IwVector3d(0.0, 0.0, 0.0));
                    v8Traversal.Add(new IwVector3d(1.0, 0.0, 0.0));
                    v8Traversal.Add(new IwVector3d(1.0, 0.0, 1.0));
                    v8Traversal.Add(new IwVector3d(0.0, 0.0, 1.0));
                    v8Traversal.Add(new IwVector3d(0.0, 0.0, 0.0));
                    break;
                case BoxFaceDirection.zMax:
                    v8Traversal.Add(new IwVector3d(0.0, 0.0, 1.0));
                    v8Traversal.Add(new IwVector3d(1.0, 0.0, 1.0));
                    v8Traversal.Add(new IwVector3d(1.0, 1.0, 1.0));
                    v8Traversal.Add(new IwVector3d(0.0, 1.0, 1.0));
                    v8Traversal.Add(new IwVector3d(0.0, 0.0, 1.0));
                    break;
                case BoxFaceDirection.zMin:
                    v8Traversal.Add(new IwVector3d(0.0, 0.0, 0.0));
                    v8Traversal.Add(new IwVector3d(0.0, 1.0, 0.0));
                    v8Traversal.Add(new IwVector3d(1.0, 1.0, 0.0));
                    v8Traversal.Add(new IwVector3d(1.0, 0.0, 0.0));
                    v8Traversal.Add(new IwVector3d(0.0, 0.0, 0.0));
                    break;
            }
            return IwStatus.IW_SUCCESS;
        }
        /// <summary>
        /// Maps each unit-cube point through extent3d.Evaluate, so the output has the same length
        /// and closed-loop form as the input, but in the extent's coordinates.
        /// </summary>
        private static IwStatus EvaluateExtentPoints(
            IwExtent3d extent3d,
            IwTArray<IwVector3d> traversal,
            IwTArray<IwVector3d> v8Traversal
            )
        {
            v8Traversal.ReSet();
            // traversal has the form {p1, p2, p3, p4, p1}
            int itraversalSize = traversal.Size;
            v8Traversal.SetSize(itraversalSize);
            for (int i = 0; i < itraversalSize; i++)
            {
                IwVector3d shapePoint = traversal[i];
                IwVector3d gridPoint = extent3d.Evaluate(shapePoint.x, shapePoint.y, shapePoint.z);
                v8Traversal[i] = gridPoint;
            }
            return IwStatus.IW_SUCCESS;
        }
        /// <summary>
        /// Builds one four-edge face of the extent's box in polyBrep and returns it through quad.
        /// Corners that coincide with a vertex already in polyVertexTree reuse that vertex. Corners
        /// without a match get the vertex the new edges created, which is then added to the tree,
        /// so later faces of neighbouring boxes share corners instead of duplicating them.
        /// </summary>
        private static IwStatus CreateBoxFace(
            IwPolyBrep polyBrep,
            IwExtent3d extent3d,
            BoxFaceDirection boxFaceDirection,
            IwTree<IwPolyVertex> polyVertexTree,
            out IwPolyFace quad
            )
        {
            quad = null;
            // points/v8Traversal are now in grid coordinates
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> v8Traversal = new IwTArray<IwVector3d>();

            // The unit loop is first filled for the chosen side, then mapped onto the extent; only
            // its first four points are read, because the fifth repeats the first.
            IwStatus status = FillBoxFacePoints(boxFaceDirection, points);
            status = EvaluateExtentPoints(extent3d, points, v8Traversal);

            IwVector3d p1 = v8Traversal[0];
            IwVector3d p2 = v8Traversal[1];
            IwVector3d p3 = v8Traversal[2];
            IwVector3d p4 = v8Traversal[3];

            // compare if a polyVertex is already in this vertex,
            // if so define a pointer to that poly vertex
            double TOL = 1.0e-28;
            IwPolyVertex startVertex = null;
            IwPolyVertex endVertex = null;
            IwPolyVertex firstVertex = null;
            IwPolyVertex lastVertex = null;

            IwTArray<IwPolyVertex> bucket = new IwTArray<IwPolyVertex>();
            // Only vertices stored within this extent are candidates, which keeps the search local
            // to the box.
            polyVertexTree.GetObjectsInBox(extent3d, bucket);
            int bucket_size = bucket.Size;
            for (int i = 0; i < bucket_size; i++)
            {
                IwPolyVertex vertex = bucket[i];
                IwVector3d evaluatedPoint = vertex.Point;
                // Each corner keeps the first matching vertex found in the bucket; a null slot
                // tells AddEdge to create a vertex for that corner.
                if (startVertex == null)
                {
                    if (evaluatedPoint.DistanceBetweenSquared(p1) < TOL)
                        startVertex = vertex;
                }
                if (endVertex == null)
                {
                    if (evaluatedPoint.DistanceBetweenSquared(p2) < TOL)
                        endVertex = vertex;
                }
                if (firstVertex == null)
                {
                    if (evaluatedPoint.DistanceBetweenSquared(p3) < TOL)
                        firstVertex = vertex;
                }
                if (lastVertex == null)
                {
                    if (evaluatedPoint.DistanceBetweenSquared(p4) < TOL)
                        lastVertex = vertex;
                }
            }
            // we need the tolerance because we are going to need it in createpolyvertex call
            double tolerance = polyBrep.Tolerance;

            // create a new polyFace and start the edge loop on that new face
            // top face
            IwPolyFace top = new IwPolyFace(tolerance, polyBrep, null, null);
            IwPolyLoop polyTop;
            top.StartEdgeLoop(out polyTop);
            // polyEdge types in the same order as come about in traversal
            IwPolyEdge polyEdge1 = null;
            IwPolyEdge polyEdge2 = null;
            IwPolyEdge polyEdge3 = null;
            IwPolyEdge polyEdge4 = null;
            IwVector3d aux_tiTange = new IwVector3d();
            IwPolyVertex aux_ipLastVertex = null;
            // The value each AddEdge call leaves in aux_ipLastVertex is passed into the next call,
            // and the edges run p1 to p2 to p3 to p4 and back to p1 in loop order.
            polyTop.AddEdge(tolerance, p1, p2, startVertex, endVertex, polyBrep, ref polyEdge1, ref aux_tiTange, null, ref aux_ipLastVertex);
            polyTop.AddEdge(tolerance, p2, p3, endVertex, firstVertex, polyBrep, ref polyEdge2, ref aux_tiTange, aux_ipLastVertex, ref aux_ipLastVertex);
            polyTop.AddEdge(tolerance, p3, p4, firstVertex, lastVertex, polyBrep, ref polyEdge3, ref aux_tiTange, aux_ipLastVertex, ref aux_ipLastVertex);
            polyTop.AddEdge(tolerance, p4, p1, lastVertex, startVertex, polyBrep, ref polyEdge4, ref aux_tiTange, aux_ipLastVertex, ref aux_ipLastVertex);

            // finish edge loop here
            polyTop.FinishEdgeLoop(polyBrep, aux_tiTange);

            // check whether vertices were null if so create a polyVertex the least we could do is set the start and end vertices
            if (startVertex == null)
            {
                // then create a polyVertex
                startVertex = polyEdge1.StartVertex;
                // Vertices created by the edges are registered as zero-size boxes at their points,
                // so the bucket search of a later call can find them.
                IwExtent3d startExtent3d = new IwExtent3d(startVertex.Point, startVertex.Point);
                polyVertexTree.AddToSpatialTree(startExtent3d, startVertex);
            }
            if (endVertex == null)
            {
                // Each edge starts at its loop corner, so edge 2's start vertex is the one at p2,
                // edge 3's is at p3, and edge 4's is at p4.
                endVertex = polyEdge2.StartVertex;
                IwExtent3d endExtent3d = new IwExtent3d(endVertex.Point, endVertex.Point);
                polyVertexTree.AddToSpatialTree(endExtent3d, endVertex);
            }
            if (firstVertex == null)
            {
                firstVertex = polyEdge3.StartVertex;
                IwExtent3d firstExtent3d = new IwExtent3d(firstVertex.Point, firstVertex.Point);
                polyVertexTree.AddToSpatialTree(firstExtent3d, firstVertex);
            }
            if (lastVertex == null)
            {
                lastVertex = polyEdge4.StartVertex;
                IwExtent3d lastExtent3d = new IwExtent3d(lastVertex.Point, lastVertex.Point);
                polyVertexTree.AddToSpatialTree(lastExtent3d, lastVertex);
            }

            // The normal comes from the first three corners, in the outward-facing order
            // FillBoxFacePoints gives them.
            IwVector3d edge1 = p2 - p1;
            IwVector3d edge2 = p3 - p1;
            IwVector3d normal = edge1 * edge2;
            // A normal of length 1e-12 or less is set on the face without being unitized.
            if (normal.Length() > 1.0e-12)
            {
                normal.Unitize();
            }
            top.SetNormal(normal);
            quad = top;
            return IwStatus.IW_SUCCESS;
        }
        /// <summary>
        /// Maps each box side to the one across from it, for example xMax to xMin; an unlisted
        /// value leaves the xMin default.
        /// </summary>
        private static void GetOppositeFace(
            BoxFaceDirection boxFaceDirection,
            out BoxFaceDirection bfdOpposite
            )
        {
            bfdOpposite = BoxFaceDirection.xMin;

            switch(boxFaceDirection)
            {
                case BoxFaceDirection.xMax:
                    bfdOpposite = BoxFaceDirection.xMin;
                    return;
                case BoxFaceDirection.xMin:
                    bfdOpposite = BoxFaceDirection.xMax;
                    return;
                case BoxFaceDirection.yMax:
                    bfdOpposite = BoxFaceDirection.yMin;
                    return;
                case BoxFaceDirection.yMin:
                    bfdOpposite = BoxFaceDirection.yMax;
                    return;
                case BoxFaceDirection.zMax:
                    bfdOpposite = BoxFaceDirection.zMin;
                    return;
                case BoxFaceDirection.zMin:
                    bfdOpposite = BoxFaceDirection.zMax;
                    return;
            }
        }
        /// <summary>
        /// Averages array[start] through array[end] inclusive, so start 0 and end 3 sums four
        /// points and divides by 4. It needs end &gt;= start; when end is start - 1 the divisor is
        /// zero.
        /// </summary>
        private static IwStatus AverageVector(
            IwTArray<IwVector3d> array,
            int start,
            int end,
            out IwVector3d cPoint
        )
        {
            IwVector3d point = new IwVector3d(0.0, 0.0, 0.0);
            for (int i = start; i <= end; i++)
            {
                point += array[i];
            }
            point /= (double)(end - start + 1);
            cPoint = point;
            return IwStatus.IW_SUCCESS;
        }
        /// <summary>
        /// Makes one poly per edge of the closed unit loop in transversal, joining that edge's
        /// mapped endpoints to cPoint, so the faces fan around cPoint. The edge whose endpoints
        /// equal v8Traversal[0] and v8Traversal[1] under ==, in either order, is skipped. The
        /// method returns IW_FAIL at the first poly that cannot be created, and quads then holds
        /// only the faces made before it.
        /// </summary>
        private static IwStatus CreateBoxFacePolys(
            IwPolyBrep polyBrep,
            IwExtent3d extent3d,
            IwVector3d cPoint,
            IwTArray<IwVector3d> transversal,
            IwTArray<IwVector3d> v8Traversal,
            IwTArray<IwPolyFace> quads
            )
        {
            // quads is cleared first, so it only ever holds faces from this call.
            quads.ReSet();
            // points/v8Traversal are now in grid coordinates
            IwVector3d fPoint = v8Traversal[0];
            IwVector3d lPoint = v8Traversal[1];

            // create a quad
            IwTArray<IwVector3d> points = IwVector3d.Bin.RecycleArray();
            // The same four-slot array is overwritten for each edge; slot 3 repeats slot 0 to
            // close the outline passed to CreatePoly.
            points.SetSize(4);
            for (int i = 0; i < 4; i++)
            {
                IwVector3d cornerPoint1 = transversal[i];
                IwVector3d cornerPoint2 = transversal[i + 1];

                // skip the edge between the first two traversal points
                if ((cornerPoint1 == fPoint) && (cornerPoint2 == lPoint))
                    continue;
                if ((cornerPoint1 == lPoint) && (cornerPoint2 == fPoint))
                    continue;

                // Corner points are in unit-cube coordinates and are mapped onto the extent here,
                // while cPoint is used exactly as given.
                IwVector3d v2a = extent3d.Evaluate(cornerPoint1.x, cornerPoint1.y, cornerPoint1.z);
                IwVector3d v2b = extent3d.Evaluate(cornerPoint2.x, cornerPoint2.y, cornerPoint2.z);

                points[0] = v2a;
                points[1] = cPoint;
                points[2] = v2b;

                // close the polygon
                points[3] = v2a;

                IwPolyFace quadFace = null;
                polyBrep.CreatePoly(null, points, null, ref quadFace);
                if (quadFace == null)
                    return IwStatus.IW_FAIL;

                quads.Add(quadFace);
            }

            return IwStatus.IW_SUCCESS;
        }
        #endregion
        #endregion
    }
}
