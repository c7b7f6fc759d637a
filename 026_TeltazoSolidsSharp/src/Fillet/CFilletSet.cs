/*
 * Holds groups of fillet targets (edges with radii, law parameters and shape choices), copies and
 * splits them, writes and reads them as keyword text, and applies them to a
 * boundary-representation solid. FindAndExtractLoopEdges moves one matching target out of an
 * existing set into a new set that copies that set's settings, tags the edge and records the
 * tangent edge string as processed. WriteToFile and ReadFromFile use the same order of keyword
 * fields, and GetNextString pulls out each value that follows an '='. ProcessFilletSets2 turns
 * each active set's edge targets into a surface generator and a solver and loads them into one
 * fillet executive. It then builds corners and runs filleting on the solid, and ProcessFilletSets
 * calls it without a corner set-back.
 */
using System;
using System.Linq;
using System.Text;

namespace Teltazo.SolidsSharp.Fillet
{
    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;

    /// <summary>
    /// Each instance describes one fillet operation: shape settings, radii with their law
    /// parameters, and the edge targets they apply to. The copy constructor and ReadFromFile leave
    /// m_pSelections null, and the finalizer disposes it when it has been set.
    /// </summary>
    [Serializable()]
    public class CFilletSet : IwAObject
    {
        /// <summary>
        /// ProcessFilletSets2 fillets only sets that have this flag set and skips inactive ones.
        /// </summary>
        public bool m_bActive;
        public bool m_bEvaluateFilletsNow;
        /// <summary>
        /// Chooses the surface generator. CircularArc and ApproxArc use a circular cross-section,
        /// with ApproxArc turning approximation on. Chamfer uses a linear one, and G1 to G3 use a
        /// blend curve of that continuity order. Any other value throws InvalidData.
        /// </summary>
        public FilletCrossSectionType m_lCrossSectionType;
        /// <summary>
        /// Passed to the blend-curve generators for the G1, G2 and G3 cross-sections; the default
        /// is 1.5.
        /// </summary>
        public double m_dBlendScale;
        /// <summary>
        /// Chooses the solver. ConstantRadius and ConstantDistance take m_vRadii[0], and
        /// VariableRadius builds a law from m_vRadii and m_vParameters. With any other value no
        /// solver is loaded.
        /// </summary>
        public FilletShapeType m_lSolverType;
        /// <summary>
        /// For variable radius with two parameters, InterpolateRadii gives a linear law. Otherwise
        /// the value is cast to int as the B-spline law type, and InterpolateRadii on a closed edge
        /// is replaced by CubicBlendRadii in the set itself.
        /// </summary>
        public FilletLawBlending m_lLawBlendingType;
        /// <summary>
        /// Radius values. ProcessFilletSets2 throws InvalidData when this is empty for a target it
        /// processes. For variable radius the entries pair index by index with m_vParameters.
        /// </summary>
        public IwTArray<double> m_vRadii;
        /// <summary>
        /// Law parameters for the radii. Before the law is built, a single entry is rewritten to 0
        /// and 1, and the first radius is duplicated to match.
        /// </summary>
        public IwTArray<double> m_vParameters;
        /// <summary>
        /// Edge targets. Each target's m_edgeOrFaceID is an index into the solid's edge list as
        /// GetEdges returns it.
        /// </summary>
        public IwTArray<CFilletTarget> m_vTargets;
        public IwSelectionGroup m_pSelections;
        // Modfied Flag - manager to keep track of changes.
        public bool m_bModified;

        /// <summary>
        /// Copies the scalar settings and builds new radius and parameter arrays from the
        /// original's. It also makes a new CFilletTarget from each original target into a fresh
        /// list, so removing targets from the copy leaves the original's list alone. The selection
        /// group is not carried over, and the copy starts unmodified.
        /// </summary>
        public CFilletSet( CFilletSet crOrig )
        {
            m_bActive = (crOrig.m_bActive);
            m_bEvaluateFilletsNow = (crOrig.m_bEvaluateFilletsNow);
            m_lCrossSectionType = (crOrig.m_lCrossSectionType);
            m_dBlendScale = (crOrig.m_dBlendScale);
            m_lSolverType = (crOrig.m_lSolverType);
            m_lLawBlendingType = (crOrig.m_lLawBlendingType);

            m_vRadii = new IwTArray<double>(crOrig.m_vRadii);
            m_vParameters = new IwTArray<double>(crOrig.m_vParameters);
            m_vTargets = new IwTArray<CFilletTarget>();
            foreach (var vTargetTmp in crOrig.m_vTargets)
            {
                m_vTargets.Add(new CFilletTarget(vTargetTmp));
            }

            m_pSelections = null;
            m_bModified = (false);
        }

