/*
 * Keeps lists of fillet groups (CFilletGroup, each holding CFilletTarget entries for brep edges)
 * and turns them into rounded edges on an IwBrep. Edges are added to the selected group singly or
 * as a tangent-continuous string, and each target gets a slice of the string's length as its law
 * interval. RoundBrepEdges loads all targets in a range into one IwFilletExecutive and runs
 * corners and filleting in place. RoundBrepEdgesWithRetry wraps that with target clean-up,
 * problem-driven edge-loop groups, manifold checks and a final merge-enabled attempt. Helper
 * methods pick edges and faces from points, tag brep entities, sample display circles along fillet
 * targets, and choose the edgeuse a fillet is built on.
 */
using System;
using System.Linq;
using System.Text;
using static Teltazo.SolidsSharp.Core.Gfx;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Construction;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Has only static methods, so all state lives in the brep and the fillet-group arrays the
    /// caller passes in.
    /// </summary>
    public class IwFilletInterface
    {
        /// <summary>
        /// Removes edge lEdgeIndex from every group that has it as an Edge target, and flags each
        /// changed group as Modified; riSelectedFilletSet is only read here.
        /// </summary>
        public static void RemoveEdge(int lEdgeIndex, IwTArray<CFilletGroup> rFilletSet, ref int riSelectedFilletSet)
        {
            // An edge index equal to 99999999 is ignored and leaves every group unchanged.
            if (lEdgeIndex == 99999999)
            {
                return;
            }

            if (riSelectedFilletSet >= 0)
            {
                if (riSelectedFilletSet < rFilletSet.Size)
                {
                    CFilletGroup pFS = rFilletSet[riSelectedFilletSet];
                }
            }
            // Scans every group, not just the selected one, so the edge is gone from the whole set
            // list afterwards.
            for (int i = 0; i < rFilletSet.Size; i++)
            {
                CFilletGroup pFS = rFilletSet[i];
                for (int j = 0; j < pFS.Targets.Size; j++)
                {
                    CFilletTarget pT = pFS.Targets[j];
                    if (pT.m_objectType == FilletObjectType.Edge)
                    {
                        if (pT.m_edgeOrFaceID == lEdgeIndex)
                        {
                            // The break is needed because RemoveAt shifts later targets down, so
                            // index j now holds a different target; it also means only the first
                            // matching target in each group is removed.
                            pFS.Targets.RemoveAt(j, 1);
                            pFS.Modified = true;
                            break;
                        }
                    }
                }
            }
        }

        //-----------------------------------------------------------------------------
        //
        //     FUNCTION:    IsEdgeUsed
        //     DESCRIPTION: Checks to see if an edge is used in any fillet set
        //     RETURNS:
        //     INPUT:
        //     OUTPUT:
        //
        //-----------------------------------------------------------------------------
        public static bool IsEdgeUsed(int lEdgeIndex, IwTArray<CFilletGroup> rFilletSet)
        {
            // Compares m_edgeOrFaceID against lEdgeIndex for every target, whatever its object
            // type, and returns on the first match; with no groups or no targets the result is
            // false.
            bool bUsed = false;

            foreach (CFilletGroup pFilletSet in rFilletSet)
            {
                foreach (CFilletTarget pT in pFilletSet.Targets)
                {
                    if (pT.m_edgeOrFaceID == lEdgeIndex)
                    {
                        return true;
                    }
                }
            }
            return bUsed;
        }


        //-----------------------------------------------------------------------------
        //
        //     FUNCTION:    AreAllEdgesUsed
        //     DESCRIPTION: Checks to see if all edges are used in any fillet set
        //     RETURNS:
        //     INPUT:
        //     OUTPUT:
        //
        //-----------------------------------------------------------------------------
        public static bool AreAllEdgesUsed(IwTArray<IwEdge> edges, IwTArray<CFilletGroup> rFilletSet)
        {
            // Each edge is looked up by its UniqueId. An empty edge list gives true, and the scan
            // stops at the first edge with no match.
            foreach (IwEdge pEdge in edges)
            {
                if (!IsEdgeUsed(pEdge.UniqueId, rFilletSet))
                {
                    return false;
                }
            }
            return true;
        }

        //-----------------------------------------------------------------------------
        //
        //     FUNCTION:    AreAnyEdgesUsed
        //     DESCRIPTION: Checks to see if any of the edges is used in any fillet set
        //     RETURNS:
        //     INPUT:
        //     OUTPUT:
        //
        //-----------------------------------------------------------------------------
        public static bool AreAnyEdgesUsed(IwTArray<IwEdge> edges, IwTArray<CFilletGroup> rFilletSet)
        {
            // Each edge is looked up by its UniqueId. An empty edge list gives false, and the scan
            // stops at the first edge found in any group.
            foreach (IwEdge pEdge in edges)
            {
                if (IsEdgeUsed(pEdge.UniqueId, rFilletSet))
                {
                    return true;
                }
            }
            return false;
        }


        //-----------------------------------------------------------------------------
        //
        //     FUNCTION:    AddEdgeUniqueNew
        //     DESCRIPTION: Add an edge to the current fillet set.
        //     RETURNS:
        //     INPUT:
        //     OUTPUT:
        //
        //-----------------------------------------------------------------------------
        public static IwStatus AddEdgeUniqueNew(
            IwBrep pBrep,
            int lEdgeIndex,
            int lSelectedEdgeIndex,
            IwOrientationType edgeOrientationInString,
            IwTArray<CFilletGroup> rFilletSet,
            ref int riSelectedFilletSet,
            double dStartLawMap,
            double dEndLawMap,
            IwVector3d rEdgePoint)
        {
            // Removing the edge first means that, after the add, a group that held it once no
            // longer has it, so the edge moves into the selected group.
            if (lEdgeIndex != 99999999)
            {
                RemoveEdge(lEdgeIndex, rFilletSet, ref riSelectedFilletSet);
            }

            // riSelectedFilletSet must be a valid index into rFilletSet; it is used without a
            // range check.
            CFilletGroup pFS = rFilletSet[riSelectedFilletSet];


            // The new target records the edge ID, the picked edge of its string, its orientation
            // in that string, the selection point and the start and end of its law interval.
            CFilletTarget pT = new CFilletTarget();
            pT.m_objectType = FilletObjectType.Edge;
            pT.m_edgeOrFaceID = lEdgeIndex;
            pT.m_lEdgeSelected = lSelectedEdgeIndex;
            pT.m_eEdgeOrientationInString = edgeOrientationInString;
            pT.m_vertexID = 0;
            pT.m_selectionPoint = rEdgePoint;

            pT.m_startLaw = dStartLawMap;
            pT.m_endLaw = dEndLawMap;
            // With the 99999999 index the target is built but never stored, and the call still
            // reports Success.
            if (lEdgeIndex != 99999999)
            {
                pFS.Targets.Add(pT);
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Collects the tangent-continuous edge string through edge lEdgeID, along with each edge's
        /// orientation and measured length and the summed length. The string is turned around when
        /// the picked edge lies in its second half.
        /// </summary>
        public static IwStatus FindTangentEdgeString(
            IwBrep pBrep,
            int lEdgeID,
            IwTArray<IwEdge> edgeString,
            IwTArray<IwOrientationType> edgeOrients,
            IwTArray<double> edgeLengths,
            out double totalLength)
        {
            // Clears the caller's arrays so reused arrays start empty; on the error path they stay
            // empty and totalLength stays 0.
            edgeLengths.ReSet();
            edgeString.ReSet();
            edgeOrients.ReSet();
            totalLength = 0.0;

            IwTArray<IwEdge> pEdges = pBrep.GetEdges();

            // An unknown edge ID asserts and returns Error before any string is built.
            IwEdge pEdge = pBrep.GetEdgeFromID(lEdgeID);
            if (pEdge == null)
            {
                IwAssert.Fails();
                return IwStatus.Error;
            }
            // The edge fills edgeString and edgeOrients in step, one orientation per edge.
            pEdge.FindTangentEdgeString(3.0, edgeString, edgeOrients);

            double dStringTotal = 0.0;
            bool bReverse = false;


            for (int i = 0; i < edgeString.Size; i++)
            {
                IwEdge pE = edgeString[i];
                if (ReferenceEquals(pE, pEdge))
                {
                    // Integer halving decides reversal. With 5 edges the picked edge at index 2 or
                    // later triggers it (2 >= 2), and with 4 edges index 2 or 3 does. A
                    // single-edge string is never reversed.
                    if (i >= edgeString.Size / 2)
                    {
                        if (edgeString.Size > 1)
                        {
                            bReverse = true;
                        }
                    }
                }
                double dLen = 0.0;
                // A 10-sample estimate first sets the scale for the precise length call below.
                dLen = pE.Curve.ApproximateLength(pE.Interval, 10);

                // The precise length is requested to a tolerance relative to the estimate. For
                // example an estimate of 50 gives a tolerance of 5e-8, and dLen is overwritten by
                // the refined value.
                double dMinLength = 1.0e-9 * dLen;
                pE.Curve.Length(pE.Interval, dMinLength, out dLen);

                dStringTotal += dLen;

                edgeLengths.Add(dLen);
            }
            if (bReverse)
            {
                // All three arrays are reversed together so that index i still refers to the same
                // edge, orientation and length.
                edgeLengths.ReverseArray(0, edgeLengths.Size);
                edgeString.ReverseArray(0, edgeString.Size);
                edgeOrients.ReverseArray(0, edgeOrients.Size);
                // After walking the string the other way, each edge runs against its previous
                // direction, so each orientation is flipped.
                for (int i = 0; i < edgeOrients.Size; i++)
                {
                    edgeOrients[i] = IwMath.ReverseOrientation(edgeOrients[i]);
                }
            }

            totalLength = dStringTotal;

            return IwStatus.Success;
        }

        //-----------------------------------------------------------------------------
        //
        //     FUNCTION:    AddEdgeStringNew
        //     DESCRIPTION: Add an edge made of tangent segments to the current fillet set.
        //     RETURNS:
        //     INPUT:
        //     OUTPUT:
        //
        //-----------------------------------------------------------------------------
        public static IwStatus AddEdgeStringNew(
        IwBrep pBrep,
        int lEdgeID,
        IwTArray<CFilletGroup> rFilletSet,
        int riSelectedFilletSet,
        IwVector3d rEdgePoint)
        {
            // Adds every edge of the tangent string through lEdgeID to the group at
            // riSelectedFilletSet. Each edge gets a law interval proportional to its share of the
            // string length and a selection point on the edge.
            IwTArray<IwEdge> edgeString = new IwTArray<IwEdge>();
            IwTArray<IwOrientationType> edgeOrients = new IwTArray<IwOrientationType>();
            IwTArray<double> edgeLengths = new IwTArray<double>();
            double dStringTotal;

            IwStatus rc = FindTangentEdgeString(pBrep, lEdgeID, edgeString, edgeOrients, edgeLengths, out dStringTotal);

            double dRunning = 0.0;
            for (int i = 0; i < edgeString.Size; i++)
            {
                IwEdge pE = edgeString[i];
                int lEdgeIndex = pE.UniqueId;

                // Samples at 40% of the edge interval, or at 60% when the edge runs opposite to
                // the string. Either way the point sits 40% along the edge as measured in the
                // string's direction.
                double dParam = pE.Interval.Evaluate(0.4);

                if (edgeOrients[i] == IwOrientationType.OppositeOrientation)
                {
                    dParam = pE.Interval.Evaluate(0.6);
                }


                IwVector3d pntOnEdge;
                pE.Curve.EvaluatePoint(dParam, out pntOnEdge);
                // The caller's picked point replaces the sampled point only on the picked edge,
                // and only when the group is not variable radius or the string has a single edge.
                if (rFilletSet[riSelectedFilletSet].SolverType != FilletShapeType.VariableRadius || edgeString.Size == 1)
                {
                    if (lEdgeIndex == lEdgeID)
                    {

                        pntOnEdge = rEdgePoint;
                    }
                }

                // Law intervals tile 0..1 across the string. For lengths 2, 3 and 5 (total 10) the
                // edges get [0, 0.2], [0.2, 0.5] and [0.5, 1.0].
                double dStartLawMap = dRunning / dStringTotal;
                dRunning += edgeLengths[i];
                double dEndLawMap = (dRunning) / dStringTotal;


                // Each edge is recorded with the picked edge ID as its selected edge. Because
                // AddEdgeUniqueNew removes the edge from all groups first, re-adding a string
                // moves it rather than duplicating it; the first failure stops the loop with
                // Error.
                if (AddEdgeUniqueNew(pBrep, lEdgeIndex, lEdgeID, edgeOrients[i], rFilletSet, ref riSelectedFilletSet, dStartLawMap, dEndLawMap, pntOnEdge) != IwStatus.Success)
                {
                    return IwStatus.Error;
                }
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// This is a utility function to get ua reseanble index for an edge based
        /// on picked point distance.
        /// </summary>
        /// <param name="pBrep"></param>
        /// <param name="crPntOnEdge"></param>
        /// <param name="rlEdgeIndex"></param>
        /// <returns></returns>
        public static IwStatus GetBrepEdgeIndex(IwBrep pBrep, IwVector3d crPntOnEdge, out int rlEdgeIndex)
        {
            // Returns the position, in GetEdges order, of the first edge whose curve the point can
            // be dropped onto. This is not the edge's UniqueId. On failure the index is 0 and the
            // result is Error.
            rlEdgeIndex = 0;

            IwTArray<IwEdge> pEdges = pBrep.GetEdges();

            for (int i = 0; i < pEdges.Size; i++)
            {
                IwEdge pE = pEdges[i];
                double dParam;
                double dDist;
                bool bSuccess;
                // The drop tolerance is ten times the edge's own tolerance, so a point slightly
                // off the edge still matches. The first edge that accepts it wins, even if a later
                // edge is closer.
                pE.Curve.DropPoint(pE.Interval, crPntOnEdge, null, (pE.Tolerance * 10.0), null, out bSuccess, out dParam, out dDist);
                if (bSuccess)
                {
                    rlEdgeIndex = i;
                    return IwStatus.Success;
                }
            }

            return IwStatus.Error;
        }
        public static IwStatus GetBrepFaceFromPoint(IwBrep pBrep, IwVector3d crPntOnFace, out IwFace rpFace)
        {
            // Searches the brep for the topology nearest the point and returns the first solution
            // whose first object is a face; rpFace stays null on Error.
            rpFace = null;

            IwSolutionArray pSols = new IwSolutionArray(5);
            // The solve uses a tolerance of 100 times the brep tolerance, requests all solutions,
            // and caps the search distance at 1.7976931348623158e+307, so in effect no solution is
            // rejected for distance.
            IwTopologySolver.BrepPointSolve(pBrep, crPntOnFace, IwSolverOperationType.Minimize, IwSolutionRequestedType.All, pBrep.Tolerance * 100.0, 1.7976931348623158e+307, null, pSols);

            for (int j = 0; j < pSols.Size; j++)
            {
                IwSolution sol = pSols[j];
                // Only the first object of each solution is checked, so solutions led by an edge
                // or vertex are passed over in favour of a later face.
                IwAObject solObj = (IwAObject)sol.m_apObjects[0];
                if (solObj is IwFace)
                {
                    rpFace = solObj as IwFace;
                    return IwStatus.Success;
                }
            }
            return IwStatus.Error;
        }

        public static IwStatus GetBrepEdgeParameter(IwBrep pBrep, IwVector3d crPntOnEdge, int rlEdgeIndex, out double dParam, out IwExtent1d dInterval)
        {
            // Defaults apply on the Error paths: parameter 0 and interval [0, 1] for a negative
            // index; the edge's own interval when the drop fails.
            dParam = 0.0;
            dInterval = new IwExtent1d(0.0, 1.0);

            if (rlEdgeIndex < 0)
            {
                return IwStatus.Error;
            }
            // rlEdgeIndex is a position in GetEdges order, the same kind of index GetBrepEdgeIndex
            // returns.
            IwEdge pE = pBrep.GetEdges()[rlEdgeIndex];
            IwCurve pC = pE.Curve;
            dInterval = pE.Interval;
            double dDist;
            bool bSuccess;
            // Uses the same ten-times edge tolerance as GetBrepEdgeIndex, so an index found there
            // should drop again here.
            pC.DropPoint(dInterval, crPntOnEdge, null, pE.Tolerance * 10.0, null, out bSuccess, out dParam, out dDist);
            if (bSuccess)
            {
                return IwStatus.Success;
            }

            return IwStatus.Error;

        }
        /// <summary>
        /// This function index all the edges and faces in a brep so that we can
        /// match them up later.
        /// </summary>
        /// <param name="pBrep"></param>
        public static void IndexBrep(IwBrep pBrep, int lIndex, int lMaterialOffset)
        {
            // Stamps every face, edge and vertex of the brep with lIndex in UserIndex1, so
            // entities from different breps can be told apart later.
            IwTArray<IwFace> vFaces = pBrep.GetFaces();


            for (int i = 0; i < vFaces.Size; i++)
            {
                IwFace pF = vFaces[i];
                pF.UserIndex1 = lIndex;
                // The offset is added to the existing face value rather than stored, so indexing
                // the same brep twice adds lMaterialOffset twice.
                pF.UserIndex2 = pF.UserIndex2 + lMaterialOffset;
            }

            IwTArray<IwEdge> vEdges = pBrep.GetEdges();
            for (int i = 0; i < vEdges.Size; i++)
            {
                vEdges[i].UserIndex1 = lIndex;
            }

            IwTArray<IwVertex> vVertices = pBrep.GetVertices();
            for (int i = 0; i < vVertices.Size; i++)
            {
                vVertices[i].UserIndex1 = lIndex;
            }
        }
        /// <summary>
        /// Picks the edgeuse a fillet is built on for a two-sided edge, or returns null when none
        /// qualifies. The two uses' binormals must be near-perpendicular to each other's tangent,
        /// and in the same-region case a step-off test picks which side.
        /// </summary>
        public static IwEdgeuse my_get_fillet_edgeuse2(IwEdge pEdge)
        {

            // A lamina edge returns null at once, before its primary edgeuse and mate are read.
            if (pEdge.IsLamina())
            {
                return null;
            }

            IwEdgeuse pE1 = pEdge.PrimaryEdgeuse;
            IwEdgeuse pE2 = pE1.Mate;

            bool bIsLoop = false;
            // Both uses bounding the same region is the loop case; there the use with same
            // orientation is preferred, taking the mate when the primary is opposite.
            if (pE1.Shell.Region == pE2.Shell.Region)
            {
                bIsLoop = true;

                if (pE1.Orientation == IwOrientationType.OppositeOrientation)
                {
                    pE1 = pE1.Mate;
                }
                if (pE1 == null)
                {
                    return null;
                }
            }
            else
            {

                // Across two regions, the use whose shell bounds the infinite region is swapped
                // for its mate; an opposite-oriented use is then replaced by its radial.
                IwShell pES = pE1.Shell;
                IwRegion pInfiniteReg = pES.Brep.InfiniteRegion;

                if (pES.Region == pInfiniteReg)
                {
                    pE1 = pE1.Mate;
                }

                if (pE1.Orientation == IwOrientationType.OppositeOrientation)
                {
                    pE1 = pE1.Radial;
                }

                // If the chosen use still bounds the infinite region or is still
                // opposite-oriented, no filletable use exists.
                if (pE1.Shell.Region == pInfiniteReg || pE1.Orientation == IwOrientationType.OppositeOrientation)
                {
                    return null;
                }

                if (pE1 == null)
                {
                    return null;
                }
            }
            if (pE1 == null)
            {
                return null;
            }



            // pE2 is the radial partner of the chosen use and is the second side checked below.
            pE2 = pE1.Radial;

            // Find a param on the edge.

            double dParam;

            IwExtent1d edgeInterval = pEdge.Interval;
            // Samples both uses at 34% of the edge interval.
            dParam = edgeInterval.Evaluate(0.34);

            IwVector3d pntOnEdge1;
            IwVector3d pntOnEdge2;
            IwVector3d binorm1;
            IwVector3d binorm2;
            IwVector3d tan1;
            IwVector3d tan2;
            IwVector3d normal;

            pE1.EvaluateBinormal(dParam, false, out pntOnEdge1, out tan1, out normal, out binorm1);
            pE2.EvaluateBinormal(dParam, false, out pntOnEdge2, out tan2, out normal, out binorm2);

            // make the binormals and tangents unit vectors
            binorm1.Unitize();
            // Unit vectors make each dot product below equal the cosine of the angle between the
            // two directions.
            binorm2.Unitize();
            tan1.Unitize();
            tan2.Unitize();

            // maxcos is the max angle allowed between the tangents
            // and the edge binormals.
            double maxcos = System.Math.Cos(85.0 * IwDefines.RTOG);

            // make sure the binormals of both edgeuses are OK
            if (System.Math.Abs(tan2.Dot(binorm1)) < maxcos)
            {
                // A cosine under cos(85 degrees) means the angle between this tangent and the
                // other use's binormal exceeds 85 degrees, so the two faces meet too tangentially
                // and the edge is rejected.
                return null;
            }

            if (System.Math.Abs(tan1.Dot(binorm2)) < maxcos)
            {
                return null;
            }

            if (bIsLoop)
            {
                // store step off
                double dStepOff = 1.0e-3;
                IwVector3d pE1_delta;
                // Stepping 1.0e-3 off the edge gives one point on each face, so the relative
                // position of the two faces can be tested.
                var status1 = pE1.EvaluateBinormalStepOff(dParam, dStepOff, out pntOnEdge1, out tan1, out normal, out binorm1);
                var status2 = pE2.EvaluateBinormalStepOff(dParam, dStepOff, out pntOnEdge2, out tan2, out normal, out binorm2);

                // pE1_delta points from the first face's step-off point toward the second's. Each
                // dot tells whether the other face lies on the positive side of that use's
                // binormal.
                pE1_delta = pntOnEdge2 - pntOnEdge1;
                pE1_delta.Unitize();
                binorm1.Unitize();

                double pE1_dot = pE1_delta.Dot(binorm1);

                pE1_delta = -pE1_delta;

                binorm2.Unitize();

                double pE2_dot = pE1_delta.Dot(binorm2);

                // When both dots are negative, each face lies behind the other's binormal, so the
                // method switches to the mate (or its radial when opposite) and re-pairs pE2 with
                // it.
                if (pE1_dot < 0.0 && pE2_dot < 0.0)
                {
                    pE1 = pE1.Mate;
                    if (pE1.Orientation == IwOrientationType.OppositeOrientation)
                    {
                        pE1 = pE1.Radial;
                    }
                    pE2 = pE1.Radial;
                }
            }
            return pE1;
        }
        //-----------------------------------------------------------------------------
        //
        //     FUNCTION:    DrawG2ContinuityEdges
        //     DESCRIPTION: Draws the brep and highlights its G2 continuity edges
        //     RETURNS:
        //     INPUT:
        //     OUTPUT:
        //
        //-----------------------------------------------------------------------------
        private static void DrawG2ContinuityEdges(IwBrep pBrep)
        {
            // Finds the edges that pass IsG2ContinuityEdge with tolerance 1 and 3 samples, then
            // redraws the brep in black with those edges overlaid in red.
            double dContinuityTol = 1;
            int iNumSamples = 3;

            IwTArray<IwEdge> allEdges = new IwTArray<IwEdge>();
            pBrep.GetEdges(allEdges);

            IwTArray<IwEdge> g2Edges = new IwTArray<IwEdge>();

            // lNumEdges caches the edge count once for the loop.
            for (int lNumEdges = allEdges.Size, i = 0; i < lNumEdges; i++)
            {
                IwEdge pEdge = allEdges[i];
                if (pEdge.IsG2ContinuityEdge(dContinuityTol, iNumSamples))
                {
                    g2Edges.Add(pEdge);
                }
            }

            // The screen is erased before drawing, so only this brep and its G2 edges are shown.
            Gfx.Erase();
            Gfx.Black();
            pBrep.Draw();
            Gfx.Red();

            for (int i = 0; i < g2Edges.Size; i++)
            {
                g2Edges[i].Draw();
            }

            Gfx.Show(false);
        }

        /// <summary>
        /// Fillets the active sets from lStartFilletSet for lNumFilletSet sets into pBrep in place.
        /// An empty set list returns Success without touching the brep. Error comes from a target
        /// with object type None or from a filleting error, which pOptFilletErrorInfo then holds.
        /// </summary>
        public static IwStatus RoundBrepEdges(
            IwBrep pBrep,
            bool bDoGlobalMerge,
            bool bDoPartialMerge, //*If bDoGlobalMerge == false, attempt to merge individual fillets
            IwTArray<CFilletGroup> rFilletSet,
            int lStartFilletSet,
            int lNumFilletSet,
            int iAccuracy,
            bool bBevelCorners,
            bool bWriteDebug,
            IwFilletErrorInfo pOptFilletErrorInfo)
        {
            if (rFilletSet.Size == 0)
            {
                return IwStatus.Success;
            }

            // The brep and the fillet-group settings are written as files before any change, so
            // the exact input of the run can be reloaded.
            if (bWriteDebug)
            {
                var filletFile = new StringBuilder();
                filletFile.AppendFormat(A.ac.ij(1462));

                var brepFile = new StringBuilder();
                brepFile.AppendFormat(A.ac.ij(1521));

                pBrep.WriteToFile(brepFile.ToString(), IwFileType.ASCIIFileType, true);
                CFilletGroup.WriteToFile(pBrep, filletFile.ToString(), rFilletSet, lStartFilletSet, lNumFilletSet, bDoGlobalMerge, bDoPartialMerge, iAccuracy, bBevelCorners);
            }

            double dMinRad;
            // The minimum radius comes from the brep tolerance: a tenth with global merge, a half
            // without. For a tolerance of 0.001 that gives 0.0001 or 0.0005.
            dMinRad = pBrep.Tolerance;
            if (bDoGlobalMerge)
            {
                dMinRad = dMinRad / 10.0;
            }
            else
            {
                dMinRad = dMinRad / 2.0;
            }

            double dMinAng;
            double dMinTanAng;

            // Defaults are PI/6 (30 degrees) for dMinAng and 2 degrees, scaled by RTOG, for
            // dMinTanAng.
            dMinAng = Math.PI / 6.0; //*sharp corners

            //*find the minangle between trim lines
            dMinTanAng = 2.0 * IwDefines.RTOG;

            // iAccuracy picks the angle pair: 1 gives 20 and 1.5 degrees, 2 gives 40 and 4, 3
            // gives 10 and 1, 4 gives 50 and 6; any other value keeps the defaults.
            if (iAccuracy == 1)
            {
                dMinAng = 20.0 * IwDefines.RTOG;
                dMinTanAng = 1.5 * IwDefines.RTOG;
            }

            if (iAccuracy == 2)
            {
                dMinAng = 40.0 * IwDefines.RTOG;
                dMinTanAng = 4.0 * IwDefines.RTOG;
            }

            if (iAccuracy == 3)
            {
                dMinAng = 10.0 * IwDefines.RTOG;
                dMinTanAng = 1.0 * IwDefines.RTOG;
            }

            if (iAccuracy == 4)
            {
                dMinAng = 50.0 * IwDefines.RTOG;
                dMinTanAng = 6.0 * IwDefines.RTOG;
            }

            // UV trim curves are created on the brep before the executive and solvers are set up
            // on it, and they stay even when the call later returns Error.
            IwTrimmingTools.CreateUVTrimCurves(pBrep);

            IwTArray<IwFace> pFaces = pBrep.GetFaces();
            // Every law curve built below is appended here and held until the method returns.
            IwTArray<IwLawCurve> rLargeMemoryLossPleaseDel = new IwTArray<IwLawCurve>();

            // The inner loop advances i once per iteration up to the range end, so this body runs
            // once and all sets in the range share one executive, one corner pass and one
            // filleting pass.
            for (int i = lStartFilletSet; i < lStartFilletSet + lNumFilletSet; i++)
            {
                // Each executive gets a new surface-blend self-intersection handler and the
                // caller's merge flags before any solver is loaded.
                var pSIH = new IwMakeSurfaceBlendSIH(1.0);
                IwFilletExecutive pFillet = new IwFilletExecutive(pBrep, false);
                pFillet.SetSelfIntersectionHandler(pSIH);
                pFillet.SetDoGlobalMerge(bDoGlobalMerge);
                pFillet.SetDoPiecewiseMerge(bDoPartialMerge);

                IwTArray<IwEdge> pEdges = pBrep.GetEdges();
                int lVrtxTag = pBrep.NewMark();
                IwTArray<IwFilletSurfaceGenerator> rLargeMemoryLossPleaseDel_2 = new IwTArray<IwFilletSurfaceGenerator>();

                for (int j = i; j < lStartFilletSet + lNumFilletSet; j++)
                {
                    i++;
                    // Indices past the end of rFilletSet are skipped, so a range longer than the
                    // list is allowed.
                    if (j >= rFilletSet.Size)
                    {
                        continue;
                    }

                    CFilletGroup pFS = rFilletSet[j];
                    // Inactive groups add nothing to the executive.
                    if (!pFS.Active)
                    {
                        continue;
                    }
                    // Load all the filleting targets
                    for (int jj = 0; jj < pFS.Targets.Size; jj++)
                    {
                        CFilletTarget pT = pFS.Targets[jj];
                        // A target with object type None stops the whole rounding with Error
                        // before filleting starts.
                        if (pT.m_objectType == FilletObjectType.None)
                        {
                            IwAssert.Fails();
                            return IwStatus.Error;
                        }
                        else
                        {
                            // Targets are resolved through GetEdgeFromID. A target whose edge is
                            // missing, or has no filletable edgeuse at the dMinTanAng tolerance,
                            // is skipped without error.
                            IwEdge pEdge = pBrep.GetEdgeFromID(pT.m_edgeOrFaceID);

                            if (pEdge != null)
                            {
                                IwEdgeuse phET = IwFilletExecutive.GetFilletEdgeuse(pEdge, dMinTanAng);
                                if (phET != null)
                                {
                                    bool bForceArcOverride = false;
                                    // ApproxArc shares the circular generator with CircularArc and
                                    // differs only by setting its arc override flag.
                                    if (pFS.CrossSectionType == FilletCrossSectionType.ApproxArc)
                                    {
                                        bForceArcOverride = true;
                                    }

                                    IwFilletSurfaceGenerator pCS = null;
                                    if (pFS.CrossSectionType == FilletCrossSectionType.CircularArc || pFS.CrossSectionType == FilletCrossSectionType.ApproxArc)
                                    {
                                        // The circular generator is given 100 times the minimum
                                        // radius.
                                        pCS = new IwCircularCrossSectionFSG(bForceArcOverride, 100.0 * dMinRad, false, false);
                                    }
                                    else if (pFS.CrossSectionType == FilletCrossSectionType.Chamfer)
                                    {
                                        pCS = new IwLinearCrossSectionFSG();
                                    }
                                    else if (pFS.CrossSectionType == FilletCrossSectionType.G1Continuity)
                                    {
                                        // The G1, G2 and G3 blend types share one generator class
                                        // with the group's BlendScale and continuity order 1, 2 or
                                        // 3.
                                        pCS = new IwBlendCurveCrossSectionFSG(pFS.BlendScale, 1);
                                    }
                                    else if (pFS.CrossSectionType == FilletCrossSectionType.G2Continuity)
                                    {
                                        pCS = new IwBlendCurveCrossSectionFSG(pFS.BlendScale, 2);
                                    }
                                    else if (pFS.CrossSectionType == FilletCrossSectionType.G3Continuity)
                                    {
                                        pCS = new IwBlendCurveCrossSectionFSG(pFS.BlendScale, 3);
                                    }
                                    else
                                    {
                                        IwAssert.Fails();
                                    }

                                    rLargeMemoryLossPleaseDel_2.Add(pCS);

                                    // Constant radius and constant distance both read Radii[0], so
                                    // an empty radius list only asserts here.
                                    if (pFS.Radii.Size == 0)
                                    {
                                        IwAssert.Fails();
                                    }
                                    IwFilletSolver pFSSolv = null;
                                    if (pFS.SolverType == FilletShapeType.ConstantRadius)
                                    {
                                        double dRadius = pFS.Radii[0];
                                        // For constant distance the value in Radii[0] is used as
                                        // the distance.
                                        pFSSolv = new IwConstantRadiusFS(dMinRad, dMinAng, dMinTanAng, dRadius, phET, null);
                                    }
                                    else if (pFS.SolverType == FilletShapeType.ConstantDistance)
                                    {
                                        double dDistance = pFS.Radii[0];
                                        pFSSolv = new IwConstantDistanceFS(dMinRad, dMinAng, dMinTanAng, dDistance, phET);
                                    }
                                    else if (pFS.SolverType == FilletShapeType.VariableRadius)
                                    {
                                        IwEdge pPickedEdge = phET.Edge;
                                        IwCurve pC = pPickedEdge.Curve;
                                        IwExtent1d edgeInterval = pPickedEdge.Interval;

                                        bool bSuccess;
                                        double dPickParam;
                                        double dDist;
                                        // The group's selection point is dropped onto the target's
                                        // edge to find where along it the user picked.
                                        pC.DropPoint(edgeInterval, pT.m_selectionPoint, null, (pPickedEdge.Tolerance * 10.0), null, out bSuccess, out dPickParam, out dDist);

                                        bool bCurveMapReverse = false;
                                        if (bSuccess)
                                        {
                                            IwExtent1d iLow = new IwExtent1d(edgeInterval.Min, dPickParam);
                                            IwExtent1d iHigh = new IwExtent1d(dPickParam, edgeInterval.Max);

                                            // The law map is reversed when the part before the
                                            // pick is longer. For an interval [0, 10] of even
                                            // speed picked at 7, roughly 7 is longer than 3, so
                                            // the map is reversed. A failed drop leaves it
                                            // forward.
                                            if (pC.ApproximateLength(iLow, 10) > pC.ApproximateLength(iHigh, 10))
                                            {
                                                bCurveMapReverse = true;
                                            }
                                        }
                                        // A single parameter is widened to a two-point law:
                                        // Parameters [p] becomes [0, 1] and Radii [r] becomes [r,
                                        // r]. This changes the group itself, so later targets and
                                        // later calls see two entries.
                                        if (pFS.Parameters.Size == 1)
                                        {
                                            pFS.Parameters[0] = 0.0;
                                            pFS.Parameters.Add(1.0);
                                            pFS.Radii.Add(pFS.Radii[0]);
                                        }
                                        IwLawCurve lC = null;
                                        bool bError = false;
                                        // The law runs over this target's slice of the string, as
                                        // set by AddEdgeStringNew.
                                        IwExtent1d sIntvl = new IwExtent1d(pT.m_startLaw, pT.m_endLaw);

                                        if (pFS.Parameters.Size == 2 && pFS.LawBlendingType == FilletLawBlending.InterpolateRadii)
                                        {
                                            // Two parameters with InterpolateRadii give a linear
                                            // law from Radii[0] to Radii[1].
                                            lC = new IwLinearLawCurve(pFS.Radii[0], pFS.Radii[1], sIntvl);
                                        }
                                        else
                                        {
                                            //Auto-Detect closed edge loops
                                            if (pFS.LawBlendingType == FilletLawBlending.InterpolateRadii)
                                            {
                                                // A closed picked edge switches the group to
                                                // CubicBlendRadii. The change stays on the group, so
                                                // later targets and later runs use the B-spline law.
                                                if (pPickedEdge.IsClosed())
                                                {
                                                    pFS.LawBlendingType = FilletLawBlending.CubicBlendRadii;
                                                }
                                            }
                                            // The blending type's numeric value is passed to the
                                            // B-spline law constructor, which reports failure
                                            // through bError.
                                            lC = new IwBSplineLawCurve(pFS.Parameters, pFS.Radii, (int)pFS.LawBlendingType, sIntvl, out bError);
                                        }
                                        if (lC == null)
                                        {
                                            bError = true;
                                        }
                                        // On failure a message is raised and no solver is made, so
                                        // this target contributes nothing.
                                        if (bError)
                                        {
                                            IwAssert.Message("SetLawCurve Failed. Check TeltaZo library version.");
                                        }
                                        else
                                        {
                                            rLargeMemoryLossPleaseDel.Add(lC);
                                            // The variable solver gets a base radius of 1.0; the
                                            // radius along the edge comes from the law curve, and
                                            // bCurveMapReverse sets its direction.
                                            pFSSolv = new IwVariableRadiusFS(dMinRad, dMinAng, dMinTanAng, 1.0, phET, lC, bCurveMapReverse);
                                        }
                                    }

                                    // The cross-section generator is attached to the solver before
                                    // the solver is loaded into the executive.
                                    if (pFSSolv != null)
                                    {
                                        pFSSolv.SetFilletSurfaceGenerator(pCS);
                                        pFillet.LoadFilletSolver(pFSSolv);
                                    }
                                }
                            }
                        }
                    }
                }
                // When the caller passes an error-info object it receives the results; otherwise a
                // local one is used and discarded.
                IwFilletErrorInfo feiFilleting = pOptFilletErrorInfo ?? new IwFilletErrorInfo();
                // Corners are created before the fillets are run, on the same executive. Errors go
                // into the caller's info object (a local one when none is given) and make the
                // rounding return Error.
                pFillet.CreateFilletCorners(bBevelCorners, feiFilleting);
                pFillet.DoFilleting(feiFilleting);
                // Any nonzero error code ends the call with Error; the brep keeps whatever changes
                // the executive had already made.
                if (feiFilleting.m_lErrorCode != 0)
                {
                    return IwStatus.Error;
                }
            }
            return IwStatus.Success;
        }
        //-----------------------------------------------------------------------------
        //
        //     FUNCTION:    FindProblemFilletSets
        //     DESCRIPTION: Find the edges that are connected to the problem vertices and edges
        //                  and create new fillet sets for fillet sets that have not yet been found.
        //     RETURNS:
        //     INPUT:
        //     OUTPUT:
        //
        //-----------------------------------------------------------------------------
        private static bool FindProblemFilletSets(IwBrep pBrep, IwTArray<CFilletGroup> rFilletSet, IwFilletErrorInfo errorInfo, IwTArray<CFilletGroup> rNewFilletSets)
        {
            // Builds new edge-loop groups around the vertices and edges a failed rounding
            // reported, and returns whether any group was created.
            bool bFound = false;
            double dMinTanAng;
            // Uses a 4-degree tangent angle, stricter than the 2-degree default in RoundBrepEdges.
            dMinTanAng = 4.0 * IwDefines.RTOG;

            IwTArray<IwEdge> usedEdges = new IwTArray<IwEdge>();
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            IwTArray<IwVertex> vertices = pBrep.GetVertices();


            for (int j = 0; j < errorInfo.m_vProblemVertices.Size; j++)
            {
                int lVertexIndex = errorInfo.m_vProblemVertices[j];
                // Problem indices are positions in GetVertices order; out-of-range values are
                // skipped.
                if (lVertexIndex < vertices.Size)
                {
                    vertices[lVertexIndex].GetEdges(edges);
                    for (int m = 0; m < edges.Size; m++)
                    {
                        IwEdge pEdge = edges[m];
                        int lFoundIndex = 0;
                        // Edges already in usedEdges are skipped. usedEdges is handed to
                        // FindAndExtractLoopEdges and this method never adds to it itself.
                        if (!usedEdges.FindElement(pEdge, out lFoundIndex))
                        {
                            if (IwFilletExecutive.GetFilletEdgeuse(pEdge, dMinTanAng) != null)
                            {

                                CFilletGroup pNewFS = null;
                                // The returned status is not checked; a group is collected only
                                // when one comes back non-null.
                                var rc = CFilletGroup.FindAndExtractLoopEdges(pBrep, pEdge, rFilletSet, usedEdges, out pNewFS);

                                if (pNewFS != null)
                                {
                                    bFound = true;
                                    rNewFilletSets.Add(pNewFS);
                                }
                            }
                        }
                    }
                }
            }

            // The edges array is filled from the brep here, so the problem-edge indices below are
            // read as positions in GetEdges order.
            pBrep.GetEdges(edges);

            for (int r = 0; r < errorInfo.m_vProblemEdges.Size; r++)
            {
                int lEdgeIndex = errorInfo.m_vProblemEdges[r];
                if (lEdgeIndex < edges.Size)
                {
                    IwEdge pEdge = edges[lEdgeIndex];

                    int lFoundIndex = 0;
                    if (!usedEdges.FindElement(pEdge, out lFoundIndex))
                    {
                        if (IwFilletExecutive.GetFilletEdgeuse(pEdge, dMinTanAng) != null)
                        {
                            CFilletGroup pNewFS = null;
                            var rc = CFilletGroup.FindAndExtractLoopEdges(pBrep, pEdge, rFilletSet, usedEdges, out pNewFS);
                            if (pNewFS != null)
                            {
                                bFound = true;
                                rNewFilletSets.Add(pNewFS);
                            }
                        }
                    }
                }
            }
            return bFound;
        }
        //-----------------------------------------------------------------------------
        //
        //     FUNCTION:    ResolveTaggedEdges
        //     DESCRIPTION: Given a fillet set pFS that contains tagged edges, find the edges that are tagged
        //     RETURNS:
        //     INPUT:
        //     OUTPUT:
        //
        //-----------------------------------------------------------------------------
        private static IwStatus ResolveTaggedEdges(IwBrep pBrep, CFilletGroup pFS)
        {
            // step through all targets
            IwTArray<IwEdge> edges = pBrep.GetEdges();
            // Walks targets from last to first so that RemoveAt does not shift targets not yet
            // visited.
            for (int d = pFS.Targets.Size; d > 0; d--)
            {
                // Get the i'th target
                CFilletTarget pT = pFS.Targets[d - 1];

                IwAttribute pTag = pT.GetTagAttribute();

                IwTArray<IwAObject> users = new IwTArray<IwAObject>();
                pTag.GetUsers(users);
                // A tag with no users means its edge no longer exists, so the target is dropped.
                if (users.Size == 0)
                {
                    // Should no longer occur given -120 corrections.  This
                    // should have been removed because of a boolean edge merge.
                    pFS.Targets.RemoveAt(d - 1);
                }
                else
                {
                    // The first user of the tag is taken as the edge and cast to IwEdge.
                    IwEdge pEdge = (IwEdge)users[0];

                    // get the array index of the edge
                    if (!edges.FindElement(pEdge, out pT.m_edgeOrFaceID))
                    {
                        IwAssert.Fails();
                        return IwStatus.Error;
                    }
                    // remove the old tag
                    pTag.Dispose();
                    pT.SetTagAttribute(null);
                }
            }
            return IwStatus.Success;
        }

        //-----------------------------------------------------------------------------
        //
        //     FUNCTION:    RemoveUnfilletableTargets
        //     DESCRIPTION: Make sure the edges to be filleted do actually have a
        //                  filletable edgeuse.  The edgeuse may have changed or been
        //                  destroyed by 120 corrections or booleans.
        //     RETURNS:
        //     INPUT:
        //     OUTPUT:
        //
        //-----------------------------------------------------------------------------
        private static void RemoveUnfilletableTargets(IwBrep pBrep, IwTArray<CFilletGroup> rFilletSet)
        {
            // Drops targets of active groups whose ID is not a valid position in GetEdges or whose
            // edge yields no edgeuse from my_get_fillet_edgeuse2.
            IwTArray<IwEdge> edges = pBrep.GetEdges();
            for (int d = 0; d < rFilletSet.Size; d++)
            {
                CFilletGroup pFS = rFilletSet[d];
                if (pFS.Active)
                {
                    // Reverse order keeps earlier indices valid as targets are removed.
                    for (int f = pFS.Targets.Size; f > 0; f--)
                    {
                        CFilletTarget pT = pFS.Targets[f - 1];
                        if (pT.m_objectType == FilletObjectType.None)
                        {
                            IwAssert.Fails();
                        }

                        bool bRemove = false;
                        // Here the target ID is read as a position in the GetEdges list.
                        if (pT.m_edgeOrFaceID >= edges.Size)
                        {
                            bRemove = true;
                        }
                        else if (IwFilletInterface.my_get_fillet_edgeuse2(edges[pT.m_edgeOrFaceID]) == null)
                        {
                            bRemove = true;
                        }
                        if (bRemove)
                        {
                            pFS.Targets.RemoveAt(f - 1);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Rounds every group against copies of pBrep. If the first attempt fails before the global
        /// merge stage, it builds loop groups around the reported problems and fillets them one by
        /// one, then tries once more with merging on if anything failed.
        /// </summary>
        private static IwStatus RoundBrepEdgesWithRetry(IwBrep pBrep, IwTArray<CFilletGroup> rFilletSet, int iAccuracy, bool bBevelCorners, bool bWriteDebug, IwFilletErrorInfo pOptFilletErrorInfo)
        {
            // Unfilletable targets are removed from the caller's groups first, so this change
            // persists whatever the outcome.
            RemoveUnfilletableTargets(pBrep, rFilletSet);
            bool bFailed = false;

            // Manifold status is recorded up front, so any result that loses it counts as a
            // failure.
            bool bWasManifoldSolid = pBrep.IsManifoldSolid();

            int lStartFilletSet = 0;// will always be 0
            int lNumFilletSet = rFilletSet.Size;// will always be all the filletsets we have

            IwFilletErrorInfo errorInfo = new IwFilletErrorInfo();

            IwBrep pResult = null;
            // pCopy keeps the starting geometry so every attempt begins from the same shape.
            IwBrep pCopy = new IwBrep(pBrep);

            IwTArray<CFilletGroup> newFilletSets = new IwTArray<CFilletGroup>();

            int lAttempt = 0;
            // On the first pass RoundBrepEdges runs on a fresh copy without merging. A later pass
            // leaves the loop at once with its fresh copy.
            while (true)
            {
                lAttempt++;
                pResult = new IwBrep(pCopy);
                if (lAttempt > 1 || RoundBrepEdges(pResult, false, false, rFilletSet, lStartFilletSet, lNumFilletSet, iAccuracy, bBevelCorners, bWriteDebug, errorInfo) == IwStatus.Success)
                {
                    break;
                }
                // Debug files are written only on the first attempt.
                bWriteDebug = false;
                // check to see if it is in stage 4 or beyond.
                if (errorInfo.m_eStage > IwFilletStageType.GlobalMerge)
                {
                    // A failure past the global merge stage is not retried with problem groups and
                    // goes straight to the final attempt.
                    bFailed = true;
                    break;
                }
                // If no new loop group can be built around the problems, retrying would repeat the
                // same failure, so it is marked failed.
                if (!FindProblemFilletSets(pCopy, rFilletSet, errorInfo, newFilletSets))
                {
                    bFailed = true;
                    break;
                }
                pResult.Dispose();
            }

            pCopy.Dispose();
            pCopy = null;

            if (!bFailed)
            {
                // Each new loop group is resolved against the current result and filleted one at a
                // time.
                if (newFilletSets.Size > 0)
                {
                    int lSucceeded = 0;
                    for (int s = 0; s < newFilletSets.Size; s++)
                    {
                        CFilletGroup pFS = newFilletSets[s];
                        if (ResolveTaggedEdges(pResult, pFS) == IwStatus.Success)
                        {
                            // A copy is kept before each loop fillet. On failure the result is
                            // replaced by that copy, so one failing group does not spoil the
                            // others.
                            pCopy = new IwBrep(pResult);
                            if (FilletEdgeLoop(pResult, pFS, iAccuracy, bWriteDebug, pOptFilletErrorInfo) == IwStatus.Success)
                            {
                                pCopy.Dispose();
                                lSucceeded++;
                            }
                            else
                            {
                                pResult.Dispose();
                                pResult = pCopy;
                            }
                        }
                    }
                    // The loop phase fails only when no new group succeeded; partial success is
                    // accepted.
                    if (lSucceeded == 0)
                    {
                        bFailed = true;
                    }
                }
            }
            // A result that was a manifold solid before and is not one now counts as failed, even
            // if every fillet reported success.
            if (bWasManifoldSolid)
            {
                if (!pResult.IsManifoldSolid())
                {
                    bFailed = true;
                }
            }

            // In event of failures try one more time!
            if (bFailed)
            {
                // The last attempt starts again from pBrep with both global and partial merge on,
                // and without debug output.
                bFailed = false;
                bWriteDebug = false;
                pResult.Dispose();
                pResult = new IwBrep(pBrep);

                bool bGiveUp = false;
                if (RoundBrepEdges(pResult, true, true, rFilletSet, lStartFilletSet, lNumFilletSet, iAccuracy, bBevelCorners, bWriteDebug, errorInfo) != IwStatus.Success)
                {
                    bFailed = true;
                }
                if (bWasManifoldSolid)
                {
                    if (!pResult.IsManifoldSolid())
                    {
                        bFailed = true;
                    }
                }

                if (bGiveUp)
                {
                    pResult.Dispose();
                    if (pOptFilletErrorInfo != null)
                    {
                        pOptFilletErrorInfo = errorInfo;
                    }
                    return IwStatus.Error;
                }
            }
            // The original brep is disposed and the method reports Success after the fallback
            // attempt whatever its outcome.
            pBrep.Dispose();
            pBrep = pResult;
            if (pOptFilletErrorInfo != null)
            {
                pOptFilletErrorInfo = errorInfo;
            }
            return IwStatus.Success;
        }

        //-----------------------------------------------------------------------------
        //
        //     FUNCTION:    FilletEdgeLoop
        //     DESCRIPTION: Fillets the edges of a fillet set as an edge loop
        //     RETURNS:
        //     INPUT:
        //     OUTPUT:
        //
        //-----------------------------------------------------------------------------
        private static IwStatus FilletEdgeLoop(IwBrep pBrep, CFilletGroup pFS, int iAccuracy, bool bWriteDebug, IwFilletErrorInfo pErrorInfo)
        {
            // Fillets the group's targets as one edge loop with one radius, cross-section and
            // blend scale; both return paths give Success.
            double dTolerance = pBrep.Tolerance;
            IwFilletExecutive pFillet = new IwFilletExecutive(pBrep, false);
            // An inactive group asserts and changes nothing.
            if (!pFS.Active)
            {
                IwAssert.Fails();
                return IwStatus.Success;//*Should not get here!
            }

            FilletCrossSectionType crossSection = pFS.CrossSectionType;
            // Only Radii[0] is used, so a loop gets a single radius or distance.
            double dRadius = pFS.Radii[0];
            double dBlendScale = pFS.BlendScale;

            IwTArray<IwEdge> edges = pBrep.GetEdges();
            IwTArray<IwEdge> loopEdges = new IwTArray<IwEdge>();

            for (int n = 0; n < pFS.Targets.Size; n++)
            {
                int lEdgeID = pFS.Targets[n].m_edgeOrFaceID;
                // Target IDs are read as positions in GetEdges order, the form ResolveTaggedEdges
                // stores.
                IwEdge pEdge = edges[lEdgeID];
                loopEdges.Add(pEdge);
            }

            FilletShapeType shapeType = pFS.SolverType;

            switch (shapeType)
            {
                case FilletShapeType.ConstantRadius:
                case FilletShapeType.ConstantDistance:
                    // Constant radius and constant distance share this call; the solver type and
                    // cross-section are passed as integers and the boundary is trimmed with
                    // IW_BT_BLEND.
                    pFillet.EdgeLoopFilleting(loopEdges, dRadius, (int)pFS.SolverType, IwBoundaryTrimmingType.IW_BT_BLEND, (int)crossSection, dTolerance, dBlendScale);
                    break;
                // Variable-radius loop groups produce no fillet here.
                case FilletShapeType.VariableRadius:
                    break;
                default:
                    IwAssert.Fails();
                    break;
            }
            return IwStatus.Success;
        }
        /// <summary>
        /// Utilitty function to make a circle from point, direction and radius

        /// </summary>
        /// <param name="pnt"></param>
        /// <param name="normal"></param>
        /// <param name="radius"></param>
        /// <returns></returns>
        public static IwCircle MakeCircleFromData(IwVector3d pnt, IwVector3d normal, double radius)
        {
            // normal gives an orthonormal frame; normalU and normalV span the plane of the circle,
            // so the circle lies perpendicular to normal.
            IwVector3d normalU, normalV, normalW;
            normal.MakeUnitOrthoVectors(null, out normalW, out normalU, out normalV);
            IwAxis2Placement axis2Place1;
            axis2Place1 = new IwAxis2Placement();
            axis2Place1.SetCanonical(pnt, normalU, normalV);

            IwCircle pCircle;
            // The circle is centred on pnt in the U–V plane, with a periodic extent of 0 to 360
            // and the given radius.
            pCircle = new IwCircle(pnt, normalU, normalV, new IwPeriodicExtent1d(0.0, 360.0), radius, 3);
            return pCircle;
        }

        /// <summary>
        /// Rebuilds each edge target's display circles and their parallel index, colour and gizmo
        /// arrays. Each radius whose parameter lies in the target's law interval is placed at the
        /// matching spot on the edge.
        /// </summary>
        public static void CreateCirclesForFilletSet(IwBrep pBrep, CFilletGroup pFS)
        {
            IwVector3d[] ppoints = new IwVector3d[2];
            for (int j = 0; j < pFS.Targets.Size; j++)
            {
                CFilletTarget pT = pFS.Targets[j];
                // The old circles are disposed before the arrays are cleared, and all four
                // parallel arrays are reset together so they keep equal lengths.
                pT.DisplayCurves.DisposeContents<IwCircle>();
                pT.DisplayCurves.ReSet();
                pT.VariableRadiusIndex.ReSet();
                pT.Colors.ReSet();
                pT.HasGizmo.ReSet();

                if (pT.m_objectType == FilletObjectType.Edge)
                {
                    IwEdge edge = pBrep.GetEdgeFromID(pT.m_edgeOrFaceID);
                    if (edge != null)
                    {
                        IwCurve edgeCurve = edge.Curve;
                        IwExtent1d edgeInterval = edge.Interval;

                        bool bReverse = false;

                        if (pT.m_eEdgeOrientationInString == IwOrientationType.OppositeOrientation)
                        {
                            bReverse = true;
                        }

                        if (pFS.Parameters.Size > 0)
                        {
                            // Parameters are stored as percentages; dividing by 100 gives a 0 to 1
                            // extent from the first to the last parameter.
                            IwExtent1d fVal = new IwExtent1d(pFS.Parameters[0] / 100.0, pFS.Parameters.LastElement / 100.0);

                            bool bFoundOne = false;

                            for (int i = 0; i < pFS.Radii.Size; i++)
                            {
                                double xMag;
                                // Inversion gives each parameter's fraction across the whole
                                // string. With parameters 0, 30 and 100 the fractions are 0, 0.3
                                // and 1.
                                fVal.Inversion(pFS.Parameters[i] / 100.0, out xMag);

                                IwExtent1d mapInterval = new IwExtent1d(pT.m_startLaw, pT.m_endLaw);

                                // Only radii whose fraction lies in this target's law interval
                                // belong on this edge. With interval [0.2, 0.5], fraction 0.3 maps
                                // to (0.3 - 0.2) / 0.3, about 0.333 along the edge.
                                if (mapInterval.ContainsValue(xMag))
                                {
                                    double mappedMag;
                                    mapInterval.Inversion(xMag, out mappedMag);
                                    if (bReverse)
                                    {
                                        // An edge running opposite to the string is measured from
                                        // its other end, so 0.333 becomes about 0.667.
                                        mappedMag = 1 - mappedMag;
                                    }

                                    // Not variable so just add the first one
                                    if (pFS.SolverType != FilletShapeType.VariableRadius)
                                    {
                                        // For non-variable groups one circle at the edge midpoint
                                        // is enough, and the break stops any further radii from
                                        // being added.
                                        double dEdgeParam = edgeInterval.Evaluate(0.5);
                                        // Evaluate with one derivative fills ppoints with the
                                        // point and the tangent, and the tangent becomes the
                                        // circle's normal.
                                        edgeCurve.Evaluate(dEdgeParam, 1, true, ppoints);

                                        IwCircle circle = MakeCircleFromData(ppoints[0], ppoints[1], pFS.Radii[i]);
                                        pT.DisplayCurves.Add(circle);
                                        pT.VariableRadiusIndex.Add(i);
                                        pT.Colors.Add(new IwVector3d(0.0, 0.0, 0.0));
                                        pT.HasGizmo.Add(false);

                                        bFoundOne = true;

                                        break;
                                    }

                                    double dParam = edgeInterval.Evaluate(mappedMag);

                                    edgeCurve.Evaluate(dParam, 1, true, ppoints);


                                    // The last radius gets its normal flipped, so its circle faces
                                    // the other way from the rest.
                                    if (i == pFS.Radii.Size - 1)
                                    {
                                        ppoints[1] = -ppoints[1];
                                    }

                                    IwCircle pCircle = MakeCircleFromData(ppoints[0], ppoints[1], pFS.Radii[i]);

                                    pT.DisplayCurves.Add(pCircle);
                                    pT.VariableRadiusIndex.Add(i);
                                    pT.Colors.Add(new IwVector3d(0.0, 0.0, 0.0));
                                    pT.HasGizmo.Add(false);

                                    bFoundOne = true;
                                }
                            }
                            // A non-variable target whose interval contains no parameter still
                            // gets one midpoint circle using Radii[0].
                            if (!bFoundOne && pFS.SolverType != FilletShapeType.VariableRadius)
                            {
                                double dEdgeParam = edgeInterval.Evaluate(0.5);
                                edgeCurve.Evaluate(dEdgeParam, 1, true, ppoints);

                                IwCircle circle = MakeCircleFromData(ppoints[0], ppoints[1], pFS.Radii[0]);
                                pT.DisplayCurves.Add(circle);
                                pT.VariableRadiusIndex.Add(0);
                                pT.Colors.Add(new IwVector3d(0.0, 0.0, 0.0));
                                pT.HasGizmo.Add(false);

                                bFoundOne = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Function to get the circles fron already created fillets. This can be used in the future in
        /// sketcher or sketch based creation mode.
        /// </summary>
        /// <param name="pBrep"></param>
        /// <param name="pFS"></param>
        /// <param name="rEdgePoints"></param>
        /// <param name="rRadii"></param>
        /// <param name="rEdgeTangents"></param>
        public static void GetCirclesFromFilletSet(IwBrep pBrep, CFilletGroup pFS, IwTArray<IwVector3d> rEdgePoints, IwTArray<double> rRadii, IwTArray<IwVector3d> rEdgeTangents)
        {

            // Fills three parallel arrays with the point, tangent and radius for each sample.
            // Placement follows CreateCirclesForFilletSet, but no circles are made and no tangent
            // is flipped.
            rEdgePoints.ReSet();
            rRadii.ReSet();
            rEdgeTangents.ReSet();
            IwVector3d[] ppoints = new IwVector3d[2];

            // Targets that are not edges, or whose ID resolves to no edge, add nothing, so the
            // outputs may be shorter than the target count.
            for (int j = 0; j < pFS.Targets.Size; j++)
            {
                CFilletTarget pT = pFS.Targets[j];

                if (pT.m_objectType == FilletObjectType.Edge)
                {
                    IwEdge edge = pBrep.GetEdgeFromID(pT.m_edgeOrFaceID);
                    if (edge != null)
                    {
                        IwCurve edgeCurve = edge.Curve;
                        IwExtent1d edgeInterval = edge.Interval;

                        bool bReverse = false;

                        if (pT.m_eEdgeOrientationInString == IwOrientationType.OppositeOrientation)
                        {
                            bReverse = true;
                        }

                        if (pFS.Parameters.Size > 0)
                        {
                            IwExtent1d fVal = new IwExtent1d(pFS.Parameters[0] / 100.0, pFS.Parameters.LastElement / 100.0);

                            bool bFoundOne = false;

                            for (int i = 0; i < pFS.Radii.Size; i++)
                            {
                                double xMag;
                                fVal.Inversion(pFS.Parameters[i] / 100.0, out xMag);

                                IwExtent1d mapInterval = new IwExtent1d(pT.m_startLaw, pT.m_endLaw);

                                if (mapInterval.ContainsValue(xMag))
                                {
                                    double mappedMag;
                                    mapInterval.Inversion(xMag, out mappedMag);
                                    if (bReverse)
                                    {
                                        mappedMag = 1 - mappedMag;
                                    }

                                    // Non-variable groups record just the midpoint sample with the
                                    // first radius in range, then stop scanning radii.
                                    if (pFS.SolverType != FilletShapeType.VariableRadius)
                                    {
                                        double dEdgeParam = edgeInterval.Evaluate(0.5);
                                        edgeCurve.Evaluate(dEdgeParam, 1, true, ppoints);

                                        rEdgePoints.Add(ppoints[0]);
                                        rEdgeTangents.Add(ppoints[1]);
                                        rRadii.Add(pFS.Radii[i]);

                                        bFoundOne = true;

                                        break;
                                    }


                                    // Variable groups record a sample for every radius in range,
                                    // placed at its mapped fraction of the edge interval.
                                    double dParam = edgeInterval.Evaluate(mappedMag);

                                    edgeCurve.Evaluate(dParam, 1, true, ppoints);

                                    rEdgePoints.Add(ppoints[0]);
                                    rEdgeTangents.Add(ppoints[1]);
                                    rRadii.Add(pFS.Radii[i]);

                                    bFoundOne = true;
                                }
                            }
                            // The fallback gives a non-variable target with no radius in range one
                            // midpoint sample using Radii[0].
                            if (!bFoundOne && pFS.SolverType != FilletShapeType.VariableRadius)
                            {

                                double dEdgeParam = edgeInterval.Evaluate(0.5);
                                edgeCurve.Evaluate(dEdgeParam, 1, true, ppoints);

                                rEdgePoints.Add(ppoints[0]);
                                rEdgeTangents.Add(ppoints[1]);
                                rRadii.Add(pFS.Radii[0]);

                                bFoundOne = true;
                            }
                        }
                    }
                }
            }


        }
    }
}
