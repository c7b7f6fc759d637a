/*
 * Turns the polybrep's faces, edges and vertices into an indexed IwMesh, writes it as Wavefront
 * OBJ or STL, and builds text summaries of its topology. The mesh builders and the mesh-based OBJ
 * writer share one scheme. Every edge's IwPolyVertAuxData long value is first reset to -1. Each
 * record is then numbered once, as its normal and texture coordinate are appended, and every face
 * corner writes that number as its index. The value stays on the aux data afterwards, so these
 * calls overwrite whatever it held. The file writers switch the thread culture to en-US so numbers
 * print with a period, and restore it in a finally block.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep : IwListOwner, ISerializable
    {
        /// <summary>
        /// Builds a mesh from only the given faces. It holds positions for the vertices those faces
        /// use, a texture coordinate for each distinct aux record on their edges, and a normal for
        /// each record whose normal is not near zero, unless useOneToOneNormals is set. Each face
        /// also gets its material ID, corner count and corner indices. A face listed twice in
        /// facesToUse makes the Dictionary.Add during material collection throw.
        /// </summary>
        public IwMesh CreateMeshStructureFromPolyBrep(IwTArray<IwPolyFace> facesToUse, bool useOneToOneNormals=false)
        {            
            HashSet<IwPolyVertex> uniquePolyVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> polyBrepEdges = new IwTArray<IwPolyEdge>();
            // polyFaceEdges is scratch space, reused for every face here and again in the face
            // loop below.
            IwTArray<IwPolyEdge> polyFaceEdges = IwPolyEdge.CreateArray();

            foreach(IwPolyFace polyFace in facesToUse)
            {
                // Each edge of a face runs from its start vertex, so collecting start vertices
                // gathers every corner of the face; the HashSet keeps a vertex shared by several
                // faces only once.
                polyFace.GetPolyEdges(polyFaceEdges);
                polyBrepEdges.Append(polyFaceEdges);
                foreach(IwPolyEdge polyFaceEdge in polyFaceEdges)
                    uniquePolyVertices.Add(polyFaceEdge.StartVertex);
            }

            // Cleared by any aux record whose normal is near zero; once false, no normal indices
            // are written for any corner, only texture indices.
            bool bValidPolyBrepNormals = true;
            // Mesh has normals for each VERTEX
            foreach (IwPolyEdge polyEdge in polyBrepEdges)
            {
                // Resetting to -1 marks every record as not yet numbered, so a record reached
                // through more than one edge gets a single index in the pass below.
                IwPolyVertAuxData polyVertData = polyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                if (null != polyVertData) polyVertData.SetLongValue(-1);
            }

            IwMesh meshStructure = new IwMesh();

            foreach (IwPolyEdge polyEdge in polyBrepEdges)
            {
                IwPolyVertAuxData polyVertData = polyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                if (null != polyVertData)
                {
                    // Example: with three fresh records, the first gets 0 and adds
                    // TextureCoordinates[0], the second gets 1 and the third gets 2. A later edge
                    // sharing the first record sees 0, not -1, and adds nothing.
                    if (-1 == polyVertData.GetLongValue())
                    {
                        polyVertData.SetLongValue(meshStructure.TextureCoordinates.Size);
                        // A normal shorter than 1e-12 counts as zero; the record still gets a
                        // texture coordinate, but no normal is added for it.
                        if(polyVertData.m_vNormal.Length() < 1e-12)
                        {
                            //Normal length seems to be ZERO, so do not use
                            bValidPolyBrepNormals = false;
                            polyVertData.SetLongValue(meshStructure.TextureCoordinates.Size);
                        }
                        else if(!useOneToOneNormals)
                        {
                            polyVertData.SetLongValue(meshStructure.TextureCoordinates.Size);
                            meshStructure.NormalVectors.Add(polyVertData.m_vNormal);
                        }
                        meshStructure.TextureCoordinates.Add(polyVertData.m_vUV);
                    }
                }
            }

            // Each unique vertex gets its position index here; the face loop maps every corner's
            // start vertex through this dictionary.
            Dictionary<IwPolyVertex, int> vertexPointsLookup = new Dictionary<IwPolyVertex, int>();
            foreach (IwPolyVertex polyVertex in uniquePolyVertices)
            {
                vertexPointsLookup.Add(polyVertex, meshStructure.VertexPoints.Size);
                meshStructure.VertexPoints.Add(polyVertex.m_vPoint);

                // With one-to-one normals, a vertex's normal comes from the aux record of its
                // first edge, so NormalVectors follows VertexPoints order. A vertex whose first
                // edge has no aux record adds no normal.
                if (useOneToOneNormals)
                {
                    IwPolyEdge polyEdge = polyVertex.FirstPolyEdge;
                    if (null != polyEdge)
                    {
                        IwPolyVertAuxData polyVertData = polyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                        if (null != polyVertData)
                        {
                            meshStructure.NormalVectors.Add(polyVertData.m_vNormal);
                        }
                    }
                }
            }

            // Material IDs are read into a dictionary keyed by face and then looked up per face in
            // the loop below.
            Dictionary<IwPolyFace,int> polyFaceMaterialTray = new Dictionary<IwPolyFace, int>();
            foreach (IwPolyFace polyFace in facesToUse)
            {
                polyFaceMaterialTray.Add(polyFace, polyFace.MaterialID);
            }

            for (int nX = 0; nX < facesToUse.Size; ++nX)
            {
                IwPolyFace polyFace = facesToUse[nX];

                // The material, flag and count lists gain one entry per face, in facesToUse order,
                // and the index lists gain one entry per corner. For example, if the first two
                // faces have 3 and 4 corners, the third face's corners start at index 7.
                meshStructure.FaceMaterialIDs.Add(polyFaceMaterialTray[polyFace]);
                meshStructure.FaceBitFlags.Add(ListNodeBitFlags.NoBits);

                polyFace.GetPolyEdges(polyFaceEdges);
                meshStructure.FaceVertexCounts.Add(polyFaceEdges.Size);

                foreach (IwPolyEdge polyEdge in polyFaceEdges)
                {
                    meshStructure.FaceVertexIndicies.Add(vertexPointsLookup[polyEdge.StartVertex]);
                    IwPolyVertAuxData polyVertData = polyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    // Each corner writes its record's number as both its normal and texture index;
                    // with invalid normals or one-to-one normals, only the texture index is
                    // written. Corners without aux data add neither, so those lists can be shorter
                    // than FaceVertexIndicies.
                    if (null!=polyVertData && bValidPolyBrepNormals)
                    {
                        if(!useOneToOneNormals)
                            meshStructure.FaceNormalIndicies.Add(polyVertData.m_lLongValue);
                        meshStructure.FaceTextureIndicies.Add(polyVertData.m_lLongValue);
                    }
                    else if(null!=polyVertData)
                    {
                        meshStructure.FaceTextureIndicies.Add(polyVertData.m_lLongValue);
                    }
                }
            }
            // The per-corner normal indices are replaced by a copy of the vertex indices, so
            // corner k uses normal FaceVertexIndicies[k], the normal appended for that vertex
            // above.
            if(useOneToOneNormals)
            {
                // This will make normal indicies correspond to the vertex indicies
                meshStructure.FaceNormalIndicies.ReSet();
                int nNewInsertIndex = meshStructure.FaceNormalIndicies.Append(meshStructure.FaceVertexIndicies);
            }

            return meshStructure;

        }
        /// <summary>
        /// Builds a mesh of the whole polybrep from GetPolyEdges, GetPolyVertices and GetPolyFaces.
        /// With onlyVertices it skips the aux numbering, normals, texture coordinates and material
        /// IDs, and fills only positions, face flags, corner counts and vertex indices.
        /// </summary>
        public IwMesh CreateMeshStructureFromPolyBrep(bool useOneToOneNormals = false, bool onlyVertices = false)
        {
            bool bValidPolyBrepNormals = true;
            IwTArray<IwPolyEdge> polyBrepEdges = new IwTArray<IwPolyEdge>();
            // Gets all of the polyedges for all of the faces on this polybrep
            GetPolyEdges(polyBrepEdges);

            // The reset to -1 lets each aux record be numbered once in the pass below, even when
            // several edges reach it.
            if (!onlyVertices)
            {
                // Mesh has normals for each VERTEX
                foreach (IwPolyEdge polyEdge in polyBrepEdges)
                {
                    IwPolyVertAuxData polyVertData = polyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    if (null != polyVertData)
                    {
                        polyVertData.SetLongValue(-1);
                    }
                }
            }

            IwMesh meshStructure = new IwMesh();

            // The normal vector for each vertex
            // The UV coordinate at each vertex
            if (!onlyVertices)
            {
                foreach (IwPolyEdge polyEdge in polyBrepEdges)
                {
                    IwPolyVertAuxData polyVertData = polyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    if (null != polyVertData)
                    {
                        if (-1 == polyVertData.GetLongValue())              // Is this pointed at memory that has already been gathered?
                        {
                            // A near-zero normal adds no normal; its record is numbered by texture
                            // position, and normal indices are dropped for the whole mesh.
                            if (polyVertData.m_vNormal.Length() < 1e-12)
                            {
                                //Normal length seems to be ZERO, so do not use
                                bValidPolyBrepNormals = false;
                                polyVertData.SetLongValue(meshStructure.TextureCoordinates.Size);
                            }
                            else if (!useOneToOneNormals)
                            {
                                // Here the record's number is its position in NormalVectors; the
                                // face loop writes that same number as the corner's texture index
                                // as well.
                                polyVertData.SetLongValue(meshStructure.NormalVectors.Size);
                                meshStructure.NormalVectors.Add(polyVertData.m_vNormal);
                            }
                            else
                            {
                                // Normals follow the vertices; the index names the texture coordinate.
                                polyVertData.SetLongValue(meshStructure.TextureCoordinates.Size);
                            }
                            meshStructure.TextureCoordinates.Add(polyVertData.m_vUV);
                        }
                    }
                }
            }

            // GetPolyVertices order decides vertex numbering, and GetPolyFaces order decides face
            // order in the mesh.
            IwTArray<IwPolyVertex> uniquePolyVertices = new IwTArray<IwPolyVertex>();
            GetPolyVertices(uniquePolyVertices);
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            GetPolyFaces(polyFaces);

            Dictionary<IwPolyVertex, int> vertexPointsLookup = new Dictionary<IwPolyVertex, int>();
            // The 3D V vector for each vertex
            foreach (IwPolyVertex polyVertex in uniquePolyVertices)
            {
                vertexPointsLookup.Add(polyVertex, meshStructure.VertexPoints.Size);
                meshStructure.VertexPoints.Add(polyVertex.m_vPoint);

                if (!onlyVertices)
                {
                    // This is done to pass along the normal vectors (will help in moving about with Maya or other programs that support per vertex normals)
                    if (useOneToOneNormals)
                    {
                        IwPolyEdge polyEdge = polyVertex.FirstPolyEdge;
                        // Edges that FixTriangulation adds carry no aux data and head their vertices'
                        // lists; the normal is taken from the first starting edge that carries one.
                        while (polyEdge != null && !(polyEdge.AuxillaryEdgeData is IwPolyVertAuxData) && polyEdge.m_pNextEdgeAtV != polyVertex.FirstPolyEdge)
                            polyEdge = polyEdge.m_pNextEdgeAtV;
                        if (null != polyEdge)
                        {
                            IwPolyVertAuxData polyVertData = polyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                            if (null != polyVertData)
                            {
                                meshStructure.NormalVectors.Add(polyVertData.m_vNormal);
                            }
                        }
                    }
                }
            }

            Dictionary<IwPolyFace, int> polyFaceMaterialTray = new Dictionary<IwPolyFace, int>();
            // Material IDs are gathered only when face data beyond vertices is wanted; with
            // onlyVertices, FaceMaterialIDs stays empty.
            if (!onlyVertices)
            {
                foreach (IwPolyFace polyFace in polyFaces)
                {
                    polyFaceMaterialTray.Add(polyFace, polyFace.MaterialID);
                }
            }

            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();

            for (int nX = 0; nX < polyFaces.Size; ++nX)
            {
                IwPolyFace polyFace = polyFaces[nX];

                if (!onlyVertices)
                {
                    meshStructure.FaceMaterialIDs.Add(polyFaceMaterialTray[polyFace]);
                }
                // FaceBitFlags gets an entry for every face even with onlyVertices, so it stays
                // one-to-one with FaceVertexCounts.
                meshStructure.FaceBitFlags.Add(ListNodeBitFlags.NoBits);

                // Gets all of the polyedges for this face and puts them into faceEdges IwTArray
                polyFace.GetPolyEdges(faceEdges);
                // Add the count of all of the polyedges to determine how many vertex indicies for this face
                meshStructure.FaceVertexCounts.Add(faceEdges.Size);

                foreach (IwPolyEdge polyEdge in faceEdges)
                {
                    // Every start vertex must be among those from GetPolyVertices, or this lookup
                    // throws KeyNotFoundException.
                    meshStructure.FaceVertexIndicies.Add(vertexPointsLookup[polyEdge.StartVertex]);
                    if (!onlyVertices)
                    {
                        IwPolyVertAuxData polyVertData = polyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                        if (null != polyVertData && bValidPolyBrepNormals)
                        {
                            if (!useOneToOneNormals)
                                meshStructure.FaceNormalIndicies.Add(polyVertData.m_lLongValue);
                            meshStructure.FaceTextureIndicies.Add(polyVertData.m_lLongValue);
                        }
                        else if (null != polyVertData)
                        {
                            meshStructure.FaceTextureIndicies.Add(polyVertData.m_lLongValue);
                        }
                    }
                }

            }
            // The one-to-one replacement runs only when normals were gathered, since with
            // onlyVertices FaceNormalIndicies was never filled.
            if (!onlyVertices)
            {
                if (useOneToOneNormals)
                {
                    // This will make normal indicies correspond to the vertex indicies
                    meshStructure.FaceNormalIndicies.ReSet();
                    int nNewInsertIndex = meshStructure.FaceNormalIndicies.Append(meshStructure.FaceVertexIndicies);
                }
            }
            return meshStructure;
        }

        /// <summary>
        /// Writes this polybrep as OBJ to a file, followed by the SubD crease weights of the given
        /// edges and vertices, numbered as the OBJ numbers the vertices (one-based, in
        /// GetPolyVertices order). rbFailure is set when the file cannot be opened.
        /// </summary>
        public void WriteToOBJFile(string cOutputFileName, IwFileType eFileType, bool createNewFile, ref bool rbFailure,
            IwTArray<IwMaterialDefinition> materials = null, MemoryStream memStream = null,
            Dictionary<IwPolyEdge, double> edgeWeights = null, Dictionary<IwPolyVertex, double> vertexWeights = null)
        {
            // A non-null memStream takes precedence over cOutputFileName; rbFailure comes from the
            // writer's constructor and stops the method before anything is written.
            IwWavefrontOBJOutput objOut = memStream != null
                ? new IwWavefrontOBJOutput(memStream, eFileType, out rbFailure)
                : new IwWavefrontOBJOutput(cOutputFileName, eFileType, createNewFile, out rbFailure);
            if (rbFailure)
                return;
            // Writes the whole polybrep with identity placement and unit scale; a null materials
            // argument becomes an empty array.
            objOut.WritePoly(this, materials ?? new IwTArray<IwMaterialDefinition>(), 0, IwAxis2Placement.Identity, new IwVector3d(1.0, 1.0, 1.0));

            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            GetPolyVertices(vertices);
            // Maps each vertex to its one-based position; for example, the third vertex from
            // GetPolyVertices becomes 3.
            Dictionary<IwPolyVertex, int> objIndex = new Dictionary<IwPolyVertex, int>();
            for (int i = 0; i < vertices.Size; i++)
                objIndex[vertices[i]] = i + 1;
            Dictionary<IwIntPair, double> edgeCreases = null;
            if (edgeWeights != null)
            {
                // Each edge becomes a (start, end) index pair. Two edges with the same endpoints
                // in the same order share a key, and the later weight wins. An edge or vertex not
                // in this polybrep makes the objIndex lookup throw.
                edgeCreases = new Dictionary<IwIntPair, double>();
                foreach (KeyValuePair<IwPolyEdge, double> pair in edgeWeights)
                    edgeCreases[new IwIntPair(objIndex[pair.Key.StartVertex], objIndex[pair.Key.EndVertex])] = pair.Value;
            }
            Dictionary<int, double> vertexCreases = null;
            if (vertexWeights != null)
            {
                vertexCreases = new Dictionary<int, double>();
                foreach (KeyValuePair<IwPolyVertex, double> pair in vertexWeights)
                    vertexCreases[objIndex[pair.Key]] = pair.Value;
            }
            // A dictionary stays null when its weights are not given. CompletedPolygonOutput
            // finishes the output only after the creases are written.
            objOut.OutputCreaseInformation(edgeCreases, vertexCreases);
            objOut.CompletedPolygonOutput();
        }

        /// <summary>
        /// Writes the polybrep as an OBJ mesh named "Mesh" with one material, to cOutputFileName
        /// or, when that is null, to memStream. On the file path it also writes a material library.
        /// failure reports whether the writer opened; on the file path it is then set again by
        /// WriteMaterialLib.
        /// </summary>
        public void WriteToOBJFileUsingMesh(string cOutputFileName, IwFileType eFileType, out bool failure,
            MemoryStream memStream=null)
        {
            // The previous culture is restored in the finally block, including on the early
            // returns below.
            CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                IwMesh meshStructure = new IwMesh();

                // With neither a file name nor a stream there is nowhere to write, so the method
                // asserts and reports failure.
                if(null==cOutputFileName)
                    if (null == memStream)
                    {
                        IwAssert.Fails();
                        failure = true;
                        return;
                    }
                IwWavefrontOBJOutput objOutput;
                // A file name wins over a stream when both are given, and the file is always
                // created anew.
                if(null!=cOutputFileName)
                    objOutput = new IwWavefrontOBJOutput(cOutputFileName, eFileType, true, out failure);
                else
                    objOutput = new IwWavefrontOBJOutput(memStream, eFileType, out failure);

                if (failure)
                    return;

                IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                GetPolyEdges(polyEdges);

                // Same -1 reset as the mesh builders, so each aux record is numbered once below.
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    IwPolyVertAuxData polyVertData = polyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    if (null!=polyVertData)
                        polyVertData.SetLongValue(-1);
                }
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    IwPolyVertAuxData polyVertData = polyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    if (null != polyVertData)
                    {
                        // Here every record adds a normal and a texture coordinate together, so
                        // both lists stay the same length and a record's number indexes both.
                        if (-1 == polyVertData.GetLongValue())              // Is this pointed at memory that has already been gathered?
                        {
                            polyVertData.SetLongValue(meshStructure.NormalVectors.Size);
                            meshStructure.NormalVectors.Add(polyVertData.m_vNormal);
                            meshStructure.TextureCoordinates.Add(polyVertData.m_vUV);
                        }
                    }
                }

                IwTArray<IwPolyVertex> uniquePolyVertices = new IwTArray<IwPolyVertex>();
                GetPolyVertices(uniquePolyVertices);

                Dictionary<IwPolyVertex, int> vertexPointsLookup = new Dictionary<IwPolyVertex, int>();
                foreach (IwPolyVertex polyVertex in uniquePolyVertices)
                {
                    vertexPointsLookup.Add(polyVertex, meshStructure.VertexPoints.Size);
                    meshStructure.VertexPoints.Add(polyVertex.m_vPoint);
                }

                IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
                GetPolyFaces(polyFaces);
                IwTArray<IwFace> brepFaces = new IwTArray<IwFace>();
                IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
                // Holds one visibility flag per corner, in the same order as FaceVertexIndicies.
                IwTArray<bool> faceEdgeFlags = new IwTArray<bool>();

                foreach (IwPolyFace polyFace in polyFaces)
                {
                    // Only faces with an original IwFace add to brepFaces, so brepFaces can be
                    // shorter than polyFaces and does not line up with it by position.
                    if (null!=polyFace.GetOriginalFace() as IwFace)
                        brepFaces.Add(polyFace.GetOriginalFace() as IwFace);
                    polyFace.GetPolyEdges(faceEdges);

                    meshStructure.FaceVertexCounts.Add(faceEdges.Size);
                    foreach (IwPolyEdge polyEdge in faceEdges)
                    {
                        faceEdgeFlags.Add(polyEdge.IsVisible);
                        meshStructure.FaceVertexIndicies.Add(vertexPointsLookup[polyEdge.StartVertex]);
                        IwPolyVertAuxData polyVertData = polyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                        if(null!=polyVertData)
                        {
                            meshStructure.FaceNormalIndicies.Add(polyVertData.m_lLongValue);
                            meshStructure.FaceTextureIndicies.Add(polyVertData.m_lLongValue);
                        }
                        else
                        {
                            // A corner without aux data gets a fresh normal, the face normal, and
                            // a (0,0) texture coordinate, both at NormalVectors.Size. That
                            // position is also TextureCoordinates.Size, since the two lists always
                            // grow together. Example: with 10 entries in each list so far, such a
                            // corner writes 10 for both indices and adds entry 10 to each list.
                            meshStructure.FaceNormalIndicies.Add(meshStructure.NormalVectors.Size);
                            meshStructure.FaceTextureIndicies.Add(meshStructure.NormalVectors.Size);
                            IwVector3d polyFaceNormal = polyFace.GetNormal();
                            meshStructure.NormalVectors.Add(polyFaceNormal);
                            meshStructure.TextureCoordinates.Add(new IwVector2d(0, 0));
                        }
                    }

                }

                objOutput.OutputObjectName("Mesh");
                // The diffuse color defaults to white and is replaced by the vector attribute
                // found with ID 100 on the brep of the first original face, when that attribute
                // exists.
                IwVector3d pDiffuseVector = new IwVector3d(1.0, 1.0, 1.0);
                if (brepFaces.Size>0)
                {
                    IwVector3dAttribute attr = (IwVector3dAttribute)brepFaces.FirstElement.Brep.FindAttribute(100);
                    if(null!=attr)
                        pDiffuseVector = attr.GetValue();
                }
                IwMaterialDefinition materialDef = new IwMaterialDefinition("PolyBrep", pDiffuseVector);
                // Mesh data is emitted on both the file path and the stream path.
                if (null!=cOutputFileName || null!=memStream)
                    objOutput.OutputMeshUsingMesh(meshStructure, null, faceEdgeFlags, null/*texCoordsPerFace*/, brepFaces, null);
                // The materials gathered by the writer are wrapped as a single group for
                // WriteMaterialLib.
                IwTArray<IwTArray<IwMaterialDefinition>> materialDefArray = new IwTArray<IwTArray<IwMaterialDefinition>>();
                materialDefArray.Add(objOutput.m_pMaterials);
                if(null!=cOutputFileName)
                {
                    // The library name is derived from the output name by changing its extension
                    // to ".mlt".
                    string mltFileName = Path.ChangeExtension(cOutputFileName, ".mlt");
                    // The library reference is added to the OBJ before the library file is
                    // written; the writer is disposed only on this file path.
                    objOutput.AddMltLib(mltFileName);
                    objOutput.WriteMaterialLib(mltFileName, materialDefArray, out failure);
                    objOutput.Dispose();
                }
                else
                {
                    // On the stream path the writer is not disposed; the stream is flushed and
                    // rewound to 0 so the caller can read the OBJ from its start.
                    memStream.Flush();
                    memStream.Position = 0;
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }
        /// <summary>
        /// Writes several polybreps into one STL solid. Each is copied, the copy's faces are
        /// triangulated, and every three-edged face of every copy is output as a facet.
        /// </summary>
        public static void WriteManyToSTLFile(IwTArray<IwPolyBrep> polyBreps, string cOutputFileName, IwFileType eFileType)
        {
            CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyFace> splitPolyFaces = new IwTArray<IwPolyFace>();

                IwTArray<IwPolyBrep> splitPolyBreps = new IwTArray<IwPolyBrep>();
                foreach (IwPolyBrep polyBrep in polyBreps)
                {
                    // Triangulation runs on the faces of this copy, and the copies are kept for
                    // the writing pass.
                    IwPolyBrep splitPolyBrep = new IwPolyBrep(polyBrep, false, false);
                    splitPolyBrep.GetPolyFaces(polyFaces);
                    for (int x=0; x < polyFaces.Size; ++x)
                    {
                        polyFaces[x].TriangulatePlanar(splitPolyFaces, null);
                    }
                    splitPolyBreps.Add(splitPolyBrep);
                }

                bool failure;
                // A failed open only asserts; writing carries on after it.
                IwPolygonSLAOutput outputSLA = new IwPolygonSLAOutput(cOutputFileName, eFileType, 0, out failure);
                if (failure)
                    IwAssert.Fails();

                int nFacet = 1;
                StringBuilder sbFacet = new StringBuilder();
                // The solid is named from nFacet, which is 1 at this point, giving "facet1".
                sbFacet.AppendFormat("facet{0}", nFacet++);
                outputSLA.WriteStartOfSolid(sbFacet.ToString());

                foreach (IwPolyBrep iwPolyBrep in splitPolyBreps)
                {
                    // polyFaces is refilled for each copy after triangulation. Faces with other
                    // than three edges only warn and are left out of the STL.
                    iwPolyBrep.GetPolyFaces(polyFaces);
                    IwTArray<IwPolyEdge> polyFaceEdges = new IwTArray<IwPolyEdge>();
                    IwVector3d[] polyFaceVertices = new IwVector3d[3];
                    for (int nX=0; nX<polyFaces.Size; ++nX)
                    {
                        polyFaces[nX].GetPolyEdges(polyFaceEdges);
                        if (polyFaceEdges.Size != 3)
                            IwAssert.Warning("We are supposed to only support triangles when outputting to STL!");
                        else
                        {
                            for (int nY=0; nY<3; ++nY)
                            {
                                // The triangle's corners are the start points of its three edges,
                                // in face edge order, so the winding follows the edge order.
                                polyFaceVertices[nY] = polyFaceEdges[nY].StartPoint;
                            }
                            outputSLA.OutputPolygon(0 /* nFacet */, 3 /* nVertexCount */, polyFaceVertices, null, null, null);
                        }
                    }
                }
                // The output is completed before the file is closed.
                outputSLA.CompletedPolygonOutput();
                outputSLA.CloseFile();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }
        /// <summary>
        /// Writes this polybrep as STL. It triangulates the faces with TriangulatePlanar, then
        /// outputs each three-edged face under a solid named "polybrep".
        /// </summary>
        public void WriteToSTLFile(string cOutputFileName, IwFileType eFileType)
        {
            CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyFace> splitPolyFaces = new IwTArray<IwPolyFace>();
                GetPolyFaces(polyFaces);
                // TriangulatePlanar is called on this polybrep's own faces, not on a copy as in
                // WriteManyToSTLFile.
                for (int x = 0; x < polyFaces.Size; ++x)
                    polyFaces[x].TriangulatePlanar(splitPolyFaces, null);
                bool failure;
                IwPolygonSLAOutput outputSLA = new IwPolygonSLAOutput(cOutputFileName, eFileType, 0, out failure);

                outputSLA.WriteStartOfSolid("polybrep");
                if (failure)
                    IwAssert.Fails();

                // Faces are fetched again so the loop sees the faces as they stand after
                // triangulation.
                GetPolyFaces(polyFaces);
                IwTArray<IwPolyEdge> polyFaceEdges = new IwTArray<IwPolyEdge>();
                IwVector3d[] polyFaceVertices = new IwVector3d[3];

                for (int nX = 0; nX < polyFaces.Size; ++nX)
                {
                    polyFaces[nX].GetPolyEdges(polyFaceEdges);
                    // Any face that does not have exactly three edges only warns and is skipped.
                    if (polyFaceEdges.Size != 3)
                        IwAssert.Warning("We are supposed to only support triangles when outputting to STL!");
                    else
                    {
                        for (int nY = 0; nY < 3; ++nY)
                        {
                            polyFaceVertices[nY] = polyFaceEdges[nY].StartPoint;
                        }
                        outputSLA.OutputPolygon(0 /* nFacet */, 3 /* nVertexCount */, polyFaceVertices, null, null, null);
                    }
                }
                outputSLA.CompletedPolygonOutput();
                outputSLA.CloseFile();
            }
            finally 
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }
        /// <summary>
        /// Summarizes topology as text. It gives node number, shell, region, vertex, edge and face
        /// counts, edge counts by category, and counts of lamina and standalone vertices.
        /// </summary>
        public override string ToStringDetailed(int mode)
        {
            StringBuilder clsStringBuilder = new StringBuilder();

            clsStringBuilder.AppendFormat("Node Number: {0}\n", NodeNumber);

            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            GetPolyVertices(polyVertices);
            int laminaVertexCount = 0, standaloneVertexCount = 0;
            foreach(IwPolyVertex polyVertex in polyVertices)
            {
                // The two vertex tests are independent, so one vertex can add to both counts.
                if (polyVertex.IsLaminaVertex())
                    ++laminaVertexCount;
                if (polyVertex.IsStandaloneVertex())
                    ++standaloneVertexCount;
            }

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            GetPolyEdges(polyEdges);
            int laminaEdges = 0, manifoldEdges = 0, nonManifoldEdges = 0;
            for(int nX=0; nX<polyEdges.Size; ++nX)
            {
                // Each edge lands in the first category it matches (lamina, then manifold, else
                // non-manifold), so the three counts sum to the edge total.
                if (polyEdges[nX].IsLamina())
                    ++laminaEdges;
                else if (polyEdges[nX].IsManifold())
                    ++manifoldEdges;
                else
                    ++nonManifoldEdges;
            }

            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            GetPolyFaces(polyFaces);
            IwTArray<IwPolyRegion> polyRegions = new IwTArray<IwPolyRegion>();
            IwTArray<IwPolyShell> polyShells = new IwTArray<IwPolyShell>();
            GetPolyRegions(polyRegions);
            GetPolyShells(polyShells);

            // The placeholders are numbered out of order so each label gets its count: {1} is the
            // shell count and {0} the region count; likewise vertices, edges, faces below.
            clsStringBuilder.AppendFormat("PolyShells: {1} PolyRegions: {0}\n", polyRegions.Size, polyShells.Size);
            clsStringBuilder.AppendFormat("PolyVertices: {2} PolyEdges: {1} PolyFaces: {0}\n", polyFaces.Size, polyEdges.Size, polyVertices.Size);
            clsStringBuilder.AppendFormat("Lamina: {0} Manifold: {1} NonManifold: {2} Lamina Vertices: {3} Standalone Vertices: {4}\n", laminaEdges, manifoldEdges, nonManifoldEdges,laminaVertexCount, standaloneVertexCount);

            return clsStringBuilder.ToString();
        }
        /// <summary>
        /// Prints each face's UniqueId and PersistentID to the console, one line per face in
        /// GetPolyFaces() order.
        /// </summary>
        public void DumpPersistentIDs()
        {
            Console.WriteLine("PolyBrep Faces, UID, and PersistentID.");
            foreach (IwPolyFace polyFace in GetPolyFaces())
            {
                Console.WriteLine("        UID: {0} PID: {1}", polyFace.UniqueId, polyFace.PersistentID);

            }
        }
        #region Debugging Methods

        /// <summary>
        /// Like ToStringDetailed, but counts wire edges separately and appends the bounding box
        /// from CalculateBoundingBox.
        /// </summary>
        public override string ToString()
        {
            StringBuilder clsStringBuilder = new StringBuilder();

            clsStringBuilder.AppendFormat("Node Number: {0}\n", NodeNumber);

            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            GetPolyVertices(polyVertices);
            int laminaVertexCount = 0, standaloneVertexCount = 0;
            foreach (IwPolyVertex polyVertex in polyVertices)
            {
                if (polyVertex.IsLaminaVertex())
                    ++laminaVertexCount;
                if (polyVertex.IsStandaloneVertex())
                    ++standaloneVertexCount;
            }

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            GetPolyEdges(polyEdges);
            int laminaEdges = 0, manifoldEdges = 0, nonManifoldEdges = 0, wireEdges = 0;
            for (int nX = 0; nX < polyEdges.Size; ++nX)
            {
                // The order of tests matters: an edge that is lamina or manifold is never counted
                // as wire, and only what fails all three tests is non-manifold.
                if (polyEdges[nX].IsLamina())
                    ++laminaEdges;
                else if (polyEdges[nX].IsManifold())
                    ++manifoldEdges;
                else if (polyEdges[nX].IsWire())
                    ++wireEdges;
                else
                    ++nonManifoldEdges;
            }

            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            GetPolyFaces(polyFaces);
            IwTArray<IwPolyRegion> polyRegions = new IwTArray<IwPolyRegion>();
            IwTArray<IwPolyShell> polyShells = new IwTArray<IwPolyShell>();
            GetPolyRegions(polyRegions);
            GetPolyShells(polyShells);

            clsStringBuilder.AppendFormat("Lamina: {0} Manifold: {1} NonManifold: {2} Wire: {3} Lamina Vertices: {4} Standalone Vertices: {5}\n", laminaEdges, manifoldEdges, nonManifoldEdges, wireEdges, laminaVertexCount, standaloneVertexCount);
            clsStringBuilder.AppendLine();
            clsStringBuilder.AppendFormat("PolyShells: {1} PolyRegions: {0}\n", polyRegions.Size, polyShells.Size);
            clsStringBuilder.AppendFormat("PolyVertices: {2} PolyEdges: {1} PolyFaces: {0}\n", polyFaces.Size, polyEdges.Size, polyVertices.Size);
            clsStringBuilder.AppendLine();
            // CalculateBoundingBox fills the extent passed by reference, which is then printed
            // through its ToString.
            IwExtent3d polyBrepExtent = new IwExtent3d();
            CalculateBoundingBox(ref polyBrepExtent);
            clsStringBuilder.AppendFormat("PolyBrep Extent:\n{0}", polyBrepExtent.ToString());

            return clsStringBuilder.ToString();
        }
#endregion
    }
}