        /// <summary>
        /// Defaults are inactive, circular-arc cross-section, constant radius, interpolated radii
        /// and blend scale 1.5, with empty radius, parameter and target arrays.
        /// </summary>
        public CFilletSet()
        {
            m_bActive = (false);
            m_bEvaluateFilletsNow = (false);
            m_lCrossSectionType = (FilletCrossSectionType.CircularArc);
            m_dBlendScale = (1.5);
            m_lSolverType = (FilletShapeType.ConstantRadius);
            m_lLawBlendingType = (FilletLawBlending.InterpolateRadii);

            m_pSelections = null;
            m_vRadii = new IwTArray<double>();
            m_vParameters = new IwTArray<double>();
            m_vTargets = new IwTArray<CFilletTarget>();

            m_pSelections = null;
            m_bModified = (false);
        }

        /// <summary>
        /// Disposes the selection group if one was assigned; instances built by either constructor
        /// hold none.
        /// </summary>
        ~CFilletSet()
        {
            if (m_pSelections != null)
            {
                m_pSelections.Dispose();
            }
        }

        /// <summary>
        /// Builds a one-line summary for a list display, chosen by solver type. Variable radius
        /// passes the first and last radius, while constant distance and every other type pass the
        /// first radius, each along with the target count. With no radii nothing is appended and
        /// the result is an empty string.
        /// </summary>
        public String ToListBoxString()
        {
            StringBuilder cOutString = new StringBuilder();
            if (m_lSolverType == FilletShapeType.VariableRadius)
            {
                if (m_vRadii.Size > 0)
                    cOutString.AppendFormat("FILLETSET:%f-%f   (%d) Objects", m_vRadii[0], m_vRadii.LastElement, m_vTargets.Size);
            }
            else if (m_lSolverType == FilletShapeType.ConstantDistance)
            {
                if (m_vRadii.Size > 0)
                    cOutString.AppendFormat("FILLETSET: %f (distance)   (%d) Objects", m_vRadii[0], m_vTargets.Size);
            }
            else
            {
                 if (m_vRadii.Size > 0)
                     cOutString.AppendFormat("FILLETSET: %f (radius)  (%d) Objects", m_vRadii[0], m_vTargets.Size);
            }

            return cOutString.ToString();
        }

        /*********************/

        public static bool FindAndExtractLoopEdges(IwBrep pTargetBrep, IwEdge pEdgeOfLoop, IwTArray<CFilletSet> rFilletSet, IwTArray<IwEdge> rProcessedEdge, out CFilletSet rpNewFilletSet)
        {
            // The out value stays null whenever no target is moved, including the empty-list
            // return just below.
            rpNewFilletSet = null;
            if (rFilletSet.Size == 0) {
                return (false);
            }
            IwTArray<IwEdge> vEdges = new IwTArray<IwEdge>();
            pTargetBrep.GetEdges(vEdges);
            IwTArray<IwEdge> vTangentEdges = new IwTArray<IwEdge>();
            IwTArray<IwOrientationType> vTangentEdgeOrientations = new IwTArray<IwOrientationType>();
            // Fills vTangentEdges by calling FindTangentEdgeString on pEdgeOfLoop with 3.0 as its
            // first argument. These edges are the candidates matched against fillet targets below.
            pEdgeOfLoop.FindTangentEdgeString(3.0, vTangentEdges, vTangentEdgeOrientations);
            // Index of the just-added target in the new set's target list. It stays 0 because the
            // search ends after the first match.
            int lEdgeOfLoop = 0;
            bool bFound = false;
            // Searches the sets from last to first and stops after the first matching target, so
            // at most one target moves per call. Walking backwards keeps the indices of earlier
            // sets valid when a later set is removed.
            for (int lFilletSet = rFilletSet.Size; (lFilletSet > 0) && !bFound; --lFilletSet) {
                if (rFilletSet.Size == 0) {
                    return (true);
                }
                CFilletSet pThisFilletSet = rFilletSet[lFilletSet - 1];
                for (int lTangentEdge = 0; lTangentEdge < vTangentEdges.Size; lTangentEdge++) {
                    IwEdge pCheckEdge = vTangentEdges[lTangentEdge];
                    int lCheckEdge = 0;
                    // Target IDs are indices into the solid's edge list, so each candidate edge is
                    // turned into its position in vEdges before comparison.
                    bool wasFound = vEdges.FindElement(pCheckEdge, out lCheckEdge);
                    for (int lTarget = 0; lTarget < pThisFilletSet.m_vTargets.Size; lTarget++) {
                        CFilletTarget pTarget = pThisFilletSet.m_vTargets[lTarget];
                        if (pTarget.m_edgeOrFaceID == lCheckEdge) {
                            // The first match creates the new set as a copy of this set's settings
                            // with its targets cleared, so only the moved target ends up in it.
                            if (rpNewFilletSet == null) {
                                rpNewFilletSet = new CFilletSet(pThisFilletSet);
                                rpNewFilletSet.m_vTargets.ReSet();
                            }
                            rpNewFilletSet.m_vTargets.Add(pTarget);
                            // A standalone-reference attribute is attached to the edge, and the
                            // same attribute object is tagged on the moved target, linking the
                            // two.
                            IwAttribute pAFillMark = new IwAttribute(110, IwAttributeBehaviorType.StandaloneReference);
                            pCheckEdge.AddAttribute(pAFillMark);
                            rpNewFilletSet.m_vTargets[lEdgeOfLoop].SetTagAttribute(pAFillMark);
                            ++lEdgeOfLoop;
                            // The target is taken out of its original set. A set left with no
                            // targets is removed from rFilletSet, which shrinks the caller's list.
                            pThisFilletSet.m_vTargets.RemoveAt(lTarget);
                            if (pThisFilletSet.m_vTargets.Size == 0) {
                                rFilletSet.RemoveAt(lFilletSet - 1);
                            }
                            bFound = true;
                            break;
                        }
                    }
                    if (bFound) {
                        break;
                    }
                }
            }
            // Only on success are all edges of the tangent string appended to rProcessedEdge, not
            // just the matched one.
            if (bFound) {
                int lProccessed = rProcessedEdge.Append(vTangentEdges);
            }
            return (bFound);
        }

