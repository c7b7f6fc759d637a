/*
 * Closes out paving of one face region and repairs the quads that paving produces, all on the
 * shared poly-brep and the shared quadFaces list. RetrieveNextShapeToPave takes a leftover shape
 * of three to six edges and turns it into quads by its edge count and the sizes of its outer rows,
 * through AddQuad, SplitNGonToQuadFaces, AddThreeQuadFaces or MakeCenterVertexQuads. PaveSingleRow
 * paves one row, then removes faces that collapsed to two or fewer edges. It then looks for new
 * quads whose edges cross, merges and re-splits them with SplitNSidedFace, and moves neighbour
 * vertices at very sharp or very flat corners. The helpers below that test edge crossings, corner
 * angles and split choices serve these two paths.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessellator : IwQuadTessellatorCommon
    {
        /// <summary>
        /// Finishes one paving shape. The out value pavingCase records which row-layout branch ran,
        /// such as 1, 2, 222, 411, 321, 3111, 2121 or 2211. It stays 0 when the face is disposed or
        /// has three, four or five edges. Every branch works on Shape.PolyFace in place and relies
        /// on the CCWPolyEdge chain around that face.
        /// </summary>
        void RetrieveNextShapeToPave(IwPavingShape Shape, out int pavingCase)
        {
            pavingCase = 0;

            // A face that is already disposed is skipped with pavingCase 0.
            if (Shape.PolyFace.IsDisposed)
            {
                return;
            }

            int numPolyEdges = Shape.PolyFace.GetNumberOfPolyEdges();

            // For fewer than seven edges, a face whose normal points against +Z has its boundary
            // topology reversed. The edge count is read again afterwards so that the cases below
            // see the face as it now stands.
            if (numPolyEdges < 7)
            {
                IwVector3d normal = Shape.PolyFace.ComputeFaceNormal(false, false);
                if (normal.Dot(IwVector3d.UnitZ) < 0)
                {
                    IwTArray<IwPolyFace> face = new IwTArray<IwPolyFace>();
                    face.Add(Shape.PolyFace);
                    bool flip = ReverseBoundaryTopology(face, true, true, false);
                    numPolyEdges = Shape.PolyFace.GetNumberOfPolyEdges(); 
                }
            }

            if (numPolyEdges == 4)
            {
                // Four-sided faces go straight to the quad list.
                AddQuad(Shape.PolyFace);
            }
            else if (numPolyEdges == 3)
            {
                // Triangles are also passed to AddQuad unchanged.
                AddQuad(Shape.PolyFace);
            }
            else if (numPolyEdges == 5)
            {
                // Five-sided faces are split into quads rather than added whole.
                SplitNGonToQuadFaces(Shape.PolyFace);
            }
            else if (numPolyEdges == 6)
            {
                // ss holds start edges and es holds end edges, paired by index for
                // AddThreeQuadFaces. On a six-edge loop, three CCW steps from an edge lands on the
                // opposite edge. For example, e0 pairs with e3.
                IwTArray<IwPolyEdge> ss = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> es = new IwTArray<IwPolyEdge>();

                if (Shape.outerRows.Size == 1)
                {
                    pavingCase = 1;
                    IwPavingRow row = Shape.outerRows[0];
                    // With one row whose first node is a RowEnd and that has at least three nodes,
                    // only the edges of nodes 1 and 2 are used, giving two opposite pairs.
                    // Otherwise three consecutive edges from node 0 are paired with the edges
                    // three, four and five steps on.
                    if (row[0].NodeClass == NodeClassification.RowEnd && row.Size >= 3)
                    {
                        ss.Add(row[1].PolyEdge);
                        es.Add(row[1].PolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                        ss.Add(row[2].PolyEdge);
                        es.Add(row[2].PolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                    }
                    else
                    {
                        IwPolyEdge innerEdge = row[0].PolyEdge;
                        ss.Add(innerEdge);
                        ss.Add(innerEdge.CCWPolyEdge);
                        ss.Add(innerEdge.CCWPolyEdge.CCWPolyEdge);

                        es.Add(innerEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);
                        es.Add(innerEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);
                        es.Add(innerEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);
                    }

                    if (!AddThreeQuadFaces(ss, es))
                        IwAssert.Message("Did not add three quad faces in function AddThreeQuadFaces");
                }
                else if (Shape.outerRows.Size == 2)
                {
                    pavingCase = 2;
                    IwTArray<IwPavingRow> rows = new IwTArray<IwPavingRow>();
                    // The two rows are copied into a local array so that they can be indexed as
                    // rows[0] and rows[1].
                    rows.Append(Shape.outerRows);

                    IwTArray<IwTArray<IwPolyEdge>> edges = new IwTArray<IwTArray<IwPolyEdge>>();
                    IwTArray<IwPolyEdge> list0 = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyEdge> list1 = new IwTArray<IwPolyEdge>();

                    edges.Add(list0);
                    edges.Add(list1);

                    for (int i = 0; i < 2; i++)
                    {
                        IwPavingRow row = rows[i];
                        // A one-node row contributes its edge and the next CCW edge. A longer row
                        // contributes the edges of nodes 1 onward and skips node 0.
                        if (row.Size == 1)
                        {
                            edges[i].Add(row[0].PolyEdge);
                            edges[i].Add(row[0].PolyEdge.CCWPolyEdge);
                        }
                        else
                        {
                            for (int k = 1; k < row.Size; k++)
                            {
                                edges[i].Add(row[k].PolyEdge);
                            }
                        }
                    }

                    // Every pairing of an edge from the first row with the edge opposite it from
                    // the second row becomes a start/end pair. Edges with no opposite partner are
                    // left out.
                    foreach (IwPolyEdge edge0 in list0)
                    {
                        foreach (IwPolyEdge edge1 in list1)
                        {
                            if (edge0.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge == edge1)
                            {
                                ss.Add(edge0);
                                es.Add(edge1);
                            }
                        }
                    }

                    if (!AddThreeQuadFaces(ss, es))
                    {
                        IwAssert.Message("Did not add three quad faces in function AddThreeQuadFaces");
                    }
                }
                else if (Shape.outerRows.Size >= 3)
                {
                    // Insertion sort by row size: each row goes in before the first stored row
                    // that is strictly larger, so equal sizes keep their order. The reversal then
                    // puts the largest row first. Sizes 2, 4, 1 build [2], then [2,4], then
                    // [1,2,4], and reverse to [4,2,1].
                    IwTArray<IwPavingRow> rows = new IwTArray<IwPavingRow>();
                    foreach (IwPavingRow row in Shape.outerRows)
                    {
                        int found = -1;
                        for (int j = 0; j < rows.Size; j++)
                        {
                            if (rows[j].Size > row.Size)
                            {
                                found = j;
                                break;
                            }
                        }

                        if (found == -1)
                        {
                            rows.Add(row);
                        }
                        else
                        {
                            rows.InsertAt(found, row);
                        }
                    }
                    rows.ReverseArray();

                    if (Shape.outerRows.Size == 3)
                    {
                        // Three rows of two nodes each: the second-node edges of the three rows
                        // are passed to MakeCenterVertexQuads.
                        if (rows[0].Size == 2 && rows[1].Size == 2 && rows[2].Size == 2)
                        {
                            pavingCase = 222;
                            bool f = MakeCenterVertexQuads(rows[0][1].PolyEdge, rows[1][1].PolyEdge, rows[2][1].PolyEdge);
                        }
                        else if (rows[0].Size == 4)
                        {
                            pavingCase = 411;
                            IwAssert.IsTrue(rows[1].Size == 1);
                            // The largest row has four nodes, and the next row must have one.
                            // MakeCenterVertexQuads gets edges 1 and 3 of that row and the edge
                            // two CCW steps past edge 3.
                            bool f = MakeCenterVertexQuads(rows[0][1].PolyEdge, rows[0][3].PolyEdge, rows[0][3].PolyEdge.CCWPolyEdge.CCWPolyEdge);
                        }
                        else if (rows[0].Size == 3 && rows[1].Size == 2)
                        {
                            pavingCase = 321;
                            IwAssert.IsTrue(rows[1].Size == 2);

                            // Only one pair is built: the second-node edge of the middle row as
                            // the end edge, and the edge three CCW steps past it as the start
                            // edge.
                            es.Add(rows[1][1].PolyEdge);

                            IwPolyEdge edge = es[0].CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
                            ss.Add(edge);

                            if (!AddThreeQuadFaces(ss, es))
                            {
                                IwAssert.Message("Did not add three quad faces in function AddThreeQuadFaces");
                            }
                        }
                        else
                        {
                            // Any other three-row layout pairs each of four consecutive edges,
                            // from the face's first edge on, with the edge three CCW steps ahead.
                            // On six edges this gives e0-e3, e1-e4, e2-e5 and e3-e0.
                            IwPolyEdge edge0 = Shape.PolyFace.GetFirstPolyEdge();
                            ss.Add(edge0);
                            es.Add(edge0.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                            edge0 = edge0.CCWPolyEdge;
                            ss.Add(edge0);
                            es.Add(edge0.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                            edge0 = edge0.CCWPolyEdge;
                            ss.Add(edge0);
                            es.Add(edge0.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                            edge0 = edge0.CCWPolyEdge;
                            ss.Add(edge0);
                            es.Add(edge0.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                            if (!AddThreeQuadFaces(ss, es))
                                IwAssert.Message("Did not add three quad faces in function AddThreeQuadFaces");
                        }
                    }
                    else if (Shape.outerRows.Size == 4)
                    {
                        if (rows[0].Size == 3)
                        {
                            pavingCase = 3111;
                            // Split off left edge with quad  
                            IwPolyEdge liveEdge = rows[0][0].PolyEdge.CWPolyEdge;
                            IwPolyEdge endEdge = rows[0][1].PolyEdge;
                            IwVector3d midPoint = (liveEdge.StartPoint + endEdge.StartPoint) / 2;
                            IwPolyFace pFace = liveEdge.PolyFace;

                            IwPolyVertex newVertex;
                            IwPolyEdge newEdge1, newEdge2;
                            IwPolyLoop pLoop;

                            // The single-vertex loop must exist before it can be joined to
                            // endEdge's start vertex. The edge from liveEdge's start vertex then
                            // closes the split and yields newFace. newEdge1 is reused for both
                            // outputs.
                            pFace.MakeSingleVertexLoop(midPoint, endEdge.Tolerance, out newVertex, out newEdge1, out pLoop);
                            pFace.MakeEdgeToSingleVertexLoop(endEdge.StartVertex, newVertex, true, out newEdge1);

                            IwPolyFace newFace;
                            liveEdge.PolyBrep.MakeEdgeInFace(liveEdge.PolyFace, liveEdge.StartVertex, newVertex, liveEdge.Tolerance, out newEdge2, out pLoop, out newFace, false, false);
                            // The new vertex is recorded at the current pave level, and the
                            // split-off face is registered as a quad.
                            AddVertex(newVertex, CurrentPaveLevel, null);
                            AddQuad(newFace);

                            // The rest of the face is finished around a centre vertex from the
                            // third-node edge of the largest row and the edges two steps CCW and
                            // two steps CW from it.
                            IwPolyEdge le = rows[0][2].PolyEdge;
                            bool ff = MakeCenterVertexQuads(le, le.CCWPolyEdge.CCWPolyEdge, le.CWPolyEdge.CWPolyEdge);
                        }
                        else if (rows[0].Size == 2)
                        {
                            pavingCase = 2121;

                            IwPavingRow firstRow = rows[0];
                            // When both rows next to the first two-node row have one node each,
                            // the four-pair opposite-edge scheme from the face's first edge is
                            // used.
                            if (firstRow.NextRow.Size == 1 && firstRow.PreviousRow.Size == 1)
                            {
                                IwPolyEdge ss0 = Shape.PolyFace.GetFirstPolyEdge();
                                ss.Add(ss0);
                                es.Add(ss0.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                                ss0 = ss0.CCWPolyEdge;
                                ss.Add(ss0);
                                es.Add(ss0.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                                ss0 = ss0.CCWPolyEdge;
                                ss.Add(ss0);
                                es.Add(ss0.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                                ss0 = ss0.CCWPolyEdge;
                                ss.Add(ss0);
                                es.Add(ss0.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                                if (!AddThreeQuadFaces(ss, es))
                                    IwAssert.Message("Did not add three quad faces in function AddThreeQuadFaces");
                            }
                            else
                            {
                                pavingCase = 2211;
                                IwPavingRow second = rows[1];
                                IwPavingRow third = rows[2];

                                // If the row after the third sorted row has one node, that row's
                                // edge is used as the third centre-vertex edge.
                                if (third.NextRow.Size == 1)
                                {
                                    third = third.NextRow;
                                }

                                bool f = MakeCenterVertexQuads(firstRow[1].PolyEdge, second[1].PolyEdge, third[0].PolyEdge);
                            }

                        }
                    }
                    else if (Shape.outerRows.Size > 4)
                    {
                        pavingCase = 3111;
                        // With more than four rows, the three pairs start at the largest row's
                        // first-node edge, or at its second-node edge when that row has exactly
                        // two nodes.
                        IwPolyEdge liveEdge = rows[0][0].PolyEdge;
                        if (rows[0].Size == 2)
                        {
                            liveEdge = rows[0][1].PolyEdge;
                        }
                        ss.Add(liveEdge);
                        es.Add(liveEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);
                        ss.Add(liveEdge.CCWPolyEdge);
                        es.Add(liveEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);
                        ss.Add(liveEdge.CCWPolyEdge.CCWPolyEdge);
                        // The third end edge is five CCW steps ahead, as in the one-row case.
                        // For example, starting from e0, the pairs are e0-e3, e1-e4 and e2-e5.
                        es.Add(liveEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);
                        if (!AddThreeQuadFaces(ss, es))
                        {
                            IwAssert.Message("Did not add three quad faces in function AddThreeQuadFaces");
                        }
                    }
                }
                else
                {
                    // Reached only when the shape has no outer rows.
                    IwAssert.Fails();
                }
            }
            else
            {
                // Reached for any edge count other than three to six.
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Paves one row of a shape. facesToRebuild and m_currentRowEdges are cleared at entry.
        /// quadFaceCountBeforePaving marks where this call's new quads begin in quadFaces, so later
        /// passes touch only those. rebuildRequired reports whether the caller must rebuild its
        /// rows or shapes.
        /// </summary>
        public void PaveSingleRow(IwPavingRow row, IwPavingShape shape, out bool rebuildRequired, IwTArray<IwPolyFace> facesToRebuild)
        {
            rebuildRequired = false;
            facesToRebuild.ReSet();
            m_currentRowEdges.ReSet();

            int quadFaceCountBeforePaving = quadFaces.Size;

            //
            // Create a new row for the shapes live edges 
            // 
            PaveRow(shape, row, out rebuildRequired);

            // pavedFaces holds just the shape's face and is the working set for the adjustment,
            // reversal and rebuild steps below.
            IwTArray<IwPolyFace> pavedFaces = new IwTArray<IwPolyFace>();
            pavedFaces.Add(shape.PolyFace);
            // Pave the face  
            PaveFace(m_currentRowEdges);

            bool m_SplitJoinAdjacent = false;
            if (AdjustmentEnabled)
            {
                m_SplitJoinAdjacent = AdjustForBadEdges(pavedFaces);
            }

            // After paving, a face with two or fewer edges is not kept as a shape. Each such case
            // clears shape.PolyFace, requests a rebuild and returns early, so the row update and
            // the quad repair passes do not run.
            if (shape.PolyFace.GetNumberOfPolyEdges() <= 2)
            {
                if (shape.PolyFace.GetNumberOfPolyEdges() == 2)
                {
                    // A two-edge face is only squeezed if it is degenerate. It is not deleted
                    // here.
                    PolyBrep.SqueezeFaceIfDegenerate(shape.PolyFace, PolyBrep.Tolerance, out bool squeezed, out IwPolyEdge squeezeEdge0, out IwPolyEdge squeezeEdge1, out IwPolyEdge squeezeEdge2, out IwPolyEdge squeezeEdge3);
                    shape.PolyFace = null;
                    rebuildRequired = true;
                    return;
                }

                if (shape.PolyFace.GetNumberOfPolyEdges() == 0)
                {
                    PolyBrep.DeletePolyFace(shape.PolyFace, false, true, true);
                    shape.PolyFace = null;
                    rebuildRequired = true;
                    return;
                }

                // Only a one-edge face reaches this point. Its count is read before the face is
                // deleted, and that count decides whether the brep is sewn afterwards.
                int numEdges = shape.PolyFace.GetNumberOfPolyEdges();
                PolyBrep.DeletePolyFace(shape.PolyFace, false, true, true);
                shape.PolyFace = null;
                rebuildRequired = true;
                if (numEdges == 1)
                {
                    PolyBrep.Sew(PolyBrep.Tolerance, true, true, true, out int sewCount0, out int sewCount1, false, false, null, true);
                }
                return;
            }

            // Row update, boundary reversal and bad-vertex adjustment run in this order on the
            // surviving face.
            bool rowUpdated = UpdateRowAfterPaving(row, shape.PolyFace);

            bool retVal = ReverseBoundaryTopology(pavedFaces, false, false, false);
            bool adjustedRow = false;
            adjustedRow = AdjustForBadVertices(row, pavedFaces);

            int begin = facesToRebuild.Append(pavedFaces);
            // A rebuild is needed when the reversal reports true, vertices were adjusted, an
            // adjacent split or join happened, or no faces remain.
            if (retVal || adjustedRow || m_SplitJoinAdjacent || pavedFaces.Size == 0)
            {
                rebuildRequired = true;
            }

            // remove duplicates
            HashSet<IwPolyFace> uniqueFacesToRebuild = new HashSet<IwPolyFace>();
            // facesToRebuild was cleared at entry, so its first pavedFaces.Size entries are the
            // faces appended just above. The resulting set protects those faces from the vertex
            // moves in the last pass.
            int frCount = pavedFaces.Size;
            for (int i = 0; i < frCount; i++)
            {
                IwPolyFace pFace = facesToRebuild[i];
                if (!uniqueFacesToRebuild.Contains(pFace))
                {
                    uniqueFacesToRebuild.Add(pFace);
                }
            }

            IwTArray<IwPolyEdge> edges0 = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> edges1 = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> retPolyEdges = IwPolyEdge.Bin.RecycleArray();
            // First pass over the new quads. A quad with crossing boundary edges, at least one of
            // which also crosses an outside edge leaving one of its vertices, is merged with the
            // neighbour across the first such edge. The merged face is then re-split.
            for (int i = quadFaceCountBeforePaving; i < quadFaces.Size; i++)
            {
                IwPolyFace quadFace = quadFaces[i];
                if (quadFace == null)
                {
                    continue;
                }

                FindLaminaEdgesWhichIntersectOtherLaminaEdges(quadFace, edges1);
                MakePolyFaceValidByMovingVerticesToBoundaryEdge(quadFace, edges1, retPolyEdges);

                int size = retPolyEdges.Size;
                if (size > 0)
                {
                    if (size > 1)
                    {
                        // More than one returned edge only prints an empty line. Just the first
                        // returned edge is handled.
                        Console.WriteLine("");
                    }

                    IwPolyEdge baseEdge = retPolyEdges[0];
                    IwStatus retVal0 = FindConsecutiveEdgesSharedBySameAdjacentPolygon(baseEdge, edges0);
                    // The merge is tried only when at most one consecutive edge is shared with the
                    // same adjacent polygon.
                    if (edges0.Size <= 1)
                    {
                        IwPolyBrep brep = quadFace.PolyBrep;
                        IwPolyEdge radial = retPolyEdges[0].Radial;
                        if (radial != null && brep != null)
                        {
                            IwPolyFace adjFace = radial.PolyFace;
                            bool foundNonQuad = quadFaces.FindElement(adjFace, out int foundIndex);
                            bool ss1 = brep.RemoveEdgeBetweenCoplanarFaces(baseEdge, true, null);
                            IwPolyFace nSidedFace = adjFace;
                            // After the coplanar merge, one of the two faces is left empty. The
                            // surviving face is the neighbour, unless the neighbour has no edges,
                            // in which case the quad itself survived.
                            if (adjFace.GetNumberOfPolyEdges() == 0)
                            {
                                nSidedFace = quadFace;
                            }
                            IwStatus retVal1 = SplitNSidedFace(nSidedFace, out IwPolyFace n1SidedReturnFace);

                            // The split result, which may be null when no split happened, replaces
                            // the list slot of the face that was emptied. If the quad survived,
                            // the neighbour's slot is used only when the neighbour was in
                            // quadFaces. Null slots are skipped by both passes.
                            if (quadFace == nSidedFace)
                            {
                                if (foundNonQuad)
                                {
                                    quadFaces[foundIndex] = n1SidedReturnFace;
                                }
                            }
                            else
                            {
                                quadFaces[i] = n1SidedReturnFace;
                            }
                        }
                    }
                }
            }

            // Second pass: vertex angles are adjusted, first by the overload with no exclusion set
            // and then by the one that skips the faces in uniqueFacesToRebuild. A quad gets
            // RepairFace when either call flags it or when it has more than five edges.
            for (int i = quadFaceCountBeforePaving; i < quadFaces.Size; i++)
            {
                IwPolyFace quadFace = quadFaces[i];
                if (quadFace != null)
                {
                    IwStatus adjustVertexComp = AdjustAllVerticesToNotBeSoAcuteOrObtuse(quadFace, out bool badFaceCoplanarity);
                    bool ss5 = false;
                    IwStatus retVal2 = AdjustAllVerticesToNotBeSoAcuteOrObtuse(quadFace, uniqueFacesToRebuild, out ss5);

                    int numQuadEdges = quadFace.GetNumberOfPolyEdges();

                    if ((badFaceCoplanarity || numQuadEdges > 5) || ss5)
                    {
                        IwStatus rc = RepairFace(quadFace);
                    }
                }
            }
        }

        /// <summary>
        /// Tests every unordered pair of the face's edges with IsCloseToClosestPtOnLines. Both
        /// edges of each crossing pair are added, each only once thanks to the set. Returns true
        /// when any were found.
        /// </summary>
        bool FindLaminaEdgesWhichIntersectOtherLaminaEdges(IwPolyFace face, IwTArray<IwPolyEdge> retEdges)
        {
            bool rc = false;

            retEdges.ReSet();

            IwTArray<IwPolyEdge> edges = IwPolyEdge.Bin.RecycleArray();
            face.GetPolyEdges(edges);
            int size0 = edges.Size;
            HashSet<IwPolyEdge> setOfEdges = new HashSet<IwPolyEdge>();

            // The test uses only the parameters of the closest points. Neighbouring edges share an
            // endpoint at parameter 1 on one edge and 0 on the next, so the open interval test
            // excludes them.
            for (int i = 0; i < size0 - 1; i++)
            {
                IwPolyEdge e0 = edges[i];
                for (int j = i + 1; j < size0; j++)
                {
                    IwPolyEdge e1 = edges[j];

                    double pu0;
                    double pu1;

                    if (IsCloseToClosestPtOnLines(e0, e1, out pu0, out pu1))
                    {
                        if (!setOfEdges.Contains(e0))
                        {
                            bool added = setOfEdges.Add(e0);
                            retEdges.Add(e0);
                        }

                        if (!setOfEdges.Contains(e1))
                        {
                            bool added = setOfEdges.Add(e1);
                            retEdges.Add(e1);
                        }
                    }
                }
            }

            if (retEdges.Size > 0)
            {
                rc = true;
            }
            return rc;

        }

        /// <summary>
        /// Finds the closest points between the two infinite lines, each through an edge's start
        /// point with its CCWVector as direction. Returns true only if both parameters lie strictly
        /// between 1e-06 and 0.999999. For example, parameters 0.5 and 0.3 pass, while 1.0 on
        /// either edge fails. The distance between the two points is not checked.
        /// </summary>
        bool IsCloseToClosestPtOnLines(IwPolyEdge edge0, IwPolyEdge edge1, out double pu0, out double pu1)
        {
            bool rc = false;

            // Large start values make the parameters fail the range test unless
            // LineLineClosestPoint writes them.
            pu0 = 1.7976931348623158e+307;
            pu1 = 1.7976931348623158e+307;
            bool ss = IwGeometryUtilities.LineLineClosestPoint(edge0.StartPoint, edge0.CCWVector, edge1.StartPoint, edge1.CCWVector, out pu0, out pu1);

            if (pu0 > 1e-06)
            {
                if (pu0 < 0.999999 && pu1 > 1e-06 && pu1 < 0.999999)
                {
                    rc = true;
                }
            }

            return rc;
        }

        /// <summary>
        /// Returns in retEdges those candidate edges that cross, by the same parameter test, an
        /// edge starting at one of the face's vertices that is neither a face edge nor a radial of
        /// one. Each candidate is added at most once. Vertex positions are not changed here.
        /// </summary>
        void MakePolyFaceValidByMovingVerticesToBoundaryEdge(IwPolyFace pFace, IwTArray<IwPolyEdge> edges, IwTArray<IwPolyEdge> retEdges)
        {
            retEdges.ReSet();
            if (edges.Size == 0)
            {
                return;
            }

            IwTArray<IwPolyVertex> verts = IwPolyVertex.Bin.RecycleArray();

            IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> searchedEdges = IwPolyEdge.Bin.RecycleArray();

            HashSet<IwPolyEdge> pSetEdges = new HashSet<IwPolyEdge>();

            pFace.GetPolyEdges(searchedEdges);
            // The exclusion set holds the face's own edges plus the radial partners of its
            // non-lamina edges, so that only edges belonging to other faces are compared.
            foreach (IwPolyEdge edge in searchedEdges)
            {
                bool added = pSetEdges.Add(edge);

                if (!edge.IsLamina())
                {
                    added = pSetEdges.Add(edge.Radial);
                }
            }

            pFace.GetPolyVertices(verts);
            int sizeVerts = verts.Size;

            int size = edges.Size;
            for (int i = 0; i < size; i++)
            {
                IwPolyEdge po = edges[i];

                bool bFound = false;
                for (int j = 0; j < sizeVerts; j++)
                {
                    verts[j].GetStartingPolyEdges(polyEdges);
                    int polyEdgeSize = polyEdges.Size;
                    for (int k = 0; k < polyEdgeSize; k++)
                    {
                        IwPolyEdge pe = polyEdges[k];
                        if (!pSetEdges.Contains(pe))
                        {
                            double ss, ss1;
                            if (IsCloseToClosestPtOnLines(po, pe, out ss, out ss1))
                            {
                                bFound = true;
                                break;
                            }
                        }
                    }

                    // The first crossing found settles the candidate, and the scan moves on to the
                    // next candidate.
                    if (bFound)
                    {
                        retEdges.Add(po);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Walks the loop CCW from the first edge. At each corner it measures the CCW-positive
        /// angle, in degrees about the face normal, between the next edge's CCW vector and the
        /// current edge's CW vector. It returns true as soon as any corner angle is at most
        /// coplanarTol, and false after a full lap with none.
        /// </summary>
        bool IsAlmostCoplanar(IwPolyFace pFace, double coplanarTol)
        {
            bool ret = false;

            IwPolyEdge pFirstEdge = pFace.GetFirstPolyEdge();
            IwPolyEdge pEdge = pFirstEdge;
            IwVector3d normal = pFace.GetNormal();
            int iCrash = 0;
            bool forever = false;
            while (!forever)
            {
                IwPolyEdge pNextEdge = pEdge.CCWPolyEdge;
                IwVector3d thisVec = pNextEdge.CCWVector;
                IwVector3d nextVec = pEdge.CWVector;
                double angleInbetween = normal.CCWPositiveAngleBetweenInDegrees(thisVec, nextVec);
                if (angleInbetween <= coplanarTol)
                {
                    return true;
                }

                if (pNextEdge == pFirstEdge || iCrash > 300)
                {
                    break;
                }
                pEdge = pNextEdge;
            }

            return ret;

        }

        /// <summary>
        /// For each non-lamina edge of the quad, looks at the neighbouring face across it, unless
        /// that face is in notAllowed. If the neighbour has any corner of 20 degrees or less, the
        /// neighbour's corners at both ends of the shared edge are checked. A corner above 160 or
        /// below 20 degrees moves that non-boundary vertex off the shared edge.
        /// </summary>
        IwStatus AdjustAllVerticesToNotBeSoAcuteOrObtuse(IwPolyFace quadFace, HashSet<IwPolyFace> notAllowed, out bool badFaceCoplanarity)
        {
            badFaceCoplanarity = false;

            IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.Bin.RecycleArray();
            quadFace.GetPolyEdges(polyEdges);

            double minVertexAngle = 160;
            double maxVertexAngle = 20;
            double perColTol = 0.1;

            int size = polyEdges.Size;

            for (int i = 0; i < size; i++)
            {
                IwPolyEdge loopPolyEdge = polyEdges[i];

                if (!loopPolyEdge.IsLamina())
                {
                    IwPolyEdge radial = loopPolyEdge.Radial;
                    IwPolyFace checkPFace = radial.PolyFace;

                    if (!notAllowed.Contains(checkPFace))
                    {
                        if (IsAlmostCoplanar(checkPFace, maxVertexAngle))
                        {
                            IwVector3d normal = checkPFace.GetNormal();
                            IwPolyEdge radialPPolyEdge = radial.CCWPolyEdge;
                            IwPolyEdge radialNPolyEdge = radial.CWPolyEdge;
                            // radialAngle0 is the neighbour's corner where the radial edge meets
                            // its CCW successor, which is the radial's end vertex. radialAngle1 is
                            // the corner at its start vertex, where it meets its CW predecessor.
                            double radialAngle0 = normal.CCWPositiveAngleBetweenInDegrees(radialPPolyEdge.CCWVector, radial.CWVector);
                            double radialAngle1 = normal.CCWPositiveAngleBetweenInDegrees(radial.CCWVector, radialNPolyEdge.CWVector);
                            bool isEndAdjusted = false;
                            bool isStartDirSet = false;
                            if (radialAngle0 > minVertexAngle || radialAngle0 < maxVertexAngle)
                            {
                                isEndAdjusted = true;
                            }
                            if (radialAngle1 > minVertexAngle || radialAngle1 < maxVertexAngle)
                            {
                                isStartDirSet = true;
                            }
                            if (isEndAdjusted || isStartDirSet)
                            {
                                // The move direction is the quad edge's binormal, unitized only
                                // when its length exceeds 1e-12.
                                IwVector3d newCutterDir = loopPolyEdge.ComputeBinormal();
                                if (newCutterDir.Length() > 1e-12)
                                {
                                    newCutterDir.Unitize();
                                }

                                IwExtent3d ext = new IwExtent3d();
                                quadFace.CalculateBoundingBox(ref ext);
                                IwVector3d pDia = ext.DiagonalVector;
                                // The step is 0.1 times the smaller of the quad's bounding-box x
                                // and y extents. The z extent is not used. A 4 by 2 box gives a
                                // move of 0.2.
                                double minDiag = Math.Min(pDia.x, pDia.y);

                                double currentMove = perColTol * minDiag;

                                if (isEndAdjusted)
                                {
                                    IwVector3d newEnd = radial.EndPoint + (currentMove * newCutterDir);
                                    if (!radial.EndVertex.IsLaminaVertex())
                                    {
                                        radial.EndVertex.Point = newEnd;
                                    }
                                }
                                if (isStartDirSet)
                                {
                                    IwVector3d newStart = radial.StartPoint + (currentMove * newCutterDir);
                                    if (!radial.StartVertex.IsLaminaVertex())
                                    {
                                        radial.StartVertex.Point = newStart;
                                    }
                                }
                                // The flag is set whenever a corner is out of range, even if both
                                // vertices are lamina and nothing moved. The method returns
                                // Success in every case.
                                badFaceCoplanarity = true;
                            }
                        }
                    }
                }
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Collects the N edges reached by stepping from pPolyEdge, without the start edge. When cw
        /// is true it follows CCWPolyEdge, otherwise CWPolyEdge. With N = 3 and cw true, starting
        /// at e0 gives [e1, e2, e3].
        /// </summary>
        void GetPolyEdgeNBehind(IwPolyEdge pPolyEdge, int N, bool cw, IwTArray<IwPolyEdge> retInfo)
        {
            retInfo.ReSet();
            IwPolyEdge loopPolyEdge = pPolyEdge;
            for (int i = 0; i < N; i++)
            {
                if (cw) loopPolyEdge = loopPolyEdge.CCWPolyEdge;
                else loopPolyEdge = loopPolyEdge.CWPolyEdge;
                retInfo.Add(loopPolyEdge);
            }
        }

        /// <summary>
        /// Sums the angles at the joints of an ordered edge chain, each measured in degrees about
        /// the normal of the first edge's face, as the CCW-positive angle from the later edge's CCW
        /// vector to the earlier edge's CW vector. The sum starts at 1e-12. A chain of three edges
        /// sums two joint angles. A first edge with no face asserts and returns the large sentinel.
        /// </summary>
        double QualityMeasure(IwTArray<IwPolyEdge> topology)
        {
            double retMeasure = 1.7976931348623158e+307;
            IwPolyFace linkFace = topology.FirstElement.PolyFace;
            if (linkFace == null)
            {
                IwAssert.Fails();
                return retMeasure;
            }
            IwVector3d normal = linkFace.GetNormal();
            retMeasure = 0.000000000001;
            int edgeCount = topology.Size;
            for (int i = 1; i < edgeCount; i++)
            {
                IwPolyEdge edge0 = topology[i - 1];
                IwPolyEdge edge1 = topology[i];
                IwVector3d vec0 = edge0.CWVector;
                IwVector3d vec1 = edge1.CCWVector;
                double angle = normal.CCWPositiveAngleBetweenInDegrees(vec1, vec0);
                retMeasure += angle;
            }

            return retMeasure;
        }

        /// <summary>
        /// Picks the edge three steps away on either side of nSidedEdge. Each side is scored as a
        /// three-edge chain starting at nSidedEdge, and the side with the smaller angle sum wins,
        /// with ties going to the CCW side.
        /// </summary>
        IwPolyEdge FindBetterPolyEdge(IwPolyEdge nSidedEdge)
        {
            IwPolyEdge retEdege = null;

            IwTArray<IwPolyEdge> cwTopology = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> ccwTopology = IwPolyEdge.Bin.RecycleArray();
            GetPolyEdgeNBehind(nSidedEdge, 3, true, cwTopology);
            IwPolyEdge cwEdge = cwTopology.LastElement;
            ccwTopology.Add(nSidedEdge);
            // After appending, the list is [nSided, e1, e2, e3]. Removing the last edge leaves the
            // chain [nSided, e1, e2], while e3 is kept as the CCW candidate.
            int appendNum = ccwTopology.Append(cwTopology);
            ccwTopology.RemoveLast();

            double value0 = QualityMeasure(ccwTopology);
            // The same array is refilled with CW steps [w1, w2, w3]. w3 is the CW candidate, and
            // reversing the array orders the chain [w3, w2, w1] before it is scored.
            GetPolyEdgeNBehind(nSidedEdge, 3, false, cwTopology);
            IwPolyEdge ccwEdge = cwTopology.LastElement;
            cwTopology.ReverseArray();
            double value1 = QualityMeasure(cwTopology);

            if (value0 > value1)
            {
                retEdege = ccwEdge;
            }
            else
            {
                retEdege = cwEdge;
            }

            return retEdege;
        }

        /// <summary>
        /// Splits a face of six or more edges once, by adding a manifold edge. Faces of five or
        /// fewer edges are left alone, with rSplitFace null. rSplitFace is the new face when
        /// MakeManifoldEdge creates one, and null otherwise. Success is returned on every path.
        /// </summary>
        public IwStatus SplitNSidedFace(IwPolyFace pFace, out IwPolyFace rSplitFace)
        {
            rSplitFace = null;

            IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.Bin.RecycleArray();
            pFace.GetPolyEdges(polyEdges);

            int size = polyEdges.Size;
            if (size <= 5)
            {
                return IwStatus.Success;
            }

            IwVector3d normal = pFace.GetNormal();
            IwPolyEdge nSidedEdge = null;
            double maxAngle = 0;
            // The split starts at the edge whose corner with its CW neighbour has the largest
            // CCW-positive angle about the face normal, which is the widest corner of the face.
            for (int i = 0; i < size; i++)
            {
                IwPolyEdge edgeCached = polyEdges[i];
                IwPolyEdge edge = edgeCached.CWPolyEdge;

                IwVector3d vec0 = edgeCached.CCWVector;
                IwVector3d vec1 = edge.CWVector;
                double angle = normal.CCWPositiveAngleBetweenInDegrees(vec0, vec1);
                if (angle > maxAngle)
                {
                    maxAngle = angle;
                    nSidedEdge = edgeCached;
                }
            }

            // The other end of the new edge is the edge three steps away, CCW or CW, that
            // FindBetterPolyEdge picks.
            IwPolyEdge fromEdge = FindBetterPolyEdge(nSidedEdge);

            IwPolyEdge retEdge;
            IwPolyLoop retLoop;
            IwPolyFace retFace;
            pFace.MakeManifoldEdge(nSidedEdge, fromEdge, true, out retEdge, out retLoop, out retFace, false);

            if (retFace != null)
            {
                rSplitFace = retFace;
            }

            return IwStatus.Success;
        }
    }
}
