/*
 * Stores an indexed polygon mesh as parallel arrays: vertex positions, texture coordinates and
 * normals, plus per-face vertex counts, index lists, material IDs, smoothing groups and bit flags.
 * Around these it builds derived structures on demand: a BVH tree, a tolerance taken from the
 * bounding box, and an edge topology in m_meshEdges that CreateEdgeTopology fills. String edges
 * are segments between two vertices. They are listed in StringEdges, looked up per vertex through
 * m_vertexToStringEdges, and placed in a spatial tree by SetupStringTree, which FindClosestString
 * needs first. The crease and boundary builders call CreateEdgeTopology and then construct an
 * IwStringEdge for each mesh edge that qualifies, passing the mesh to its constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Mesh
{
    [Serializable]
    public partial class IwMesh : IwAObject, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// The BVH tree is not serialized. After deserialization it stays null until the BVHTree
        /// getter rebuilds it.
        /// </summary>
        [NonSerialized]
        private IwBVHTree m_BVHTree;

        IwTArray<string> m_objectNames = null;
        IwTArray<int> m_objectFaceCounts = null;
        IwTArray<string> m_materialNames = null;
        IwTArray<IwVector3d> m_vertexPoints;
        IwTArray<IwVector3d> m_textureCoordinates;
        IwTArray<IwVector3d> m_normalVectors;
        IwTArray<int> m_faceVertexCounts;
        IwTArray<int> m_faceMaterialIDs;
        IwTArray<int> m_faceSmoothingGroups;
        IwTArray<int> m_faceVertexIndicies;
        IwTArray<int> m_faceTextureIndices;
        IwTArray<int> m_faceNormalIndicies;
        IwTArray<ListNodeBitFlags> m_faceBitFlags;

        IwTArray<IwTArray<IwStringEdge>> m_vertexToStringEdges; //used to find all string edges associated with a vertex
        IwTArray<IwStringEdge> m_stringEdges;
        IwTree<IwStringEdge> m_stringTree;

        IwExtent3d m_bBox;
        bool m_forceBBoxRecalc = false;
        bool m_oneToOneNormals = false;

        /// <summary>
        /// The crease and boundary builders read this only after calling CreateEdgeTopology. Each
        /// edge carries its face, its two vertices and radialEdgeIndex, the partner edge on the
        /// neighbouring face; ClusterGoButton takes -1 there to mean a lamina edge.
        /// </summary>
        IwTArray<IwMeshEdge> m_meshEdges;
        IwTArray<int> m_vertexEdgeHead;
        IwTArray<int> m_faceEdgeHead;
        IwTArray<int> m_faceVertexStarts;
        Dictionary<int, IwMeshFaceCluster> m_faceClusterTable;
        IwTArray<IwMeshFaceCluster> m_faceClusters = new IwTArray<IwMeshFaceCluster>();

        /// <summary>
        /// Because these are ThreadStatic, each thread sees its own copy, and each copy starts as
        /// null.
        /// </summary>
        [ThreadStatic]
        static IwSolutionArray m_tempSolutions1 = null;
        [ThreadStatic]
        static IwSolutionArray m_tempSolutions2 = null;
        [ThreadStatic]
        static IwTArray<int> m_tempIndices1 = null;
        [ThreadStatic]
        static IwTArray<int> m_tempIndices2 = null;

        /// <summary>
        /// A negative value means unset, so the first read of Tolerance computes a default.
        /// </summary>
        double m_tolerance = -1;

        #region methods

        #region constructor/destructors

        /// <summary>
        /// Reads the stored version and byte blob, then replays the bytes through ReadFromDB using
        /// that stored version, so older layouts are read by their own rules.
        /// </summary>
        public IwMesh(SerializationInfo info, StreamingContext context)
        {
            //deserialize it
            int iver = info.GetInt32("version");
            byte[] by = (byte[])info.GetValue("bytes", typeof(byte[]));
            IwTArray<IwAttribute> localAtts = new IwTArray<IwAttribute>();

            MemoryStream memstream = new MemoryStream(by);
            IwDatabaseIO io = new IwDatabaseIO(IwIOType.ReadFromDatabase, memstream);
            ReadFromDB(iver, io);
        }

        /// <summary>
        /// The stream carries no version here, so it is read as CurrentVersion and must hold data
        /// in that layout.
        /// </summary>
        public IwMesh(MemoryStream stream)
        {
            IwDatabaseIO io = new IwDatabaseIO(IwIOType.ReadFromDatabase, stream);
            int ver = CurrentVersion;
            ReadFromDB(ver, io);
        }

        public IwMesh()
        {
            Initialize();
        }

        #endregion

        #region properties

        /// <summary>
        /// Gets or Sets the Tolerance.  Tolerance is used in all operations that walk the stringedges.  If the values are not set
        /// it initializes the tolerance with the following: 
        /// tolerance = 1e-6 * boundingbox diagonal length / 1000.
        /// This is made into a property so this initialization isn't done until it's needed
        /// </summary>
        public double Tolerance
        {
            get
            {
                // Example: a bounding-box diagonal of 1000 gives 1e-6 * 1000 / 1000 = 1e-6.
                // Setting a negative value makes the next read recompute this default, while 0 is
                // kept as it is.
                if (m_tolerance < 0)
                {
                    //create default tolerance
                    m_tolerance = 1e-6 * GetOrCalculateBoundingBox().DiagonalVector.Length() / 1000;
                }

                return m_tolerance;
            }
            set
            {
                m_tolerance = value;
            }
        }
        /// <summary>
        /// ReadFromDB receives this as the version when the stream constructor reads data, so
        /// changing it changes how such streams are parsed.
        /// </summary>
        public static int CurrentVersion = 2;

        public IwBVHTree BVHTree
        {
            get
            {
                // The tree is built on first access. The setter disposes the tree it replaces, so
                // a tree assigned here is owned by the mesh from then on.
                if (m_BVHTree == null)
                {
                    m_BVHTree = new IwBVHTree(this);
                }
                return m_BVHTree;
            }
            set
            {
                if (m_BVHTree != null)
                {
                    m_BVHTree.Dispose();
                }
                m_BVHTree = value;
            }
        }

        /// <summary>
        /// Lets callers test for a tree without the BVHTree getter building one.
        /// </summary>
        public bool HasBVHTree()
        {
            if (m_BVHTree != null)
                return true;

            return false;
        }

        public IwTArray<IwVector3d> TextureCoordinates
        {
            get { return m_textureCoordinates; }
        }
        public IwTArray<IwVector3d> NormalVectors
        {
            get
            {
                return m_normalVectors;
            }
        }
        public IwTArray<IwVector3d> VertexPoints
        {
            get { return m_vertexPoints; }
        }
        public IwTArray<int> FaceVertexIndicies
        {
            get { return m_faceVertexIndicies; }
        }
        public IwTArray<int> FaceTextureIndicies
        {
            get { return m_faceTextureIndices; }
        }
        public IwTArray<int> FaceVertexCounts
        {
            get { return m_faceVertexCounts; }
        }
        public IwTArray<int> FaceNormalIndicies
        {
            get { return m_faceNormalIndicies; }
            // The setter swaps in the array as given and does not check its length against the
            // faces.
            set { m_faceNormalIndicies = value; }
        }
        public IwTArray<ListNodeBitFlags> FaceBitFlags
        {
            get { return m_faceBitFlags; }
        }
        public IwTArray<int> FaceMaterialIDs
        {
            get
            {
                return m_faceMaterialIDs;
            }
        }
        public IwTArray<int> FaceSmoothingGroups
        {
            get
            {
                return m_faceSmoothingGroups;
            }
        }
        public IwTArray<IwTArray<IwStringEdge>> VertexToStringEdges
        {
            get
            {
                return m_vertexToStringEdges;
            }
        }
        public IwTArray<IwStringEdge> StringEdges
        {
            get
            {
                return m_stringEdges;
            }
            set
            {
                m_stringEdges = value;
            }
        }

        public IwTree<IwStringEdge> StringTree
        {
            get
            {
                return m_stringTree;
            }
            set
            {
                m_stringTree = value;
            }
        }
        #endregion

        #region methods

        #region string edges

        /// <summary>
        /// A table whose size already matches the vertex count is kept with its contents. A missing
        /// table, or one of the wrong size, is replaced by a fresh table with one slot per vertex,
        /// so call this again after the vertex count changes.
        /// </summary>
        public void InitializeVertToStringEdges()
        {
            if (m_vertexToStringEdges == null || m_vertexToStringEdges.Size != NumberOfVertices)
            {
                if (m_vertexToStringEdges != null)
                {
                    m_vertexToStringEdges.Dispose();
                }

                m_vertexToStringEdges = new IwTArray<IwTArray<IwStringEdge>>();
                m_vertexToStringEdges.SetSize(NumberOfVertices);
            }
        }

        /// <summary>
        /// StringEdges gets a new empty array only when one existed; a null list stays null. The
        /// spatial string tree is left alone, so ClearStringTree is needed as well to drop stale
        /// entries.
        /// </summary>
        public void ClearStringEdges()
        {
            if (m_vertexToStringEdges != null)
            {
                m_vertexToStringEdges.Dispose();
            }

            if (StringEdges != null)
            {
                StringEdges.Dispose();
                StringEdges = new IwTArray<IwStringEdge>();
            }
        }

        [ThreadStatic]
        static IwTArray<int> m_semiRandomIndices;
        /// <summary>
        /// Returns every vertex index exactly once: first each tenth index, then all the others in
        /// ascending order. Example with n = 25: 0, 10, 20, then 1..9, 11..19 and 21..24. The order
        /// is fixed, with no randomness. Only dim1Indices and dim2Indices ever receive entries; the
        /// other arrays are appended empty.
        /// </summary>
        public IwTArray<int> GetSemiRandomVertexIndices()
        {
            IwTArray<int> dim1Indices = new IwTArray<int>();
            IwTArray<int> dim2Indices = new IwTArray<int>();
            IwTArray<int> dim3Indices = new IwTArray<int>();
            IwTArray<int> dim4Indices = new IwTArray<int>();
            IwTArray<int> dim5Indices = new IwTArray<int>();
            IwTArray<int> dim6Indices = new IwTArray<int>();
            IwTArray<int> dim7Indices = new IwTArray<int>();
            IwTArray<int> dim8Indices = new IwTArray<int>();
            IwTArray<int> dim9Indices = new IwTArray<int>();
            IwTArray<int> dim0Indices = new IwTArray<int>();

            int n = this.NumberOfVertices;
            for (int i0 = 0; i0 < n; i0 += 10)
            {
                dim1Indices.Add(i0);

                if (i0 + 1 < n)
                    dim2Indices.Add(i0 + 1);
                if (i0 + 2 < n)
                    dim2Indices.Add(i0 + 2);
                if (i0 + 3 < n)
                    dim2Indices.Add(i0 + 3);
                if (i0 + 4 < n)
                    dim2Indices.Add(i0 + 4);
                if (i0 + 5 < n)
                    dim2Indices.Add(i0 + 5);
                if (i0 + 6 < n)
                    dim2Indices.Add(i0 + 6);
                if (i0 + 7 < n)
                    dim2Indices.Add(i0 + 7);
                if (i0 + 8 < n)
                    dim2Indices.Add(i0 + 8);
                if (i0 + 9 < n)
                    dim2Indices.Add(i0 + 9);
            }

            IwTArray<int> bothAll = new IwTArray<int>();
            int c1 = bothAll.Append(dim1Indices);
            int c2 = bothAll.Append(dim2Indices);
            int c3 = bothAll.Append(dim3Indices);
            int c4 = bothAll.Append(dim4Indices);
            int c5 = bothAll.Append(dim5Indices);
            int c6 = bothAll.Append(dim6Indices);
            int c7 = bothAll.Append(dim7Indices);
            int c8 = bothAll.Append(dim8Indices);
            int c9 = bothAll.Append(dim9Indices);
            int c0 = bothAll.Append(dim0Indices);

            // Each index goes into exactly one of the two filled lists, so the total must equal
            // the vertex count.
            if (bothAll.Size != n)
            {
                IwAssert.Fails("doesn't add up!");
            }

            return bothAll;
        }

        /// <summary>
        /// Returns true even when the vertex's list exists but is empty. VertexGetStringEdges
        /// returns null in that case. A negative index is not checked.
        /// </summary>
        public bool VertexHasStringEdges(int vertexToTest)
        {
            if (VertexToStringEdges == null)
                return false;

            if (VertexToStringEdges.Size <= vertexToTest)
                return false;

            if (VertexToStringEdges[vertexToTest] == null)
                return false;

            return true;
        }

        /// <summary>
        /// A string edge between the two vertices appears in both per-vertex lists, so this tests
        /// every pair with ==. The cost is the product of the two list sizes.
        /// </summary>
        public bool HasStringEdgeBetweenVertices(int vert1, int vert2)
        {
            IwTArray<IwStringEdge> string1 = VertexGetStringEdges(vert1);
            IwTArray<IwStringEdge> string2 = VertexGetStringEdges(vert2);

            if (string1 == null || string2 == null)
                return false;

            foreach (IwStringEdge strEdge1 in string1)
            {
                foreach (IwStringEdge strEdge2 in string2)
                {
                    if (strEdge1 == strEdge2)
                        return true;
                }
            }

            return false;
        }

        public IwTArray<IwStringEdge> VertexGetStringEdges(int vertexToTest)
        {
            if (VertexToStringEdges == null)
                return null;

            if (VertexToStringEdges.Size <= vertexToTest)
                return null;

            if (VertexToStringEdges[vertexToTest] == null)
                return null;

            if (VertexToStringEdges[vertexToTest].Size == 0)
                return null;

            return VertexToStringEdges[vertexToTest];
        }

        public void ClearStringTree()
        {
            if (StringTree != null)
            {
                StringTree.Dispose();
            }
            StringTree = null;
        }
        /// <summary>
        /// The tree is built only once. String edges added later are missing from it until
        /// ClearStringTree is called and this runs again. Each edge is boxed by its two endpoints
        /// within a root sized to the mesh's bounding box.
        /// </summary>
        public void SetupStringTree()
        {
            //already created, just return
            if (StringTree != null)
            {
                return;
            }

            IwTree<IwStringEdge> tempTree = new IwTree<IwStringEdge>(this.GetOrCalculateBoundingBox());
            if (this.StringEdges != null)
            {
                foreach (IwStringEdge str in this.StringEdges)
                {
                    IwExtent3d stringAABB = new IwExtent3d(this.VertexPoints[str.m_startVertex]);
                    stringAABB.AddPoint3d(this.VertexPoints[str.m_endVertex]);
                    tempTree.AddToSpatialTree(stringAABB, str);
                }
            }

            this.StringTree = tempTree;
        }

        /// <summary>
        /// SetupStringTree must run first, because this reads StringTree without a null check. The
        /// box query uses an axis-aligned cube of half-width searchRadius around the point. Exact
        /// segment distance then keeps only candidates strictly closer than searchRadius. When none
        /// qualify, the result is null, distance is the large start value and parameter is 0.
        /// </summary>
        public IwStringEdge FindClosestString(IwVector3d pnt, double searchRadius, out double distance, out double parameter)
        {
            IwExtent3d checkExtent = new IwExtent3d(pnt);
            checkExtent.ExpandAbsolute(searchRadius);
            IwTArray<IwStringEdge> closeStrings = new IwTArray<IwStringEdge>();
            this.StringTree.GetObjectsInBox(checkExtent, closeStrings);

            IwVector3d[] verts = this.VertexPoints.DataArray;
            // Any real distance beats this start value, so the first candidate within the radius
            // replaces it.
            double dist = 1.7976931348623158e+307;
            double param = 0;
            IwStringEdge closestString = null;

            foreach (var str in closeStrings)
            {
                double d, p;
                IwGeometryUtilities.SegmentPointDistance(verts[str.m_startVertex], verts[str.m_endVertex], pnt,
                    out d, out p);

                if (d < dist)
                {
                    if (d < searchRadius)
                    {
                        dist = d;
                        param = p;
                        closestString = str;
                    }
                }
            }

            distance = dist;
            parameter = param;
            return closestString;
        }

        /// <summary>
        /// Builds a string edge on each interior edge where the two faces differ in material, or
        /// where their normals differ by more than creaseAngleDeg. Example with 30 degrees: faces
        /// at 90 degrees get a string, while faces at 10 degrees get one only if their materials
        /// differ. Lamina edges are skipped because they have no second face.
        /// </summary>
        public void CreateCreaseEdgeStrings(double creaseAngleDeg)
        {
            CreateEdgeTopology();
            IwTArray<IwVector3d> faceNormals = CreateAllFaceNormals();
            int numMeshEdges = m_meshEdges.Size;

            for (int i = 0; i < numMeshEdges; i++)
            {
                IwMeshEdge meshEd = m_meshEdges[i];
                if (meshEd.IsLamina())
                {
                    continue;
                }

                int faceIndex = meshEd.faceIndex;
                int radialEdgeIndex = meshEd.radialEdgeIndex;

                // A shared edge appears once per adjacent face. Only the copy whose partner has
                // the larger index is processed, so each crease yields one string.
                if (radialEdgeIndex <= meshEd.meshEdgeIndex)
                {
                    continue;
                }

                int faceIndex2 = m_meshEdges[radialEdgeIndex].faceIndex;

                bool createString = false;

                // The material test is used only when there is one material ID per face. Otherwise
                // only the normal angle decides.
                if (this.FaceMaterialIDs != null)
                {
                    if (this.FaceMaterialIDs.Size == this.NumberOfFaces)
                    {
                        int matIndex1 = this.FaceMaterialIDs[faceIndex];
                        int matIndex2 = this.FaceMaterialIDs[faceIndex2];
                        if (matIndex1 != matIndex2)
                        {
                            createString = true;
                        }
                    }
                }

                if (!createString)
                {
                    IwVector3d fN1 = faceNormals[faceIndex];
                    IwVector3d fN2 = faceNormals[faceIndex2];

                    double angle = fN1.AngleBetweenInDegrees(fN2);
                    if (angle > creaseAngleDeg)
                    {
                        createString = true;
                    }
                }

                if (createString)
                {
                    new IwStringEdge(this, 1, meshEd.startVertex, meshEd.endVertex);
                }
            }
        }

        /// <summary>
        /// Without a tessellated reference, every lamina mesh edge becomes a string edge. With one,
        /// a lamina mesh edge qualifies only if its midpoint lies within maxDistanceToTessellated
        /// of a lamina edge or lamina vertex of that reference.
        /// </summary>
        public void CreateBoundaryEdgeStrings(IwPolyBrep tessellated, double maxDistanceToTessellated)
        {
            if (tessellated != null)
            {
                // The solver receives the squared distance, while the returned solution value is
                // compared below with the unsquared distance.
                double maxDistSqrd = maxDistanceToTessellated*maxDistanceToTessellated;

                IwTArray<IwPolyEdge> laminaEdges = tessellated.GetLaminaEdges();
                IwExtent3d bBox = tessellated.CalculateBoundingBox();
                // Growing the box by 1% keeps edges that lie on the reference's outer bounds
                // inside the tree root.
                bBox.ExpandRelative(0.01);
                IwTree<IwAObject> lamEdgesTree = new IwTree<IwAObject>(bBox);

                foreach (IwPolyEdge laminaEd in laminaEdges)
                {
                    // Init resets the shared box so that it holds only this edge's two endpoints
                    // before the edge is inserted.
                    bBox.Init();
                    bBox.AddPoint3d(laminaEd.StartPoint);
                    bBox.AddPoint3d(laminaEd.EndPoint);          
                    lamEdgesTree.AddToSpatialTree(bBox, laminaEd);
                }

                CreateEdgeTopology();
                IwTArray<IwVector3d> faceNormals = CreateAllFaceNormals();
                int numMeshEdges = m_meshEdges.Size;
                for (int t = 0; t < numMeshEdges; t++)
                {
                    IwMeshEdge meshEd = m_meshEdges[t];
                    if (!meshEd.IsLamina())
                    {
                        continue;
                    }

                    IwVector3d midPoint = (VertexPoints[meshEd.startVertex] + VertexPoints[meshEd.endVertex])/2.0;

                    IwSolutionArray meshSolutions = new IwSolutionArray(4);
                    IwPolySolver.PointSolveWithTrees(
                        tessellated, //arrayOfPolyBrepsA
                        midPoint, //pointB
                        IwSolverOperationType.Minimize, //opType
                        IwSolutionRequestedType.Single, //requestedResult
                        this.Tolerance, //tol
                        maxDistSqrd, //maxdist
                        null, //activeA
                        null, //activeB
                        lamEdgesTree, //arrayOfPolyBrepsATrees
                        null, //arrayOfPolyBrepsBTrees
                        meshSolutions); //solnArrayOfObjects

                    if (meshSolutions.Size == 0)
                    {
                        continue;
                    }
                    // The closest object may be an edge or a vertex. The mesh edge is rejected if
                    // that object is an interior poly edge or a non-lamina poly vertex. An object
                    // of any other type is accepted.
                    var soln0 = meshSolutions[0];
                    if (soln0.m_vStart.m_dSolutionValue > maxDistanceToTessellated)
                    {
                        continue;
                    }

                    IwPolyEdge polyEd = soln0.m_apObjects[0] as IwPolyEdge;
                    IwPolyVertex polyVert = soln0.m_apObjects[0] as IwPolyVertex;
                    if (polyEd != null)
                    {
                        if (!polyEd.IsLamina())
                            continue;
                    }
                    if (polyVert != null)
                    {
                        if (!polyVert.IsLaminaVertex())
                            continue;
                    }

                    new IwStringEdge(this, 1, meshEd.startVertex, meshEd.endVertex);
                }
            }
            else
            {
                CreateEdgeTopology();
                IwTArray<IwVector3d> faceNormals = CreateAllFaceNormals();
                int numMeshEdges = m_meshEdges.Size;
                for (int t = 0; t < numMeshEdges; t++)
                {
                    IwMeshEdge meshEd = m_meshEdges[t];
                    if (!meshEd.IsLamina())
                    {
                        continue;
                    }

                    new IwStringEdge(this, 1, meshEd.startVertex, meshEd.endVertex);
                }
            }
        }

        public void AssignNormals(IwTArray<IwVector3d> normals)
        {
            m_normalVectors = normals;
        }




        #endregion string edges

        /// <summary>
        /// Collects the lamina edges from faceEdges, where radialEdgeIndex is -1, and indexes them
        /// in a spatial tree. It then seeds ClusterRecursive from each edge not yet grouped, and
        /// turns each non-empty strayEdges result into a new group in clusters. The returned flag
        /// is never changed from false.
        /// </summary>
        bool ClusterGoButton(IwTArray<IwMeshEdge> faceEdges, IwTGroups<IwMeshEdge> clusters)
        {
            clusters.ReSet();

            bool fail = false;
            int numFaceEdges = faceEdges.Size;

            IwExtent3d aabb = new IwExtent3d(); aabb.Init();
            IwTArray<IwMeshEdge> lamEds = new IwTArray<IwMeshEdge>();
            for (int i = 0; i < numFaceEdges; i++)
            {
                IwMeshEdge mesh = faceEdges[i];
                if (mesh.radialEdgeIndex == -1)
                {
                    lamEds.Add(mesh);

                    int v1 = mesh.startVertex;
                    int v2 = mesh.endVertex;
                    IwVector3d p1 = this.VertexPoints[v1];
                    IwVector3d p2 = this.VertexPoints[v2];

                    aabb.AddPoint3d(p1);
                    aabb.AddPoint3d(p2);
                }
            }

            // Example: a diagonal of 2 gives a padding of 2e-6. A box with a diagonal under 1e-6
            // falls below 1e-12 and is padded by 2e-12 instead.
            double aabbTol = aabb.DiagonalVector.Length()*1e-6;
            aabbTol = (aabbTol < 1e-12) ? 2e-12 : aabbTol;
            aabb.ExpandAbsolute(aabbTol);

            // Debug drawing depends on this local flag, which is set to false, so the Gfx calls do
            // not run.
            bool drawGraphics = false;

            if (drawGraphics)
            {
                Gfx.Blue();
                for (int i = 0; i < lamEds.Size;  i++)
                {
                    IwMeshEdge meshEd = lamEds[i];
                    int v1 = meshEd.startVertex;
                    int v2 = meshEd.endVertex;
                    IwVector3d p1 = this.VertexPoints[v1];
                    IwVector3d p2 = this.VertexPoints[v2];
                    Gfx.DrawLine(p1, p2);
                }
            }

            IwTree<IwMeshEdge> tempTree = new IwTree<IwMeshEdge>(aabb);

            int numLamEds = lamEds.Size;
            for (int i = 0; i < numLamEds; i++)
            {
                IwMeshEdge lamEd = lamEds[i];

                int v1 = lamEd.startVertex;
                int v2 = lamEd.endVertex;
                IwVector3d p1 = this.VertexPoints[v1];
                IwVector3d p2 = this.VertexPoints[v2];
                IwExtent3d search = new IwExtent3d();
                search.Init();
                search.AddPoint3d(p1);
                search.AddPoint3d(p2);

                // Padding each edge box by 1e-12 lets edges that touch only at an endpoint overlap
                // in tree queries.
                search.ExpandAbsolute(1e-12);

                tempTree.AddToSpatialTree(search, lamEd);

            }

            int counter = 0;

            IwTArray<IwMeshEdge> strayEdges = new IwTArray<IwMeshEdge>();
            HashSet<IwMeshEdge> checkBox = new HashSet<IwMeshEdge>();
            for (int i = 0; i < numLamEds; i++)
            {
                IwMeshEdge lamEd = lamEds[i];
                if (checkBox.Contains(lamEd))
                {
                    continue;
                }

                ClusterRecursive(lamEd, tempTree, strayEdges);

                // Whatever strayEdges holds after the call becomes the new group. Its size is
                // added to counter.
                if (strayEdges.Size > 0)
                {
                    counter += strayEdges.Size;

                    clusters.NewGroup();
                    bool makeRed = false;
                    for (int k = 0; k < strayEdges.Size; k++)
                    {
                        clusters.AddObjectToCurrentGroup(strayEdges[k]);

                        // HashSet.Add returns false for an edge already grouped, which marks that
                        // edge as belonging to two groups. That mark is used only for the red
                        // debug drawing.
                        bool didntExist = checkBox.Add(strayEdges[k]);
                        if (!didntExist)
                            makeRed = true;
                    }

                    if (drawGraphics)
                    {
                        if (makeRed)
                        {
                            Gfx.Red();
                            for (int k = 0; k < strayEdges.Size; k++)
                            {
                                IwMeshEdge meshEd = strayEdges[k];
                                int v1 = meshEd.startVertex;
                                int v2 = meshEd.endVertex;
                                IwVector3d p1 = this.VertexPoints[v1];
                                IwVector3d p2 = this.VertexPoints[v2];
                                Gfx.DrawLine(p1, p2);
                            }
                        }
                    }
                }
            }

            // Compares the edges placed in groups with the lamina edge count. A mismatch only
            // writes an empty console line and does not change the result.
            if (counter != numLamEds)
            {
                Console.WriteLine("");
            }

            return fail;
        }
        #endregion

        #endregion
    }
}