        /*********************/

        public static void WriteToFile(
            string pFileName,
            IwTArray<CFilletSet> rFilletSet,
            int lStartFilletSet,
            int lNumFilletSet,
            bool bDoGlobalMerge,
            bool bDoPartialMerge,
            int iAccuracy,
            bool bBevelCorners)
        {
            // With append set to false the file is created or overwritten, and the using block
            // disposes the writer.
            using (var pWriteFile = new System.IO.StreamWriter(
                pFileName,
                false))
            {
                // Booleans become 1 or 0 here, which matches ReadFromFile treating only 1 as true.
                int lDoGlobalMerge = bDoGlobalMerge ? 1 : 0,
                    lBevelCorners = bBevelCorners ? 1 : 0,
                    lDoPartialMerge = bDoPartialMerge ? 1 : 0;

                // Header fields are set count, start index, number of sets to process, the two
                // merge flags, accuracy and bevel flag, in the order ReadFromFile consumes them.
                pWriteFile.WriteLine("FILLETSETS= %d StartSet= %d NumSets= %d Global= %d Partial= %d Accuracy= %d Bevel= %d",
                    rFilletSet.Size, lStartFilletSet, lNumFilletSet, lDoGlobalMerge, lDoPartialMerge, iAccuracy,
                    lBevelCorners);

                // Every set in the list is written, not only the range given by lStartFilletSet
                // and lNumFilletSet.
                for (int set = 0;
                     set < rFilletSet.Size;
                     set++)
                {
                    var pThisFilletSet = rFilletSet[set];
                    pWriteFile.WriteLine("%d FILLETS= %d ACTIVE= %d EVALUATE= %d",
                        set,
                        pThisFilletSet.m_vTargets.Size,
                        pThisFilletSet.m_bActive,
                        pThisFilletSet.m_bEvaluateFilletsNow
                        );

                    pWriteFile.WriteLine("TYPE= %d SCALE= %f SOLVER= %d BLENDLAW= %d",

                        pThisFilletSet.m_lCrossSectionType,
                        pThisFilletSet.m_dBlendScale,
                        pThisFilletSet.m_lSolverType,
                        pThisFilletSet.m_lLawBlendingType);

                    // The counts come before the values so the reader knows how many radius and
                    // parameter entries follow, one per line.
                    pWriteFile.WriteLine("RADIICOUNT= %d LAWCOUNT= %d", pThisFilletSet.m_vRadii.Size,
                        pThisFilletSet.m_vParameters.Size);

                    for (int radius = 0; radius < pThisFilletSet.m_vRadii.Size; radius++)
                        pWriteFile.WriteLine("%f", pThisFilletSet.m_vRadii[radius]);

                    for (int param = 0; param < pThisFilletSet.m_vParameters.Size; param++)
                        pWriteFile.WriteLine("%f", pThisFilletSet.m_vParameters[param]);

                    // Each target takes two lines: first its type and edge and vertex IDs, then
                    // the selection point with its start and end law values.
                    for (int target = 0; target < pThisFilletSet.m_vTargets.Size; target++)
                    {
                        var pThisTarget = pThisFilletSet.m_vTargets[target];
                        pWriteFile.WriteLine("%d TYPE= %d EDGEID= %d VTXID= %d",
                            target,
                            pThisTarget.m_objectType,
                            pThisTarget.m_edgeOrFaceID,
                            pThisTarget.m_vertexID
                            );

                        pWriteFile.WriteLine("POINT= %f %f %f STARTLAW= %f ENDLAW= %f",
                            pThisTarget.m_selectionPoint.x,
                            pThisTarget.m_selectionPoint.y,
                            pThisTarget.m_selectionPoint.z,
                            pThisTarget.m_startLaw,
                            pThisTarget.m_endLaw);
                    }
                }

                pWriteFile.Close();

                return;
            }
        }

