/*
 * Keeps a mesh's vertex data on the CPU side and turns it into a Vulkan vertex buffer. The data is
 * positions, normals (which may also carry colors), UVs or colors, and one float weight per
 * vertex. Setter and append methods change these arrays and raise VerticesHaveChanged.
 * UpdateVertexBufferIfNeededVulkan later reads that flag, picks a vertex layout from the array
 * sizes, the mesh type and the effect, uploads the data and clears the flag. Raising the same
 * flag, or replacing Vertices, makes the cached local bounds stale. Drawables made through
 * AddDrawableInstance point back to this mesh and are disposed with it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using Teltazo;
using Teltazo.SolidsSharp.Core;
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL{
    public class ShaderVBMesh : IDisposable{
        #region Properties

        public string MaterialName;

        /// <summary>
        /// Backing store for Vertices; replacing it through the property also marks the cached
        /// bounds stale.
        /// </summary>
        private IwTArray<IwVector3f> _vertices;

        public bool IsDisposed{ get; private set; }

        /// <summary>
        /// Written through VerticesHaveChanged so that raising it also drops the cached bounds; it
        /// is cleared after a successful upload or on Dispose.
        /// </summary>
        private bool _verticesHaveChanged;

        /// <summary>
        /// Bounds cache: a valid flag, the vertex count it was computed for, and the min and max
        /// corners. A change in count alone forces recomputation, so appends and clears are caught.
        /// In-place edits of existing vertices need VerticesHaveChanged to be raised before the
        /// bounds refresh.
        /// </summary>
        private bool _boundsValid;
        private int _boundsVertexCount;
        private System.Numerics.Vector3 _boundsMinimum;
        private System.Numerics.Vector3 _boundsMaximum;

        public MeshPrimitiveType MeshType{ get; }

        /// <summary>
        /// Per-mesh drawing settings, created once in the constructor and exposed read-only through
        /// Points, Lines and Triangles.
        /// </summary>
        private readonly ShaderPoints _points;
        private readonly ShaderLines _lines;
        private readonly ShaderTriangles _triangles;

        /// <summary>
        /// Sequence number taken from the static Counter when the instance is built; the first mesh
        /// gets 0.
        /// </summary>
        public int count;

        internal BufferInfo VulkanVBO{ get; set; }
        /// <summary>
        /// Incremented after every successful upload, so code holding an older value can tell that
        /// VulkanVBO was replaced.
        /// </summary>
        internal ulong RtVertexUploadRevision{ get; private set; }

        public IwTArray<IwVector3f> Vertices{
            get => _vertices;
            set{
                _vertices = value;
                _boundsValid = false;
            }
        }

        public IwTArray<IwVector3f> Normals{ get; set; }

        public IwTArray<IwVector3f> UVOrColors{ get; set; }

        public IwTArray<float> AuxData1f{ get; set; }

        public IwTArray<ShaderIBMesh> Drawables{ get; } = new();

        /// <summary>
        /// Raising the flag schedules a re-upload and drops the cached bounds; lowering it leaves
        /// the bounds as they are.
        /// </summary>
        public bool VerticesHaveChanged{
            get => _verticesHaveChanged;
            set{
                _verticesHaveChanged = value;
                if (value){
                    _boundsValid = false;
                }
            }
        }

        /// <summary>
        /// Computes the axis-aligned box of all finite vertices, reusing the cache unless it was
        /// invalidated or the vertex count changed. A vertex with any non-finite coordinate is
        /// skipped whole. Example: (1,2,3), (NaN,0,0) and (-1,5,0) give minimum (-1,2,0) and
        /// maximum (1,5,3). Returns false when there is no finite vertex, including a null or empty
        /// Vertices, because the minimum then stays at positive infinity.
        /// </summary>
        internal bool TryGetLocalBounds(out System.Numerics.Vector3 minimum, out System.Numerics.Vector3 maximum){
            int vertexCount = Vertices?.Size ?? 0;
            if (!_boundsValid || vertexCount != _boundsVertexCount){
                _boundsMinimum = new System.Numerics.Vector3(float.PositiveInfinity);
                _boundsMaximum = new System.Numerics.Vector3(float.NegativeInfinity);

                for (int i = 0; i < vertexCount; i++){
                    IwVector3f vertex = Vertices[i];
                    if (!float.IsFinite(vertex.x) || !float.IsFinite(vertex.y) || !float.IsFinite(vertex.z)){
                        continue;
                    }

                    System.Numerics.Vector3 point = new(vertex.x, vertex.y, vertex.z);
                    _boundsMinimum = System.Numerics.Vector3.Min(_boundsMinimum, point);
                    _boundsMaximum = System.Numerics.Vector3.Max(_boundsMaximum, point);
                }

                // Storing the count lets a later size change alone trigger recomputation.
                _boundsVertexCount = vertexCount;
                _boundsValid = true;
            }

            minimum = _boundsMinimum;
            maximum = _boundsMaximum;
            // Checking X is enough: any accepted vertex makes all three components finite in both
            // corners.
            return float.IsFinite(minimum.X) && float.IsFinite(maximum.X);
        }

        public ShaderPoints Points => _points;

        public ShaderLines Lines => _lines;

        public ShaderTriangles Triangles => _triangles;


        #endregion

        #region Constructors

        /// <summary>
        /// Instantiates a VBMesh.
        /// </summary>
        public ShaderVBMesh(MeshPrimitiveType meshType){
            // Raising the flag before the arrays exist only marks the bounds stale; nothing
            // uploads until Vertices has elements.
            MeshType = meshType;
            VerticesHaveChanged = true;

            Vertices = new IwTArray<IwVector3f>();
            AuxData1f = new IwTArray<float>();
            Normals = new IwTArray<IwVector3f>();
            UVOrColors = new IwTArray<IwVector3f>();

            _points = new ShaderPoints();
            _lines = new ShaderLines();
            _triangles = new ShaderTriangles();

            // Post-increment: this mesh gets the current Counter value and the next mesh gets the
            // one after it.
            count = Counter++;
        }

        #endregion

        #region Methods

        /// <summary>
        /// A second call returns at once. Drawables are disposed before the arrays they draw from.
        /// The Vulkan buffer is disposed directly here, whereas the upload paths hand old buffers
        /// to deferred deletion.
        /// </summary>
        public void Dispose(){
            if (IsDisposed){
                return;
            }

            IsDisposed = true;
            // Lowering the flag and nulling the arrays both keep UpdateVertexBufferIfNeededVulkan
            // from uploading again.
            VerticesHaveChanged = false;

            // Loops over a snapshot, so changes made to Drawables while a drawable is disposed do
            // not disturb the iteration.
            foreach (ShaderIBMesh drawable in Drawables.CreateArrayCopy()){
                drawable?.Dispose();
            }
            Drawables.Dispose();

            AuxData1f?.Dispose();
            AuxData1f = null;

            Normals?.Dispose();
            Normals = null;

            UVOrColors?.Dispose();
            UVOrColors = null;

            Vertices?.Dispose();
            // Going through the setter also marks the bounds cache stale; TryGetLocalBounds then
            // treats the null array as empty.
            Vertices = null;

            VulkanVBO?.Dispose();
            VulkanVBO = null;

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Throws ObjectDisposedException after Dispose. With originalDrawable, the new drawable is
        /// built from it and meshType is not used; otherwise it is built from owner and meshType.
        /// Either way it gets this mesh as VBMesh and joins Drawables, so it is disposed along with
        /// this mesh.
        /// </summary>
        public ShaderIBMesh AddDrawableInstance(object owner, MeshPrimitiveType meshType, ShaderIBMesh originalDrawable = null){
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            if (originalDrawable != null){
                ShaderIBMesh drawable = new ShaderIBMesh(owner, originalDrawable);
                drawable.VBMesh = this;
                Drawables.Add(drawable);
                return drawable;
            }

            ShaderIBMesh newDrawable = new(owner, meshType){ VBMesh = this };
            Drawables.Add(newDrawable);
            return newDrawable;
        }

        public int GetNumVerts(){
            return Vertices.Size;
        }

        public void ApplySettings(int subset){
        }

        #region Setting Mesh Data from Outside

        // ----------[ Setting Mesh Data From Outside ]----------

        public void SetVertices(IwTArray<IwVector3f> points){
            // Replaces the positions and clears the per-vertex weights, so old weights are not
            // paired with new positions. Normals and UVOrColors are kept, and their counts may
            // then differ from the new vertex count, which changes the layout chosen at upload.
            if (points == null){
                throw new ArgumentNullException("points");
            }

            Vertices.Clear();
            //  Make a copy of the points using the Append method...
            Vertices.Append(points);
            AuxData1f.Clear();
            VerticesHaveChanged = true;
        }

        /// <summary>
        /// Colors are stored in Normals, not in UVOrColors. With a matching count, the upload
        /// places them in the normal slot of each vertex.
        /// </summary>
        public void SetVerticesWithColor(IwTArray<IwVector3f> points, IwTArray<IwVector3f> colors){
            if (points == null){
                throw new ArgumentNullException("points");
            }

            Vertices.Clear();
            //  Make a copy of the points using the Append method...
            Vertices.Append(points);
            Normals.Clear();
            Normals.Append(colors);
            AuxData1f.Clear();
            VerticesHaveChanged = true;
        }

        /// <summary>
        /// Negative ids are ignored. Normals is first padded with default vectors up to the vertex
        /// count so that indices line up. Example: with 4 vertices and 1 normal, SetVertexColor(2,
        /// c) grows Normals to 4 and sets entry 2 to c. An id past both counts changes nothing and
        /// leaves the flag alone.
        /// </summary>
        public void SetVertexColor(int vertexId, IwVector3f color){
            if (vertexId < 0){
                return;
            }

            while (Normals.Size < Vertices.Size){
                Normals.Add(new IwVector3f());
            }

            if (vertexId < Normals.Size){
                Normals[vertexId] = color;
                VerticesHaveChanged = true;
            }
        }

        /// <summary>
        /// Same padding rule as SetVertexColor, but AuxData1f is filled with zeros. Once AuxData1f
        /// is non-empty, uploads for the cylindrical line effects switch to the
        /// position-plus-weight layout.
        /// </summary>
        public void SetVertexWeight(int vertexId, float weight){
            if (vertexId < 0){
                return;
            }

            while (AuxData1f.Size < Vertices.Size){
                AuxData1f.Add(0);
            }

            if (vertexId < AuxData1f.Size){
                AuxData1f[vertexId] = weight;
                VerticesHaveChanged = true;
            }
        }

        public int GetVertexCount(){
            return Vertices.Size;
        }

        public IwTArray<IwVector3f> GetVertices(){
            var copiedIVArray = new IwTArray<IwVector3f>(Vertices);
            copiedIVArray.SetSizeExact(copiedIVArray.Size);
            return copiedIVArray;
        }

        /// <summary>
        /// Changes only the point settings; vertex data and the upload flag are untouched.
        /// </summary>
        public void DrawPointsAsSpheres(bool shouldEnable){ _points.DrawAsSphere = shouldEnable; }

//-----------[ Copy Methods ]------------//
        public void CopyVerticesIntoFrom(ShaderVBMesh sourceMesh, MeshPrimitiveType meshType, bool flushBuffer){
            // Appends data from sourceMesh and never replaces anything. Which arrays are appended
            // follows the meshType argument, not this mesh's MeshType. A null source returns
            // without raising the flag. Example: as MeshEdge, 2 vertices plus a source with 4 give
            // 6 vertices while Normals stays unchanged, so its count may no longer match.
            ShaderVBMesh src;

            if (sourceMesh != null){
                src = sourceMesh;
            }
            else{
                return;
            }

            switch (meshType){
                case MeshPrimitiveType.MeshVertex:
                    Vertices.Append(src.Vertices);
                    AuxData1f.Append(src.AuxData1f);
                    break;

                case MeshPrimitiveType.MeshEdge:
                    Vertices.Append(src.Vertices);
                    break;

                case MeshPrimitiveType.MeshTriangle:
                    Vertices.Append(src.Vertices);
                    Normals.Append(src.Normals);
                    break;

                // Other types append nothing, yet the flag below is still raised.
                default:
                    break;
            }

            VerticesHaveChanged = true;
        }

        /// <summary>
        /// Out-of-range ids return a default vector instead of throwing.
        /// </summary>
        public IwVector3f GetVertexPosition(int vertexId){
            if (vertexId < 0 || vertexId >= Vertices.Size){
                return new IwVector3f();
            }

            return Vertices[vertexId];
        }

        /// <summary>
        /// Checked against Normals, which may be shorter than Vertices or may hold colors.
        /// </summary>
        public IwVector3f GetVertexNormal(int vertexId){
            if (vertexId < 0 || vertexId >= Normals.Size){
                return new IwVector3f();
            }

            return Normals[vertexId];
        }

        public int GetNumberOfVertexNormals(){
            return Normals.Size;
        }

//---------[ Mesh Edge Methods ]-------------//
        public IwTArray<IwVector3f> GetVertexUVs(){
            IwTArray<IwVector3f> copy = new IwTArray<IwVector3f>(UVOrColors);
            copy.SetSizeExact(copy.Size);
            return copy;
        }

        // Combined geometry in one array: positions followed by normals.
        public IwTArray<IwVector3f> GetVerticesAndNormals(){
            // Positions come first, then normals, so normal k sits at index Vertices.Size + k.
            // Example: 3 vertices and 3 normals give 6 entries, with the first normal at index 3.
            IwTArray<IwVector3f> combined = new IwTArray<IwVector3f>(Vertices.Size + Normals.Size);
            combined.Append(Vertices);
            combined.Append(Normals);
            return combined;
        }

        // For triangle faces, return three vertices plus shared normals for that triangle.
        public IwTArray<IwVector3f> GetVerticesAndNormalsOfTriangle(int faceId){
            // Triangle faceId uses vertices 3*faceId through 3*faceId+2. A negative id, or a
            // triangle missing any vertex, gives null. Example: faceId 1 needs at least 6 vertices
            // and reads indices 3, 4 and 5.
            if (faceId < 0){
                return null;
            }

            int baseIndex = faceId * 3;
            if (baseIndex + 2 >= Vertices.Size){
                return null;
            }

            IwTArray<IwVector3f> combined = new IwTArray<IwVector3f>(3 + Normals.Size){
                Vertices[baseIndex + 0],
                Vertices[baseIndex + 1],
                Vertices[baseIndex + 2]
            };

            // Normals are added only when all three exist, so the result has 3 or 6 entries.
            if (baseIndex + 2 < Normals.Size){
                combined.Add(Normals[baseIndex + 0]);
                combined.Add(Normals[baseIndex + 1]);
                combined.Add(Normals[baseIndex + 2]);
            }
            return combined;
        }

        public IwTArray<IwVector3f> GetVertexNormals(){
            IwTArray<IwVector3f> copy = new IwTArray<IwVector3f>(Normals);
            copy.SetSizeExact(copy.Size);
            return copy;
        }

        /// <summary>
        /// Changes only the line settings; drawables and the upload flag are not touched.
        /// </summary>
        public void DrawEdgesAsCylinders(bool shouldEnable){ _lines.DrawAsCylinders = shouldEnable; }

        public void DrawEdgesAsArrows(bool shouldEnable, bool pointOnBothEnds){
            _lines.DrawAsArrows = shouldEnable;
            _lines.TwoArrows = pointOnBothEnds;
        }

        /// <summary>
        /// Unlike the other line settings, radius and scale changes also flag every drawable's
        /// primitive records.
        /// </summary>
        public void SetCylinderRadius(double radius){
            _lines.CylinderRadius = radius;
            foreach (var drawable in Drawables){
                drawable.PrimitiveRecordsModified = true; // recompute per-drawable bounds if radius adds padding
            }
        }

        public void SetCylinderScaleFactor(double scale){
            _lines.CylinderScaleFactor = scale;
            foreach (var drawable in Drawables){
                drawable.PrimitiveRecordsModified = true; // length expansion may extend bounds
            }
        }

        /// <summary>
        /// Replaces the positions and clears the normals. Consecutive vertex pairs form edges, as
        /// GetEdgeCount assumes. AuxData1f is kept, so existing weights stay paired by index.
        /// </summary>
        public void AddEdges(IwTArray<IwVector3f> points){
            if (points == null){
                throw new System.ArgumentNullException("points");
            }

            Vertices.Clear();
            Vertices.Append(points);
            Normals.Clear();
            VerticesHaveChanged = true;
        }

        /// <summary>
        /// Like the other overload, but keeps the normals when they are given; a null normals array
        /// leaves Normals empty.
        /// </summary>
        public void AddEdges(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals){
            if (points == null){
                throw new System.ArgumentNullException("points");
            }

            Vertices.Clear();
            Vertices.Append(points);
            Normals.Clear();
            if (normals != null){
                Normals.Append(normals);
            }
            VerticesHaveChanged = true;
        }

        /// <summary>
        /// Integer division drops a trailing unpaired vertex: 5 vertices count as 2 edges.
        /// </summary>
        public int GetEdgeCount(bool divideByVerticesPerEdge){
            if (divideByVerticesPerEdge){
                return Vertices.Size/2;
            }

            return Vertices.Size;
        }

//--------[ Mesh Triangle Methods ]----------//
        public void AddUVTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals,
            IwTArray<IwVector3f> uvOrColorsPoints, string materialName = null){
            // Replaces positions, normals and UVOrColors together, so their counts line up when
            // the inputs do. MaterialName is overwritten even with null.
            if (points == null){
                throw new System.ArgumentNullException("points");
            }

            Vertices.Clear();
            Vertices.Append(points);
            Normals.Clear();
            if (normals != null){
                Normals.Append(normals);
            }
            UVOrColors.Clear();
            if (uvOrColorsPoints != null){
                UVOrColors.Append(uvOrColorsPoints);
            }
            VerticesHaveChanged = true;
            MaterialName = materialName;
        }

        public void AddColoredTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals,
            IwTArray<IwVector3f> colors, IwTArray<int> uniqueIDs, string materialName = null){
            // Colors go into Normals and UVOrColors is emptied. On a MeshTriangle mesh with one
            // color per vertex, the upload takes the position-normal-UV layout, with zero UVs and
            // the colors in the normal slot.
            if (points == null){
                throw new System.ArgumentNullException("points");
            }

            Vertices.Clear();
            Vertices.Append(points);
            Normals.Clear();
            if (colors != null){
                Normals.Append(colors);
            }
            UVOrColors.Clear();
            VerticesHaveChanged = true;
            MaterialName = materialName;
        }

        /// <summary>
        /// Three vertices per face: 7 vertices count as 2 faces.
        /// </summary>
        public int GetFaceCount(bool divideByVerticesPerFace){
            if (divideByVerticesPerFace){
                return Vertices.Size/3;
            }

            return Vertices.Size;
        }

        #endregion

        #endregion

        private unsafe void FlushAuxPointData(){ }

        /// <summary>
        /// Rebuilds VulkanVBO only when the flag is raised, the mesh is not disposed, every array
        /// exists, Graphics.Vulkan is set and there is at least one vertex. Layouts are tried in
        /// this order: position plus weight for the cylindrical line effects when weights exist;
        /// position-normal-UV; position-normal; position with colors in the normal slot; then
        /// position only for point and edge meshes.
        /// </summary>
        internal void UpdateVertexBufferIfNeededVulkan(BuiltInVulkanEffects effect){
            if (IsDisposed || !VerticesHaveChanged || Vertices == null || Normals == null || UVOrColors == null ||
                AuxData1f == null){
                return;
            }

            if (Graphics.Vulkan == null){
                return;
            }

            var numOfVert = Vertices.Size;
            if (numOfVert == 0){
                return;
            }

            bool uploadSucceeded = false;

            // Weights take this path only for the two cylindrical effects; other effects fall
            // through to the layouts below.
            if (AuxData1f.Size > 0){
                if (effect == BuiltInVulkanEffects.CylindricalLine ||
                    effect == BuiltInVulkanEffects.PickingCylindricalLine){
                    // Four floats per vertex: x, y, z and the weight, with 0 where AuxData1f is
                    // shorter. Example: 2 vertices and 1 weight give 8 floats, the last one 0.
                    int vertf0xoffsetcount = numOfVert*3;
                    int auxlength = AuxData1f.Size;
                    float[] points = new float[vertf0xoffsetcount + numOfVert];
                    for (var i = 0; i < numOfVert; i++){
                        points[i*4 + 0] = Vertices[i].x;
                        points[i*4 + 1] = Vertices[i].y;
                        points[i*4 + 2] = Vertices[i].z;
                        points[i*4 + 3] = i < auxlength ? AuxData1f[i] : 0;
                    }

                    unsafe{
                        fixed (float* bufferPtr = points){
                            // The old buffer goes to DeferDeleteBuffer rather than being disposed
                            // here; every branch below repeats this replacement step.
                            if (VulkanVBO != null){
                                Graphics.Vulkan.DeferDeleteBuffer(VulkanVBO);
                                VulkanVBO = null;
                            }

                            VulkanVBO = Graphics.Vulkan.CreateVertexBuffer(points, sizeof(float)*4*numOfVert);
                            uploadSucceeded = true;
                        }
                    }

                    // This branch returns early, so it clears the flag and bumps the revision
                    // itself.
                    VerticesHaveChanged = false;
                    RtVertexUploadRevision++;
                    return;
                }
            }

            // Triangle meshes with matching normals take the full layout even without UVs; missing
            // UVs become zero.
            bool hasPositionNormalUVLayout = MeshType == MeshPrimitiveType.MeshTriangle;
            //same size array
            if (Normals.Size == numOfVert && (UVOrColors.Size == numOfVert || hasPositionNormalUVLayout)){
                VertexPNUVId[] pnuvData = new VertexPNUVId[numOfVert];
                for (int i = 0; i < numOfVert; ++i){
                    IwVector3f position = Vertices[i];
                    IwVector3f normal = new IwVector3f(0.0f, 0.0f, 1.0f);
                    if (i < Normals.Size){
                        normal = Normals[i];
                    }

                    IwVector3d uv3d = new IwVector3d(0.0, 0.0, 0.0);
                    if (i < UVOrColors.Size){
                        uv3d = UVOrColors[i];
                    }

                    // The UV passes through the double-precision vector and is converted back to
                    // float for the vertex struct.
                    IwVector3f uv = (IwVector3f)uv3d;

                    pnuvData[i] = new VertexPNUVId(position, normal, uv);
                }

                unsafe{
                    fixed (VertexPNUVId* bufferPtr = pnuvData){
                        if (VulkanVBO != null){
                            Graphics.Vulkan.DeferDeleteBuffer(VulkanVBO);
                            VulkanVBO = null;
                        }

                        VulkanVBO = Graphics.Vulkan.CreateVertexBuffer(pnuvData, numOfVert*sizeof(VertexPNUVId));
                        uploadSucceeded = true;
                    }
                }
            }
            else if (Normals.Size == numOfVert){ //normals
                VertexPNId[] pnData = new VertexPNId[numOfVert];
                for (int i = 0; i < numOfVert; ++i){
                    IwVector3f position = Vertices[i];
                    IwVector3f normal = new IwVector3f(0.0f, 0.0f, 1.0f);
                    if (i < Normals.Size){
                        normal = Normals[i];
                    }

                    pnData[i] = new VertexPNId(position, normal);
                }

                unsafe{
                    fixed (VertexPNId* bufferPtr = pnData){
                        if (VulkanVBO != null){
                            Graphics.Vulkan.DeferDeleteBuffer(VulkanVBO);
                            VulkanVBO = null;
                        }

                        VulkanVBO = Graphics.Vulkan.CreateVertexBuffer(pnData, numOfVert*sizeof(VertexPNId));
                        uploadSucceeded = true;
                    }
                }
            }
            else if (UVOrColors.Size == numOfVert){ //colors
                VertexPNId[] pcData = new VertexPNId[numOfVert];
                for (int i = 0; i < numOfVert; ++i){
                    IwVector3f position = Vertices[i];
                    IwVector3f color = new IwVector3f(0.0f, 0.0f, 1.0f);
                    if (i < UVOrColors.Size){
                        color = UVOrColors[i];
                    }

                    pcData[i] = new VertexPNId(position, color);
                }

                unsafe{
                    fixed (VertexPNId* bufferPtr = pcData){
                        if (VulkanVBO != null){
                            Graphics.Vulkan.DeferDeleteBuffer(VulkanVBO);
                            VulkanVBO = null;
                        }

                        VulkanVBO = Graphics.Vulkan.CreateVertexBuffer(pcData, numOfVert*sizeof(VertexPNId));
                        uploadSucceeded = true;
                    }
                }
            }
            else if (MeshType == MeshPrimitiveType.MeshVertex){
                VertexPId[] pData = new VertexPId[numOfVert];
                for (int i = 0; i < numOfVert; ++i){
                    IwVector3f position = Vertices[i];
                    pData[i] = new VertexPId(position);
                }

                unsafe{
                    fixed (VertexPId* bufferPtr = pData){
                        if (VulkanVBO != null){
                            Graphics.Vulkan.DeferDeleteBuffer(VulkanVBO);
                            VulkanVBO = null;
                        }

                        VulkanVBO = Graphics.Vulkan.CreateVertexBuffer(pData, pData.Length*sizeof(VertexPId));
                        uploadSucceeded = true;
                    }
                }
            }
            else if (MeshType == MeshPrimitiveType.MeshEdge){
                VertexPId[] pData = new VertexPId[numOfVert];
                for (int i = 0; i < numOfVert; ++i){
                    IwVector3f position = Vertices[i];
                    pData[i] = new VertexPId(position);
                }

                unsafe{
                    fixed (VertexPId* bufferPtr = pData){
                        if (VulkanVBO != null){
                            Graphics.Vulkan.DeferDeleteBuffer(VulkanVBO);
                            VulkanVBO = null;
                        }

                        VulkanVBO = Graphics.Vulkan.CreateVertexBuffer(pData, pData.Length * sizeof(VertexPId));
                        uploadSucceeded = true;
                    }
                }
            }
            else{
                // Any other combination, such as a triangle mesh with neither matching normals nor
                // matching colors, creates no buffer.
                IwAssert.Fails();
            }

            // Only a branch that created a buffer clears the flag and advances the revision.
            if (uploadSucceeded) {
                VerticesHaveChanged = false;
                RtVertexUploadRevision++;
            }
        }

        /// <summary>
        /// Multiplies two 4x4 matrices stored column by column, with row r and column c at index
        /// c*4 + r, and writes A*B into result. Example: row 0, column 1 is a[0]*b[4] + a[4]*b[5] +
        /// a[8]*b[6] + a[12]*b[7]. Null arrays or arrays shorter than 16 throw ArgumentException.
        /// </summary>
        private void Matrix4x4Mult(float[] a, float[] b, float[] result){
            if (a == null || b == null || result == null ||
                a.Length < 16 || b.Length < 16 || result.Length < 16){
                throw new System.ArgumentException(
                    "Matrix4x4Mult expects arrays of length 16.");
            }

            for (int column = 0; column < 4; ++column){
                for (int row = 0; row < 4; ++row){
                    int index = column*4 + row;
                    result[index] = a[row + 0]*b[column*4] + a[4 + row]*b[column*4 + 1] +
                                    a[8 + row]*b[column*4 + 2] + a[12 + row]*b[column*4 + 3];
                }
            }
        }

        /// <summary>
        /// Shared across all meshes; each constructor reads it and advances it to set count.
        /// </summary>
        public static int Counter = 0;
    }
}
