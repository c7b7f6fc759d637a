/*
 * Writes B-reps, poly breps and meshes as OBJ-style text through the inherited m_dataBase writer,
 * and writes material libraries to a separate file. WriteObjects walks parallel per-object arrays,
 * writes an object name and a group name for each object, and dispatches on the object's runtime
 * type. B-reps are welded and written directly from their face graphics caches. Poly breps and
 * meshes are transformed and handed to the mesh's own writer, with this instance passed in. The
 * OutputMesh variants write point, texture and normal blocks, material and group headers, and face
 * lines, sharing m_pointsAlreadyWritten, m_lSurfaceCounter, the running totals and m_pMaterials,
 * so the order of calls on one writer decides which indices are written.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Every public Output* method writes straight into m_dataBase, so calls on one instance must
    /// arrive in file order. The larger mesh writers lock on the instance while they build one
    /// mesh's lines, so two threads sharing a writer do not interleave lines inside one mesh. The
    /// totals kept in the base class decide the index numbers written, so they must match what has
    /// really been written.
    /// </summary>
    public class IwWavefrontOBJOutput : IwFileBasedPolyOutput
    {
        /// <summary>
        /// Sets m_lSurfaceCounter to 1 so the first group label numbered by the OutputMesh methods
        /// is 1, then writes two fixed header lines. These writes run whatever the base constructor
        /// reports through rbFailure, so callers should check rbFailure before using the writer.
        /// </summary>
        public IwWavefrontOBJOutput(MemoryStream memStream, IwFileType eType, out bool rbFailure) : base(memStream, eType, out rbFailure)
        {
            this.m_lSurfaceCounter = 1L;
            var wavefrontObj = A.ac.ij(51742);
            this.m_dataBase.ABWriteStringNatural(wavefrontObj);
            this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
        }

        /// <summary>
        /// Same setup as the stream constructor, but targets a named file; createNewFile is passed
        /// unchanged to the base constructor, which also sets rbFailure.
        /// </summary>
        public IwWavefrontOBJOutput(string cOutputFileName, IwFileType eType, bool createNewFile, out bool rbFailure) : base(cOutputFileName, eType, createNewFile, out rbFailure)
        {
            this.m_lSurfaceCounter = 1L;
            var wavefrontObj = A.ac.ij(51742);
            this.m_dataBase.ABWriteStringNatural(wavefrontObj);
            this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
        }

        /// <summary>
        /// Builds a temporary mesh from the poly brep, which the using block disposes once writing
        /// ends. The mesh is placed and scaled, then written by the mesh's own WriteToOBJFile with
        /// null in place of a file name and this writer as the sink, so the poly brep itself is
        /// never changed. brepNumber is not used by this method.
        /// </summary>
        public void WritePoly(IwPolyBrep brep, IwTArray<IwMaterialDefinition> materials, int brepNumber, IwAxis2Placement placement, IwVector3d scale)
        {
            using (IwMesh iwMesh = brep.CreateMeshStructureFromPolyBrep(false, false))
            {
                iwMesh.Transform(placement, new IwVector3d?(scale));
                iwMesh.WriteToOBJFile(null, IwFileType.ASCIIFileType, false, materials, out bool flag, null, this);
            }
        }

        public void WriteMesh(IwMesh mesh, IwTArray<IwMaterialDefinition> materials, int brepNumber, IwAxis2Placement placement, IwVector3d scale)
        {
            // Copies the vertex points and normals before transforming, so the finally block can
            // put both arrays back as they were. The caller's mesh keeps its original geometry
            // even when writing throws.
            IwTArray<IwVector3d> iwTArray = new IwTArray<IwVector3d>();
            int num4 = iwTArray.Append(mesh.VertexPoints);
            IwTArray<IwVector3d> iwTArray2 = new IwTArray<IwVector3d>();
            int num5 = iwTArray2.Append(mesh.NormalVectors);
            try
            {
                mesh.Transform(placement, new IwVector3d?(scale));
                mesh.WriteToOBJFile(null, IwFileType.ASCIIFileType, false, materials, out bool flag, null, this);
            }
            finally
            {
                // ReSet empties each array and Append refills it from the saved copy; both steps
                // run on success and on exception, so the transform is always undone before the
                // method returns.
                mesh.VertexPoints.ReSet();
                int num6 = mesh.VertexPoints.Append(iwTArray);
                mesh.NormalVectors.ReSet();
                int num7 = mesh.NormalVectors.Append(iwTArray2);
            }
        }

        /// <summary>
        /// Writes a B-rep from the tessellation stored in cacheContainer rather than from its
        /// geometry; only faces that are visible and have a cache entry not marked hidden
        /// contribute. Three passes over the same face list use the same filter: the first measures
        /// a bounding box, the second builds one shared point list and a remapped index list per
        /// face, and the third writes materials, normals and faces. The third pass pairs faces with
        /// the second pass's lists by counting, so the three filters must stay identical.
        /// </summary>
        public void WriteBrep(IwBrep brep, IwTArray<IwMaterialDefinition> materials, int brepNumber, IwBrepGraphicsCacheContainer cacheContainer, IwAxis2Placement placement, IwVector3d scale, bool sewFaceGroups)
        {
            bool flag = sewFaceGroups;
            IwTArray<IwFace> iwTArray = new IwTArray<IwFace>();
            brep.GetFaces(iwTArray);
            // First pass: the box of every cached point of every contributing face. It is used
            // only to seed the spatial tree and to derive the weld tolerance.
            IwExtent3d iwExtent3d = default(IwExtent3d);
            iwExtent3d.Init();
            using (IEnumerator<IwFace> enumerator = iwTArray.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    IwFace iwFace = enumerator.Current;
                    if (iwFace.IsVisible)
                    {
                        IwFaceGraphicsCacheAttribute cacheFromFaceID = cacheContainer.GetCacheFromFaceID(iwFace.UniqueId);
                        if (cacheFromFaceID != null && !cacheFromFaceID.m_hidden)
                        {
                            using (IEnumerator<IwVector3d> enumerator2 = cacheFromFaceID.m_3DPoints.GetEnumerator())
                            {
                                while (enumerator2.MoveNext())
                                {
                                    IwVector3d point3d = enumerator2.Current;
                                    iwExtent3d.AddPoint3d(point3d);
                                }
                            }
                        }
                    }
                }
            }
            // The box is grown by a relative factor of 0.001 before it seeds the tree. The
            // tolerance is 1e-12 of the diagonal, so a diagonal of 200 gives 2e-10 and only
            // practically coincident points are welded.
            iwExtent3d.ExpandRelative(0.001);
            IwVector3d diagonalVector = iwExtent3d.DiagonalVector;
            double num = diagonalVector.Length() * 1E-12;
            // iwTArray2 collects the welded points in first-seen order. iwTArray3 receives one
            // remapped index list per contributing face, and iwTArray4 is reused to hold the
            // results of tree queries.
            IwTree<object> iwTree = new IwTree<object>(iwExtent3d);
            IwTArray<IwVector3d> iwTArray2 = new IwTArray<IwVector3d>();
            IwTArray<IwTArray<int>> iwTArray3 = new IwTArray<IwTArray<int>>();
            IwTArray<object> iwTArray4 = new IwTArray<object>();
            using (IEnumerator<IwFace> enumerator = iwTArray.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    IwFace iwFace = enumerator.Current;
                    if (iwFace.IsVisible)
                    {
                        IwFaceGraphicsCacheAttribute cacheFromFaceID = cacheContainer.GetCacheFromFaceID(iwFace.UniqueId);
                        if (cacheFromFaceID != null && !cacheFromFaceID.m_hidden)
                        {
                            // iwTArray5 maps each local cache point index of this face to its
                            // position in iwTArray2, and is sized to the face's point count before
                            // it is filled.
                            int size = cacheFromFaceID.m_3DPoints.Size;
                            IwTArray<int> iwTArray5 = new IwTArray<int>();
                            iwTArray5.SetSize(size);
                            for (int i = 0; i < size; i++)
                            {
                                bool flag2 = false;
                                IwVector3d iwVector3d = cacheFromFaceID.m_3DPoints[i];
                                IwExtent3d extent = new IwExtent3d(iwVector3d, iwVector3d);
                                // With sewFaceGroups set, each point queries a tiny box around
                                // itself and reuses the first stored point closer than the
                                // tolerance. Without it every face point gets its own entry, so
                                // points on shared edges are duplicated once per face.
                                if (flag)
                                {
                                    extent.ExpandAbsolute(num);
                                    iwTree.GetObjectsInBox(extent, iwTArray4);
                                    using (IEnumerator<object> enumerator2 = iwTArray4.GetEnumerator())
                                    {
                                        while (enumerator2.MoveNext())
                                        {
                                            object obj = enumerator2.Current;
                                            int num2 = (int)obj;
                                            if (iwTArray2[num2].DistanceBetween(iwVector3d) < num)
                                            {
                                                iwTArray5[i] = num2;
                                                flag2 = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                // A new point takes the next free index, which is the current list
                                // size. When sewing, it is also registered in the tree under that
                                // index so later faces can find it; the tree stores the boxed int
                                // that is cast back during lookup.
                                if (!flag2)
                                {
                                    iwTArray5[i] = iwTArray2.Size;
                                    iwTArray2.Add(iwVector3d);
                                    if (flag)
                                    {
                                        iwTree.AddToSpatialTree(extent, iwTArray5[i]);
                                    }
                                }
                            }
                            // Rewrites the face's vertex index list through the local-to-global
                            // map; for example, cache index 3 becomes iwTArray5[3]. The remapped
                            // list is appended in face order for the third pass.
                            IwTArray<int> iwTArray6 = new IwTArray<int>();
                            int size2 = cacheFromFaceID.m_vertexIndices.Size;
                            iwTArray6.SetSize(size2);
                            for (int j = 0; j < size2; j++)
                            {
                                iwTArray6[j] = iwTArray5[cacheFromFaceID.m_vertexIndices[j]];
                            }
                            iwTArray3.Add(iwTArray6);
                        }
                    }
                }
            }
            // Each welded point is first scaled component by component and then moved by the
            // placement, so the scale acts in the object's own frame before positioning.
            int size3 = iwTArray2.Size;
            for (int k = 0; k < size3; k++)
            {
                IwVector3d void2 = iwTArray2[k];
                void2.x *= scale.x;
                void2.y *= scale.y;
                void2.z *= scale.z;
                void2 = placement.TransformPoint(void2);
                iwTArray2[k] = void2;
            }
            // All welded points are written once, up front, one formatted line per point, before
            // any normals or faces; the faces below refer to them.
            StringBuilder stringBuilder = new StringBuilder();
            for (int l = 0; l < size3; l++)
            {
                IwVector3d void3 = iwTArray2[l];
                stringBuilder.Clear();
                StringBuilder stringBuilder2 = stringBuilder.AppendFormat(A.ac.ij(50941), void3.x, void3.y, void3.z);
                this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            }
            // Turns every global index into a negative offset counted back from the end of the
            // point block just written. With 10 points, index 0 becomes -10 and index 9 becomes
            // -1. OutputMesh writes vertex indices exactly as given, so these values refer to this
            // block no matter how many points came before it.
            int size4 = iwTArray2.Size;
            foreach (IwTArray<int> iwTArray7 in iwTArray3)
            {
                int size5 = iwTArray7.Size;
                int i = 0;
                while (i < size5)
                {
                    int num3 = i++;
                    iwTArray7[num3] -= size4;
                }
            }
            // num4 remembers the last material ID, so a material line is written only when
            // consecutive contributing faces change ID. num5 counts contributing faces and picks
            // each face's list from iwTArray3 by position.
            IwTArray<IwVector3d> iwTArray8 = new IwTArray<IwVector3d>();
            int num4 = -1;
            int num5 = 0;
            StringBuilder stringBuilder3 = new StringBuilder();
            using (IEnumerator<IwFace> enumerator = iwTArray.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    IwFace iwFace = enumerator.Current;
                    if (iwFace.IsVisible)
                    {
                        IwFaceGraphicsCacheAttribute cacheFromFaceID = cacheContainer.GetCacheFromFaceID(iwFace.UniqueId);
                        if (cacheFromFaceID != null && !cacheFromFaceID.m_hidden)
                        {
                            num5++;
                            int num6 = iwFace.MaterialID;
                            if (num4 != num6)
                            {
                                num4 = num6;
                                // With a material list, the face's ID wraps around it: ID 7 with 3
                                // materials selects entry 1. Without one, a material name is
                                // formatted from the raw ID.
                                if (materials.Size > 0)
                                {
                                    IwMaterialDefinition iwMaterialDefinition = materials[num6 % materials.Size];
                                    this.OutputUseMtl(iwMaterialDefinition.MaterialName);
                                }
                                else
                                {
                                    stringBuilder3.Clear();
                                    StringBuilder stringBuilder4 = stringBuilder3.AppendFormat(A.ac.ij(50992), num6);
                                    this.OutputUseMtl(stringBuilder3.ToString());
                                }
                            }
                            // Normals are scaled component by component like the points, but are
                            // then transformed with TransformVector rather than TransformPoint,
                            // and are collected per face.
                            IwTArray<IwVector3d> iwTArray9 = new IwTArray<IwVector3d>();
                            int size6 = cacheFromFaceID.m_surfaceNormals.Size;
                            iwTArray9.SetSizeExact(size6);
                            for (int i = 0; i < size6; i++)
                            {
                                IwVector3d void4 = cacheFromFaceID.m_surfaceNormals[i];
                                void4.x *= scale.x;
                                void4.y *= scale.y;
                                void4.z *= scale.z;
                                void4 = placement.TransformVector(void4);
                                iwTArray9[i] = void4;
                            }
                            // Marks the points as already written so OutputMesh skips its own
                            // point block. The cache's vertex indices serve as both the normal and
                            // texture index lists; they stay local and non-negative because
                            // OutputMesh shifts those two kinds itself.
                            this.m_pointsAlreadyWritten = true;
                            this.OutputMesh(cacheFromFaceID.m_vertexCounts, iwTArray3[num5 - 1], cacheFromFaceID.m_vertexIndices, cacheFromFaceID.m_vertexIndices, iwTArray2, iwTArray9, new IwTArray<IwVector2d>(cacheFromFaceID.m_UVPoints.Select(p => new IwVector2d(p.x, p.y))), iwFace, cacheFromFaceID.m_edgeVisibility, null, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every per-object array is read at the same position as objects, so each must have at
        /// least objects.Size entries; graphicCacheContainers is read only for B-reps. Each object
        /// gets an object line and a group line with the same name before its geometry. The number
        /// passed down is the object's 1-based position.
        /// </summary>
        public void WriteObjects(IwTArray<object> objects, IwTArray<IwTArray<IwMaterialDefinition>> materials, IwTArray<IwBrepGraphicsCacheContainer> graphicCacheContainers, IwTArray<string> objectNames, IwTArray<IwAxis2Placement> placements, IwTArray<IwVector3d> scales, bool sewFaceGroups)
        {
            int num = 0;
            while (num < objects.Size)
            {
                string text = objectNames[num];
                this.OutputObjectName(text);
                this.OutputGroupName(text);
                object obj = objects[num];
                // The type tests run in this order. Any object that matches none of them reaches
                // IwAssert.Fails after its name lines have already been written.
                if (obj is IwBrep iwBrep)
                {
                    this.WriteBrep(iwBrep, materials[num], num + 1, graphicCacheContainers[num], placements[num], scales[num], sewFaceGroups);
                }
                else if (obj is IwPolyBrep brep)
                {
                    this.WritePoly(brep, materials[num], num + 1, placements[num], scales[num]);
                }
                else if (obj is IwMesh iwMesh)
                {
                    this.WriteMesh(iwMesh, materials[num], num + 1, placements[num], scales[num]);
                }
                else
                {
                    IwAssert.Fails();
                }
                num++;
            }
        }
        /// <summary>
        /// Writes one face's tessellation: an optional point block, the texture block, the normal
        /// block, then headers and one face line per polygon. Polygon i takes
        /// rPolygonVertexCount[i] consecutive entries from the three index lists, which are read in
        /// step through the cursor num. When optPolyFaces has the right length, it gives each
        /// polygon its own face and a header is written whenever that face changes.
        /// </summary>
        public override void OutputMesh(IwTArray<int> rPolygonVertexCount, IwTArray<int> rPolygonVertexIndices, IwTArray<int> rPolygonNormalIndices, IwTArray<int> rPolygonTextureIndices, IwTArray<IwVector3d> rPolygon3DPoints, IwTArray<IwVector3d> rSurfaceNormals, IwTArray<IwVector2d> rTexturePoints, IwFace face, IwTArray<bool> rEdgeVisibility, IwTArray<IwEdgeuse> rEdgeuses = null, IwTArray<IwFace> optPolyFaces = null)
        {
            // A per-polygon face list of the wrong length is dropped, and every polygon then
            // belongs to the single face argument.
            if (optPolyFaces != null && optPolyFaces.Size != rPolygonVertexCount.Size)
            {
                optPolyFaces = null;
            }
            // The lines are built and written under a lock on this writer. The counters at the end
            // are updated only after the lock has been released.
            lock (this)
            {
                int size = rPolygon3DPoints.Size;
                int size2 = rTexturePoints.Size;
                int size3 = rSurfaceNormals.Size;
                StringBuilder stringBuilder = new StringBuilder();
                // Skipped once WriteBrep has written its welded points; otherwise every point is
                // written in order.
                if (!this.m_pointsAlreadyWritten)
                {
                    for (int i = 0; i < rPolygon3DPoints.Size; i++)
                    {
                        IwVector3d iwVector3d = rPolygon3DPoints[i];
                        stringBuilder.Clear();
                        StringBuilder stringBuilder2 = stringBuilder.AppendFormat(A.ac.ij(50941), iwVector3d.x, iwVector3d.y, iwVector3d.z);
                        this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                    }
                }
                // Texture points are written with a third component of 0.0.
                for (int i = 0; i < rTexturePoints.Size; i++)
                {
                    IwVector2d vector = rTexturePoints[i];
                    stringBuilder.Clear();
                    StringBuilder stringBuilder3 = stringBuilder.AppendFormat(A.ac.ij(51033), vector.x, vector.y, 0.0);
                    this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                }
                for (int i = 0; i < rSurfaceNormals.Size; i++)
                {
                    IwVector3d iwVector3d2 = rSurfaceNormals[i];
                    stringBuilder.Clear();
                    StringBuilder stringBuilder4 = stringBuilder.AppendFormat(A.ac.ij(51086), iwVector3d2.x, iwVector3d2.y, iwVector3d2.z);
                    this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                }
                // iwFace holds the previous polygon's face, so a face change can be found by
                // comparing references.
                IwFace iwFace = face;
                if (optPolyFaces != null)
                {
                    iwFace = null;
                }
                int num = 0;
                for (int i = 0; i < rPolygonVertexCount.Size; i++)
                {
                    IwFace iwFace2 = face;
                    if (optPolyFaces != null)
                    {
                        iwFace2 = optPolyFaces[i];
                    }
                    // A header is written for the first polygon. After that, a header is written
                    // only when per-polygon faces are in use and the face differs by reference
                    // from the previous polygon's face.
                    if (i == 0 || optPolyFaces != null)
                    {
                        if (i == 0 || iwFace != iwFace2)
                        {
                            // Unless m_bIsIgesFile is set, a face carrying a vector attribute with
                            // ID 100 is matched against m_pMaterials by diffuse colour within
                            // 0.0001. The material line is formatted from m_lBrepIndex and the
                            // matching position, or -1 when nothing matches. Faces without the
                            // attribute use m_brepMaterial.
                            if (!this.m_bIsIgesFile)
                            {
                                IwVector3dAttribute iwVector3dAttribute = null;
                                if (iwFace2 != null)
                                {
                                    iwVector3dAttribute = (IwVector3dAttribute)iwFace2.FindAttribute(100);
                                }
                                if (iwVector3dAttribute != null)
                                {
                                    long num2 = -1L;
                                    IwVector3d value = iwVector3dAttribute.GetValue();
                                    for (int i2 = 0; i2 < this.m_pMaterials.Size; i2++)
                                    {
                                        IwVector3d value2 = this.m_pMaterials[i2].DiffuseColor.Value;
                                        if (value2.DistanceBetween(value) < 0.0001)
                                        {
                                            num2 = i2;
                                            break;
                                        }
                                    }
                                    StringBuilder stringBuilder5 = new StringBuilder();
                                    StringBuilder stringBuilder6 = stringBuilder5.AppendFormat(A.ac.ij(51139), this.m_lBrepIndex, num2);
                                    this.OutputUseMtl(stringBuilder5.ToString());
                                }
                                else
                                {
                                    this.OutputUseMtl(this.m_brepMaterial);
                                }
                            }
                            else
                            {
                                this.OutputUseMtl(this.m_brepMaterial);
                            }
                            // After the material line come a separator line and a label numbered
                            // by m_lSurfaceCounter. The counter is post-incremented, so each
                            // header on this writer gets the next number across all calls.
                            this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
                            stringBuilder.Clear();
                            StringBuilder stringBuilder7 = stringBuilder.AppendFormat(A.ac.ij(51198), this.m_lSurfaceCounter++);
                            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                        }
                    }
                    iwFace = iwFace2;
                    // The face line starts with a fixed prefix and gets one formatted
                    // vertex/texture/normal index group per corner.
                    int num3 = rPolygonVertexCount[i];
                    stringBuilder.Clear();
                    StringBuilder stringBuilder8 = stringBuilder.Append(A.ac.ij(12614));
                    for (int j = 0; j < num3; j++)
                    {
                        // Each index is checked against its array size with IwAssert.Fails.
                        // Negative vertex indices, such as those WriteBrep supplies, pass these
                        // checks.
                        if (num >= rPolygonVertexIndices.Size)
                        {
                            IwAssert.Fails();
                        }
                        int index = rPolygonVertexIndices[num];
                        int index2 = rPolygonNormalIndices[num];
                        int index3 = rPolygonTextureIndices[num];
                        num++;
                        if (index >= rPolygon3DPoints.Size)
                        {
                            IwAssert.Fails();
                        }
                        if (index2 >= rSurfaceNormals.Size)
                        {
                            IwAssert.Fails();
                        }
                        if (index3 >= rTexturePoints.Size)
                        {
                            IwAssert.Fails();
                        }
                        // Normal and texture indices become negative offsets from the end of the
                        // blocks written just above: with 5 normals, index 2 becomes -3 and index
                        // 4 becomes -1. Vertex indices are written unchanged, so callers must
                        // supply them in final form.
                        index2 -= size3;
                        index3 -= size2;
                        StringBuilder stringBuilder9 = stringBuilder.AppendFormat(A.ac.ij(51233), index, index3, index2);
                    }
                    this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                }
            }
            // Only the polygon, normal and UV totals change here; the vertex totals are left as
            // they were.
            this.m_lPolygonsOutputCount += rPolygonVertexCount.Size;
            this.m_lTotalNormals += rSurfaceNormals.Size;
            this.m_lTotalUVs += rTexturePoints.Size;
        }

        /// <summary>
        /// Variant that cleans each polygon before writing it. It drops consecutive coincident
        /// corners and quads whose opposite corners coincide, and it skips polygons left with fewer
        /// than three corners. It also tolerates missing normal or texture indices and switches
        /// materials per polygon from materialIDs, using objOut's material list. A face change
        /// writes only a separator line, with no material or group label. Afterwards it writes
        /// crease information and adds to all the totals, including the vertex totals.
        /// </summary>
        public void OutputMesh(IwTArray<int> rPolygonVertexCount, IwTArray<int> materialIDs, IwTArray<int> rPolygonVertexIndices, IwTArray<int> rPolygonNormalIndices, IwTArray<int> rPolygonTextureIndices, IwTArray<IwVector3d> rPolygon3DPoints, IwTArray<IwVector3d> rSurfaceNormals, IwTArray<IwVector2d> rTexturePoints, IwFace face, IwTArray<bool> rEdgeVisibility, IwTArray<IwEdgeuse> rEdgeuses = null, IwTArray<IwFace> optPolyFaces = null, IwWavefrontOBJOutput objOut = null, Dictionary<IwIntPair, double> edgeWeights = null, Dictionary<int, double> vertexWeights = null)
        {
            if (optPolyFaces != null && optPolyFaces.Size != rPolygonVertexCount.Size)
            {
                optPolyFaces = null;
            }
            // An empty index list writes nothing and leaves every counter unchanged. This guard
            // must stay ahead of the read of the first index just below it.
            if (rPolygonVertexIndices.Size == 0)
            {
                return;
            }
            lock (this)
            {
                // A negative first vertex index means the whole call uses indices relative to the
                // end of rPolygon3DPoints.
                bool flag = false;
                if (rPolygonVertexIndices[0] < 0)
                {
                    flag = true;
                }
                int size = rPolygon3DPoints.Size;
                int size2 = rSurfaceNormals.Size;
                int size3 = rTexturePoints.Size;
                // The extent covers all the points, whether or not they are written, and sets the
                // coincidence tolerance used below.
                IwExtent3d iwExtent3d = default(IwExtent3d);
                iwExtent3d.Init();
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < rPolygon3DPoints.Size; i++)
                {
                    IwVector3d iwVector3d3 = rPolygon3DPoints[i];
                    iwExtent3d.AddPoint3d(iwVector3d3);
                    if (!this.m_pointsAlreadyWritten)
                    {
                        stringBuilder.Clear();
                        StringBuilder stringBuilder5 = stringBuilder.AppendFormat(A.ac.ij(50941), iwVector3d3.x, iwVector3d3.y, iwVector3d3.z);
                        this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                    }
                }
                for (int i = 0; i < rTexturePoints.Size; i++)
                {
                    IwVector2d vector2 = rTexturePoints[i];
                    stringBuilder.Clear();
                    StringBuilder stringBuilder6 = stringBuilder.AppendFormat(A.ac.ij(51033), vector2.x, vector2.y, 0.0);
                    this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                }
                for (int i = 0; i < rSurfaceNormals.Size; i++)
                {
                    IwVector3d iwVector3d4 = rSurfaceNormals[i];
                    stringBuilder.Clear();
                    StringBuilder stringBuilder7 = stringBuilder.AppendFormat(A.ac.ij(51086), iwVector3d4.x, iwVector3d4.y, iwVector3d4.z);
                    this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                }
                IwFace iwFace = face;
                if (optPolyFaces != null)
                {
                    iwFace = null;
                }
                int num = 0;
                // Scratch lists reused for each polygon: the first three collect the raw vertex,
                // normal and texture indices, and the last three keep the entries that survive
                // de-duplication.
                IwTArray<int> iwTArray = new IwTArray<int>();
                IwTArray<int> iwTArray2 = new IwTArray<int>();
                IwTArray<int> iwTArray3 = new IwTArray<int>();
                IwTArray<int> iwTArray4 = new IwTArray<int>();
                IwTArray<int> iwTArray5 = new IwTArray<int>();
                IwTArray<int> iwTArray6 = new IwTArray<int>();
                IwVector3d diagonalVector = iwExtent3d.DiagonalVector;
                // The tolerance is 1e-12 of the diagonal and is compared squared. For example, a
                // diagonal of 10 gives 1e-11 and a squared threshold of 1e-22.
                double num2 = diagonalVector.Length() * 1E-12;
                double num3 = num2 * num2;
                // num4 holds the material slot written most recently. Its start value differs from
                // ordinary slot numbers, so the first polygon that has an ID writes a material
                // line.
                int num4 = -9999;
                for (int i = 0; i < rPolygonVertexCount.Size; i++)
                {
                    IwFace face2 = face;
                    if (optPolyFaces != null)
                    {
                        face2 = optPolyFaces[i];
                    }
                    // The polygon's material ID wraps around objOut's material list: ID 5 with 2
                    // materials gives slot 1. A line, framed by separator lines, is written only
                    // when the slot changes. A null entry falls back to a fixed prefix followed by
                    // the slot number. Without objOut, or when its list is empty, no material line
                    // is written.
                    if (materialIDs != null && i < materialIDs.Size)
                    {
                        int num5 = materialIDs[i];
                        if (objOut != null && objOut.m_pMaterials.Size > 0)
                        {
                            num5 %= objOut.m_pMaterials.Size;
                            if (num5 != num4)
                            {
                                IwMaterialDefinition iwMaterialDefinition = objOut.m_pMaterials[num5];
                                string text = A.ac.ij(51397) + num5;
                                if (iwMaterialDefinition != null)
                                {
                                    text = iwMaterialDefinition.MaterialName;
                                }
                                num4 = num5;
                                this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
                                stringBuilder.Clear();
                                StringBuilder stringBuilder8 = stringBuilder.AppendFormat(A.ac.ij(51416), text);
                                this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                                this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
                            }
                        }
                    }
                    // On the first polygon, and on each face change, only a separator line is
                    // written.
                    if (i == 0 || optPolyFaces != null)
                    {
                        if (i == 0 || iwFace != face2)
                        {
                            this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
                        }
                    }
                    iwFace = face2;
                    int num6 = rPolygonVertexCount[i];
                    iwTArray.ReSet();
                    iwTArray2.ReSet();
                    iwTArray3.ReSet();
                    for (int j = 0; j < num6; j++)
                    {
                        if (num >= rPolygonVertexIndices.Size)
                        {
                            IwAssert.Fails();
                        }
                        int num7 = rPolygonVertexIndices[num];
                        // -1000 marks a normal or texture index as missing when its index list is
                        // shorter than the vertex list. Any negative value counts as absent below.
                        int num8 = -1000;
                        if (num < rPolygonNormalIndices.Size)
                        {
                            num8 = rPolygonNormalIndices[num];
                        }
                        int num9 = -1000;
                        if (num < rPolygonTextureIndices.Size)
                        {
                            num9 = rPolygonTextureIndices[num];
                        }
                        num++;
                        if (num7 >= rPolygon3DPoints.Size)
                        {
                            IwAssert.Fails();
                        }
                        if (num8 >= rSurfaceNormals.Size)
                        {
                            IwAssert.Fails();
                        }
                        if (num9 >= rTexturePoints.Size)
                        {
                            IwAssert.Fails();
                        }
                        // A negative normal or texture index counts as absent, so each corner adds
                        // its vertex index and only the other indices that are present.
                        if (num9 < 0 && num8 < 0)
                        {
                            iwTArray.Add(num7);
                        }
                        else if (num9 < 0)
                        {
                            iwTArray.Add(num7);
                            iwTArray2.Add(num8);
                        }
                        else if (num8 < 0)
                        {
                            iwTArray.Add(num7);
                            iwTArray3.Add(num9);
                        }
                        else
                        {
                            iwTArray.Add(num7);
                            iwTArray2.Add(num8);
                            iwTArray3.Add(num9);
                        }
                    }
                    iwTArray4.ReSet();
                    iwTArray5.ReSet();
                    iwTArray6.ReSet();
                    // num10 is added to every vertex index when points are read. It is the point
                    // count for relative indices, so with 8 points index -3 reads element 5, and 0
                    // for absolute indices.
                    int num10 = size;
                    if (!flag)
                    {
                        num10 = 0;
                    }
                    // Each corner is kept only if it lies farther than the tolerance from the last
                    // kept corner. Comparison starts from the polygon's last corner, so a closing
                    // repeat of the first corner is dropped as well. For example, A,B,B,C gives
                    // A,B,C, and A,B,C,A gives B,C,A.
                    IwVector3d lastPoint = rPolygon3DPoints[num10 + iwTArray.LastElement];
                    for (int k = 0; k < num6; k++)
                    {
                        IwVector3d iwVector3d5 = rPolygon3DPoints[num10 + iwTArray[k]];
                        if (lastPoint.DistanceBetweenSquared(iwVector3d5) > num3)
                        {
                            iwTArray4.Add(iwTArray[k]);
                            // A kept corner brings its normal and texture index with it only if
                            // those lists reach position k.
                            if (iwTArray2.Size > k)
                            {
                                iwTArray5.Add(iwTArray2[k]);
                            }
                            if (iwTArray3.Size > k)
                            {
                                iwTArray6.Add(iwTArray3[k]);
                            }
                            lastPoint = iwVector3d5;
                        }
                    }
                    num6 = iwTArray4.Size;
                    // A quad whose opposite corners coincide (0 with 2, or 1 with 3) encloses no
                    // area and is skipped entirely.
                    if (num6 == 4)
                    {
                        IwVector3d iwVector3d6 = rPolygon3DPoints[num10 + iwTArray4[0]];
                        IwVector3d iwVector3d7 = rPolygon3DPoints[num10 + iwTArray4[1]];
                        IwVector3d iwVector3d8 = rPolygon3DPoints[num10 + iwTArray4[2]];
                        IwVector3d iwVector3d9 = rPolygon3DPoints[num10 + iwTArray4[3]];
                        if (iwVector3d6.DistanceBetweenSquared(iwVector3d8) < num3 || iwVector3d7.DistanceBetweenSquared(iwVector3d9) < num3)
                        {
                            continue;
                        }
                    }
                    num6 = iwTArray4.Size;
                    // Polygons reduced to fewer than three corners are not written.
                    if (num6 >= 3)
                    {
                        stringBuilder.Clear();
                        StringBuilder stringBuilder9 = stringBuilder.Append(A.ac.ij(12614));
                        for (int j = 0; j < num6; j++)
                        {
                            // Non-negative vertex indices are made 1-based (0 becomes 1); relative
                            // negative ones are written as they are.
                            int num11 = iwTArray4[j];
                            if (num11 >= 0)
                            {
                                num11++;
                            }
                            // The layout depends on which kept lists are non-empty: vertex only,
                            // vertex and normal, vertex and texture, or all three. Normal and
                            // texture indices are shifted by their block sizes to negative offsets
                            // from the end of the blocks above; with 3 normals, index 0 becomes
                            // -3.
                            if (iwTArray5.Size == 0)
                            {
                                if (iwTArray6.Size == 0)
                                {
                                    StringBuilder stringBuilder10 = stringBuilder.AppendFormat(A.ac.ij(51437), num11);
                                    continue;
                                }
                            }
                            if (iwTArray6.Size == 0)
                            {
                                int num12 = iwTArray5[j];
                                num12 -= size2;
                                StringBuilder stringBuilder11 = stringBuilder.AppendFormat(A.ac.ij(51450), num11, num12);
                            }
                            else if (iwTArray5.Size == 0)
                            {
                                int num13 = iwTArray6[j];
                                num13 -= size3;
                                StringBuilder stringBuilder12 = stringBuilder.AppendFormat(A.ac.ij(51469), num11, num13);
                            }
                            else
                            {
                                int num12 = iwTArray5[j];
                                num12 -= size2;
                                int num13 = iwTArray6[j];
                                num13 -= size3;
                                StringBuilder stringBuilder13 = stringBuilder.AppendFormat(A.ac.ij(51233), num11, num13, num12);
                            }
                        }
                        this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                    }
                }
            }
            // Crease lines sit between two separator lines and are written after the lock has been
            // released.
            this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
            this.OutputCreaseInformation(edgeWeights, vertexWeights);
            this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
            this.m_lPolygonsOutputCount += rPolygonVertexCount.Size;
            this.m_lNumVerticesOutput += rPolygon3DPoints.Size;
            this.m_lTotalVertices += rPolygon3DPoints.Size;
            this.m_lTotalNormals += rSurfaceNormals.Size;
            this.m_lTotalUVs += rTexturePoints.Size;
        }

        /// <summary>
        /// Writes one line per edge weight, holding the two indices of the pair and the weight,
        /// then one line per vertex weight. Each weight is divided by 10, so 7.5 becomes 0.75.
        /// Either dictionary may be null, and entries come out in the dictionary's enumeration
        /// order.
        /// </summary>
        public void OutputCreaseInformation(Dictionary<IwIntPair, double> edgeWeights, Dictionary<int, double> vertexWeights)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (edgeWeights != null)
            {
                using (Dictionary<IwIntPair, double>.Enumerator enumerator = edgeWeights.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        KeyValuePair<IwIntPair, double> keyValuePair = enumerator.Current;
                        int x = keyValuePair.Key.x;
                        int y = keyValuePair.Key.y;
                        double value = keyValuePair.Value / 10.0;
                        stringBuilder.Clear();
                        StringBuilder stringBuilder2 = stringBuilder.AppendFormat(A.ac.ij(51488), x, y, value);
                        this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                    }
                }
            }
            if (vertexWeights != null)
            {
                using (Dictionary<int, double>.Enumerator enumerator2 = vertexWeights.GetEnumerator())
                {
                    while (enumerator2.MoveNext())
                    {
                        KeyValuePair<int, double> keyValuePair2 = enumerator2.Current;
                        int key = keyValuePair2.Key;
                        double num = keyValuePair2.Value / 10.0;
                        stringBuilder.Clear();
                        StringBuilder stringBuilder3 = stringBuilder.AppendFormat(A.ac.ij(51541), key, num);
                        this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Writes the mesh's texture coordinates, keeping x and y with a third value of 0.0, then
        /// its normals. It writes no points and changes no counters.
        /// </summary>
        public void OutPutVertexNormalAndTextureInformation(IwMesh mesh)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < mesh.TextureCoordinates.Size; i++)
            {
                IwVector3d iwVector3d = mesh.TextureCoordinates[i];
                stringBuilder.Clear();
                StringBuilder stringBuilder2 = stringBuilder.AppendFormat(A.ac.ij(51033), iwVector3d.x, iwVector3d.y, 0.0);
                this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            }
            for (int i = 0; i < mesh.NormalVectors.Size; i++)
            {
                IwVector3d iwVector3d2 = mesh.NormalVectors[i];
                stringBuilder.Clear();
                StringBuilder stringBuilder3 = stringBuilder.AppendFormat(A.ac.ij(51086), iwVector3d2.x, iwVector3d2.y, iwVector3d2.z);
                this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            }
        }

        /// <summary>
        /// Writes every mesh vertex point in order, one formatted line each, without changing any
        /// counter.
        /// </summary>
        public void OutPutVertexPoints(IwMesh mesh)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < mesh.VertexPoints.Size; i++)
            {
                IwVector3d iwVector3d = mesh.VertexPoints[i];
                stringBuilder.Clear();
                StringBuilder stringBuilder2 = stringBuilder.AppendFormat(A.ac.ij(50941), iwVector3d.x, iwVector3d.y, iwVector3d.z);
                this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            }
        }

        /// <summary>
        /// Writes headers and face lines only; this overload writes no point, texture or normal
        /// blocks. Indices are absolute: made 1-based and offset by the running totals, so with
        /// m_lTotalVertices at 100, local vertex 4 is written as 105. Those totals grow by this
        /// call's array sizes afterwards, so the matching blocks must be written in the same order
        /// as the calls.
        /// </summary>
        public void OutputMesh2(IwTArray<int> rPolygonVertexCount, IwTArray<int> rPolygonVertexIndices, IwTArray<int> rPolygonNormalIndices, IwTArray<int> rPolygonTextureIndices, IwTArray<IwVector3d> rPolygon3DPoints, IwTArray<IwVector3d> rSurfaceNormals, IwTArray<IwVector2d> rTexturePoints, IwFace face, IwTArray<bool> rEdgeVisibility, IwTArray<IwEdgeuse> rEdgeuses = null, IwTArray<IwFace> optPolyFaces = null, IwWavefrontOBJOutput objOut = null)
        {
            if (optPolyFaces != null && optPolyFaces.Size != rPolygonVertexCount.Size)
            {
                optPolyFaces = null;
            }
            lock (this)
            {
                StringBuilder stringBuilder = new StringBuilder();
                IwFace iwFace = face;
                if (optPolyFaces != null)
                {
                    iwFace = null;
                }
                int num = 0;
                for (int i = 0; i < rPolygonVertexCount.Size; i++)
                {
                    IwFace iwFace2 = face;
                    if (optPolyFaces != null)
                    {
                        iwFace2 = optPolyFaces[i];
                    }
                    if (i == 0 || optPolyFaces != null)
                    {
                        if (i == 0 || iwFace != iwFace2)
                        {
                            if (!this.m_bIsIgesFile)
                            {
                                IwVector3dAttribute iwVector3dAttribute = null;
                                if (iwFace2 != null)
                                {
                                    iwVector3dAttribute = (IwVector3dAttribute)iwFace2.FindAttribute(100);
                                }
                                if (iwVector3dAttribute != null)
                                {
                                    long num2 = -1L;
                                    IwVector3d value = iwVector3dAttribute.GetValue();
                                    for (int j = 0; j < this.m_pMaterials.Size; j++)
                                    {
                                        IwVector3d value2 = this.m_pMaterials[j].DiffuseColor.Value;
                                        if (value2.DistanceBetween(value) < 0.0001)
                                        {
                                            num2 = j;
                                            break;
                                        }
                                    }
                                    StringBuilder stringBuilder2 = new StringBuilder();
                                    StringBuilder stringBuilder3 = stringBuilder2.AppendFormat(A.ac.ij(51139), this.m_lBrepIndex, num2);
                                    this.OutputUseMtl(stringBuilder2.ToString());
                                    // When objOut is given, it also receives the material string
                                    // as an object name.
                                    if (objOut != null)
                                    {
                                        objOut.OutputObjectName(stringBuilder2.ToString());
                                    }
                                }
                                else
                                {
                                    this.OutputUseMtl(this.m_brepMaterial);
                                }
                            }
                            else
                            {
                                this.OutputUseMtl(this.m_brepMaterial);
                            }
                            this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
                            stringBuilder.Clear();
                            StringBuilder stringBuilder4 = stringBuilder.AppendFormat(A.ac.ij(51198), this.m_lSurfaceCounter++);
                            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                            // objOut also receives the group label line as an object name.
                            if (objOut != null)
                            {
                                objOut.OutputObjectName(stringBuilder.ToString());
                            }
                        }
                    }
                    iwFace = iwFace2;
                    int num3 = rPolygonVertexCount[i];
                    stringBuilder.Clear();
                    StringBuilder stringBuilder5 = stringBuilder.Append(A.ac.ij(12614));
                    IwVector3d iwVector3d = rPolygon3DPoints[rPolygonVertexIndices[num + 1]] - rPolygon3DPoints[rPolygonVertexIndices[num]];
                    IwVector3d iwVector3d2 = rPolygon3DPoints[rPolygonVertexIndices[num + 2]] - rPolygon3DPoints[rPolygonVertexIndices[num]];
                    IwVector3d lhs = iwVector3d * iwVector3d2;
                    double num4 = lhs.Length();
                    for (int j = 0; j < num3; j++)
                    {
                        if (num >= rPolygonVertexIndices.Size)
                        {
                            IwAssert.Fails();
                        }
                        int index = rPolygonVertexIndices[num];
                        int index2 = rPolygonNormalIndices[num];
                        int index3 = rPolygonTextureIndices[num];
                        num++;
                        if (index >= rPolygon3DPoints.Size)
                        {
                            IwAssert.Fails();
                        }
                        if (index2 >= rSurfaceNormals.Size)
                        {
                            IwAssert.Fails();
                        }
                        if (index3 >= rTexturePoints.Size)
                        {
                            IwAssert.Fails();
                        }
                        // Each index is made 1-based and offset by the total written by earlier
                        // calls; the normal and texture indices are treated the same way.
                        index++;
                        index += (int)this.m_lTotalVertices;
                        index2++;
                        index2 += (int)this.m_lTotalNormals;
                        index3++;
                        index3 += (int)this.m_lTotalUVs;
                        StringBuilder stringBuilder6 = stringBuilder.AppendFormat(A.ac.ij(51233), index, index3, index2);
                        // objOut receives the face line as it stands after each corner, so it gets
                        // one growing prefix per corner.
                        if (objOut != null)
                        {
                            objOut.OutputObjectName(stringBuilder.ToString());
                        }
                    }
                    this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                }
            }
            this.m_lPolygonsOutputCount += rPolygonVertexCount.Size;
            this.m_lNumVerticesOutput += rPolygon3DPoints.Size;
            this.m_lTotalVertices += rPolygon3DPoints.Size;
            this.m_lTotalNormals += rSurfaceNormals.Size;
            this.m_lTotalUVs += rTexturePoints.Size;
        }

        /// <summary>
        /// Same header and face-line logic as the first OutputMesh2, but the vertex counts, index
        /// lists, points, normals and texture coordinates all come from the mesh. optPolyFaces must
        /// match the mesh's face count or it is dropped. Indices are offset by the running totals,
        /// just as in OutputMesh2.
        /// </summary>
        public void OutputMeshUsingMesh(IwMesh mesh, IwFace face, IwTArray<bool> rEdgeVisibility, IwTArray<IwEdgeuse> rEdgeuses = null, IwTArray<IwFace> optPolyFaces = null, IwWavefrontOBJOutput objOut = null)
        {
            if (optPolyFaces != null && optPolyFaces.Size != mesh.FaceVertexCounts.Size)
            {
                optPolyFaces = null;
            }
            lock (this)
            {
                StringBuilder stringBuilder = new StringBuilder();
                IwFace iwFace = face;
                if (optPolyFaces != null)
                {
                    iwFace = null;
                }
                int num = 0;
                for (int i = 0; i < mesh.FaceVertexCounts.Size; i++)
                {
                    IwFace iwFace2 = face;
                    if (optPolyFaces != null)
                    {
                        iwFace2 = optPolyFaces[i];
                    }
                    if (i == 0 || optPolyFaces != null)
                    {
                        if (i == 0 || iwFace != iwFace2)
                        {
                            if (!this.m_bIsIgesFile)
                            {
                                IwVector3dAttribute iwVector3dAttribute = null;
                                if (iwFace2 != null)
                                {
                                    iwVector3dAttribute = (IwVector3dAttribute)iwFace2.FindAttribute(100);
                                }
                                if (iwVector3dAttribute != null)
                                {
                                    long num2 = -1L;
                                    IwVector3d value = iwVector3dAttribute.GetValue();
                                    for (int j = 0; j < this.m_pMaterials.Size; j++)
                                    {
                                        IwVector3d value2 = this.m_pMaterials[j].DiffuseColor.Value;
                                        if (value2.DistanceBetween(value) < 0.0001)
                                        {
                                            num2 = j;
                                            break;
                                        }
                                    }
                                    StringBuilder stringBuilder2 = new StringBuilder();
                                    StringBuilder stringBuilder3 = stringBuilder2.AppendFormat(A.ac.ij(51139), this.m_lBrepIndex, num2);
                                    this.OutputUseMtl(stringBuilder2.ToString());
                                    if (objOut != null)
                                    {
                                        objOut.OutputObjectName(stringBuilder2.ToString());
                                    }
                                }
                                else
                                {
                                    this.OutputUseMtl(this.m_brepMaterial);
                                }
                            }
                            else
                            {
                                this.OutputUseMtl(this.m_brepMaterial);
                            }
                            this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
                            stringBuilder.Clear();
                            StringBuilder stringBuilder4 = stringBuilder.AppendFormat(A.ac.ij(51198), this.m_lSurfaceCounter++);
                            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                            if (objOut != null)
                            {
                                objOut.OutputObjectName(stringBuilder.ToString());
                            }
                        }
                    }
                    iwFace = iwFace2;
                    int num3 = mesh.FaceVertexCounts[i];
                    stringBuilder.Clear();
                    StringBuilder stringBuilder5 = stringBuilder.Append(A.ac.ij(12614));
                    IwVector3d iwVector3d = mesh.VertexPoints[mesh.FaceVertexIndicies[num + 1]] - mesh.VertexPoints[mesh.FaceVertexIndicies[num]];
                    IwVector3d iwVector3d2 = mesh.VertexPoints[mesh.FaceVertexIndicies[num + 2]] - mesh.VertexPoints[mesh.FaceVertexIndicies[num]];
                    IwVector3d lhs = iwVector3d * iwVector3d2;
                    double num4 = lhs.Length();
                    for (int j = 0; j < num3; j++)
                    {
                        if (num >= mesh.FaceVertexIndicies.Size)
                        {
                            IwAssert.Fails();
                        }
                        int num5 = mesh.FaceVertexIndicies[num];
                        int num6 = mesh.FaceNormalIndicies[num];
                        int num7 = mesh.FaceTextureIndicies[num];
                        num++;
                        if (num5 >= mesh.VertexPoints.Size)
                        {
                            IwAssert.Fails();
                        }
                        if (num6 >= mesh.NormalVectors.Size)
                        {
                            IwAssert.Fails();
                        }
                        if (num7 >= mesh.TextureCoordinates.Size)
                        {
                            IwAssert.Fails();
                        }
                        num5++;
                        num5 += (int)this.m_lTotalVertices;
                        num6++;
                        num6 += (int)this.m_lTotalNormals;
                        num7++;
                        num7 += (int)this.m_lTotalUVs;
                        StringBuilder stringBuilder6 = stringBuilder.AppendFormat(A.ac.ij(51233), num5, num7, num6);
                        if (objOut != null)
                        {
                            objOut.OutputObjectName(stringBuilder.ToString());
                        }
                    }
                    this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                }
            }
            // This method adds to the polygon, vertices-output, normal and UV totals;
            // m_lTotalVertices does not change here.
            this.m_lPolygonsOutputCount += mesh.FaceVertexCounts.Size;
            this.m_lNumVerticesOutput += mesh.VertexPoints.Size;
            this.m_lTotalNormals += mesh.NormalVectors.Size;
            this.m_lTotalUVs += mesh.TextureCoordinates.Size;
        }

        /// <summary>
        /// Like the first OutputMesh2, but each header is followed by this call's whole point,
        /// texture and normal blocks. The indices are offset by the totals as they stood before
        /// this call. With per-polygon face changes the blocks are therefore written again, while
        /// the indices still refer to the copy written for the first polygon.
        /// </summary>
        public void OutputMesh2(IwTArray<int> rPolygonVertexCount, IwTArray<int> rPolygonVertexIndices, IwTArray<int> rPolygonNormalIndices, IwTArray<int> rPolygonTextureIndices, IwTArray<IwVector3d> rPolygon3DPoints, IwTArray<IwVector3d> rSurfaceNormals, IwTArray<IwVector2d> rTexturePoints, IwFace face, IwTArray<bool> rEdgeVisibility, int offSet, IwTArray<IwEdgeuse> rEdgeuses = null, IwTArray<IwFace> optPolyFaces = null, IwWavefrontOBJOutput objOut = null)
        {
            if (optPolyFaces != null && optPolyFaces.Size != rPolygonVertexCount.Size)
            {
                optPolyFaces = null;
            }
            lock (this)
            {
                StringBuilder stringBuilder = new StringBuilder();
                IwFace iwFace = face;
                if (optPolyFaces != null)
                {
                    iwFace = null;
                }
                int num = 0;
                for (int i = 0; i < rPolygonVertexCount.Size; i++)
                {
                    IwFace iwFace2 = face;
                    if (optPolyFaces != null)
                    {
                        iwFace2 = optPolyFaces[i];
                    }
                    if (i == 0 || optPolyFaces != null)
                    {
                        if (i == 0 || iwFace != iwFace2)
                        {
                            if (!this.m_bIsIgesFile)
                            {
                                IwVector3dAttribute iwVector3dAttribute = null;
                                if (iwFace2 != null)
                                {
                                    // The brep's attribute is the default and the face's own
                                    // attribute replaces it. face.Brep is read whenever iwFace2 is
                                    // non-null, so face must then be non-null.
                                    iwVector3dAttribute = (IwVector3dAttribute)face.Brep.FindAttribute(100);
                                    IwVector3dAttribute iwVector3dAttribute2 = (IwVector3dAttribute)iwFace2.FindAttribute(100);
                                    if (iwVector3dAttribute2 != null)
                                    {
                                        iwVector3dAttribute = iwVector3dAttribute2;
                                    }
                                }
                                if (iwVector3dAttribute != null)
                                {
                                    long num2 = -1L;
                                    IwVector3d value = iwVector3dAttribute.GetValue();
                                    for (int j = 0; j < this.m_pMaterials.Size; j++)
                                    {
                                        IwVector3d value2 = this.m_pMaterials[j].DiffuseColor.Value;
                                        if (value2.DistanceBetween(value) < 0.0001)
                                        {
                                            num2 = j;
                                            break;
                                        }
                                    }
                                    StringBuilder stringBuilder2 = new StringBuilder();
                                    StringBuilder stringBuilder3 = stringBuilder2.AppendFormat(A.ac.ij(51139), this.m_lBrepIndex, num2);
                                    this.OutputUseMtl(stringBuilder2.ToString());
                                    if (objOut != null)
                                    {
                                        objOut.OutputObjectName(stringBuilder2.ToString());
                                    }
                                }
                                else
                                {
                                    this.OutputUseMtl(this.m_brepMaterial);
                                }
                            }
                            else
                            {
                                this.OutputUseMtl(this.m_brepMaterial);
                            }
                            this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
                            stringBuilder.Clear();
                            StringBuilder stringBuilder4 = stringBuilder.AppendFormat(A.ac.ij(51198), this.m_lSurfaceCounter++);
                            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                            if (objOut != null)
                            {
                                objOut.OutputObjectName(stringBuilder.ToString());
                            }
                            // The blocks follow the group label. Because the totals are those from
                            // before this call, local point 0 is written as m_lTotalVertices + 1.
                            for (int k = 0; k < rPolygon3DPoints.Size; k++)
                            {
                                IwVector3d iwVector3d = rPolygon3DPoints[k];
                                stringBuilder.Clear();
                                StringBuilder stringBuilder5 = stringBuilder.AppendFormat(A.ac.ij(50941), iwVector3d.x, iwVector3d.y, iwVector3d.z);
                                this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                            }
                            for (int k = 0; k < rTexturePoints.Size; k++)
                            {
                                IwVector2d vector = rTexturePoints[k];
                                stringBuilder.Clear();
                                StringBuilder stringBuilder6 = stringBuilder.AppendFormat(A.ac.ij(51033), vector.x, vector.y, 0.0);
                                this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                            }
                            for (int k = 0; k < rSurfaceNormals.Size; k++)
                            {
                                IwVector3d iwVector3d2 = rSurfaceNormals[k];
                                stringBuilder.Clear();
                                StringBuilder stringBuilder7 = stringBuilder.AppendFormat(A.ac.ij(51086), iwVector3d2.x, iwVector3d2.y, iwVector3d2.z);
                                this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                            }
                        }
                    }
                    iwFace = iwFace2;
                    int num3 = rPolygonVertexCount[i];
                    stringBuilder.Clear();
                    StringBuilder stringBuilder8 = stringBuilder.Append(A.ac.ij(12614));
                    IwVector3d iwVector3d3 = rPolygon3DPoints[rPolygonVertexIndices[num + 1]] - rPolygon3DPoints[rPolygonVertexIndices[num]];
                    IwVector3d iwVector3d4 = rPolygon3DPoints[rPolygonVertexIndices[num + 2]] - rPolygon3DPoints[rPolygonVertexIndices[num]];
                    IwVector3d lhs = iwVector3d3 * iwVector3d4;
                    double num4 = lhs.Length();
                    for (int j = 0; j < num3; j++)
                    {
                        if (num >= rPolygonVertexIndices.Size)
                        {
                            IwAssert.Fails();
                        }
                        int index = rPolygonVertexIndices[num];
                        int index2 = rPolygonNormalIndices[num];
                        int index3 = rPolygonTextureIndices[num];
                        num++;
                        if (index >= rPolygon3DPoints.Size)
                        {
                            IwAssert.Fails();
                        }
                        if (index2 >= rSurfaceNormals.Size)
                        {
                            IwAssert.Fails();
                        }
                        if (index3 >= rTexturePoints.Size)
                        {
                            IwAssert.Fails();
                        }
                        index++;
                        index += (int)this.m_lTotalVertices;
                        index2++;
                        index2 += (int)this.m_lTotalNormals;
                        index3++;
                        index3 += (int)this.m_lTotalUVs;
                        StringBuilder stringBuilder9 = stringBuilder.AppendFormat(A.ac.ij(51233), index, index3, index2);
                    }
                    this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
                }
            }
            this.m_lPolygonsOutputCount += rPolygonVertexCount.Size;
            this.m_lNumVerticesOutput += rPolygon3DPoints.Size;
            this.m_lTotalVertices += rPolygon3DPoints.Size;
            this.m_lTotalNormals += rSurfaceNormals.Size;
            this.m_lTotalUVs += rTexturePoints.Size;
        }

        /// <summary>
        /// Writes the formatted name line followed by a separator line.
        /// </summary>
        public void OutputObjectName(string objectName)
        {
            StringBuilder stringBuilder = new StringBuilder();
            StringBuilder stringBuilder2 = stringBuilder.AppendFormat(A.ac.ij(51586), objectName);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
        }

        /// <summary>
        /// Writes the formatted group line followed by a separator line, in the same pattern as
        /// OutputObjectName.
        /// </summary>
        public void OutputGroupName(string groupName)
        {
            StringBuilder stringBuilder = new StringBuilder();
            StringBuilder stringBuilder2 = stringBuilder.AppendFormat(A.ac.ij(51597), groupName);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
            this.m_dataBase.ABWriteStringNatural(A.ac.ij(9044));
        }

        /// <summary>
        /// Writes a single material line with no separator, so it comes directly before whatever is
        /// written next.
        /// </summary>
        public void OutputUseMtl(string materialName)
        {
            StringBuilder stringBuilder = new StringBuilder();
            StringBuilder stringBuilder2 = stringBuilder.AppendFormat(A.ac.ij(51416), materialName);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
        }

        /// <summary>
        /// Writes the line that refers to the material library by name; WriteMaterialLib writes the
        /// library file itself.
        /// </summary>
        public void AddMltLib(string materialLibName)
        {
            StringBuilder stringBuilder = new StringBuilder();
            StringBuilder stringBuilder2 = stringBuilder.AppendFormat(A.ac.ij(51608), materialLibName);
            this.m_dataBase.ABWriteStringNatural(stringBuilder.ToString());
        }

        /// <summary>
        /// Writes every non-null material of every object to a plain-text file opened separately
        /// from m_dataBase, then closes and disposes it. If the file cannot be opened for writing,
        /// the method returns and reports nothing. Each material gets a leading blank line, a name
        /// line, a diffuse colour line and a fixed line. Materials repeated across objects are
        /// written again.
        /// </summary>
        public void WriteMaterialLib(string materialLibName, IwTArray<IwTArray<IwMaterialDefinition>> materials)
        {
            IwDatabaseIO iwDatabaseIO = new IwDatabaseIO(materialLibName, IwFileType.ASCIIFileType, IwIOType.WriteToDatabase, true) { WritesPlainText = true };
            if (!iwDatabaseIO.IsValidAndReadyForWriting())
            {
                return;
            }
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < materials.Size; i++)
            {
                IwTArray<IwMaterialDefinition> iwTArray = materials[i];
                for (int j = 0; j < iwTArray.Size; j++)
                {
                    IwMaterialDefinition iwMaterialDefinition = iwTArray[j];
                    if (iwMaterialDefinition != null)
                    {
                        IwVector3d value = iwTArray[j].DiffuseColor.Value;
                        stringBuilder.Clear();
                        StringBuilder stringBuilder2 = stringBuilder.AppendLine();
                        StringBuilder stringBuilder3 = stringBuilder.AppendFormat(A.ac.ij(51629), iwTArray[j].MaterialName);
                        iwDatabaseIO.ABWriteStringNatural(stringBuilder.ToString());
                        stringBuilder.Clear();
                        StringBuilder stringBuilder4 = stringBuilder.AppendFormat(A.ac.ij(51650), value.x, value.y, value.z);
                        iwDatabaseIO.ABWriteStringNatural(stringBuilder.ToString());
                        stringBuilder.Clear();
                        StringBuilder stringBuilder5 = stringBuilder.Append(A.ac.ij(51703));
                        iwDatabaseIO.ABWriteStringNatural(stringBuilder.ToString());
                        // A diffuse texture is copied next to the library, named after the
                        // library's base name, a fixed separator string and the texture's file
                        // name, and is referenced by that name. An existing file of that name is
                        // deleted first because File.Copy without overwrite throws when the target
                        // exists.
                        IwTextureMap diffuseTexture = iwMaterialDefinition.DiffuseTexture;
                        if (diffuseTexture != null)
                        {
                            string fileName = diffuseTexture.FileName;
                            string fileName2 = Path.GetFileName(fileName);
                            string directoryName = Path.GetDirectoryName(materialLibName);
                            string text = Path.GetFileNameWithoutExtension(materialLibName) + A.ac.ij(51718) + fileName2;
                            string text2 = directoryName + A.ac.ij(12428) + text;
                            if (File.Exists(text2))
                            {
                                File.Delete(text2);
                            }
                            File.Copy(fileName, text2);
                            stringBuilder.Clear();
                            StringBuilder stringBuilder6 = stringBuilder.AppendFormat(A.ac.ij(51721), text);
                            iwDatabaseIO.ABWriteStringNatural(stringBuilder.ToString());
                        }
                    }
                }
            }
            iwDatabaseIO.CloseFile();
            iwDatabaseIO.Dispose();
        }

        /// <summary>
        /// Variant that reports failure: rbFailure becomes true only when the file cannot be
        /// opened. Before that check it sets m_eOutputType to a triangle mesh and sets m_pMaterials
        /// to null, so both changes take effect even on failure. Material names are written without
        /// a null check or a leading blank line. The colour line is written only when DiffuseColor
        /// has a value, and textures are not copied.
        /// </summary>
        public void WriteMaterialLib(string materialLibName, IwTArray<IwTArray<IwMaterialDefinition>> materialsPerObject, out bool rbFailure)
        {
            IwDatabaseIO iwDatabaseIO = new IwDatabaseIO(materialLibName, IwFileType.ASCIIFileType, IwIOType.WriteToDatabase, true) { WritesPlainText = true };
            this.m_eOutputType = IwPolygonOutputType.TriangleMesh;
            this.m_pMaterials = null;
            rbFailure = false;
            if (!iwDatabaseIO.IsValidAndReadyForWriting())
            {
                rbFailure = true;
                return;
            }
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < materialsPerObject.Size; i++)
            {
                IwTArray<IwMaterialDefinition> iwTArray = materialsPerObject[i];
                for (int j = 0; j < iwTArray.Size; j++)
                {
                    IwMaterialDefinition iwMaterialDefinition = iwTArray[j];
                    stringBuilder.Clear();
                    StringBuilder stringBuilder2 = stringBuilder.AppendFormat(A.ac.ij(51629), iwMaterialDefinition.MaterialName);
                    iwDatabaseIO.ABWriteStringNatural(stringBuilder.ToString());
                    if (iwMaterialDefinition.DiffuseColor.HasValue)
                    {
                        stringBuilder.Clear();
                        StringBuilder stringBuilder3 = stringBuilder.AppendFormat(A.ac.ij(51650), new object[]
                        {
                            iwTArray[j].DiffuseColor.Value.x,
                            iwTArray[j].DiffuseColor.Value.y,
                            iwTArray[j].DiffuseColor.Value.z
                        });
                        iwDatabaseIO.ABWriteStringNatural(stringBuilder.ToString());
                    }
                    stringBuilder.Clear();
                    StringBuilder stringBuilder4 = stringBuilder.Append(A.ac.ij(51703));
                    iwDatabaseIO.ABWriteStringNatural(stringBuilder.ToString());
                }
            }
            iwDatabaseIO.CloseFile();
            iwDatabaseIO.Dispose();
        }

        /// <summary>
        /// Material name used in a header when the face has no colour attribute or m_bIsIgesFile is
        /// set.
        /// </summary>
        public string m_brepMaterial;

        /// <summary>
        /// When set, headers skip the face colour attribute lookup and always use m_brepMaterial.
        /// </summary>
        public bool m_bIsIgesFile;

        /// <summary>
        /// First value in the colour-matched material name, written together with the matched
        /// m_pMaterials position.
        /// </summary>
        public int m_lBrepIndex;

        /// <summary>
        /// Set by WriteBrep. While it is true, the OutputMesh overloads skip their point block, and
        /// nothing in this class clears it.
        /// </summary>
        public bool m_pointsAlreadyWritten;

        /// <summary>
        /// Searched by diffuse colour within 0.0001 in the header code, and indexed modulo its size
        /// through objOut in the second OutputMesh. The second WriteMaterialLib sets it to null.
        /// </summary>
        public IwTArray<IwMaterialDefinition> m_pMaterials = new IwTArray<IwMaterialDefinition>();
    }
}
