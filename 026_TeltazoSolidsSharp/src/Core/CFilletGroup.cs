/*
 * Holds one persisted group of fillet settings (cross-section, solver, blend scale, radius law,
 * radii, parameters and targets) and the static routines that act on a list of such groups.
 * FindAndExtractLoopEdges moves a target that lies on a tangent edge chain out of its group into a
 * new group carrying the same settings. WriteToFile and ReadFromFile share a plain-text layout in
 * which every value follows an '=' sign, and ReadNextValue pulls those values back in the order
 * WriteToFile wrote them. ProcessFilletSets2 turns a range of active groups into fillet solvers on
 * one fillet executive, builds the corners and then runs the filleting on the brep.
 */
namespace Teltazo.SolidsSharp.Core;

using System.Globalization;
using System.Text;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Fillet;

/// <summary>
/// The persistence attributes give each property a fixed field number, so reordering the properties
/// does not change the stored layout, but changing a number does.
/// </summary>
[Serializable]
[PersistedContract("psiw.solidsharp.core.cfilletgroup", 1)]
public class CFilletGroup : IwAObject
{
    [field: PersistedField(1)]
    public bool Active { get; set; }

    [field: PersistedField(2)]
    public bool EvaluateFilletsNow { get; set; }

    [field: PersistedField(3)]
    public FilletCrossSectionType CrossSectionType { get; set; }

    /// <summary>
    /// Used only by the G1, G2 and G3 cross sections in ProcessFilletSets2, where it goes to the
    /// blend-curve generator.
    /// </summary>
    [field: PersistedField(4)]
    public double BlendScale { get; set; }

    [field: PersistedField(5)]
    public FilletShapeType SolverType { get; set; }

    [field: PersistedField(6)]
    public FilletLawBlending LawBlendingType { get; set; }

    /// <summary>
    /// Constant radius and constant distance read only Radii[0]. Variable radius pairs each radius
    /// with the entry at the same index in Parameters.
    /// </summary>
    [field: PersistedField(7)]
    public IwTArray<double> Radii { get; set; }

    /// <summary>
    /// Law parameters for variable radius. A single entry is expanded in place to [0, 1] by
    /// ProcessFilletSets2.
    /// </summary>
    [field: PersistedField(8)]
    public IwTArray<double> Parameters { get; set; }

    /// <summary>
    /// In memory m_edgeOrFaceID holds an edge or face UniqueId for WriteToFile and
    /// FindAndExtractLoopEdges. After ReadFromFile it holds a list position, which
    /// ProcessFilletSets2 uses to index the brep edges.
    /// </summary>
    [field: PersistedField(9)]
    public IwTArray<CFilletTarget> Targets { get; set; }

    /// <summary>
    /// Not copied by the copy constructor and disposed by the finalizer.
    /// </summary>
    [field: PersistedField(10)]
    public IwSelectionGroup? Selections { get; set; }

    [field: PersistedField(11)]
    public bool Modified { get; set; }

    [field: PersistedField(12)]
    public Guid TopLevelCommandGuid { get; set; }

    // ========================================================================

    public CFilletGroup(CFilletGroup orig)
    {
        // Copies every setting, but builds new radius, parameter and target collections, so
        // changing the copy's lists leaves the original untouched.
        TopLevelCommandGuid = orig.TopLevelCommandGuid;
        Active = orig.Active;
        EvaluateFilletsNow = orig.EvaluateFilletsNow;
        CrossSectionType = orig.CrossSectionType;
        BlendScale = orig.BlendScale;
        SolverType = orig.SolverType;
        LawBlendingType = orig.LawBlendingType;
        Radii = new IwTArray<double>(orig.Radii);
        Parameters = new IwTArray<double>(orig.Parameters);
        // Each target is rebuilt through its own copy constructor instead of sharing the instance
        // with the original group.
        Targets = [];

        foreach (CFilletTarget i in orig.Targets)
        {
            Targets.Add(new CFilletTarget(i));
        }

        // The copy starts with no selections and unmodified, whatever the state of the original.
        Selections = null;
        Modified = false;
    }

    // ========================================================================

    public CFilletGroup()
    {
        // Defaults give a constant-radius circular-arc fillet that is inactive and has no radii or
        // targets, so a radius must be added before ProcessFilletSets2 accepts it.
        TopLevelCommandGuid = Guid.Empty;
        Active = false;
        EvaluateFilletsNow = false;
        CrossSectionType = FilletCrossSectionType.CircularArc;
        // Only affects the G1, G2 and G3 cross sections.
        BlendScale = 1.5;
        SolverType = FilletShapeType.ConstantRadius;
        LawBlendingType = FilletLawBlending.InterpolateRadii;
        Selections = null;
        Radii = [];
        Parameters = [];
        Targets = [];
        Selections = null;
        Modified = false;
    }

