using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Utilities;
using Adjacency;

#pragma warning disable 1591  // No warning for KB document codes

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// This class simply takes a triangle mesh and triangle size and reconstructs a new mesh based off the vertices of the original
    /// triangle that gets a more spine-optimized uniform triangle mesh that is easier to clean up.
    /// </summary>
    public class IwReTriangulateMesh : IwAObject
    {
        /// <summary>
        /// Constructor for the class
        /// </summary>
        /// <param name="meshToRetriangulate">Mesh that we want to retriangulate.</param>
        /// <param name="triangleSizeAbsolute">Absolute size of the final triangles we want to turn into
        /// edges of Quads.</param>
        public IwReTriangulateMesh(IwMesh meshToRetriangulate, double triangleSizeAbsolute)
        {
            OriginalMesh = meshToRetriangulate;
            TriangleSizeAbsolute = triangleSizeAbsolute;
        }

        private IwMesh originalMesh;

        /// <summary>
        /// We gotta have this mesh
        /// </summary>
        public IwMesh OriginalMesh
        {
            get { return this.originalMesh; }
            set { this.originalMesh = value; }
        }

        private double triangleSizeAbsolute;

        /// <summary>
        /// The resulting triangle size, aka the size of the edges of the quads produced afterwards
        /// </summary>
        public double TriangleSizeAbsolute
        {
            get { return this.triangleSizeAbsolute; }
            set { this.triangleSizeAbsolute = value; }
        }

        private IwMesh resultingMesh;

        /// <summary>
        /// Resulting Mesh after you run the algorithm
        /// </summary>
        public IwMesh ResultingMesh
        {
            get { return this.resultingMesh; }
            set { this.resultingMesh = value; }
        }

        /// <summary>
        /// This function creates the resulting mesh, or retriangulates the original mesh.
        /// </summary>
        public void TrianglePointCloudOffsetCreation()
        {
            HiPerfTimer colorfulColorCode = new HiPerfTimer();
            colorfulColorCode.Start();

            // The subdivider targets half the final size, so the source mesh is denser than the
            // remeshed result.
            double triangleSize = this.TriangleSizeAbsolute/2.0;

            IwExtent3d boundingBox = this.OriginalMesh.GetOrCalculateBoundingBox(true, false);
            IwMeshSubdivider subdivider = new IwMeshSubdivider(
                OriginalMesh.VertexPoints, OriginalMesh.NormalVectors, boundingBox, triangleSize);

            //Subdivide the original mesh
            subdivider.Subdivide(this.OriginalMesh);

            //Original object won't be used anymore, so we can simply snag its mesh for our algorithm
            IwMesh subDividedMesh = subdivider.GetAndRemoveMesh();

            //Record before consolidation performs a compress to only include original points and needed STL triangle points
            // for the point cloud offset.
            int vertexPointsSizeBeforeNormalConsolidation = subDividedMesh.NumberOfVertices;
            // The vertex count is taken before consolidation, which can change how many vertices
            // there are.
            subDividedMesh.ConsolidateToOneToOneNormals();


            // Face normals are computed once up front so the edge loop can look them up by face
            // index.
            IwTArray<IwVector3d> faceNormals = new IwTArray<IwVector3d>();
            faceNormals.SetSize(subDividedMesh.NumberOfFaces);

            for (int i = 0; i < subDividedMesh.NumberOfFaces; i++)
            {
                faceNormals[i] = subDividedMesh.ComputeFaceNormal(i);
            }

            // Despite its name, this sums edge lengths; it is divided by the edge count below to
            // give the average edge length.
            double totalBoundingBox = 0;

            //Get All original edgeLengths to get an average edge length of all edges.
            subDividedMesh.CreateEdgeTopology();

            HashSet<int> keepVertices = new HashSet<int>();
            foreach (IwMeshEdge edge in subDividedMesh.MeshEdges)
            {
                double edgeBoundingLength = subDividedMesh.VertexPoints[edge.startVertex]
                    .DistanceBetween(subDividedMesh.VertexPoints[edge.endVertex]);

                totalBoundingBox += edgeBoundingLength;

                IwVector3d thisNormal = faceNormals[edge.faceIndex];
                
                // A radialEdgeIndex of -1 means the edge has no neighbouring face, so it cannot
                // count as a crease.
                if (edge.radialEdgeIndex > -1)
                {
                    IwMeshEdge radialEdge = subDividedMesh.MeshEdges[edge.radialEdgeIndex];
                    IwVector3d radialNormal = faceNormals[radialEdge.faceIndex];

                    double angleBetween = thisNormal.AngleBetweenInDegrees(radialNormal);
                    // Both ends of a crease sharper than 30 degrees are kept as feature vertices.
                    if (angleBetween > 30)
                    {
                        bool addedStart = keepVertices.Add(edge.startVertex);
                        bool addedEnd = keepVertices.Add(edge.endVertex);
                    }
                }
            }

            // If the mesh has no edges, this divides by zero and the average is NaN.
            double averageEdgeLength = totalBoundingBox / subDividedMesh.MeshEdges.Size;

            IwTArray<IwTArray<IwVector3d>> offsetNormalVectors = new IwTArray<IwTArray<IwVector3d>>();
            IwTArray<double> vertexStrength = new IwTArray<double>();

            for (int i = 0; i < subDividedMesh.VertexPoints.Size; i++)
            {
                IwVector3d pointNormal = subDividedMesh.NormalVectors[i];
                IwTArray<IwVector3d> vectorTArray = new IwTArray<IwVector3d>(1);
                vectorTArray.Add(pointNormal);
                offsetNormalVectors.Add(vectorTArray);

                // Crease vertices get strength 100 against 1 for all others, so the remesher
                // weights them far more heavily.
                if (keepVertices.Contains(i))
                {
                    vertexStrength.Add(100);
                }
                else
                {
                    vertexStrength.Add(1);
                }
            }

            PointCloudRemesher repaver =
                new PointCloudRemesher(subDividedMesh.VertexPoints, offsetNormalVectors, averageEdgeLength, vertexStrength);
            
            // The result is built with arguments of 1.5 times and 1 times the absolute triangle
            // size; with a size of 2 these are 3 and 2.
            MeshTopology modifiedPointCloud =
                repaver.pc(this.TriangleSizeAbsolute * 1.5, this.TriangleSizeAbsolute);

            // Compute the average normals again now
            colorfulColorCode.ShowAndReStart(EmbeddedResourceLoader.gt(4192));

            // Normals are recomputed because the point cloud has moved away from the subdivided
            // mesh.
            modifiedPointCloud.Normals = modifiedPointCloud.gn(false);

            colorfulColorCode.ShowAndReStart(EmbeddedResourceLoader.gt(4303));

            modifiedPointCloud.go();
            
            colorfulColorCode.ShowAndReStart(EmbeddedResourceLoader.gt(4406));

            IwPolyBrep newPolyBrep = modifiedPointCloud.gn(triangleSize, OriginalMesh);

            colorfulColorCode.ShowAndReStart(EmbeddedResourceLoader.gt(4499));

            // After Offsetting the polybrep (creating valid poly faces) create a mesh from the polybrep.
            this.FixCollapsedTrianglesBySmoothing(newPolyBrep);
            // Collapsed faces are smoothed first; that smoothing moves vertices, which can flip
            // faces, so the flip pass runs afterwards.
            this.FixFlippedTrianglesBySmoothing(newPolyBrep);

            // Normals must be current before the mesh is built, since both passes moved vertex
            // points.
            newPolyBrep.UpdateNormalInformation(newPolyBrep.GetPolyFaces());
            this.ResultingMesh = newPolyBrep.CreateMeshStructureFromPolyBrep(true, true);
        }

        /// <summary>
        /// This function fixes poly faces that are nearly flipped since our offset and smooth Delaunay could get flipped, especially
        /// with spine-like features. This is a tricky swap in that both neighboring faces must be flipped, or none are fixed, causing
        /// non-manifold topologies
        /// </summary>
        /// <param name="poly"></param>
        public void FixFlippedTrianglesBySmoothing(IwPolyBrep poly)
        {
            // Face normals are refreshed so the first pass compares up-to-date normals.
            poly.UpdateNormalInformation(null);
            IwTArray<IwPolyEdge> polyEdgesAroundVertex = IwPolyEdge.CreateArray();

            HashSet<IwPolyVertex> flippedConsolidatedPolyVertices = new HashSet<IwPolyVertex>();
            int faceFlipIterations = 0;
            while (true)
            {
                faceFlipIterations++;
                // Gives up after five passes, so some flipped faces may remain when this returns.
                if (faceFlipIterations > 5)
                {
                    IwAssert.Fails();
                    return;
                }

                IwTArray<IwPolyEdge> polyEdges = poly.GetPolyEdges();

                // Clear in case we do another pass
                flippedConsolidatedPolyVertices.Clear();

                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    if (polyEdge.IsManifold())
                    {
                        IwVector3d originalNormal = polyEdge.PolyFace.GetNormal();
                        IwVector3d radialNormal = polyEdge.Radial.PolyFace.GetNormal();
                        double dotNormals = originalNormal.Dot(radialNormal);

                        // Only neighbours facing opposite ways are considered, and only if they
                        // are more than 150 degrees apart.
                        if (dotNormals < 0)
                        {
                            double angleBetweenInDegrees =
                                radialNormal.AngleBetweenInDegrees(originalNormal);
                            if (angleBetweenInDegrees > 150)
                            {
                                // Collects all four vertices of the two faces sharing the edge, so
                                // both faces are smoothed together.
                                bool added =
                                    flippedConsolidatedPolyVertices.Add(polyEdge.CCWPolyEdge.EndVertex);
                                bool addedStart = flippedConsolidatedPolyVertices.Add(polyEdge.StartVertex);
                                bool addedEnd = flippedConsolidatedPolyVertices.Add(polyEdge.EndVertex);
                                bool addedRadialStart =
                                    flippedConsolidatedPolyVertices.Add(polyEdge.Radial.CCWPolyEdge.EndVertex);
                            }
                        }
                    }
                }

                if (flippedConsolidatedPolyVertices.Count == 0)
                {
                    break;
                }

                //Smooth Start
                foreach (IwPolyVertex vertex in flippedConsolidatedPolyVertices)
                {
                    // Lamina vertices are left in place so open boundaries do not move.
                    if (vertex.IsLaminaVertex())
                    {
                        continue;
                    }

                    vertex.GetStartingPolyEdges(polyEdgesAroundVertex);
                    IwVector3d offsetPolyVertexPoint = IwVector3d.Zero;
                    foreach (IwPolyEdge polyEdge in polyEdgesAroundVertex)
                    {
                        offsetPolyVertexPoint += polyEdge.EndPoint;
                    }

                    offsetPolyVertexPoint /= polyEdgesAroundVertex.Size;

                    // Moves halfway to the neighbour average. For example, a vertex at 0 with
                    // neighbours averaging 4 moves to 2.
                    offsetPolyVertexPoint = (offsetPolyVertexPoint + vertex.Point)/2.0;

                    vertex.Point = offsetPolyVertexPoint;
                }
                //Smooth End

                // Vertices moved, so face normals are refreshed before the next pass.
                poly.UpdateNormalInformation(null);
            }
        }

        /// <summary>
        /// After offsetting, we will have some triangles that are the result of one or more vertices merging
        /// together. This function extends that algorithm and pulls the three triangles around that split up
        /// and smooths the area out to help prevent any issues that arise from these types of poly faces, even
        /// though they are not completely invalid, but hard to test the bounds of.
        /// </summary>
        /// <param name="poly"></param>
        public void FixCollapsedTrianglesBySmoothing(IwPolyBrep poly)
        {
            IwTArray<IwPolyEdge> polyEdgesAroundVertex = IwPolyEdge.CreateArray();
            foreach (IwPolyFace face in poly.GetPolyFaces())
            {
                // A near-zero raw normal means the face has almost no area and has collapsed.
                if (face.GetNormal(true).LengthSquared() < 1e-24)
                {
                    face.GetPolyEdges(polyEdgesAroundVertex);

                    // Starts the search with a value near the largest double, so any real edge
                    // pair is shorter.
                    double shortestEdgeLength = 1.7976931348623158e+307;
                    IwPolyEdge shortestPolyEdgePair = null;

                    foreach (IwPolyEdge polyEdge in polyEdgesAroundVertex)
                    {
                        //Determine which is the shortest polyEdge
                        //pair to move
                        double edgePairLength = polyEdge.Length() + polyEdge.CWPolyEdge.Length();
                        if (edgePairLength < shortestEdgeLength)
                        {
                            shortestEdgeLength = edgePairLength;
                            shortestPolyEdgePair = polyEdge;
                        }
                    }

                    // This stays null only if the face has no edges, or every edge pair length is
                    // NaN or not smaller than the start value.
                    if (shortestPolyEdgePair == null)
                    {
                        IwAssert.Fails();
                    }
                    else
                    {
                        //Smooth Start
                        shortestPolyEdgePair.StartVertex.GetStartingPolyEdges(polyEdgesAroundVertex);
                        IwVector3d offsetPolyVertexPoint = IwVector3d.Zero;
                        foreach (IwPolyEdge polyEdge in polyEdgesAroundVertex)
                        {
                            offsetPolyVertexPoint += polyEdge.EndPoint;
                        }

                        offsetPolyVertexPoint /= polyEdgesAroundVertex.Size;

                        // The start vertex moves halfway toward the average of its neighbours, the
                        // same rule as in the flip fix.
                        offsetPolyVertexPoint = (offsetPolyVertexPoint + shortestPolyEdgePair.StartPoint)/2.0;

                        shortestPolyEdgePair.StartVertex.Point = offsetPolyVertexPoint;
                        //Smooth End
                    }
                }
            }
        }
    }
}
