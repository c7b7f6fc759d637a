/*
 * Turns mesh text in the Wavefront layout into polygon solids. Three static readers walk the text
 * one line at a time and fill parallel arrays supplied by the caller: one reader gives flat
 * arrays, one splits faces by material, and one splits them into a plain polygon bucket and a
 * subdivision bucket. Each reader clears its outputs first and tracks a running face count and a
 * current material index as it goes. ReadManyFromWavefrontObjFile and ReadFromWavefrontObjFile are
 * the entry points. They switch the thread culture to en-US, run the flat reader into fresh local
 * arrays, pass those arrays to the creation routines, and restore the culture in a finally block.
 */
namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep : Core.IwListOwner, System.Runtime.Serialization.ISerializable, Core.IIdentifiableContainer, System.IDisposable
    {
        /// <summary>
        /// Reads one mesh text file, or the memory stream when no file name is given, into flat
        /// parallel arrays. Each face adds one entry to faceVertexCounts and faceMaterialIDs, and
        /// its indices are appended end to end to the index arrays. Edge and vertex weight
        /// dictionaries are filled only when supplied.
        /// </summary>
        public static void ReadDataFromWavefrontOBJFile(string cInputFileName, out string materialLibraryName, Core.IwTArray<string> objectNames, Core.IwTArray<int> objectFaceCounts, Core.IwTArray<string> materialNames, Core.IwTArray<Core.IwVector3d> vertexPoints, Core.IwTArray<Core.IwVector3d> textureCoordinates, Core.IwTArray<Core.IwVector3d> normalVectors, Core.IwTArray<int> faceVertexCounts, Core.IwTArray<int> faceMaterialIDs, Core.IwTArray<int> faceSmoothingGroups, Core.IwTArray<int> faceVertexIndicies, Core.IwTArray<int> faceTextureIndices, Core.IwTArray<int> faceNormalIndicies, System.IO.MemoryStream memStream = null, System.Collections.Generic.Dictionary<Core.IwIntPair, double> edgeWeights = null, System.Collections.Generic.Dictionary<int, double> vertexWeights = null)
        {
            // materialLibraryName is an out parameter, so it has to be set before the early return
            // below. It stays null unless an mtllib line is read.
            materialLibraryName = null;
            // At least one source is required. A file name, when given, takes precedence over the
            // stream.
            if (cInputFileName == null) {
                if (memStream == null) {
                    // With neither source given, the assert fires and the method returns. Every
                    // output array is then left exactly as the caller passed it, because the
                    // clearing below has not run yet.
                    Core.IwAssert.Fails();
                    return;
                }
            }
            // All outputs are cleared first, so arrays passed in from an earlier read do not mix
            // with this one.
            objectNames.ReSet();
            objectFaceCounts.ReSet();
            materialNames.ReSet();
            vertexPoints.ReSet();
            textureCoordinates.ReSet();
            normalVectors.ReSet();
            faceVertexCounts.ReSet();
            faceMaterialIDs.ReSet();
            faceSmoothingGroups.ReSet();
            faceVertexIndicies.ReSet();
            faceTextureIndices.ReSet();
            faceNormalIndicies.ReSet();
            // Scratch arrays that ParseFaceIndices fills for one face at a time. Their contents
            // are appended to the flat outputs, and the same three arrays are passed again for the
            // next face.
            Core.IwTArray<int> cfaceVertexIndices = new Core.IwTArray<int>();
            Core.IwTArray<int> cfaceTextureIndices = new Core.IwTArray<int>();
            Core.IwTArray<int> cfaceNormalIndices = new Core.IwTArray<int>();
            System.IO.StreamReader readStream;
            if (cInputFileName != null) {
                // The file is opened only for reading. The reader is closed in the finally block,
                // which also closes the stream under it and releases the file.
                readStream = new System.IO.StreamReader(System.IO.File.OpenRead(cInputFileName));
            }
            else {
                // With no file name, the caller's stream is read from its current position until
                // ReadLine reports the end.
                readStream = new System.IO.StreamReader(memStream);
            }
            Core.IwVector3d vertex;
            // One vector is parsed by FromString for every v, vn and vt line and then added to the
            // matching output array.
            vertex = new Core.IwVector3d();
            string line = null;
            // faceCount counts the faces since the last recorded object boundary. It is reset at
            // each o line that follows faces, and its final value is added after the loop.
            int faceCount = 0;
            // Faces read before any material line carry id 1.
            int materialID = 1;
            try {
                while (true) {
                    // ReadLine returns null at the end of the input. That is the only normal way
                    // out of this loop; any other exit is an exception, and the finally block
                    // still closes the reader.
                    line = readStream.ReadLine();
                    if (line == null) {
                        break;
                    }
                    // Every record is chosen by its leading keyword. A line that matches none of
                    // the keywords falls through all the tests below and is ignored.
                    if (!line.StartsWith("#")) {
                        // Keywords are matched together with their trailing space, so "v " does
                        // not match "vn " or "vt " lines. For these three, the order of the tests
                        // therefore does not change the result.
                        if (line.StartsWith("v ")) {
                            // Removing the two-character prefix leaves only the numbers, e.g. "v 1
                            // 2 3" becomes "1 2 3" before FromString reads it.
                            line = line.Remove(0, 2);
                            bool bOK = vertex.FromString(line);
                            vertexPoints.Add(vertex);
                        }
                        else {
                            if (line.StartsWith("vn ")) {
                                // The "vn " and "vt " prefixes are three characters long, so three
                                // characters are removed to reach the numbers.
                                line = line.Remove(0, 3);
                                bool bOK = vertex.FromString(line);
                                normalVectors.Add(vertex);
                            }
                            else {
                                if (line.StartsWith("vt ")) {
                                    line = line.Remove(0, 3);
                                    bool bOK = vertex.FromString(line);
                                    textureCoordinates.Add(vertex);

                                }
                                else {
                                    if (line.StartsWith("o ")) {
                                        // An object's face count is recorded when the next object
                                        // starts, so objectFaceCounts lines up with the objects
                                        // that actually have faces. Faces before the first object
                                        // line are counted as a group of their own.
                                        if (faceCount > 0) {
                                            // Example: the lines o A, two faces, o B, three faces
                                            // add 2 when o B is read, and the 3 is added after the
                                            // loop. This gives counts 2 and 3 for the names A and
                                            // B.
                                            objectFaceCounts.Add(faceCount);
                                            faceCount = 0;
                                        }
                                        // The object name is the rest of the line after "o ", kept
                                        // exactly as written.
                                        line = line.Remove(0, 2);
                                        objectNames.Add(line);
                                    }
                                    else {
                                        if (line.StartsWith("g ")) {
                                            line = line.Remove(0, 2);
                                            int group = 1;
                                            bool bOK = int.TryParse(line, out group);
                                        }
                                        else {
                                            if (line.StartsWith("usemtl ")) {
                                                line = line.Remove(0, 2);
                                                // A material name is stored once. Repeated
                                                // selections reuse its index through FindElement, so
                                                // ids stay stable across the file.
                                                if (materialNames.DoesContainElement(line) == false) {
                                                    materialNames.Add(line);
                                                    // New names get the next free index. For example,
                                                    // selecting red, then blue, then red again gives ids
                                                    // 0, 1 and 0.
                                                    materialID = materialNames.Size - 1;
                                                }
                                                else {
                                                    int id = 0;
                                                    bool bFound = materialNames.FindElement(line, out id);
                                                    materialID = id;
                                                }
                                            }
                                            else {
                                                if (line.StartsWith("mtllib ")) {
                                                    // The library name is everything after "mtllib ". A
                                                    // later mtllib line replaces an earlier one, so only
                                                    // the last one is returned.
                                                    materialLibraryName = line.Remove(0, 7);
                                                }
                                                else {
                                                    if (line.StartsWith("newmtl ")) {
                                                        // A material definition line is registered like a
                                                        // selection. It shares the same index space in
                                                        // materialNames and also becomes the current
                                                        // material for the faces that follow.
                                                        line = line.Remove(0, 7);
                                                        if (materialNames.DoesContainElement(line) == false) {
                                                            materialNames.Add(line);
                                                            materialID = materialNames.Size - 1;
                                                        }
                                                        else {
                                                            int id = 0;
                                                            bool bFound = materialNames.FindElement(line, out id);
                                                            materialID = id;
                                                        }
                                                    }
                                                    else {
                                                        if (line.StartsWith("p ")) {
                                                            line = line.Remove(0, 2);
                                                            // A trailing backslash continues the record on the
                                                            // next line. The backslash is dropped and the lines
                                                            // are joined with a space, e.g. "1 2 \" followed by
                                                            // "3 4" gives "1 2  3 4".
                                                            while (line.EndsWith("\\")) {
                                                                int length = line.Length;
                                                                line = line.Remove(length - 1);
                                                                line += " " + readStream.ReadLine();
                                                            }
                                                            // These flags are true only while no texture
                                                            // coordinates or normals have been read yet. They
                                                            // tell the index parser whether a face needs to
                                                            // carry those indices.
                                                            bool textureCoordsRequired = textureCoordinates.Size == 0;
                                                            bool normalVectorsRequired = normalVectors.Size == 0;
                                                            // The three counts are out values from
                                                            // ParseVertexIndices. They are not kept once this
                                                            // point record is done.
                                                            int numVertIndices = 0;
                                                            int numTexIndices = 0;
                                                            int numNormIndices = 0;
                                                            // A point record: its indices are parsed here and
                                                            // not stored. Face records are read below.
                                                            bool bOK = ParseVertexIndices(line, textureCoordsRequired, normalVectorsRequired, out numVertIndices, out numTexIndices, out numNormIndices, vertexPoints.Size, normalVectors.Size, textureCoordinates.Size);
                                                        }
                                                        else {
                                                            if (line.StartsWith("f ")) {
                                                                line = line.Remove(0, 2);
                                                                // Continuation lines of a face record are joined in
                                                                // the same way as for point records, before the
                                                                // indices are parsed.
                                                                while (line.EndsWith("\\")) {
                                                                    int length = line.Length;
                                                                    line = line.Remove(length - 1);
                                                                    line = line + " " + readStream.ReadLine();
                                                                }
                                                                // Both flags are worked out again for each face from
                                                                // the arrays as they stand at that moment. A face
                                                                // read before the first vn line is therefore parsed
                                                                // with normalVectorsRequired true, even if normals
                                                                // appear later in the file.
                                                                bool textureCoordsRequired = textureCoordinates.Size == 0;
                                                                bool normalVectorsRequired = normalVectors.Size == 0;
                                                                bool bOK = ParseFaceIndices(line, textureCoordsRequired, normalVectorsRequired, cfaceVertexIndices, cfaceTextureIndices, cfaceNormalIndices, vertexPoints.Size, normalVectors.Size, textureCoordinates.Size);
                                                                // The face's indices are appended to the running
                                                                // flat arrays. A face starts at the sum of the
                                                                // earlier vertex counts, e.g. counts 3 and 4 put the
                                                                // second face's indices at positions 3 to 6.
                                                                if (bOK) {
                                                                    // Each material id is the index of a name in
                                                                    // materialNames.
                                                                    faceMaterialIDs.Add(materialID);
                                                                    // The count is the number of vertex indices the
                                                                    // parser produced for this face. Summing the earlier
                                                                    // counts is how a consumer finds where each face
                                                                    // starts in faceVertexIndicies.
                                                                    faceVertexCounts.Add(cfaceVertexIndices.Size);
                                                                    // The return values of Append are stored in locals
                                                                    // but not read. Only the growth of the target arrays
                                                                    // affects the result.
                                                                    int fiv = faceVertexIndicies.Append(cfaceVertexIndices);
                                                                    int fit = faceTextureIndices.Append(cfaceTextureIndices);
                                                                    int fin = faceNormalIndicies.Append(cfaceNormalIndices);
                                                                }
                                                                else {
                                                                    // A face that fails to parse still records its
                                                                    // material, its vertex count and its vertex indices.
                                                                    // Because of this, faceMaterialIDs, faceVertexCounts
                                                                    // and faceVertexIndicies stay in step, one entry per
                                                                    // face record.
                                                                    faceMaterialIDs.Add(materialID);
                                                                    faceVertexCounts.Add(cfaceVertexIndices.Size);
                                                                    int fiv = faceVertexIndicies.Append(cfaceVertexIndices);
                                                                    // The texture and normal index outputs are cleared
                                                                    // as a whole, including the entries of earlier
                                                                    // faces, so faces read after this one append to them
                                                                    // starting from empty.
                                                                    faceTextureIndices.ReSet();
                                                                    faceNormalIndicies.ReSet();
                                                                }
                                                                // The face is counted whether or not its indices
                                                                // parsed, so objectFaceCounts reflects face records,
                                                                // not only faces that parsed.
                                                                faceCount += 1;
                                                            }
                                                            else {
                                                                if (edgeWeights != null) {
                                                                    if (line.StartsWith("#EdgeWeight")) {
                                                                        line = line.Remove(0, 15);
                                                                        char[] chseps = { ' ' };
                                                                        // Splitting on a single space keeps empty tokens, so
                                                                        // two spaces in a row produce an extra empty entry
                                                                        // and break the length check below.
                                                                        string[] saIndices = line.Split(chseps);
                                                                        // Tokens are split on single spaces only. The line
                                                                        // must hold exactly two vertex indices and a weight.
                                                                        Core.IwAssert.IsTrue(saIndices.Length == 3);
                                                                        int intIndex0 = 0;
                                                                        // On failure, int.TryParse sets intIndex0 to 0. If
                                                                        // the assert does not stop execution, the pair is
                                                                        // then built with 0 in that position.
                                                                        if (!int.TryParse(saIndices[0], out intIndex0)) {
                                                                            Core.IwAssert.Fails();
                                                                        }
                                                                        int intIndex1 = 0;
                                                                        if (!int.TryParse(saIndices[1], out intIndex1)) {
                                                                            Core.IwAssert.Fails();
                                                                        }
                                                                        double weight = 0;
                                                                        if (!double.TryParse(saIndices[2], out weight)) {
                                                                            Core.IwAssert.Fails();
                                                                        }
                                                                        // Dictionary.Add throws ArgumentException when the
                                                                        // same index pair is already present, so each edge
                                                                        // may appear only once.
                                                                        edgeWeights.Add(new Core.IwIntPair(intIndex0, intIndex1), weight);
                                                                        // The line is fully handled, so the vertex weight
                                                                        // check below is skipped.
                                                                        continue;
                                                                    }
                                                                }
                                                                if (vertexWeights != null) {
                                                                    if (line.StartsWith("#VertexWeight")) {
                                                                        line = line.Remove(0, 15);
                                                                        char[] chseps = { ' ' };
                                                                        string[] saIndices = line.Split(chseps);
                                                                        // A vertex weight line has to split into exactly two
                                                                        // tokens: a vertex index followed by a weight.
                                                                        Core.IwAssert.IsTrue(saIndices.Length == 2);
                                                                        int intIndex = 0;
                                                                        if (!int.TryParse(saIndices[0], out intIndex)) {
                                                                            Core.IwAssert.Fails();
                                                                        }
                                                                        double weight = 0;
                                                                        // double.TryParse follows the thread culture here.
                                                                        // The entry points set that culture to en-US before
                                                                        // calling this reader.
                                                                        if (!double.TryParse(saIndices[1], out weight)) {
                                                                            Core.IwAssert.Fails();
                                                                        }
                                                                        // Dictionary.Add throws on a repeated vertex index.
                                                                        vertexWeights.Add(intIndex, weight);
                                                                    }
                                                                }

                                                            }
                                                        }
                                                    }

                                                }

                                            }

                                        }
                                    }

                                }

                            }

                        }

                    }

                }
                //  Add the faces for the last seen object
                objectFaceCounts.Add(faceCount);
            }
            finally {
                // Closing the reader also closes the underlying stream. A memory stream passed by
                // the caller cannot be reused after this call.
                readStream.Close();
            }
        }
        /// <summary>
        /// Same reading as above, but faces are split per material. Every per-face array holds one
        /// inner array per material, indexed by the material's position in materialNames.
        /// </summary>
        public static void ReadDataFromWavefrontOBJFileByMaterial(string cInputFileName, Core.IwTArray<string> objectNames, Core.IwTArray<int> objectFaceCounts, Core.IwTArray<string> materialNames, Core.IwTArray<Core.IwVector3d> vertexPoints, Core.IwTArray<Core.IwVector3d> textureCoordinates, Core.IwTArray<Core.IwVector3d> normalVectors, Core.IwTArray<Core.IwTArray<int>> faceVertexCounts, Core.IwTArray<Core.IwTArray<int>> faceMaterialIDs, Core.IwTArray<Core.IwTArray<int>> faceSmoothingGroups, Core.IwTArray<Core.IwTArray<int>> faceVertexIndicies, Core.IwTArray<Core.IwTArray<int>> faceTextureIndices, Core.IwTArray<Core.IwTArray<int>> faceNormalIndicies)
        {
            // Every output is cleared first. Unlike the flat reader, this one reads only from a
            // file name, and it has no material library or weight outputs.
            objectNames.ReSet();
            objectFaceCounts.ReSet();
            materialNames.ReSet();
            vertexPoints.ReSet();
            textureCoordinates.ReSet();
            normalVectors.ReSet();
            faceVertexCounts.ReSet();
            faceMaterialIDs.ReSet();
            faceSmoothingGroups.ReSet();
            faceVertexIndicies.ReSet();
            faceTextureIndices.ReSet();
            faceNormalIndicies.ReSet();
            // Scratch arrays for one face. After a successful parse, their contents are appended
            // to the inner arrays of the current material.
            Core.IwTArray<int> tempFaceVertexIndices = new Core.IwTArray<int>();
            Core.IwTArray<int> tempFaceTextureIndices = new Core.IwTArray<int>();
            Core.IwTArray<int> tempFaceNormalIndices = new Core.IwTArray<int>();
            // File.OpenRead throws if the file cannot be opened. This happens before the try, so
            // there is no reader to close in that case.
            System.IO.StreamReader readStream = new System.IO.StreamReader(System.IO.File.OpenRead(cInputFileName));
            Core.IwVector3d vertex;
            vertex = new Core.IwVector3d();
            string line = null;
            int faceCount = 0;
            // materialID is changed only by usemtl lines. Each face is filed into the inner arrays
            // at this index.
            int materialID = 1;
            try {
                while (true) {
                    line = readStream.ReadLine();
                    if (line == null) {
                        break;
                    }
                    if (!line.StartsWith("#")) {
                        // Point, normal and texture lines are handled exactly as in the flat
                        // reader. They go to shared arrays that are not split by material.
                        if (line.StartsWith("v ")) {
                            line = line.Remove(0, 2);
                            bool bOK = vertex.FromString(line);
                            vertexPoints.Add(vertex);
                        }
                        else {
                            if (line.StartsWith("vn ")) {
                                line = line.Remove(0, 3);
                                bool bOK = vertex.FromString(line);
                                normalVectors.Add(vertex);
                            }
                            else {
                                if (line.StartsWith("vt ")) {
                                    line = line.Remove(0, 3);
                                    bool bOK = vertex.FromString(line);
                                    textureCoordinates.Add(vertex);

                                }
                                else {
                                    // The running count here keeps growing across objects, so each
                                    // recorded value is a running total.
                                    if (line.StartsWith("o ")) {
                                        // Example: the lines o A, two faces, o B, three faces
                                        // record 2 when o B is read and 5 after the loop, because
                                        // faceCount is not reset here.
                                        if (faceCount > 0) {
                                            objectFaceCounts.Add(faceCount);
                                        }
                                        line = line.Remove(0, 2);
                                        objectNames.Add(line);
                                    }
                                    else {
                                        if (line.StartsWith("g ")) {
                                            line = line.Remove(0, 2);
                                            int group = 1;
                                            bool bOK = int.TryParse(line, out group);
                                        }
                                        else {
                                            if (line.StartsWith("usemtl ")) {
                                                // The full seven-character "usemtl " prefix is
                                                // removed, so the stored name is exactly the text
                                                // after the keyword.
                                                line = line.Remove(0, 7);
                                                if (materialNames.DoesContainElement(line) == false) {
                                                    materialNames.Add(line);
                                                    // The new material's id is its position in
                                                    // materialNames. That position is also the index of
                                                    // the inner arrays added just below, because both
                                                    // lists grow by one at the same time.
                                                    materialID = materialNames.Size - 1;
                                                    // The inner arrays for a material are created the
                                                    // first time its name is seen. This keeps
                                                    // faceVertexCounts[materialID] and the others in
                                                    // step with materialNames.
                                                    faceMaterialIDs.Add(new Core.IwTArray<int>());
                                                    faceVertexCounts.Add(new Core.IwTArray<int>());
                                                    faceVertexIndicies.Add(new Core.IwTArray<int>());
                                                    faceSmoothingGroups.Add(new Core.IwTArray<int>());
                                                    faceTextureIndices.Add(new Core.IwTArray<int>());
                                                    faceNormalIndicies.Add(new Core.IwTArray<int>());
                                                }
                                                else {
                                                    int id = 0;
                                                    // A repeated name reuses its first index, so faces
                                                    // from separate usemtl blocks of one material end up
                                                    // in the same inner arrays.
                                                    bool bFound = materialNames.FindElement(line, out id);
                                                    materialID = id;
                                                }
                                            }
                                            else {
                                                // Each face record is parsed from its single line;
                                                // this reader does not join continuation lines.
                                                if (line.StartsWith("f ")) {
                                                    line = line.Remove(0, 2);
                                                    bool textureCoordsRequired = textureCoordinates.Size == 0;
                                                    bool normalVectorsRequired = normalVectors.Size == 0;
                                                    bool bOK = ParseFaceIndices(line, textureCoordsRequired, normalVectorsRequired, tempFaceVertexIndices, tempFaceTextureIndices, tempFaceNormalIndices, vertexPoints.Size, normalVectors.Size, textureCoordinates.Size);
                                                    if (bOK) {
                                                        // Within one inner array, every stored material id
                                                        // equals that array's index.
                                                        faceMaterialIDs[materialID].Add(materialID);
                                                        // The count and the indices go into the current
                                                        // material's inner arrays, so faceVertexCounts[m]
                                                        // tells how faceVertexIndicies[m] splits into faces
                                                        // for material m.
                                                        faceVertexCounts[materialID].Add(tempFaceVertexIndices.Size);
                                                        int fiv = faceVertexIndicies[materialID].Append(tempFaceVertexIndices);
                                                        int fit = faceTextureIndices[materialID].Append(tempFaceTextureIndices);
                                                        int fin = faceNormalIndicies[materialID].Append(tempFaceNormalIndices);
                                                    }
                                                    else {
                                                        // A face that fails to parse is not stored in any
                                                        // inner array. faceCount is still increased for it
                                                        // below.
                                                        Core.IwAssert.Fails();
                                                    }
                                                    faceCount += 1;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                //  Add the faces for the last seen object
                objectFaceCounts.Add(faceCount);
            }
            finally {
                readStream.Close();
            }
        }
        /// <summary>
        /// Reads one file and splits faces into a polygon bucket and a subdivision bucket. Edge and
        /// vertex weights are gathered per bucket when their lists are supplied.
        /// </summary>
        public static void ReadSubDAndPolyDataFromWavefrontOBJFile(string cInputFileName, Core.IwTArray<string> objectNames, Core.IwTArray<int> objectFaceCounts, Core.IwTArray<string> materialNames, Core.IwTArray<Core.IwVector3d> vertexPoints, Core.IwTArray<Core.IwVector3d> textureCoordinates, Core.IwTArray<Core.IwVector3d> normalVectors, Core.IwTArray<Core.IwTArray<int>> faceVertexCounts, Core.IwTArray<Core.IwTArray<int>> faceMaterialIDs, Core.IwTArray<Core.IwTArray<int>> faceSmoothingGroups, Core.IwTArray<Core.IwTArray<int>> faceVertexIndicies, Core.IwTArray<Core.IwTArray<int>> faceTextureIndices, Core.IwTArray<Core.IwTArray<int>> faceNormalIndicies, Core.IwTArray<System.Collections.Generic.Dictionary<Core.IwIntPair, double>> edgeWeights = null, Core.IwTArray<System.Collections.Generic.Dictionary<int, double>> vertexWeights = null)
        {
            // The caller's culture is saved first, so that the finally block can put it back after
            // the read.
            System.Globalization.CultureInfo currentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Number parsing follows the thread culture, so en-US is forced to make '.' the
            // decimal separator, e.g. "1.5" and not "1,5". The caller's culture is put back in the
            // finally block, even when reading throws.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            objectNames.ReSet();
            objectFaceCounts.ReSet();
            materialNames.ReSet();
            vertexPoints.ReSet();
            textureCoordinates.ReSet();
            normalVectors.ReSet();
            faceVertexCounts.ReSet();
            faceMaterialIDs.ReSet();
            faceSmoothingGroups.ReSet();
            faceVertexIndicies.ReSet();
            faceTextureIndices.ReSet();
            faceNormalIndicies.ReSet();
            // The weight lists are cleared only when supplied. Null means weights are not
            // gathered.
            if (edgeWeights != null) {
                edgeWeights.ReSet();
            }
            if (vertexWeights != null) {
                vertexWeights.ReSet();
            }
            // Index 0 is the plain polygon bucket and index 1 is the subdivision bucket. Each
            // per-bucket array, and each weight list when supplied, gets exactly these two
            // entries, so an index taken from tempMaterialIndices is always 0 or 1.
            for (int i = 0; i < 2; i++) {
                faceMaterialIDs.Add(new Core.IwTArray<int>());
                faceVertexCounts.Add(new Core.IwTArray<int>());
                faceVertexIndicies.Add(new Core.IwTArray<int>());
                faceSmoothingGroups.Add(new Core.IwTArray<int>());
                faceTextureIndices.Add(new Core.IwTArray<int>());
                faceNormalIndicies.Add(new Core.IwTArray<int>());
                if (edgeWeights != null) {
                    edgeWeights.Add(new System.Collections.Generic.Dictionary<Core.IwIntPair, double>());
                }
                if (vertexWeights != null) {
                    vertexWeights.Add(new System.Collections.Generic.Dictionary<int, double>());
                }
            }
            // Scratch arrays for one face. They are appended to the bucket chosen by the current
            // material's type.
            Core.IwTArray<int> tempFaceVertexIndices = new Core.IwTArray<int>();
            Core.IwTArray<int> tempFaceTextureIndices = new Core.IwTArray<int>();
            Core.IwTArray<int> tempFaceNormalIndices = new Core.IwTArray<int>();
            // tempMaterialIndices maps each material index to its bucket, 0 or 1. It is local to
            // this call and is not returned to the caller.
            Core.IwTArray<int> tempMaterialIndices = new Core.IwTArray<int>();
            System.IO.StreamReader readStream = new System.IO.StreamReader(System.IO.File.OpenRead(cInputFileName));
            Core.IwVector3d vertex;
            vertex = new Core.IwVector3d();
            string line = null;
            int faceCount = 0;
            // Before any face lookup, materialID is replaced either by a usemtl line or by the
            // default material added at the first face. Its starting value is therefore never used
            // as a bucket lookup for a face.
            int materialID = 1;
            try {
                while (true) {
                    line = readStream.ReadLine();
                    if (line == null) {
                        break;
                    }
                    if (!line.StartsWith("#")) {
                        if (line.StartsWith("v ")) {
                            // Point, normal and texture lines are shared by both buckets, so
                            // indices in either bucket refer to the same vertexPoints array.
                            line = line.Remove(0, 2);
                            bool bOK = vertex.FromString(line);
                            vertexPoints.Add(vertex);
                        }
                        else {
                            if (line.StartsWith("vn ")) {
                                line = line.Remove(0, 3);
                                bool bOK = vertex.FromString(line);
                                normalVectors.Add(vertex);
                            }
                            else {
                                if (line.StartsWith("vt ")) {
                                    line = line.Remove(0, 3);
                                    bool bOK = vertex.FromString(line);
                                    textureCoordinates.Add(vertex);

                                }
                                else {
                                    if (line.StartsWith("o ")) {
                                        if (faceCount > 0) {
                                            objectFaceCounts.Add(faceCount);
                                        }
                                        line = line.Remove(0, 2);
                                        objectNames.Add(line);
                                    }
                                    else {
                                        if (line.StartsWith("g ")) {
                                            line = line.Remove(0, 2);
                                            int group = 1;
                                            bool bOK = int.TryParse(line, out group);
                                        }
                                        else {
                                            if (line.StartsWith("usemtl ")) {
                                                // The full "usemtl " prefix is removed, so the
                                                // "subd" test below checks the start of the material
                                                // name itself.
                                                line = line.Remove(0, 7);
                                                // A material whose name starts with "subd" sends its
                                                // faces to bucket 1, and any other name sends them
                                                // to bucket 0. The type is fixed when the name is
                                                // first seen, and later uses of the same name look
                                                // up the stored type.
                                                int polyType = 0;
                                                if (line.StartsWith("subd")) {
                                                    // StartsWith with one string argument compares by
                                                    // case under the current culture, so a name such as
                                                    // "SubDSkin" goes to bucket 0.
                                                    polyType = 1;
                                                }
                                                if (materialNames.DoesContainElement(line) == false) {
                                                    materialNames.Add(line);
                                                    // tempMaterialIndices runs parallel to
                                                    // materialNames. Entry i holds the bucket for
                                                    // material i, so both lists must grow together.
                                                    tempMaterialIndices.Add(polyType);
                                                    // Example: usemtl plastic followed by usemtl
                                                    // subdSkin gives materialNames [plastic, subdSkin]
                                                    // and tempMaterialIndices [0, 1].
                                                    materialID = materialNames.Size - 1;
                                                }
                                                else {
                                                    int id = 0;
                                                    bool bFound = materialNames.FindElement(line, out id);
                                                    materialID = id;
                                                }
                                            }
                                            else {
                                                if (line.StartsWith("f ")) {
                                                    // A face that comes before any material line gets a
                                                    // "defaultpolygonal" material in bucket 0. This
                                                    // keeps tempMaterialIndices[materialID] a valid
                                                    // lookup.
                                                    if (tempMaterialIndices.Size == 0) {
                                                        // no material seen yet, create a default polygonal material
                                                        int ptype = 0;
                                                        // If a later usemtl line names defaultpolygonal,
                                                        // DoesContainElement finds this entry, and that
                                                        // material reuses this index and bucket 0.
                                                        materialNames.Add("defaultpolygonal");
                                                        materialID = materialNames.Size - 1;
                                                        tempMaterialIndices.Add(ptype);
                                                    }
                                                    line = line.Remove(0, 2);
                                                    bool textureCoordsRequired = textureCoordinates.Size == 0;
                                                    bool normalVectorsRequired = normalVectors.Size == 0;
                                                    // The same scratch arrays are reused for every face,
                                                    // whichever bucket the face goes to.
                                                    bool bOK = ParseFaceIndices(line, textureCoordsRequired, normalVectorsRequired, tempFaceVertexIndices, tempFaceTextureIndices, tempFaceNormalIndices, vertexPoints.Size, normalVectors.Size, textureCoordinates.Size);
                                                    if (bOK) {
                                                        // The bucket is chosen by the material's type, while
                                                        // the value stored is still the material's own index
                                                        // into materialNames. One bucket can therefore hold
                                                        // faces of several materials.
                                                        faceMaterialIDs[tempMaterialIndices[materialID]].Add(materialID);
                                                        // Example: with tempMaterialIndices [0, 1] and
                                                        // materialID 1, the face goes to bucket 1, and
                                                        // faceMaterialIDs[1] gains the value 1.
                                                        faceVertexCounts[tempMaterialIndices[materialID]].Add(tempFaceVertexIndices.Size);
                                                        int fiv = faceVertexIndicies[tempMaterialIndices[materialID]].Append(tempFaceVertexIndices);
                                                        int fit = faceTextureIndices[tempMaterialIndices[materialID]].Append(tempFaceTextureIndices);
                                                        int fin = faceNormalIndicies[tempMaterialIndices[materialID]].Append(tempFaceNormalIndices);
                                                    }
                                                    else {
                                                        // A face that fails to parse is stored in neither
                                                        // bucket, but it is still counted in faceCount.
                                                        Core.IwAssert.Fails();
                                                    }
                                                    faceCount += 1;
                                                }
                                                else {
                                                    if (edgeWeights != null) {
                                                        if (line.StartsWith("#EdgeWeight")) {
                                                            line = line.Remove(0, 15);
                                                            char[] chseps = { ' ' };
                                                            string[] saIndices = line.Split(chseps);
                                                            // An edge weight line has to split into exactly two
                                                            // vertex indices and a weight, all separated by
                                                            // single spaces.
                                                            Core.IwAssert.IsTrue(saIndices.Length == 3);
                                                            int intIndex0 = 0;
                                                            if (!int.TryParse(saIndices[0], out intIndex0)) {
                                                                Core.IwAssert.Fails();
                                                            }
                                                            int intIndex1 = 0;
                                                            if (!int.TryParse(saIndices[1], out intIndex1)) {
                                                                Core.IwAssert.Fails();
                                                            }
                                                            double weight = 0;
                                                            if (!double.TryParse(saIndices[2], out weight)) {
                                                                Core.IwAssert.Fails();
                                                            }
                                                            // Weights go to the bucket of the current material.
                                                            // A weight line applies to whichever material was
                                                            // last selected.
                                                            edgeWeights[tempMaterialIndices[materialID]].Add(new Core.IwIntPair(intIndex0, intIndex1), weight);
                                                            continue;
                                                        }
                                                    }
                                                    if (vertexWeights != null) {
                                                        if (line.StartsWith("#VertexWeight")) {
                                                            line = line.Remove(0, 15);
                                                            char[] chseps = { ' ' };
                                                            string[] saIndices = line.Split(chseps);
                                                            Core.IwAssert.IsTrue(saIndices.Length == 2);
                                                            int intIndex = 0;
                                                            if (!int.TryParse(saIndices[0], out intIndex)) {
                                                                Core.IwAssert.Fails();
                                                            }
                                                            double weight = 0;
                                                            if (!double.TryParse(saIndices[1], out weight)) {
                                                                Core.IwAssert.Fails();
                                                            }
                                                            // A repeated vertex index within the same bucket
                                                            // makes Dictionary.Add throw. The finally block
                                                            // still closes the reader and restores the culture.
                                                            vertexWeights[tempMaterialIndices[materialID]].Add(intIndex, weight);
                                                        }
                                                    }

                                                }

                                            }

                                        }

                                    }

                                }

                            }

                        }

                    }

                }
                //  Add the faces for the last seen object
                objectFaceCounts.Add(faceCount);
            }
            finally {
                // The culture is put back after the reader is closed, on both normal and
                // exceptional exit.
                readStream.Close();
                System.Threading.Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }
        /// <summary>
        /// Reads a mesh file or stream, along with its material library when one is allowed, and
        /// builds several polygon solids together with their names. Edge and vertex weights are
        /// collected and passed on to creation.
        /// </summary>
        public static void ReadManyFromWavefrontObjFile(string cInputFileName, double relativeTolerance, Core.IwTArray<IwPolyBrep> newPolyBreps, Core.IwTArray<string> newPolyBrepNames, Core.IwTArray<Core.IwMaterialDefinition> materials, System.IO.MemoryStream optMemoryStream = null)
        {
            // These local flat arrays receive the reader's output and are passed straight to
            // creation. Only the created solids, their names and the materials reach the caller.
            Core.IwTArray<string> cpObjectNames = new Core.IwTArray<string>();
            Core.IwTArray<int> cpObjectFaceCounts = new Core.IwTArray<int>();
            Core.IwTArray<string> cpMaterialNames = new Core.IwTArray<string>();
            Core.IwTArray<Core.IwVector3d> cpVertexPoints = new Core.IwTArray<Core.IwVector3d>();
            Core.IwTArray<Core.IwVector3d> cpTextureCoordinates = new Core.IwTArray<Core.IwVector3d>();
            Core.IwTArray<Core.IwVector3d> cpNormalVectors = new Core.IwTArray<Core.IwVector3d>();
            Core.IwTArray<int> cpFaceVertexCounts = new Core.IwTArray<int>();
            Core.IwTArray<int> cpFaceMaterialIDs = new Core.IwTArray<int>();
            Core.IwTArray<int> cpFaceSmoothingGroups = new Core.IwTArray<int>();
            Core.IwTArray<int> cpFaceVertexIndicies = new Core.IwTArray<int>();
            Core.IwTArray<int> cpFaceTextureIndices = new Core.IwTArray<int>();
            Core.IwTArray<int> cpFaceNormalIndicies = new Core.IwTArray<int>();
            string materialLibraryName;
            // The caller's culture is saved before the switch, so it can be restored whatever the
            // outcome.
            System.Globalization.CultureInfo currentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The en-US culture stays in force for the material library read and the solid
            // creation as well, not only the mesh read.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            try {
                // Both weight dictionaries are always supplied, so the reader gathers weights.
                // Creation receives them even when the text holds none, in which case they are
                // empty.
                System.Collections.Generic.Dictionary<Core.IwIntPair, double> eWeights = new System.Collections.Generic.Dictionary<Core.IwIntPair, double>();
                System.Collections.Generic.Dictionary<int, double> vWeights = new System.Collections.Generic.Dictionary<int, double>();
                // The file name is used when it is given; otherwise optMemoryStream is read.
                // Either way, the reader closes the source once the text has been read.
                ReadDataFromWavefrontOBJFile(cInputFileName, out materialLibraryName, cpObjectNames, cpObjectFaceCounts, cpMaterialNames, cpVertexPoints, cpTextureCoordinates, cpNormalVectors, cpFaceVertexCounts, cpFaceMaterialIDs, cpFaceSmoothingGroups, cpFaceVertexIndicies, cpFaceTextureIndices, cpFaceNormalIndicies, optMemoryStream, eWeights, vWeights);
                // The library name is resolved relative to the folder of the mesh file, not the
                // working directory.
                string materialFolder = System.IO.Path.GetDirectoryName(cInputFileName);
                // The library name is joined to the folder with a backslash. For example, folder
                // "models" and name "a.mtl" give "models\a.mtl".
                string materialLibraryPath = materialFolder + "\\" + materialLibraryName;
                // The material library named inside the mesh file is read only when its resolved
                // path stays inside the mesh file's folder. Otherwise materials stays as the
                // caller passed it.
                if (IsPathInsideFolder(materialFolder, materialLibraryPath)) {
                    // The library read receives the material names collected from the mesh text,
                    // together with the caller's materials array.
                    ReadDataFromWavefrontMTLFile(materialLibraryPath, cpMaterialNames, materials, null);
                }
                // Creation receives every array the reader filled, plus both weight dictionaries,
                // and gets newPolyBreps and newPolyBrepNames for its results.
                Core.IwStatus st = CreatePolyBrepsUsingWavefrontObjFormat(relativeTolerance, cpObjectNames, cpObjectFaceCounts, cpMaterialNames, cpVertexPoints, cpTextureCoordinates, cpNormalVectors, cpFaceVertexCounts, cpFaceMaterialIDs, cpFaceSmoothingGroups, cpFaceVertexIndicies, cpFaceTextureIndices, cpFaceNormalIndicies, eWeights, vWeights, newPolyBreps, newPolyBrepNames);
            }
            finally {
                // The culture is restored on every exit, including exceptions thrown by the mesh
                // read, the library read or creation.
                System.Threading.Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }
        /// <summary>
        /// Returns true only when path, after full resolution, lies inside folder or in one of its
        /// subfolders.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            // A trailing separator is added before comparing, so a folder "C:\a" does not match
            // the path "C:\ab\x.mtl" as a plain prefix would. GetFullPath resolves ".." segments
            // first, so "C:\a\..\b.mtl" becomes "C:\b.mtl" and is rejected.
            string fullFolder = System.IO.Path.GetFullPath(folder + "\\");
            // Both sides go through GetFullPath, so a relative folder and a relative path are
            // resolved against the same current directory before they are compared.
            string fullPath = System.IO.Path.GetFullPath(path);
            // The check ignores case because Windows file names are case-insensitive.
            return fullPath.StartsWith(fullFolder, System.StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reads a mesh file or stream into a single polygon solid. No material library and no
        /// weights are read.
        /// </summary>
        public static void ReadFromWavefrontObjFile(string cInputFileName, double relativeTolerance, out IwPolyBrep rpNewPolyBrep, System.IO.MemoryStream optMemoryStream = null)
        {
            // The culture is switched before the try is entered. The finally block below restores
            // the saved value after reading and creation.
            System.Globalization.CultureInfo currentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            // The reader's output goes into these local flat arrays. Only the single solid built
            // from them is returned through rpNewPolyBrep.
            Core.IwTArray<string> cpObjectNames = new Core.IwTArray<string>();
            Core.IwTArray<int> cpObjectFaceCounts = new Core.IwTArray<int>();
            Core.IwTArray<string> cpMaterialNames = new Core.IwTArray<string>();
            Core.IwTArray<Core.IwVector3d> cpVertexPoints = new Core.IwTArray<Core.IwVector3d>();
            Core.IwTArray<Core.IwVector3d> cpTextureCoordinates = new Core.IwTArray<Core.IwVector3d>();
            Core.IwTArray<Core.IwVector3d> cpNormalVectors = new Core.IwTArray<Core.IwVector3d>();
            Core.IwTArray<int> cpFaceVertexCounts = new Core.IwTArray<int>();
            Core.IwTArray<int> cpFaceMaterialIDs = new Core.IwTArray<int>();
            Core.IwTArray<int> cpFaceSmoothingGroups = new Core.IwTArray<int>();
            Core.IwTArray<int> cpFaceVertexIndicies = new Core.IwTArray<int>();
            Core.IwTArray<int> cpFaceTextureIndices = new Core.IwTArray<int>();
            Core.IwTArray<int> cpFaceNormalIndicies = new Core.IwTArray<int>();
            try {
                //  Read the .OBJ file first.
                string materialLibraryName;
                // Null weight dictionaries make the reader skip weight lines entirely.
                ReadDataFromWavefrontOBJFile(cInputFileName, out materialLibraryName, cpObjectNames, cpObjectFaceCounts, cpMaterialNames, cpVertexPoints, cpTextureCoordinates, cpNormalVectors, cpFaceVertexCounts, cpFaceMaterialIDs, cpFaceSmoothingGroups, cpFaceVertexIndicies, cpFaceTextureIndices, cpFaceNormalIndicies, optMemoryStream, null, null);
                //  Construct the new polyBrep.
                IwPolyBrep newBrep = CreateUsingWavefrontObjFormat(relativeTolerance, cpObjectNames, cpObjectFaceCounts, cpMaterialNames, cpVertexPoints, cpTextureCoordinates, cpNormalVectors, cpFaceVertexCounts, cpFaceMaterialIDs, cpFaceSmoothingGroups, cpFaceVertexIndicies, cpFaceTextureIndices, cpFaceNormalIndicies, null, null);
                //  Return the new polyBrep to the user.
                rpNewPolyBrep = newBrep;
            }
            finally {
                // The culture is restored whether creation succeeds or throws. If an exception is
                // thrown, rpNewPolyBrep is not assigned and the exception reaches the caller.
                System.Threading.Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }
    }

}