        /// <summary>
        /// Reads the next value token. With bGrabAlphaString false it skips characters up to and
        /// including the next '=', then collects characters until a space, newline or comma,
        /// ignoring carriage returns. With true it collects from the current position, which
        /// ReadFromFile uses for the point's y and z because they have no '=' of their own. The
        /// terminating character is consumed, and end of file also ends the token.
        /// </summary>
        static string GetNextString(System.IO.StreamReader pReadFile, bool bGrabAlphaString)
        {
            IwAssert.NotNull(pReadFile);
            // Tokens go into a fixed 128-character buffer. A longer token throws an index
            // exception inside the try, and the catch calls IwAssert.Fails.
            char[] cTmpString = new char[128];
            int iStringPtr = 0;
            try
            {
                while (pReadFile.Peek() >= 0)
                {
                    char cTmpChar = (char)((pReadFile.Read()));

                    if (!bGrabAlphaString)
                    {
                        if (cTmpChar == '=')
                        {
                            bGrabAlphaString = true;
                        }
                    }
                    else
                    {
                        if (cTmpChar == ' ' ||
                            cTmpChar == '\n' ||
                            cTmpChar == ',')
                        {
                            break;
                        }
                        else if (cTmpChar == '\r')
                        {
                            continue;
                        }
                        else
                        {
                            cTmpString[iStringPtr++] = cTmpChar;
                        }
                    }
                }
            }
            catch
            {
                IwAssert.Fails();
            }
            return new String(cTmpString);
        }

        /// <summary>
        /// Reads a file in WriteToFile's layout, replaces the contents of rFilletSet, and returns
        /// the header's run options through the out parameters. Every value is fetched with
        /// GetNextString and converted with Convert, so a non-numeric field throws a
        /// FormatException from the conversion.
        /// </summary>
        public static void ReadFromFile(
            string pFileName,
            IwTArray<CFilletSet> rFilletSet,
            out int lStartFilletSet,
            out int lNumFilletSet,
            out bool bDoGlobalMerge,
            out bool bDoPartialMerge,
            out int iAccuracy,
            out bool bBevelCorners)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(pFileName);
            var pReadFile = fi.OpenText();
            int lTmpVar, iNumFilletSets;

            // Header order is number of sets, start index, number to process, global merge,
            // partial merge, accuracy and bevel corners.
            iNumFilletSets = System.Convert.ToInt32(GetNextString(pReadFile, false));
            lStartFilletSet = System.Convert.ToInt32(GetNextString(pReadFile, false));
            lNumFilletSet = System.Convert.ToInt32(GetNextString(pReadFile, false));
            lTmpVar = System.Convert.ToInt32(GetNextString(pReadFile, false));

            // Only 1 sets the flag; 0 or any other value gives false, the same rule the
            // comparisons below use.
            switch (lTmpVar)
            {
                case 1:
                    bDoGlobalMerge = true;
                    break;
                default:
                    bDoGlobalMerge = false;
                    break;
            }
            lTmpVar = System.Convert.ToInt32(GetNextString(pReadFile, false));
            bDoPartialMerge = (lTmpVar == 1);
            iAccuracy = System.Convert.ToInt32(GetNextString(pReadFile, false));
            lTmpVar = System.Convert.ToInt32(GetNextString(pReadFile, false));
            bBevelCorners = (lTmpVar == 1);

            // Existing entries are discarded before the sets from the file are added.
            rFilletSet.ReSet();

