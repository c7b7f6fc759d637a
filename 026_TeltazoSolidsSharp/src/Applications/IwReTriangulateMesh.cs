using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Create a new mesh with a given triangle size from original mesh.
/// </summary>
public class IwReTriangulateMesh : IwAObject
{
    #region Constructor / Destructor

    public IwReTriangulateMesh(IwMesh meshToRetriangulate, double triangleSizeAbsolute)
    {
        OriginalMesh = meshToRetriangulate;
        TriangleSizeAbsolute = triangleSizeAbsolute;
    }

    #endregion

    #region Properties
    internal IwMesh OriginalMesh { get; set; }
    internal double TriangleSizeAbsolute { get; set; }
    public IwMesh ResultingMesh { get; set; }

    #endregion

    #region Core Functions

    /// <summary>
    /// Create a new mesh with triangle points if two points surpass triangle size.
    /// and then using the distance field and a point cloud to create the actual new triangle driven mesh.
    /// </summary>
    public void TrianglePointCloudOffsetCreation()
    {
        HiPerfTimer timer = new();
        timer.Start();

        // Subdivision uses half the target size so the point cloud is dense enough for the graph
        // and Voronoi steps to thin back to the full size.
        double triangleSize32 = TriangleSizeAbsolute / 2.0;

        // create more vertex points:
        IwExtent3d bboxMesh = OriginalMesh.GetOrCalculateBoundingBox(true);
        IwMeshSubdivider meshSubdivider = new IwMeshSubdivider(OriginalMesh.VertexPoints, OriginalMesh.NormalVectors, bboxMesh, triangleSize32);
        meshSubdivider.Subdivide(OriginalMesh);

        IwMesh resultMesh = meshSubdivider.GetAndRemoveMesh();
        int vertCount = resultMesh.NumberOfVertices;

        // Later loops index NormalVectors by vertex index, which needs exactly one normal per
        // vertex.
        resultMesh.ConsolidateToOneToOneNormals();

        // create unique normal vectors and let triangle graph use those normals for better differentiation between normals:
        IwTArray<IwVector3d> allTriangleNormals = new IwTArray<IwVector3d>();
        allTriangleNormals.SetSize(resultMesh.NumberOfFaces);
        for (int i = 0; i < resultMesh.NumberOfFaces; i++) // itr through all triangles
        {
            allTriangleNormals[i] = resultMesh.ComputeFaceNormal(i);
        }
        // start with proper topology:
        double totalLength = 0;

        resultMesh.CreateEdgeTopology();
        IwTArray<IwMeshEdge> edges = resultMesh.MeshEdges;
        HashSet<int> sharpEdgeVertices = [];
        foreach (IwMeshEdge edge in edges)
        {
            double length = resultMesh.VertexPoints[edge.startVertex].DistanceBetween(resultMesh.VertexPoints[edge.endVertex]);
            totalLength += length;

            // get triangle normal of given edge face:
            IwVector3d normal0 = allTriangleNormals[edge.faceIndex];

            // check if sharp edge:
            if (edge.radialEdgeIndex > -1)
            {
                IwMeshEdge edge1 = resultMesh.MeshEdges[edge.radialEdgeIndex];
                IwVector3d normal1 = allTriangleNormals[edge1.faceIndex];

                // Adjacent faces bending more than 30 degrees mark both edge vertices as sharp; a
                // vertex only needs to be flagged once, hence the set.
                if (normal0.AngleBetweenInDegrees(normal1) > 30.0)
                {
                    sharpEdgeVertices.Add(edge.startVertex);
                    sharpEdgeVertices.Add(edge.endVertex);
                }
            }
        }

        // Divides by zero edges on an empty mesh; the result is then NaN and feeds the point cloud
        // unchanged.
        double averageEdgeLength = totalLength / resultMesh.MeshEdges.Size;

        IwTArray<IwTArray<IwVector3d>> allVertexNormals = new();
        IwTArray<double> allVertexArea = new();
        for (int i = 0; i < resultMesh.VertexPoints.Size; i++)
        {
            IwVector3d normal = resultMesh.NormalVectors[i];

            IwTArray<IwVector3d> tgtu = new IwTArray<IwVector3d>(1);
            tgtu.Add(normal);
            allVertexNormals.Add(tgtu);

            if (sharpEdgeVertices.Contains(i)) // protect sharp edges from shrinking into each other by using high importance
            {
                // Weight 100 against 1 makes sharp-edge vertices dominate their neighbourhood so
                // opposite sides of a crease are not merged.
                allVertexArea.Add(100);
            }
            else
            {
                allVertexArea.Add(1);
            }
        }

        // create point cloud for all vertex points and normal information:
        IwPointCloud pointCloud = new IwPointCloud(resultMesh.VertexPoints, allVertexNormals, averageEdgeLength, allVertexArea);

        // Neighbours are searched out to 1.5 times the target size, so points just past one
        // triangle length still connect.
        IwAdjacencyMatrix adajcencyMatrix = pointCloud.CreateAdjacencyMatrixProgressive(TriangleSizeAbsolute * 1.5,
            TriangleSizeAbsolute);

        timer.ShowAndReStart("PointCloudOffsetCreation - CreateAdjacencyMatrixUniform");

        adajcencyMatrix.Normals = adajcencyMatrix.ComputeAverageNormals(false);

        timer.ShowAndReStart("PointCloudOffsetCreation - ComputeNormalsFromToVecs");
        adajcencyMatrix.VoronoiTessellation();

        timer.ShowAndReStart("PointCloudOffsetCreation - VoronoiTessellation");

        IwPolyBrep polyBrepResult = adajcencyMatrix.BuildTrianglePolyBrepFromGraph(triangleSize32, OriginalMesh);

        timer.ShowAndReStart("PointCloudOffsetCreation - BuildPolyBrepFromGraph");

        // Collapsed faces have no usable normal, so they are repaired before flipped-face
        // detection, which relies on face normals.
        FixCollapsedTrianglesBySmoothing(polyBrepResult);
        FixFlippedTrianglesBySmoothing(polyBrepResult);

        // Smoothing moved vertices, so normals are recomputed before the mesh is built.
        polyBrepResult.UpdateNormalInformation(polyBrepResult.GetPolyFaces());

        ResultingMesh = polyBrepResult.CreateMeshStructureFromPolyBrep(true, true);
    }

