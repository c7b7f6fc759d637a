using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Sweeps topology one dimension up: a vertex into an edge, an edge into a face and a face into
    /// a solid. The geometry of every new element comes from an IwSweepGeometryCreation; this class
    /// builds the faces, keeps the maps from each swept element to the higher element it made and
    /// to its moved copy, and sews the result.
    /// </summary>
    public class IwTopologySweep
    {
        private IwSweepGeometryCreation m_pGeometry;
        private bool m_bDoSewing;
        private bool m_bTagging;
        private int m_lTagID;
        private int m_nRepetitions = 1;

        // Element -> element of one dimension higher that it was swept into.
        private Dictionary<IwTopology, IwTopology> m_mToHigher = new Dictionary<IwTopology, IwTopology>();
        // Element -> its moved copy, and the reverse map.
        private Dictionary<IwTopology, IwTopology> m_mToSame = new Dictionary<IwTopology, IwTopology>();
        private Dictionary<IwTopology, IwTopology> m_mFromSame = new Dictionary<IwTopology, IwTopology>();

        public IwTopologySweep(IwSweepGeometryCreation pGeometry)
        {
            IwAssert.NotNull(pGeometry);
            m_pGeometry = pGeometry;
        }

        /// <summary>With sewing on (off by default), DoSweep sews the brep after building the new faces.</summary>
        public void SetDoSewing(bool bDoSewing) { m_bDoSewing = bDoSewing; }

        /// <summary>Tags new faces and edges with lTagID; see TagProfile.</summary>
        public void SetTagging(bool bTagging, int lTagID)
        {
            m_bTagging = bTagging;
            m_lTagID = lTagID;
        }

        /// <summary>The sweep is applied this many times, each step sweeping the copy made by the step before.</summary>
        public void SetRepetitions(int nRepetitions) { m_nRepetitions = Math.Max(1, nRepetitions); }

        public IwEdge GetToHigher(IwVertex pVertex) { return Lookup(m_mToHigher, pVertex) as IwEdge; }

        public IwFace GetToHigher(IwEdge pEdge) { return Lookup(m_mToHigher, pEdge) as IwFace; }

        /// <summary>The moved copy made of pTopology, or null.</summary>
        public IwTopology GetToSamePriv(IwTopology pTopology) { return Lookup(m_mToSame, pTopology); }

        /// <summary>The element whose moved copy pTopology is, or null.</summary>
        public IwTopology GetFromSamePriv(IwTopology pTopology) { return Lookup(m_mFromSame, pTopology); }

        public void RemoveFromToSamePriv(IwTopology pTopology) { m_mToSame.Remove(pTopology); }

        public void RemoveFromFromSamePriv(IwTopology pTopology) { m_mFromSame.Remove(pTopology); }

        /// <summary>Records pTo as the moved copy of pFrom.</summary>
        public void SetSame(IwTopology pFrom, IwTopology pTo)
        {
            m_mToSame[pFrom] = pTo;
            m_mFromSame[pTo] = pFrom;
        }

        private static IwTopology Lookup(Dictionary<IwTopology, IwTopology> map, IwTopology key)
        {
            IwTopology value;
            return (key != null && map.TryGetValue(key, out value)) ? value : null;
        }

        /// <summary>
        /// Sweeps the faces into solids, the edges into faces and the vertices into edges, in pRegion
        /// of pBrep. Swept wire edges are replaced by the faces they make. The new faces, edges and
        /// vertices are appended to the optional output arrays.
        /// </summary>
        public void DoSweep(IwBrep pBrep, IwRegion pRegion, IwTArray<IwFace> cpOptFaces, IwTArray<IwEdge> cpOptEdges,
            IwTArray<IwVertex> cpOptVertices, IwTArray<IwFace> rpOptNewFaces, IwTArray<IwEdge> rpOptNewEdges,
            IwTArray<IwVertex> rpOptNewVertices)
        {
            IwAssert.NotNull(pBrep);
            IwAssert.NotNull(pRegion);

            IwTArray<IwFace> aFaces = cpOptFaces != null ? new IwTArray<IwFace>(cpOptFaces) : new IwTArray<IwFace>();
            IwTArray<IwEdge> aEdges = cpOptEdges != null ? new IwTArray<IwEdge>(cpOptEdges) : new IwTArray<IwEdge>();
            IwTArray<IwVertex> aVertices = cpOptVertices != null ? new IwTArray<IwVertex>(cpOptVertices) : new IwTArray<IwVertex>();

            bool bClosed;
            m_pGeometry.IsSweepClosed(m_nRepetitions, out bClosed);

            IwTArray<IwFace> aNewFaces = new IwTArray<IwFace>();
            IwTArray<IwEdge> aWireEdgesSwept = new IwTArray<IwEdge>();
            for (int lRep = 0; lRep < m_nRepetitions; lRep++)
            {
                bool bLast = (lRep == m_nRepetitions - 1);
                IwTArray<IwFace> aNextFaces = new IwTArray<IwFace>();
                IwTArray<IwEdge> aNextEdges = new IwTArray<IwEdge>();
                IwTArray<IwVertex> aNextVertices = new IwTArray<IwVertex>();

                for (int i = 0; i < aVertices.Size; i++)
                {
                    IwVertex pVertex = aVertices[i];
                    IwCurve pCurve;
                    double dTol;
                    m_pGeometry.VertexSweepHigher(pVertex, out pCurve, out dTol);
                    IwVector3d sEnd;
                    double dEndTol;
                    m_pGeometry.VertexSweepSame(pVertex, out sEnd, out dEndTol);
                    IwEdge pNewEdge;
                    IwVertex pNewVertex;
                    pBrep.MakeWireEdgeVertex(pRegion, pVertex, pCurve, pCurve.NaturalInterval,
                        IwOrientationType.SameOrientation, sEnd, out pNewEdge, out pNewVertex);
                    m_mToHigher[pVertex] = pNewEdge;
                    SetSame(pVertex, pNewVertex);
                    Tag(pNewEdge, i + 1, lRep);
                    aNextVertices.Add(pNewVertex);
                    if (rpOptNewEdges != null) rpOptNewEdges.Add(pNewEdge);
                    if (rpOptNewVertices != null) rpOptNewVertices.Add(pNewVertex);
                }

                for (int i = 0; i < aEdges.Size; i++)
                {
                    IwEdge pEdge = aEdges[i];
                    IwFace pAdjacentFace = null;
                    IwTArray<IwFace> aEdgeFaces = new IwTArray<IwFace>();
                    pEdge.GetFaces(aEdgeFaces);
                    if (aEdgeFaces.Size == 1)
                        pAdjacentFace = aEdgeFaces[0];
                    IwCurve pNewEdgeCurve;
                    IwFace pSide = SweepEdge(pBrep, pRegion, pEdge, pAdjacentFace, false, i + 1, lRep, out pNewEdgeCurve);
                    if (pSide == null)
                    {
                        // A wire edge that sweeps into no face (one on a rotation axis) goes too.
                        if (pEdge.IsWire())
                            aWireEdgesSwept.Add(pEdge);
                        continue;
                    }
                    aNewFaces.Add(pSide);
                    IwEdge pCopy = FindEdgeOfCurve(pSide, pNewEdgeCurve);
                    if (pCopy != null)
                    {
                        SetSame(pEdge, pCopy);
                        aNextEdges.Add(pCopy);
                    }
                    if (pEdge.IsWire())
                        aWireEdgesSwept.Add(pEdge);
                }

                for (int i = 0; i < aFaces.Size; i++)
                {
                    IwFace pCap = SweepFace(pBrep, pRegion, aFaces, aFaces[i], lRep, bLast && bClosed, aNewFaces);
                    if (pCap != null)
                        aNextFaces.Add(pCap);
                }

                aFaces = aNextFaces;
                aEdges = aNextEdges;
                aVertices = aNextVertices;
            }

            // A swept wire edge is a boundary of the face it made, which carries its own edge.
            IwTArray<IwShell> aWireShells = new IwTArray<IwShell>();
            for (int i = 0; i < aWireEdgesSwept.Size; i++)
            {
                if (aWireEdgesSwept[i].PrimaryEdgeuse.m_pSorLU is IwShell pWireShell && !aWireShells.Contains(pWireShell))
                    aWireShells.Add(pWireShell);
                pBrep.DeleteWireEdgeSimple(aWireEdgesSwept[i]);
            }
            // A wire shell left with no wire edges is taken out of its region and disposed, so that
            // no empty shell stays in the brep (the document file and STEP read one as a solid).
            IwTArray<IwEdge> aRemainingWires = new IwTArray<IwEdge>();
            for (int i = 0; i < aWireShells.Size; i++)
            {
                IwShell pWireShell = aWireShells[i];
                // A shell that took the swept faces is no longer a wire shell.
                if (!pWireShell.IsWireShell())
                    continue;
                pWireShell.GetWireEdges(aRemainingWires);
                if (aRemainingWires.Size == 0)
                    pWireShell.Dispose();
            }

            if (rpOptNewFaces != null)
                rpOptNewFaces.Append(aNewFaces);
            if (rpOptNewEdges != null)
            {
                IwTArray<IwEdge> aFaceEdges = new IwTArray<IwEdge>();
                for (int i = 0; i < aNewFaces.Size; i++)
                {
                    aNewFaces[i].GetEdges(aFaceEdges);
                    rpOptNewEdges.Append(aFaceEdges);
                }
            }

            if (m_bDoSewing && aNewFaces.Size > 0)
            {
                IwSew pSew = new IwSew(new IwSweepSewCallBack(this), pBrep.Tolerance, true, false);
                pSew.m_bFastEdgeCompare = true;
                pSew.m_bSplitEdgesWithVertices = false;
                ParallelOptions poParallelOptions = new ParallelOptions();
                poParallelOptions.MaxDegreeOfParallelism = Environment.ProcessorCount;
                pSew.DoSewing(pBrep, poParallelOptions, null, null, out int lSewnEdges, out int lLaminaEdges,
                    out double dMaxVertexGap, out double dMaxEdgeGap, false);
            }
        }

        /// <summary>
        /// Tags the profile: faces, edges and vertices get ordinal tags under the sweep's tag id
        /// (their 1-based index), unless they carry one already. The tagged elements are appended to
        /// the optional output arrays.
        /// </summary>
        public void TagProfile(IwTArray<IwFace> cpOptFaces, IwTArray<IwEdge> cpOptEdges, IwTArray<IwVertex> cpOptVertices,
            IwTArray<IwFace> rpOptTaggedFaces, IwTArray<IwEdge> rpOptTaggedEdges, IwTArray<IwVertex> rpOptTaggedVertices)
        {
            if (!m_bTagging)
                return;
            for (int i = 0; cpOptFaces != null && i < cpOptFaces.Size; i++)
                if (Tag(cpOptFaces[i], i + 1, 0) && rpOptTaggedFaces != null) rpOptTaggedFaces.Add(cpOptFaces[i]);
            for (int i = 0; cpOptEdges != null && i < cpOptEdges.Size; i++)
                if (Tag(cpOptEdges[i], i + 1, 0) && rpOptTaggedEdges != null) rpOptTaggedEdges.Add(cpOptEdges[i]);
            for (int i = 0; cpOptVertices != null && i < cpOptVertices.Size; i++)
                if (Tag(cpOptVertices[i], i + 1, 0) && rpOptTaggedVertices != null) rpOptTaggedVertices.Add(cpOptVertices[i]);
        }

        // Ordinal lOrdinal of repetition lRep: each repetition adds IW_TI_SWEEP_STEP_DELTA.
        private bool Tag(IwTopology pTopology, int lOrdinal, int lRep)
        {
            if (!m_bTagging || pTopology == null || pTopology.FindAttribute(IwTagAttribute.IW_TI_ORDINAL) != null)
                return false;
            if (lOrdinal > 0)
                lOrdinal += lRep * IwTagAttribute.IW_TI_SWEEP_STEP_DELTA;
            pTopology.AddAttribute(new IwTagAttribute(IwTagAttribute.IW_TI_ORDINAL, m_lTagID, lOrdinal));
            return true;
        }

        /// <summary>
        /// Makes the face swept by pEdge. With pProfileFace given, the face is oriented so that its
        /// normal points out of the solid swept by that face (bProfileFlipped tells that the profile
        /// face was turned to face against the sweep). Returns null where the edge sweeps to no
        /// surface (an edge on a rotation axis).
        /// </summary>
        private IwFace SweepEdge(IwBrep pBrep, IwRegion pRegion, IwEdge pEdge, IwFace pProfileFace, bool bProfileFlipped,
            int lOrdinal, int lRep, out IwCurve rpNewEdgeCurve)
        {
            IwTArray<IwCurve> a3DCurves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> aUVCurves = new IwTArray<IwCurve>();
            IwTArray<IwOrientationType> aOrients = new IwTArray<IwOrientationType>();
            IwSurface pSurface;
            double dFaceTol, dStartTol, dSVTol, dEVTol, dNewEdgeTol;
            IwCurve pStartCurve, pSVCurve, pEVCurve;
            m_pGeometry.EdgeSweepHigher(pEdge, out pSurface, out dFaceTol, out pStartCurve, out dStartTol,
                out pSVCurve, out dSVTol, out pEVCurve, out dEVTol, out rpNewEdgeCurve, out dNewEdgeTol,
                a3DCurves, aUVCurves, aOrients, new IwVector3d());
            if (pSurface == null || a3DCurves.Size == 0)
                return null;

            IwTArray<int> aLoops = new IwTArray<int>();
            aLoops.Add(a3DCurves.Size);
            IwRegion pNewRegion;
            IwShell pNewShell;
            IwFace pFace;
            pBrep.MakeFaceWithCurves(pRegion, aLoops, a3DCurves, aUVCurves.Size == a3DCurves.Size ? aUVCurves : null,
                aOrients, new IwTArray<IwVector3d>(), pSurface, pSurface.NaturalUVDomain,
                IwOrientationType.SameOrientation, out pNewRegion, out pNewShell, out pFace);
            if (pFace == null)
                return null;
            m_mToHigher[pEdge] = pFace;
            Tag(pFace, lOrdinal, lRep);

            // Adjacent faces of a closed oriented shell run along their common edge in opposite
            // directions: the side face must run along the profile edge against the profile face.
            int lStart;
            if (pProfileFace != null && a3DCurves.FindElement(pStartCurve, out lStart))
            {
                IwCurve pSideCurve = a3DCurves[lStart];
                IwExtent1d sSideIv = pSideCurve.NaturalInterval;
                bool bSideSame = aOrients[lStart] == IwOrientationType.SameOrientation;
                IwVector3d sSidePt, sSideTan;
                pSideCurve.Evaluate1st(bSideSame ? sSideIv.Min : sSideIv.Max, bSideSame, out sSidePt, out sSideTan);
                if (!bSideSame)
                    sSideTan = -1.0 * sSideTan;

                IwEdgeuse pEU = pEdge.GetEdgeuseOfFaceuse(pProfileFace.UpwardFaceuse);
                bool bProfileSame = (pEU == null || pEU.Orientation == IwOrientationType.SameOrientation) != bProfileFlipped;
                IwExtent1d sEdgeIv = pEdge.Interval;
                IwVector3d sP0, sP1, sT0, sT1;
                pEdge.Curve.Evaluate1st(sEdgeIv.Min, false, out sP0, out sT0);
                pEdge.Curve.Evaluate1st(sEdgeIv.Max, true, out sP1, out sT1);
                IwVector3d sEdgeTan = (sP0 - sSidePt).Length() <= (sP1 - sSidePt).Length() ? sT0 : sT1;
                if (!bProfileSame)
                    sEdgeTan = -1.0 * sEdgeTan;
                if (sEdgeTan.Dot(sSideTan) > 0.0)
                    pBrep.FlipFacesOrientation(new IwTArray<IwFace> { pFace });
                LeadWithUpwardFaceuse(pFace);
            }
            return pFace;
        }

        /// <summary>
        /// Sweeps pFace into a solid: a side face for each boundary edge of the profile (an edge used
        /// by no other face of aProfile) and a cap made of the moved surface bounded by the moved
        /// edges. The profile face is turned to face against the sweep and the cap along it. With
        /// bNoCap (the last step of a closed sweep) no cap is made and the profile face, which the
        /// last side faces meet again, is deleted. Returns the cap.
        /// </summary>
        private IwFace SweepFace(IwBrep pBrep, IwRegion pRegion, IwTArray<IwFace> aProfile, IwFace pFace, int lRep,
            bool bNoCap, IwTArray<IwFace> rNewFaces)
        {
            // The profile face must face against the sweep direction at its first vertex that
            // moves (a vertex on a rotation axis has no path).
            IwTArray<IwVertex> aFaceVertices = new IwTArray<IwVertex>();
            pFace.GetVertices(aFaceVertices);
            bool bFlipProfile = false;
            IwCurve pPath = null;
            double dPathTol;
            for (int v = 0; v < aFaceVertices.Size && pPath == null; v++)
                m_pGeometry.VertexSweepHigher(aFaceVertices[v], out pPath, out dPathTol);
            if (pPath != null)
            {
                IwVector3d sPathPt, sDir, sSrfPt, sNormal;
                pPath.Evaluate1st(pPath.NaturalInterval.Min, false, out sPathPt, out sDir);
                pFace.Surface.EvaluateNormal(pFace.UVDomain.Evaluate(0.5, 0.5), false, false, out sSrfPt, out sNormal);
                bFlipProfile = sNormal.Dot(sDir) > 0.0;
            }

            IwTArray<int> aLoops = new IwTArray<int>();
            IwTArray<IwCurve> aCapCurves = new IwTArray<IwCurve>();
            IwTArray<IwOrientationType> aCapOrients = new IwTArray<IwOrientationType>();
            IwTArray<IwLoopuse> aLoopuses = new IwTArray<IwLoopuse>();
            IwTArray<IwEdgeuse> aEdgeuses = new IwTArray<IwEdgeuse>();
            IwTArray<IwFace> aEdgeFaces = new IwTArray<IwFace>();
            IwTArray<IwEdge> aNewCapEdges = new IwTArray<IwEdge>();
            pFace.UpwardFaceuse.GetLoopuses(aLoopuses);
            int lOrdinal = 0;
            for (int l = 0; l < aLoopuses.Size; l++)
            {
                if (aLoopuses[l].IsVertexLoopuse())
                    continue;
                aLoopuses[l].GetEdgeuses(aEdgeuses);
                for (int k = 0; k < aEdgeuses.Size; k++)
                {
                    IwEdge pEdge = aEdgeuses[k].Edge;
                    lOrdinal++;
                    pEdge.GetFaces(aEdgeFaces);
                    int lProfileUses = 0;
                    for (int f = 0; f < aEdgeFaces.Size; f++)
                        if (aProfile.DoesContainElement(aEdgeFaces[f])) lProfileUses++;
                    IwCurve pMoved = null;
                    if (lProfileUses == 1)
                    {
                        IwFace pSide = SweepEdge(pBrep, pRegion, pEdge, pFace, bFlipProfile, lOrdinal, lRep, out pMoved);
                        if (pSide != null)
                        {
                            rNewFaces.Add(pSide);
                            IwEdge pCopy = FindEdgeOfCurve(pSide, pMoved);
                            if (pCopy != null) { SetSame(pEdge, pCopy); aNewCapEdges.Add(pCopy); }
                        }
                    }
                    if (pMoved == null)
                    {
                        double dTol;
                        m_pGeometry.EdgeSweepSame(pEdge, out pMoved, out dTol);
                    }
                    else
                    {
                        // The side face owns its curve; the cap gets its own copy.
                        pMoved.Copy(out IwCurve pCopyCurve);
                        pMoved = pCopyCurve;
                    }
                    aCapCurves.Add(pMoved);
                    aCapOrients.Add(aEdgeuses[k].Orientation);
                }
                aLoops.Add(aEdgeuses.Size);
            }

            Tag(pFace, IwTagAttribute.IW_TI_START_OF_SWEEP, lRep);
            if (bNoCap)
            {
                pBrep.DeleteFace(pFace);
                return null;
            }

            // The cap surface is the profile's surface moved, taken before the profile is turned.
            IwSurface pCapSurface;
            double dCapTol;
            m_pGeometry.FaceSweepSame(pFace, out pCapSurface, out dCapTol);
            IwExtent2d sCapDomain = pFace.UVDomain;
            if (bFlipProfile)
                pBrep.FlipFacesOrientation(new IwTArray<IwFace> { pFace });
            LeadWithUpwardFaceuse(pFace);
            if (pCapSurface == null || aLoops.Size == 0)
                return null;
            IwRegion pNewRegion;
            IwShell pNewShell;
            IwFace pCap;
            pBrep.MakeFaceWithCurves(pRegion, aLoops, aCapCurves, null, aCapOrients, new IwTArray<IwVector3d>(),
                pCapSurface, sCapDomain, IwOrientationType.SameOrientation, out pNewRegion, out pNewShell, out pCap);
            if (pCap == null)
                return null;
            // The cap is the profile moved, so it faces the profile's original way: along the sweep.
            if (bFlipProfile == false)
                pBrep.FlipFacesOrientation(new IwTArray<IwFace> { pCap });
            LeadWithUpwardFaceuse(pCap);
            SetSame(pFace, pCap);
            m_mToHigher[pFace] = pCap;
            Tag(pCap, IwTagAttribute.IW_TI_END_OF_SWEEP, lRep);
            rNewFaces.Add(pCap);
            return pCap;
        }

        // The sew's region nesting (IwBrep.DoShellAndRegionFixup) leaves the side of a closed shell's
        // first faceuse in the shell's region and moves the other side to a new region, so each face
        // of a swept solid leads its shell with its upward faceuse, the one facing out of the solid
        // (FlipFacesOrientation turns the face, not the order of its faceuses).
        private static void LeadWithUpwardFaceuse(IwFace pFace)
        {
            IwFaceuse pInward = pFace.UpwardFaceuse.OtherFaceuse;
            IwShell pShell = pInward.Shell;
            pShell.Remove(pInward);
            pShell.PostInsert(pInward);
        }

        // The edge of pFace that carries pCurve (the face takes the curves it was made from).
        private static IwEdge FindEdgeOfCurve(IwFace pFace, IwCurve pCurve)
        {
            if (pCurve == null)
                return null;
            IwTArray<IwEdge> aEdges = new IwTArray<IwEdge>();
            pFace.GetEdges(aEdges);
            for (int i = 0; i < aEdges.Size; i++)
                if (aEdges[i].Curve == pCurve)
                    return aEdges[i];
            return null;
        }
    }
}