            for (int set = 0;
                 set < iNumFilletSets;
                 set++)
            {
                // The set is built with default settings and added to the list at once, and the
                // fields read next overwrite those defaults.
                CFilletSet pThisFilletSet = new CFilletSet();
                rFilletSet.Add(pThisFilletSet);

                String pString = GetNextString(pReadFile, false);
                // iTmpVar sets how many targets the loop at the end of this set reads.
                int iTmpVar = System.Convert.ToInt32(GetNextString(pReadFile, false));
                lTmpVar = System.Convert.ToInt32(GetNextString(pReadFile, false));
                pThisFilletSet.m_bActive = (lTmpVar == 1);
                lTmpVar = System.Convert.ToInt32(GetNextString(pReadFile, false));
                pThisFilletSet.m_bEvaluateFilletsNow = (lTmpVar == 1);

                // Enum fields are read as integers and cast without a range check, so an
                // out-of-range value is stored as it is.
                pThisFilletSet.m_lCrossSectionType = (FilletCrossSectionType)(System.Convert.ToInt32(GetNextString(pReadFile, false)));
                pThisFilletSet.m_dBlendScale = System.Convert.ToDouble(GetNextString(pReadFile, false));
                pThisFilletSet.m_lSolverType = (FilletShapeType)(System.Convert.ToInt32(GetNextString(pReadFile, false)));
                pThisFilletSet.m_lLawBlendingType = (FilletLawBlending)(System.Convert.ToInt32(GetNextString(pReadFile, false)));
                int iRadiiCount = System.Convert.ToInt32(GetNextString(pReadFile, false));
                int iParamCount = System.Convert.ToInt32(GetNextString(pReadFile, false));

                // Radius values are read first, then parameter values, each count taken from the
                // two counts just read.
                for (int radius = 0; radius < iRadiiCount; radius++)
                {
                    double dTmpVar = System.Convert.ToDouble(GetNextString(pReadFile, false));
                    pThisFilletSet.m_vRadii.Add(dTmpVar);
                }

                for (int lParam = 0; lParam < iParamCount; lParam++)
                {
                    double dTmpVar = System.Convert.ToDouble(GetNextString(pReadFile, false));
                    pThisFilletSet.m_vParameters.Add(dTmpVar);
                }

                for (int target = 0; target < iTmpVar; target++)
                {
                    CFilletTarget pThisTarget = new CFilletTarget();
                    pThisTarget.m_objectType = (FilletObjectType)(Convert.ToInt32(GetNextString(pReadFile, false)));
                    pThisTarget.m_edgeOrFaceID = System.Convert.ToInt32(GetNextString(pReadFile, false));
                    pThisTarget.m_vertexID = System.Convert.ToInt32(GetNextString(pReadFile, false));
                    // x follows the '=' after POINT. y and z are read with bGrabAlphaString true
                    // because only spaces separate them from x.
                    pThisTarget.m_selectionPoint.x = System.Convert.ToDouble(GetNextString(pReadFile, false));
                    pThisTarget.m_selectionPoint.y = System.Convert.ToDouble(GetNextString(pReadFile, true));
                    pThisTarget.m_selectionPoint.z = System.Convert.ToDouble(GetNextString(pReadFile, true));
                    pThisTarget.m_startLaw = System.Convert.ToDouble(GetNextString(pReadFile, false));
                    pThisTarget.m_endLaw = System.Convert.ToDouble(GetNextString(pReadFile, false));
                    pThisFilletSet.m_vTargets.Add(pThisTarget);
                }
            }

            pReadFile.Close();
            return;
        }

