/*
 * Converts a live polygon brep into flat tables linked by index, and reads and writes those tables
 * as a text or binary database stream. FromPolyBrep walks the brep from the top down, filling
 * region, shell, face, loop, edge and vertex tables in which each parent row names its children by
 * a start index and a count. It then resolves radial edges, next-edge links, face mates and vertex
 * edges through one object-to-index dictionary. ReadFromDB and WriteToDB move the same tables in
 * the same order through an IwDatabaseIO, and version numbers decide which header fields and
 * normal columns exist. ReadFromFile, WriteToFile and WriteToStream wrap these two with a stream
 * and an empty attribute list, and Discard releases the per-row attribute arrays and the tables.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using System.IO;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Holds one mesh as parallel index tables that can be saved and restored without keeping
    /// object references. Rows refer to other rows only by integer index, with -1 for no link.
    /// </summary>
    public class IwPolyBrepData
    {
        /// <summary>
        /// Copied from the brep by FromPolyBrep. For versions above 42 it is streamed negated, and
        /// that sign tells ReadFromDB that a version number follows.
        /// </summary>
        internal double m_Tolerance;
        internal IwVector3d m_RefVector;
        /// <summary>
        /// Each region row selects a run of m_Shell rows through m_startPolyShell and
        /// m_numPolyShells. The same start-and-count scheme links shells to faces, faces to loops
        /// and loops to edges.
        /// </summary>
        internal IwTArray<IwPolyRegionData> m_Regions;
        internal IwTArray<IwPolyShellData> m_Shell;
        internal IwTArray<IwPolyFaceData> m_Face;
        internal IwTArray<IwPolyLoopData> m_Loop;
        /// <summary>
        /// Loop edges come first, in loop order, and wire edges are appended after them. Radial,
        /// next-edge and vertex links in other rows index this table.
        /// </summary>
        internal IwTArray<IwPolyEdgeData> m_Edge;
        internal IwTArray<IwPolyVertexData> m_Vertex;
        /// <summary>
        /// Slot 0 holds null, so an edge whose m_nFormatVertNormal is 0 has no normal. Entries may
        /// be IwPolyVertAuxData rows, which also carry UV and color.
        /// </summary>
        internal IwTArray<IwPolyVertNormal> m_VertNormal;
        /// <summary>
        /// Null after construction. It is filled by FromPolyBrep, or by ReadFromDB for versions
        /// above 30, and Discard checks it for null.
        /// </summary>
        internal IwTArray<int> m_Attribute;

        /// <summary>
        /// FromPolyBrep sets this to 0. Streams carry it right after the region count.
        /// </summary>
        internal int m_lNextShellID;
        /// <summary>
        /// Used as the region count: FromPolyBrep, ReadFromDB and WriteToDB all size or loop the
        /// region table by it.
        /// </summary>
        internal int m_lNextRegionId;
        internal int m_lBrepPersistentID;
        /// <summary>
        /// Written and read only in text format; the binary branches have no slot for it.
        /// FromPolyBrep sets it to 99999999.
        /// </summary>
        internal int m_lNextPersistentId;

        internal bool m_bLongArray;
        internal bool m_bShortArray;
        /// <summary>
        /// When true, FromPolyBrep resolves face mates. It is streamed only from version 49 on and
        /// is false for older files.
        /// </summary>
        internal bool m_isNonManifold;

        /// <summary>
        /// Version that ReadFromFile passes when legacy reading is off. The value read from the
        /// file replaces it whenever the stored tolerance is negative.
        /// </summary>
        public static int CurrentVersion = 49;

        /// <summary>
        /// Starts with empty tables and a null m_Attribute. A zero reference vector stays until
        /// FromPolyBrep sets it to (1, 0, 0) or a pre-30 file supplies it.
        /// </summary>
        public IwPolyBrepData()
        {
            m_Tolerance = 0;
            m_RefVector = new IwVector3d(0, 0, 0);
            m_Regions = new IwTArray<IwPolyRegionData>();
            m_Shell = new IwTArray<IwPolyShellData>();
            m_Face = new IwTArray<IwPolyFaceData>();
            m_Loop = new IwTArray<IwPolyLoopData>();
            m_Edge = new IwTArray<IwPolyEdgeData>();
            m_Vertex = new IwTArray<IwPolyVertexData>();
            m_VertNormal = new IwTArray<IwPolyVertNormal>();
            m_Attribute = null;
            m_bLongArray = false;
            m_bShortArray = false;
            m_lBrepPersistentID = 0;
            m_isNonManifold = false;
        }

        /// <summary>
        /// Runs Discard on the finalizer thread.
        /// </summary>
        ~IwPolyBrepData()
        {
            Discard();

        }

        /// <summary>
        /// Disposes each row's attribute array, then the shared attribute list, then the tables
        /// themselves. Any exception is swallowed, so a failure part way leaves the later tables
        /// undisposed and nothing reaches the finalizer.
        /// </summary>
        internal void Discard()
        {
            try
            {
                // After a first full run the tables are null, so a repeat call, such as the
                // finalizer after an explicit Discard, returns here.
                if (m_Regions == null)
                    return;
                int i;
                for (i = 0; i < m_Regions.Size; i++)
                {
                    if (m_Regions[i].m_attributes != null)
                        m_Regions[i].m_attributes.Dispose();
                }
                for (i = 0; i < m_Shell.Size; i++)
                {
                    if (m_Shell[i].m_attributes != null)
                        m_Shell[i].m_attributes.Dispose();
                }
                // Faces, loops, edges and vertices are read through DataArray, bounded by Size.
                int count = m_Face.Size;
                var faceRows = m_Face.DataArray;
                for (i = 0; i < count; i++)
                {
                    if (faceRows[i].m_attributes != null)
                        faceRows[i].m_attributes.Dispose();
                }
                count = m_Loop.Size;
                var loopRows = m_Loop.DataArray;
                for (i = 0; i < count; i++)
                {
                    if (loopRows[i].m_attributes != null)
                        loopRows[i].m_attributes.Dispose();
                }
                count = m_Edge.Size;
                var edgeRows = m_Edge.DataArray;
                for (i = 0; i < count; i++)
                {
                    if (edgeRows[i].m_attributes != null)
                        edgeRows[i].m_attributes.Dispose();
                }

                count = m_Vertex.Size;
                var vertexRows = m_Vertex.DataArray;
                for (i = 0; i < count; i++)
                {
                    if (vertexRows[i].m_attributes != null)
                        vertexRows[i].m_attributes.Dispose();
                }
                // May still be null when the attribute table was never loaded.
                if (m_Attribute != null)
                    m_Attribute.Dispose();
                m_Regions.Dispose();
                m_Shell.Dispose();
                m_Face.Dispose();
                m_Loop.Dispose();
                m_Edge.Dispose();
                m_Vertex.Dispose();
                m_VertNormal.Dispose();

                // Clearing the references makes the guard at the top stop any later call.
                m_Regions = null;
                m_Shell = null;
                m_Face = null;
                m_Loop = null;
                m_Edge = null;
                m_Vertex = null;
                m_VertNormal = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills every table from crPolyBrep in four passes. Each pass appends the children of all
        /// rows into one list, so a child's list index equals its table row. Edge links are
        /// resolved after all edges have indices, and vertex first-edge links come last. Existing
        /// rows are replaced, not merged.
        /// </summary>
        public void FromPolyBrep(IwPolyBrep crPolyBrep, IwTArray<IwAttribute> rAttributes)
        {
            int i;
            // Shared by faces, vertices, edges and vertex normals. The keys are objects, so
            // different kinds never collide, but Add throws if the same object is registered
            // twice.
            var hashRef = new Dictionary<object, int>(100);
            // The same rAttributes list and this dictionary go to every
            // ComputeAttributeConnectionTable call, so all per-row attribute tables are built
            // against one shared list.
            var hashObj2Attr = new Dictionary<IwAObject, int>(100);

            m_Tolerance = crPolyBrep.Tolerance;
            m_RefVector = new IwVector3d(1, 0, 0); // Restore as non-zero to satisfy checks in DB code.
            m_lNextShellID = 0;
            m_lNextPersistentId = 99999999;
            // The brep's next persistent ID is kept, and WriteToDB streams it from version 47 on.
            m_lBrepPersistentID = crPolyBrep.m_lNextPersistentID;
            this.m_isNonManifold = crPolyBrep.IsNonManifold;

            // Load the attribute list table:
            IwAttributeData.ComputeAttributeConnectionTable(crPolyBrep, out this.m_Attribute, rAttributes, hashObj2Attr);

            IwTArray<IwPolyShell> lShell = new IwTArray<IwPolyShell>(32);
            int tShellIndexOffset = 0;

            // Temporary arrays that will be reused.
            IwTArray<IwPolyRegion> polyRegions = new IwTArray<IwPolyRegion>(32);
            crPolyBrep.GetPolyRegions(polyRegions);
            // The region count also serves as m_lNextRegionId, which the stream code uses as the
            // region table size.
            this.m_lNextRegionId = polyRegions.Size;
            this.m_Regions.SetSize(this.m_lNextRegionId);

            var faceArray = new IwTArray<IwPolyShell>(32);

            // For each region, create a region data table.
            for (i = 0; i < this.m_lNextRegionId; i++)
            {
                // faceArray receives this region's shells; its Size after the call is taken as the
                // shell count, so the call must refill the array rather than add to it.
                IwPolyRegion pReg = polyRegions[i];

                // -->Create a db region.
                IwPolyRegionData region = new IwPolyRegionData();

                // -->Create an array of shells for the region.
                pReg.GetPolyShells(faceArray);
                int lNrShellsInRegion = faceArray.Size;

                // -->Set the shell parameters.
                region.m_startPolyShell = tShellIndexOffset;
                region.m_numPolyShells = lNrShellsInRegion;
                region.m_bitFlags = (int)pReg.GetAllFlags();
                // Example: region 0 with 2 shells gets start 0, count 2; region 1 with 3 shells
                // gets start 2, count 3; the offset ends at 5, which sizes m_Shell.
                tShellIndexOffset += lNrShellsInRegion;

                // Shells are appended in region order, so lShell[i] is the object behind m_Shell
                // row i.
                int appendIndex = lShell.Append(faceArray);

                // -->Filter out region level user assigned polygon attributes.
                IwAttributeData.ComputeAttributeConnectionTable(pReg, out region.m_attributes, rAttributes, hashObj2Attr);

                this.m_Regions[i] = region;
            }

            IwTArray<IwPolyFace> lFaceArray = new IwTArray<IwPolyFace>(256) { };
            int face_array_index = 0;

            // tShellIndexOffset now equals the total shell count across all regions.
            this.m_Shell.SetSize(tShellIndexOffset);

            var tempArray = new IwTArray<IwPolyFace>(256);
            // For each shell:
            for (i = 0; i < tShellIndexOffset; i++)
            {
                // The shell pass mirrors the region pass: faces are gathered in shell order, so
                // lFaceArray[i] matches m_Face row i.
                IwPolyShell pShell = lShell[i];

                // Create an array of faces for the shell.
                pShell.GetPolyFaces(tempArray);
                int num_faces = tempArray.Size;

                // Set each shell table.
                IwPolyShellData tempShell = new IwPolyShellData();

                tempShell.m_startPolyFace = face_array_index;	// Starting face of this shell
                tempShell.m_numPolyFaces = num_faces;			// Total number of faces for this shell
                tempShell.m_bitFlags = (int)pShell.GetAllFlags();

                face_array_index += num_faces;

                int appendIndex = lFaceArray.Append(tempArray);

                // Filter out shell level polygon attributes
                IwAttributeData.ComputeAttributeConnectionTable(pShell, out tempShell.m_attributes, rAttributes, hashObj2Attr);

                this.m_Shell[i] = tempShell;
            }


            IwTArray<IwPolyLoop> lLoopArray = new IwTArray<IwPolyLoop>(32) { };
            int loop_array_index = 0;

            // face_array_index now equals the total face count.
            this.m_Face.SetSize(face_array_index);

            var tempLoopArray = new IwTArray<IwPolyLoop>(32);

            // For each face:
            for (i = 0; i < face_array_index; i++)
            {
                IwPolyFace pFace = lFaceArray[i];

                // Create an array of loops for the face.
                pFace.GetPolyLoops(tempLoopArray);
                int num_loops = tempLoopArray.Size;

                // Set each face table element.
                IwPolyFaceData tempFace = new IwPolyFaceData();
                // Registered so the mate pass and any later lookup can turn a face object into its
                // row index.
                hashRef.Add(pFace, i);					// Keep track of pointer position order.
                tempFace.m_tol = pFace.Tolerance;
                tempFace.m_startPolyLoop = loop_array_index;	// Starting loop of this face.
                tempFace.m_numPolyLoops = num_loops;			// Total number of loops for this face.
                tempFace.m_normal = pFace.GetNormal();		// Plane normal
                tempFace.m_maxDeviation = pFace.GetMaxDeviation();  // Maximum geometric / discrete deviation.
                IwVector3d center; double radius;
                pFace.ComputeSphereBound(false, out center, out radius);
                tempFace.m_center = center;			// sphere bounding center at time of tesselation
                tempFace.m_persistantID = pFace.PersistentID;			// unique ID of this face for save and restore
                tempFace.m_userLong1 = pFace.m_lUserLong1;
                tempFace.m_uniqueId = pFace.UniqueId;
                tempFace.m_smoothGroup = pFace.m_lSmoothGroup;
                tempFace.m_bitFlags = (int)pFace.GetAllFlags();
                // -1 means no mate; a real index is set only by the non-manifold pass below.
                tempFace.m_mate = -1;

                loop_array_index += num_loops;

                int appendIndex = lLoopArray.Append(tempLoopArray);

                // Filter out face level user assigned polygon attributes.
                IwAttributeData.ComputeAttributeConnectionTable(pFace, out tempFace.m_attributes, rAttributes, hashObj2Attr);

                this.m_Face[i] = tempFace;
            }

            // Post process the face array and connect face mates.
            if (this.m_isNonManifold)
            {
                // Mates are resolved in a second pass because a mate may be a later face not yet
                // in hashRef. The indexer throws KeyNotFoundException if a mate is not one of this
                // brep's faces.
                for (i = 0; i < face_array_index; i++)
                {
                    IwPolyFace pFace = lFaceArray[i];
                    IwPolyFaceData tempFace = this.m_Face[i];

                    if (pFace.m_mate != null)
                        tempFace.m_mate = hashRef[pFace.m_mate];
                }
            }


            IwTArray<IwPolyEdge> lEdgeArray = new IwTArray<IwPolyEdge>(256);

            // An edge array to be reused.
            var edgeArray = new IwTArray<IwPolyEdge>(32);

            // loop_array_index now equals the total loop count.
            this.m_Loop.SetSize(loop_array_index); // This is number of loops so far.

            // For each face loop:
            for (i = 0; i < loop_array_index; i++)
            {
                IwPolyLoop pLoop = lLoopArray[i];

                pLoop.GetPolyEdges(edgeArray);
                int num_edges = edgeArray.Size;

                // Set each loop table element.
                bool bIsOuter = true;
                // A loop counts as outer unless its orientation is opposite.
                if (pLoop.Orientation == IwOrientationType.OppositeOrientation)
                    bIsOuter = false;

                IwPolyLoopData loop_element = new IwPolyLoopData();
                loop_element.m_outerLoop = bIsOuter;
                loop_element.m_closed = true;
                // Edges collected so far give the start. Example: loops of 3 and 4 edges get
                // starts 0 and 3, and lEdgeArray then holds 7.
                loop_element.m_startPolyEdge = lEdgeArray.Size;
                loop_element.m_numPolyEdge = num_edges;
                loop_element.m_bitFlags = (int)pLoop.GetAllFlags();

                int appendIndex = lEdgeArray.Append(edgeArray);

                // Filter out polygon level attributes.
                IwAttributeData.ComputeAttributeConnectionTable(pLoop, out loop_element.m_attributes, rAttributes, hashObj2Attr);

                this.m_Loop[i] = loop_element;
            }


            // Now get the radial edges that aren't on loop (wire edges).
            //-----------------------------------------------------------

            var edgeWireArray = new IwTArray<IwPolyEdge>();
            // Starts the wire list with the brep's own wire edges; the hash set below keeps
            // additions unique.
            crPolyBrep.GetWirePolyEdges(edgeWireArray);
            var hashWireEdge = edgeWireArray.CreateHashSet();

            foreach (var pEdge in lEdgeArray)
            {
                // Only lamina loop edges are checked. Their radial partner is added when it is a
                // wire edge that is not yet listed.
                if (pEdge.IsLamina() == false)
                    continue;

                IwPolyEdge pRadEdge = pEdge.Radial;
                if (pRadEdge == null)
                    continue;	// Most likely on a face loop.

                if (pRadEdge.IsWire() == false)
                    continue;	// Already processed earlier.

                if (hashWireEdge.Contains(pRadEdge) == false)
                {
                    edgeWireArray.Add(pRadEdge);
                    bool didAdd = hashWireEdge.Add(pRadEdge);
                }
            }

            // Update the total edge counts to include all wire edges.
            //-----------------------------------------------------------
            lEdgeArray.Append(edgeWireArray);
            // Wire edges land after every loop edge, so the loop start indices set above stay
            // valid.
            int brep_total_edges = lEdgeArray.Size;

            // Now start looking for vertices.
            //--------------------------------
            IwTArray<IwPolyVertex> lVertexArray = new IwTArray<IwPolyVertex>(256);
            // Vertex rows follow the brep's vertex order, and each is registered so edges can look
            // up their start vertex.
            crPolyBrep.GetPolyVertices(lVertexArray);
            int brep_total_vertices = lVertexArray.Size;

            this.m_Vertex.SetSize(brep_total_vertices);
            for (i = 0; i < brep_total_vertices; i++)
            {
                IwPolyVertex pVert = lVertexArray[i];
                // Must precede the edge pass, which reads hashRef[pStartVertex].
                hashRef.Add(pVert, i);
                IwPolyVertexData vert_element = new IwPolyVertexData();

                vert_element.m_tol = pVert.Tolerance;
                vert_element.m_point = pVert.Point;
                vert_element.m_uniqueId = pVert.UniqueId;
                vert_element.m_bitFlags = (int)pVert.GetAllFlags();
                vert_element.m_persistentID = pVert.PersistentID;

                // Filter out vertex level user assigned polygon attributes.
                IwAttributeData.ComputeAttributeConnectionTable(pVert, out vert_element.m_attributes, rAttributes, hashObj2Attr);

                this.m_Vertex[i] = vert_element;
            }


            // Finally, get the polyedges from the shell.
            //--------------------------------

            m_Edge.SetSize(brep_total_edges);

            // Clears earlier normals and reserves slot 0 as the "no normal" entry.
            this.m_VertNormal.ReSet();
            this.m_VertNormal.Add(null); // The first normal element is 'nothing'.
            this.m_bShortArray = false;
            for (i = 0; i < brep_total_edges; i++)
            {
                IwPolyEdge pEdge = lEdgeArray[i];

                IwPolyEdgeData edge_element = new IwPolyEdgeData();

                // Throws if the same edge object occurs twice in lEdgeArray, for example as both a
                // loop edge and a listed wire edge.
                hashRef.Add(pEdge, i);
                // Auxiliary data of any other type casts to null and leaves the edge's normal
                // index at 0.
                IwPolyVertNormal pPolyVertNormal = pEdge.AuxillaryEdgeData as IwPolyVertNormal;
                edge_element.m_nFormatVertNormal = 0;
                if (pPolyVertNormal != null)
                {
                    // A normal shared by several edges is stored once. hashRef keeps its slot
                    // minus one, and the lookup adds one back. Example: the first normal meets a
                    // table of size 1, takes slot 1, stores 0 and reads back 1.
                    int vertIndex = 0;
                    if (hashRef.ContainsKey(pPolyVertNormal) == false)
                    {
                        vertIndex = m_VertNormal.Size;
                        m_VertNormal.Add(pPolyVertNormal);
                        hashRef.Add(pPolyVertNormal, vertIndex - 1);

                    }
                    else
                    {
                        vertIndex = hashRef[pPolyVertNormal] + 1;
                    }
                    edge_element.m_nFormatVertNormal = vertIndex;
                }
                IwPolyVertex pStartVertex = pEdge.StartVertex;
                edge_element.m_Tolerance = pEdge.Tolerance;
                // Throws KeyNotFoundException if the start vertex was not returned by
                // GetPolyVertices.
                edge_element.m_lStartVertex = hashRef[pStartVertex];
                // Placeholders until the next pass, which needs every edge already indexed.
                edge_element.m_lRadialFwd = -1;
                edge_element.m_lRadialRev = -1;
                edge_element.m_lUniqueId = pEdge.m_lUniqueId;
                edge_element.m_lFlags = (int)pEdge.GetAllFlags();
                edge_element.m_lPersistentID = pEdge.PersistentID;

                // Filter out edge level user assigned polygon attributes.
                IwAttributeData.ComputeAttributeConnectionTable(pEdge, out edge_element.m_attributes, rAttributes, hashObj2Attr);

                this.m_Edge[i] = edge_element;
            }
            // Runs after all edges are in hashRef, so radial and next links to later edges resolve
            // too.
            for (i = 0; i < brep_total_edges; i++)
            {
                // For each face edge, establish all connectivity.
                IwPolyEdge pEdge = lEdgeArray[i];
                IwPolyEdge pNextEdge = pEdge.GetNextEdgeAtV();
                IwPolyEdge pRadialEdge = pEdge.m_pNextRadialE;

                IwPolyEdgeData edge_element = this.m_Edge[i];

                edge_element.m_lRadialFwd = -1;
                edge_element.m_lRadialRev = -1;

                if (pRadialEdge != null)
                {
                    // An edge that is its own radial neighbour points to its own row; a neighbour
                    // outside the table trips the assertion.
                    if (pRadialEdge == pEdge)
                        edge_element.m_lRadialFwd = i;
                    else if (hashRef.ContainsKey(pRadialEdge))
                        edge_element.m_lRadialFwd = hashRef[pRadialEdge];
                    else
                        IwAssert.Fails();
                }
                IwPolyEdge pLastRadial = pEdge.m_pLastRadialE;
                if (pLastRadial != null)
                {
                    if (pLastRadial == pEdge)
                        edge_element.m_lRadialRev = i;
                    else if (hashRef.ContainsKey(pLastRadial))
                        edge_element.m_lRadialRev = hashRef[pLastRadial];
                    else
                        IwAssert.Fails();
                }

                // The next edge at the vertex defaults to the edge itself, and stays so when that
                // edge is null, is the same edge or is not in the table.
                edge_element.m_lNextEdgeId = i;

                if (pNextEdge != null)
                {
                    if (pNextEdge != pEdge)
                    {
                        if (hashRef.ContainsKey(pNextEdge))
                            edge_element.m_lNextEdgeId = hashRef[pNextEdge];
                    }
                }
            }
            // Records one outgoing edge per vertex, or -1 when the vertex has none or its edge is
            // not in the table.
            for (i = 0; i < brep_total_vertices; i++)
            {
                // For each vertex, setup the index of one of its outbounding edges.
                IwPolyEdge pFirstEdge = lVertexArray[i].FirstPolyEdge;
                if (pFirstEdge != null)
                {
                    if (hashRef.ContainsKey(pFirstEdge))
                        this.m_Vertex[i].m_edgeList = hashRef[pFirstEdge];
                    else
                        this.m_Vertex[i].m_edgeList = -1;
                }
                else
                    this.m_Vertex[i].m_edgeList = -1;
            }

        }

        /// <summary>
        /// Builds a new object from a stream written by WriteToDB. It reads the header, then the
        /// region, shell, face, loop, edge, vertex and normal tables in that order. Text streams
        /// skip comment and header lines with ReadLine; binary streams read bare values. The
        /// version passed in only holds until a negative tolerance brings the stored version.
        /// </summary>
        public static void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, out IwPolyBrepData rpNewPolyBrepData, IwDatabaseIO rDB)
        {
            int i, j;
            IwPolyBrepData crPolyBrep;
            crPolyBrep = new IwPolyBrepData();

            IwAssert.NotNull(crPolyBrep);
            IwFileType eType = rDB.FileType;
            // The first text line, the version banner from WriteToDB, is skipped here.
            if (eType == IwFileType.ASCIIFileType)
            {
                //-----------------------------------------
                // Read the mesh geometric structure fields.
                //-----------------------------------------
                rDB.ReadLine();
                #region	// Before version 30 read as ref. coord.

                // From version 31 an attribute index list comes first; older files hold a
                // three-value reference vector and the rest of its line instead.
                if (lDBVersionNumber > 30)
                    IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out crPolyBrep.m_Attribute, rDB); // Reads index list at this point.
                else
                {
                    crPolyBrep.m_RefVector.x = Convert.ToDouble(rDB.ReadNextTextToken());
                    crPolyBrep.m_RefVector.y = Convert.ToDouble(rDB.ReadNextTextToken());
                    crPolyBrep.m_RefVector.z = Convert.ToDouble(rDB.ReadNextTextToken());
                    var ignoredLine2 = rDB.ReadLine();
                }
                #endregion
                #region	// After version 30 read a -1 followed by version.

                // A negative tolerance marks a stream that stores its version number next; a
                // positive one keeps lDBVersionNumber as passed.
                crPolyBrep.m_Tolerance = Convert.ToDouble(rDB.ReadNextTextToken());
                rDB.ReadLine();

                if (crPolyBrep.m_Tolerance < 0.0)	// New format!
                {
                    crPolyBrep.m_Tolerance = -crPolyBrep.m_Tolerance;
                    lDBVersionNumber = Convert.ToInt32(rDB.ReadNextTextToken());
                    rDB.ReadLine();

                    // The two reserved values WriteToDB writes as 0 are read and discarded.
                    if (lDBVersionNumber >= 44)	// After version 42 we ignore old normals wrapping.
                    {
                        Convert.ToInt32(rDB.ReadNextTextToken());
                        rDB.ReadLine();
                        Convert.ToInt32(rDB.ReadNextTextToken());
                        rDB.ReadLine();
                    }
                }
                #endregion
                // Text format only; the binary branch has no next persistent ID.
                crPolyBrep.m_lNextPersistentId = Convert.ToInt32(rDB.ReadNextTextToken());
                rDB.ReadLine();

                #region	// After version 46 next persistent tag id is saved.

                // Files before version 47 get a brep persistent ID of 1.
                if (lDBVersionNumber >= 47)
                {
                    crPolyBrep.m_lBrepPersistentID = Convert.ToInt32(rDB.ReadNextTextToken());
                    rDB.ReadLine();
                }
                else
                    crPolyBrep.m_lBrepPersistentID = 1;

                if (lDBVersionNumber >= 49)
                {
                    // WriteToDB prints the flag as True or False, which Convert.ToBoolean accepts.
                    crPolyBrep.m_isNonManifold = Convert.ToBoolean(rDB.ReadNextTextToken(), null);
                    rDB.ReadLine();
                }
                else
                    crPolyBrep.m_isNonManifold = false;

                #endregion
                // Skips the blank line and the "# Region Table" title.
                rDB.ReadLine();
                rDB.ReadLine();
                //-----------------------------------------
                // Read poly region table.
                //-----------------------------------------
                crPolyBrep.m_lNextRegionId = Convert.ToInt32(rDB.ReadNextTextToken());
                rDB.ReadLine();
                crPolyBrep.m_lNextShellID = Convert.ToInt32(rDB.ReadNextTextToken());
                rDB.ReadLine();
                // Skips the region column header line.
                rDB.ReadLine();
            }
            else
            {
                #region	// Before version 30 read as ref. coord.

                if (lDBVersionNumber > 30)
                    IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out crPolyBrep.m_Attribute, rDB); // Reads index list at this point.
                else
                {
                    rDB.ReadDouble(out crPolyBrep.m_RefVector.x);
                    rDB.ReadDouble(out crPolyBrep.m_RefVector.y);
                    rDB.ReadDouble(out crPolyBrep.m_RefVector.z);
                }
                #endregion
                #region	// After version 30 read a -1 followed by version.

                rDB.ReadDouble(out crPolyBrep.m_Tolerance);
                if (crPolyBrep.m_Tolerance < 0.0)	// New format!
                {
                    crPolyBrep.m_Tolerance *= -1;
                    rDB.ReadInt(out lDBVersionNumber);

                    if (lDBVersionNumber >= 44)	// After version 42 we ignore old normals wrapping.
                    {
                        int l = 0;
                        rDB.ReadInt(out l);
                        rDB.ReadInt(out l);
                    }
                }
                #endregion
                if (lDBVersionNumber >= 47)
                {
                    rDB.ReadInt(out crPolyBrep.m_lBrepPersistentID);
                }
                else
                    crPolyBrep.m_lBrepPersistentID = 1;

                if (lDBVersionNumber >= 49)
                {
                    rDB.ReadBoolean(out crPolyBrep.m_isNonManifold);
                }
                else
                    crPolyBrep.m_isNonManifold = false;

                rDB.ReadInt(out crPolyBrep.m_lNextRegionId);
                rDB.ReadInt(out crPolyBrep.m_lNextShellID);
            }
            //-----------------------------------------
            // Read the mesh region table.
            //-----------------------------------------
            i = CheckTableCount(crPolyBrep.m_lNextRegionId);

            // Row counts are taken from the header; a negative count is rejected before any row is
            // read.
            for (j = 0; j < i; j++)
            {
                crPolyBrep.m_Regions.Add(new IwPolyRegionData());
                crPolyBrep.m_Regions[j].ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
            }
            #region Region Read
            //-----------------------------------------
            // Read the mesh shell table.
            //-----------------------------------------
            if (eType == IwFileType.ASCIIFileType)
            {
                // Skips the blank line and table title, reads the count, then skips the rest of
                // that line and the column header.
                rDB.ReadLine();
                rDB.ReadLine();
                i = Convert.ToInt32(rDB.ReadNextTextToken());
                rDB.ReadLine();
                rDB.ReadLine();
            }
            else
                rDB.ReadInt(out i);

            // A negative count throws InvalidDataException; large counts are not limited.
            i = CheckTableCount(i);

            for (j = 0; j < i; j++)
            {
                crPolyBrep.m_Shell.Add(new IwPolyShellData());
                crPolyBrep.m_Shell[j].ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
            }
            //-----------------------------------------
            // Read the mesh face table.
            //-----------------------------------------
            if (eType == IwFileType.ASCIIFileType)
            {
                rDB.ReadLine();
                rDB.ReadLine();
                i = Convert.ToInt32(rDB.ReadNextTextToken());
                rDB.ReadLine();
                rDB.ReadLine();
                // The face table has two column header lines, hence the extra skip.
                rDB.ReadLine();
            }
            else
                rDB.ReadInt(out i);

            i = CheckTableCount(i);

            for (j = 0; j < i; j++)
            {
                crPolyBrep.m_Face.Add(new IwPolyFaceData());
                crPolyBrep.m_Face[j].ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
            }
            //-----------------------------------------
            // Read the mesh loop table.
            //-----------------------------------------
            if (eType == IwFileType.ASCIIFileType)
            {
                rDB.ReadLine();
                rDB.ReadLine();
                i = Convert.ToInt32(rDB.ReadNextTextToken());
                rDB.ReadLine();
                rDB.ReadLine();
            }
            else
                rDB.ReadInt(out i);

            i = CheckTableCount(i);

            for (j = 0; j < i; j++)
            {
                crPolyBrep.m_Loop.Add(new IwPolyLoopData());
                crPolyBrep.m_Loop[j].ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
            }
            //-----------------------------------------
            // Read the mesh edge table.
            //-----------------------------------------
            if (eType == IwFileType.ASCIIFileType)
            {
                rDB.ReadLine();
                rDB.ReadLine();
                i = Convert.ToInt32(rDB.ReadNextTextToken());
                rDB.ReadLine();
                rDB.ReadLine();
            }
            else
                rDB.ReadInt(out i);

            i = CheckTableCount(i);

            for (j = 0; j < i; j++)
            {
                crPolyBrep.m_Edge.Add(new IwPolyEdgeData());
                crPolyBrep.m_Edge[j].ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
                // A stored unique ID of 0 becomes the row number plus one, e.g. row 4 gets 5.
                if (crPolyBrep.m_Edge[j].m_lUniqueId == 0)
                    crPolyBrep.m_Edge[j].m_lUniqueId = j + 1;
            }


            //-----------------------------------------
            // Read the mesh vertex table.
            //-----------------------------------------
            if (eType == IwFileType.ASCIIFileType)
            {
                rDB.ReadLine();
                rDB.ReadLine();
                i = Convert.ToInt32(rDB.ReadNextTextToken());

                rDB.ReadLine();
                rDB.ReadLine();
                // The vertex table also has two column header lines.
                rDB.ReadLine();
            }
            else
                rDB.ReadInt(out i);

            i = CheckTableCount(i);

            for (j = 0; j < i; j++)
            {
                crPolyBrep.m_Vertex.Add(new IwPolyVertexData());
                crPolyBrep.m_Vertex[j].ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);

                // Before version 46 vertex unique IDs are renumbered from 1 by row.
                if (lDBVersionNumber < 46)
                    crPolyBrep.m_Vertex[j].m_uniqueId = j + 1;
            }
            //-----------------------------------------
            // Read the mesh vertex normal table.
            //-----------------------------------------
            if (eType == IwFileType.ASCIIFileType)
            {
                rDB.ReadLine();
                rDB.ReadLine();
                i = Convert.ToInt32(rDB.ReadNextTextToken());
                rDB.ReadLine();
                rDB.ReadLine();
            }
            else
                rDB.ReadInt(out i);

            // Restores the null slot 0 that edge normal indices count from.
            crPolyBrep.m_VertNormal.Add(null); // Put a null pointer in index 0.

            // Up to version 42 the count included the null slot. Example: 3 normals were written
            // as 4, and the decrement gives 3 rows, read into slots 1 to 3.
            if (lDBVersionNumber <= 42)
                i--;

            for (j = 1; j <= i; j++)
            {
                if (eType == IwFileType.ASCIIFileType)
                {
                    // The row number is read only to pass over it.
                    var rowNumber = Convert.ToInt32(rDB.ReadNextTextToken());

                    // Before version 45 no format value is stored, so every row is read as
                    // auxiliary data.
                    int normalData = 1;
                    if (lDBVersionNumber >= 45)
                        normalData = Convert.ToInt32(rDB.ReadNextTextToken());

                    if (normalData == 0)
                    {
                        IwPolyVertNormal pVertNormal = new IwPolyVertNormal();
                        crPolyBrep.m_VertNormal.Add(pVertNormal);
                        pVertNormal.m_vNormal.x = Convert.ToDouble(rDB.ReadNextTextToken());
                        pVertNormal.m_vNormal.y = Convert.ToDouble(rDB.ReadNextTextToken());
                        pVertNormal.m_vNormal.z = Convert.ToDouble(rDB.ReadNextTextToken());
                    }
                    else
                    {
                        IwPolyVertAuxData pVertAux = new IwPolyVertAuxData();
                        crPolyBrep.m_VertNormal.Add(pVertAux);

                        pVertAux.m_vNormal.x = Convert.ToDouble(rDB.ReadNextTextToken());
                        pVertAux.m_vNormal.y = Convert.ToDouble(rDB.ReadNextTextToken());
                        pVertAux.m_vNormal.z = Convert.ToDouble(rDB.ReadNextTextToken());
                        pVertAux.m_vUV.x = Convert.ToDouble(rDB.ReadNextTextToken());
                        pVertAux.m_vUV.y = Convert.ToDouble(rDB.ReadNextTextToken());
                        // Only versions 43 and 44 carry a flags value after the UV.
                        if (lDBVersionNumber > 42 && lDBVersionNumber < 45)
                        {
                            var lFlags = Convert.ToInt32(rDB.ReadNextTextToken());
                            pVertAux.SetLongValue(lFlags);
                        }
                        if (lDBVersionNumber >= 45)
                        {
                            pVertAux.m_vColor.x = Convert.ToDouble(rDB.ReadNextTextToken());
                            pVertAux.m_vColor.y = Convert.ToDouble(rDB.ReadNextTextToken());
                            pVertAux.m_vColor.z = Convert.ToDouble(rDB.ReadNextTextToken());
                        }

                    }
                }
                else
                {
                    // Binary rows follow the same rules without row numbers; the color and flags
                    // version ranges never overlap, so their order here never matters.
                    int normalData = 1;
                    if (lDBVersionNumber >= 45)
                        rDB.ReadInt(out normalData);

                    if (normalData == 0)
                    {
                        IwPolyVertNormal pVertNormal = new IwPolyVertNormal();
                        crPolyBrep.m_VertNormal.Add(pVertNormal);
                        rDB.ReadDouble(out pVertNormal.m_vNormal.x);
                        rDB.ReadDouble(out pVertNormal.m_vNormal.y);
                        rDB.ReadDouble(out pVertNormal.m_vNormal.z);
                    }
                    else
                    {
                        IwPolyVertAuxData pVertAux = new IwPolyVertAuxData();
                        crPolyBrep.m_VertNormal.Add(pVertAux);
                        rDB.ReadDouble(out pVertAux.m_vNormal.x);
                        rDB.ReadDouble(out pVertAux.m_vNormal.y);
                        rDB.ReadDouble(out pVertAux.m_vNormal.z);
                        rDB.ReadDouble(out pVertAux.m_vUV.x);
                        rDB.ReadDouble(out pVertAux.m_vUV.y);
                        if (lDBVersionNumber >= 45)
                        {
                            rDB.ReadDouble(out pVertAux.m_vColor.x);
                            rDB.ReadDouble(out pVertAux.m_vColor.y);
                            rDB.ReadDouble(out pVertAux.m_vColor.z);
                        }

                        if (lDBVersionNumber > 42 && lDBVersionNumber < 45)
                        {
                            int lFlags;
                            rDB.ReadInt(out lFlags);
                            pVertAux.SetLongValue(lFlags);
                        }
                    }
                }
            }
            // Assigned only after every table is read, so a throw never hands out a partly read
            // object.
            rpNewPolyBrepData = crPolyBrep;
            #endregion

        }

        /// <summary>
        /// Returns the count unchanged when it is zero or more.
        /// </summary>
        private static int CheckTableCount(int count)
        {
            if (count < 0)
                throw new InvalidDataException("Invalid table size in mesh file.");
            return count;
        }
        /// <summary>
        /// Creates a IwPolyBrepData object from a file stream.
        /// </summary>
        /// <param name="readLegacyFiles">
        /// True -> read legacy files (old file formats) - To read the old files you need to correct for generation of mesh error.
        /// </param>
        public static void ReadFromFile(string sInputFileName, out IwPolyBrepData rpNewPolyBrepData, IwFileType eType, bool readLegacyFiles)
        {
            // Starts null and stays null if opening or reading throws.
            rpNewPolyBrepData = null;
            try
            {
                IwDatabaseIO db = new IwDatabaseIO(sInputFileName, eType, IwIOType.ReadFromDatabase, false);
                IwTArray<IwAttribute> tempAttList = new IwTArray<IwAttribute>(); // no attributes support

                int dbVersion = CurrentVersion;
                // Version 44 is used only when the file's tolerance is not negative; a negative
                // one brings the stored version.
                if (readLegacyFiles)
                {
                    dbVersion = 44;  // Version 45 or greater doesn't have legacy normals
                }

                ReadFromDB(dbVersion, tempAttList, out rpNewPolyBrepData, db);
                db.CloseFile();
            }
            catch
            {
                // Any exception, from opening or from parsing, is reported through IwAssert.
                IwAssert.Message("Error opening file for input.");
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Writes the header and then every table in the order ReadFromDB expects, choosing fields
        /// by lDBVersionNumber. rAllAttributes is not used here.
        /// </summary>
        public void WriteToDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO rDB)
        {
            IwFileType eType = rDB.FileType;
            StreamWriter pOutfile = null;

            int i, rowCount;
            // pOutfile is set only for text output; binary values go through rDB.
            if (eType == IwFileType.ASCIIFileType)
            {
                pOutfile = rDB.OutStreamPtr;
                // write version number
                if (lDBVersionNumber > 42)
                    pOutfile.WriteLine(" 49 # Barrel_File_EndOfLine");
                else
                    pOutfile.WriteLine(" 42 # Barrel_File_EndOfLine");	// old versions didn't have a version number

                //-----------------------------------------
                // Write the mesh structure fields.
                //-----------------------------------------
                if (lDBVersionNumber > 30)
                    IwAttribute.WriteIndexedAttributesToDB(this.m_Attribute, rDB);
                else
                    pOutfile.WriteLine("	{0}	{1}	{2}	# Ref Vector", m_RefVector.x, m_RefVector.y, m_RefVector.z);

                // Above version 42 the negated tolerance and the version number tell ReadFromDB to
                // read the version from the stream.
                if (lDBVersionNumber > 42)
                {
                    pOutfile.WriteLine("	{0}	# Tolerance", -this.m_Tolerance);	// We will write it with negative to indicate a new method.
                    pOutfile.WriteLine("	{0}	# Database_VersionNumber", lDBVersionNumber);

                    if (lDBVersionNumber >= 44)
                    {
                        // Two reserved values, always written as 0 and skipped by ReadFromDB.
                        Boolean bSwapFlipNormal = false;
                        pOutfile.WriteLine("	{0}	# Reserved", Convert.ToInt32(bSwapFlipNormal));
                        pOutfile.WriteLine("	{0}	# Reserved", Convert.ToInt32(bSwapFlipNormal));
                    }
                }
                else
                    pOutfile.WriteLine("	{0}	# Tolerance", m_Tolerance);

                // The next persistent ID goes out only in text form, matching ReadFromDB.
                pOutfile.WriteLine("	{0}	# Next_Shell_Id", m_lNextPersistentId);

                if (lDBVersionNumber >= 47)
                    pOutfile.WriteLine("	{0}	# Next Mesh Persistent ID", m_lBrepPersistentID);

                // Prints True or False, which ReadFromDB parses back.
                if (lDBVersionNumber >= 49)
                    pOutfile.WriteLine("	{0}	# Mesh Manifold Status", this.m_isNonManifold);

                // The blank line and the title below are the two lines ReadFromDB skips before the
                // region count.
                pOutfile.WriteLine();
                //-----------------------------------------
                // Write poly region table.
                //-----------------------------------------
                pOutfile.WriteLine("# Region Table");
                // Both header counts are read back as m_lNextRegionId and m_lNextShellID.
                pOutfile.WriteLine("      {0}                   #  Nr of regions follows", this.m_lNextRegionId);
                pOutfile.WriteLine("      {0}                   #  Nr of shells follows", this.m_lNextShellID);
                pOutfile.WriteLine(" # Start_Shell_Index      Nr Shells   Region Flags Attribute_Index");
            }
            else
            {
                if (lDBVersionNumber > 30)
                    IwAttribute.WriteIndexedAttributesToDB(this.m_Attribute, rDB);
                else
                {
                    rDB.WriteDouble(m_RefVector.x);
                    rDB.WriteDouble(m_RefVector.y);
                    rDB.WriteDouble(m_RefVector.z);
                }

                if (lDBVersionNumber > 42)
                {
                    rDB.WriteDouble(-this.m_Tolerance);	// We will write it with negative to indicate a new method.
                    rDB.WriteInt(lDBVersionNumber);
                    if (lDBVersionNumber >= 44)
                    {
                        Boolean bSwapFlipNormal = false;
                        rDB.WriteInt(Convert.ToInt16(bSwapFlipNormal));
                        rDB.WriteInt(Convert.ToInt16(bSwapFlipNormal));
                    }
                }
                else
                    rDB.WriteDouble(m_Tolerance);

                if (lDBVersionNumber >= 47)
                {
                    rDB.WriteInt(this.m_lBrepPersistentID);
                }

                if (lDBVersionNumber >= 49)
                {
                    rDB.WriteBoolean(this.m_isNonManifold);
                }

                rDB.WriteInt(this.m_lNextRegionId);
                rDB.WriteInt(this.m_lNextShellID);
            }
            // Text rows get an index line before each record.
            for (i = 0; i < this.m_lNextRegionId; i++)
            {
                if (eType == IwFileType.ASCIIFileType)
                    pOutfile.Write("{0,8}\t# Line_Element\n", i);

                this.m_Regions[i].WriteToDB(lDBVersionNumber, rDB);
            }
            //-----------------------------------------
            // Write poly shell table.
            //-----------------------------------------
            rowCount = this.m_Shell.Size;
            // Each later table writes a blank line, a title, its count and column headers;
            // ReadFromDB skips them by line count, so the number of header lines must stay in step
            // with the reader.
            if (eType == IwFileType.ASCIIFileType)
            {
                pOutfile.WriteLine();
                pOutfile.WriteLine("# Shell Table");
                pOutfile.WriteLine("      {0}                   #  Nr of shells follows", rowCount);
                pOutfile.WriteLine(" # Start_Face_Index    Nr_Faces   Shell Flags    Attribute_Index");
            }
            else
            {
                rDB.WriteInt(rowCount);
            }

            for (i = 0; i < rowCount; i++)
            {
                if (eType == IwFileType.ASCIIFileType)
                    pOutfile.Write("{0,8}\t# Line_Element\n", i);

                this.m_Shell[i].WriteToDB(lDBVersionNumber, rDB);
            }
            //-----------------------------------------
            // Write face table.
            //-----------------------------------------
            rowCount = this.m_Face.Size;
            if (eType == IwFileType.ASCIIFileType)
            {
                pOutfile.WriteLine();
                pOutfile.WriteLine("# Face Table");
                pOutfile.WriteLine("      {0}                  #  Nr of faces follows", rowCount);
                pOutfile.WriteLine(" # Start_Loop_Index      Nr_Loops     Plane_Normal      Face_Flags     Attribute_Index");
                // This second header line is why ReadFromDB skips one more line for faces.
                pOutfile.WriteLine(" # Tolerance    Max_Error    Sphere_Center    Persistent_Id    Unique_Id    Smooth_Group    Mate_Index");
            }
            else
            {
                rDB.WriteInt(rowCount);
            }

            for (i = 0; i < rowCount; i++)
            {
                if (eType == IwFileType.ASCIIFileType)
                    pOutfile.Write("{0,8}\t# Line_Element\n", i);

                this.m_Face[i].WriteToDB(lDBVersionNumber, rDB);
            }
            //-----------------------------------------
            // Write loop table.
            //-----------------------------------------
            rowCount = this.m_Loop.Size;
            if (eType == IwFileType.ASCIIFileType)
            {
                pOutfile.WriteLine();
                pOutfile.WriteLine("# Loop Table");
                pOutfile.WriteLine("      {0}                  #  Nr of loops follows", rowCount);
                pOutfile.WriteLine(" # Start_Edge_Index      Nr_Edges  Dir   Report     Loop_Flags    Attribute_Index");
            }
            else
            {
                rDB.WriteInt(rowCount);
            }

            for (i = 0; i < rowCount; i++)
            {
                if (eType == IwFileType.ASCIIFileType)
                    pOutfile.Write("{0,8}\t# Line_Element\n", i);

                this.m_Loop[i].WriteToDB(lDBVersionNumber, rDB);
            }
            //-----------------------------------------
            // Write edge table.
            //-----------------------------------------
            rowCount = this.m_Edge.Size;
            if (eType == IwFileType.ASCIIFileType)
            {
                pOutfile.WriteLine();
                pOutfile.WriteLine("# Edge Table");
                pOutfile.WriteLine("      {0}                  #  Nr of edge follows", rowCount);
                pOutfile.WriteLine(
              " # Tolerance    Start_Vertex    Radial Fwd    Radial Rev     NextEdgeAtV     Unique     Flags      PersistentId	Attribute_Index	");
            }
            else
            {
                rDB.WriteInt(rowCount);
            }

            for (i = 0; i < rowCount; i++)
            {
                if (eType == IwFileType.ASCIIFileType)
                    pOutfile.Write("{0,8}\t# Line_Element\n", i);

                this.m_Edge[i].WriteToDB(lDBVersionNumber, rDB);
            }
            //-----------------------------------------
            // Write mesh vertex table.
            //-----------------------------------------
            rowCount = this.m_Vertex.Size;
            if (eType == IwFileType.ASCIIFileType)
            {
                pOutfile.WriteLine();
                pOutfile.WriteLine("# Vertex Table");
                pOutfile.WriteLine("      {0}                  #  Nr of vertex follows", rowCount);
                pOutfile.WriteLine(" # Tolerance    Vertex_Point         First_Element   Attribute_Index");
                // The vertex table also has a second header line.
                pOutfile.WriteLine(" # Unique_Id    Flags    Persistent_Id");
            }
            else
            {
                rDB.WriteInt(rowCount);
            }

            for (i = 0; i < rowCount; i++)
            {
                if (eType == IwFileType.ASCIIFileType)
                    pOutfile.Write("{0,8}\t# Line_Element\n", i);

                this.m_Vertex[i].WriteToDB(lDBVersionNumber, rDB);
            }
            //-----------------------------------------
            // Write mesh vertex normal table.
            //-----------------------------------------
            rowCount = this.m_VertNormal.Size;
            // Above version 42 the null slot is not counted. Example: a table of size 4 writes 3,
            // while older versions write 4 and the reader subtracts one.
            if (lDBVersionNumber > 42)
                rowCount = rowCount - 1;

            if (eType == IwFileType.ASCIIFileType)
            {
                pOutfile.WriteLine();
                pOutfile.WriteLine("# Normal Table");
                pOutfile.WriteLine("      {0}                  #  Nr of normals follows", rowCount);

                if (lDBVersionNumber > 42)
                    pOutfile.WriteLine(" #  Normal_Format Normal_Vector            UV_Param (if normal format = 1)");
                else
                    pOutfile.WriteLine(" #  Element_Index Normal_Vector            UV_Param");
            }
            else
            {
                rDB.WriteInt(rowCount);
            }

            // Starts at 1 so the null slot 0 is never written.
            for (i = 1; i < this.m_VertNormal.Size; i++)
            {
                // IwPolyVertAuxData rows are stored in this IwPolyVertNormal table, so the
                // auxiliary case must be tested first or p2 would catch both.
                IwPolyVertAuxData p = this.m_VertNormal[i] as IwPolyVertAuxData;
                IwPolyVertNormal p2 = this.m_VertNormal[i];

                if (eType == IwFileType.ASCIIFileType)
                {
                    if (p != null)
                    {
                        int lFormat = 1;
                        // From version 45 on, text aux rows hold the format, normal, UV and color.
                        // Older text rows hold normal, UV and the long value.
                        if (lDBVersionNumber >= 45)
                            pOutfile.Write("{0,8}     {1}       {2:E14}      {3:E14}      {4:E14}      {5:E14}      {6:E14}     {7:E14}     {8:E15}     {9:E16}",
                                i, lFormat, p.m_vNormal.x, p.m_vNormal.y, p.m_vNormal.z, p.m_vUV.x, p.m_vUV.y, p.m_vColor.x, p.m_vColor.y, p.m_vColor.z);
                        else
                            pOutfile.Write("{0,8}      {1:E14}    {2:E14}      {3:E14}      {4:E14}      {5:E14}     {6:E14}",
                                i, p.m_vNormal.x, p.m_vNormal.y, p.m_vNormal.z, p.m_vUV.x, p.m_vUV.y, p.m_lLongValue);
                        pOutfile.WriteLine();
                    }
                    else if (p2 != null)
                    {
                        // Format 0 marks a row that holds only a normal.
                        int lFormat = 0;

                        pOutfile.Write("{0,8}     {1}       {2:E14}      {3:E14}      {4:E14}",
                            i, lFormat, p2.m_vNormal.x, p2.m_vNormal.y, p2.m_vNormal.z);
                        pOutfile.WriteLine();
                    }
                }
                else
                {
                    if (p != null)
                    {
                        int lFormat = 1;
                        // The binary format value and color are written only from version 45 on.
                        // Earlier versions write the long value after the UV.
                        if (lDBVersionNumber >= 45)
                            rDB.WriteInt(lFormat);

                        rDB.WriteDouble(p.m_vNormal.x);
                        rDB.WriteDouble(p.m_vNormal.y);
                        rDB.WriteDouble(p.m_vNormal.z);
                        rDB.WriteDouble(p.m_vUV.x);
                        rDB.WriteDouble(p.m_vUV.y);

                        if (lDBVersionNumber >= 45)
                        {
                            rDB.WriteDouble(p.m_vColor.x);
                            rDB.WriteDouble(p.m_vColor.y);
                            rDB.WriteDouble(p.m_vColor.z);
                        }
                        else
                            rDB.WriteInt(p.m_lLongValue);
                    }
                    else if (p2 != null)
                    {
                        int lFormat = 0;

                        // A binary normal-only row writes its format value for every version.
                        rDB.WriteInt(lFormat);
                        rDB.WriteDouble(p2.m_vNormal.x);
                        rDB.WriteDouble(p2.m_vNormal.y);
                        rDB.WriteDouble(p2.m_vNormal.z);
                    }
                }
            }

            // Tables go out in the order ReadFromDB reads them, ending with the normal table.
            return;
        }
        /// <summary>
        /// Re-write all the mesh data to a PWB ASCII file 
        /// </summary>
        /// <param name="sOutputFileName">Name of the PWB file name</param>
        /// <param name="versionNumber">file version number</param>
        public void WriteToFile(string sOutputFileName, IwFileType eType, bool createNewFile, int versionNumber)
        {
            // A failure to open is reported through IwAssert, and nothing is written.
            IwDatabaseIO db = null;
            try
            {
                db = new IwDatabaseIO(sOutputFileName, eType, IwIOType.WriteToDatabase, createNewFile);
            }
            catch
            {
                IwAssert.Message("Error opening file for input.");
                IwAssert.Fails();
                return;
            }
            // An empty attribute list is passed, since WriteToDB does not use one.
            IwTArray<IwAttribute> tempAttList = new IwTArray<IwAttribute>(); // no attributes support
            WriteToDB(versionNumber, tempAttList, db);
            // The database is closed only after a complete write.
            db.CloseFile();
        }

        /// <summary>
        /// Re-write all the mesh data to a PWB ASCII file 
        /// </summary>
        /// <param name="versionNumber">file version number</param>
        public void WriteToStream(StreamWriter stream, int versionNumber)
        {
            // Wraps the caller's stream, which is not closed here; the caller keeps ownership.
            IwDatabaseIO db = null;
            try
            {
                db = new IwDatabaseIO(stream);
            }
            catch
            {
                IwAssert.Message("Error opening file for input.");
                IwAssert.Fails();
            }
            IwTArray<IwAttribute> tempAttList = new IwTArray<IwAttribute>(); // no attributes support
            // The output format comes from the IwDatabaseIO built around the stream.
            WriteToDB(versionNumber, tempAttList, db);
        }
    }
}
