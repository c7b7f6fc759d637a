/*
 * Turns cached per-face tessellations of a B-rep into one shaded triangle mesh split by material,
 * and optionally into a screen-space edge mesh. GenerateMeshsFromFGC makes two passes over the
 * visible caches. The first pass sorts them into buckets by material id and counts indices, points
 * and visible edges, so it can record material boundaries and presize the buffers. The second pass
 * writes triangles, vertices and deduplicated edge segments in the same bucket order, while a
 * MeshMapper ties each output triangle to its face id and the edge mesh's mapper ties each segment
 * to its edge id. CompletedPolygonOutput is left empty here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using static Teltazo.VPGATopLevelObjects.ConvertColors;

namespace Teltazo.VPGATopLevelObjects
{
    partial class IwMultiMeshOpenGLPolygonOutput : IwShadedOpenGLPolygonOutput
    {
        double wireChordHeight;

        double wireAngleTol;

        public bool useMultipleMeshes;

        public IwTArray<ShadedGraphicsCacheMesh> meshes;

        public IwTArray<ScreenSpaceEdgeGCM> wireMeshes;

        public IwMultiMeshOpenGLPolygonOutput(IwBrepGraphicsCacheContainer cacheOwner, IwBrep origBrep)
            : base(cacheOwner, origBrep)
        {
        }

        /// <summary>
        /// Both out values are null when fgcArray is empty, and edgeMesh stays null unless
        /// GenerateWireMesh is set. Material instances are read from the object's MaterialInstances
        /// children when that is not null and are passed to the shaded mesh.
        /// </summary>
        public static void GenerateMeshsFromFGC(VPGABrepObject brepObj, IwTArray<IwFaceGraphicsCacheAttribute> fgcArray,
                                            bool GenerateWireMesh, out ShadedGraphicsCacheMesh shadedMesh,
                                            out ScreenSpaceEdgeGCM edgeMesh)
        {
            IwBrep brep = brepObj.Brep;
            IwTArray<IwMaterialInstance> materialInstances = null;
            if (brepObj.MaterialInstances != null)
                materialInstances = brepObj.MaterialInstances.GetChildren<IwMaterialInstance>();

            shadedMesh = null;
            edgeMesh = null;

            // If we don't actually have any data, leave early.
            if (fgcArray.Size == 0)
            {
                return;
            }

            ThreadShadedMeshData meshData = new ThreadShadedMeshData();

            int totalPoints = 0;
            int triFaces = 0;

            int vertIndex = 0, elements = 0, idNum = 0, numPolys = 0;

            MeshMapper mapper = null;

            // Find the largest material index
            IwTArray<IwFace> brepFaces = brep.GetFaces();
            // maxMatId starts at 0, so if every material id is negative only one bucket is made.
            int maxMatId = 0;
            foreach (IwFace face in brepFaces)
            {
                maxMatId = Math.Max(maxMatId, face.MaterialID);
            }

            IwTArray<IwTArray<IwFaceGraphicsCacheAttribute>> sortedFaces = new IwTArray<IwTArray<IwFaceGraphicsCacheAttribute>>();
            // There is one bucket per material id from 0 to maxMatId, and buckets without faces
            // stay null and are skipped later. For example, faces with ids -1 and 2 give three
            // buckets: the -1 face lands in bucket 0 and bucket 1 stays null.
            sortedFaces.SetSize(maxMatId + 1);
            // Put everything as if zero was the material we are interested in.
            sortedFaces[0] = new IwTArray<IwFaceGraphicsCacheAttribute>();
            foreach (IwFaceGraphicsCacheAttribute face in fgcArray)
            {
                // Null and hidden caches are left out of both passes.
                if (face == null || face.m_hidden)
                    continue;

                IwFace obFace = brep.GetFaceFromID(face.m_faceId);

                // Negative material ids fall into bucket 0.
                int matId = Math.Max(0, obFace.MaterialID);
                if (sortedFaces[matId] == null)
                    sortedFaces[matId] = new IwTArray<IwFaceGraphicsCacheAttribute>();

                sortedFaces[matId].Add(face);
            }

            IwTArray<int> matSplitIndicies = new IwTArray<int>();

            foreach (IwTArray<IwFaceGraphicsCacheAttribute> cacheArray in sortedFaces)
            {
                // Before each bucket, the running total of vertex index counts is recorded, and
                // the grand total is appended after the last bucket. For example, buckets holding
                // 30, none and 12 indices give 0, 30, 30, 42.
                matSplitIndicies.Add(idNum);
                if (cacheArray != null)
                {
                    foreach (IwFaceGraphicsCacheAttribute cache in cacheArray)
                    {
                        if (cache != null && !cache.m_hidden)
                        {
                            idNum += cache.m_vertexIndices.Size;
                            totalPoints += cache.m_3DPoints.Size;

                            // Claculate the number of elements in the mesh
                            elements += cache.m_vertexCounts.Size;
                            if (GenerateWireMesh)
                            {
                                // Only visible edge slots are counted here. The second pass also
                                // drops zero-id, very short and already seen edges, so this count
                                // is an upper bound on the wire points added.
                                for (int i = 0, j = cache.m_edgeVisibility.Size; i < j; ++i)
                                {
                                    // Num of lines * 2 = the number of vertices.
                                    if (cache.m_edgeVisibility[i])
                                        vertIndex += 2;
                                }
                            }
                        }
                    }
                }
            }

            matSplitIndicies.Add(idNum);

            // The buffers are sized from the first pass's totals before the second pass fills
            // them.
            meshData.indexBuffer.SetDataSize(idNum);
            meshData.vertexBuffer.SetDataSize(totalPoints);
            meshData.normalBuffer.SetDataSize(totalPoints);
            meshData.uvBuffer.SetDataSize(totalPoints);
            meshData.uniqueIDs.SetDataSize(totalPoints);
            if (GenerateWireMesh)
            {
                meshData.wireframePoints.SetDataSize(vertIndex);
                meshData.edgeIds.SetDataSize(vertIndex / 2);
            }


            // uniqueSet holds the edge ids already emitted by earlier faces. An edge shared by two
            // faces is therefore drawn once, from the first face in bucket order.
            var uniqueSet = new HashSet<int>();



            foreach (IwTArray<IwFaceGraphicsCacheAttribute> faceArray in sortedFaces)
            {
                if (faceArray != null)
                {
                    foreach (IwFaceGraphicsCacheAttribute cache in faceArray)
                    {
                        // meshUnique gathers this face's new edge ids. They join uniqueSet only
                        // after the face is finished, so the check against uniqueSet covers
                        // earlier faces only.
                        HashSet<int> meshUnique = new HashSet<int>();
                        if (cache != null && !cache.m_hidden)
                        {
                            // Calculate the number of triangles needed by the mesh.
                            int numTris = 0;

                            for (int i = 0, j = cache.m_vertexCounts.Size; i < j; i++)
                            {
                                // A triangle adds 1 to numTris and a quad adds 2. Larger counts
                                // add nothing here and reach the assert in the next loop.
                                int curVertCount = cache.m_vertexCounts[i];
                                // Detect triangles and quads
                                if (curVertCount <= 4)
                                {
                                    // Add 1 to numTris since a quad becomes 2 tris
                                    numTris += curVertCount - 2;
                                }
                            }

                            int newMeshCount = numTris;

                            // Faces that yield no triangles add no vertices, indices or edges.
                            if (newMeshCount != 0)
                            {
                                totalPoints += cache.m_3DPoints.Size;
                                triFaces += newMeshCount;
                                if (mapper == null)
                                {
                                    // The mapper is created once, on the first face with
                                    // triangles. Its max mesh id is set to twice the element count
                                    // plus 100.
                                    mapper = new MeshMapper();
                                    mapper.SetMaxMeshId((elements * 2) + 100);
                                }

                                // Add mapping
                                for (int i = 0, j = newMeshCount; i < j; ++i)
                                {
                                    // Triangle numbers run across all faces in output order. For
                                    // example, if 5 triangles came before, a face with one quad
                                    // and one triangle maps numbers 5, 6 and 7 to its face id.
                                    mapper.SetMapping(cache.m_faceId, numPolys + i);
                                }

                                numPolys += newMeshCount;

                                // Offset index buffer because it is new
                                meshData.OffsetIndices();

                                int[] edges = cache.m_edgeIds.DataArray;
                                bool[] vis = cache.m_edgeVisibility.DataArray;
                                int[] verts = cache.m_vertexIndices.DataArray;
                                IwVector3d[] meshVerts = cache.m_3DPoints.DataArray;
                                int meshCount = cache.m_3DPoints.Size;
                                IwVector3d[] meshNorms = cache.m_surfaceNormals.DataArray;
                                IwVector3d[] meshUVs = cache.m_UVPoints.DataArray;

                                // vertIndexTotal is the position of the current polygon's first
                                // entry in this face's vertex index list. It moves on by 3 or 4
                                // per polygon.
                                int vertIndexTotal = 0;
                                for (int i = 0, j = cache.m_vertexCounts.Size; i < j; i++)
                                {
                                    int curVertCount = cache.m_vertexCounts[i];
                                    for (int k = 0; k < curVertCount; k++)
                                    {
                                        int trulyAbsoluteIndex = k + vertIndexTotal;
                                        // An edge slot is kept only when wire output is on, the
                                        // slot is marked visible and it carries a nonzero edge id.
                                        if (GenerateWireMesh && vis[trulyAbsoluteIndex] && edges[trulyAbsoluteIndex] != 0)
                                        {
                                            int vert1 = verts[trulyAbsoluteIndex];
                                            // The last vertex of a polygon closes back to its
                                            // first, so for a quad, slot 3 joins vertex 3 to
                                            // vertex 0.
                                            int vert2 = ((k + 1) % curVertCount == 0) 
                                                        ? verts[vertIndexTotal] 
                                                        : verts[trulyAbsoluteIndex + 1];

                                            IwVector3f vertCord1 = (IwVector3f)meshVerts[vert1];
                                            IwVector3f vertCord2 = (IwVector3f)meshVerts[vert2];
                                            // Segments no longer than 1e-6 times (1 +
                                            // vertCord1.MaxDimension) are dropped. For example,
                                            // with MaxDimension 100 the limit is 1.01e-4.
                                            double countingTolerance = 1e-6 * (1d + vertCord1.MaxDimension);
                                            if (vertCord1.DistanceBetween(vertCord2) > countingTolerance)
                                            {
                                                if (!uniqueSet.Contains(edges[trulyAbsoluteIndex]))
                                                {
                                                    meshUnique.Add(edges[trulyAbsoluteIndex]);
                                                    meshData.wireframePoints.Add(vertCord1);
                                                    meshData.wireframePoints.Add(vertCord2);
                                                    meshData.edgeIds.Add(edges[trulyAbsoluteIndex]);
                                                }
                                            }
                                        }
                                    }

                                    if (curVertCount == 3)
                                    {
                                        meshData.AddIndex(cache.m_vertexIndices[vertIndexTotal++]);
                                        meshData.AddIndex(cache.m_vertexIndices[vertIndexTotal++]);
                                        meshData.AddIndex(cache.m_vertexIndices[vertIndexTotal++]);
                                    }
                                    else if (curVertCount == 4)
                                    {
                                        // A quad a,b,c,d is split along the a-c diagonal into
                                        // triangles a,b,c and a,c,d.
                                        meshData.AddIndex(cache.m_vertexIndices[vertIndexTotal]);
                                        meshData.AddIndex(cache.m_vertexIndices[vertIndexTotal + 1]);
                                        meshData.AddIndex(cache.m_vertexIndices[vertIndexTotal + 2]);

                                        meshData.AddIndex(cache.m_vertexIndices[vertIndexTotal]);
                                        meshData.AddIndex(cache.m_vertexIndices[vertIndexTotal + 2]);
                                        meshData.AddIndex(cache.m_vertexIndices[vertIndexTotal + 3]);
                                        // This moves past all 4
                                        // quad indices.
                                        vertIndexTotal += 4;
                                    }
                                    else
                                    {
                                        IwAssert.Fails();
                                    }
                                }

                                foreach (var loopId in meshUnique)
                                {
                                    uniqueSet.Add(loopId);
                                }

                                for (int i = 0; i < meshCount; i++)
                                {
                                    // Vertices are added in the cache's point order, which the
                                    // local indices above refer to. The UV point goes into the
                                    // last slot of AddVertex, with the face id first.
                                    IwVector3f surfNormal = (IwVector3f)meshNorms[i];
                                    IwVector3d coord = meshUVs[i];
                                    IwVector3f storeNorm = new IwVector3f((float)coord.x, (float)coord.y, (float)coord.z);
                                    meshData.AddVertex(cache.m_faceId, (IwVector3f)meshVerts[i], surfNormal, storeNorm);
                                }
                            }
                        }
                    }
                }
            }

            // matSplitIndicies is passed in with the buffers and carries the per-bucket index
            // boundaries from the first pass.
            ShadedGraphicsCacheMesh cacheMesh = new ShadedGraphicsCacheMesh(materialInstances, matSplitIndicies, meshData.indexBuffer,
                                                                            meshData.vertexBuffer, meshData.normalBuffer,
                                                                            meshData.uvBuffer, Global.PlatformSettings.MeshDefaultColor,
                                                                            GraphicsCacheObjType.Faces, true);

            if (mapper != null)
            {
                // The mapper is sized to the triangle count, at three indices per triangle.
                mapper.MeshIdToUniqueId.SetSize(meshData.indexBuffer.Size/3);

                cacheMesh.Mapper = mapper;
            }


            shadedMesh = cacheMesh;
            if (GenerateWireMesh)
            {
                ScreenSpaceEdgeGCM wireMesh = new ScreenSpaceEdgeGCM(IwColorFromWMColor(Avalonia.Media.Colors.Black),
                                                                     GraphicsCacheObjType.Edges, false);
                wireMesh.Mesh.VBMesh.Vertices.Append(meshData.wireframePoints);
                int wireEdgeCount = meshData.wireframePoints.Size;
                int[] wireEdgeIds = meshData.edgeIds.DataArray;

                // Each pair of wire points is one segment, and segment i/2 maps to the edge id
                // stored for it. For example, 6 points give segments 0 to 2 and a max id of
                // (6-1)/2 = 2.
                wireMesh.Mapper.SetMaxMeshId((wireEdgeCount - 1) / 2);
                for (int i = 0, j = wireEdgeCount; i < j; i += 2)
                {
                    wireMesh.Mapper.SetMapping(wireEdgeIds[i / 2], i/2);
                }

                wireMesh.GenerateMesh();
                edgeMesh = wireMesh;
            }
            meshData.Dispose();
        }

        /// <summary>
        /// This override is empty, so the base class's merge of per-thread buffers does not run for
        /// this type.
        /// </summary>
        public override void CompletedPolygonOutput()
        {
        }
    }
}
