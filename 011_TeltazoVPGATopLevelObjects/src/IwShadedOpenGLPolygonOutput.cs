/*
 * Receives tessellation output for B-rep faces and turns it into shaded meshes; it also offers a
 * static helper that builds a tube mesh around a polyline. OutputMesh stores a face's whole mesh
 * in that face's graphics cache on the cache container, together with its texture mapping and the
 * object-to-world placement. OutputPolygon instead appends single triangles and quads to the
 * calling thread's buffers. After all output, CompletedPolygonOutput concatenates those per-thread
 * buffers into one ShadedGraphicsCacheMesh and, when GenerateWireMesh is set, fills an edge mesh.
 * The thread buffers live in a dictionary keyed by thread, which is locked only while a thread
 * finds or creates its entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia.Media;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using SkiaSharp;
using static Teltazo.VPGATopLevelObjects.ConvertColors;

namespace Teltazo.VPGATopLevelObjects
{
    internal class IwShadedOpenGLPolygonOutput : IwPolygonOutputCallback
    {
        IwBrepGraphicsCacheContainer m_cacheOwner;
        IwBrep m_origBrep;
        bool m_generateWireMesh;
        readonly IwTArray<IwMaterialInstance> m_materialInstances;
        readonly IwAxis2Placement m_objectToWorldTransform;
        public IwBrepGraphicsCacheContainer CacheContainer { get => m_cacheOwner; set => m_cacheOwner = value; }
        public IwBrep OriginalBrep { get => m_origBrep; set => m_origBrep = value; }
        public bool GenerateWireMesh { get => m_generateWireMesh; set => m_generateWireMesh = value; }
        public ShadedGraphicsCacheMesh CurrentMesh { get; set; }
        public ScreenSpaceEdgeGCM WireframeMesh { get; set; }
        public bool GenerateNormals { get; set; }
        /// <summary>
        /// This dictionary is shared by all threads. Entries are added under its lock and merged in
        /// CompletedPolygonOutput.
        /// </summary>
        protected Dictionary<Thread, ThreadShadedMeshData> meshDataThreadMap = new Dictionary<Thread, ThreadShadedMeshData>(32);

        public IwShadedOpenGLPolygonOutput(IwBrepGraphicsCacheContainer cacheOwner, IwBrep origBrep,
                                           IwTArray<IwMaterialInstance> materialInstances = null,
                                           IwAxis2Placement? objectToWorldTransform = null)
        {
            m_cacheOwner = cacheOwner;
            m_origBrep = origBrep;
            m_generateWireMesh = false;
            m_materialInstances = materialInstances;
            // Without a placement, the identity is used.
            m_objectToWorldTransform = (objectToWorldTransform ?? IwAxis2Placement.Identity);
        }

        TextureMapping GetTextureMapping(IwFace face)
        {
            // Returns null for a null face, a null material list, an id outside the list or an
            // empty slot. Otherwise it returns that material's texture mapping.
            int matId = face?.MaterialID ?? -1;
            if (m_materialInstances == null || matId < 0 || matId >= m_materialInstances.Size)
                return null;
            return m_materialInstances[matId]?.TextureMapping;
        }

        public override void CompletedPolygonOutput()
        {
            // A new edge mesh is made on each call, and it is filled only when wire output is on.
            WireframeMesh = new ScreenSpaceEdgeGCM(IwColorFromWMColor(Colors.Black), GraphicsCacheObjType.Edges, false);
            IwTArray<IwVector3f> combinedPoints = new IwTArray<IwVector3f>();
            IwTArray<IwVector3f> combinedNormals = new IwTArray<IwVector3f>();

            IwTArray<int> combinedIndices = new IwTArray<int>();
            int currentIndexOffset = 0;

            foreach (ThreadShadedMeshData threadData in meshDataThreadMap.Values)
            {
                IwTArray<int> threadIndBuffer = threadData.indexBuffer;
                for (int i = 0, j = threadIndBuffer.Size; i < j; ++i)
                {
                    // Indices are shifted by the vertex count of the threads merged before. For
                    // example, if the first thread held 10 vertices, index 2 from the second
                    // becomes 12.
                    combinedIndices.Add(threadIndBuffer[i] + currentIndexOffset);
                }
                combinedPoints.Append(threadData.vertexBuffer);
                combinedNormals.Append(threadData.normalBuffer);
                if (m_generateWireMesh)
                    WireframeMesh.Mesh.VBMesh.Vertices.Append(threadData.wireframePoints);

                currentIndexOffset += threadData.vertexBuffer.Size;
            }

            ShaderIBMesh resultMesh = MeshFactory.Instance.CreateMesh(this, MeshPrimitiveType.MeshTriangle, null, false);
            resultMesh.VBMesh.AddUVTriangles(combinedPoints, combinedNormals, null);
            resultMesh.SetIndices(combinedIndices);
            CurrentMesh = new ShadedGraphicsCacheMesh(resultMesh, Global.PlatformSettings.MeshDefaultColor,
                                                      GraphicsCacheObjType.Faces, true);
            if (m_generateWireMesh)
                WireframeMesh.GenerateMesh();
        }

        public ThreadShadedMeshData GetOrCreateMyThreadMeshData()
        {
            ThreadShadedMeshData returnData = null;
            Thread curThread = Thread.CurrentThread;
            lock (meshDataThreadMap)
            {
                if (!meshDataThreadMap.ContainsKey(curThread))
                {
                    returnData = new ThreadShadedMeshData();
                    meshDataThreadMap.Add(curThread, returnData);
                }
                else
                {
                    returnData = meshDataThreadMap[curThread];
                }
            }
            return returnData;
        }

        /// <summary>
        /// Returns null for fewer than two points, a radius under 1e-12, or when every point is
        /// skipped. It builds a ring of 8 vertices around each point, plus an 8-vertex cap at each
        /// end, and triangulates them into a MeshEdge mesh. For example, 2 points give 8 + 16 + 8 =
        /// 32 vertices.
        /// </summary>
        public static ShaderIBMesh MakeScreenSpacePolyline(IwTArray<IwVector3d> points, double radius)
        {
            if (points.Size < 2)
            {
                return null;
            }

            if (radius < 1e-12)
            {
                return null;
            }

            // Points start at the tip of the Y axis and rotate clockwise
            int radialPoints = 8;

            int bufferAlloc =
                (radialPoints * points.Size)        // "Main body"
                + (radialPoints * 2);               // Flat ends

            IwTArray<IwVector3f> vertices = new IwTArray<IwVector3f>();
            IwTArray<IwVector3f> normals = new IwTArray<IwVector3f>();

            vertices.SetSize(bufferAlloc);
            normals.SetSize(bufferAlloc);

            int currentIdx = 0;
            IwVector3d yAxisPlus = new IwVector3d();
            IwVector3d xAxis = new IwVector3d(), yAxis = new IwVector3d(), zAxis = new IwVector3d();
            for (int i = 0; i < points.Size; ++i)
            {
                IwVector3d jHat = points[i];
                IwVector3d kHat = new IwVector3d();
                // The direction at each point is the step in plus the step out, and end points use
                // their one step. For example, for (0,0,0), (1,0,0), (1,1,0) the middle point gets
                // (1,1,0) before unitizing.
                if (i > 0)
                {
                    kHat += jHat - points[i - 1];
                }

                if (i + 1 < points.Size)
                {
                    kHat += points[i + 1] - jHat;
                }
                // A point whose steps sum to a zero direction adds no ring and no cap.
                if (kHat.LengthSquared() < 1e-24)
                {
                    // Short circuit as something is broken,
                    // but nothing that should cause a crash
                    continue;
                }

                kHat.Unitize();

                if (i == 0)
                {
                    kHat.MakeUnitOrthoVectors(null, out xAxis, out yAxis, out zAxis);
                }
                // yAxisPlus carries the last ring's yAxis into the frame for the next point. It
                // starts as a zero vector.
                kHat.MakeUnitOrthoVectors(yAxisPlus, out xAxis, out yAxis, out zAxis);

                yAxisPlus = yAxis;

                IwAxis2Placement transform = new IwAxis2Placement(false);
                // Eight steps of 2π/8, that is 45 degrees each, about xAxis through the point go
                // round the ring.
                double deltaTheta = (Math.PI * 2.0) / radialPoints;

                transform.RotateAboutAxisAtPointDegrees(IwMath.RadiansToDegrees(deltaTheta), jHat, xAxis);

                IwVector3d currentPoint = jHat + (radius * yAxis);

                if (i == 0)
                {
                    // The start cap repeats the first ring's positions, using the reversed
                    // direction as the normal.
                    IwVector3d invVecNorm = -kHat;
                    vertices[currentIdx] = (IwVector3f)currentPoint;
                    normals[currentIdx++] = (IwVector3f)invVecNorm;
                    for (int radStep = 0; radStep < radialPoints - 1; ++radStep)
                    {
                        currentPoint = transform.TransformPoint(currentPoint);
                        vertices[currentIdx] = (IwVector3f)currentPoint;
                        normals[currentIdx++] = (IwVector3f)invVecNorm;
                    }
                }
                currentPoint = jHat + (radius * yAxis);
                vertices[currentIdx] = (IwVector3f)currentPoint;
                // Ring normals are yAxis for the first vertex, then the unit offset of each vertex
                // from the point.
                normals[currentIdx++] = (IwVector3f)yAxis;
                for (int radStep = 0; radStep < radialPoints - 1; ++radStep)
                {
                    currentPoint = transform.TransformPoint(currentPoint);
                    vertices[currentIdx] = (IwVector3f)currentPoint;
                    IwVector3d normalizedPoint = currentPoint - jHat;
                    normalizedPoint.Unitize();
                    normals[currentIdx++] = (IwVector3f)normalizedPoint;
                }

                if (i == points.Size - 1)
                {
                    // The end cap starts from the ring's last rotated position and uses the
                    // forward direction as the normal.
                    vertices[currentIdx] = (IwVector3f)currentPoint;
                    normals[currentIdx++] = (IwVector3f)kHat;
                    for (int radStep = 0; radStep < radialPoints - 1; ++radStep)
                    {
                        currentPoint = transform.TransformPoint(currentPoint);
                        vertices[currentIdx] = (IwVector3f)currentPoint;
                        normals[currentIdx++] = (IwVector3f)kHat;
                    }
                }
            }

            // If every point was skipped, there is nothing to index.
            if (currentIdx == 0)
            {
                return null;
            }

            // Circular ends become 6 tris each (8 points each)
            // There are also 2 * radialPoints triangles per section.
            int faces = (6 * 2) + ((2 * radialPoints) * points.Size) - 1;

            // Number of elements in index buffer.
            int indBufferSize = faces * 3;

            IwTArray<int> indicies = new IwTArray<int>();
            indicies.SetSize(indBufferSize);

            int currentArrIdx = 0;

            // First circular end as a fan of triangles
            for (int radSect = 0; radSect < 6; radSect++)
            {
                // The start cap is a fan from vertex 0 over vertices 1 to 7, giving 6 triangles.
                indicies[currentArrIdx++] = 0;
                indicies[currentArrIdx++] = radSect + 1;
                indicies[currentArrIdx++] = radSect + 2;
            }

            // The rings begin after the 8 start-cap vertices.
            int rowStartIdx = 8;

            for (int pointSpacing = 0; pointSpacing < points.Size - 1; ++pointSpacing)
            {
                for (int i = 0; i < radialPoints; ++i)
                {
                    // Each of the 8 sides between one ring and the next becomes two triangles, and
                    // the modulo wraps side 7 back to the ring's vertex 0.
                    indicies[currentArrIdx++] = rowStartIdx + i;
                    indicies[currentArrIdx++] = rowStartIdx + ((i + 1) % radialPoints);
                    indicies[currentArrIdx++] = rowStartIdx + radialPoints + ((i + 1) % radialPoints);


                    indicies[currentArrIdx++] = rowStartIdx + radialPoints + ((i + 1) % radialPoints);
                    indicies[currentArrIdx++] = rowStartIdx + radialPoints + i;
                    indicies[currentArrIdx++] = rowStartIdx + i;
                }
                rowStartIdx += radialPoints;
            }
            // After the loop, rowStartIdx is at the last ring, and one more step reaches the
            // end-cap vertices. For 2 points that is 8 + 8 + 8 = 24.
            rowStartIdx += radialPoints;

            for (int i = 0; i < radialPoints - 2; ++i)

            {
                // The end cap is a fan of radialPoints - 2 = 6 triangles from its first vertex.
                indicies[currentArrIdx++] = rowStartIdx;
                indicies[currentArrIdx++] = rowStartIdx + i + 1;
                indicies[currentArrIdx++] = rowStartIdx + i + 2;
            }


            ShaderIBMesh meshData = MeshFactory.Instance.CreateMesh(null, MeshPrimitiveType.MeshEdge, null, false);

            meshData.VBMesh.AddEdges(vertices, normals);

            meshData.SetIndices(indicies);

            return meshData;
        }

        public override void OutputMesh(IwTArray<int> rPolygonVertexCounts, IwTArray<int> rPolygonVertexIndices, IwTArray<int> normalIndices, IwTArray<int> textureIndices,
            IwTArray<IwVector3d> rPolygon3DPoints, IwTArray<IwVector3d> rSurfaceNormals, IwTArray<IwVector2d> texturePoints, IwFace face, IwTArray<bool> rEdgeVisibility,
            IwTArray<IwEdgeuse> optEdgeuses = null, IwTArray<IwFace> optPolyFaces = null)
        {
            if (face == null)
                IwAssert.Fails();

            // The face's existing cache is updated when there is one; otherwise a new cache tied
            // to the container is made.
            IwFaceGraphicsCacheAttribute tempCopy = CacheContainer.GetCacheFromFaceID(face.UniqueId);

            if (tempCopy == null)
                tempCopy = new IwFaceGraphicsCacheAttribute(CacheContainer, face.UniqueId);

            TextureMapping texMap = GetTextureMapping(face);

            // The cache keeps texture points as 3D vectors with z = 0.
            IwTArray<IwVector3d> texturePoints3d = texturePoints == null ? null
                : new IwTArray<IwVector3d>(texturePoints.Select(uv => new IwVector3d(uv.x, uv.y, 0.0)));
            // The texture mapping of the face's material and the object-to-world placement are
            // passed in with the mesh data.
            tempCopy.UpdateMesh(rPolygonVertexCounts, rPolygonVertexIndices, rPolygon3DPoints, rSurfaceNormals,
                                texturePoints3d, rEdgeVisibility, optEdgeuses, texMap, m_objectToWorldTransform);
        }

        public override void OutputPolygon(int lPolygonType, int numberOfPoints,
                                           IwVector3d[] aPolygonPoints, IwVector3d[] aPolygonNormals, IwVector2d[] aPolygonUVPoints,
                                           IwSurface surface)
        {
            int points = 0;
            if (lPolygonType == 1) // the tessellator numbers a quadrilateral 1
            {
                points = 4;
            }
            else if (lPolygonType == 0) // and a single triangle 0
            {
                points = 3;
            }
            else
            {
                IwAssert.Fails();
            }

            ThreadShadedMeshData mData = GetOrCreateMyThreadMeshData();
            // Each polygon starts a new group with OffsetIndices, and its indices are written as
            // local numbers from 0 to points-1.
            mData.OffsetIndices();

            for (int i = 0; i < points; ++i)
            {
                // The vertex id passed is the corner number i, and the UV point gets z = 0.
                mData.AddVertex(i, (IwVector3f)aPolygonPoints[i], (IwVector3f)aPolygonNormals[i], new IwVector3f((float)aPolygonUVPoints[i].x, (float)aPolygonUVPoints[i].y, 0.0f));
                mData.AddIndex(i);
            }

            // Make a quad
            if (points == 4)
            {
                // For a quad, the index list becomes 0,1,2,3,0,2, read as triangles 0-1-2 and
                // 3-0-2.
                mData.AddIndex(0);
                mData.AddIndex(2);
            }
        }
    }
}
