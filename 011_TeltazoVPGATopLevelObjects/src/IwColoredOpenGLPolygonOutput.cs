/*
 * Collects line-segment geometry from tessellation callbacks into per-thread buffers and merges
 * them into one triangle mesh. OutputFaceWireframe may run on several threads, and each call
 * writes only to the calling thread's ThreadColoredMeshData, found or created in
 * GetOrCreateMyThreadMeshData. CompletedPolygonOutput must run after all output calls. It
 * concatenates every thread's buffers and publishes the result through CurrentMesh.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;


namespace Teltazo.VPGATopLevelObjects
{
    class IwColoredOpenGLPolygonOutput : IwPolygonOutputCallback
    {
        public ShaderIBMesh CurrentMesh;

        /// <summary>
        /// The lock covers only the lookup in and insertion into the shared dictionary. The
        /// returned buffers are then used without locking by the one thread they belong to.
        /// </summary>
        public ThreadColoredMeshData GetOrCreateMyThreadMeshData()
        {
            ThreadColoredMeshData returnData = null;
            Thread curThread = Thread.CurrentThread;
            lock (meshDataThreadMap)
            {
                if (!meshDataThreadMap.ContainsKey(curThread))
                {
                    returnData = new ThreadColoredMeshData();
                    meshDataThreadMap.Add(curThread, returnData);
                }
                else
                {
                    returnData = meshDataThreadMap[curThread];
                }
            }
            return returnData;
        }

        public override void OutputFaceWireframe(IwFace face, IwTArray<int> vertexIndices, IwTArray<IwVector3d> the3DPoints)
        {

            // vertexIndices holds segment endpoints in pairs, so 6 entries give 3 segments.
            var pointCount = vertexIndices.Size / 2;
            ThreadColoredMeshData mData = GetOrCreateMyThreadMeshData();
            mData.OffsetIndices();

            for (int i = 0; i < pointCount; ++i)
            {
                int curPointIndex = vertexIndices[i * 2];
                int nextPointIndex = vertexIndices[i * 2 + 1];

                // Each segment is written as the triangle (cur, next, cur), so a line fits in a
                // triangle index buffer.
                mData.AddIndex(curPointIndex);
                mData.AddIndex(nextPointIndex);
                mData.AddIndex(curPointIndex);
            }
            for (int i = 0; i < the3DPoints.Size; ++i)
            {
                // Every point gets the same red colour and a fixed +Z normal.
                mData.AddVertex((IwVector3f)the3DPoints[i], new IwVector3d(0, 0, 1), Color.Red);
            }
        }

        public override void CompletedPolygonOutput()
        {
            IwTArray<IwVector3f> combinedPoints = new IwTArray<IwVector3f>();
            IwTArray<IwVector3f> combinedColors = new IwTArray<IwVector3f>();
            IwTArray<IwVector3f> combinedNormals = new IwTArray<IwVector3f>();

            IwTArray<int> combinedIndices = new IwTArray<int>();
            int currentIndexOffset = 0;

            foreach (ThreadColoredMeshData threadData in meshDataThreadMap.Values)
            {
                foreach (int i in threadData.indexBuffer)
                {
                    // Indices are shifted by the vertex count of the threads merged before. For
                    // example, if the first thread held 10 vertices, index 2 from the second
                    // thread becomes 12.
                    combinedIndices.Add(i + currentIndexOffset);
                }
                combinedPoints.Append(threadData.vertexBuffer);
                combinedColors.Append(threadData.colorBuffer);
                combinedNormals.Append(threadData.normalBuffer);

                currentIndexOffset += threadData.vertexBuffer.Size;
            }

            ShaderIBMesh resultMesh = MeshFactory.Instance.CreateMesh(this, MeshPrimitiveType.MeshTriangle, null, false);

            resultMesh.VBMesh.AddUVTriangles(combinedPoints, null, combinedColors);
            resultMesh.SetIndices(combinedIndices);
            CurrentMesh = resultMesh;
        }

        Dictionary<Thread, ThreadColoredMeshData> meshDataThreadMap = new Dictionary<Thread, ThreadColoredMeshData>(32);
    }
}
