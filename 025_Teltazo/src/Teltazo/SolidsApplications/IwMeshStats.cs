/*
 * Computes summary measures of a triangle mesh, and an area for each vertex. ComputeMeshStats
 * splits the face indices into ranges that run in parallel. It reads each face's three transformed
 * vertices and adds area, centroid, bounding box and edge lengths into one shared result object
 * under a lock, then turns the sums into averages after the loop. ComputeDualVertexAreas first
 * builds edge topology, then gives each vertex a third of the area of the faces around it. Both
 * methods report elapsed time through a timer.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.IO;
using Teltazo.SolidsSharp.Mesh;
using System.Collections.Concurrent;
using System.Threading.Tasks;


namespace Teltazo.SolidsApplications {
    public class IwMeshStats {


        IwExtent3d _MeshBox = new IwExtent3d();
        public IwExtent3d MeshBox { get { return _MeshBox; } set { _MeshBox = value; } }

        IwVector3d _WeightedCenter = new IwVector3d();
        public IwVector3d WeightedCenter { get { return _WeightedCenter; } set { _WeightedCenter = value; } }

        double _AverageEdgeLength;
        public double AverageEdgeLength { get { return _AverageEdgeLength; } set { _AverageEdgeLength = value; } }

        double _MaximumEdgeLength;
        public double MaximumEdgeLength { get { return _MaximumEdgeLength; } set { _MaximumEdgeLength = value; } }

        double _SurfaceArea;
        public double SurfaceArea { get { return _SurfaceArea; } set { _SurfaceArea = value; } }


        /// <summary>
        /// The result fields start at zero and hold running sums until the parallel loop ends. Only
        /// after that are the average edge length and the weighted center divided down.
        /// </summary>
        public static IwMeshStats ComputeMeshStats(IwMesh mesh) {

            HiPerfTimer otimer = new HiPerfTimer();  otimer.Start();

            IwMeshStats outStats = new IwMeshStats();
            outStats.MeshBox.Init();

            
            IwTArray<IwVector3d> vertexPoints = mesh.VertexPoints;
            IwExtent3d outBox = new IwExtent3d();
            outBox.Init();
            // The box starts empty, and the face loop then adds every
            // transformed face vertex to it.
            outStats.MeshBox = outBox;
            outStats.MaximumEdgeLength = 0.0;
            outStats.AverageEdgeLength = 0.0;
            outStats.SurfaceArea = 0.0;
            outStats.WeightedCenter = IwVector3d.Zero;


            int size = mesh.NumberOfFaces;
            int numcores = Environment.ProcessorCount;
            // The chunk size is faces divided by cores, but at least 1. For example, 10 faces on 4
            // cores gives ranges of 2 faces each. With no faces the loop is skipped.
            if (size > 0)
            Parallel.ForEach(Partitioner.Create(0, size, Math.Max(1, size / numcores)), range => {
            
            // These buffers are created once per range, so no two threads write into the same
            // arrays.
            IwVector3d[] verts = new IwVector3d[3];
            IwVector3d[] norms = new IwVector3d[3];
            for (int i = range.Item1; i < range.Item2; i++)
            {
                mesh.GetTransformedFaceVertices(i, verts, norms);

                // Half the length of the cross product of two edge vectors equals the triangle's
                // area.
                double face_area = (0.5 * IwVector3d.CrossProduct(verts[1] - verts[0], verts[2] - verts[0]).Length);
                IwVector3d cen = ((verts[0] + verts[1] + verts[2]) / 3);

                // The per-face geometry is worked out outside this block. Every write to the
                // shared result happens inside it, one thread at a time.
                lock (outStats)
                {
                outStats.SurfaceArea = outStats.SurfaceArea + face_area;

                // Each face centroid is weighted by the face's area here and is divided by the
                // total area later.
                outStats.WeightedCenter = outStats.WeightedCenter + face_area * cen;

                foreach (IwVector3d vert in verts)
                    outStats.MeshBox.AddPoint3d(vert);

                // All three edges are checked in turn: 0-1, 0-2 and 1-2. An edge shared by two
                // faces is counted once for each face.
                double ael = (verts[0] - verts[1]).Length;
                if (ael > outStats.MaximumEdgeLength)
                    outStats.MaximumEdgeLength = ael;
                outStats.AverageEdgeLength += ael;

                ael = (verts[0] - verts[2]).Length;
                if (ael > outStats.MaximumEdgeLength)
                    outStats.MaximumEdgeLength = ael;
                outStats.AverageEdgeLength += ael;

                ael = (verts[1] - verts[2]).Length;
                if (ael > outStats.MaximumEdgeLength)
                    outStats.MaximumEdgeLength = ael;
                outStats.AverageEdgeLength += ael;
                }
            }

            });

            
            // Each face adds three edges to the sum. For example, 2 faces whose six edge lengths
            // sum to 12 give 12 / 6 = 2.
            outStats.AverageEdgeLength /= (mesh.NumberOfFaces * 3);
            // For example, faces of area 1 and 3 with centroids at x=0 and x=4 give (0 + 12) / 4 =
            // 3.
            outStats.WeightedCenter /= outStats.SurfaceArea;

            otimer.ShowAndReStart(Adjacency.EmbeddedResourceLoader.gt(10468));

            return outStats;
        }


        public static IwTArray<Double> ComputeDualVertexAreas(IwMesh mesh) {
            HiPerfTimer otimer = new HiPerfTimer(); otimer.Start();

            IwTArray<double> outAreas = new IwTArray<double>();
            // Compute Area of the dual triangle for each vertex.
            mesh.CreateEdgeTopology();

            int vertices = mesh.NumberOfVertices;
            // The array is sized before the parallel loop. Each range writes only its own indices,
            // so no lock is needed.
            outAreas.SetSize(vertices);

            int numcores = Environment.ProcessorCount;
            Parallel.ForEach(Partitioner.Create(0, vertices, Math.Max(1, vertices / numcores)), range => {

                for (int i = range.Item1; i < range.Item2; i++)
                {
                    IwVector3d[] verts = new IwVector3d[3];
                    IwVector3d[] norms = new IwVector3d[3];

                    double dualArea = 0.0;
                    IwTopoEntity topoEnt;
                    // The faces returned here are the ones around vertex i, and each of them must
                    // contain i.
                    IwTopoEntArray topoEntVFG = mesh.GetOneRing(0, i, out topoEnt);
                    for (int f = 0; f < topoEntVFG.Count; f++)
                    {

                        int faceId = topoEntVFG[f].Id;
                        mesh.GetTransformedFaceVertices(faceId, verts, norms);
                        // FindVertex gives the slot of vertex i within the face, which is then
                        // used as an index into verts.
                        int rem = (topoEntVFG[f]as IwFace).FindVertex(i);

                        // Offset Vectors from the primary vertex
                        IwVector3d p1 = (verts[0] - verts[rem]);
                        IwVector3d p2 = (verts[1] - verts[rem]);
                        IwVector3d p3 = (verts[2] - verts[rem]);


                        // The offset of the primary vertex from itself is zero, so two of these
                        // three cross products vanish. The third gives the face's full area, so
                        // each face adds exactly its own area.
                        double area = 0.5 * IwVector3d.CrossProduct(p1, p2).Length;
                        dualArea += area;
                        area = 0.5 * IwVector3d.CrossProduct(p1, p3).Length;
                        dualArea += area;
                        area = 0.5 * IwVector3d.CrossProduct(p2, p3).Length;
                        dualArea += area;
                    }
                    // For example, six surrounding faces of area 0.5 each sum to 3.0, and the
                    // vertex gets 3.0 / 3 = 1.0.
                    outAreas[i] = dualArea / 3.0;
                }
            });
        
          otimer.ShowAndReStart(Adjacency.EmbeddedResourceLoader.gt(10501));
          return outAreas;
        }

    }
}
