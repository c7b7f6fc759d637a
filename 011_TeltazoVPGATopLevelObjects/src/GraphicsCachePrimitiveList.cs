using System.Drawing;
using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.OpenGL;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Holds overlay primitives as index ranges into one shared vertex list, and rebuilds GPU
    /// meshes from them on every draw.
    /// </summary>
    [Serializable]
    [CLSCompliant(false)]
    public class GraphicsCachePrimitiveList : IDisposable
    {
        public static int CurrentVersion = 1;

        /// <summary>
        /// Every primitive's startVertex indexes this list, so vertices must be appended in the
        /// same order as their primitives.
        /// </summary>
        public IwTArray<IwVector3d> vertices = [];
        public IwTArray<GraphicPrimitive> primitives = [];
        /// <summary>
        /// The GPU meshes are rebuilt from vertices and primitives, so they are not serialized and
        /// are disposed before every rebuild.
        /// </summary>
        [NonSerialized]
        public IwTArray<AbsGraphicsCacheMesh> Meshes = [];

        protected bool disposed;

        public bool Hidden { get; set; }

        public bool NotPickable { get; set; }

        public IwTArray<bool> HiddenPrimitives { get; set; }

        public IwTArray<bool> PickablePrimitives { get; set; }

        public bool ZBufferEnabled { get; set; }

        public float PickTolMultiplier = 1.0f;

        public GraphicsCachePrimitiveList()
        {
        }

        public int VertexCount => vertices.Size;

        public void Clear()
        {
            foreach (AbsGraphicsCacheMesh mesh in Meshes)
                mesh.Dispose();
            Meshes.ReSet();
            vertices.Clear();
            primitives.Clear();
        }

        /// <summary>
        /// Standard dispose pattern. It releases the meshes and the per-primitive flag arrays but
        /// leaves vertices and primitives in place.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeat calls no-ops. Only the managed path (disposing true)
        /// releases anything.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    foreach (AbsGraphicsCacheMesh mesh in Meshes)
                        mesh.Dispose();

                    if (HiddenPrimitives != null)
                        HiddenPrimitives.Dispose();
                    HiddenPrimitives = null;

                    if (PickablePrimitives != null)
                        PickablePrimitives.Dispose();
                    PickablePrimitives = null;
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Consecutive primitives of the same colour share one mesh. A colour change finalizes the
        /// open mesh and starts a new one. For example, red, red, blue lines give two line meshes.
        /// </summary>
        public void UpdateMeshes()
        {
            foreach (AbsGraphicsCacheMesh mesh in Meshes)
                mesh.Dispose();
            Meshes.ReSet();

            ScreenSpaceEdgeGCM wideOpenGL = null;
            ScreenSpacePointGCM wideOpenGLPointsSurfEdges = null;
            for (int i = 0; i < primitives.Size; i++)
            {
                bool screenSpace = false;
                bool hilite = false;
                bool addWireOnTop = false;
                bool smoothLine = false;
                byte whichWireFrame = 0;
                byte shadingMode = 0;
                bool isVertexColored = false;
                bool hideBackFacing = false;

                GraphicPrimitive prim = primitives[i];
                // Primitives whose vertex range would index outside the vertex list are skipped
                // rather than throwing.
                if (!VertexRangeInBounds(prim))
                    continue;
                if (prim.primitiveType == PrimitiveType.LineList || prim.primitiveType == PrimitiveType.LineStrip)
                {
                    // A colour change means the batched mesh is complete. Generate it now, because
                    // a new mesh takes its place.
                    if (wideOpenGL != null && !prim.color.AreSameColor(wideOpenGL.BaseColor))
                    {
                        wideOpenGL.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
                        wideOpenGL = null;
                    }
                    if (wideOpenGL == null)
                    {
                        wideOpenGL = ScreenSpaceEdgeGCM.CreateInFactory(prim.color, GraphicsCacheObjType.Edges, false);
                        // Width comes from the platform setting. The primitive's own lineWidth is
                        // not used here.
                        wideOpenGL.Mesh.LineWidth = (float)Global.PlatformSettings.EdgeThicknessPixels;
                        // Cleared because one flag is appended per emitted segment below.
                        wideOpenGL.Mesh.ShaderFlags.ReSet();
                        wideOpenGL.DisableZBuffer = true;
                        Meshes.Add(wideOpenGL);
                    }

                    IwTArray<IwVector3f> currentVertices = wideOpenGL.Mesh.VBMesh.Vertices;
                    int vertex = prim.startVertex;

                    // All flag inputs are the fixed defaults above, so every segment gets the same
                    // flag value.
                    uint primitiveFlag = PrimitiveFlags.MakeFlags(addWireOnTop, hilite, whichWireFrame, screenSpace, smoothLine, isVertexColored, hideBackFacing, shadingMode);

                    // LineList reads pairs (vertex, vertex+1) and steps by 2 from startVertex.
                    // With start 5 and count 2, the pairs are (5,6) and (7,8).
                    if (prim.primitiveType == PrimitiveType.LineList)
                    {
                        for (int j = 1; j < prim.primitiveCount + 1; j++)
                        {
                            currentVertices.Add((IwVector3f)vertices[vertex]);
                            currentVertices.Add((IwVector3f)vertices[vertex + 1]);

                            // One shader flag per segment and one aux value per segment endpoint
                            // keep these arrays aligned with the vertex pairs.
                            wideOpenGL.Mesh.ShaderFlags.Add(primitiveFlag);
                            wideOpenGL.Mesh.VBMesh.AuxData1f.Add(1.0f);
                            wideOpenGL.Mesh.VBMesh.AuxData1f.Add(1.0f);
                            vertex += 2;
                        }
                    }
                    else
                    {
                        // LineStrip expands each segment into an explicit pair. Count segments use
                        // count+1 vertices, so 3 segments read start..start+3.
                        for (int j = 0; j < prim.primitiveCount; j++)
                        {
                            currentVertices.Add((IwVector3f)vertices[vertex + j]);
                            currentVertices.Add((IwVector3f)vertices[vertex + j + 1]);

                            wideOpenGL.Mesh.ShaderFlags.Add(primitiveFlag);
                            wideOpenGL.Mesh.VBMesh.AuxData1f.Add(1.0f);
                            wideOpenGL.Mesh.VBMesh.AuxData1f.Add(1.0f);
                        }
                    }
                }
                else if (prim.primitiveType == PrimitiveType.PointList)
                {
                    // Points use the same colour batching as lines, but in a separate mesh.
                    if (wideOpenGLPointsSurfEdges != null && !prim.color.AreSameColor(wideOpenGLPointsSurfEdges.BaseColor))
                    {
                        wideOpenGLPointsSurfEdges.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
                        wideOpenGLPointsSurfEdges = null;
                    }
                    if (wideOpenGLPointsSurfEdges == null)
                    {
                        //Point list for graphics cache super confusing, surface edges and free points across ScreenSpaceEdge and ScreenSpacePointGCM respecitvely
                        wideOpenGLPointsSurfEdges = ScreenSpacePointGCM.CreateInFactory(prim.color, GraphicsCacheObjType.Points);
                        wideOpenGLPointsSurfEdges.BaseColor = prim.color;
                        wideOpenGLPointsSurfEdges.Mesh.LineWidth = (float)Global.PlatformSettings.VertexSizePixels;
                        wideOpenGLPointsSurfEdges.DisableZBuffer = true;
                        Meshes.Add(wideOpenGLPointsSurfEdges);
                    }

                    int vertex = prim.startVertex;

                    IwTArray<IwVector3f> currentVertices = wideOpenGLPointsSurfEdges.Mesh.VBMesh.Vertices;
                    for (int j = 0; j < prim.primitiveCount; j++)
                    {
                        // One vertex and one flag per point, so the two arrays stay the same
                        // length.
                        uint primitiveFlag = PrimitiveFlags.MakeFlags(addWireOnTop, hilite, whichWireFrame, screenSpace, smoothLine, isVertexColored, hideBackFacing, shadingMode);
                        currentVertices.Add((IwVector3f)vertices[vertex + j]);
                        wideOpenGLPointsSurfEdges.Mesh.ShaderFlags.Add(primitiveFlag);
                    }
                }
            }

            // Finalize the last open meshes, which no colour change has closed.
            if (wideOpenGL != null)
            {
                wideOpenGL.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
            }

            if (wideOpenGLPointsSurfEdges != null)
            {
                wideOpenGLPointsSurfEdges.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
            }
        }

        /// <summary>
        /// Mirrors the index arithmetic in UpdateMeshes. A count of zero or less emits nothing, so
        /// it passes. Types that are not drawn there (such as TriangleFan) always pass.
        /// </summary>
        private bool VertexRangeInBounds(GraphicPrimitive prim)
        {
            if (prim.primitiveCount <= 0)
                return true;
            long start = prim.startVertex;
            long count = prim.primitiveCount;
            long first, last;
            switch (prim.primitiveType)
            {
                case PrimitiveType.LineList:
                    // Matches the LineList loop. The first read is start and the last is
                    // start+2count-1.
                    first = start;
                    last = start + 2 * count - 1;
                    break;
                case PrimitiveType.LineStrip:
                    first = start;
                    // A strip of count segments reads up to start+count.
                    last = start + count;
                    break;
                case PrimitiveType.PointList:
                    first = start;
                    last = start + count - 1;
                    break;
                default:
                    return true;
            }
            // The comparison is done in long so that start+2*count cannot overflow int.
            return first >= 0 && last < vertices.Size;
        }

        public static GraphicsCachePrimitiveList CreateInFactory()
        {
            GraphicsCachePrimitiveList newObject = new GraphicsCachePrimitiveList();
            return newObject;
        }

        /// <summary>
        /// Arrays are copied into new instances, so the copy shares no arrays with the source.
        /// Meshes and PickTolMultiplier are not copied, and the copy rebuilds its meshes on draw.
        /// </summary>
        public void Copy(out GraphicsCachePrimitiveList copy)
        {
            copy = CreateInFactory();
            copy.Hidden = this.Hidden;
            copy.NotPickable = this.NotPickable;
            copy.ZBufferEnabled = this.ZBufferEnabled;
            if (HiddenPrimitives == null)
                copy.HiddenPrimitives = null;
            else
                copy.HiddenPrimitives = new IwTArray<bool>(HiddenPrimitives);
            if (PickablePrimitives == null)
                copy.PickablePrimitives = null;
            else
                copy.PickablePrimitives = new IwTArray<bool>(PickablePrimitives);
            if (vertices == null)
                copy.vertices = null;
            else
                copy.vertices = new IwTArray<IwVector3d>(vertices);
            if (primitives == null)
                copy.primitives = null;
            else
                copy.primitives = new IwTArray<GraphicPrimitive>(primitives);
        }

        /// <summary>
        /// Removes every primitive, not only those marked isTemporary.
        /// </summary>
        public void ClearTemporaryGeometry()
        {
            foreach (AbsGraphicsCacheMesh mesh in Meshes)
                mesh.Dispose();
            Meshes.ReSet();

            primitives.ReSet();
            vertices.ReSet();
        }

        /// <summary>
        /// Add a line segment to the display environment.
        /// </summary>
        /// <param name="start"> Start of the line segment. </param>
        /// <param name="end"> End of the line segment. </param>
        /// <param name="lineWidth"> The scaling applied to the pixel width. Actual pixel width will vary from implementation. </param>
        /// <param name="color"> Color of the line segment. </param>
        /// <param name="temporary"> If true, the primitive is marked as temporary. </param>
        /// <param name="screenSpace"> If true, the primitive will not scale with camera zoom. </param>
        public virtual void AddLine(IwVector3d start, IwVector3d end, double lineWidth, Color color, bool temporary = false, bool screenSpace = false)
        {
            GraphicPrimitive prim = new GraphicPrimitive();
            prim.color = color.ToIwColor();
            prim.lineWidth = lineWidth;
            // startVertex is taken before the vertices are added, so it points at this primitive's
            // first vertex.
            prim.startVertex = vertices.Size;
            prim.primitiveCount = 1;
            prim.primitiveType = PrimitiveType.LineStrip;
            prim.isTemporary = temporary;
            prim.isScreenSpace = screenSpace;

            AddPrimitive(prim);
            AddVertex(start);
            AddVertex(end);
        }

        /// <summary>
        /// Add a poly line to the display environment with multilpe segments.
        /// </summary>
        /// <param name="polyLine"> Polyline to be drawn. </param>
        /// <param name="lineWidth"> The scaling applied to the pixel width. Actual pixel width will vary from implementation. </param>
        /// <param name="color"> Color of the line segment. </param>
        /// <param name="temporary"> If true, the primitive is marked as temporary. </param>
        /// <param name="screenSpace"> If true, the primitive will not scale with camera zoom. </param>
        public virtual void AddPolyLine(IwTArray<IwVector3d> polyLine, double lineWidth, Color color, bool temporary = false, bool screenSpace = false)
        {
            GraphicPrimitive prim = new();
            prim.color = color.ToIwColor();
            prim.lineWidth = lineWidth;
            prim.startVertex = vertices.Size;
            // N points give N-1 segments. Fewer than 2 points give a count of zero or less, and
            // UpdateMeshes draws nothing for that.
            prim.primitiveCount = polyLine.Size - 1;
            prim.primitiveType = PrimitiveType.LineStrip;
            prim.isTemporary = temporary;
            prim.isScreenSpace = screenSpace;

            AddPrimitive(prim);
            foreach (IwVector3d vert in polyLine)
                AddVertex(vert);
        }

        /// <summary>
        /// Add a single point to the display environment.
        /// </summary>
        /// <param name="point"> Point to be displayed. </param>
        /// <param name="pointSize"> The scaling applied to the pixel width. Actual pixel width will vary from implementation. </param>
        /// <param name="color"> Color of the line segment. </param>
        /// <param name="temporary"> If true, the primitive is marked as temporary. </param>
        /// <param name="screenSpace"> If true, the primitive will not scale with camera zoom. </param>
        public virtual void AddPoint(IwVector3d point, double pointSize, Color color, bool temporary = false, bool screenSpace = false)
        {
            GraphicPrimitive prim = new GraphicPrimitive();
            prim.color = color.ToIwColor();
            prim.lineWidth = pointSize;
            prim.startVertex = vertices.Size;
            prim.primitiveCount = 1;
            prim.primitiveType = PrimitiveType.PointList;
            prim.isTemporary = temporary;
            prim.isScreenSpace = screenSpace;

            AddPrimitive(prim);
            AddVertex(point);
        }

        /// <summary>
        /// Add a group of points to the display environment.
        /// </summary>
        /// <param name="points"> Points to be displayed. </param>
        /// <param name="pointSize"> The scaling applied to the pixel width. Actual pixel width will vary from implementation. </param>
        /// <param name="color"> Color of the points. </param>
        /// <param name="temporary"> If true, the primitive is marked as temporary. </param>
        /// <param name="screenSpace"> If true, the primitive will not scale with camera zoom. </param>
        public virtual void AddPoints(IwTArray<IwVector3d> points, double pointSize, Color color, bool temporary = false, bool screenSpace = false)
        {
            GraphicPrimitive prim = new();
            prim.color = color.ToIwColor();
            prim.lineWidth = pointSize;
            prim.startVertex = vertices.Size;
            prim.primitiveCount = points.Size;
            prim.primitiveType = PrimitiveType.PointList;
            prim.isTemporary = temporary;
            prim.isScreenSpace = screenSpace;

            AddPrimitive(prim);
            foreach (IwVector3d vert in points)
                AddVertex(vert);
        }

        /// <summary>
        /// Add a group of points to the display environment. Points are drawn counter-clockwise.
        /// </summary>
        /// <param name="polyFan"> Points to be displayed. </param>
        /// <param name="color"> Color of the points. </param>
        /// <param name="temporary"> If true, the primitive is marked as temporary. </param>
        /// <param name="screenSpace"> If true, the primitive will not scale with camera zoom. </param>
        public void AddTriangleFan(IwTArray<IwVector3d> polyFan, Color color, bool temporary = false, bool screenSpace = false)
        {
            GraphicPrimitive prim = new();
            prim.color = color.ToIwColor();
            prim.startVertex = VertexCount;
            // N vertices give N-2 triangles. UpdateMeshes builds no mesh for fans.
            prim.primitiveCount = polyFan.Size - 2;
            prim.primitiveType = PrimitiveType.TriangleFan;
            prim.isTemporary = temporary;
            prim.isScreenSpace = screenSpace;

            AddPrimitive(prim);
            foreach (IwVector3d vert in polyFan)
                AddVertex(vert);
        }

        /// <summary>
        /// Add a vertex to the vertex list. The vertex can be the start of point that is not shown.
        /// </summary>
        /// <param name="vert"> Vertex to be added. </param>
        public void AddVertex(IwVector3d vert)
        {
            vertices.Add(vert);
        }

        /// <summary>
        /// Directly add a primitive for display. This is usually performed at a lower level.
        /// </summary>
        /// <param name="dxPrimitive"> The primitive to add. </param>
        public void AddPrimitive(GraphicPrimitive dxPrimitive)
        {
            primitives.Add(dxPrimitive);
        }

        /// <summary>
        /// Binary only. In ASCII mode nothing is written. The field order must match ReadFromDB.
        /// </summary>
        public void WriteToDB(IwDatabaseIO dataBase)
        {
            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                //Not yet implemented
                return;
            }

            dataBase.WriteBoolean(Hidden);
            dataBase.WriteBoolean(NotPickable);
            dataBase.WriteBoolean(ZBufferEnabled);

            dataBase.WriteIwVector3dArray(vertices);

            dataBase.WriteInt(primitives.Size);
            for (int i = 0; i < primitives.Size; i++)
            {
                GraphicPrimitive prim = primitives[i];
                int primType = (int)prim.primitiveType;
                dataBase.WriteInt(primType);
                dataBase.WriteInt(prim.startVertex);
                dataBase.WriteInt(prim.primitiveCount);
                dataBase.WriteBoolean(prim.isTemporary);
                dataBase.WriteBoolean(prim.isScreenSpace);

                // Colour is stored as a vector. ReadFromDB rebuilds it with
                // FromIwVector3dNormalized. lineWidth is not written, so it is lost on reload.
                IwVector3d color = prim.color.ToVector3d();
                dataBase.WriteIwVector3d(color);
            }
        }

        public void ReadFromDB(IwDatabaseIO dataBase)
        {
            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
                IwAssert.Message("ASCII read/write not yet implemented");
                IwAssert.Fails();
                return;
            }

            bool value;
            dataBase.ReadBoolean(out value);
            this.Hidden = value;
            dataBase.ReadBoolean(out value);
            this.NotPickable = value;
            dataBase.ReadBoolean(out value);
            this.ZBufferEnabled = value;

            vertices = dataBase.ReadIwVector3dArray();

            IwVector3d color = new IwVector3d();
            int primitiveCount;
            dataBase.ReadInt(out primitiveCount);
            primitives = new();

            // GraphicPrimitive is reused across iterations. Add must store a value copy, or every
            // entry would alias the last one read.
            GraphicPrimitive prim = new GraphicPrimitive();
            for (int i = 0; i < primitiveCount; i++)
            {
                int primType;
                dataBase.ReadInt(out primType);
                prim.primitiveType = (PrimitiveType)primType;
                dataBase.ReadInt(out prim.startVertex);
                dataBase.ReadInt(out prim.primitiveCount);
                dataBase.ReadBoolean(out prim.isTemporary);
                dataBase.ReadBoolean(out prim.isScreenSpace);

                dataBase.ReadIwVector3d(out color);
                prim.color = IwColor.FromIwVector3dNormalized(color);

                primitives.Add(prim);
            }
        }

        public void Draw(AbsGeometricObject graphObj)
        {
            // Meshes are rebuilt on every draw, so edits to primitives show up without a separate
            // update call.
            UpdateMeshes();

            foreach (AbsGraphicsCacheMesh mesh in Meshes)
            {
                IwMatrix mtx = new IwMatrix(4, 4);
                mtx.MakeIdentity();
                mesh.Draw(mtx, graphObj);
            }
        }

        public void Draw(IwMatrix transform, AbsGeometricObject graphObject)
        {
            this.Draw(transform.ToArray(), graphObject);
        }

        public void Draw(double[] worldTransform, AbsGeometricObject graphObject)
        {
            // Rebuilt even when Hidden, so Meshes stay current for other users.
            UpdateMeshes();

            if (Hidden)
                return;

            foreach (AbsGraphicsCacheMesh mesh in Meshes)
            {
                mesh.SetModelViewMatrix(worldTransform);
                // The primitive list's ZBufferEnabled overrides the DisableZBuffer value that was
                // set when the mesh was built.
                mesh.DisableZBuffer = !ZBufferEnabled;
                mesh.Draw(null, graphObject);
            }
        }
    }
}