    // ========================================================================

    ~CFilletGroup()
    {
        // Selections is the only field this group disposes; the other collections are left to the
        // garbage collector.
        if (Selections is not null)
        {
            Selections.Dispose();
        }
    }

    // ========================================================================

    public override string ToString()
    {
        // Appends each target's id, so targets 4 and 9 give "E= 4, 9,".
        string a = "E=";

        foreach (CFilletTarget i in Targets)
        {
            a += " " + i.m_edgeOrFaceID.ToString() + ",";
        }

        // Puts the node number and the list-box summary in front of the edge list.
        return "FilletSet (" + NodeNumber.ToString() + "} " + ToListBoxString() + a;
    }

    // ========================================================================

    public string ToListBoxString()
    {
        // Formats with the current culture. When Radii is empty no branch appends anything, so the
        // result is an empty string.
        StringBuilder a = new();
        // The prefix tells the solver type: VR for variable radius, CD for constant distance, and
        // CR for every other type.
        if (SolverType is FilletShapeType.VariableRadius)
        {
            if (Radii.Size > 0)
            {
                // Shows the first and last radius. For example, Radii [2, 5] with 3 targets gives
                // "VR=2,5, #E=3".
                a.AppendFormat("VR={0},{1}, #E={2}", Radii[0], Radii.LastElement, Targets.Size);
            }
        }
        else if (SolverType is FilletShapeType.ConstantDistance)
        {
            if (Radii.Size > 0)
            {
                a.AppendFormat("CD={0}, #E={1}", Radii[0], Targets.Size);
            }
        }
        else
        {
            if (Radii.Size > 0)
            {
                a.AppendFormat("CR={0}, #E={1}", Radii[0], Targets.Size);
            }
        }

        return a.ToString();
    }

    // ========================================================================

    public static bool FindAndExtractLoopEdges(
        IwBrep pTargetBrep,
        IwEdge pEdgeOfLoop,
        IwTArray<CFilletGroup> rFilletSet,
        IwTArray<IwEdge> rProcessedEdge,
        out CFilletGroup? newFilletSet
        )
    {
        // The out value stays null unless a target is moved.
        newFilletSet = null;

        // With no groups there is nothing to match, so the chain is not reported as processed.
        if (rFilletSet.Size is 0)
        {
            return false;
        }

        // find all the loops of the edges
        IwTArray<IwEdge> edges = new();
        // A chain edge's position in this full edge list is the id compared with m_edgeOrFaceID.
        pTargetBrep.GetEdges(edges);

        // Function returns edges that are part of smooth chain (including
        // end points of chain.
        IwTArray<IwEdge> edgeLoop = new();
        IwTArray<IwOrientationType> edgeLoopOrientation = new();
        // Fills edgeLoop with the smooth chain through pEdgeOfLoop, using 3.0 as the tangency
        // argument. The orientations are not used afterwards.
        pEdgeOfLoop.FindTangentEdgeString(3.0, edgeLoop, edgeLoopOrientation);

        // now scan for edges that match the group.
        int j = 0;

        // this bool indicates one sucessful match per iteration.
        bool bAddedToFilletset = false;

        // Scans groups from last to first and stops after the first successful move, so each call
        // moves at most one target.
        for (int i = rFilletSet.Size; i > 0 && !bAddedToFilletset; i--)
        {
            if (rFilletSet.Size is 0)
            {
                return true;
            }

            // The group is read at i - 1 because i counts down from Size to 1.
            CFilletGroup curFilletSet = rFilletSet[i - 1];
            for (int lSlot = 0; lSlot < edgeLoop.Size; lSlot++)
            {
                IwEdge curEdge = edgeLoop[lSlot];

                // Find the edge  index of the edge segment.
                int curEdgeId = 0;
                // The index found for the chain edge is the id that the group's targets are
                // compared against.
                edges.FindElement(curEdge, out curEdgeId);
                for (int k = 0; k < curFilletSet.Targets.Size; k++)
                {
                    CFilletTarget curTarget = curFilletSet.Targets[k];
                    // Compares each target of the group with this chain edge. The first match
                    // wins.
                    if (curTarget.m_edgeOrFaceID == curEdgeId)
                    {
                        // The new group takes the settings of the group the target came from, and
                        // its copied targets are cleared so it holds only the moved target.
                        if (newFilletSet is null)
                        {
                            newFilletSet = new CFilletGroup(curFilletSet);
                            newFilletSet.Targets.ReSet();
                        }

                        // The same target instance is moved, not a copy. It is removed from the
                        // old group a few lines below.
                        newFilletSet.Targets.Add(curTarget);

                        // we need to steal the old fillet-target attribute and put it on
                        // the new edge so all selections work.
                        IwAttribute tempNewAttrib = new(110, IwAttributeBehaviorType.StandaloneReference);

                        // A new attribute is placed on the chain edge and tagged on the moved
                        // target. Because only one target is added per call, j is 0 here and
                        // Targets[j] is that target.
                        curEdge.AddAttribute(tempNewAttrib);
                        newFilletSet.Targets[j].SetTagAttribute(tempNewAttrib);
                        j++;

                        // Removing the target at k is safe because the loops break right after the
                        // move, so the shifted indices are never read.
                        curFilletSet.Targets.RemoveAt(k);

                        // A group left with no targets is dropped from the list.
                        if (curFilletSet.Targets.Size is 0)
                        {
                            rFilletSet.RemoveAt(i - 1);
                        }

                        bAddedToFilletset = true;
                        break;
                    }
                }

                if (bAddedToFilletset)
                {
                    break;
                }
            }
        }

        // On success the whole chain is recorded as processed, not only the matched edge.
        if (bAddedToFilletset)
        {
            rProcessedEdge.Append(edgeLoop);
        }

        return bAddedToFilletset;
    }

