/*
 * Collects per-thread mesh buffers: vertices with normals and either colours or texture
 * coordinates, plus a shared index list. AddIndex adds the current offset, and OffsetIndices sets
 * that offset to the number of vertices already stored. Calling OffsetIndices before adding a new
 * piece lets its local indices start at zero; with 10 vertices stored, AddIndex(2) records 12.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using System.Drawing;

namespace Teltazo.VPGATopLevelObjects
{
    public class ThreadColoredMeshData : ThreadMeshData
    {
        public IwTArray<IwVector3f> vertexBuffer = [];
        public IwTArray<IwVector3f> normalBuffer = [];
        public IwTArray<IwVector3f> colorBuffer = [];

        public void AddVertex(IwVector3f pnt, IwVector3d normal, Color color)
        {
            vertexBuffer.Add(pnt);
            normalBuffer.Add((IwVector3f)normal);
            // Channels are stored as 0 to 255 values in floats, not scaled to 0 to 1.
            colorBuffer.Add(new IwVector3f(color.R, color.G, color.B));
        }

        public override void OffsetIndices()
        {
            offset = vertexBuffer.Size;
        }
    }

    public class ThreadShadedMeshData : ThreadMeshData
    {
        public IwTArray<IwVector3f> vertexBuffer = [];
        public IwTArray<IwVector3f> normalBuffer = [];
        public IwTArray<IwVector3f> uvBuffer = [];

        public IwTArray<IwVector3f> wireframePoints = [];

        public IwTArray<int> uniqueIDs = [];
        public IwTArray<int> edgeIds = [];

        public override void OffsetIndices()
        {
            offset = vertexBuffer.Size;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (indexBuffer != null)
                        indexBuffer.Dispose();
                    vertexBuffer.Dispose();
                    normalBuffer.Dispose();
                    wireframePoints.Dispose();
                    edgeIds.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        public void AddVertex(int uniqueID, IwVector3f point, IwVector3f? normal, IwVector3f? uv)
        {
            vertexBuffer.Add(point);
            uniqueIDs.Add(uniqueID);

            if (normal != null)
            {
                normalBuffer.Add(normal.Value);
            }
            else
            {
                // A missing normal becomes (1, 0, 0) so the normal buffer stays the same length as
                // the vertex buffer.
                normalBuffer.Add(new IwVector3f(1f, 0f, 0f));
            }
            // A texture coordinate with a non-finite x or y becomes zero; z is not checked.
            if (uv != null && float.IsFinite((uv.Value).x) && float.IsFinite((uv.Value).y))
            {
                uvBuffer.Add(uv.Value);
            }
            else
            {
                uvBuffer.Add(new IwVector3f(0f, 0f, 0f));
            }
        }
    }

    public abstract class ThreadMeshData : IwAObject
    {
        public IwTArray<int> indexBuffer = [];

        protected int offset;

        protected ThreadMeshData() : base() { }

        public void AddIndex(int index) 
        { 
            // The offset makes piece-local indices point past the vertices of earlier pieces.
            indexBuffer.Add(index +  offset);
        }

        public abstract void OffsetIndices();
    }
}
