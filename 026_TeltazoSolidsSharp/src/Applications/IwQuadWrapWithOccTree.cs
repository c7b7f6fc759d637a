/*
 * Builds a spatial grid from a mesh's faces, tests grid elements against axis-aligned boxes, and
 * turns box sides into poly faces for a quad wrap. Grid creation goes from CreateGridFormMesh
 * through InputMeshFacesIntoGrid, which stores each face index under its slightly expanded
 * bounding box. Box tests go from GridElementObjectIntersectWithBox to one of the
 * TriangleFaceBoxIntersect overloads and then to IsBoxTriangleIntersected, chosen by the
 * containment type that the constructor fixes to mesh mode. Face building maps unit-cube loops to
 * real boxes and creates quad or pyramid faces, sharing vertices through a spatial tree. The
 * mesh-index box test reuses two thread-static scratch arrays, one pair per thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using System.Runtime.CompilerServices;

namespace Teltazo.SolidsSharp.Applications;

public partial class IwQuadWrapWithOccTree
{
    private double m_subdivisionAngleDeg = 20.0;
    /// <summary>
    /// Lookup from a poly face to its tree node.
    /// </summary>
    private Dictionary<IwPolyFace, IwOccTreeNode> m_faceToNodeMap = new Dictionary<IwPolyFace, IwOccTreeNode>();
    private double m_edgeDistanceRatio = 20.0;
    private double m_maxProjectionScale = 2.0;
    private IwGrid m_Grid;
    private IwMesh m_mesh;
    private IwQuadWrapContainObjectType m_containObjectType;
    private IwOccTree m_occTree;
    /// <summary>
    /// Per-voxel flags indexed [x, y, z]; allocated and cleared by InitVoxelWithObjectsAddress.
    /// </summary>
    private bool[,,] m_aVoxelWithObjectsAddresses;
    /// <summary>
    /// Per-voxel classification indexed [x, y, z]; allocated by InitVoxelBoxTypes with every cell
    /// set to IW_UNKNOWN_BOX.
    /// </summary>
    private GridBoxType[,,] m_VoxelBoxTypes;
    private IwPolyBrep m_quadWrapBrep;
    private double m_edgeSize;
    private double m_MuValue;
    private double m_LamdaValue;
    private int m_numberRefinements;
    /// <summary>
    /// ThreadStatic initializers only run on the thread that runs the static constructor, so both
    /// scratch arrays start null on other threads and TriangleFaceBoxIntersect(int, ...) creates
    /// them lazily; each thread then reuses its own pair across calls.
    /// </summary>
    [ThreadStatic]
    private static IwTArray<IwVector3d> facePoints_TriangleFaceBoxIntersect = null;
    [ThreadStatic]
    private static IwTArray<IwVector3d> pnts_TriangleFaceBoxIntersect = null;

    /// <summary>
    /// Replaces any earlier array with a new one sized from the first three entries of
    /// GridVoxelSize (x, y, z counts), so the argument needs at least three entries; every cell
    /// ends up false.
    /// </summary>
    private void InitVoxelWithObjectsAddress(int[] GridVoxelSize)
    {
        int VoxelsCountX = GridVoxelSize[0];
        int VoxelsCountY = GridVoxelSize[1];
        int VoxelsCountZ = GridVoxelSize[2];

        m_aVoxelWithObjectsAddresses = new bool[VoxelsCountX, VoxelsCountY, VoxelsCountZ];

        for (int i = 0; i < VoxelsCountX; i++)
        {
            for (int j = 0; j < VoxelsCountY; j++)
            {
                for (int k = 0; k < VoxelsCountZ; k++)
                {
                    m_aVoxelWithObjectsAddresses[i, j, k] = false;
                }
            }
        }
    }

    /// <summary>
    /// Same shape rule as InitVoxelWithObjectsAddress: sizes come from entries 0 to 2, and a fresh
    /// array replaces the old one, so earlier classifications are lost.
    /// </summary>
    private void InitVoxelBoxTypes(int[] GridVoxelSize)
    {
        int VoxelsCountX = GridVoxelSize[0];
        int VoxelsCountY = GridVoxelSize[1];
        int VoxelsCountZ = GridVoxelSize[2];

        m_VoxelBoxTypes = new GridBoxType[VoxelsCountX, VoxelsCountY, VoxelsCountZ];

        for (int i = 0; i < VoxelsCountX; i++)
        {
            for (int j = 0; j < VoxelsCountY; j++)
            {
                for (int k = 0; k < VoxelsCountZ; k++)
                {
                    m_VoxelBoxTypes[i, j, k] = GridBoxType.IW_UNKNOWN_BOX;
                }
            }
        }
    }


    /// <summary>
    /// Only stores its arguments; the containment type is fixed to mesh mode, so
    /// GridElementObjectIntersectWithBox expects grid elements to be int face indices into this
    /// mesh, and the wrap result stays null here.
    /// </summary>
    internal IwQuadWrapWithOccTree(
        IwGrid pGrid,
        IwMesh mesh,
        double edgeSize,
        int numberRefinements,
        double muValue,
        double lamdaValue
    )
    {
        m_edgeSize = edgeSize;
        m_Grid = pGrid;
        m_mesh = mesh;
        m_containObjectType = IwQuadWrapContainObjectType.IW_SW_MESH;
        m_quadWrapBrep = null;
        m_numberRefinements = numberRefinements;
        m_MuValue = muValue;
        m_LamdaValue = lamdaValue;
    }


    /// <summary>
    /// Splits the id list into ranges of max(1, n / processors) ids, e.g. 100 ids on 8 processors
    /// give chunks of 12, so 9 ranges: eight of 12 and one of 4. Each range is handled on a pool
    /// thread, and each id's face bounding box, grown by tolerance on every side, goes into the
    /// grid with the face index as its element. With no ids, Partitioner.Create gets an empty
    /// range, which it rejects with ArgumentOutOfRangeException. The result is Success whenever the
    /// loop finishes.
    /// </summary>
    internal static IwStatus InputMeshFacesIntoGrid(IwMesh mesh, IwTArray<int> meshFaceIds, IwGrid pGrid, double tolerance)
    {
        int numberOfIds = meshFaceIds.Size;
        int processCount = Environment.ProcessorCount;

        var options = Partitioner.Create(0, numberOfIds, Math.Max(1, numberOfIds / processCount));

        Parallel.ForEach(options, range =>
        {
            for (int i = range.Item1; i < range.Item2; i++)
            {
                int currentFaceIndex = meshFaceIds[i];

                IwExtent3d boundingBox = mesh.ComputeFaceBoundingBox(currentFaceIndex);

                boundingBox.ExpandAbsolute(tolerance);

#pragma warning disable CS0618
                pGrid.AddElement(currentFaceIndex, boundingBox);
#pragma warning restore CS0618
            }
        });

        return IwStatus.Success;
    }

    /// <summary>
    /// One extent is reused for all vertices: Init clears it, the single point makes a zero-size
    /// box, and ExpandAbsolute turns it into a cube of half-width tolerance around the vertex
    /// before the vertex object is added as the element.
    /// </summary>
    internal static IwStatus InputPolyVerticesIntoGrid(IwMesh mesh, IwGrid pGrid, double tolerance)
    {
        //
	    // do the same thing for the vertices of the poly brep
        //

        IwTArray<IwMeshVertex> vertexArray = mesh.GetVertices();
        int vertexCount = vertexArray.Size;
        IwExtent3d boundingBox = new IwExtent3d();

        for (int i = 0; i < vertexCount; i++)
        {
            IwMeshVertex vertex = vertexArray[i];

            boundingBox.Init();
            boundingBox.AddPoint3d(vertex.Point);
            boundingBox.ExpandAbsolute(tolerance);
            pGrid.AddElement(vertex, boundingBox);
        }

        return IwStatus.Success;
    }

    
    /// <summary>
    /// The tolerance scales with the model, e.g. a bounding-box diagonal of 10 gives 1e-11, so
    /// faces that only touch a voxel boundary still get registered in it. The grid spans the mesh
    /// bounding box with the given voxel counts, and every face index from 0 to NumberOfFaces - 1
    /// is inserted. This works on the mesh argument, not m_mesh. rNewGrid stays null until the grid
    /// is filled.
    /// </summary>
    internal IwStatus CreateGridFormMesh(IwMesh mesh, int[] GridVoxelSizes, out IwGrid rNewGrid)
    {
        rNewGrid = null;

        IwExtent3d localMeshBoundingBox = mesh.GetOrCalculateBoundingBox(true, false);

        double expandTol = localMeshBoundingBox.DiagonalVector.Length() * 1e-12;

        IwGrid newGrid = new IwGrid(localMeshBoundingBox, GridVoxelSizes);

        //
        // go into the poly brep and put the faces into the grid
        //
        IwTArray<int> inputIndexArray = new IwTArray<int>();

        for (int i = 0; i < mesh.NumberOfFaces; i++)
        {
            inputIndexArray.Add(i);
        }

        InputMeshFacesIntoGrid(mesh, inputIndexArray, newGrid, expandTol);
        rNewGrid = newGrid;

        return IwStatus.Success;
    }

    /// <summary>
    /// Maps a neighbour slot 0, 1, 2 to an offset of -1, 0, +1 around curValue, e.g. (5, 0) gives 4
    /// and (5, 2) gives 6; any other lIndex returns 0, not curValue.
    /// </summary>
    private static int GetAdjVale(int curValue, int lIndex)
    {
        if (lIndex == 0)
        {
            return curValue - 1;
        }
        else if (lIndex == 1)
        {
            return curValue;
        }
        else if (lIndex == 2)
        {
            return curValue + 1;
        }
        return 0;
    }

    /// <summary>
    /// Collects the face's edges into a fresh array and calls Draw on each one in order.
    /// </summary>
    private static void DrawFaceEdges(IwPolyFace pF)
    {
        IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
        pF.GetPolyEdges(polyEdges);

        for (int i = 0; i < polyEdges.Size; i++)
        {
            polyEdges[i].Draw();
        }
    }

    /// <summary>
    /// Returns false for a null element or containment type IW_SW_NONE. In poly-brep mode a face is
    /// tested as a triangle; in mesh mode the element must be an int inside [0, NumberOfFaces)
    /// before its face is tested. In both modes an IwPolyVertex element counts as a hit with no
    /// geometric check.
    /// </summary>
    private bool GridElementObjectIntersectWithBox(IwGridElement gridElement, ref IwExtent3d box)
    {
        bool bReturn = false;
        object gridElementObject = gridElement.GetElement();
        if (gridElementObject != null)
        {
            if (m_containObjectType != IwQuadWrapContainObjectType.IW_SW_NONE)
            {
                if (m_containObjectType == IwQuadWrapContainObjectType.IW_SW_POLYBREP)
                {
                    if (gridElementObject is IwPolyFace face)
                    {
                        if (TriangleFaceBoxIntersect(face, ref box))
                        {
                            bReturn = true;
                        }
                    }
                    else if (gridElementObject is IwPolyVertex)
                    {
                        bReturn = true;
                    }
                }
                else if (m_containObjectType == IwQuadWrapContainObjectType.IW_SW_MESH)
                {
                    if (gridElementObject is int currentMeshFaceIndex && currentMeshFaceIndex >= 0 && currentMeshFaceIndex < m_mesh.NumberOfFaces)
                    {
                        if (TriangleFaceBoxIntersect(currentMeshFaceIndex, ref box))
                        {
                            bReturn = true;
                        }
                    }
                    else if (gridElementObject is IwPolyVertex)
                    {
                        bReturn = true;
                    }
                }
            }
        }
        return bReturn;
    }

    /// <summary>
    /// Reads the face's corners into the per-thread scratch array, so concurrent calls on different
    /// threads never share buffers.
    /// </summary>
    private bool TriangleFaceBoxIntersect(int faceIndex, ref IwExtent3d box)
    {
        bool bReturn = false;
        if (facePoints_TriangleFaceBoxIntersect == null)
        {
            facePoints_TriangleFaceBoxIntersect = new IwTArray<IwVector3d>(16);
        }
        if (pnts_TriangleFaceBoxIntersect == null)
        {
            pnts_TriangleFaceBoxIntersect = new IwTArray<IwVector3d>();
        }

        m_mesh.GetFacePoints(faceIndex, facePoints_TriangleFaceBoxIntersect);
        int numberOfPnts = facePoints_TriangleFaceBoxIntersect.Size;

        //
        // split the face, if needed, into triangles
        //
        if (numberOfPnts > 3)
        {
            for (int i = 1; i < numberOfPnts - 1; i++)
            {
                pnts_TriangleFaceBoxIntersect.ReSet();
                pnts_TriangleFaceBoxIntersect.Add(facePoints_TriangleFaceBoxIntersect[0]);    // first vertex
                pnts_TriangleFaceBoxIntersect.Add(facePoints_TriangleFaceBoxIntersect[i]);    // mid   vertex
                pnts_TriangleFaceBoxIntersect.Add(facePoints_TriangleFaceBoxIntersect[i + 1]); // last  vertex

                if (IsBoxTriangleIntersected(box, pnts_TriangleFaceBoxIntersect))
                {
                    bReturn = true;
                    break;
                }
            }
        }
        else if (numberOfPnts == 3)
        {
            if (IsBoxTriangleIntersected(box, facePoints_TriangleFaceBoxIntersect))
            {
                bReturn = true;
            }
        }

        return bReturn;
    }

    /// <summary>
    /// Unlike the index overload, this one does no fan split: any face whose vertex count is not
    /// exactly 3 returns false. Its arrays are allocated on each call.
    /// </summary>
    private bool TriangleFaceBoxIntersect(IwPolyFace face, ref IwExtent3d box)
    {
        bool bReturn = false;

        IwTArray<IwPolyVertex> vertexPList = new IwTArray<IwPolyVertex>();
        IwTArray<IwVector3d> faceTrianglePoint = new IwTArray<IwVector3d>();

        //
        // get the face points and setup the available triangles
        //
        face.GetPolyVertices(vertexPList);

        int numberOfPnts = vertexPList.Size;

        if (numberOfPnts != 3)
        {
            return bReturn;
        }

        faceTrianglePoint.SetSize(numberOfPnts);

        for (int i = 0; i < numberOfPnts; i++)
        {
            faceTrianglePoint[i] = vertexPList[i].Point;
        }

        //
        // check the intersection of the triangle and the box
        //
        if (IsBoxTriangleIntersected(box, faceTrianglePoint))
        {
            bReturn = true;
        }

        return bReturn;
    }

    /// <summary>
    /// The test runs from cheapest to most costly and returns at the first stage that decides:
    /// bounding boxes disjoint (miss), an edge crossing the box, a triangle corner inside the box,
    /// the triangle's plane not splitting the box corners (miss), and finally a projected box
    /// corner inside the triangle. Input with a point count other than 3 returns false.
    /// </summary>
    private bool IsBoxTriangleIntersected(IwExtent3d box, IwTArray<IwVector3d> triPnts)
    {
        bool bRetValue = false;
        if (triPnts.Size != 3)
        {
            return bRetValue;
        }

        //
        // first check the box/triangle bound box
        //
        IwExtent3d triangleBox = new IwExtent3d();
        triangleBox.Init();

        for (int i = 0; i < 3; i++)
        {
            triangleBox.AddPoint3d(triPnts[i]);
        }

        // If the triangle's own bounding box does not overlap the box, no later stage can find a
        // hit.
        if (box.AreDisjoint(triangleBox))
        {
            return bRetValue;
        }

        //
        // check whether any edge of the triangle passes through the box
        // do this test first, because it is easy
        //


        IwExtent1d standardDomain = new IwExtent1d(0.0, 1.0);

        // Edges run 0 to 1, 1 to 2 and 2 to 0; i == 2 wraps back to corner 0.
        for (int i = 0; i < 3; i++)
        {
            IwVector3d lineStartPnt = triPnts[i];
            IwVector3d lineEndPnt;

            if (i == 2)
            {
                lineEndPnt = triPnts[0];
            }
            else
            {
                lineEndPnt = triPnts[i + 1];
            }

            IwVector3d projectVect = lineEndPnt - lineStartPnt;
            //
            // check the edge intersection with this
            //
            int rIntersectCount = 0;
            double rT1 = 0.0;
            double rT2 = 0.0;

            // The direction is the full edge vector, so a parameter of 0 is the edge start and 1
            // is its end; e.g. rT1 = 0.4 is a box crossing 40% along the edge. Crossings outside
            // the 0 to 1 domain lie on the infinite line, not on the edge.
            box.IntersectLine(lineStartPnt, projectVect, out rIntersectCount, out rT1, out rT2);

            if (rIntersectCount == 1)
            {
                if (standardDomain.ContainsValue(rT1))
                {
                    bRetValue = true;
                    break;
                }
            }
            else if (rIntersectCount == 2)
            {
                if (standardDomain.ContainsValue(rT1) || standardDomain.ContainsValue(rT2))
                {
                    bRetValue = true;
                    break;
                }
            }
        }

        if (bRetValue)
        {
            return bRetValue;
        }

        //
        // the triangle can be completely contained within the box
        //

        IwVector3d triPnt0 = triPnts[0];
        IwVector3d triPnt1 = triPnts[1];
        IwVector3d triPnt2 = triPnts[2];
        // A corner inside the box (zero tolerance) is a hit even when no edge crosses a box face.
        if (box.ContainsPoint3d(triPnt0, 0.0) || box.ContainsPoint3d(triPnt1, 0.0) || box.ContainsPoint3d(triPnt2, 0.0))
        {
            bRetValue = true;
            return bRetValue;
        }

        IwVector3d normalVEctor = triPnt1 - triPnt0;
        IwVector3d normalVEctor_01 = triPnt2 - triPnt0;
        // vpNormal, built from the two edges leaving triPnt0, is the plane normal for the
        // projections below. When its squared length is at most 1e-24 the triangle is treated as
        // degenerate: IwAssert.Fails is called and the normal is used without unitizing.
        IwVector3d vpNormal = normalVEctor * normalVEctor_01;
        if (vpNormal.LengthSquared() > 1e-24)
        {
            vpNormal.Unitize();
        }
        else
        {
            IwAssert.Fails();
        }



        IwVector3d planeStartPnt = triPnt0;

        //
        // project each corner of the box onto the triangle plane
        //
        bool isBoxBiggerThanTri = false;
        IwTArray<IwVector3d> projectBoxPnts = new IwTArray<IwVector3d>();

        IwVector3d firstVect = new IwVector3d();
        int edgeCount = 0;

        // Visits all eight corners through Evaluate with 0 or 1 per axis. Each corner's offset to
        // its projection points toward the plane, so a negative dot product with the first
        // corner's offset means two corners lie on opposite sides. Example: a unit box with the
        // plane z = 0.5 gives offsets (0,0,0.5) and (0,0,-0.5), dot -0.25. A corner lying on the
        // plane gives a zero offset, which never turns the flag on.
        for (int i = 0; i < 2; i++)
        {
            for (int j = 0; j < 2; j++)
            {
                for (int k = 0; k < 2; k++)
                {
                    edgeCount++;
                    IwVector3d boxBoundaryPnt = box.Evaluate(i, j, k);

                    //
                    // project the box point onto the triangle plane
                    //
                    IwVector3d projectPnt;
                    IwGeometryUtilities.PointProjectToPlane(boxBoundaryPnt, planeStartPnt, vpNormal, out projectPnt);
                    projectBoxPnts.Add(projectPnt);

                    //
                    // compare the distance between the projectPnt and boxBoundaryPnt
                    //
                    IwVector3d currentVect = projectPnt - boxBoundaryPnt;
                    if (edgeCount == 1)
                    {
                        firstVect = currentVect;
                    }
                    else
                    {
                        //
                        // a negative dot product with the first vector means the box corners lie on both sides of the plane
                        //
                        double dValue = firstVect.Dot(currentVect);

                        if (dValue < 0.0)
                        {
                            isBoxBiggerThanTri = true;
                        }
                    }
                }
            }
        }

        // All corners on one side means the plane, and so the triangle, misses the box.
        if (!isBoxBiggerThanTri)
        {
            return bRetValue;
        }

        //
        // now check the projected point is in the triangle
        //

        for (int i = 0; i < 8; i++)
        {
            IwVector3d currentBoxPnt = projectBoxPnts[i];

            //
            // test the projected box points one by one to see
            // if they lie in the triangle
            //

            IwVector3d projectPnt;
            bool isPointInTriangle;

            isPointInTriangle = IwGeometryUtilities.IsPointInTriangleFast(triPnt0, triPnt1, triPnt2, currentBoxPnt, out projectPnt);
            if (isPointInTriangle)
            {
                bRetValue = true;
                break;
            }

        }

        return bRetValue;
    }

    /// <summary>
    /// Fills a closed loop of five unit-cube points for the requested side: four corners plus the
    /// first again. Each loop winds counterclockwise seen from outside the cube, e.g. zMax runs
    /// (0,0,1), (1,0,1), (1,1,1), (0,1,1), whose first two edges give a +z normal in
    /// CreatePolyFaceFromBox. An unlisted direction leaves the array empty but still returns
    /// Success.
    /// </summary>
    private static IwStatus GetBoxDomainFacePointsFromFaceDirection(BoxFaceDirection eBFDirection, IwTArray<IwVector3d> rBoxDomFacePnts)
    {
        rBoxDomFacePnts.ReSet();

        switch (eBFDirection)
        {
            case BoxFaceDirection.xMax:
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 0.0, 0.0));
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 1.0, 0.0));
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 1.0, 1.0));
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 0.0, 1.0));
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 0.0, 0.0));
                break;

            case BoxFaceDirection.xMin:
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 0.0, 1.0));
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 1.0, 1.0));
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 1.0, 0.0));
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 0.0, 0.0));
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 0.0, 1.0));
                break;

            case BoxFaceDirection.yMax:
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 1.0, 0.0));
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 1.0, 1.0));
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 1.0, 1.0));
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 1.0, 0.0));
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 1.0, 0.0));
                break;

            case BoxFaceDirection.yMin:
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 0.0, 0.0));
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 0.0, 0.0));
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 0.0, 1.0));
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 0.0, 1.0));
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 0.0, 0.0));
                break;

            case BoxFaceDirection.zMax:
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 0.0, 1.0));
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 0.0, 1.0));
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 1.0, 1.0));
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 1.0, 1.0));
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 0.0, 1.0));
                break;

            case BoxFaceDirection.zMin:
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 0.0, 0.0));
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 1.0, 0.0));
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 1.0, 0.0));
                rBoxDomFacePnts.Add(new IwVector3d(1.0, 0.0, 0.0));
                rBoxDomFacePnts.Add(new IwVector3d(0.0, 0.0, 0.0));
                break;
        }

        return IwStatus.Success;
    }

    /// <summary>
    /// Turns unit-cube coordinates into points on the given box through box.Evaluate, the same map
    /// IsBoxTriangleIntersected uses for corners; the output is resized to match the input and
    /// filled in order.
    /// </summary>
    private static IwStatus ConvertBoxDomainPntsTo3DDomain(IwExtent3d box, IwTArray<IwVector3d> boxDomPnts, IwTArray<IwVector3d> r3DDomPnts)
    {
        r3DDomPnts.ReSet();
        int pntSize = boxDomPnts.Size;
        r3DDomPnts.SetSize(pntSize);

        for (int i = 0; i < pntSize; i++)
        {
            IwVector3d boxDomPnt = boxDomPnts[i];
            IwVector3d boxDomPnt_3D = box.Evaluate(boxDomPnt.x, boxDomPnt.y, boxDomPnt.z);
            r3DDomPnts[i] = boxDomPnt_3D;
        }

        return IwStatus.Success;
    }

    /// <summary>
    /// Builds one quad face on a side of the box. Vertices already in the tree within the box and
    /// within 1e-14 of a corner are reused, so neighbouring boxes that share corners get shared
    /// vertices. Each AddEdge gets the vertex produced by the previous one, so the four edges chain
    /// into one loop. Only the first four loop points are used; the repeated fifth is not read.
    /// Corners that had no match are added to the tree after the loop is finished, so later calls
    /// can find them.
    /// </summary>
    private static IwStatus CreatePolyFaceFromBox(IwPolyBrep brep, IwExtent3d box, BoxFaceDirection boxDir, IwTree<IwPolyVertex> pVertTree, out IwPolyFace rNewFace)
    {
        rNewFace = null;

        IwTArray<IwVector3d> boxDomFacePnts = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> box3DFacePnts = new IwTArray<IwVector3d>();

        GetBoxDomainFacePointsFromFaceDirection(boxDir, boxDomFacePnts);
        ConvertBoxDomainPntsTo3DDomain(box, boxDomFacePnts, box3DFacePnts);

        // make the polybrep face out of these points

        IwVector3d boxPnt0 = box3DFacePnts[0];
        IwVector3d boxPnt1 = box3DFacePnts[1];
        IwVector3d boxPnt2 = box3DFacePnts[2];
        IwVector3d boxPnt3 = box3DFacePnts[3];

        // Compared with squared distances, so this is a distance of 1e-14.
        double btolerance = 1e-14 * 1e-14;
        // some vertices already exist, so check for that first
        IwPolyVertex Pv0 = null;
        IwPolyVertex Pv1 = null;
        IwPolyVertex Pv2 = null;
        IwPolyVertex Pv3 = null;

        IwTArray<IwPolyVertex> resultArray = new IwTArray<IwPolyVertex>();
        pVertTree.GetObjectsInBox(box, resultArray);

        int resultCount = resultArray.Size;
        for (int i = 0; i < resultCount; i++)
        {
            IwPolyVertex Ptest = resultArray[i];
            IwVector3d Vtest = Ptest.Point;
            // Each corner keeps the first match it gets; later matches for an already filled slot
            // are ignored.
            if (Pv0 == null && Vtest.DistanceBetweenSquared(boxPnt0) < btolerance)
            {
                Pv0 = Ptest;
            }
            if (Pv1 == null && Vtest.DistanceBetweenSquared(boxPnt1) < btolerance)
            {
                Pv1 = Ptest;
            }
            if (Pv2 == null && Vtest.DistanceBetweenSquared(boxPnt2) < btolerance)
            {
                Pv2 = Ptest;
            }
            if (Pv3 == null && Vtest.DistanceBetweenSquared(boxPnt3) < btolerance)
            {
                Pv3 = Ptest;
            }
        }

        // start face
        double ben = brep.Tolerance;
        IwPolyFace face = new IwPolyFace(ben, brep, null, null);

        // start loop
        IwPolyLoop loop = null;
        face.StartEdgeLoop(out loop);

        // add edges
        IwPolyEdge Pe0, Pe1, Pe2, Pe3;
        IwVector3d nn = new IwVector3d();
        IwPolyVertex vertex = null; // the last vertex made
        loop.AddEdge(ben, boxPnt0, boxPnt1, Pv0, Pv1, brep, out Pe0, ref nn, null, out vertex);
        loop.AddEdge(ben, boxPnt1, boxPnt2, Pv1, Pv2, brep, out Pe1, ref nn, vertex, out vertex);
        loop.AddEdge(ben, boxPnt2, boxPnt3, Pv2, Pv3, brep, out Pe2, ref nn, vertex, out vertex);
        loop.AddEdge(ben, boxPnt3, boxPnt0, Pv3, Pv0, brep, out Pe3, ref nn, vertex, out vertex);

        // finish it
        loop.FinishEdgeLoop(brep, nn);

        // add any previously nonexisting vertices to the tree
        if (Pv0 == null)
        {
            Pv0 = Pe0.StartVertex;
            IwExtent3d treebox = new IwExtent3d(Pv0.Point, Pv0.Point);
            pVertTree.AddToSpatialTree(treebox, Pv0);
        }
        if (Pv1 == null)
        {
            Pv1 = Pe1.StartVertex;
            IwExtent3d treebox = new IwExtent3d(Pv1.Point, Pv1.Point);
            pVertTree.AddToSpatialTree(treebox, Pv1);
        }
        if (Pv2 == null)
        {
            Pv2 = Pe2.StartVertex;
            IwExtent3d treebox = new IwExtent3d(Pv2.Point, Pv2.Point);
            pVertTree.AddToSpatialTree(treebox, Pv2);
        }
        if (Pv3 == null)
        {
            Pv3 = Pe3.StartVertex;
            IwExtent3d treebox = new IwExtent3d(Pv3.Point, Pv3.Point);
            pVertTree.AddToSpatialTree(treebox, Pv3);
        }

        // finish face
        IwVector3d V0 = boxPnt1 - boxPnt0;
        IwVector3d V1 = boxPnt2 - boxPnt0;
        IwVector3d N = V0 * V1;
        if (N.Length() > 1e-12)
        {
            N.Unitize();
        }
        face.SetNormal(N);

        rNewFace = face;

        return IwStatus.Success;
    }

    /// <summary>
    /// Returns the face on the other side of the box along the same axis, e.g. yMax gives yMin; a
    /// value outside the six listed gives the default xMin.
    /// </summary>
    static void my_GetOppositeDirect(BoxFaceDirection boxDir, out BoxFaceDirection rOppoBoxDir)
    {
        rOppoBoxDir = BoxFaceDirection.xMin;
        switch (boxDir)
        {
            case BoxFaceDirection.xMax:
                rOppoBoxDir = BoxFaceDirection.xMin;
                break;

            case BoxFaceDirection.xMin:
                rOppoBoxDir = BoxFaceDirection.xMax;
                break;

            case BoxFaceDirection.yMax:
                rOppoBoxDir = BoxFaceDirection.yMin;
                break;

            case BoxFaceDirection.yMin:
                rOppoBoxDir = BoxFaceDirection.yMax;
                break;

            case BoxFaceDirection.zMax:
                rOppoBoxDir = BoxFaceDirection.zMin;
                break;

            case BoxFaceDirection.zMin:
                rOppoBoxDir = BoxFaceDirection.zMax;
                break;
        }
    }

    // 
    // Finds the average of the points from startIdx to endIdx inclusive
    // 
    private static IwStatus GetAveragePoint(IwTArray<IwVector3d> points, int startIdx, int endIdx, out IwVector3d rAvgPnt)
    {
        // Sums the inclusive range and divides by its count, e.g. indices 2 to 4 give the sum of
        // three points divided by 3.
        IwVector3d avgPnt = new IwVector3d(0.0, 0.0, 0.0);

        for (int i = startIdx; i <= endIdx; i++)
        {
            avgPnt += points[i];
        }

        avgPnt /= (endIdx - startIdx + 1);

        rAvgPnt = avgPnt;

        return IwStatus.Success;
    }

    #region Brick Domain PolyBrep face creation

    //
    // Creates the triangular side faces of a pyramid from a box face to the pole point
    // -BDBoxDomPnts: box domain point sequence of the box face
    // -skipBoxDomPnts: box domain points of the edge that gets no face
    //
    static IwStatus my_create_pyramid_faces(IwPolyBrep pPolyBrep, IwExtent3d bbox, IwVector3d polePnt,
                                            IwTArray<IwVector3d> BDBoxDomPnts, IwTArray<IwVector3d> skipBoxDomPnts,
                                            IwTArray<IwPolyFace> rNewFs)
    {
        // The skip pair is read first, so skipBoxDomPnts needs two entries, and BDBoxDomPnts needs
        // five because the loop reads i + 1 up to index 4.
        rNewFs.ReSet();
        IwVector3d dMStartPnt = skipBoxDomPnts[0];
        IwVector3d dMEndPnt = skipBoxDomPnts[1];

        IwTArray<IwVector3d> pntsArray = new IwTArray<IwVector3d>(); // this array's size is fixed at 4
        pntsArray.SetSize(4);

        // Walks the four edges of the closed loop and skips the edge that matches the skip pair in
        // either direction, so a matching pair yields three triangles. Example: a zMax loop with
        // skip pair (0,0,1) and (1,0,1) skips the first edge. Matching uses exact vector equality,
        // which works here because the unit-cube coordinates are exactly 0 or 1.
        for (int i = 0; i < 4; i++)
        {
            IwVector3d dMPnt1 = BDBoxDomPnts[i];
            IwVector3d dMPnt2 = BDBoxDomPnts[i + 1];
            if (dMPnt1 == dMStartPnt && dMPnt2 == dMEndPnt)
            {
                continue;
            }

            if (dMPnt1 == dMEndPnt && dMPnt2 == dMStartPnt)
            {
                continue;
            }

            IwVector3d pnt1 = bbox.Evaluate(dMPnt1.x, dMPnt1.y, dMPnt1.z);
            IwVector3d pnt2 = bbox.Evaluate(dMPnt2.x, dMPnt2.y, dMPnt2.z);

            // Each triangle runs edge start, pole, edge end and closes by repeating the start
            // point; the same four-slot array is overwritten for every triangle.
            pntsArray[0] = pnt1;
            pntsArray[1] = polePnt;
            pntsArray[2] = pnt2;
            pntsArray[3] = pnt1;

            IwPolyFace newFace;
            pPolyBrep.CreatePoly(null, pntsArray, null, out newFace);
            // A failed CreatePoly ends the call with Error; faces made before it stay in rNewFs.
            if (newFace == null)
            {
                return IwStatus.Error;
            }
            rNewFs.Add(newFace);
        }

        return IwStatus.Success;
    }
    #endregion
}