    // ========================================================================

    public static void WriteToFile(
        IwBrep brep,
        string pFileName,
        IwTArray<CFilletGroup> rFilletSet,
        int lStartFilletSet,
        int lNumFilletSet,
        bool doGlobalMerge,
        bool doPartialMerge,
        int iAccuracy,
        bool bevelCorners
        )
    {
        // These maps turn UniqueIds into list positions, so the file stores positions that can be
        // used after the brep is read back. A duplicate UniqueId would make Dictionary.Add throw.
        Dictionary<int, int> edgeMap = [];

        IwTArray<IwEdge> edges = brep.GetEdges();

        for (int i = 0; i < edges.Size; i++)
        {
            edgeMap.Add(edges[i].UniqueId, i);
        }

        Dictionary<int, int> faceMap = [];

        IwTArray<IwFace> faces = brep.GetFaces();

        for (int i = 0; i < faces.Size; i++)
        {
            faceMap.Add(faces[i].UniqueId, i);
        }

        Dictionary<int, int> vertexMap = [];

        IwTArray<IwVertex> verts = brep.GetVertices();

        for (int i = 0; i < verts.Size; i++)
        {
            vertexMap.Add(verts[i].UniqueId, i);
        }

        // Opens the file with append set to false, so an existing file is overwritten.
        StreamWriter sw = new(pFileName, false);

        // Booleans are written as 1 or 0, which ReadFromFile turns back into true only for the
        // value 1.
        int lGlobalMerge = doGlobalMerge ? 1 : 0;
        int lBevelCorner = bevelCorners ? 1 : 0;
        int lPartialMerge = doPartialMerge ? 1 : 0;

        sw.WriteLine(
            "Total FD={0}, Start FD={1}, Num FD={2}, GlobalMerge={3}, PartialMerge={4}, Accuracy={5}, BevelCorners={6}",
            rFilletSet.Size,
            lStartFilletSet,
            lNumFilletSet,
            lGlobalMerge,
            lPartialMerge,
            iAccuracy,
            lBevelCorner
            );

        // Every group in the list is written. The start and count are only recorded in the header.
        for (int i = 0; i < rFilletSet.Size; i++)
        {
            CFilletGroup _theSet = rFilletSet[i];

            int lEvaluateFilletsNow = _theSet.EvaluateFilletsNow ? 1 : 0;
            int lActive = _theSet.Active ? 1 : 0;

            sw.WriteLine(
                "\n\nFD#={0} Num Targets={1}, Active={2}, EvaluateFilletsNow={3}",
                i,
                _theSet.Targets.Size,
                lActive,
                lEvaluateFilletsNow
                );

            int lCrossSectionType = (int)_theSet.CrossSectionType;
            int lSolverType = (int)_theSet.SolverType;
            int lLawBlendingType = (int)_theSet.LawBlendingType;

            // Doubles use the invariant culture, so the decimal mark is '.', never ',', which
            // ReadNextValue treats as a separator.
            sw.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "        CrossSectionType={0}, BlendScale={1}, SolverType={2}, LawBlendingType={3}",
                lCrossSectionType,
                _theSet.BlendScale,
                lSolverType,
                lLawBlendingType
                ));

