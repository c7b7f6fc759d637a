/*
 * Checks and repairs a boundary-representation solid: ValidatePointers walks faces, loops, edges,
 * vertices, regions, shells and coincident edges and reports through IwAssert every back-pointer,
 * pairing or orientation rule that does not hold. ValidateCounts counts faces, edges, vertices,
 * edge kinds, regions and shells and compares them with expected numbers.
 * ValidateAndUpdateTolerances measures how far edgeuse evaluations stray from their vertices and
 * how far parameter-space trim curves stray from the 3D edge curves, and it can raise vertex and
 * edge tolerances to cover those gaps. ReadFromFile loads file data and builds this solid's
 * topology from it. All of these read or change the topology and tolerances held by this brep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Drawing;
using System.Security.Cryptography;
using System.Resources;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology, ISerializable
    {
        /// <summary>
        /// Runs its checks in a fixed sequence: faces with their faceuses, loops and edgeuse rings,
        /// then edges, vertices, regions and shells, coincident edges, a second pass over edgeuse
        /// orientation pairs, and last the loopuse order in each face's two faceuses. Each broken
        /// rule is reported through IwAssert.Fails or IwAssert.Message. One step can change the
        /// model: an edge curve whose natural interval does not hold the edge interval is
        /// reparameterized.
        /// </summary>
        public void ValidatePointers()
        {
            Console.WriteLine("MarkObject0");

            // The brep tolerance is the reference for every range below: faces must stay within
            // 0.01 to 1000 times it, edges and vertices within 0.99 to 1000 times it. With a brep
            // tolerance of 1e-6, a face tolerance of 2e-3 is above the 1e-3 limit and fails.
            double dTolerance = Tolerance;
            if (dTolerance < 1.0e-12)
            {
                IwAssert.Fails();
            }

            // These arrays are passed to the Get calls below, one face and one loop after another.
            IwTArray<IwFaceuse> aFaceuses = new IwTArray<IwFaceuse>();
            IwTArray<IwFace> aFaces = new IwTArray<IwFace>();
            IwTArray<IwLoop> aLoops = new IwTArray<IwLoop>();
            GetFaces(aFaces);
            int iFace = 0;
            while (iFace < aFaces.Size)
            {
                IwFace pFace = aFaces[iFace];
                // Example: with a brep tolerance of 1e-6, a face tolerance of 5e-9 is below 1e-8
                // and fails, while 5e-7 passes both bounds.
                if (pFace.Tolerance > dTolerance * 1000.0)
                {
                    IwAssert.Fails();
                }
                if (pFace.Tolerance < dTolerance * 0.01)
                {
                    IwAssert.Fails();
                }
                IwSurface pSurface = pFace.Surface;
                if (pSurface.SurfaceOwner == null)
                {
                    IwAssert.Fails();
                }
                // The face works in a UV window that must lie inside the surface's natural
                // parameter domain.
                IwExtent2d extentDomain = pSurface.NaturalUVDomain;
                IwExtent2d extentNatural = pFace.UVDomain;
                if (!extentNatural.IsContainedBy(extentDomain))
                {
                    IwAssert.Fails();
                }
                if (pSurface == null)
                {
                    IwAssert.Fails();
                }
                // Each face holds a primary faceuse with SameOrientation. Its otherFaceuse must
                // point back to it, refer to the same face and have the opposite orientation, so
                // the two faceuses form a symmetric pair.
                IwFaceuse pFU0 = pFace.m_pFU;
                IwAssert.NotNull(pFU0);

                if (pFU0.Orientation != IwOrientationType.SameOrientation)
                {
                    IwAssert.Fails();
                }
                IwFaceuse pFU1 = pFU0.otherFaceuse;
                IwAssert.NotNull(pFU1);

                if (pFace.Brep != this)
                {
                    IwAssert.Fails();
                }
                if (pFU0.face != pFace)
                {
                    IwAssert.Fails();
                }
                if (pFU1.face != pFace)
                {
                    IwAssert.Fails();
                }
                if (pFU0.otherFaceuse != pFU1)
                {
                    IwAssert.Fails();
                }
                if (pFU1.otherFaceuse != pFU0)
                {
                    IwAssert.Fails();
                }
                if (pFU0.Orientation == pFU1.Orientation)
                {
                    IwAssert.Fails();
                }
                // Both faceuses must belong to faceuse-type shells, and each must appear in its
                // own shell's faceuse list. The same array is filled first from the first shell
                // and then from the second.
                IwShell pShell0 = pFU0.Shell;
                IwAssert.NotNull(pShell0);

                IwShell pShell1 = pFU1.Shell;
                IwAssert.NotNull(pShell1);

                if (!pShell0.IsFaceuseShell())
                {
                    IwAssert.Fails();
                }
                if (!pShell1.IsFaceuseShell())
                {
                    IwAssert.Fails();
                }
                pShell0.GetFaceuses(aFaceuses);
                int iFoundFU;
                int szFoundFU;
                if (!aFaceuses.FindElement(pFU0,out iFoundFU))
                {
                    IwAssert.Fails();
                }
                pShell1.GetFaceuses(aFaceuses);
                if (!aFaceuses.FindElement(pFU1,out szFoundFU))
                {
                    IwAssert.Fails();
                }
                // Loop 0 is the face's outer boundary: both of its loopuses must have
                // SameOrientation and must not be vertex loopuses. Every later loop is an inner
                // boundary whose loopuses must have OppositeOrientation.
                pFace.GetLoops(aLoops);
                int iLoop = 0;
                while (iLoop < aLoops.Size)
                {
                    IwLoop pLoop = aLoops[iLoop];
                    if (pLoop.Face != pFace)
                    {
                        IwAssert.Fails();
                    }
                    IwLoopuse pLU0 = pLoop.loopuse;
                    IwLoopuse pLU1 = pLU0.m_pOtherLoopuse;
                    if (iLoop == 0)
                    {
                        if (pLU0.Orientation != IwOrientationType.SameOrientation)
                        {
                            IwAssert.Fails();
                        }
                        if (pLU1.Orientation != IwOrientationType.SameOrientation)
                        {
                            IwAssert.Fails();
                        }
                        if (pLU0.IsVertexLoopuse())
                        {
                            IwAssert.Fails();
                        }
                        if (pLU1.IsVertexLoopuse())
                        {
                            IwAssert.Fails();
                        }
                    }
                    else
                    {
                        if (pLU0.Orientation != IwOrientationType.OppositeOrientation)
                        {
                            IwAssert.Fails();
                        }
                        if (pLU1.Orientation != IwOrientationType.OppositeOrientation)
                        {
                            IwAssert.Fails();
                        }
                    }
                    // A loop's two loopuses must both point back to the loop and must name each
                    // other as their other loopuse.
                    if (pLU0.m_pLoop != pLoop)
                    {
                        IwAssert.Fails();
                    }
                    if (pLU1.m_pLoop != pLoop)
                    {
                        IwAssert.Fails();
                    }
                    if (pLU0.m_pOtherLoopuse != pLU1)
                    {
                        IwAssert.Fails();
                    }
                    if (pLU1.m_pOtherLoopuse != pLU0)
                    {
                        IwAssert.Fails();
                    }
                    // Walks the ring of edgeuses in the loopuse. It starts at the child and
                    // follows m_pCCW until it comes back to the start, so the walk ends only when
                    // the ring closes. Each visited edgeuse must be owned by this loopuse, and its
                    // CCW neighbour's m_pCW must lead back to it.
                    if (!pLU0.IsVertexLoopuse())
                    {
                        IwEdgeuse pStartEU = (IwEdgeuse)pLU0.m_pChild;
                        IwAssert.NotNull(pStartEU);

                        IwEdgeuse pNavigatedEU = pStartEU;
                        do
                        {
                            my_check_edgeuse_geometry(pNavigatedEU);
                            if (pNavigatedEU.m_tEdgeuseType != IwTopologyType.IwLoopuse)
                            {
                                IwAssert.Fails();
                            }
                            if (pNavigatedEU.m_pSorLU != pLU0)
                            {
                                IwAssert.Fails();
                            }
                            IwEdgeuse pLastCWEU = pNavigatedEU;
                            pNavigatedEU = pNavigatedEU.m_pCCW;
                            if (pNavigatedEU.m_pCW != pLastCWEU)
                            {
                                IwAssert.Fails();
                            }
                        }
                        while (pNavigatedEU != pStartEU);
                        // The second loopuse's ring gets the same walk, but only when it holds
                        // edgeuses and not a single vertexuse.
                        if (!pLU1.IsVertexLoopuse())
                        {
                            pStartEU = (IwEdgeuse)pLU1.m_pChild;
                            IwAssert.NotNull(pStartEU);

                            pNavigatedEU = pStartEU;
                            do
                            {
                                my_check_edgeuse_geometry(pNavigatedEU);
                                if (pNavigatedEU.m_tEdgeuseType != IwTopologyType.IwLoopuse)
                                {
                                    IwAssert.Fails();
                                }
                                if (pNavigatedEU.m_pSorLU != pLU1)
                                {
                                    IwAssert.Fails();
                                }
                                IwEdgeuse pLastCWEU = pNavigatedEU;
                                pNavigatedEU = pNavigatedEU.m_pCCW;
                                if (pNavigatedEU.m_pCW != pLastCWEU)
                                {
                                    IwAssert.Fails();
                                }
                            }
                            while (pNavigatedEU != pStartEU);
                        }
                    }
                    iLoop++;
                }
                iFace++;
            }
            // Edge pass. Edges are loaded into a fresh array, apart from the face arrays above.
            IwTArray<IwEdge> aEdges = new IwTArray<IwEdge>();
            IwTArray<IwEdgeuse> aEUs = new IwTArray<IwEdgeuse>();
            GetEdges(aEdges);
            int idxEdge = 0;
            while (idxEdge < aEdges.Size)
            {
                IwEdge pEdge = aEdges[idxEdge];
                IwExtent1d edgeRange = pEdge.Interval;
                // If the edge interval reaches outside the curve's natural interval, the curve is
                // reparameterized to the edge interval. The assertion after it then requires
                // containment.
                if (!edgeRange.IsContainedBy(pEdge.Curve.NaturalInterval))
                {
                    pEdge.Curve.EditParameterization(pEdge.Interval);
                }
                edgeRange = pEdge.Interval;
                IwAssert.IsTrue(edgeRange.IsContainedBy(pEdge.Curve.NaturalInterval));
                // The orientation of the primary edgeuse decides which end is the start. With
                // SameOrientation, the edge's StartVertex must be pEdge.Vertex. With
                // OppositeOrientation, it must be the other vertex.
                IwOrientationType PrimaryOrientation = pEdge.PrimaryEdgeuse.Orientation;

                IwVertex pStartVertex = pEdge.Vertex;
                IwVertex pEndVertex = pEdge.GetOtherVertex(pStartVertex);
                IwVertex pEdgeStartVertex = pEdge.StartVertex;
                if (!((PrimaryOrientation == IwOrientationType.SameOrientation
                    && pEdgeStartVertex == pStartVertex)
                    || (PrimaryOrientation == IwOrientationType.OppositeOrientation && pEdgeStartVertex == pEndVertex)))
                {
                    IwAssert.Fails();
                }
                pEdge.ValidateGeometry(false);

                // Unlike faces, edges use a lower bound of 0.99 times the brep tolerance and
                // report through Message. With a brep tolerance of 1e-6, an edge tolerance of
                // 9.8e-7 is reported as too small.
                if(pEdge.Tolerance > dTolerance * 1000.0)
                {
                    IwAssert.Message("Edge tolerance too large");
                }
                if(pEdge.Tolerance < dTolerance * 0.99)
                {
                    IwAssert.Message("Edge tolerance too small");
                }

                my_check_edge_geometry(pEdge);

                // Edgeuses come in mated pairs, so an odd count fails.
                pEdge.GetEdgeuses(aEUs);
                if(aEUs.Size % 2 != 0)
                {
                    IwAssert.Fails();
                }
                // Orientation must alternate around the edgeuse list. The comparison starts from
                // the last element, so the first edgeuse is also checked against the last. For
                // example, [Same, Opp, Same, Opp] passes because the last entry is Opp and the
                // first is Same, while [Same, Opp, Opp, Same] fails at index 2.
                IwOrientationType CurrentOrientation = aEUs.LastElement.Orientation;
                for (int iEUIdx = 0; iEUIdx < aEUs.Size; iEUIdx++)
                {
                    IwEdgeuse pCurrEU = aEUs[iEUIdx];
                    if (pCurrEU.Orientation == CurrentOrientation)
                    {
                        IwAssert.Fails();
                    }
                    CurrentOrientation = pCurrEU.Orientation;

                    if (pCurrEU.Edge != pEdge)
                    {
                        IwAssert.Fails();
                    }
                    // An edgeuse owned directly by a shell must not sit in a vertex shell. An
                    // edgeuse owned by a loopuse must have CW and CCW neighbours that link back to
                    // it.
                    if (pCurrEU.m_tEdgeuseType == IwTopologyType.IwShell)
                    {
                        IwShell pShellOfEdgeUse = (IwShell)pCurrEU.m_pSorLU;
                        IwAssert.NotNull(pShellOfEdgeUse);

                        if (pShellOfEdgeUse.IsVertexShell())
                        {
                            IwAssert.Fails();
                        }
                    }
                    else
                    {
                        IwEdgeuse pCCW = pCurrEU.m_pCCW;
                        IwAssert.NotNull(pCCW);

                        if (pCCW.m_pCW != pCurrEU)
                        {
                            IwAssert.Fails();
                        }
                        IwEdgeuse pCW = pCurrEU.m_pCW;
                        IwAssert.NotNull(pCW);

                        if (pCW.m_pCCW != pCurrEU)
                        {
                            IwAssert.Fails();
                        }
                    }
                    // The vertexuse at the start of each edgeuse must be of edgeuse type and must
                    // be owned by that same edgeuse.
                    IwVertexuse pEdgeStartVU = pCurrEU.m_pVU;
                    IwAssert.NotNull(pEdgeStartVU);

                    if(pEdgeStartVU.m_eTopologyType != IwTopologyType.IwEdgeuse)
                    {
                        IwAssert.Fails();
                    }
                    if (pCurrEU != pEdgeStartVU.m_pOwner)
                    {
                        IwAssert.Fails();
                    }
                    // Radial and Mate are both involutions: following either link twice must lead
                    // back to the starting edgeuse.
                    if (pCurrEU.Radial == null || pCurrEU.Radial.Radial != pCurrEU)
                    {
                        IwAssert.Fails();
                    }
                    if (pCurrEU.Mate == null || pCurrEU.Mate.Mate != pCurrEU)
                    {
                        IwAssert.Fails();
                    }
                    // For an edge that bounds faces, an edgeuse and its mate must lie in loopuses
                    // of the same loop, and so in faceuses of the same face.
                    if (!pEdge.IsWire())
                    {
                        IwEdgeuse pMate = pCurrEU.Mate;
                        IwLoopuse pCurrLU = pCurrEU.Loopuse;
                        IwLoopuse pMateLU = pMate.Loopuse;
                        if(pCurrLU.Loop != pMateLU.Loop)
                        {
                            IwAssert.Fails();
                        }
                        IwFaceuse pCurrFU = pCurrLU.Faceuse;
                        IwAssert.NotNull(pCurrFU);
                        IwFaceuse pMateFU = pMateLU.Faceuse;
                        IwAssert.NotNull(pMateFU);
                        if (pCurrFU.Face != pMateFU.Face)
                        {
                            IwAssert.Fails();
                        }
                    }
                }
                idxEdge++;
            }
            // Vertex pass. Vertex tolerances use the same 0.99 to 1000 range and Message reporting
            // as edges.
            IwTArray<IwVertex> aVertices = new IwTArray<IwVertex>();
            IwTArray<IwVertexuse> aVUs = new IwTArray<IwVertexuse>();
            GetVertices(aVertices);
            int idxVertex = 0;
            while(idxVertex < aVertices.Size)
            {
                IwVertex pVertex = aVertices[idxVertex];
                if (pVertex.Tolerance > dTolerance * 1000.0)
                {
                    IwAssert.Message("Vertex tolerance too large");
                }
                if (pVertex.Tolerance < dTolerance * 0.99)
                {
                    IwAssert.Message("Vertex tolerance too small");
                }
                // A vertexuse's owner type decides which back-link is checked. A shell owner must
                // be a vertex shell whose list head is this vertexuse. A loopuse owner must be a
                // vertex loopuse whose child is this vertexuse. An edgeuse owner must hold this
                // vertexuse as its m_pVU and must have an edge.
                pVertex.GetVertexuses(aVUs);
                int idxVertexUse = 0;
                while(idxVertexUse < aVUs.Size)
                {
                    IwVertexuse pVU = aVUs[idxVertexUse];
                    if (pVU.Vertex != pVertex)
                    {
                        IwAssert.Fails();
                    }
                    if(pVU.m_eTopologyType == IwTopologyType.IwShell)
                    {
                        IwShell pShell = (IwShell)pVU.m_pOwner;
                        IwAssert.NotNull(pShell);

                        if (pShell.m_tShellType != IwTopologyType.IwVertexuse)
                        {
                            IwAssert.Fails();
                        }
                        if (pShell.ListHead != pVU)
                        {
                            IwAssert.Fails();
                        }
                    }
                    if(pVU.m_eTopologyType == IwTopologyType.IwLoopuse)
                    {
                        IwLoopuse pLoop = (IwLoopuse)pVU.m_pOwner;
                        IwAssert.NotNull(pLoop);

                        if (pLoop.m_eChildType != IwTopologyType.IwVertexuse)
                        {
                            IwAssert.Fails();
                        }
                        if (pLoop.m_pChild != pVU)
                        {
                            IwAssert.Fails();
                        }
                    }
                    if (pVU.m_eTopologyType == IwTopologyType.IwEdgeuse)
                    {
                        IwEdgeuse pEU = (IwEdgeuse)pVU.m_pOwner;
                        IwAssert.NotNull(pEU);

                        if (pEU.m_pVU != pVU)
                        {
                            IwAssert.Fails();
                        }
                        if (pEU.Edge == null)
                        {
                            IwAssert.Fails();
                        }
                    }
                    idxVertexUse++;
                }
                idxVertex++;
            }
            // Every shell of a region must point back to that region, and every faceuse of a
            // faceuse shell must point back to that shell.
            IwTArray<IwRegion> aRegions = new IwTArray<IwRegion>();
            IwTArray<IwShell> aShells = new IwTArray<IwShell>();
            IwTArray<IwFaceuse> aFUs = new IwTArray<IwFaceuse>();
            GetRegions(aRegions);
            int idxRegion = 0;
            while(idxRegion < aRegions.Size)
            {
                IwRegion pRegion = aRegions[idxRegion];
                pRegion.GetShells(aShells);
                int idxShell = 0;
                while(idxShell < aShells.Size)
                {
                    IwShell pShell = aShells[idxShell];
                    if (pShell.Region != pRegion)
                    {
                        IwAssert.Fails();
                    }
                    if(pShell.m_tShellType == IwTopologyType.IwFaceuse)
                    {
                        pShell.GetFaceuses(aFUs);
                        int idxFaceuse = 0;
                        while(idxFaceuse < aFUs.Size)
                        {
                            if (aFUs[idxFaceuse].Shell != pShell)
                            {
                                IwAssert.Fails();
                            }
                            idxFaceuse++;
                        }
                    }
                    idxShell++;
                }
                idxRegion++;
            }
            // A coincident edge that has an edge list must group at least two edges. A null list
            // is accepted.
            IwTArray<IwCEdge> apCEdges = new IwTArray<IwCEdge>();
            GetCEdges(apCEdges);
            int szCEdge = 0;
            while (szCEdge < apCEdges.Size)
            {
                if(apCEdges[szCEdge].m_pEdges != null)
                {
                    if(apCEdges[szCEdge].m_pEdges.Size < 2)
                    {
                        IwAssert.Fails();
                    }
                }
                szCEdge++;
            }
            // Second edge pass over orientation pairs. The index starts at 1 and steps by 2, so
            // each step checks the pair (szEU-1, szEU). With four edgeuses, it checks (0,1) and
            // then (2,3). In each pair the two orientations must differ, and they must match
            // entries 0 and 1, so every even position shares aEUs[0]'s orientation and every odd
            // position shares aEUs[1]'s.
            aEdges = new IwTArray<IwEdge>();
            GetEdges(aEdges);
            aEUs = new IwTArray<IwEdgeuse>();
            idxEdge = 0;
            while (idxEdge < aEdges.Size)
            {
                IwEdge pEdge = aEdges[idxEdge];
                pEdge.GetEdgeuses(aEUs);
                int szEU = 1;
                while (szEU < aEUs.Size)
                {
                    IwEdgeuse pLU = aEUs[szEU - 1];
                    IwEdgeuse pEU = aEUs[szEU];
                    IwEdgeuse pNU = aEUs[(szEU + 1) % aEUs.Size];
                    IwRegion pReg1 = pEU.Shell.Region;
                    IwRegion pReg3 = pNU.Shell.Region;
                    if (pLU.Orientation == pEU.Orientation)
                    {
                        IwAssert.Fails();
                    }
                    if (pLU.Orientation != aEUs[0].Orientation)
                    {
                        IwAssert.Fails();
                    }
                    if (pEU.Orientation != aEUs[1].Orientation)
                    {
                        IwAssert.Fails();
                    }

                    szEU += 2;
                }
                idxEdge++;
            }
            // For both the upward and the downward faceuse of each face, the first loopuse must
            // have SameOrientation and every later one OppositeOrientation.
            IwTArray<IwFace> apFaces = new IwTArray<IwFace>();
            IwTArray<IwLoopuse> apLUs = new IwTArray<IwLoopuse>();
            GetFaces(apFaces);
            int idxFace = 0;
            while (idxFace < apFaces.Size)
            {
                IwFaceuse pUfu;
                IwFaceuse pDfu;
                apFaces[idxFace].GetFaceuses(out pUfu, out pDfu);
                pUfu.GetLoopuses(apLUs);
                if(apLUs[0].Orientation != IwOrientationType.SameOrientation)
                {
                    IwAssert.Fails();
                }
                for (int szLU = 1; szLU < apLUs.Size; szLU++)
                {
                    if (apLUs[szLU].Orientation != IwOrientationType.OppositeOrientation)
                    {
                        IwAssert.Fails();
                    }
                }
                pDfu.GetLoopuses(apLUs);
                if (apLUs[0].Orientation != IwOrientationType.SameOrientation)
                {
                    IwAssert.Fails();
                }
                for (int szLU = 1; szLU < apLUs.Size; szLU++)
                {
                    if (apLUs[szLU].Orientation != IwOrientationType.OppositeOrientation)
                    {
                        IwAssert.Fails();
                    }
                }
                // Each loop's two loopuses are returned in a fixed order. The first must belong to
                // the upward faceuse and the second to the downward one.
                IwTArray<IwLoop> apLoops = new IwTArray<IwLoop>();
                apFaces[idxFace].GetLoops(apLoops);
                for (int szLoop = 0; szLoop < apLoops.Size; szLoop++)
                {
                    IwLoopuse pLU1, pLU2;
                    apLoops[szLoop].GetLoopuses(out pLU1, out pLU2);
                    if(pLU1.Faceuse != pUfu || pLU2.Faceuse != pDfu)
                    {
                        IwAssert.Fails();
                    }
                }
                idxFace++;
            }
        }

        /// <summary>
        /// Counts faces, edges, vertices, regions and shells and compares them with the expected
        /// numbers. Checks run in parameter order, and the first mismatch reports a failure and
        /// returns false. Only when every count matches does it return true.
        /// </summary>
        public bool ValidateCounts(int lFaces, int lEdges, int lVertices, int lWireEdges, int lLaminaEdges, int lManifoldEdges, int lRegions, int lShells)
        {
            IwTArray<IwFace> aFaces = new IwTArray<IwFace>();
            IwTArray<IwEdge> aEdges = new IwTArray<IwEdge>();
            IwTArray<IwVertex> aVertices = new IwTArray<IwVertex>();
            GetFaces(aFaces);
            GetEdges(aEdges);
            GetVertices(aVertices);
            int lActualWire = 0;
            int lActualLamina = 0;
            int lActualManifold = 0;
            // The wire, lamina and manifold tests are independent ifs, so a single edge adds to
            // each category whose test it passes.
            for(int szEdge = 0; szEdge < aEdges.Size; szEdge ++ )
            {
                IwEdge pEdge = aEdges[szEdge];
                if(pEdge.IsWire())
                {
                    lActualWire += 1;
                }
                if(pEdge.IsLamina())
                {
                    lActualLamina += 1;
                }
                if(pEdge.IsManifold())
                {
                    lActualManifold += 1;
                }
            }
            IwTArray<IwRegion> aRegions = new IwTArray<IwRegion>();
            IwTArray<IwShell> aShells = new IwTArray<IwShell>();
            GetRegions(aRegions);
            int lActualShells = 0;
            // The shell count is the sum of every region's shell count.
            for (int szRegion = 0; szRegion < aRegions.Size; szRegion++)
            {
                aRegions[szRegion].GetShells(aShells);
                lActualShells += aShells.Size;
            }

            if(lFaces != aFaces.Size)
            {
                IwAssert.Fails();
                return false;
            }
            if(lEdges != aEdges.Size)
            {
                IwAssert.Fails();
                return false;
            }
            if(lVertices != aVertices.Size)
            {
                IwAssert.Fails();
                return false;
            }
            if(lWireEdges != lActualWire)
            {
                IwAssert.Fails();
                return false;
            }
            if(lLaminaEdges != lActualLamina)
            {
                IwAssert.Fails();
                return false;
            }
            if(lManifoldEdges != lActualManifold)
            {
                IwAssert.Fails();
                return false;
            }
            if(lRegions != aRegions.Size)
            {
                IwAssert.Fails();
                return false;
            }
            if(lShells != lActualShells)
            {
                IwAssert.Fails();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Measures geometric gaps and raises tolerances where needed. When bValidateOnly is true,
        /// it only records whether a change would be needed. A quarter of the tolerance is the
        /// trigger, and eight times the gap becomes the new value. The outputs report whether any
        /// gap reached the trigger, the largest trim-curve-to-edge-curve deviation and the largest
        /// edgeuse-to-vertex distance.
        /// </summary>
        public void ValidateAndUpdateTolerances(bool bValidateOnly, bool bKeepUVCurves, double? dOptNewBrepTolerance, out bool rbTolerancesViolatedOrUpdated, out double rdMaxEdgeGap, out double rdMaxVertexGap, ParallelOptions optParallelOptions = null)
        {
            // The out parameters are set first, so they carry defined values whatever path
            // follows.
            rbTolerancesViolatedOrUpdated = false;
            rdMaxEdgeGap = 0.0;
            rdMaxVertexGap = 0.0;

            // A new brep tolerance, when given, is first set on the brep. It is then pushed to
            // each face, vertex and edge as the loop reaches it, before any gap is measured
            // against it.
            if (dOptNewBrepTolerance.HasValue)
                SetTolerance(dOptNewBrepTolerance.Value);

            IwTArray<IwFace> aFaces = new IwTArray<IwFace>();
            GetFaces(aFaces);

            IwExtent3d extBox = new IwExtent3d();
            CalculateBoundingBox(ref extBox, false);

            // The diagonal of the bounding box sets a scale for limits. Tolerances and kept trim
            // curves must stay below 1/200 of it, so a 100-unit diagonal gives a limit of 0.5.
            double dModelSize = extBox.DiagonalVector.Length();

            IwTArray<IwEdgeuse> aEdgeuses = new IwTArray<IwEdgeuse>();

            // Records processed edgeuses. When an edgeuse is handled, its mate is recorded too, so
            // each mated pair is measured once even though both faces list it.
            System.Collections.Concurrent.ConcurrentDictionary<IwEdgeuse, int> hashProcessed = new System.Collections.Concurrent.ConcurrentDictionary<IwEdgeuse, int>();

            double dMaxDist = 0.0;

            int szFace = aFaces.Size;
            double dMaxEdgeStartEndDistBrep = 0.0;
            double dMaxEdgeStartEndDist;

            double dMaxVertexEvLocDistBrep = 0.0;

            double dMaxTubeInfnorm;

            bool bUpdatesMade = false;

            for (int szFaceIndex = 0; szFaceIndex < aFaces.Size; szFaceIndex++ )
            {
                IwFace pFace = aFaces[szFaceIndex];

                if (dOptNewBrepTolerance.HasValue)
                    pFace.Tolerance = dOptNewBrepTolerance.Value;

                // The edgeuses come from the face's upward faceuse only. Downward edgeuses are
                // reached through the mate recorded in hashProcessed.
                pFace.UpwardFaceuse.GetEdgeuses(aEdgeuses);

                dMaxEdgeStartEndDist = 0.0;

                for (int szIndex = 0; szIndex < aEdgeuses.Size; szIndex ++)
                {
                    IwEdgeuse pEU = aEdgeuses[szIndex];
                    if (!hashProcessed.ContainsKey(pEU))
                    {
                        IwEdgeuse pMate = pEU.Mate;
                        bool bWasHashed = hashProcessed.TryAdd(pEU, 1);
                        if(!hashProcessed.ContainsKey(pMate))
                            bWasHashed = hashProcessed.TryAdd(pMate, 1);

                        IwEdgeuse pCCW = pEU.CCWEdgeuse;

                        IwVector3d vEU4End;
                        // This is the gap between the end of this edgeuse and the start of its CCW
                        // neighbour, which shows how well the loop closes. It feeds the per-face
                        // maximum only.
                        IwStatus stat = pEU.NormalizedEvaluate(1.0, true, out vEU4End);

                        IwVector3d vCCW4Start;
                        stat = pCCW.NormalizedEvaluate(0.0, true, out vCCW4Start);

                        dMaxEdgeStartEndDist = Math.Max(vEU4End.DistanceBetween(vCCW4Start), dMaxEdgeStartEndDist);

                        IwVertex pVU = pEU.Vertexuse.Vertex;
                        IwAssert.NotNull(pVU);

                        if (dOptNewBrepTolerance.HasValue)
                            pVU.SetTolerance(dOptNewBrepTolerance.Value, false);

                        // The start of the edgeuse is compared with its vertex. If the gap is more
                        // than a quarter of the vertex tolerance, the vertex tolerance becomes
                        // eight times the gap. Example: with tolerance 1e-6 and a gap of 5e-7, the
                        // gap exceeds 2.5e-7, so the tolerance becomes 4e-6.
                        IwVector3d vVU_Grid;
                        IwStatus status = pEU.NormalizedEvaluate(0.0, false, out vVU_Grid);
                        double DistToVertex = vVU_Grid.DistanceBetween(pVU.Point);
                        if(DistToVertex > dMaxVertexEvLocDistBrep)
                        {
                            dMaxVertexEvLocDistBrep = DistToVertex;
                        }
                        if (DistToVertex > pVU.Tolerance / 4.0)
                        {
                            bUpdatesMade = true;
                            if (!bValidateOnly)
                            {
                                pVU.Tolerance = DistToVertex * 8.0;
                            }
                        }

                        // The mate's vertexuse sits at this edgeuse's far end, so the evaluation
                        // at 1.0 is compared with the mate's vertex under the same quarter and
                        // eight-times rule.
                        IwVertex pMateVU = pEU.Mate.Vertexuse.Vertex;
                        IwAssert.NotNull(pMateVU);

                        if (dOptNewBrepTolerance.HasValue)
                            pMateVU.SetTolerance(dOptNewBrepTolerance.Value, false);

                        stat = pEU.NormalizedEvaluate(1.0, false, out vVU_Grid);
                        DistToVertex = vVU_Grid.DistanceBetween(pMateVU.Point);
                        lock (this)
                        {
                            if (DistToVertex > dMaxVertexEvLocDistBrep)
                            {
                                dMaxVertexEvLocDistBrep = DistToVertex;
                            }
                        }

                        if(DistToVertex > pMateVU.Tolerance / 4.0)
                        {
                            bUpdatesMade = true;
                            if (!bValidateOnly)
                            {
                                pMateVU.Tolerance = DistToVertex * 8.0;
                            }
                        }

                        // If the edgeuse has no parameter-space trim curve, one is built. It is
                        // stored only when bKeepUVCurves is set and four times its deviation is
                        // under 1/200 of the model size. With a diagonal of 100, that means a
                        // deviation below 0.125. Otherwise the new curve is used only for this
                        // measurement.
                        IwCurve pCurve = pEU.UVTrimCurve;

                        if (dOptNewBrepTolerance.HasValue)
                            pEU.Edge.SetTolerance(dOptNewBrepTolerance.Value, false);

                        if (pCurve == null)
                        {
                            stat = pEU.CreateUVTrimCurve(out dMaxTubeInfnorm, out pCurve);
                            IwAssert.NotNull(pCurve);

                            if(bKeepUVCurves && dMaxTubeInfnorm * 4.0 < dModelSize / 200.0)
                            {
                                pEU.SetUVTrimCurve(pCurve, dMaxTubeInfnorm);
                            }
                        }

                        IwSurface pSurface = pFace.Surface;
                        if(pCurve.IsDisposed)
                        {
                            IwAssert.Fails();
                        }
                        // The trim curve is placed on the face surface and compared with the
                        // edge's 3D curve. The deviation is measured first with argument 8. If
                        // that result is below a thousandth of the brep tolerance it is kept.
                        // Otherwise the deviation is measured again with argument 0, and that
                        // value replaces it.
                        IwCrvOnSurf pParamCurve = new IwCrvOnSurf(pCurve, pSurface);

                        IwEdge pEdge = pEU.Edge;
                        IwCurve c3Curve = pEdge.Curve;

                        bool bUseParamCurve = false;
                        c3Curve.CurveMaxDistanceBetween(pEdge.Interval, pParamCurve, pParamCurve.NaturalInterval.Min, pParamCurve.NaturalInterval.Max, 8, null, out dMaxTubeInfnorm);
                        if (dMaxTubeInfnorm < pEdge.Brep.Tolerance / 1000.0)
                        {
                            bUseParamCurve = true;
                        }
                        if(!bUseParamCurve)
                        {
                            c3Curve.CurveMaxDistanceBetween(pEdge.Interval, pParamCurve, pParamCurve.NaturalInterval.Min, pParamCurve.NaturalInterval.Max, 0, null, out dMaxTubeInfnorm);
                        }

                        // The largest deviation over all edgeuses becomes rdMaxEdgeGap.
                        lock (this)
                        {
                            if (dMaxTubeInfnorm > dMaxEdgeStartEndDistBrep)
                            {
                                dMaxEdgeStartEndDistBrep = dMaxTubeInfnorm;
                            }
                        }
                        // If the deviation exceeds a quarter of the edge tolerance, an update is
                        // flagged. Outside validate-only mode, the edge tolerance becomes eight
                        // times the deviation when that stays under 1/200 of the model size.
                        // Otherwise the trim curve is rebuilt instead and replaces the stored one
                        // only when it is to be kept and is small enough. In that branch the edge
                        // tolerance itself is left as is.
                        if (dMaxTubeInfnorm > pEdge.Tolerance / 4.0)
                        {
                            bUpdatesMade = true;
                            if (!bValidateOnly)
                            {
                                if (dMaxTubeInfnorm * 8.0 < dModelSize / 200.0)
                                    pEdge.Tolerance = dMaxTubeInfnorm * 8.0;
                                else
                                {
                                    IwStatus ShouldBeIwSuccess = pEU.CreateUVTrimCurve(out dMaxTubeInfnorm, out pCurve);

                                    if (pCurve == null)
                                    {
                                        IwAssert.Message("Failed to create tube edgeuse");
                                    }
                                    else if(bKeepUVCurves && dMaxTubeInfnorm * 8.0 < dModelSize / 200.0)
                                    {
                                        // The stored trim curve is cleared before the rebuilt
                                        // curve is set with its new deviation.
                                        pEU.SetUVTrimCurve(null, 0.0);
                                        pEU.SetUVTrimCurve(pCurve, dMaxTubeInfnorm);
                                    }
                                }
                            }
                        }
                    }
                }
                // The per-face closure gap is folded into dMaxDist, which is only printed and is
                // not returned.
                dMaxDist = Math.Max(dMaxDist, dMaxEdgeStartEndDist);
            }
            Console.WriteLine("max start/end: {0}", dMaxDist);

            // The flag is true whenever any vertex or edge gap passed its quarter-tolerance
            // trigger, including in validate-only mode, where nothing was changed.
            rbTolerancesViolatedOrUpdated = bUpdatesMade;
            rdMaxEdgeGap = dMaxEdgeStartEndDistBrep;
            rdMaxVertexGap = dMaxVertexEvLocDistBrep;
        }

        /// <summary>
        /// Reads the file into an intermediate data object and builds this brep's topology from it.
        /// A new, empty attribute array is passed along, and the data object is disposed once the
        /// topology has been made.
        /// </summary>
        public void ReadFromFile(string cInputFileName, IwFileType eType, bool bAddAnalytics)
        {
            IwBrepData pData = null;

            IwBrepData.ReadFromFile(cInputFileName, out pData, eType);

            IwTArray<IwAttribute> paoNonGeomAttrTransfer = new IwTArray<IwAttribute>();
            this.MakeTopologyFromData(pData, paoNonGeomAttrTransfer, false, bAddAnalytics);

            pData.Dispose();
        }
    }
}