    /// <summary>
    /// Find flipped triangles and move them to average point of connected neighbors
    /// </summary>
    /// <param name="poly"></param>
    internal void FixFlippedTrianglesBySmoothing(IwPolyBrep poly)
    {
        // calculate normals:
        poly.UpdateNormalInformation(null);

        IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
        HashSet<IwPolyVertex> vertices = [];

        int limit = 0;
        while (true)
        {
            limit++;
            // Smoothing can create new flips elsewhere, so the loop is capped at 5 passes instead
            // of running until no flipped edge remains.
            if (limit > 5)
            {
                IwAssert.Fails();
                break;
            }

            IwTArray<IwPolyEdge> allEdges = poly.GetPolyEdges();

            vertices.Clear();
            foreach (IwPolyEdge edge in allEdges)
            {
                if (edge.IsManifold()) // only manifold edges can be flipped (laminar edges don't count).
                {
                    // check if triangle normal of triangles along edges are not pointing in similar direction:
                    IwVector3d normal0 = edge.PolyFace.GetNormal();
                    IwVector3d normal1 = edge.Radial.PolyFace.GetNormal();

                    // A negative dot product alone means more than 90 degrees; the extra 150
                    // degree test limits smoothing to faces folded almost back onto each other.
                    if (normal0.Dot(normal1) < 0)
                    {
                        // angle has to be large as well to actually count:
                        if (normal1.AngleBetweenInDegrees(normal0) > 150)
                        {
                            // fix vertex not part of the triangle by smoothing it:
                            vertices.Add(edge.CCWPolyEdge.EndVertex);
                            // Both faces of the flipped edge are disturbed, so the edge's own
                            // vertices and the two opposite apex vertices are all smoothed; the
                            // set keeps a vertex shared by several flipped edges from being moved
                            // twice in one pass.
                            vertices.Add(edge.StartVertex);
                            vertices.Add(edge.EndVertex);
                            vertices.Add(edge.Radial.CCWPolyEdge.EndVertex);
                        }
                    }
                }
            }

            if (vertices.Count == 0)
            {
                break;
            }

            // laplacian smoothing for specific vertices:
            foreach (IwPolyVertex vertex in vertices)
            {
                if (vertex.IsLaminaVertex())
                {
                    // don't smooth it, causes lots of side effects..
                }
                else
                {
                    vertex.GetStartingPolyEdges(edges);

                    IwVector3d avg = IwVector3d.Zero;
                    foreach (IwPolyEdge edge in edges)
                    {
                        avg += edge.EndPoint;
                    }

                    avg /= edges.Size;

                    // Moving only halfway to the neighbour average damps each pass; with at most 5
                    // passes a vertex closes at most 31/32 of its gap to a fixed neighbour
                    // average.
                    vertex.Point = (avg + vertex.Point) / 2.0;
                }
            }

            // Vertices moved, so face normals are recomputed for the next pass.
            poly.UpdateNormalInformation(null);
        }
    }

    /// <summary>
    /// Find collapsed triangles and smooth a single edge vertex to reduce the edge face by setting the vertex location to the average of connected triangles
    /// </summary>
    /// <param name="poly"></param>
    internal void FixCollapsedTrianglesBySmoothing(IwPolyBrep poly)
    {
        IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();

        // check all faces:
        foreach (IwPolyFace face in poly.GetPolyFaces())
        {
            // An unnormalized normal with squared length below 1e-24 means the face has near-zero
            // area, i.e. its points are nearly collinear or coincident.
            if (face.GetNormal(true).LengthSquared() < 1e-24)
            {
                face.GetPolyEdges(edges);

                double minLength = 1.7976931348623158e+307;
                IwPolyEdge? smoothVertexEdge = null;

                foreach (IwPolyEdge edge in edges)
                {
                    // Each edge is scored by itself plus its clockwise neighbour, which are the
                    // two edges meeting at its start vertex, so the chosen vertex is the one with
                    // the shortest pair of edges.
                    double edgeLength = edge.Length() + edge.CWPolyEdge.Length();
                    if (edgeLength < minLength)
                    {
                        minLength = edgeLength;
                        smoothVertexEdge = edge;
                    }
                }

                // Only reached if the face yields no edges or every score is at least the start
                // value; the face is then left unchanged.
                if (smoothVertexEdge == null)
                {
                    IwAssert.Fails();
                    continue;
                }

                // fix vertex by smoothing it:
                smoothVertexEdge.StartVertex.GetStartingPolyEdges(edges);

                IwVector3d avg = IwVector3d.Zero;
                foreach (IwPolyEdge edge in edges)
                {
                    avg += edge.EndPoint;
                }

                // The start vertex has at least the two edges of this face, so the divisor is
                // never zero here.
                avg /= edges.Size;

                smoothVertexEdge.StartVertex.Point = (avg + smoothVertexEdge.StartPoint) / 2.0;
            }
        }
    }

    #endregion
}
