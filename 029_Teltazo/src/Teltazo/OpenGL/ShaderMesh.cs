/*
 * Holds the per-vertex data of a drawable mesh on the CPU side and hands it to one of three
 * primitive renderers. That data is positions, a three-component auxiliary array that holds
 * normals or colors, UVs and per-vertex weights. The Add* and Set* methods reset and refill these
 * arrays, while CopyVerticesIntoFrom appends another ShaderMesh's data; both raise
 * VerticesHaveChanged. The getters return new arrays, or a zero vector or null when data is
 * missing. DrawInternal picks the points, lines or triangles renderer from the instance's
 * primitive type and passes this mesh to it, and Dispose releases resources and then the three
 * renderers in a fixed order.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;
using VPGASubObjectCommands;

namespace Teltazo.OpenGL
{
    public partial class ShaderMesh : IMesh
    {
        public uint m_VAO;
        public uint m_VBO;

        /// <summary>
        /// Positions for whichever primitive this mesh holds, in the order the renderer consumes
        /// them: consecutive pairs for edges and consecutive triples for triangles, as GetEdgeCount
        /// and GetFaceCount assume.
        /// </summary>
        public IwTArray<IwVector3f> m_vertices = new IwTArray<IwVector3f>();
        // Normals are stored here
        public IwTArray<IwVector3f> m_auxData3f = new IwTArray<IwVector3f>();
        public IwTArray<IwVector2f> m_uvData = new IwTArray<IwVector2f>();
        /// <summary>
        /// Per-vertex weights, meant to run parallel to m_vertices; SetVertices and the point
        /// branch of CopyVerticesIntoFrom keep the two lengths in step.
        /// </summary>
        public IwTArray<float> m_auxData1f = new IwTArray<float>();

        public ShaderSubset m_currentSubset;
        /// <summary>
        /// Each method here that rewrites or extends m_vertices sets this to true; SetVertexWeight
        /// does not.
        /// </summary>
        public bool VerticesHaveChanged = false;

        /// <summary>
        /// One renderer object per primitive type, owned by this mesh for its whole life and
        /// disposed in Dispose; the Draw* and Set* switches write their flags directly.
        /// </summary>
        public readonly ShaderPoints m_points = new ShaderPoints();
        public readonly ShaderLines m_lines = new ShaderLines();
        public readonly ShaderTriangles m_triangles = new ShaderTriangles();

        public ShaderPoints MyPoints
        {
             get { return m_points;}
        }
        public ShaderLines MyLines
        {
             get { return m_lines;}
        }
        public ShaderTriangles MyTriangles
        {
             get { return m_triangles;}
        }
        public override void Clear() 
        {
            Reset();
        }
        public override void SetVertices(IwTArray<IwVector3f> points){

            // One weight slot per incoming point, so after this call m_auxData1f has the same
            // length as m_vertices.
            IwTArray<float> tempWeights = new IwTArray<float>(points.Size);
            tempWeights.SetSize(points.Size);
            m_vertices.ReSet();m_vertices.Append(points);

            m_auxData1f.ReSet();m_auxData1f.Append(tempWeights);
            VerticesHaveChanged = true;
        }

        public override void SetVertexWeight(int vertexID, float weight)
        {
            // The array is resized only when it is empty; if it already holds fewer weights than
            // there are vertices, it stays short. Example: with 4 vertices and no weights, the
            // array grows to 4 and ID 2 is stored. With 2 weights and 4 vertices, ID 3 is silently
            // ignored.
            if(m_auxData1f.Size == 0){
                if(m_auxData1f.Size != m_vertices.Size){
                    m_auxData1f.SetSize(m_vertices.Size);
                }
            }

            if(vertexID < m_auxData1f.Size){
                m_auxData1f[vertexID] = weight;
            }
        }


        public override int GetVertexCount()
        {
            return m_vertices.Size;
        }
        public override IwTArray<IwVector3f> GetVertices()
        {
            IwTArray<IwVector3f> copy;
            IwTArray<IwVector3f> worldCoordsVertices = m_vertices;
            // Returns a separate array, so callers can modify it without touching the mesh; an
            // empty mesh yields null rather than an empty array.
            if(worldCoordsVertices.Size != 0){
                copy = new IwTArray<IwVector3f>();
                copy.Append(worldCoordsVertices);
                return copy;
            }
            return null;
        }

        public override void DrawPointsAsSpheres([MarshalAs(UnmanagedType.U1)]bool shouldEnable)
        {
            m_points.m_drawAsSphere = shouldEnable;
        }
        public override void CopyVerticesIntoFrom(IMesh sourceMesh, MeshPrimitiveType meshType, [MarshalAs(UnmanagedType.U1)]bool flushBuffer)
        {
            // Appends rather than replaces, so repeated calls concatenate several meshes into this
            // one. The source must be a ShaderMesh, or the cast throws. Points carry their
            // weights, triangles carry their three-component aux data, edges carry positions only,
            // and any other primitive type changes nothing.
            if(meshType == MeshPrimitiveType.MeshPoint){
                ShaderMesh newPointMesh = (ShaderMesh)sourceMesh;
                m_vertices.Append(newPointMesh.m_vertices);
                ShaderMesh newPointWeightMesh = (ShaderMesh)sourceMesh;
                m_auxData1f.Append(newPointWeightMesh.m_auxData1f);
                VerticesHaveChanged = true;
            }else if(meshType == MeshPrimitiveType.MeshEdge){
                ShaderMesh newEdgeMesh = (ShaderMesh)sourceMesh;
                m_vertices.Append(newEdgeMesh.m_vertices);
                VerticesHaveChanged = true;
            }
            else if(meshType == MeshPrimitiveType.MeshTriangle){
                ShaderMesh newTriangleMesh = (ShaderMesh)sourceMesh;
                m_vertices.Append(newTriangleMesh.m_vertices);
                ShaderMesh newTriangleNormalMesh = (ShaderMesh)sourceMesh;
                m_auxData3f.Append(newTriangleNormalMesh.m_auxData3f);
                VerticesHaveChanged = true;
            }
        }
        public void AddToVertexArray(IwTArray<IwVector3f> vertices)
        {
            // Appends this mesh's data onto the caller's array, the opposite direction from
            // CopyVerticesIntoFrom.
            vertices.Append(m_vertices);
        }
        public void AddToAuxData3fArray(IwTArray<IwVector3f> auxData3f)
        {
             auxData3f.Append(m_auxData3f);
        }
        public void AddToAuxData1fArray(IwTArray<float> auxData1f)
        {
            auxData1f.Append(m_auxData1f);
        }

        public override int GetNumberOfVertexNormals()
        {
            MeshFactory.Instance().SetContext();
            return m_auxData3f.Size;
        }
        public override IwVector3f GetVertexPosition(int vertexID)
        {
            MeshFactory.Instance().SetContext();
            IwVector3f[] iwTArray;
            int size = m_vertices.Size;
            iwTArray = m_vertices.DataArray;
            // An out-of-range ID returns a zero vector instead of throwing, so a zero result can
            // mean either a vertex at the origin or a missing vertex.
            if(iwTArray != null && size > vertexID){
                return iwTArray[vertexID];
            }
            IwVector3f empty = new IwVector3f(0,0,0);
            return empty;
        }
        public override IwVector3f GetVertexNormal(int vertexID)
        {
            MeshFactory.Instance().SetContext();
            IwTArray<IwVector3f> worldNormals = m_auxData3f;
            if(worldNormals == null || worldNormals.Size <= vertexID){
                IwVector3f zero = new IwVector3f(0,0,0);
                return zero;
            }
            return m_auxData3f.DataArray[vertexID];
        }
        public override IwTArray<IwVector3f> GetVertexNormals()
        {
            IwTArray<IwVector3f> normalCopy;
            MeshFactory.Instance().SetContext();
            IwTArray<IwVector3f> auxData3f = m_auxData3f;
            if(auxData3f == null){
                return null;
            }
            int normalCount = auxData3f.Size;
            if(normalCount == 0){
                return null;
            }
            // Copies each component into a freshly sized array, so the result does not share
            // storage with m_auxData3f.
            IwVector3f[] normalPtr = m_auxData3f.DataArray;
            if(normalPtr != null){
                normalCopy = new IwTArray<IwVector3f>(normalCount);
                normalCopy.SetSize(normalCount);
                IwVector3f[] normalDataArray = normalCopy.DataArray;
                for (int i = 0; i < normalCount; i++)
                {
                    normalDataArray[i].x = normalPtr[i].x;
                    normalDataArray[i].y = normalPtr[i].y;
                    normalDataArray[i].z = normalPtr[i].z;
                }
                return normalCopy;
            }
            return null;
        }

        public override IwTArray<IwVector3f> GetVerticesAndNormals()
        {
            IwTArray<IwVector3f> normalAndVertices;
            MeshFactory.Instance().SetContext();
            int vertexCount = m_vertices.Size;
            IwVector3f[] normalArray = m_auxData3f.DataArray;
            IwVector3f[] vertArray = m_vertices.DataArray;
            int normalCount = m_auxData3f.Size;
            // The result is laid out as all vertices followed by all normals: with 3 vertices and
            // 3 normals it has 6 entries, and normal 0 sits at index 3. A mesh with normals but no
            // vertices returns null.
            if(vertArray != null && vertexCount != 0){
                normalAndVertices = new IwTArray<IwVector3f>(normalCount + vertexCount);
                normalAndVertices.SetSize((normalCount + vertexCount));
                IwVector3f[] normalDataArray = normalAndVertices.DataArray;
                for (int i = 0; i < vertexCount; i++)
                {
                    normalDataArray[i].x = vertArray[i].x;
                    normalDataArray[i].y = vertArray[i].y;
                    normalDataArray[i].z = vertArray[i].z;
                }
                for (int i = 0; i < normalCount; i++)
                {
                    int offSetNormalIndex = i + vertexCount;
                    normalDataArray[offSetNormalIndex].x = normalArray[i].x;
                    normalDataArray[offSetNormalIndex].y = normalArray[i].y;
                    normalDataArray[offSetNormalIndex].z = normalArray[i].z;
                }
                return normalAndVertices;
            }
            return null;
        }


        public override IwTArray<IwVector3f> GetVerticesAndNormalsOfTriangle(int faceID)
        {
            IwTArray<IwVector3f> normalAndVertices;
            MeshFactory.Instance().SetContext();
            int vertexCount = m_vertices.Size;
            IwVector3f[] vertArray = m_vertices.DataArray;
            IwVector3f[] normalArray = m_auxData3f.DataArray;
            int normalCount = m_auxData3f.Size;
            if(vertArray != null && vertexCount != 0){
                normalAndVertices = new IwTArray<IwVector3f>(normalCount + vertexCount);
                normalAndVertices.SetSize(normalCount + vertexCount);
                IwVector3f[] normalDataArray = normalAndVertices.DataArray;
                int index = 0;
                // Face faceID owns vertices faceID*3 to faceID*3+2; for example, face 2 copies
                // vertices 6, 7 and 8 into indices 0 to 2.
                for (int i = (faceID * 3); i < (faceID * 3) + 3; i++)
                {
                     IwVector3f temp_vertex = new IwVector3f();
                    temp_vertex.x = vertArray[i].x;
                    temp_vertex.y = vertArray[i].y;
                    temp_vertex.z = vertArray[i].z;
                    normalDataArray[(index++)] = temp_vertex;
                }
                // All normals, not only the face's, follow from index 3. With 9 vertices and 9
                // normals the array has 18 entries and indices 0 to 11 are written here.
                for (int i = 0; i < normalCount; i++)
                {
                    IwVector3f temp_normal = new IwVector3f();
                    temp_normal.x = normalArray[i].x;
                    temp_normal.y = normalArray[i].y;
                    temp_normal.z = normalArray[i].z;
                    normalDataArray[(index++)] = temp_normal;
                }
                return normalAndVertices;
            }
            return null;
        }


        public override void AddEdges(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals)
        {
            m_vertices.ReSet();
            m_vertices.Append(points);
            m_auxData3f.ReSet();
            m_auxData3f.Append(normals);
            VerticesHaveChanged = true;
        }

        /// <summary>
        /// This overload leaves m_auxData3f as it was, so normals from an earlier call stay paired
        /// with the new points.
        /// </summary>
        public override void AddEdges(IwTArray<IwVector3f> points)
        {
            m_vertices.ReSet();
            m_vertices.Append(points);
            VerticesHaveChanged = true;
         }

        public override int GetEdgeCount([MarshalAs(UnmanagedType.U1)]bool divideByVerticesPerEdge)
        {
                if(divideByVerticesPerEdge){
                    // Shifting right by one halves the count, since each edge uses two vertices: 7
                    // vertices give 3 edges, and the odd vertex is dropped.
                    return (int)((uint)m_vertices.Size >> 1);
                }
                return m_vertices.Size;
        }
        public override void DrawEdgesAsCylinders([MarshalAs(UnmanagedType.U1)]bool shouldEnable)
        {
            m_lines.m_drawAsCylinders = shouldEnable;
        }
        public override void DrawEdgesAsArrows([MarshalAs(UnmanagedType.U1)]bool shouldEnable, [MarshalAs(UnmanagedType.U1)]bool pointOnBothEnds)
        {
            m_lines.m_drawAsArrows = shouldEnable;
            m_lines.m_twoArrows = pointOnBothEnds;
        }
        /// <summary>
        /// Stored as float on the lines renderer; precision beyond float is lost.
        /// </summary>
        public override void SetCylinderRadius(double radius)
        {
            m_lines.m_cylinderRadius = (float)radius;
        }

        public override void SetCylinderScaleFactor(double scale)
        {
            m_lines.m_cylinderScaleFactor = (float)scale;
        }


        public override void AddTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals)
        {
            m_vertices.ReSet();
            m_vertices.Append(points);
            m_auxData3f.ReSet();
            m_auxData3f.Append(normals);
            VerticesHaveChanged = true;
         }
        public override void AddTriangles(IwTArray<IwVector3f> points)
        {
            m_vertices.ReSet();
            m_vertices.Append(points);
            VerticesHaveChanged = true;
        }
        /// <summary>
        /// Positions, normals and UVs are all replaced together, so the three arrays stay
        /// index-aligned as long as the inputs are.
        /// </summary>
        public override void AddUVTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector2f> uvPoints)
        {

            m_vertices.ReSet();
            m_vertices.Append(points);
            m_auxData3f.ReSet();
            m_auxData3f.Append(normals);
            m_uvData.ReSet();
            m_uvData.Append(uvPoints);
            VerticesHaveChanged = true;
         }
        /// <summary>
        /// Colors go into m_auxData3f, the same array that GetVertexNormal, GetVertexNormals and
        /// the combined getters read from.
        /// </summary>
        public override void AddColoredTriangles(IwTArray<IwVector3f> points, IwTArray<IwVector3f> colors)
        {
            m_vertices.ReSet();
            m_vertices.Append(points);
            m_auxData3f.ReSet();
            m_auxData3f.Append(colors);
            VerticesHaveChanged = true;
         }

        public override int GetFaceCount([MarshalAs(UnmanagedType.U1)]bool divideByVerticesPerFace)
        {
            if(divideByVerticesPerFace){
                // Integer division drops a partial triangle: 10 vertices give 3 faces.
                return (int)(m_vertices.Size / 3);
            }
            return m_vertices.Size;
        }
        public uint GetNumVerts()
        {
            return (uint)(m_vertices.Size);
        }

        public virtual void ApplySettings(int subset)
        {
        }
        unsafe private void DrawInternal(DrawableInstance inst, float* modelView)
        {
            // Exactly one branch matches a given primitive type. Points also call
            // FlushAuxPointData before rendering.
            if(inst.m_meshType == MeshPrimitiveType.MeshPoint){
                FlushAuxPointData();
                m_points.OnRender(this, inst, modelView);
            }
            if(inst.m_meshType == MeshPrimitiveType.MeshEdge){
                m_lines.OnRender(this, inst, modelView);
            }
            if(inst.m_meshType == MeshPrimitiveType.MeshTriangle){
                m_triangles.OnRender(this, inst, modelView);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if(disposing){
                {
                    // Each teardown step runs in the finally of the step before it, so a throw in
                    // one step still lets the later steps run. The order is resources, then the
                    // base class, then triangles, lines and points.
                    try {
                        ReleaseResources();
                    }
                        finally
                        {
                        try{
                            base.Dispose(true);

                        }finally 
                        {
                        try{
                            m_triangles.Dispose();
                        }finally 
                        {
                        try{
                            m_lines.Dispose();
                        }finally 
                        {
                        try{
                            m_points.Dispose();
                        }finally 
                        {
                         }} }
                        }} 
                }
                return;
            }
            // A call with disposing false only forwards to the base class and leaves the renderers
            // untouched.
            base.Dispose(disposing);
        }
    }
}