            sw.WriteLine(
                "        Num Radii={0}  Num Parameters={1}",
                _theSet.Radii.Size,
                _theSet.Parameters.Size
                );

            for (int j = 0; j < _theSet.Radii.Size; j++)
            {
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "        R={0}", _theSet.Radii[j]));
            }

            for (int j = 0; j < _theSet.Parameters.Size; j++)
            {
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "        P={0}", _theSet.Parameters[j]));
            }

            for (int j = 0; j < _theSet.Targets.Size; j++)
            {
                CFilletTarget curTarg = _theSet.Targets[j];

                int lObjectType = (int)curTarg.m_objectType;

                int edgeIndex = 0;
                int vertexIndex = 0;
                // A target whose id is missing from its map makes the dictionary lookup throw
                // KeyNotFoundException.
                if (curTarg.m_objectType == FilletObjectType.Edge)
                {
                    edgeIndex = edgeMap[curTarg.m_edgeOrFaceID];
                }
                else if (curTarg.m_objectType == FilletObjectType.Face)
                {
                    // A face position is written in the EdgeIndex column, and ReadFromFile reads
                    // that column back into m_edgeOrFaceID.
                    edgeIndex = faceMap[curTarg.m_edgeOrFaceID];
                }
                else if (curTarg.m_objectType == FilletObjectType.Vertex)
                {
                    vertexIndex = vertexMap[curTarg.m_vertexID];
                }
                else
                {
                    IwAssert.Fails();
                }

                // The leading "j)" has no '=', so the reader skips over it while looking for the
                // next value.
                sw.WriteLine(
                    "       {0}) ObjectType={1}, EdgeIndex={2}, VertexIndex={3}",
                    j,
                    lObjectType,
                    edgeIndex,
                    vertexIndex
                    );

                // x follows an '=', but y and z follow only commas. This is why ReadFromFile reads
                // y and z with readImmediate set to true.
                sw.WriteLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "            SelectionPoint={0},{1},{2}, StartLaw={3}, EndLaw={4}",
                    curTarg.m_selectionPoint.x,
                    curTarg.m_selectionPoint.y,
                    curTarg.m_selectionPoint.z,
                    curTarg.m_startLaw,
                    curTarg.m_endLaw
                    ));
            }
        }
        sw.Close();
    }

    // ========================================================================

    private static string ReadNextValue(
        StreamReader sr,
        bool readImmediate
        )
    {
        // Returns the next value. With readImmediate false it first skips characters up to and
        // including the next '='. It then collects characters until a space, comma or newline,
        // which is consumed. Carriage returns are dropped, so files with CRLF line endings read
        // the same way.
        IwAssert.NotNull(sr);
        // The value is gathered in a fixed 128-character buffer, and the returned string is built
        // from the whole buffer.
        char[] valueChars = new char[128];
        int i = 0;
        try
        {
            while ((sr.Peek() >= 0))
            {
                char value = (char)sr.Read();
                // This first phase skips labels. For "Accuracy=2, BevelCorners=1", the first call
                // skips "Accuracy=" and returns "2", and the ',' after it is consumed.
                if ((!readImmediate))
                {
                    if ((value == '='))
                    {
                        readImmediate = true;
                    }
                }

                else
                {
                    // Because the terminator is consumed, the next call that uses readImmediate
                    // starts right at the following value, as for the y and z after "x,".
                    if (value is ' ' or ',' or '\n')
                    {
                        break;
                    }

                    // Skipping '\r' keeps a CRLF line end from being added to the value before the
                    // '\n' stops the read.
                    if (value == '\r')
                    {
                        // Ignore this character
                        continue;
                    }

                    valueChars[i++] = value;
                }
            }
        }
        catch
        {
            IwAssert.Fails();
        }

        // A read error is routed to IwAssert.Fails, and whatever was gathered so far is still
        // returned.
        return new string(valueChars);
    }

    // ========================================================================

    public static void ReadFromFile(
        string pFileName,
        IwTArray<CFilletGroup> rFilletSet,
        out int lStartFilletSet,
        out int lNumFilletSet,
        out bool doGlobalMerge,
        out bool doPartialMerge,
        out int iAccuracy,
        out bool bevelCorners
        )
    {
        // The reads below must follow the order WriteToFile writes in. One value missed or added
        // shifts every value after it.
        FileInfo debugFile = new(pFileName);
        StreamReader textIn = debugFile.OpenText();
        // The first seven values are the header fields, in the order they appear on WriteToFile's
        // first line.
        int lTotalFilletSets = Convert.ToInt32(ReadNextValue(textIn, false));
        lStartFilletSet = Convert.ToInt32(ReadNextValue(textIn, false));
        lNumFilletSet = Convert.ToInt32(ReadNextValue(textIn, false));
        int lInt = Convert.ToInt32(ReadNextValue(textIn, false));
        doGlobalMerge = lInt is 1;
        lInt = Convert.ToInt32(ReadNextValue(textIn, false));
        doPartialMerge = lInt is 1;
        iAccuracy = Convert.ToInt32(ReadNextValue(textIn, false));
        lInt = Convert.ToInt32(ReadNextValue(textIn, false));
        bevelCorners = lInt is 1;
        // The list is cleared, so the file replaces any groups the caller had.
        rFilletSet.ReSet();

        for (int setNum = 0; setNum < lTotalFilletSets; setNum++)
        {
            CFilletGroup curSet = new();
            rFilletSet.Add(curSet);

            // FD#
            ReadNextValue(textIn, false);

            // For each group, the "FD#" value was just read and thrown away. Next come the target
            // count, Active and EvaluateFilletsNow.
            int lNumTargets = Convert.ToInt32(ReadNextValue(textIn, false));
            lInt = Convert.ToInt32(ReadNextValue(textIn, false));
            curSet.Active = lInt is 1;
            lInt = Convert.ToInt32(ReadNextValue(textIn, false));
            curSet.EvaluateFilletsNow = lInt is 1;
            // Enum values come back as the integers WriteToFile wrote, without any range check.
            curSet.CrossSectionType = (FilletCrossSectionType)Convert.ToInt32(ReadNextValue(textIn, false));
            curSet.BlendScale = Convert.ToDouble(ReadNextValue(textIn, false), CultureInfo.InvariantCulture);
            curSet.SolverType = (FilletShapeType)Convert.ToInt32(ReadNextValue(textIn, false));
            curSet.LawBlendingType = (FilletLawBlending)Convert.ToInt32(ReadNextValue(textIn, false));

            int lNumRadii = Convert.ToInt32(ReadNextValue(textIn, false));
            int lNumParams = Convert.ToInt32(ReadNextValue(textIn, false));

            // Read in Radii and Parameters;
            for (int radNum = 0; radNum < lNumRadii; radNum++)
            {
                double dRadius = Convert.ToDouble(ReadNextValue(textIn, false), CultureInfo.InvariantCulture);
                curSet.Radii.Add(dRadius);
            }

            for (int paramNum = 0; paramNum < lNumParams; paramNum++)
            {
                double dParam = Convert.ToDouble(ReadNextValue(textIn, false), CultureInfo.InvariantCulture);
                curSet.Parameters.Add(dParam);
            }

            // Targets follow the radii and parameters, matching the order WriteToFile writes them.
            for (int targNum = 0; targNum < lNumTargets; targNum++)
            {
                CFilletTarget curTarg = new();

                curTarg.m_objectType = (FilletObjectType)Convert.ToInt32(ReadNextValue(textIn, false));
                // This is the EdgeIndex column, so after reading m_edgeOrFaceID holds a list
                // position rather than a UniqueId.
                curTarg.m_edgeOrFaceID = Convert.ToInt32(ReadNextValue(textIn, false));
                curTarg.m_vertexID = Convert.ToInt32(ReadNextValue(textIn, false));
                curTarg.m_selectionPoint.x = Convert.ToDouble(ReadNextValue(textIn, false), CultureInfo.InvariantCulture);
                // y and z are read with readImmediate true because in the file they come after
                // commas, not '=' signs.
                curTarg.m_selectionPoint.y = Convert.ToDouble(ReadNextValue(textIn, true), CultureInfo.InvariantCulture);
                curTarg.m_selectionPoint.z = Convert.ToDouble(ReadNextValue(textIn, true), CultureInfo.InvariantCulture);
                curTarg.m_startLaw = Convert.ToDouble(ReadNextValue(textIn, false), CultureInfo.InvariantCulture);
                curTarg.m_endLaw = Convert.ToDouble(ReadNextValue(textIn, false), CultureInfo.InvariantCulture);

                curSet.Targets.Add(curTarg);
            }
        }
        textIn.Close();
    }

    // ========================================================================

    public static void ProcessFilletSets2(
        IwBrep brep,
        bool doGlobalMerge,
        bool doPartialMerge,
        IwTArray<CFilletGroup> rFilletSet,
        int lStartFilletSet,
        int lNumFilletSet,
        int iAccuracy,
        bool bevelCorners,
        double? optCornerSetBackDist,
        bool writeDebug,
        IwFilletErrorInfo optFilletErrorInfo
        )
    {
        // An empty list returns before any debug output or brep work.
        if (rFilletSet.Size is 0)
        {
            return;
        }

        // When debugging, the groups and the brep are written to a pair of files that share a
        // random number from 0 to 999.
        if (writeDebug)
        {
            Random rand = new();
            int random_num = rand.Next(1000);
            string folderPath = "c:/Temp/Fillet";

            DirectoryInfo folder = new(folderPath);
            if (!folder.Exists)
            {
                folder.Create();
            }

            // D3 pads the number to three digits, so 7 gives "FilletSet_007.txt" and
            // "FilletBrep_007.iwb".
            string debugFileName = folderPath + $"/FilletSet_{random_num:D3}.txt";

            string newBrepFile = folderPath + $"/FilletBrep_{random_num:D3}.iwb";

            WriteToFile(brep, debugFileName, rFilletSet, lStartFilletSet, lNumFilletSet, doGlobalMerge, doPartialMerge, iAccuracy, bevelCorners);

            brep.WriteToFile(newBrepFile, IwFileType.ASCIIFileType, true);
        }

        // The base tolerance is a fraction of the brep tolerance. For a brep tolerance of 0.01,
        // global merge gives 0.001 and otherwise 0.005.
        double baseTol = brep.Tolerance;

        if (doGlobalMerge)
        {
            baseTol /= 10.0;
        }
        else
        {
            baseTol /= 2.0;
        }

        // iAccuracy picks the angle pair: 1 gives 20° and 1.5°, 2 gives 40° and 4°, 3 gives 10°
        // and 1°, and 4 gives 50° and 6°. Any other value keeps 30° and 2°.
        double curvatureTol = 30.0 * Math.PI / 180.0; // 30 degrees to radians
        double pullBackTol = 2.0 * Math.PI / 180.0;
        if (iAccuracy is 1)
        {
            curvatureTol = 20.0 * Math.PI / 180.0; // 20 degrees to radians
            pullBackTol = 1.5 * Math.PI / 180.0;
        }

        if (iAccuracy is 2)
        {
            curvatureTol = 40.0 * Math.PI / 180.0; // 40 degrees to radians
            pullBackTol = 4.0 * Math.PI / 180.0;
        }

        if (iAccuracy is 3)
        {
            curvatureTol = 10.0 * Math.PI / 180.0; // 10 degrees to radians
            pullBackTol = 1.0 * Math.PI / 180.0;
        }

        if (iAccuracy is 4)
        {
            curvatureTol = 50.0 * Math.PI / 180.0; // 50 degrees to radians
            pullBackTol = 6.0 * Math.PI / 180.0;
        }

        IwTArray<IwFace> faces = new(256);
        brep.GetFaces(faces);
        int i;

        for (i = 0; i < faces.Size; i++)
        {
            IwFace currentFace = faces[i];
        }

        IwTArray<IwLawCurve> lawCurves = [];
        // The inner loop adds 1 to i for each group it visits, so it uses up the rest of the
        // range. The outer body therefore runs once, and all selected groups share one executive.
        // When lNumFilletSet is 0 or less, nothing runs.
        for (i = lStartFilletSet; i < lStartFilletSet + lNumFilletSet; i++)
        {
            IwMakeSurfaceBlendSIH selfIntHandler = new(1.0);

            IwFilletExecutive exec = new(brep, false);
            exec.SetSelfIntersectionHandler(selfIntHandler);
            exec.SetDoGlobalMerge(doGlobalMerge);
            exec.SetDoPiecewiseMerge(doPartialMerge);

            IwTArray<IwEdge> edges = new();
            brep.NewMark();
            brep.GetEdges(edges);

            IwTArray<IwFilletSurfaceGenerator> curvGens = new();

            // Indices past the end of rFilletSet and inactive groups are skipped without raising
            // an error.
            for (int filletSetNum = i; filletSetNum < lStartFilletSet + lNumFilletSet; filletSetNum++)
            {
                i++;

                if (filletSetNum >= rFilletSet.Size)
                {
                    continue;
                }

                CFilletGroup currentSet = rFilletSet[filletSetNum];
                if (!currentSet.Active)
                {
                    continue;
                }

                for (int slotNum = 0; slotNum < currentSet.Targets.Size; slotNum++)
                {
                    CFilletTarget target = currentSet.Targets[slotNum];

                    // Only edge targets can be filleted here. A face or vertex target is reported
                    // as InvalidData.
                    if (target.m_objectType is not FilletObjectType.Edge)
                    {
                        IwAssert.Throw(IwThrowExceptions.InvalidData);
                    }

                    // m_edgeOrFaceID is used as a position in the brep edge list just fetched, so
                    // it must be a position as loaded by ReadFromFile. Positions past the end are
                    // skipped.
                    if (target.m_edgeOrFaceID >= edges.Size)
                    {
                        continue;
                    }

                    IwEdge edge = edges[target.m_edgeOrFaceID];
                    // An edge for which no fillet edgeuse is found at the pull-back angle is
                    // skipped.
                    IwEdgeuse filletEdgeuse = IwFilletExecutive.GetFilletEdgeuse(edge, pullBackTol);

                    if (filletEdgeuse is null)
                        continue;

                    bool isApproxArc = false;

                    if (currentSet.CrossSectionType is FilletCrossSectionType.ApproxArc)
                    {
                        isApproxArc = true;
                    }

                    //Allocate Surface Generators
                    IwFilletSurfaceGenerator? currentCO2;
                    // ApproxArc and CircularArc share the circular generator and differ only in
                    // the flag. Its tolerance is 100 times baseTol, so a baseTol of 0.005 gives
                    // 0.5.
                    if (currentSet.CrossSectionType is FilletCrossSectionType.ApproxArc || currentSet.CrossSectionType is FilletCrossSectionType.CircularArc)
                    {
                        currentCO2 = new IwCircularCrossSectionFSG(isApproxArc, baseTol * 100.0, false, false);
                    }
                    else if (currentSet.CrossSectionType is FilletCrossSectionType.Chamfer)
                    {
                        currentCO2 = new IwLinearCrossSectionFSG();
                    }
                    else if (currentSet.CrossSectionType is FilletCrossSectionType.G1Continuity)
                    {
                        // The G1, G2 and G3 cross sections use the blend-curve generator with the
                        // group's BlendScale and a continuity order of 1, 2 or 3.
                        currentCO2 = new IwBlendCurveCrossSectionFSG(currentSet.BlendScale, 1);
                    }
                    else if (currentSet.CrossSectionType is FilletCrossSectionType.G2Continuity)
                    {
                        currentCO2 = new IwBlendCurveCrossSectionFSG(currentSet.BlendScale, 2);
                    }
                    else if (currentSet.CrossSectionType is FilletCrossSectionType.G3Continuity)
                    {
                        currentCO2 = new IwBlendCurveCrossSectionFSG(currentSet.BlendScale, 3);
                    }
                    else
                    {
                        IwAssert.Throw(IwThrowExceptions.InvalidData);
                        currentCO2 = null;
                    }

                    // The generator is kept in curvGens even when no solver is created for this
                    // target below.
                    curvGens.Add(currentCO2);

                    // Every solver type reads Radii[0], so a group with no radii is reported as
                    // InvalidData.
                    if (currentSet.Radii.Size is 0)
                    {
                        IwAssert.Throw(IwThrowExceptions.InvalidData);
                    }

                    IwFilletSolver? currentSolver = null;

                    if (currentSet.SolverType is FilletShapeType.ConstantRadius)
                    {
                        double currentRadius = currentSet.Radii[0];
                        currentSolver = new IwConstantRadiusFS(baseTol, curvatureTol, pullBackTol, currentRadius, filletEdgeuse, null);
                    }
                    else if (currentSet.SolverType is FilletShapeType.ConstantDistance)
                    {
                        double currentDist = currentSet.Radii[0];
                        currentSolver = new IwConstantDistanceFS(baseTol, curvatureTol, pullBackTol, currentDist, filletEdgeuse);
                    }
                    else if (currentSet.SolverType is FilletShapeType.VariableRadius)
                    {
                        // In case we are doing a closed edge, determine which is the
                        // start point so that the law start and end point will stay
                        // "attached" to same end points.
                        IwEdge edgeForLaw = filletEdgeuse.Edge;
                        IwCurve edgeCurve = edgeForLaw.Curve;
                        IwExtent1d edgeInterval = edgeForLaw.Interval;

                        // Drop selection point on edge.
                        edgeCurve.DropPoint(
                            edgeInterval,
                            target.m_selectionPoint,
                            null, // any separating direction
                            edgeForLaw.Tolerance * 10.0,
                            null, // default extrapolation
                            out bool dropPointFound, // drop point success
                            out double dropPointPar, // the drop point we want
                            out double _ // the distance to drop point, ignored
                            );

                        // When the dropped point splits the edge so that the start part is longer,
                        // changeOrder is set. This tells the variable-radius solver that the
                        // selection point lies nearer the edge's end.
                        bool changeOrder = false;
                        if (dropPointFound)
                        {
                            IwExtent1d ext1 = new(edgeInterval.Min, dropPointPar);
                            IwExtent1d ext2 = new(dropPointPar, edgeInterval.Max);
                            if (edgeCurve.ApproximateLength(ext1, 10) > edgeCurve.ApproximateLength(ext2, 10))
                            {
                                changeOrder = true;
                            }
                        }

                        // if the radius is constant, we want a VariableRadiusFS
                        if (currentSet.Parameters.Size is 1)
                        {
                            // A single parameter is expanded in place to [0, 1], and the first
                            // radius is repeated. For example, Radii [2.5] becomes [2.5, 2.5], so
                            // the law is constant and the group keeps this change.
                            currentSet.Parameters[0] = 0.0;
                            currentSet.Parameters.Add(1.0);
                            currentSet.Radii.Add(currentSet.Radii[0]);
                        }

                        IwLawCurve? currentLaw = null;

                        // Load the law domain values
                        bool invalidData = false;
                        IwExtent1d lawExtents = new(target.m_startLaw, target.m_endLaw);
                        // Two parameters with linear interpolation give a straight law from
                        // Radii[0] to Radii[1] over the target's [m_startLaw, m_endLaw] range.
                        if (currentSet.Parameters.Size is 2 && currentSet.LawBlendingType is FilletLawBlending.InterpolateRadii)
                        {
                            currentLaw = new IwLinearLawCurve(currentSet.Radii[0], currentSet.Radii[1], lawExtents);
                        }
                        else
                        {
                            // A closed edge with linear interpolation is switched to cubic
                            // blending on the group itself, so the change remains after this call.
                            if (currentSet.LawBlendingType is FilletLawBlending.InterpolateRadii && filletEdgeuse.Edge.IsClosed())
                            {
                                currentSet.LawBlendingType = FilletLawBlending.CubicBlendRadii;
                            }

                            // The B-spline law gets the blending type as an integer and reports
                            // through invalidData whether it could use the parameters and radii.
                            currentLaw = new IwBSplineLawCurve(currentSet.Parameters, currentSet.Radii, (int)currentSet.LawBlendingType, lawExtents, out invalidData);
                        }

                        if (currentLaw is null)
                        {
                            invalidData = true;
                        }

                        // If the law is invalid, no solver is made and this target produces no
                        // fillet. The radius argument 1.0 is passed because the law supplies the
                        // radii.
                        if (!invalidData)
                        {
                            lawCurves.Add(currentLaw);
                            currentSolver = new IwVariableRadiusFS(baseTol, curvatureTol, pullBackTol, 1.0, filletEdgeuse, currentLaw, changeOrder);
                        }
                    }

                    // Only targets that got a solver are loaded into the executive. Each solver
                    // gets the generator made for its target.
                    if (currentSolver is not null)
                    {
                        currentSolver.SetFilletSurfaceGenerator(currentCO2);
                        exec.LoadFilletSolver(currentSolver);
                    }
                }
            }

            // Corners are built only after all solvers are loaded, and they must exist before
            // their setback distances can be set below.
            exec.CreateFilletCorners(bevelCorners, optFilletErrorInfo);

            // When a setback distance is given, it is applied to every corner.
            if (optCornerSetBackDist.HasValue)
            {
                IwTArray<IwFilletCorner> corners = exec.GetFilletCorners();

                for (int cornIdx = 0; cornIdx < corners.Size; cornIdx++)
                {
                    var corner = corners[cornIdx];
                    corner.SetSetBackDist(optCornerSetBackDist.Value);
                }
            }

            // Filleting runs last, after the solvers, corners and setbacks are all in place.
            exec.DoFilleting(optFilletErrorInfo);
        }
    }
}
