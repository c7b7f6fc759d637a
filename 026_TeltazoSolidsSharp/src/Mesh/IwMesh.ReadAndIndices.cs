/*
 * Loads and builds the mesh's flat, parallel arrays: a binary database stream, Wavefront OBJ data
 * and Stanford PLY files. It also exports the mesh to an IwPolyBrep, answers per-face index
 * queries, transforms the mesh, flips face winding and gathers vertices near a vertex.
 * m_faceVertexCounts holds one corner count per face. The vertex, normal and texture index arrays
 * list every face's corners one after another, and m_faceVertexStarts is a lazily built prefix-sum
 * table locating each face's first corner. Imports collect one-based indices and pass them to
 * CreateUsingWavefrontObjFormat, which makes them zero-based; CreatePolyBrepFromMesh adds one
 * again for IwPolyBrep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Threading;
using System.Text;

// Solids#
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Mesh
{
    /// <summary>
    /// Mesh data object class that supports loading wavefront obj file formats.
    /// Supports basic mesh transformation routines and conversion to IwPolyBrep objects.
    /// </summary>
    public partial class IwMesh : IwAObject, ISerializable, IIdentifiableContainer, IDisposable
    {
        #region Construction

        /// <summary>
        /// The stream layout is purely positional: tolerance, version, attributes, two flags, the
        /// stored box, then each array preceded by its count, then clusters and, for version 2,
        /// string edges. Reordering any read misaligns everything after it.
        /// </summary>
        public void ReadFromDB(
            int lDBVersionNumber,
            IwDatabaseIO rDB)
        {
            Initialize();

            double tolerance;
            int i;
            string sName;
            IwVector3d point;
            int j;
            int version;
            IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();

            // The tree is dropped so that no tree describing earlier geometry survives the reload.
            BVHTree = null;

            // Only binary databases are read; for ASCII the assertion fires and the method returns
            // before reading anything.
            if (rDB.FileType == IwFileType.ASCIIFileType)
            {
                IwAssert.Message(Resources.ASCIINotSupported);
                IwAssert.Fails();
                return;
            }

            rDB.ReadDouble(out tolerance);
            rDB.ReadInt(out version);

            Tolerance = tolerance;
            // The attributes are read this early because ReadSurfaceFromDB needs them for cluster
            // surfaces further down.
            IwBrepData.ReadAllAttributesFromDB(attributes, rDB);

            rDB.ReadBoolean(out m_oneToOneNormals);
            rDB.ReadBoolean(out m_forceBBoxRecalc);

            IwVector3d min, max;
            rDB.ReadIwVector3d(out min);
            rDB.ReadIwVector3d(out max);

            // A stored box with min.x below max.x is used as is; otherwise it is rebuilt from each
            // vertex as it is read. For example, min (0,0,0) and max (0,5,5) fails the test, so
            // the box is rebuilt from the points.
            bool bUseOldBBoxMethod = true;

            if (min.x < max.x)
            {
                m_bBox.SetMinMax(min, max);
                bUseOldBBoxMethod = false;
            }
            else
                m_bBox.Init();

            // read points
            rDB.ReadInt(out j);
            // Each array is cleared, sized to the stored count and then filled through DataArray,
            // so no per-element Add is done; a count of zero leaves the array empty.
            m_vertexPoints.Clear();
            m_vertexPoints.SetSizeExact(j);
            IwVector3d[] vertexPoints = m_vertexPoints.DataArray;
            for (i = 0; i < j; i++)
            {
                rDB.ReadIwVector3d(out point);
                vertexPoints[i] = point;

                if (bUseOldBBoxMethod)
                    m_bBox.AddPoint3d(point);
            }

            // read normals
            rDB.ReadInt(out j);
            m_normalVectors.Clear();
            m_normalVectors.SetSizeExact(j);
            IwVector3d[] normalVectors = m_normalVectors.DataArray;
            for (i = 0; i < j; i++)
            {
                rDB.ReadIwVector3d(out point);
                normalVectors[i] = point;
            }

            // read texture points
            rDB.ReadInt(out j);
            m_textureCoordinates.Clear();
            m_textureCoordinates.SetSizeExact(j);
            IwVector3d[] textureCoordinates = m_textureCoordinates.DataArray;
            for (i = 0; i < j; i++)
            {
                rDB.ReadIwVector3d(out point);
                textureCoordinates[i] = point;
            }

            // read polygon vertex indices
            rDB.ReadInt(out j);
            // Despite the local's name, this array holds one corner count per face; its size is
            // NumberOfFaces, and the sum of its entries should equal the length of the vertex
            // index list read next.
            m_faceVertexCounts.Clear();
            m_faceVertexCounts.SetSizeExact(j);
            int[] polygonVertexIndices = m_faceVertexCounts.DataArray;
            for (i = 0; i < j; i++)
            {
                rDB.ReadInt(out polygonVertexIndices[i]);
            }

            // read vertex indices
            rDB.ReadInt(out j);
            m_faceVertexIndicies.Clear();
            m_faceVertexIndicies.SetSizeExact(j);
            int[] vertexIndices = m_faceVertexIndicies.DataArray;
            for (i = 0; i < j; i++)
            {
                rDB.ReadInt(out vertexIndices[i]);
            }

            // read normal vertex indices
            rDB.ReadInt(out j);
            m_faceNormalIndicies.Clear();
            m_faceNormalIndicies.SetSizeExact(j);
            int[] normalIndices = m_faceNormalIndicies.DataArray;
            for (i = 0; i < j; i++)
            {
                rDB.ReadInt(out normalIndices[i]);
            }

            //Read Object/Material names
            rDB.ReadInt(out j);
            m_objectNames.Clear();
            for (i = 0; i < j; i++)
            {
                int id;
                rDB.ABReadString(out id, out sName);
                m_objectNames.Add(sName);
            }

            rDB.ReadInt(out j);
            m_objectFaceCounts.Clear();
            for (i = 0; i < j; i++)
            {
                int val;
                rDB.ReadInt(out val);
                m_objectFaceCounts.Add(val);
            }

            rDB.ReadInt(out j);
            m_materialNames.Clear();
            for (i = 0; i < j; i++)
            {
                int id;
                rDB.ABReadString(out id, out sName);
                m_materialNames.Add(sName);
            }

            //Read per-polygon material indices
            rDB.ReadInt(out j);
            m_faceMaterialIDs.Clear();
            m_faceMaterialIDs.SetSizeExact(j);
            int[] imats = m_faceMaterialIDs.DataArray;
            for (i = 0; i < j; i++)
            {
                rDB.ReadInt(out imats[i]);
            }

            //Read per-polygon face groups
            rDB.ReadInt(out j);
            m_faceSmoothingGroups.Clear();
            m_faceSmoothingGroups.SetSizeExact(j);
            int[] igroup = m_faceSmoothingGroups.DataArray;
            for (i = 0; i < j; i++)
            {
                rDB.ReadInt(out igroup[i]);
            }

            // read poly texture indices
            rDB.ReadInt(out j);
            m_faceTextureIndices.Clear();
            m_faceTextureIndices.SetSizeExact(j);
            int[] polyTextureIndices = m_faceTextureIndices.DataArray;
            for (i = 0; i < j; i++)
            {
                rDB.ReadInt(out polyTextureIndices[i]);
            }

            // read bit flags
            rDB.ReadInt(out j);
            m_faceBitFlags.Clear();
            m_faceBitFlags.SetSizeExact(j);
            ListNodeBitFlags[] bitFlags = m_faceBitFlags.DataArray;
            for (i = 0; i < j; i++)
            {
                int iFlags;
                rDB.ReadInt(out iFlags);
                bitFlags[i] = (ListNodeBitFlags)iFlags;
            }

            //Read Clusters
            rDB.ReadInt(out j);
            // The existing clusters and FaceClusterTable are cleared only when at least one
            // cluster is stored; with a count of zero they are left as they were.
            if (j > 0)
            {
                m_faceClusters.Clear();
                FaceClusterTable.Clear();
                for (i = 0; i < j; i++)
                {
                    bool bHasSurface;
                    rDB.ReadBoolean(out bHasSurface);

                    IwSurface surface = null;
                    if (bHasSurface)
                        IwBrepData.ReadSurfaceFromDB(
                            version,
                            attributes,
                            out surface,
                            rDB);

                    // Each cluster stores an optional surface followed by its face index array;
                    // every listed face is then mapped to the new cluster in FaceClusterTable.
                    var faces = rDB.ReadIntArray(false);

                    IwMeshFaceCluster newCluster = new IwMeshFaceCluster(this, faces, surface);
                    m_faceClusters.Add(newCluster);

                    foreach (var idx in faces)
                    {
                        FaceClusterTable.Add(idx, newCluster);
                    }
                }
            }

            //Read String Edges
            if (version == 2)
            {
                // String edges are stored as a flat run of ints taken three at a time. A triple
                // whose second and third values are below the vertex count becomes an IwStringEdge
                // on this mesh, and the buffer is emptied for the next triple.
                int nVertex = NumberOfVertices;
                rDB.ReadInt(out j);

                if (j > 0)
                {
                    IwTArray<int> stringEdge = new IwTArray<int>();
                    for(i=0; i<j; i++)
                    {
                        int v;
                        rDB.ReadInt(out v);
                        stringEdge.Add(v);
                        if(stringEdge.Size == 3)
                        {
                            if( stringEdge[1] < nVertex)
                            {
                                if(stringEdge[2] < nVertex)
                                {
                                    new IwStringEdge(this, stringEdge[0], stringEdge[1], stringEdge[2]);
                                    stringEdge.ReSet();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Four outcomes: an empty mesh gets a box around the origin alone; justUseVertices boxes
        /// every vertex; a forced recalculation (from the flag or the argument) boxes only vertices
        /// used by visible faces; otherwise the cached box is returned unchanged.
        /// </summary>
        public IwExtent3d GetOrCalculateBoundingBox(bool forceRecalc = false, bool justUseVertices = false)
        {
            if(this.m_vertexPoints.Size == 0)
            {
                m_bBox.Init();
                m_bBox.AddPoint3d(IwVector3d.Zero);
                return m_bBox;
            }

            if (justUseVertices)
            {
                m_bBox.Init();
                for (int i = 0; i < m_vertexPoints.Size; i++)
                {
                    IwVector3d vert = m_vertexPoints[i];
                    m_bBox.AddPoint3d(vert);
                }
                // Clearing the flag keeps the next unforced call on the cached box.
                m_forceBBoxRecalc = false;
            }
            else if (m_forceBBoxRecalc | forceRecalc)
            {
                // The set collects each vertex index used by at least one visible face; the
                // HashSet drops repeats shared between faces.
                HashSet<int> vertexParticipation = new HashSet<int>();
                IwTArray<int> vertexIndices = new IwTArray<int>();

                for (int i = 0; i < NumberOfFaces; i++)
                {
                    if (IsFaceVisible(i))
                    {
                        GetVertexIndicesOfFaceIndex(i, vertexIndices);
                        foreach (int vindex in vertexIndices)
                        {
                            bool notRedundant = vertexParticipation.Add(vindex);
                        }
                    }
                }
                
                m_bBox.Init();
                for (int i = 0; i < m_vertexPoints.Size; i++)
                {
                    // A mesh with no faces boxes every vertex. If faces exist but none is visible,
                    // nothing is added and the box stays as Init left it. Example: four vertices
                    // and one visible face on 0, 1 and 2 leave vertex 3 outside the box.
                    if(NumberOfFaces <= 0 || vertexParticipation.Contains(i))
                    { 
                        IwVector3d vert = m_vertexPoints[i];
                        m_bBox.AddPoint3d(vert);
                    }
                }
                m_forceBBoxRecalc = false;
            }

            return m_bBox;
        }

        /// <summary>
        /// Each vertex index from 0 up to NumberOfVertices − 1 is wrapped in a new IwMeshVertex
        /// bound to this mesh.
        /// </summary>
        public IwTArray<IwMeshVertex> GetVertices()
        {
            IwTArray<IwMeshVertex> result = new IwTArray<IwMeshVertex>();
            for(int i=0; i<NumberOfVertices; i++)
            {
                result.Add(new IwMeshVertex(this, i));
            }
            return result;
        }

        public IwPolyBrep CreatePolyBrepFromMesh(bool skipNormalsAndTextures = false)
        {
            // The tolerance is the box diagonal times 1e-8; for example, a diagonal of 100 gives
            // 1e-6. The first IwPolyBrep only carries that tolerance and is replaced by the result
            // of CreateUsingWavefrontObjFormat.
            IwExtent3d bbox = GetOrCalculateBoundingBox(forceRecalc: true, justUseVertices: false);
            IwPolyBrep result = new IwPolyBrep(bbox.DiagonalVector.Length() * 0.000001 / 100.0);

            // The mesh stores zero-based indices, so each one is raised by one to the OBJ
            // numbering that the IwPolyBrep builder receives; vertex index 0 is passed as 1.
            IwTArray<int> vertexIndices = new IwTArray<int>(m_faceVertexIndicies);
            for (int i = 0; i < vertexIndices.Size; i++)
            {
                vertexIndices[i]++;
            }

            // When skipNormalsAndTextures is set, null is passed for both normal and texture
            // indices.
            IwTArray<int> normalIndices = null;
            if (!skipNormalsAndTextures)
            {
                normalIndices = new IwTArray<int>(m_faceNormalIndicies);
                for (int i = 0; i < normalIndices.Size; i++)
                {
                    normalIndices[i]++;
                }
            }

            IwTArray<int> textureIndices = null;
            if (!skipNormalsAndTextures)
            {
                textureIndices = new IwTArray<int>(m_faceTextureIndices);
                for (int i = 0; i < textureIndices.Size; i++)
                {
                    textureIndices[i]++;
                }
            }

            // This resizes the mesh's own material array so that it has one entry per face before
            // it is handed over.
            m_faceMaterialIDs.SetSize(m_faceVertexCounts.Size);

            result = IwPolyBrep.CreateUsingWavefrontObjFormat(result.Tolerance,
                m_objectNames, m_objectFaceCounts, 
                m_materialNames,
                m_vertexPoints,
                m_textureCoordinates, m_normalVectors,
                m_faceVertexCounts, m_faceMaterialIDs, m_faceSmoothingGroups,
                vertexIndices, textureIndices, normalIndices);

            int numSews;
            int totalPasses;
            // The sew counts returned through numSews and totalPasses are not used further.
            result.Sew(result.Tolerance, 
                true, 
                false,
                false,
                out numSews,
                out totalPasses
                );
               
            return result;
        }

        #region testing

        /// <summary>
        /// The caller's arrays become the mesh's storage by assignment; IwTArray is a reference
        /// type, since null can be assigned to one. The decrements and SetSize calls below
        /// therefore change the caller's arrays as well, and they hold zero-based indices
        /// afterwards.
        /// </summary>
        public static IwMesh CreateUsingWavefrontObjFormat(
            double relativeTolerance,    // used to compute vertex snap tolerance
            IwTArray<string> objectNames,
            IwTArray<int> objectFaceCounts,
            IwTArray<string> materialNames,
            IwTArray<IwVector3d> vertexPoints,              
            IwTArray<IwVector3d> textureCoordinates,        
            IwTArray<IwVector3d> normalVectors,
            IwTArray<int> faceVertexCounts,                  
            IwTArray<int> faceMaterialIDs,                   
            IwTArray<int> faceSmoothingGroups,
            IwTArray<int> faceVertexIndicies,                
            IwTArray<int> faceTextureIndices,                
            IwTArray<int> faceNormalIndicies)
        {
            IwMesh mesh = new IwMesh();

            mesh.m_objectNames = objectNames;
            mesh.m_objectFaceCounts = objectFaceCounts;
            mesh.m_materialNames = materialNames;
            mesh.m_vertexPoints = vertexPoints;
            mesh.m_textureCoordinates = textureCoordinates;
            mesh.m_faceVertexCounts = faceVertexCounts;
            mesh.m_faceMaterialIDs = faceMaterialIDs;
            mesh.m_faceSmoothingGroups = faceSmoothingGroups;
            mesh.m_faceVertexIndicies = faceVertexIndicies;
            mesh.m_faceTextureIndices = faceTextureIndices;
            mesh.m_faceNormalIndicies = faceNormalIndicies;
            mesh.m_normalVectors = normalVectors;

            // faces
            int nFaces = faceVertexCounts.Size;
            // Every face starts with NoBits, so each face has exactly one flag entry.
            for (int i = 0; i < nFaces; i++)
                mesh.m_faceBitFlags.Add(ListNodeBitFlags.NoBits);

            // vertex indices
            int nVertexIndices = faceVertexIndicies.Size;
            // The indices come in one-based, as in OBJ, and are stored zero-based; a face written
            // "1 2 3" ends up as 0, 1 and 2.
            for (int i = 0; i < nVertexIndices; i++)
                mesh.m_faceVertexIndicies[i]--;

            int nTextureIndices = faceTextureIndices.Size;
            for (int i = 0; i < nTextureIndices; i++)
                mesh.m_faceTextureIndices[i]--;

            int nNormalIndices = faceNormalIndicies.Size;
            for (int i = 0; i < nNormalIndices; i++)
                mesh.m_faceNormalIndicies[i]--;

            // Material and smoothing arrays are sized to the face count so that every face has an
            // entry. These are the mesh's arrays too, because they were assigned above.
            faceMaterialIDs.SetSize(mesh.m_faceVertexCounts.Size);
            faceSmoothingGroups.SetSize(mesh.m_faceVertexCounts.Size);

            return mesh;
        }

        /// <summary>
        /// The file name, or the memory stream when the name is null, supplies the OBJ data. A
        /// material file is read only when a name is given. Mismatched index arrays are dropped
        /// before the mesh is built; normals are computed when the file had none.
        /// </summary>
        public static void ReadFromWavefrontObjFile(
            string cInputFileName,
            double relativeTolerance,    // used to compute vertex snap tolerance
            bool triangulate,
            out IwMesh newMesh,
            IwTArray<IwMaterialDefinition> materials,
            MemoryStream memStream = null
            )
        {
            CultureInfo tempCulture;
            tempCulture = Thread.CurrentThread.CurrentCulture;
            // The thread's culture is switched to en-US while parsing, presumably so that number
            // text parses with '.' decimals; the finally block restores it even when parsing
            // throws. Only the current thread is affected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                // With neither a file name nor a stream, the assertion fires and an empty mesh is
                // returned, so the out parameter is always set.
                if (cInputFileName == null && memStream == null)
                {
                    IwAssert.Fails();
                    newMesh = new IwMesh();
                    return;
                }
                
                IwTArray<string> objectNames = new IwTArray<string>();
                IwTArray<int> objectFaceCounts = new IwTArray<int>();
                IwTArray<string> materialNames = new IwTArray<string>();

                IwTArray<IwVector3d> vertexPoints = new IwTArray<IwVector3d>();               // vertex coordinates x,y,z
                IwTArray<IwVector3d> textureCoordinates = new IwTArray<IwVector3d>();         // texture coordinates
                IwTArray<IwVector3d> normalVectors = new IwTArray<IwVector3d>();              // normal coordinates

                IwTArray<int> faceVertexCounts = new IwTArray<int>();                  // per polygon vertex counts (poly rep)
                IwTArray<int> faceMaterialIDs = new IwTArray<int>();                   // material id per polygon
                IwTArray<int> faceSmoothingGroups = new IwTArray<int>();               // poly smoothing id
                IwTArray<int> faceVertexIndicies = new IwTArray<int>();                // per poly vertex indices (poly rep)
                IwTArray<int> faceTextureIndices = new IwTArray<int>();                // per polygon texture indices
                IwTArray<int> faceNormalIndicies = new IwTArray<int>();                // per poly vertex normal indices

                string materialFileName;
                IwPolyBrep.ReadDataFromWavefrontOBJFile(
                    cInputFileName,
                    out materialFileName,
                    objectNames,
                    objectFaceCounts,
                    materialNames,
                    vertexPoints,
                    textureCoordinates,
                    normalVectors,
                    faceVertexCounts,
                    faceMaterialIDs,
                    faceSmoothingGroups,
                    faceVertexIndicies,
                    faceTextureIndices,
                    faceNormalIndicies,
                    memStream);

                if (cInputFileName != null)
                {
                    // The MTL path joins the OBJ file's directory and the material file name with
                    // a backslash separator.
                    IwPolyBrep.ReadDataFromWavefrontMTLFile(
                        Path.GetDirectoryName(cInputFileName) + @"\" + materialFileName,
                        materialNames,
                        materials); 
                }

                // Normal and texture indices are kept only when there is one per face corner. For
                // example, 12 vertex indices with 8 normal indices empties the normal list, and
                // normals are then computed at the end.
                if (faceNormalIndicies.Size != faceVertexIndicies.Size)
                    faceNormalIndicies.ReSet();

                if (faceTextureIndices.Size != faceVertexIndicies.Size)
                    faceTextureIndices.ReSet();

                // A material list made of a single null name is treated as no materials at all.
                if(materialNames.Size==1)
                {
                    if(materialNames[0] == null)
                    {
                        materialNames.ReSet();
                    }
                }

                IwMesh mesh = IwMesh.CreateUsingWavefrontObjFormat(relativeTolerance,
                    objectNames,
                    objectFaceCounts,
                    materialNames,
                    vertexPoints,
                    textureCoordinates, normalVectors,
                    faceVertexCounts, faceMaterialIDs, faceSmoothingGroups,
                    faceVertexIndicies, faceTextureIndices, faceNormalIndicies);

                if (triangulate)
                {
                    mesh.TriangulateMeshWithTessellator();
                }

                // The size is checked after CreateUsingWavefrontObjFormat; decrementing does not
                // change it, so an empty list still means the file gave no usable normals.
                if(faceNormalIndicies.Size == 0)
                {
                    mesh.ComputeNormals(20d);
                }

                newMesh = mesh;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = tempCulture;
            }
        }

        /// <summary>
        /// Reads a Stanford PLY file (ascii, binary_little_endian or binary_big_endian): the
        /// vertex element's x, y, z (and nx, ny, nz when all three are present) and the face
        /// element's vertex index list. Other elements and properties are read past. Faces keep
        /// their vertex counts unless triangulate is set; without normals in the file, normals
        /// are computed as the OBJ reader does.
        /// </summary>
        public static void ReadFromStanfordPLYFile(
            string cInputFileName,
            double relativeTolerance,    // used to compute vertex snap tolerance
            bool triangulate,
            out IwMesh newMesh)
        {
            using FileStream stream = new FileStream(cInputFileName, FileMode.Open, FileAccess.Read);
            // The header is ASCII, one line at a time, up to and including "end_header".
            List<string> header = new List<string>();
            // Bytes are read one at a time so that the stream stops exactly after the end_header
            // line, where a binary body begins. Each byte becomes one char, and Trim removes a
            // trailing '\r'.
            StringBuilder line = new StringBuilder();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new InvalidDataException("PLY header has no end_header: " + cInputFileName);
                if (b == '\n')
                {
                    string text = line.ToString().Trim();
                    line.Clear();
                    header.Add(text);
                    if (text == "end_header")
                        break;
                }
                else
                    line.Append((char)b);
            }
            // The first header line must be exactly "ply".
            if (header.Count == 0 || header[0] != "ply")
                throw new InvalidDataException("Not a PLY file: " + cInputFileName);

            string format = null;
            // Each element: name, count, and its properties (name, type, list count type or null).
            List<(string name, int count, List<(string name, string type, string countType)> props)> elements =
                new List<(string, int, List<(string, string, string)>)>();
            // Recognised lines are "format kind ...", "element name count", "property type name"
            // and "property list countType itemType name"; the list form is stored as (name,
            // itemType, countType). For example, "property list uchar int vertex_indices" gives
            // (vertex_indices, int, uchar). Comment lines and other lines are ignored.
            foreach (string text in header)
            {
                string[] words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0] == "format" && words.Length > 1)
                    format = words[1];
                else if (words[0] == "element" && words.Length > 2)
                    elements.Add((words[1], int.Parse(words[2], CultureInfo.InvariantCulture), new List<(string, string, string)>()));
                else if (words[0] == "property" && elements.Count > 0)
                {
                    if (words[1] == "list" && words.Length > 4)
                        elements[elements.Count - 1].props.Add((words[4], words[3], words[2]));
                    else if (words.Length > 2)
                        elements[elements.Count - 1].props.Add((words[2], words[1], null));
                }
            }
            // A header with no format line leaves format null, and the check rejects it.
            if (format != "ascii" && format != "binary_little_endian" && format != "binary_big_endian")
                throw new InvalidDataException("Unsupported PLY format " + format + ": " + cInputFileName);

            // The body holds elements in header order and, within each item, properties in
            // declared order. Every property is read, even unused ones, so that the stream stays
            // aligned with the next value.
            PlyValueReader reader = new PlyValueReader(stream, format);
            IwTArray<IwVector3d> vertexPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> normalVectors = new IwTArray<IwVector3d>();
            IwTArray<int> faceVertexCounts = new IwTArray<int>();
            IwTArray<int> faceVertexIndicies = new IwTArray<int>();
            IwTArray<int> faceNormalIndicies = new IwTArray<int>();
            foreach (var element in elements)
            {
                // Normals are taken only for the vertex element, and only when nx, ny and nz are
                // all declared.
                bool hasNormals = element.name == "vertex" &&
                    element.props.Exists(p => p.name == "nx") && element.props.Exists(p => p.name == "ny") && element.props.Exists(p => p.name == "nz");
                for (int i = 0; i < element.count; i++)
                {
                    double x = 0, y = 0, z = 0, nx = 0, ny = 0, nz = 0;
                    foreach (var prop in element.props)
                    {
                        if (prop.countType != null)
                        {
                            // A list property is a count followed by that many items. Only face
                            // vertex lists are kept, raised to one-based indices; the list "3 0 1
                            // 2" adds a count of 3 and the indices 1, 2 and 3. Other lists are
                            // read and dropped.
                            int n = (int)reader.Read(prop.countType);
                            bool isFaceList = element.name == "face" && (prop.name == "vertex_indices" || prop.name == "vertex_index");
                            for (int k = 0; k < n; k++)
                            {
                                int index = (int)reader.Read(prop.type);
                                if (isFaceList)
                                    faceVertexIndicies.Add(index + 1);    // one-based, as CreateUsingWavefrontObjFormat takes them
                            }
                            if (isFaceList)
                                faceVertexCounts.Add(n);
                            continue;
                        }
                        // Scalar properties with names other than the six coordinates are read so
                        // that the stream advances, then ignored.
                        double value = reader.Read(prop.type);
                        switch (prop.name)
                        {
                            case "x": x = value; break;
                            case "y": y = value; break;
                            case "z": z = value; break;
                            case "nx": nx = value; break;
                            case "ny": ny = value; break;
                            case "nz": nz = value; break;
                        }
                    }
                    // Only the vertex element produces points; values gathered for other elements
                    // are discarded.
                    if (element.name == "vertex")
                    {
                        vertexPoints.Add(new IwVector3d(x, y, z));
                        if (hasNormals)
                            normalVectors.Add(new IwVector3d(nx, ny, nz));
                    }
                }
            }

            // Normals in a PLY file are per vertex, so each face corner takes its vertex's normal.
            if (normalVectors.Size == vertexPoints.Size && normalVectors.Size > 0)
            {
                foreach (int index in faceVertexIndicies)
                    faceNormalIndicies.Add(index);
            }
            else
                normalVectors.ReSet();

            // Every face gets material 0 and smoothing group 0, so both arrays match the face
            // count.
            IwTArray<int> faceMaterialIDs = new IwTArray<int>();
            IwTArray<int> faceSmoothingGroups = new IwTArray<int>();
            for (int i = 0; i < faceVertexCounts.Size; i++)
            {
                faceMaterialIDs.Add(0);
                faceSmoothingGroups.Add(0);
            }

            // PLY carries no object names, materials or texture coordinates, so empty arrays stand
            // in for them.
            IwMesh mesh = IwMesh.CreateUsingWavefrontObjFormat(relativeTolerance,
                new IwTArray<string>(),
                new IwTArray<int>(),
                new IwTArray<string>(),
                vertexPoints,
                new IwTArray<IwVector3d>(), normalVectors,
                faceVertexCounts, faceMaterialIDs, faceSmoothingGroups,
                faceVertexIndicies, new IwTArray<int>(), faceNormalIndicies);

            if (triangulate)
            {
                mesh.TriangulateMeshWithTessellator();
            }

            if (faceNormalIndicies.Size == 0)
            {
                mesh.ComputeNormals(20d);
            }

            newMesh = mesh;
        }

        /// <summary>
        /// Reads the scalar values of a PLY body, as text words or as binary numbers of the
        /// header's types in the file's byte order.
        /// </summary>
        private sealed class PlyValueReader
        {
            /// <summary>
            /// The stream is shared with the header reader, so values start right after end_header.
            /// </summary>
            private readonly Stream m_stream;
            private readonly bool m_ascii;
            private readonly bool m_bigEndian;
            /// <summary>
            /// One 8-byte buffer is reused by every Fill call; its contents are valid only until
            /// the next read, so each value is converted immediately.
            /// </summary>
            private readonly byte[] m_buffer = new byte[8];

            public PlyValueReader(Stream stream, string format)
            {
                m_stream = stream;
                m_ascii = format == "ascii";
                m_bigEndian = format == "binary_big_endian";
            }

            /// <summary>
            /// In ASCII mode every value is parsed as a double whatever its declared type. In
            /// binary mode the type fixes how many bytes are read and how they are decoded. All
            /// results are widened to double; uint32 values fit exactly.
            /// </summary>
            public double Read(string type)
            {
                if (m_ascii)
                    return double.Parse(NextWord(), CultureInfo.InvariantCulture);
                switch (type)
                {
                    case "char": case "int8": return (sbyte)Fill(1)[0];
                    case "uchar": case "uint8": return Fill(1)[0];
                    case "short": case "int16": return BitConverter.ToInt16(Fill(2), 0);
                    case "ushort": case "uint16": return BitConverter.ToUInt16(Fill(2), 0);
                    case "int": case "int32": return BitConverter.ToInt32(Fill(4), 0);
                    case "uint": case "uint32": return BitConverter.ToUInt32(Fill(4), 0);
                    case "float": case "float32": return BitConverter.ToSingle(Fill(4), 0);
                    case "double": case "float64": return BitConverter.ToDouble(Fill(8), 0);
                    default: throw new InvalidDataException("Unknown PLY property type " + type);
                }
            }

            private byte[] Fill(int size)
            {
                // A read that returns fewer bytes than asked for ends the body with
                // EndOfStreamException.
                if (m_stream.Read(m_buffer, 0, size) != size)
                    throw new EndOfStreamException("PLY body ends early.");
                // BitConverter reads the machine's byte order, so a body in the other order is
                // turned round first.
                if (size > 1 && m_bigEndian == BitConverter.IsLittleEndian)
                    Array.Reverse(m_buffer, 0, size);
                // Example: the big-endian bytes 00 00 00 05 are reversed to 05 00 00 00 on a
                // little-endian machine, which BitConverter then reads as 5.
                return m_buffer;
            }

            /// <summary>
            /// Leading whitespace is skipped, then bytes are gathered until whitespace or end of
            /// stream. An empty word means the body ran out.
            /// </summary>
            private string NextWord()
            {
                StringBuilder word = new StringBuilder();
                int b;
                while ((b = m_stream.ReadByte()) >= 0 && char.IsWhiteSpace((char)b)) { }
                while (b >= 0 && !char.IsWhiteSpace((char)b))
                {
                    word.Append((char)b);
                    b = m_stream.ReadByte();
                }
                if (word.Length == 0)
                    throw new EndOfStreamException("PLY body ends early.");
                return word.ToString();
            }
        }

#endregion

        #endregion

        #region Adjacencies

        /// <summary>
        /// Disposing and nulling the table makes the next SetupFaceVertexStarts rebuild it. This
        /// must follow any change to face counts, since the table is never rebuilt while it exists.
        /// </summary>
        public void CleanupFaceVertexStarts()
        {
            if (m_faceVertexStarts != null)
            {
                m_faceVertexStarts.Dispose();
                m_faceVertexStarts = null;
            }
        }
        /// <summary>
        /// The table is a running sum of corner counts: counts 3, 4 and 3 give starts 0, 3 and 7.
        /// It is built only when absent.
        /// </summary>
        public void SetupFaceVertexStarts()
        {
            if (m_faceVertexStarts == null)
            {
                m_faceVertexStarts = new IwTArray<int>(NumberOfFaces);
                this.m_faceVertexStarts.SetSizeExact(NumberOfFaces);

                int start = 0;
                for (int i = 0; i < NumberOfFaces; i++)
                {
                    m_faceVertexStarts[i] = start;
                    start += m_faceVertexCounts[i];
                }
            }
        }

        #endregion

        #region Overhead Data Gets

        public int NumberOfFaces
        {
            get
            {
                return this.m_faceVertexCounts.Size;
            }
        }

        public int NumberOfVertices
        {
            get
            {
                return this.m_vertexPoints.Size;
        
            }
        }

        /// <summary>
        /// Ids are one-based, so id 1 wraps index 0; the same holds for faces below.
        /// </summary>
        public IwMeshVertex GetVertexFromID(int id)
        {
            return new IwMeshVertex(this, id - 1);
        }

        public IwMeshFace GetFaceFromID(int id)
        {
            return new IwMeshFace(this, id - 1);
        }

        /// <summary>
        /// Ids are one-based, so an id equal to the count is still accepted. Elements that are
        /// neither faces nor vertices are invalid.
        /// </summary>
        public bool IsUniqueIDValid(IIdentifiable element)
        {
            bool bValid;

            if (element is IwMeshFace)
            {
                bValid = element.UniqueId <= NumberOfFaces;
            }

            else if (element is IwMeshVertex)
            {
                bValid = element.UniqueId <= NumberOfVertices;
            }
            else
                bValid = false;

            return bValid;
        }
        #endregion

        #region Transformation

        /// <summary>
        /// An empty mesh returns before any notification is sent. Otherwise the edit is wrapped in
        /// pre- and post-edit notifications, and clusters are transformed after vertices and
        /// normals.
        /// </summary>
        public void Transform(
            IwAxis2Placement transform,
            IwVector3d? scale)
        {
            if (m_vertexPoints.Size == 0)
                return;

            Notify(IwNotifyOperation.PreEditNotification, null, null);

            int nP = Environment.ProcessorCount;
            // Ranges hold about size/processors items, at least 1: 10 vertices on 4 processors
            // gives ranges of 2. Each index belongs to one range only, so the parallel writes
            // never overlap.
            Parallel.ForEach(Partitioner.Create(0, m_vertexPoints.Size, Math.Max(1, m_vertexPoints.Size / nP)), range =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // IwVector3d is a value type (it is used as IwVector3d?), so v is a local copy
                    // and must be written back after it is changed.
                    IwVector3d v = this.m_vertexPoints[i];
                    if (scale != null)
                        v.Transform(scale.Value);

                    v.Transform(transform);
                    this.m_vertexPoints[i] = (v);
                }
            });

            if (m_normalVectors.Size > 0)
            {
                Parallel.ForEach(Partitioner.Create(0, m_normalVectors.Size, Math.Max(1, m_normalVectors.Size / nP)), range =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        IwVector3d v = this.m_normalVectors[i];
                        if (scale != null)
                            v.Transform(scale.Value);

                        // Normals get the scale and then only Rotate, so the placement's
                        // translation does not move them.
                        v.Rotate(transform);
                        this.m_normalVectors[i] = (v);
                    }
                });
            }

            this.TransformClusters(transform, scale);

            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        public void TransformClusters(
            IwAxis2Placement transform, 
            IwVector3d? scale)
        {
            // Every cluster that has a surface transforms it with the same placement and scale;
            // clusters without a surface are skipped.
            if (transform.IsScaling)
            {
                IwVector3d scaleVector = transform.Origin;
                foreach (IwMeshFaceCluster cluster in this.FaceClusters)
                {
                    if (cluster.Surface != null)
                        cluster.Surface.Transform(transform, scale);
                }
            }
            else
            {
                foreach (IwMeshFaceCluster cluster in this.FaceClusters)
                {
                    if (cluster.Surface != null)
                        cluster.Surface.Transform(transform, scale);
                }
            }
        }
        #endregion

        #region Geometry

        public void SetVertexIndicesOfFaceIndex(int faceIndex, IwTArray<int> newIndices)
        {
            if (m_faceVertexStarts == null)
                SetupFaceVertexStarts();

            // Example: with starts 0, 3 and 7, face 1 holding four corners writes positions 3 to
            // 6. A size mismatch fires the assertion, but the copy still runs.
            int nStart = m_faceVertexStarts[faceIndex];
            int nPolyVertexCount = m_faceVertexCounts[faceIndex];

            if (newIndices.Size != nPolyVertexCount)
                IwAssert.Fails();

            int end = nStart + nPolyVertexCount;

            int j = 0;
            for (int i = nStart; i < end; i++)
            {
                m_faceVertexIndicies[i] = newIndices[j++];
            }
        }

        public void GetVertexIndicesOfFaceIndex(int faceIndex, IwTArray<int> result)
        {
            // The result is emptied first, so a face index beyond the start table returns an empty
            // list.
            result.ReSet();
            
            if (m_faceVertexStarts == null)
                SetupFaceVertexStarts();

            if(faceIndex >= m_faceVertexStarts.Size)
            {
                return;
            }

            int nStart = m_faceVertexStarts[faceIndex];
            int nPolyVertexCount = m_faceVertexCounts[faceIndex];
            int end = nStart + nPolyVertexCount;

            result.SetSize(nPolyVertexCount);
            int[] resultData = result.DataArray;  
            // Copying from the raw arrays avoids per-element indexer calls.
            int[] dataArray = m_faceVertexIndicies.DataArray;
            int j = 0;
            for (int i = nStart; i < end; i++)
                resultData[j++] = dataArray[i];
        }

        public void SetNormalIndicesOfFaceIndex(int faceIndex, IwTArray<int> newIndices)
        { 
            if (m_faceVertexStarts == null)
                SetupFaceVertexStarts();

            // With no normal indices stored this does nothing. Otherwise normal indices share the
            // vertex-index layout, so the same face start and count apply.
            if (m_faceNormalIndicies.Size == 0)
                return;

            int nStart = m_faceVertexStarts[faceIndex];
            int nPolyVertexCount = m_faceVertexCounts[faceIndex];

            if (newIndices.Size != nPolyVertexCount)
                IwAssert.Fails();

            int end = nStart + nPolyVertexCount;

            int j = 0;
            for (int i = nStart; i < end; i++)
            {
                m_faceNormalIndicies[i] = newIndices[j++];
            }
        }

        public void GetNormalIndicesOfFaceIndex(int faceIndex, IwTArray<int> result)
        {
            result.ReSet();

            // A mesh without normal indices yields an empty result.
            if (m_faceNormalIndicies.Size == 0)
                return;

            if (m_faceVertexStarts == null)
                SetupFaceVertexStarts();
                    
            int nStart = m_faceVertexStarts[faceIndex];
            int nPolyVertexCount = m_faceVertexCounts[faceIndex];
            int end = nStart + nPolyVertexCount;

            result.SetSize(nPolyVertexCount);
            int[] resultData = result.DataArray;
            int j = 0;
            for (int i = nStart; i < end; i++)
                resultData[j++] = m_faceNormalIndicies[i];
        }

        #endregion

        #region Flip Normals

        /// <summary>
        /// Each face's corner order is reversed, so 0, 1, 2 becomes 2, 1, 0. AddToStart builds the
        /// reversed list, which is then copied back. Normal indices are not reordered;
        /// ComputeNormals runs afterwards.
        /// </summary>
        public void FlipAllFaceNormals()
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            int numPolys = this.NumberOfFaces;
            IwTArray<int> polyVerts = this.FaceVertexCounts;
            IwTArray<int> vertexIndicies = this.FaceVertexIndicies;
            for(int i=0; i<numPolys; i++)
            {
                int numVerts = polyVerts[i];
                int start = this.FaceVertexStarts[i];

                IwTArray<int> tempIndicies = new IwTArray<int>();
                for(int j=0; j<numVerts; j++)
                {
                    tempIndicies.AddToStart(vertexIndicies[start + j]);
                }

                for(int j=numVerts-1; j>=0; j--)
                {
                    vertexIndicies[start + j] = tempIndicies[j];
                }
            }

            this.ComputeNormals(20d);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// The corner list is reversed in place face by face. Faces of two or fewer corners are
        /// skipped, but start still moves past them. Counts 3, 2 and 4 reverse positions 0–2, skip
        /// 3–4, then reverse 5–8.
        /// </summary>
        public void SimpleFlipFaceNormals()
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            int start = 0;
            int end = 0;
            int size = this.m_faceVertexCounts.Size;
            for (int i=0; i<size; i++)
            {
                int numVerts = this.m_faceVertexCounts[i];
                if (numVerts > 2)
                {
                    end = start + numVerts - 1;
                    this.m_faceVertexIndicies.ReverseArray(start, end+1);
                    start = end+1;
                }
                else
                    start += numVerts;
            }

            this.ComputeNormals(20d);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        public void SimpleFlipSpecifiedFaceNormals(IwTArray<int> faceIndices)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            HashSet<int> map = new HashSet<int>();
            foreach (var idx in faceIndices)
            {
                // Face indices arrive one-based and are lowered to match the loop's zero-based i;
                // face 3 becomes index 2. Duplicates collapse in the set.
                bool add = map.Add(idx - 1); //We want the BRep functionality but operate on index based approach.
            }

            int start = 0;
            int end = 0;
            int size = this.m_faceVertexCounts.Size;
            for (int i = 0; i < size; i++)
            {
                int numVerts = this.m_faceVertexCounts[i];
                if (numVerts > 2)
                {
                    end = start + numVerts - 1;
                    if(map.Contains(i))
                        this.m_faceVertexIndicies.ReverseArray(start, end+1);
                    start = end + 1;
                }
                else
                    start += numVerts;
            }

            this.ComputeNormals(20d);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        #endregion

        #region Rings Around Vertex

        /// <summary>
        /// A depth-first walk with an explicit stack of vertices and their running distances
        /// gathers vertices reachable along edges within maxDistance. Each vertex keeps the
        /// distance of the path that first reached it, which is not updated later. The start vertex
        /// is not entered at first, so it appears only if a neighbour's path leads back to it.
        /// </summary>
        public Dictionary<int, double> GetRingsAroundVertices(int vert, double currentDist, double maxDistance)
        {
            Dictionary<int, double> dist = new Dictionary<int, double>();
            IwTArray<int> edges = new IwTArray<int>();
            IwTArray<int> stack = new IwTArray<int>();
            IwTArray<double> distStack = new IwTArray<double>();

            stack.Add(vert);
            distStack.Add(currentDist);

            while(stack.Size > 0)
            {
                int vertIndex = stack.LastElement;
                IwVector3d vertPoint = VertexPoints[vertIndex];

                stack.RemoveLast();
                double rootDist = distStack.LastElement;
                distStack.RemoveLast();

                GetEdgeIndicesOfVertexIndex(vertIndex, edges);
                foreach(int i in edges)
                {
                    IwMeshEdge edge = MeshEdges[i];
                    int otherVertex = edge.endVertex;
                    IwVector3d otherVertPoint = VertexPoints[otherVertex];
                    double distToOtherVert = otherVertPoint.DistanceBetween(vertPoint) + rootDist;
                    // Only strictly smaller distances count. Example: with maxDistance 5, a
                    // neighbour 2 away is recorded as 2; its neighbour 4 further on totals 6 and
                    // is skipped.
                    if(distToOtherVert < maxDistance)
                    {
                        if(!dist.ContainsKey(otherVertex))
                        {
                            dist.Add(otherVertex, distToOtherVert);
                            stack.Add(otherVertex);
                            distStack.Add(distToOtherVert);
                        }
                    }

                    // When the clockwise edge is lamina, its start vertex is also tried under the
                    // same distance rule and the same first-visit check.
                    IwMeshEdge cwEdge = edge.GetCWEdge(this);
                    if(cwEdge.IsLamina())
                    {
                        otherVertex = cwEdge.startVertex;
                        if (!dist.ContainsKey(otherVertex))
                        {
                            otherVertPoint = VertexPoints[otherVertex];
                            distToOtherVert = otherVertPoint.DistanceBetween(vertPoint) + rootDist;
                            if (distToOtherVert < maxDistance)
                            {
                                dist.Add(otherVertex, distToOtherVert);
                                stack.Add(otherVertex);
                                distStack.Add(distToOtherVert);
                            }
                        }
                    }

                }
            }
            return dist;
        }

        #endregion
    }
}