        /// <summary>
        /// Fillets the solid with lNumFilletSet sets starting at lStartFilletSet, skipping inactive
        /// sets and indices past the end of the list. One fillet executive gets a solver for every
        /// usable edge target. Then corners are created, optionally given the set-back distance,
        /// and DoFilleting runs with pOptFilletErrorInfo passed through.
        /// </summary>
        public static void ProcessFilletSets2(IwBrep pBrep, bool bDoGlobalMerge, bool bDoPartialMerge, IwTArray<CFilletSet> rFilletSet, int lStartFilletSet, int lNumFilletSet, int iAccuracy, bool bBevelCorners, double? dOptCornerSetBackDist, bool bWriteDebug, IwFilletErrorInfo pOptFilletErrorInfo)
        {
            if (rFilletSet.Size == 0)
            {
                return;
            }

            // With bWriteDebug, the set list and the solid are written into a DEBUG folder
            // relative to the working directory, and the folder is created first if it is absent.
            if (bWriteDebug)
            {
                int vObjID = new Random().Next(1000);
                // create the debug directory if necessary

                String debugDir = "DEBUG\\";
                System.IO.DirectoryInfo debugDirectory = new System.IO.DirectoryInfo(debugDir);
                if (!debugDirectory.Exists)
                    debugDirectory.Create();


                // Write out the file of filleting information

                string filletFileName = debugDir + String.Format("segfil_%d.txt", vObjID);


                WriteToFile(
                    filletFileName,
                    rFilletSet,
                    lStartFilletSet, lNumFilletSet, bDoGlobalMerge, bDoPartialMerge, iAccuracy, bBevelCorners);

                // Write out the IWS version of defaults
                string brepFileName = debugDir + String.Format("segbre_%d.ias", vObjID);
                pBrep.WriteToFile(brepFileName,
                    IwFileType.ASCIIFileType,
                    true);
            }

            // Tolerance must be depend (for the most part) on the size of the part - however what size?
            double dSizeTolerance = pBrep.Tolerance;
            // The solid's tolerance is cut to one tenth with global merging and to one half
            // otherwise; a tolerance of 0.01 gives 0.001 or 0.005.
            if (bDoGlobalMerge)
            {
                dSizeTolerance /= 10.0;
            }
            else
            {
                dSizeTolerance /= 2.0;
            }
            // Angle tolerances are in radians. The default pair is 30 and 2 degrees, and accuracy
            // levels 1 to 4 change it to 20 and 1.5, 40 and 4, 10 and 1, or 50 and 6 degrees. Any
            // other accuracy keeps the defaults.
            double cos_angle_tolerance = 0.5235987755982988; // = PI/6.0
            double cot_angle_mismatch_tolerance = 0.03490658503988659; // = PI/90.0
            if (iAccuracy == 1)
            {
                cos_angle_tolerance = 0.3490658503988659; // = PI/9.0
                cot_angle_mismatch_tolerance = 0.02617993877991494; // = PI/120.0
            }
        
            if (iAccuracy == 2)
            {
                cos_angle_tolerance = 0.6981317007977318; // = PI/4.5
                cot_angle_mismatch_tolerance = 0.06981317007977318; // = PI/45.0
            }
            if (iAccuracy == 3)
            {
                cos_angle_tolerance = 0.17453292519943295; // = PI/18.0
                cot_angle_mismatch_tolerance = 0.017453292519943295; // = PI/180.0
            }
            if (iAccuracy == 4)
            {
                cos_angle_tolerance = 0.8726646259971648; // = PI/3.6
                cot_angle_mismatch_tolerance = 0.10471975511965977; // = PI/30
            }

            IwTArray<IwFace> vFaces = new IwTArray<IwFace>(
            256);
            pBrep.GetFaces(vFaces);

            IwTArray<IwLawCurve> vCrossSectionLaws = new IwTArray<IwLawCurve>();
            /*
             * We must store all of our cross section laws in a separated array, since we aren't
             * guaranteed to build all the fillets in the same pass - and then the solver would
             * have pointers to destructed laws.
            */

            for (int set = lStartFilletSet;
            set < lStartFilletSet + lNumFilletSet;
            set++)
            {
                // A fresh self-intersection handler and executive are made on each outer pass, and
                // both merge options are set before any solver is loaded.
                IwMakeSurfaceBlendSIH pSIH = new IwMakeSurfaceBlendSIH(1.0);
                IwFilletExecutive pExec = new IwFilletExecutive(pBrep, false);
                pExec.SetSelfIntersectionHandler(pSIH);

                pExec.SetDoGlobalMerge(bDoGlobalMerge);
                pExec.SetDoPiecewiseMerge(bDoPartialMerge);
                IwTArray<IwEdge> vEdges = new IwTArray<IwEdge>();
                int mark = pBrep.NewMark();
                // Edges are fetched on each pass, so target IDs index the solid's current edge
                // order.
                pBrep.GetEdges(vEdges);

                IwTArray<IwFilletSurfaceGenerator> aSurfaceGens = new IwTArray<IwFilletSurfaceGenerator>();
                // Resolution for the circular generator is 100 times the size tolerance, so 0.001
                // gives 0.1.
                double dResabs = dSizeTolerance * 100;
                for (int set2 = set; set2 < lStartFilletSet + lNumFilletSet; set2++)
                {
                    // Assigning set lets the outer loop's increment end it after this inner loop,
                    // which visits every remaining index. All requested sets therefore go to this
                    // one executive, and filleting runs once.
                    set = set2; // By reference
                    if (set2 >= rFilletSet.Size)
                    {
                        continue;
                    }
                    CFilletSet pThisFilletSet = rFilletSet[set2];
                    if (!pThisFilletSet.m_bActive)
                    {
                        continue;
                    }
                    for (int target = 0; target < pThisFilletSet.m_vTargets.Size; target++)
                    {
                        CFilletTarget pTarget = pThisFilletSet.m_vTargets[target];

                        // Only edge targets are handled; any other object type throws InvalidData
                        // and aborts the whole run.
                        if (pTarget.m_objectType !=
                        FilletObjectType.Edge)
                        {
                            IwAssert.Throw(IwThrowExceptions.InvalidData);
                        }
                        // IDs at or beyond the current edge count are skipped without error.
                        if (pTarget.m_edgeOrFaceID >= vEdges.Size)
                        {
                            continue;
                        }

                        // GetFilletEdgeuse picks the edge use to fillet from, using the mismatch
                        // tolerance; a null result skips the target.
                        IwEdgeuse pRadEdgeuse = IwFilletExecutive.GetFilletEdgeuse(vEdges[pTarget.m_edgeOrFaceID], cot_angle_mismatch_tolerance);
                        if (pRadEdgeuse == null)
                        {
                            continue;
                        }
                        // make the fillet surface generator
                        bool bApprox = false;
                        // ApproxArc shares the circular generator with CircularArc and differs
                        // only in this approximation flag.
                        if (pThisFilletSet.m_lCrossSectionType == FilletCrossSectionType.ApproxArc)
                        {
                            bApprox = true;
                        }
                        IwFilletSurfaceGenerator pSurfaceGen = null;
                        if ((pThisFilletSet.m_lCrossSectionType == FilletCrossSectionType.CircularArc) || (pThisFilletSet.m_lCrossSectionType == FilletCrossSectionType.ApproxArc))
                        {
                            pSurfaceGen = new IwCircularCrossSectionFSG(bApprox, dResabs, false, false);
                        }
                        else if (pThisFilletSet.m_lCrossSectionType == FilletCrossSectionType.Chamfer)
                        {
                            pSurfaceGen = new IwLinearCrossSectionFSG();
                        }
                        else if (pThisFilletSet.m_lCrossSectionType == FilletCrossSectionType.G1Continuity)
                        {
                            // The blend-curve generator takes the blend scale and the continuity
                            // order, which is 1, 2 or 3.
                            pSurfaceGen = new IwBlendCurveCrossSectionFSG(pThisFilletSet.m_dBlendScale, 1);
                        }
                        else if (pThisFilletSet.m_lCrossSectionType == FilletCrossSectionType.G2Continuity)
                        {
                            pSurfaceGen = new IwBlendCurveCrossSectionFSG(pThisFilletSet.m_dBlendScale, 2);
                        }
                        else if (pThisFilletSet.m_lCrossSectionType == FilletCrossSectionType.G3Continuity)
                        {
                            pSurfaceGen = new IwBlendCurveCrossSectionFSG(pThisFilletSet.m_dBlendScale , 3);
                        }
                        else
                        {
                            IwAssert.Throw(IwThrowExceptions.InvalidData);
                        }
                        aSurfaceGens.Add(pSurfaceGen);

                        // Every solver reads at least m_vRadii[0], so an empty radius list throws
                        // InvalidData.
                        if (pThisFilletSet.m_vRadii.Size == 0)
                        {
                            IwAssert.Throw(IwThrowExceptions.InvalidData);
                        }

                        IwFilletSolver pSolver = null;
                        if (pThisFilletSet.m_lSolverType == FilletShapeType.ConstantRadius)
                        {
                            // Constant radius and constant distance both use only the first
                            // radius; further entries are ignored.
                            double dTmpRadius = pThisFilletSet.m_vRadii[0];

                            pSolver = new IwConstantRadiusFS(dSizeTolerance,
                            cos_angle_tolerance,
                            cot_angle_mismatch_tolerance,
                            dTmpRadius,
                            pRadEdgeuse,
                            null);
                        }
                        else if (pThisFilletSet.m_lSolverType ==
                        FilletShapeType.ConstantDistance)
                        {
                            double dTmpRadius = pThisFilletSet.m_vRadii[0];
                            pSolver = new IwConstantDistanceFS(dSizeTolerance, cos_angle_tolerance, cot_angle_mismatch_tolerance,
                            dTmpRadius, pRadEdgeuse);
                        }
                        else if (pThisFilletSet.m_lSolverType ==
                        FilletShapeType.VariableRadius)
                        {
                            // We need to figure out where our point is on this curve.
                            IwEdge pVarEdge = pRadEdgeuse.Edge;
                            IwCurve pVarCurve = pVarEdge.Curve;
                            IwExtent1d vVarEdgeIntv = pVarEdge.Interval;

                            bool bDrop;
                            double dDropDist, dDropParam;

                            // Projects the selection point onto the edge curve within the edge
                            // interval, using ten times the edge tolerance. bDrop reports success
                            // and dDropParam gives the curve parameter found.
                            pVarCurve.DropPoint(vVarEdgeIntv, pTarget.m_selectionPoint, default(IwVector3d?),
                                pVarEdge.Tolerance * 10.0, null, out bDrop, out dDropDist, out dDropParam);

                            // ok, we've dropped our pont.
                            // if part of our fillet overlaps our splitting point, there will be an issue.
                            // check if we're overlapping, and if so, put our law in the lower part of the curve.
                            bool bBeginAtRoot = false;
                            // The law begins at the root when the curve part before the dropped
                            // point is longer than the part after. For example, on [0, 1] with the
                            // point at 0.7 on an evenly parameterized curve, the lower part is
                            // longer and bBeginAtRoot becomes true. If the drop fails it stays
                            // false.
                            if (bDrop)
                            {
                                IwExtent1d vPartA, vPartB;
                                vPartA = new IwExtent1d(vVarEdgeIntv.Min, dDropParam);
                                vPartB = new IwExtent1d(dDropParam, vVarEdgeIntv.Max);

                                if (pVarCurve.ApproximateLength(vPartA, 10) > pVarCurve.ApproximateLength(vPartB, 10)) { 
                                    bBeginAtRoot = true;
                                }
                            }

                            // A single parameter is expanded into a constant law, so parameters
                            // [0.4] with radii [2] become [0, 1] and [2, 2]. This changes the set
                            // itself, and later targets, runs and WriteToFile see the expanded
                            // arrays.
                            if(pThisFilletSet.m_vParameters.Size == 1)
                            {
                                pThisFilletSet.m_vParameters[0] = 0.0;
                                pThisFilletSet.m_vParameters.Add(1.0);
                                pThisFilletSet.m_vRadii.Add(pThisFilletSet.m_vRadii[0]);
                            }

                            IwLawCurve pTmpLawCurve = null;
                            bool bFailed = false;
                            // The law runs over the target's own start and end law values.
                            IwExtent1d vTmpIntv = new IwExtent1d(pTarget.m_startLaw, pTarget.m_endLaw);
                            // Two parameters with InterpolateRadii give a linear law from the
                            // first radius to the second.
                            if ((pThisFilletSet.m_vParameters.Size == 2) &&
                                (pThisFilletSet.m_lLawBlendingType == FilletLawBlending.InterpolateRadii))
                            {
                                /* to save error room, creae an linear law curve */
                                pTmpLawCurve = new IwLinearLawCurve(pThisFilletSet.m_vRadii[0], pThisFilletSet.m_vRadii[1], vTmpIntv);
                            }
                            else
                            {
                                if (pThisFilletSet.m_lLawBlendingType == FilletLawBlending.InterpolateRadii)
                                {
                                    // For a closed edge, InterpolateRadii is switched to
                                    // CubicBlendRadii on the set, and the change persists for its
                                    // remaining targets and later runs.
                                    if (pRadEdgeuse.Edge.IsClosed())
                                    {
                                        // interpolation is not supported
                                        pThisFilletSet.m_lLawBlendingType = FilletLawBlending.CubicBlendRadii;
                                    }
                                }
                                // The blending enum's integer value is passed as the B-spline law
                                // type, and bFailed reports whether construction failed.
                                pTmpLawCurve = new IwBSplineLawCurve(pThisFilletSet.m_vParameters, pThisFilletSet.m_vRadii,
                                    (int)pThisFilletSet.m_lLawBlendingType,
                                    vTmpIntv, out bFailed);
                            }
                            if (pTmpLawCurve == null)
                            {
                                bFailed = true;
                            }

                            // On failure no solver is made and the target is skipped silently.
                            // Successful laws are kept in vCrossSectionLaws for the rest of this
                            // call, and the solver receives 1.0 as its radius argument alongside
                            // the law.
                            if (!bFailed)
                            {
                                vCrossSectionLaws.Add(pTmpLawCurve);

                                pSolver = new IwVariableRadiusFS(dSizeTolerance, cos_angle_tolerance, cot_angle_mismatch_tolerance,
                                1.0, pRadEdgeuse, pTmpLawCurve, bBeginAtRoot);
                            }
                        }
                        // A null solver, from an unhandled solver type or a failed law, means the
                        // target adds nothing to the executive.
                        if (pSolver != null)
                        {
                            pSolver.SetFilletSurfaceGenerator(pSurfaceGen);
                            pExec.LoadFilletSolver(pSolver);
                        }
                    }
                }
                // Corners are created only after every solver is loaded, using the bevel flag.
                // Set-back distances are then applied to them before DoFilleting runs.
                pExec.CreateFilletCorners(bBevelCorners, pOptFilletErrorInfo);
                if (dOptCornerSetBackDist != null)
                {
                    var vCorners = pExec.GetFilletCorners();
                    for (int lCornerInx = 0; lCornerInx < vCorners.Size; lCornerInx++)
                    {
                        vCorners[lCornerInx].SetSetBackDist(dOptCornerSetBackDist.Value);
                    }
                }
                pExec.DoFilleting(pOptFilletErrorInfo);
            }
        }

        /// <summary>
        /// Same as ProcessFilletSets2 with no corner set-back distance.
        /// </summary>
        public static void ProcessFilletSets(IwBrep pBrep, bool bDoGlobalMerge, bool bDoPartialMerge, IwTArray<CFilletSet> rFilletSet, int lStartFilletSet, int lNumFilletSet, int iAccuracy, bool bBevelCorners, bool bWriteDebug, IwFilletErrorInfo pOptFilletErrorInfo)
        {
            ProcessFilletSets2(
                pBrep, bDoGlobalMerge, bDoPartialMerge, rFilletSet, lStartFilletSet, lNumFilletSet, iAccuracy, bBevelCorners, null, bWriteDebug, pOptFilletErrorInfo);
        }
    }
}
