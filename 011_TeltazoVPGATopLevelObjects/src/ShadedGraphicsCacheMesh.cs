/*
 * Keeps a triangle mesh for display and picking, and tracks per-triangle display state for it.
 * Constructors and factory methods fill the mesh's vertex buffer and index buffer and size its
 * per-triangle ShaderFlags, while a MeshMapper ties each triangle number (mesh id) to a unique id
 * of the element it came from. SetAttributes and SetAttributesA turn selection, hover and
 * constraint state into one flag per triangle, working over ranges in parallel; HideEntities and
 * RemoveHighlights edit the same flags directly. BuildTree packs triangles and flags into a
 * spatial tree of per-face boxes; GenerateMesh, SetVertices and GenerateJoinedMesh set
 * m_forceTreeRebuild, which BuildTree clears when it completes. JoinWith merges two meshes into a
 * new one, and ExtractSubsetMeshes splits this mesh into compact per-subset arrays, each with a
 * content hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;

using System.Threading.Tasks;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Most members assume Mesh.ShaderFlags has one entry per triangle, that is Mesh.Indices.Size /
    /// 3, and that Mapper.MeshIdToUniqueId is indexed by the same triangle number; the buffer
    /// constructors, GenerateMesh and GenerateJoinedMesh all reset the flags to that size right
    /// after setting indices.
    /// </summary>
    public class ShadedGraphicsCacheMesh : AbsGraphicsCacheMesh
    {
        /// <summary>
        /// Offset basis and prime of 64-bit FNV-1a: the fingerprint starts from the offset and
        /// multiplies by the prime after each byte it mixes in.
        /// </summary>
        private const ulong GeometryHashOffset = 0xcbf29ce484222325UL;
        private const ulong GeometryHashPrime = 0x100000001b3UL;

        /// <summary>
        /// Mixes the eight bytes of value into hash, lowest byte first, xoring each byte in and
        /// then multiplying by the prime; the 64-bit product is meant to wrap on overflow. A uint
        /// argument widens to ulong, so its four high bytes enter as zeros.
        /// </summary>
        private static void AppendGeometryHash(ref ulong hash, ulong value)
        {
            for (var i = 0; i < 8; i++)
            {
                hash ^= (byte)(value >> (8 * i));
                hash *= GeometryHashPrime;
            }
        }

        /// <summary>
        /// Hashes each component's raw float bit pattern rather than its numeric value, so 0.0f and
        /// -0.0f, which compare equal, still give different fingerprints.
        /// </summary>
        private static void AppendGeometryHash(ref ulong hash, IwVector3f value)
        {
            AppendGeometryHash(ref hash, (uint)BitConverter.SingleToInt32Bits(value.x));
            AppendGeometryHash(ref hash, (uint)BitConverter.SingleToInt32Bits(value.y));
            AppendGeometryHash(ref hash, (uint)BitConverter.SingleToInt32Bits(value.z));
        }

        /// <summary>
        /// Order-sensitive 64-bit hash of a subset's extracted geometry: each of the four arrays
        /// adds a fixed section tag, then its length, then its elements in order. The tags and
        /// length prefixes stop values from shifting between sections unnoticed, so moving data
        /// from vertices into normals changes the result. A null array and an empty array hash
        /// alike, since both add a length of 0 and no elements.
        /// </summary>
        private static ulong GetSubsetGeometryFingerprint(
            IwTArray<int> indices,
            IwTArray<IwVector3f> vertices,
            IwTArray<IwVector3f> normals,
            IwTArray<IwVector3f> textureUVs)
        {
            var hash = GeometryHashOffset;

            // Every section opens with its own constant, so identical contents in two different
            // arrays enter the stream at distinguishable points.
            AppendGeometryHash(ref hash, 0x494E4449434553UL);
            AppendGeometryHash(ref hash, (uint)(indices?.Size ?? 0));
            if (indices != null)
            {
                // The (uint) cast keeps negative indices distinct instead of failing: -1 enters
                // the hash as 0xFFFFFFFF.
                for (var i = 0; i < indices.Size; i++)
                    AppendGeometryHash(ref hash, (uint)indices[i]);
            }

            AppendGeometryHash(ref hash, 0x5645525449434553UL);
            AppendGeometryHash(ref hash, (uint)(vertices?.Size ?? 0));
            if (vertices != null)
            {
                for (var i = 0; i < vertices.Size; i++)
                    AppendGeometryHash(ref hash, vertices[i]);
            }

            AppendGeometryHash(ref hash, 0x4E4F524D414C53UL);
            AppendGeometryHash(ref hash, (uint)(normals?.Size ?? 0));
            if (normals != null)
            {
                for (var i = 0; i < normals.Size; i++)
                    AppendGeometryHash(ref hash, normals[i]);
            }

            AppendGeometryHash(ref hash, 0x555653UL);
            AppendGeometryHash(ref hash, (uint)(textureUVs?.Size ?? 0));
            if (textureUVs != null)
            {
                for (var i = 0; i < textureUVs.Size; i++)
                    AppendGeometryHash(ref hash, textureUVs[i]);
            }

            return hash;
        }

        /// <summary>
        /// This constructor shallow copies its Mesh
        /// </summary>
        public ShadedGraphicsCacheMesh(ShadedGraphicsCacheMesh referencedCache, IwColor color, bool visible = true)
            : base(color, referencedCache.CacheType, visible)
        {
            // Copy constructor: the cache type comes from referencedCache, and the factory builds
            // the new triangle mesh from the referenced one, passing whether that cache is a
            // Gizmo.
            var meshToCopy = referencedCache.Mesh;
            Mesh = MeshFactory.Instance.CreateMesh(this, MeshPrimitiveType.MeshTriangle, meshToCopy,
                referencedCache.CacheType == GraphicsCacheObjType.Gizmo);
            Mesh.IsSelectable = IsSelectable;
            this.Visible = visible;
            // The mapper present at this point is disposed before being replaced, and the
            // replacement copies referencedCache's mapper over every mesh id from 0 to Size-1,
            // e.g. ids 0, 1, 2 for a mapper of size 3, so each triangle maps to the same unique id
            // as in the source.
            Mapper.Dispose();
            Mapper = referencedCache.Mapper.Copy(Enumerable.Range(0, referencedCache.Mapper.MeshIdToUniqueId.Size));
            Transparency = 0;
        }
        public ShadedGraphicsCacheMesh(IwTArray<IwMaterialInstance> materials, IwTArray<int> materialStartIndices,
            IwTArray<int> indexBuffer,
            IwTArray<IwVector3f> vertexBuffer,
            IwTArray<IwVector3f> normalBuffer,
            IwTArray<IwVector3f> uvBuffer,
            IwColor color,
            GraphicsCacheObjType cacheType,
            bool visible = true)
            : base(color, cacheType, visible)
        {
            // The factory creates an empty triangle mesh, flagged as a gizmo only for the Gizmo
            // cache type; vertex, normal and UV data are then added before any indices are set.
            Mesh = MeshFactory.Instance.CreateMesh(this, MeshPrimitiveType.MeshTriangle, null,
                cacheType == GraphicsCacheObjType.Gizmo);
            Mesh.IsSelectable = IsSelectable;
            Mesh.VBMesh.AddUVTriangles(vertexBuffer, normalBuffer, uvBuffer);

            // Material runs are applied only when more than one start index is given; with null or
            // a single entry the whole index buffer is set as one run through the plain overload.
            if (materialStartIndices != null && materialStartIndices.Size > 1)
            {
                Mesh.SetIndices(indexBuffer, materialStartIndices, materials);
            }
            else
            {
                Mesh.SetIndices(indexBuffer);
            }

            this.Visible = visible;
            Mapper = new MeshMapper();

            // Flags are cleared and sized after SetIndices because the size is read from
            // Mesh.Indices: 36 indices give 12 flags, one per triangle.
            Mesh.ShaderFlags.ReSet();
            Mesh.ShaderFlags.SetSizeExact(Mesh.Indices.Size / 3);
            Transparency = 0;
        }
        public ShadedGraphicsCacheMesh(IwTArray<int> indexBuffer,
            IwTArray<IwVector3f> vertexBuffer,
            IwTArray<IwVector3f> normalBuffer,
            IwTArray<IwVector3f> uvBuffer,
            IwColor color,
            GraphicsCacheObjType cacheType,
            bool visible = true)
            : base(color, cacheType, visible)
        {
            // Same build as the material constructor, minus material runs: the whole index buffer
            // is always set as one run.
            Mesh = MeshFactory.Instance.CreateMesh(this, MeshPrimitiveType.MeshTriangle, null,
                cacheType == GraphicsCacheObjType.Gizmo);
            Mesh.IsSelectable = IsSelectable;
            Mesh.VBMesh.AddUVTriangles(vertexBuffer, normalBuffer, uvBuffer);
            Mesh.SetIndices(indexBuffer);
            this.Visible = visible;
            Mapper = new MeshMapper();

            Mesh.ShaderFlags.ReSet();
            Mesh.ShaderFlags.SetSizeExact(Mesh.Indices.Size / 3);
            Transparency = 0;
        }
        public ShadedGraphicsCacheMesh(ShaderIBMesh mesh, IwColor color, GraphicsCacheObjType cacheType, bool visible = true)
            : base(color, cacheType, visible)
        {
            // A null mesh makes the factory create an empty triangle mesh; otherwise the given
            // instance becomes Mesh. Neither path sizes ShaderFlags, which SetAttributes does
            // later when it finds them empty.
            if (mesh == null)
            {
                Mesh = MeshFactory.Instance.CreateMesh(this, MeshPrimitiveType.MeshTriangle, null,
                    cacheType == GraphicsCacheObjType.Gizmo);
                Mesh.IsSelectable = IsSelectable;
            }
            else
            {
                Mesh = mesh;
                Mesh.IsSelectable = IsSelectable;
            }
            this.Visible = visible;
            Mapper = new MeshMapper();
            Transparency = 0;
        }

        /// <summary>
        /// Builds one compact set of arrays per subset, in three passes: note the names in use,
        /// name the unnamed subsets on the mesh itself, then extract. The returned array and its
        /// contents belong to the caller; on any exception everything built so far is disposed and
        /// nothing is returned.
        /// </summary>
        public IwTArray<ExtractedSubset> ExtractSubsetMeshes(bool includeEmptySubsets = false)
        {
            var subsetMeshes = new IwTArray<ExtractedSubset>();
            var succeeded = false;
            try
            {
                var ogMesh = Mesh;
                var indices = ogMesh.Indices;
                var vbMesh = ogMesh.VBMesh;
                var vertices = vbMesh?.Vertices;
                var normals = vbMesh?.Normals;
                var uvs = vbMesh?.UVOrColors;
                // Ordinal set of names already taken, so generated names never repeat an existing
                // one; null, empty and whitespace-only names count as unnamed and are not added.
                var usedSubsetNames = new HashSet<string>(StringComparer.Ordinal);
                foreach (var subset in ogMesh.Subsets)
                {
                    if (!string.IsNullOrWhiteSpace(subset.Name))
                        usedSubsetNames.Add(subset.Name);
                }

                // The counter is shared by all unnamed subsets and skips taken names: with an
                // existing "Subset_1" and two unnamed subsets, the first tries Subset_1, fails,
                // and gets Subset_2, and the second gets Subset_3.
                var unnamedSubsetIndex = 1;
                foreach (var subset in ogMesh.Subsets)
                {
                    if (string.IsNullOrWhiteSpace(subset.Name))
                    {
                        string generatedName;
                        do
                        {
                            generatedName = "Subset_" + unnamedSubsetIndex++;
                        }
                        while (!usedSubsetNames.Add(generatedName));

                        subset.Name = generatedName;
                    }
                }

                // sourceSubsetIndex counts every subset, including empty ones skipped below, so it
                // stays the subset's position in ogMesh.Subsets.
                var subsetIndex = 0;
                foreach (var subset in ogMesh.Subsets)
                {
                    var sourceSubsetIndex = subsetIndex++;
                    // These four arrays are created per subset and disposed in the finally block
                    // unless they were handed to an ExtractedSubset.
                    IwTArray<int> subIndices = new IwTArray<int>();
                    IwTArray<IwVector3f> subVertices = new IwTArray<IwVector3f>();
                    IwTArray<IwVector3f> subNormals = new IwTArray<IwVector3f>();
                    IwTArray<IwVector3f> subUvs = new IwTArray<IwVector3f>();
                    var subsetSucceeded = false;
                    try
                    {
                        // Maps an original vertex index to its compact index, in order of first
                        // use: indices 5, 7, 5, 9 become vertices 5, 7, 9 and sub-indices 0, 1, 0,
                        // 2.
                        Dictionary<int, int> map = new Dictionary<int, int>();

                        // Remap Indices
                        for (int i = subset.StartIndex; i < subset.EndIndex; i++)
                        {
                            // Reads the index range from StartIndex inclusive to EndIndex
                            // exclusive, so a subset with equal bounds yields empty arrays.
                            int originalIdx = indices[i];

                            if (!map.ContainsKey(originalIdx))
                            {
                                map.Add(originalIdx, subVertices.Size);

                                // We need to verify the original arrays are long enough,
                                // otherwise fill with defaults (though usually they match)
                                if (vertices != null && vertices.Size > originalIdx)
                                    subVertices.Add(vertices[originalIdx]);
                                else
                                    subVertices.Add(new IwVector3f(0, 0, 0));

                                if (normals != null && normals.Size > originalIdx)
                                    subNormals.Add(normals[originalIdx]);
                                else
                                    subNormals.Add(new IwVector3f(0, 0, 1)); // Default normal

                                // Missing UVs fall back to a zero vector, just as missing vertices
                                // fall back to the origin, so all three compact arrays stay the
                                // same length as the map.
                                if (uvs != null && uvs.Size > originalIdx)
                                    subUvs.Add(uvs[originalIdx]);
                                else
                                    subUvs.Add(new IwVector3f(0, 0, 0)); // Default UV
                            }

                            // Every source index produces one compact index, so triangle order and
                            // count match the subset's range exactly.
                            subIndices.Add(map[originalIdx]);
                        }

                        subIndices.SetDataSize(subIndices.Size);
                        subVertices.SetDataSize(subVertices.Size);
                        subNormals.SetDataSize(subNormals.Size);
                        subUvs.SetDataSize(subUvs.Size);

                        // The fingerprint is computed and passed to ObserveGeometry before the
                        // empty check, so empty subsets that are skipped still report their
                        // geometry.
                        var geometryFingerprint = GetSubsetGeometryFingerprint(
                            subIndices,
                            subVertices,
                            subNormals,
                            subUvs);
                        subset.ObserveGeometry(geometryFingerprint);

                        // Skipping with continue leaves subsetSucceeded false, so the finally
                        // block disposes the unused arrays.
                        if (subIndices.Size == 0 && !includeEmptySubsets)
                            continue;

                        // The ExtractedSubset takes over the four arrays; GeometryLastEditedUtc is
                        // read only after ObserveGeometry has run for this subset.
                        var extractedSubset = new ExtractedSubset
                        {
                            Subset = subset,
                            SubsetName = subset.Name,
                            SourceSubsetIndex = sourceSubsetIndex,
                            Indices = subIndices,
                            Vertices = subVertices,
                            Normals = subNormals,
                            TextureUVs = subUvs,
                            GeometryFingerprint = geometryFingerprint,
                            GeometryLastEditedUtc = subset.GeometryLastEditedUtc,
                        };
                        subsetMeshes.Add(extractedSubset);
                        subsetSucceeded = true;
                    }
                    finally
                    {
                        // Reached on an exception or an empty skip; only arrays not handed to the
                        // result are disposed here.
                        if (!subsetSucceeded)
                        {
                            subIndices.Dispose();
                            subVertices.Dispose();
                            subNormals.Dispose();
                            subUvs.Dispose();
                        }
                    }
                }
                succeeded = true;
                return subsetMeshes;
            }
            finally
            {
                // On failure both the collected subsets' arrays and the result array are released,
                // so the caller never receives a partial list.
                if (!succeeded)
                {
                    subsetMeshes.DisposeContents();
                    subsetMeshes.Dispose();
                }
            }
        }

        /// <summary>
        /// Union of the mesh ids mapped to each child's unique id; the HashSet merges triangles
        /// shared by several children.
        /// </summary>
        public virtual HashSet<int> GetMeshFaces(IwTArray<IIdentifiable> subObjects)
        {
            var key = new HashSet<int>();
            foreach (var child in subObjects)
            {
                foreach (var face in Mapper.GetCorrespondingMeshIDs(child.UniqueId))
                {
                    key.Add(face);
                }
            }

            return key;
        }


        /// <summary>
        /// A Mesh is created in the factory which keeps track of its OpenGL CPU Mirror
        /// </summary>
        public static ShadedGraphicsCacheMesh CreateInFactory(IwColor color, GraphicsCacheObjType cacheType, bool visible = true)
        {
            // Passing null makes the constructor have MeshFactory create an empty triangle mesh
            // for this object.
            var graphicsMesh = new ShadedGraphicsCacheMesh(null, color, cacheType, visible);

            return graphicsMesh;
        }
        /// <summary>
        /// A Mesh is created in the factory which keeps track of its OpenGL CPU Mirror
        /// </summary>
        public static ShadedGraphicsCacheMesh CreateInFactory(IwTArray<int> indices, IwTArray<IwVector3f> points, IwTArray<IwVector3f> optNormals, IwTArray<IwVector3f> optUVs,
            IwColor color, GraphicsCacheObjType cacheType, bool visible = true)
        {
            // The mesh is filled by GenerateMesh, then subset 0 gets color on both front and back,
            // so Subsets[0] must exist once GenerateMesh returns.
            ShadedGraphicsCacheMesh graphicsMesh = new ShadedGraphicsCacheMesh(null, color, cacheType, visible);
            graphicsMesh.GenerateMesh(points, optNormals, null, indices);
            graphicsMesh.Mesh.Subsets[0].Color = new ColorVector4f(color);
            graphicsMesh.Mesh.Subsets[0].ColorBack = new ColorVector4f(color);
            return graphicsMesh;
        }

        /// <summary>
        /// Returns every mesh id the mapper ties to this one control id, straight from the mapper.
        /// </summary>
        public virtual IEnumerable<int> GetMeshFaces(int iControlID)
        {
            return Mapper.GetCorrespondingMeshIDs(iControlID);
        }
        public override void SetModelViewMatrix(double[] modelView)
        {
            // A missing mesh makes this a no-op rather than an error.
            Mesh?.SetObjectToWorldTransformDouble(modelView);
        }
        public override IwTArray<int> GetIndices()
        {
            return GetIndicesOgl(this);
        }
        public override IwTArray<IwVector3d> GetPoints()
        {
            // Converts the float vertex buffer into double-precision points, one per vertex,
            // returning the empty array when the buffer has no vertices.
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>(Mesh.VBMesh.GetVertexCount());
            if (Mesh.VBMesh.GetVertexCount() == 0)
            {
                return points;
            }

            foreach (var pt in Mesh.VBMesh.GetVertices())
            {
                points.Add(new IwVector3d(pt));
            }
            return points;
        }

        /// <summary>
        /// Only material slot 0 is switched; with no mesh the call asserts and changes nothing.
        /// </summary>
        public override void SetMaterialVisibility(bool visibility)
        {
            if (Mesh != null)
            {
                Mesh.SetMaterialVisibility(0, visibility);
            }
            else
            {
                IwAssert.Fails();
            }
        }
        public override void SetVertices(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector3f> uvs, IwMatrix mirror = null)
        {
            // Without a mesh the call does nothing. Indices and ShaderFlags are left as they are;
            // only the vertex data changes and the spatial tree is marked for rebuilding.
            if (Mesh == null)
            {
                return;
            }

            Mesh.VBMesh.AddUVTriangles(points, normals, uvs);
            m_forceTreeRebuild = true;
        }

        public void GenerateMesh(IwTArray<IwVector3f> points, IwTArray<IwVector3f> normals, IwTArray<IwVector3f> optUVs, IwTArray<int> indices)
        {
            // 99999999 is the value JoinWith's "< 99999999" test reads as no mirrored layout, so a
            // mesh built here is joined as one plain run.
            FirstMirrorId = 99999999;
            Mesh.VBMesh.AddUVTriangles(points, normals, optUVs);
            Mesh.SetIndices(indices);
            Mesh.ShaderFlags.ReSet();
            // indices must be non-null because it sizes the flags: 6 indices give 2 triangle
            // flags.
            Mesh.ShaderFlags.SetSizeExact(indices.Size / 3);
            m_forceTreeRebuild = true;
        }

        /// <summary>
        /// Rebuilds the picking tree from scratch: get triangle indices, flags and float points,
        /// compute each face's box and the overall box in parallel, then insert every face into a
        /// new tree sized to the padded overall box.
        /// </summary>
        public void BuildTree(AbsGeometricObject? graphObj = null)
        {
            // The previous tree is disposed before a new SolverCacheBase replaces it.
            if (CacheTree is not null)
            {
                CacheTree.Dispose();
                CacheTree = null;
            }
            CacheTree = new SolverCacheBase(this);
            // sBBox starts from Init and becomes the union of all face boxes merged in from the
            // parallel ranges.
            var sBBox = new IwExtent3d();
            sBBox.Init();

            IwTArray<int>? indices = null;
            uint[]? attributes = null;
            IwVector3f[]? vertexPoints = null;
            // For a mesh object, the face indices and points are taken from its own mesh rather
            // than from the render buffers, provided every face is a triangle.
            if (graphObj is VPGAMeshObject)
            {
                var mesh = (graphObj as VPGAMeshObject).Mesh;
                // Without flags there is nothing to index; returning here leaves the new CacheTree
                // without a tree.
                attributes = GetAttributes();
                if (attributes == null)
                {
                    return;
                }

                var faceVertexIndices = mesh.FaceVertexIndicies;
                // All-triangle check against the flag count: 12 flags need exactly 36 face-vertex
                // indices. Otherwise the method asserts and falls back to GetTriangles below.
                if (faceVertexIndices.Size == attributes.Length * 3)
                {
                    indices = new IwTArray<int>();
                    indices.SetSize(faceVertexIndices.Size);
                    for (var i = 0; i < faceVertexIndices.Size; i++)
                    {
                        indices[i] = faceVertexIndices[i];
                    }

                    var meshPoints = mesh.VertexPoints;
                    vertexPoints = new IwVector3f[meshPoints.Size];
                    var pointsToCopy = meshPoints.DataArray;
                    for (var i = 0; i < meshPoints.Size; i++)
                    {
                        vertexPoints[i] = new IwVector3f(pointsToCopy[i]);
                    }
                }
                else
                {
                    IwAssert.Message("******Non Triangular Mesh*********");
                }
            }
            // GetTriangles runs only when the mesh-object path set no indices. On failure,
            // graphObj has all its graphics invalidated and its meshes updated before returning.
            if (indices == null && GetTriangles(out indices, out attributes, out vertexPoints) != IwStatus.IW_SUCCESS)
            {
                if (graphObj != null)
                {
                    graphObj.Invalidate(ValidationTypes.AllGraphics);
                    graphObj.UpdateMeshes();
                }

                return;
            }

            // Reached when GetTriangles succeeded without indices; the tree is dropped entirely.
            if (indices == null)
            {
                this.CacheTree = null;
                return;
            }

            // Flags and points are stored on the tree before the null check below, so they are
            // kept even when no faces are indexed.
            CacheTree.cacheAttributes = attributes;
            CacheTree.points = vertexPoints;
            // Ungenerated rendered graphics can report an empty point/index set here.
            if (attributes == null)
            {
                return;
            }

            // Both arrays are sized to the face count up front; each range writes only its own
            // slots, so the parallel loop needs no locking for them.
            var faceBoxes = new IwExtent3d[attributes.Length];
            var faces = new IwTArray<CacheFacePrimitive>();
            faces.SetSize(attributes.Length);

            var indicesAr = indices.DataArray;
            var faceCount = attributes.Length;
            var degreeOfParallelism = Environment.ProcessorCount;
            // Range size is faceCount / ProcessorCount, at least 1: 1000 faces on 8 processors
            // give eight ranges of 125, and 5 faces give five ranges of one. With this class's
            // GetAttributes a non-null array is never empty, so the range is never empty.
            Parallel.ForEach(Partitioner.Create(0, faceCount, Math.Max(1, faceCount / degreeOfParallelism)), range =>
            {
                var threadBox = new IwExtent3d();
                threadBox.Init();
                for (var i = range.Item1; i < range.Item2; i++)
                {
                    // Skips faces with no points and faces whose flag equals 2147483647u, the
                    // value RemoveHighlights keeps unless removeHiddenAlso is set.
                    if (vertexPoints is null || attributes[i] == 2147483647u)
                    {
                        continue;
                    }

                    //Get Face Indices
                    var index = i * 3;
                    // A fresh three-index array per face, because each CacheFacePrimitive is given
                    // its own array.
                    var indicesT = new int[3];
                    for (var j = 0; j < 3; j++)
                    {
                        var index1 = index + j;
                        var val = indicesAr[index1];
                        indicesT[j] = val;
                    }
                    //Get Face Bounding Boxes
                    //Face extent:
                    var p = vertexPoints[indicesT[0]].GetVector3d();
                    var eMin = p;
                    var p1 = vertexPoints[indicesT[1]].GetVector3d();
                    var p2 = vertexPoints[indicesT[2]].GetVector3d();
                    // Size measure is the larger squared distance from the first corner to the
                    // other two: corners (0,0,0), (3,0,0), (0,4,0) give max(9, 16) = 16.
                    double faceSize = Math.Max(p.DistanceBetweenSquared(p1), p.DistanceBetweenSquared(p2));

                    // p is lowered axis by axis to the smallest coordinate among the three
                    // corners, becoming the box's minimum corner.
                    if (p1.x < p.x)
                    {
                        p.x = p1.x;
                    }
                    if (p1.y < p.y)
                    {
                        p.y = p1.y;
                    }
                    if (p1.z < p.z)
                    {
                        p.z = p1.z;
                    }
                    if (p2.x < p.x)
                    {
                        p.x = p2.x;
                    }
                    if (p2.y < p.y)
                    {
                        p.y = p2.y;
                    }
                    if (p2.z < p.z)
                    {
                        p.z = p2.z;
                    }

                    // eMax is raised axis by axis to the largest coordinate among p1 and p2,
                    // becoming the box's maximum corner.
                    var eMax = eMin;
                    if (p1.x > eMax.x)
                    {
                        eMax.x = p1.x;
                    }
                    if (p1.y > eMax.y)
                    {
                        eMax.y = p1.y;
                    }
                    if (p1.z > eMax.z)
                    {
                        eMax.z = p1.z;
                    }
                    if (p2.x > eMax.x)
                    {
                        eMax.x = p2.x;
                    }
                    if (p2.y > eMax.y)
                    {
                        eMax.y = p2.y;
                    }
                    if (p2.z > eMax.z)
                    {
                        eMax.z = p2.z;
                    }

                    // The primitive records the tree, the corner indices, the face number i and
                    // faceSize; face i keeps slot i in both arrays.
                    var cacheFacePrim = new CacheFacePrimitive(CacheTree, indicesT, i, faceSize);
                    faces[i] = cacheFacePrim;
                    var faceBox = new IwExtent3d(p, eMax);
                    faceBoxes[i] = faceBox;
                    // Each range accumulates into its own box and merges into the shared one only
                    // once, after its loop.
                    threadBox.AddExtent3d(faceBox);
                }

                // Ranges finish on several threads at once, so the merge into the shared box is
                // locked; unlocked, one range's min or max could overwrite another's.
                lock (faceBoxes)
                {
                    sBBox.AddExtent3d(threadBox);
                }
            });

            if (sBBox.DiagonalVector.Length() > 99999999 && vertexPoints.Length > 0)
            {
                sBBox.AddPoint3d(vertexPoints[0].GetVector3d());
                sBBox.AddPoint3d(vertexPoints[vertexPoints.Length - 1].GetVector3d());
            }

            var ss = sBBox.DiagonalVector.Length();
            // Pads the box by a tenth of its diagonal before building the tree, so a diagonal of
            // 50 expands by 5.
            double tSize = 0.1 * sBBox.DiagonalVector.Length();
            sBBox.ExpandAbsolute(tSize);
            // The tree's root spans the padded box, so it can only be created after all face boxes
            // are merged; nodes hold at most 30 elements.
            CacheTree.tree = new IwTree<IwAObject>(sBBox);
            CacheTree.tree.MaxElementsPerNode = 30;
            IwTreeNode<IwAObject> cell = null;

            var facesAr = faces.DataArray;
            var facesCount = faces.Size;
            // Insertion runs in a plain loop in face order after the parallel pass; cell is
            // carried from one call to the next by reference.
            for (var i = 0; i < facesCount; i++)
            {
                CacheTree.tree.AddToSpatialTree(faceBoxes[i], facesAr[i], IwNodeGeometryType.Polygon, ref cell);
            }

            // Cleared only when the whole build completes; every early return leaves the flag as
            // it was.
            m_forceTreeRebuild = false;
        }

        #region IIntersectableEntity
        public override double ComputePickTolerance(IwVector3d pointOnObject)
        {
            // The tolerance is the platform's pixel setting, the same wherever on the object the
            // pick lands.
            return Global.PlatformSettings.PickingToleranceInPixels;
        }

        #endregion

        public virtual IwStatus GetTriangles(out IwTArray<int> indices, out uint[] attributes,
            out IwVector3f[] vertices)
        {
            // All outputs are nulled first, so early returns leave them null.
            attributes = null;
            indices = null;
            vertices = null;

            // A missing mesh asserts and returns Error.
            if (Mesh == null)
            {
                IwAssert.Fails("Null OGL Mesh");
                return IwStatus.Error;
            }

            // Attributes and indices are set before the vertex check, so an Error for an empty
            // vertex buffer still leaves them filled.
            attributes = GetAttributes();
            indices = Mesh.GetIndices();

            var vertBuff = Mesh.VBMesh.GetVertices();
            if (vertBuff == null || vertBuff.Size == 0)
            {
                return IwStatus.Error;
            }
            vertices = vertBuff.CreateArrayCopy();

            return IwStatus.IW_SUCCESS;
        }
        public virtual bool GetTriangles(out IwTArray<int> indices, out uint[] attributes,
            out IwVector3f[] vertices, out IwVector3f[] normals)
        {
            // Fills all four outputs directly from the mesh, normals included, with no null
            // checks; indices come through GetIndices rather than Mesh.GetIndices.
            attributes = GetAttributes();
            indices = GetIndices();
            vertices = Mesh.VBMesh.GetVertices().CreateArrayCopy();
            normals = Mesh.VBMesh.GetVertexNormals().CreateArrayCopy();
            return false;
        }

        public override uint[] GetAttributes()
        {
            // Returns the flag buffer's DataArray itself; null for no mesh or no flags, which
            // BuildTree treats as nothing to index.
            if (Mesh != null && Mesh.ShaderFlags.Size > 0)
            {
                return Mesh.ShaderFlags.DataArray;
            }

            return null;
        }
        #region Selection Hover Visibility support

        public override void HideEntities(IwTArray<int> facesToHide)
        {
            // All listed faces receive one flag value: front visible, with every selection, hover,
            // highlight, color and transparency bit off.
            var isFrontVisible = true;
            var isBackVisible = false;
            var isSelected = false;
            var isHovered = false;
            byte isFrontHighlighted = 0;
            byte isBackHighlighted = 0;
            var isOverridenColor = false;
            var isTransparent = false;

            var attr = PrimitiveFlags.MakeFlags(isSelected, isHovered, isFrontHighlighted, isFrontVisible, isBackVisible,
                isOverridenColor, isTransparent, isBackHighlighted);
            // Each entry indexes ShaderFlags directly, so it must be below ShaderFlags.Size;
            // ShaderFlagsModified is set once after the loop.
            for (var i = 0; i < facesToHide.Size; i++)
            {
                Mesh.ShaderFlags[facesToHide[i]] = attr;
            }
            Mesh.ShaderFlagsModified = true;
        }

        public override void RemoveHighlights(bool removeHiddenAlso)
        {
            // Resets every flag to 10, except flags equal to 2147483647u, which are kept unless
            // removeHiddenAlso is set.
            for (var i = 0; i < Mesh.ShaderFlags.Size; i++)
            {
                if (Mesh.ShaderFlags[i] != 2147483647u || removeHiddenAlso)//hidden attribute
                {
                    Mesh.ShaderFlags[i] = 10;
                }
            }
        }

        #endregion Selection Hover Visibility support

        public void GenerateJoinedMesh(ShaderIBMesh mesh1, ShaderIBMesh mesh2, IwTArray<int> indices)
        {
            // mesh1's vertices go first and mesh2's after them; JoinWith offsets the second mesh's
            // indices by the first mesh's count, so this order must hold.
            Mesh.CopyVerticesIntoFrom(mesh1, false);
            Mesh.CopyVerticesIntoFrom(mesh2, true);
            Mesh.SetIndices(indices);
            Mesh.ShaderFlags.ReSet();
            // One flag per joined triangle, reset after the new indices are set.
            Mesh.ShaderFlags.SetSizeExact(indices.Size / 3);

            m_forceTreeRebuild = true;
        }

        /// <summary>
        /// This mesh is assigned with joined triangles
        /// This mesh may have some triangles removed if these 2 meshes were cut union, substrated or intersected.
        /// </summary>
        public ShadedGraphicsCacheMesh JoinWith(ShadedGraphicsCacheMesh absOtherMesh)
        {
            // Builds a new Faces-type mesh and leaves both inputs unchanged: this mesh's hidden
            // triangles are dropped, every triangle of the other mesh is kept with its indices
            // shifted, and mapper entries follow the triangles into the same order.
            var otherMesh = absOtherMesh;
            var otherIndices = otherMesh.Mesh.Indices.DataArray;

            var indices = Mesh.Indices.DataArray;
            var size = Mesh.Indices.Size;
            // The other mesh's indices are shifted by this count, taken from GetFaceCount(false)
            // on this mesh's vertex buffer, so they point past this mesh's vertices in the joined
            // buffer.
            var vertCount = Mesh.VBMesh.GetFaceCount(false);

            //these 2 indices will have duplicate indices
            var newIdx = new IwTArray<int>(size + absOtherMesh.Mesh.Indices.Size, size + absOtherMesh.Mesh.Indices.Size);
            var newIdxArr = newIdx.DataArray;
            var newIdxArrCounter = 0;
            var oldTrisCount = size / 3;

            // The result takes this mesh's base color and the other mesh's DrawOverReferenceGeom
            // setting.
            var combinedMesh = new ShadedGraphicsCacheMesh(null, this.BaseColor, GraphicsCacheObjType.Faces)
            {
                DrawOverReferenceGeom = absOtherMesh.DrawOverReferenceGeom,
            };
            // The mapper is sized for the largest possible triangle count, then trimmed to the
            // triangles actually written.
            combinedMesh.Mapper.SetMaxMeshId(oldTrisCount + absOtherMesh.Mesh.Indices.Size / 3);
            combinedMesh.Mapper.MeshIdToUniqueId.SetSizeExact(combinedMesh.Mapper.MeshIdToUniqueId.Size);//filled with 0
            var combinedMapArr = combinedMesh.Mapper.MeshIdToUniqueId.DataArray;

            this.Mapper.MeshIdToUniqueId.SetSizeExact(this.Mapper.MeshIdToUniqueId.Size);
            var oldMapArr = this.Mapper.MeshIdToUniqueId.DataArray;
            absOtherMesh.Mapper.MeshIdToUniqueId.SetSizeExact(absOtherMesh.Mapper.MeshIdToUniqueId.Size);
            var otherMapArr = absOtherMesh.Mapper.MeshIdToUniqueId.DataArray;

            var subdfaceCounter = 0;
            // In the mirrored layout each mesh is treated as two halves, written as this first
            // half, other first half, this second half, other second half, so each half of the
            // result pairs the matching halves of both inputs.
            if (absOtherMesh.FirstMirrorId < 99999999)//Mirroring
            {
                var halfCount1 = this.Mesh.ShaderFlags.Size / 2;
                // Loops over this mesh's flags, so ShaderFlags.Size must equal its triangle count,
                // and oldMapArr must have an entry for each triangle.
                for (var i = 0; i < halfCount1; i++)
                {
                    if (!PrimitiveFlags.IsHidden(this.Mesh.ShaderFlags[i]))
                    {
                        newIdxArr[newIdxArrCounter] = (indices[i * 3]);
                        newIdxArr[newIdxArrCounter + 1] = (indices[i * 3 + 1]);
                        newIdxArr[newIdxArrCounter + 2] = (indices[i * 3 + 2]);
                        newIdxArrCounter += 3;
                        combinedMapArr[subdfaceCounter++] = oldMapArr[i];
                    }
                }

                var mirrorCount1 = absOtherMesh.Mesh.Indices.Size / 3;
                var halfCount2 = mirrorCount1 / 2;
                for (var i = 0; i < halfCount2; i++)
                {
                    newIdxArr[newIdxArrCounter] = (otherIndices[i * 3] + vertCount);
                    newIdxArr[newIdxArrCounter + 1] = (otherIndices[i * 3 + 1] + vertCount);
                    newIdxArr[newIdxArrCounter + 2] = (otherIndices[i * 3 + 2] + vertCount);
                    newIdxArrCounter += 3;
                    combinedMapArr[subdfaceCounter++] = otherMapArr[i];
                }

                for (var i = halfCount1; i < Mesh.ShaderFlags.Size; i++)
                {
                    if (!PrimitiveFlags.IsHidden(this.Mesh.ShaderFlags[i]))
                    {
                        newIdxArr[newIdxArrCounter] = (indices[i * 3]);
                        newIdxArr[newIdxArrCounter + 1] = (indices[i * 3 + 1]);
                        newIdxArr[newIdxArrCounter + 2] = (indices[i * 3 + 2]);
                        newIdxArrCounter += 3;
                        combinedMapArr[subdfaceCounter++] = oldMapArr[i];
                    }
                }

                for (var i = halfCount2; i < mirrorCount1; i++)
                {
                    newIdxArr[newIdxArrCounter] = (otherIndices[i * 3] + vertCount);
                    newIdxArr[newIdxArrCounter + 1] = (otherIndices[i * 3 + 1] + vertCount);
                    newIdxArr[newIdxArrCounter + 2] = (otherIndices[i * 3 + 2] + vertCount);
                    newIdxArrCounter += 3;
                    combinedMapArr[subdfaceCounter++] = otherMapArr[i];
                }

                // With 4 visible triangles here and 6 there, 10 are written and FirstMirrorId
                // becomes 5, the start of the second half.
                combinedMesh.FirstMirrorId = subdfaceCounter / 2;
                combinedMesh.Mapper.MeshIdToUniqueId.SetSizeExact(subdfaceCounter);
            }
            else
            {
                // Without a mirror, this mesh's visible triangles come first, then all of the
                // other mesh's triangles.
                for (var i = 0; i < Mesh.ShaderFlags.Size; i++)
                {
                    if (!PrimitiveFlags.IsHidden(this.Mesh.ShaderFlags[i]))
                    {
                        newIdxArr[newIdxArrCounter] = (indices[i * 3]);
                        newIdxArr[newIdxArrCounter + 1] = (indices[i * 3 + 1]);
                        newIdxArr[newIdxArrCounter + 2] = (indices[i * 3 + 2]);
                        newIdxArrCounter += 3;
                        combinedMapArr[subdfaceCounter++] = oldMapArr[i];
                    }
                }

                var mirrorCount1 = absOtherMesh.Mesh.Indices.Size / 3;
                for (var i = 0; i < mirrorCount1; i++)
                {
                    newIdxArr[newIdxArrCounter] = (otherIndices[i * 3] + vertCount);
                    newIdxArr[newIdxArrCounter + 1] = (otherIndices[i * 3 + 1] + vertCount);
                    newIdxArr[newIdxArrCounter + 2] = (otherIndices[i * 3 + 2] + vertCount);
                    newIdxArrCounter += 3;
                    combinedMapArr[subdfaceCounter++] = otherMapArr[i];
                }

                combinedMesh.Mapper.MeshIdToUniqueId.SetSizeExact(subdfaceCounter);
            }

            // Trims the index buffer to what was written: 18 slots with one hidden triangle become
            // 15.
            newIdx.SetSize(newIdxArrCounter);
            combinedMesh.Mapper.Invalidate();

            // Vertices from both inputs are copied into the new mesh, which also gets fresh flags
            // for the joined triangle count.
            combinedMesh.GenerateJoinedMesh(this.Mesh, absOtherMesh.Mesh, newIdx);

            return combinedMesh;
        }

        public static double CalculateBackwardOffsetValue(IwExtent3d bbox)
        {
            // Base offset is 200 / 10 = 20, scaled by a factor derived piecewise from
            // ZBufferFactor; bbox does not affect the result.
            var defDepthOffset = 200.0;

            var depthOffset = defDepthOffset;

            //Offset control
            depthOffset = depthOffset / 10;
            var powerOf = 1.0;
            // Worked values: factor 10 gives 0.4, so 8; factor 50 gives 1 + 30/6 = 6, so 120;
            // factor 90 gives 10 + 20 = 30, so 600; factor 100 or more gives 100, so 2000.
            if (Global.PlatformSettings.ZBufferFactor < 20)
            {
                powerOf = Global.PlatformSettings.ZBufferFactor / 20.0 * (0.75) + 0.025;
            }
            else if (Global.PlatformSettings.ZBufferFactor >= 20 && Global.PlatformSettings.ZBufferFactor < 80)
            {
                powerOf = 1.0 + (Global.PlatformSettings.ZBufferFactor - 20) / 6.0;
            }
            else if (Global.PlatformSettings.ZBufferFactor >= 80 && Global.PlatformSettings.ZBufferFactor < 100)
            {
                powerOf = 10.0 + (Global.PlatformSettings.ZBufferFactor - 80) * 2.0;
            }
            else if (Global.PlatformSettings.ZBufferFactor >= 100)
            {
                powerOf = 100.0;
            }

            return depthOffset * powerOf;
        }

        private static bool TryGetBrepMaterialColor(
            AbsGeometricObject geometricObject,
            IwTArray<IwMaterialInstance> materials,
            out IwColor color)
        {
            // color defaults to opaque white, which callers get whenever the method returns false.
            color = new IwColor(255, 255, 255, 255);
            // Needs a Brep object that displays materials and at least one material; only material
            // 0 is consulted.
            if (geometricObject is not VPGABrepObject brepObject
                || !geometricObject.DisplayMaterials
                || materials == null
                || materials.Size == 0)
            {
                return false;
            }

            // Any null link in the chain from material 0 to its diffuse color yields false rather
            // than an exception.
            var diffuse = materials[0]?.BaseMaterial?.MaterialDef?.DiffuseColor;
            if (!diffuse.HasValue)
            {
                return false;
            }

            color = IwColor.FromIwVector3dNormalized(diffuse.Value);
            return true;
        }

        #region Mesh Cache

        /// <summary>
        /// Sets subset 0's colors, then recomputes one flag per triangle from hover, selection,
        /// secondary ids and SubD or constraint state, writing only flags that change and setting
        /// ShaderFlagsModified when one does.
        /// </summary>
        public virtual void SetAttributesA(AbsGeometricObject go, object topLevelObj,
            IwTArray<IwMaterialInstance>? materials,
            AbstractTopologySelection? selection,
            bool objectIsSelected,
            IwTArray<int>? hoveredIDs,
            bool allHovered,
            bool hasBrepConstraint,
            bool objectBeingEdited,
            HashSet<int>? idsToUpdate = null, IwTArray<int>? secondaryIDs = null)
        {
            if (Mesh == null)
            {
                return;
            }

            {
                //shortcut
                if (Mesh.Subsets.Size > 0)
                {
                    // Object colors are the default; a Brep material color, when present, replaces
                    // both front and back.
                    var color = go.ObjectColor;
                    var colorBack = go.ObjectColorBackFaces;
                    // Brep ownership of graphics subset colors is migrating to the material path.
                    // Keep Brep's material flag authoritative when a material is available.
                    {
                        if (TryGetBrepMaterialColor(go, materials, out var brepMaterialColor))
                        {
                            color = brepMaterialColor;
                            colorBack = brepMaterialColor;
                        }
                    }
                    {
                        Mesh.Subsets[0].Color = new ColorVector4f(color);
                        Mesh.Subsets[0].ColorBack = new ColorVector4f(colorBack);
                    }
                }
            }

            IwTArray<int> uniqueToMaterialMap = null;
            if (go != null && go.DisplayMaterials && materials != null && materials.Size > 0)
            {
                uniqueToMaterialMap = go.GetUniqueIDToMaterialIndexMap(materials.Size);
                var materialGroups = new Dictionary<int, IwTArray<int>>();
                for (var i = 0; i < uniqueToMaterialMap.Size; i++)
                {
                    var matDef = uniqueToMaterialMap[i];
                    if (matDef != 0)
                    {
                        if (materialGroups.ContainsKey(matDef))
                        {
                            materialGroups[matDef].Add(i);
                        }
                        else
                        {
                            var nt = new IwTArray<int>();
                            nt.Add(i);
                            materialGroups.Add(matDef, nt);
                        }
                    }
                }
            }

            var someHovered = false;
            if (hoveredIDs != null && hoveredIDs.Size > 0)
            {
                someHovered = true;
            }
            var someSelected = false;
            if (selection != null)
            {
                someSelected = selection.GetSelectionCount() > 0;
            }

            // Triangle count used to check that the mapper has an entry for every triangle.
            var meshCount = Mesh.Indices.Size / 3;

            var meshIdsize = Mapper.MeshIdToUniqueId.Size;
            int[] MeshIDToUniqueIdAr = null;
            if (meshIdsize > 0)
            {
                MeshIDToUniqueIdAr = Mapper.MeshIdToUniqueId.DataArray;
                // A mapper shorter than the triangle count would leave triangles without unique
                // ids, so it asserts.
                if (meshIdsize < meshCount)
                {
                    IwAssert.Fails();
                }
            }

            // When materials are displayed, whole-object hover is turned off, so faces are flagged
            // only from per-id state.
            if (go.DisplayMaterials)
            {
                allHovered = false;
                objectIsSelected = false;
            }
            var attrsArr = Mesh.ShaderFlags.DataArray;

            HashSet<int>? hoveredMeshIds = null;
            // Hovered unique ids are turned into mesh ids, so the hover tests below check the
            // triangle number i, while selection tests check the unique id.
            if (someHovered && meshIdsize > 0)
            {
                hoveredMeshIds = Mapper.GetCorrespondingMeshIDsHashSet(hoveredIDs);
            }

            var attrsArrCount = Mesh.ShaderFlags.Size;
            if (attrsArrCount > 0)
            {
                HashSet<int> selIdHash = null;
                if (selection != null && selection.GetSelectionCount() > 0)
                {
                    selIdHash = selection.GetSelectedIdsHash();
                }

                var degreeOfParallelism = Environment.ProcessorCount;
                // Same range split as BuildTree: attrsArrCount / ProcessorCount per range, at
                // least 1; each range writes only its own slots.
                Parallel.ForEach(Partitioner.Create(0, attrsArrCount, Math.Max(1, attrsArrCount / degreeOfParallelism)), range =>
                {
                    // Per-range run cache: a face with the same unique id as the last computed
                    // face takes that face's flags. Ids 7, 7, 7, 9 compute face 0, copy to faces 1
                    // and 2, and compute face 3. A run spanning two ranges is recomputed at the
                    // boundary.
                    var lastSelected = -99;
                    var prevFlags = (uint)0;
                    for (var i = range.Item1; i < range.Item2; i++)
                    {
                        // Hidden faces are neither changed nor counted in the run cache.
                        if (!PrimitiveFlags.IsHidden(attrsArr[i]))
                        {
                            var uniqueId = 0;
                            if (meshIdsize > 0)
                            {
                                uniqueId = MeshIDToUniqueIdAr[i];
                                if (uniqueId == lastSelected)
                                {
                                    if (prevFlags != attrsArr[i])
                                    {
                                        Mesh.ShaderFlagsModified = true;
                                        attrsArr[i] = prevFlags;
                                    }

                                    continue;
                                }
                            }

                            var isFrontVisible = false;
                            var isBackVisible = false;

                            var isSelected = false;
                            var isHovered = false;
                            var isTransparent = false;
                            var isBackHighlighted = (byte)0;
                            var isFrontHighlighted = (byte)0;
                            lastSelected = uniqueId;
                            // Precedence: whole-object hover, then selection, then secondary ids
                            // while something is selected, then per-face hover; selected faces
                            // under whole-object hover get both states.
                            if (allHovered)
                            {
                                if (selIdHash != null && someSelected && selIdHash.Contains(uniqueId))
                                {
                                    isHovered = true;
                                    isSelected = true;
                                }
                                else
                                {
                                    isHovered = true;
                                }
                            }
                            else if (selIdHash != null && someSelected && selIdHash.Contains(uniqueId))
                            {
                                isSelected = true;
                                if (someHovered && hoveredMeshIds.Contains(i))
                                {
                                    isHovered = true;
                                }
                            }
                            else if (someSelected && secondaryIDs != null && secondaryIDs.Contains(uniqueId))//unactive
                            {
                                isHovered = true;
                            }
                            else if (someHovered && hoveredMeshIds.Contains(i))//hovered
                            {
                                isHovered = true;
                            }

                            // For SubD objects, a unique id with no control-mesh face leaves that
                            // flag untouched.
                            if (go is VPGASubDObject subdObj)
                            {
                                var face = subdObj.SubDExec.ControlMesh.IDMappersGetPolyFace(uniqueId);
                                if (face == null)
                                {
                                    continue;
                                }

                                if (!face.IsVisible)
                                {
                                    isFrontVisible = true;
                                }
                            }

                            // hasBrepConstraint requires go to be a VPGASubDObject, since it is
                            // cast without a check; unselected, unhovered faces carrying attribute
                            // 325 as a BrepConstraintAttribute are marked transparent.
                            if (hasBrepConstraint)
                            {
                                var face = ((VPGASubDObject)go).SubDExec.ControlMesh.IDMappersGetPolyFace(uniqueId);
                                if (face == null)
                                {
                                    continue;
                                }

                                if (!isSelected && !isHovered)
                                {
                                    var attr = face.FindAttribute(325);
                                    if (attr is BrepConstraintAttribute)
                                    {
                                        isTransparent = true;
                                    }
                                }
                            }

                            // Writing only on change means ShaderFlagsModified is set just when
                            // some flag really changes.
                            var value = PrimitiveFlags.MakeFlags(isHovered, isSelected, isBackHighlighted, isFrontVisible,
                                isBackVisible, isTransparent,
                                false, isFrontHighlighted);
                            if (value != attrsArr[i])
                            {
                                Mesh.ShaderFlagsModified = true;
                                attrsArr[i] = value;
                            }

                            prevFlags = attrsArr[i];
                        }
                    }
                });


                if (Mesh != null)
                {
                    if (uniqueToMaterialMap != null)
                    {
                        for (var i = 0; i < materials.Size; i++)
                        {
                            var mat = materials[i].BaseMaterial;
                            if (mat.MaterialDef != null) _ = mat.MaterialDef.DiffuseTexture;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets opacity and subset colors, sizes the flags when they are empty, and then recomputes
        /// one flag per triangle from whole-object and per-id selection and hover state, writing
        /// only flags that change.
        /// </summary>
        public virtual void SetAttributes(AbsGeometricObject go, object topLevelObj, IwTArray<IwMaterialInstance>? materials,
            AbstractTopologySelection? selection, bool allSelected, IwTArray<int>? hoveredIDs, bool allHovered,
            bool hasBrepConstraint, bool objectBeingEdited, HashSet<int>? idsToUpdate = null, IwTArray<int>? secondaryIDs = null)
        {
            if (Mesh == null)
            {
                return;
            }

            IwTArray<int>? uniqueToMaterialMap = null;
            if (go != null && go.DisplayMaterials && materials != null && materials.Size > 0)
            {
                uniqueToMaterialMap = go.GetUniqueIDToMaterialIndexMap(materials.Size);
                var materialGroups = new Dictionary<int, IwTArray<int>>();
                for (var i = 0; i < uniqueToMaterialMap.Size; i++)
                {
                    var matDef = uniqueToMaterialMap[i];
                    if (matDef != 0)
                    {
                        if (materialGroups.ContainsKey(matDef))
                        {
                            materialGroups[matDef].Add(i);
                        }
                        else
                        {
                            var nt = new IwTArray<int>();
                            nt.Add(i);
                            materialGroups.Add(matDef, nt);
                        }
                    }
                }
            }

            var someHovered = false;
            if (hoveredIDs != null && hoveredIDs.Size > 0)
            {
                someHovered = true;
            }
            var someSelected = false;
            if (selection != null)
            {
                someSelected = selection.GetSelectionCount() > 0;
            }

            var meshIdsize = Mapper.MeshIdToUniqueId.Size;
            int[] MeshIDToUniqueIdAr = null;
            if (meshIdsize > 0)
            {
                MeshIDToUniqueIdAr = Mapper.MeshIdToUniqueId.DataArray;
            }

            //update color
            var showColors = true;
            // SubD objects that hide special colors skip the constraint marking below.
            if (go is VPGASubDObject subd)
            {
                showColors = !subd.HideSpecialColors;
            }

            // Transparency is a percentage turned into opacity and clamped: 25 gives 0.75, and 150
            // gives 0.
            var useTransparency = go.UseTransparency;
            var opacity = useTransparency ?
                (float)Math.Clamp(1 - go.Transparency / 100.0, 0, 1) : 1f;
            Mesh.SetObjectOpacity(opacity);

            if (Mesh.Subsets.Size > 0)
            {
                var color = go.ObjectColor;
                var colorBack = go.ObjectColorBackFaces;
                var bothColor = new ColorVector4f(color);
                var bothColorBack = new ColorVector4f(colorBack);
                // With transparency on, the back color becomes the front color and both take the
                // opacity as alpha.
                if (useTransparency)
                {
                    bothColorBack = bothColor;
                    bothColor.A = opacity;
                    bothColorBack.A = opacity;
                }

                {
                    Mesh.Subsets[0].Color = bothColor;
                    Mesh.Subsets[0].ColorBack = bothColorBack;
                    if (useTransparency)
                    {
                        // Other subsets keep their RGB but take the same alpha, with their back
                        // color set to their front color.
                        for (var i = 1; i < Mesh.Subsets.Size; i++)
                        {
                            var subsetColor = Mesh.Subsets[i].Color;
                            subsetColor.A = bothColor.A;
                            Mesh.Subsets[i].Color = subsetColor;
                            Mesh.Subsets[i].ColorBack = subsetColor;
                        }
                    }
                }

            }

            var attrsArr = Mesh.ShaderFlags.DataArray;

            HashSet<int>? hoveredMeshIds = null;
            if (someHovered && meshIdsize > 0)
            {
                hoveredMeshIds = Mapper.GetCorrespondingMeshIDsHashSet(hoveredIDs);
            }

            // Empty flags are sized to one per triangle and marked modified; attrsArr is read
            // again so the loop works on the resized flags.
            if (Mesh.ShaderFlags.Size == 0)
            {
                Mesh.ShaderFlagsModified = true;
                Mesh.ShaderFlags.SetSizeExact(Mesh.Indices.Size / 3);
                attrsArr = Mesh.ShaderFlags.DataArray;
            }

            var attrsArrCount = Mesh.ShaderFlags.Size;
            if (attrsArrCount > 0)
            {
                HashSet<int>? selIdHash = null;
                if (selection != null && selection.GetSelectionCount() > 0)
                {
                    selIdHash = selection.GetSelectedIdsHash();
                }

                var degreeOfParallelism = Environment.ProcessorCount;
                Parallel.ForEach(Partitioner.Create(0, attrsArrCount, Math.Max(1, attrsArrCount / degreeOfParallelism)), (range, loopState) =>
                {
                    var lastSelected = -99;
                    var prevFlags = (uint)0;
                    for (var i = range.Item1; i < range.Item2; i++)
                    {
                        if (!PrimitiveFlags.IsHidden(attrsArr[i]))
                        {
                            var isFrontVisible = false;
                            var isBackVisible = false;

                            var isSelected = false;
                            var isHovered = false;
                            var isTransparent = false;
                            var isOverridenColor = false;
                            var isBackHighlighted = (byte)0;
                            var isFrontHighlighted = (byte)0;

                            // Whole-object hover and selection apply to every face without any id
                            // lookup; only the final else branch looks up per-face unique ids.
                            if (allHovered)
                            {
                                if (allSelected)
                                {
                                    isHovered = true;
                                    isSelected = true;
                                }
                                else
                                {
                                    isHovered = true;
                                }
                            }
                            else if (allSelected)
                            {
                                isSelected = true;
                                if (someHovered && hoveredMeshIds != null && hoveredMeshIds.Contains(i))
                                {
                                    isHovered = true;
                                }
                            }
                            else if (allHovered && !someSelected)
                            {
                                isHovered = true;
                            }
                            else
                            {
                                var copyUniqueId = 0;
                                // Faces beyond the mapper's length get unique id 0 instead of
                                // reading past the array.
                                if (meshIdsize > 0 && i < meshIdsize)
                                {
                                    copyUniqueId = MeshIDToUniqueIdAr[i];
                                    // Same run cache as in SetAttributesA: consecutive faces with
                                    // the same unique id copy the last computed flags.
                                    if (copyUniqueId == lastSelected)
                                    {
                                        if (prevFlags != attrsArr[i])
                                        {
                                            Mesh.ShaderFlagsModified = true;
                                            attrsArr[i] = prevFlags;
                                        }

                                        continue;
                                    }
                                }

                                lastSelected = copyUniqueId;
                                if (allHovered)
                                {
                                    if (someSelected && selIdHash != null && selIdHash.Contains(copyUniqueId))
                                    {
                                        isHovered = true;
                                        isSelected = true;
                                    }
                                    else
                                    {
                                        isHovered = true;
                                    }
                                }
                                else
                                    if (allSelected)
                                {
                                    isSelected = true;
                                    if (someHovered && hoveredMeshIds.Contains(i))
                                    {
                                        isHovered = true;
                                    }
                                }
                                else if (someSelected && selIdHash != null && selIdHash.Contains(copyUniqueId))
                                {
                                    isSelected = true;
                                    if (someHovered && hoveredMeshIds.Contains(i))
                                    {
                                        isHovered = true;
                                    }
                                }
                                else if (someSelected && secondaryIDs != null && secondaryIDs.Contains(copyUniqueId))//unactive
                                {
                                    isHovered = true;
                                }
                                else if (someHovered && hoveredMeshIds != null && hoveredMeshIds.Contains(i))//hovered
                                {
                                    isHovered = true;
                                }

                                // Constraint marking applies only to SubD objects with colors
                                // shown; a unique id with no control-mesh face leaves the flag
                                // untouched.
                                if (showColors && hasBrepConstraint)
                                {
                                    var face = ((VPGASubDObject)go).SubDExec.ControlMesh.IDMappersGetPolyFace(copyUniqueId);
                                    if (face == null)
                                    {
                                        continue;
                                    }

                                    if (!isSelected && !isHovered)
                                    {
                                        var attr = face.FindAttribute(325);
                                        if (attr is BrepConstraintAttribute)
                                        {
                                            attrsArr[i] = 4;
                                        }
                                    }
                                }
                            }

                            // Writing only on change means ShaderFlagsModified is set just when
                            // some flag really changes.
                            var value = PrimitiveFlags.MakeFlags(isHovered, isSelected, isBackHighlighted, isFrontVisible, isBackVisible, isTransparent, isOverridenColor, isFrontHighlighted);
                            if (value != attrsArr[i])
                            {
                                Mesh.ShaderFlagsModified = true;
                                attrsArr[i] = value;
                            }

                            prevFlags = attrsArr[i];
                        }
                    }
                });
            }
        }
        #endregion Mesh Cache
    }
}
