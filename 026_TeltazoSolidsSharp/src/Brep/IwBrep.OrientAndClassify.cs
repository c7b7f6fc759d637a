/*
 * Numbers, orients and classifies a boundary-representation body made of regions, shells, faces,
 * loops, edges and vertices, together with their uses. NumberBrep walks those entities in a fixed
 * order and gives each one a running UserIndex1. OrientTrimmedSurfaces groups faces of matching
 * orientation through IwSew and tests one not-yet-grouped face per group by casting rays through
 * the body and counting crossings. It collects one of the two orientation lists for flipping and
 * hands them to FlipFacesOrientation, which swaps parameter directions on faces and their shared
 * surfaces. Point3DClassify finds the region holding a point, using an optional boundary hit test
 * and then a vote among ray casts.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Runtime.Serialization;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology, ISerializable
    {
        #region Methods        

        /// <summary>
        /// Gives each region, shell, face with both faceuses, loop with both loopuses, edge with
        /// its edgeuses and vertex with its vertexuses a consecutive UserIndex1, in that order, and
        /// returns in rlTotalCount how many numbers were handed out. When bResetUserIndex1 is set,
        /// each index is written back to zero right after it is assigned, but the counter still
        /// advances, so rlTotalCount reports the same total either way.
        /// </summary>
        public void NumberBrep(
            bool bResetUserIndex1, out int rlTotalCount)
        {
            // Starts at zero, so the first region gets index 0. For example, one region with one
            // shell and one face holding a single loop numbers the region 0, the shell 1, the face
            // 2, its two faceuses 3 and 4, the loop 5 and its two loopuses 6 and 7.
            rlTotalCount = 0;

            // number all the non-face entities
            IwTArray<IwRegion> aRegions = new IwTArray<IwRegion>();
            // aShells is reused for every region's GetShells call in the shell pass below.
            IwTArray<IwShell> aShells = new IwTArray<IwShell>();
            GetRegions(aRegions);

            for (int i = 0; i < aRegions.Size; i++)
            {
                IwRegion pRegion = aRegions[i];
                // Post-increment stores the current count and then advances it, so indices run
                // without gaps in visit order.
                pRegion.UserIndex1 = rlTotalCount++;
                if (bResetUserIndex1)
                {
                    pRegion.UserIndex1 = 0;
                }
            }

            // Shells are numbered in a second pass, so all region indices come before any shell
            // index.
            for (int i = 0; i < aRegions.Size; i++)
            {
                aRegions[i].GetShells(aShells);
                for (int j = 0; j < aShells.Size; j++)
                {
                    IwShell pShell = aShells[j];
                    pShell.UserIndex1 = rlTotalCount++;
                    if (bResetUserIndex1)
                    {
                        pShell.UserIndex1 = 0;
                    }
                }
            }

            // now number faces, faceuses, loops and loopuses
            IwTArray<IwFace> aFaces = new IwTArray<IwFace>();
            IwTArray<IwLoop> aLoops = new IwTArray<IwLoop>();
            GetFaces(aFaces);

            for (int j = 0; j < aFaces.Size; j++)
            {
                IwFace pFace = aFaces[j];
                // A face has two faceuses, reached through m_pFU and its otherFaceuse, and both
                // are numbered, so each face takes three consecutive indices before its loops.
                IwFaceuse pFU = pFace.m_pFU;
                IwFaceuse pFUMate = pFU.otherFaceuse;

                pFace.UserIndex1 = rlTotalCount++;
                pFU.UserIndex1 = rlTotalCount++;
                pFUMate.UserIndex1 = rlTotalCount++;
                if (bResetUserIndex1)
                {
                    pFace.UserIndex1 = 0;
                    pFU.UserIndex1 = 0;
                    pFUMate.UserIndex1 = 0;
                }
                pFace.GetLoops(aLoops);
                for (int i = 0; i < aLoops.Size; i++)
                {
                    IwLoop pLoop = aLoops[i];
                    IwLoopuse pLU = pLoop.loopuse;
                    // Loops likewise take three indices each: the loop, its loopuse and the mate
                    // loopuse.
                    IwLoopuse pLUMate = pLU.m_pOtherLoopuse;

                    pLoop.UserIndex1 = rlTotalCount++;
                    pLU.UserIndex1 = rlTotalCount++;
                    pLUMate.UserIndex1 = rlTotalCount++;
                    if (bResetUserIndex1)
                    {
                        pLoop.UserIndex1 = 0;
                        pLU.UserIndex1 = 0;
                        pLUMate.UserIndex1 = 0;
                    }
                }
            }

            // now number edges, edgeuses, vertices, and vertexuses
            IwTArray<IwEdge> aEdges = new IwTArray<IwEdge>();
            IwTArray<IwEdgeuse> aEdgeuses = new IwTArray<IwEdgeuse>();
            GetEdges(aEdges);

            for (int j = 0; j < aEdges.Size; j++)
            {
                IwEdge pEdge = aEdges[j];
                pEdge.UserIndex1 = rlTotalCount++;
                if (bResetUserIndex1)
                {
                    pEdge.UserIndex1 = 0;
                }
                // Each edge's edgeuses are numbered right after that edge, so an edge with two
                // edgeuses takes three consecutive indices.
                pEdge.GetEdgeuses(aEdgeuses);
                for (int i = 0; i < aEdgeuses.Size; ++i)
                {
                    IwEdgeuse pEU = aEdgeuses[i];
                    pEU.UserIndex1 = rlTotalCount++;
                    if (bResetUserIndex1)
                    {
                        pEU.UserIndex1 = 0;
                    }
                }
            }
    
            IwTArray<IwVertex> aVertices = new IwTArray<IwVertex>();
            IwTArray<IwVertexuse> aVertexuses = new IwTArray<IwVertexuse>();
            GetVertices(aVertices);

            for (int j = 0; j < aVertices.Size; j++)
            {
                IwVertex pVertex = aVertices[j];
                pVertex.UserIndex1 = rlTotalCount++;
                if (bResetUserIndex1)
                {
                    pVertex.UserIndex1 = 0;
                }
                // Vertexuses follow their vertex in the same way, and they are the last entities
                // numbered, so the final count equals the total number of entities visited.
                pVertex.GetVertexuses(aVertexuses);
                for (int i = 0; i < aVertexuses.Size; ++i)
                {
                    IwVertexuse pVU = aVertexuses[i];
                    pVU.UserIndex1 = rlTotalCount++;
                    if (bResetUserIndex1)
                    {
                        pVU.UserIndex1 = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Makes face orientation consistent across the body and, unless bJustUnifyNormals is set,
        /// points normals outward when bNormalsOutward is true and inward otherwise.
        /// rbMaybeNotClosedSolid is raised whenever a ray test gives no clear inside/outside answer
        /// or the samples disagree. The timer callback is ticked once per face and can cancel the
        /// loop; faces collected before cancelling are still flipped.
        /// </summary>
        public void OrientTrimmedSurfaces(bool bNormalsOutward, out bool rbMaybeNotClosedSolid, bool bJustUnifyNormals, IwTimerCallback rTimerCallback)
        {
            rbMaybeNotClosedSolid = false;
            // Fixed normalized parameters at which each edgeuse is sampled. The second value also
            // picks the point taken on a trimmed iso curve.
            double[] ts_pdTVals = { 0.234567, 0.567891, 0.789123, 0.156789, 0.856789 };


            // A fixed direction with unequal components, unitized. Every test ray below is built
            // from it and the surface normal.
            IwVector3d vDir = new IwVector3d(1.23456, 2.34567, 3.45678);
            vDir.Unitize();
            IwExtent3d eExtent = new IwExtent3d();
            this.CalculateBoundingBox(ref eExtent, true);

            IwVector3d vCenter;
            double dRadius;
            // dRadius bounds the whole body, so a segment three radii long that starts on the body
            // ends outside it.
            eExtent.ComputeSphereBound(out vCenter, out dRadius);

            double dTolerance = Tolerance;
            IwTArray<IwFace> aClearFaces = new IwTArray<IwFace>(32);
            IwTArray<IwFace> aReverseFaces = new IwTArray<IwFace>(32);

            IwTArray<IwFace> aFaces = new IwTArray<IwFace>();
            IwTArray<IwFace> aCheckedFacesClear = new IwTArray<IwFace>();

            IwTArray<IwEdgeuse> aEdgeuses = new IwTArray<IwEdgeuse>();
            IwTArray<IwCurve> aCurvesInit = new IwTArray<IwCurve>();
            IwTArray<IwCurve> aIntersectionCurves = new IwTArray<IwCurve>();
            IwTArray<IwVector3d> aIntersectionPoints = new IwTArray<IwVector3d>();

            IwTArray<IwEdge> aAllEdges = new IwTArray<IwEdge>(256);

            bool bCancel;

            // Ticks once before any work, so a caller can cancel before the edge tree is built.
            rTimerCallback.TickTime(0, 100, out bCancel);
            if (bCancel)
            { return; }

            GetEdges(aAllEdges);


            int modval = Math.Max(500, aAllEdges.Size / 10);

            // put all edges in the spatial tree
            IwTree<IwEdge> pEdgeTree = new IwTree<IwEdge>(eExtent);
            IwAssert.NotNull(pEdgeTree);
            for (int i = 0; i < aAllEdges.Size; i++)
            {
                IwEdge pEdge = aAllEdges[i];
                IwExtent3d ext = new IwExtent3d();
                // Each edge is stored under the bounding box of its curve over the edge's own
                // interval, not over the whole curve.
                pEdge.Curve.CalculateBoundingBox(pEdge.Interval, ref ext);
                pEdgeTree.AddToSpatialTree(ext, pEdge);
            }

            IwTArray<IwFace> tv_paParSrfFaces = new IwTArray<IwFace>(64);
            // This set is passed to each FindAdjFacesOfSameOrient call, and any face found in it
            // is skipped at the top of the loop, so grouped faces are not tested again.
            System.Collections.Generic.HashSet<IwFace> tv_phCheckedFacesClear = new System.Collections.Generic.HashSet<IwFace>();
            // Passed by ref to every FindAdjFacesOfSameOrient call, so whatever tree one call
            // leaves here is handed to the next.
            IwTree<IwEdge> pFaceTree = null;

            GetFaces(aFaces);

            // go through all faces
            for (int jjj = 0; jjj < aFaces.Size; jjj++)
            {
                rTimerCallback.TickTime(jjj, aFaces.Size, out bCancel);
                if (bCancel)
                {
                    // Setting the index to the last face ends the loop after this iteration. The
                    // flip after the loop still runs on the faces collected so far.
                    jjj = aFaces.Size - 1; // we've been canceled, get out of here
                    continue;
                }

                // Per-face tallies. nGoodIn counts samples whose first ray found an odd number of
                // further crossings, nGoodOut counts those whose second ray did, and nBadIn counts
                // samples where both rays agreed.
                int nGoodIn = 0, nGoodOut = 0, nBadIn = 0;

                IwFace pFace = aFaces[jjj];

                if (tv_phCheckedFacesClear.Contains(pFace))
                {
                    continue;
                }


                if (bJustUnifyNormals == false)
                {
                    // get the surface
                    IwSurface pSurface = pFace.Surface;

                    IwFaceuse pFU1 = pFace.UpwardFaceuse;
                    IwFaceuse pFU2 = pFU1.OtherFaceuse;

                    // A face whose two faceuses lie in shells of different regions is handled by
                    // swapping parameter directions here instead of by ray testing.
                    if (pFU1.Shell.Region != pFU2.Shell.Region)
                    {
                        // Faces whose upward faceuse already lies in the infinite region are left
                        // as they are.
                        if (pFU1.Shell.Region == InfiniteRegion)
                        {
                            continue;
                        }

                        IwCFace cface = pSurface.SurfaceOwner as IwCFace;
                        if (cface == null)
                        {
                            // Without an IwCFace owner, only this face's own UV is swapped.
                            pFace.SwapUV();
                            continue;
                        }

                        IwExtent2d uvDomain = cface.UVDomain;
                        // Swapping x and y of both corners transposes the UV domain. For example,
                        // u in [0,2] with v in [5,7] becomes u in [5,7] with v in [0,2], matching
                        // the swapped parameter directions.
                        IwExtent2d uvDomain2 = new IwExtent2d(
                            new IwVector2d(uvDomain.Min.y, uvDomain.Min.x),
                            new IwVector2d(uvDomain.Max.y, uvDomain.Max.x));
                        cface.UVDomain = uvDomain2;

                        // Every face that shares this surface is swapped too, so faces on a shared
                        // surface stay consistent with it and with each other.
                        GetFacesOfSurface(pSurface, tv_paParSrfFaces);
                        for (int i = 0; i < tv_paParSrfFaces.Size; ++i)
                        {
                            IwFace pParFace = tv_paParSrfFaces[i];
                            pParFace.SwapUV();
                            pSurface.SwapUV();
                        }
                        pSurface.SwapUV();


                        continue;
                    }


                    IwSew pSew = new IwSew(new IwSewCallBack(), Tolerance, false, false);
                    // Fills aClearFaces and aReverseFaces for the group around pFace. The ray test
                    // below decides which of the two lists is flipped.
                    pSew.FindAdjFacesOfSameOrient(this, pFace, 10, tv_phCheckedFacesClear, ref pFaceTree, aClearFaces, aReverseFaces);

                    IwFaceuse pUpFU = pFace.UpwardFaceuse;
                    pUpFU.GetEdgeuses(aEdgeuses);
                    // A face with no edgeuses leaves nothing to sample, and the assertion treats
                    // that as an error.
                    if (aEdgeuses.Size == 0)
                    {
                        IwAssert.Fails();
                    }
                    int nOK = 0;

                    // Sampling stops once two samples give a clear answer (nOK reaches 2) or two
                    // give an ambiguous one.
                    for (int ii = 0; (ii < aEdgeuses.Size) && (nOK < 2); ++ii)
                    {
                        IwEdgeuse pEdgeuse = aEdgeuses[ii];

                        for (int jj = 0; (jj < 5) && (nOK < 2); ++jj)
                        {
                            IwVector3d vPt = new IwVector3d();
                            IwVector3d vNormal = new IwVector3d();
                            pEdgeuse.NormalizedEvaluate((ts_pdTVals[jj]), true,
                                                        ref vPt, ref vNormal);

                            IwCurve pIsoCrv = null;
                            // vPt's x and y are used as surface parameters. If the sample normal
                            // leans more along x, the cut is made along U at vPt.x; otherwise it
                            // is made along V at vPt.y.
                            if (Math.Abs(vNormal.x) > Math.Abs(vNormal.y))
                            {
                                pSurface.CreateIsoParametricCurve(
                                                      IwSrfParamType.UDirection,
                                                   vPt.x, Tolerance, out pIsoCrv);
                            }
                            else
                            {
                                pSurface.CreateIsoParametricCurve(
                                                      IwSrfParamType.VDirection,
                                                   vPt.y, Tolerance, out pIsoCrv);
                            }
                            IwAssert.NotNull(pIsoCrv);

                            aCurvesInit.ReSet();
                            aCurvesInit.Add(pIsoCrv);
                            // Trimming the iso curve by the face keeps only the pieces inside its
                            // boundary. A sample whose curve misses the face is skipped.
                            pFace.CreateCurvesByTrimming(dTolerance, aCurvesInit, null
                                , aIntersectionCurves, null, false);
                            if (aIntersectionCurves.Size == 0)
                                continue;

                            IwCurve pCrv = aIntersectionCurves[0];
                            IwExtent1d eInt = pCrv.NaturalInterval;

                            IwVector3d vItsc_Pt;
                            // Takes a point at normalized parameter ts_pdTVals[1] along the first
                            // trimmed piece, which lies away from that piece's ends.
                            pCrv.EvaluatePoint(eInt.Evaluate(ts_pdTVals[1]), out
                                                    vItsc_Pt);

                            // Solution arrays come from a pool and go back in finally, so the
                            // continue inside the try still returns this one.
                            IwSolutionArray pSolnArray = IwSolutionArray.RecycleSolution();
                            IwVector2d vSurfPt;
                            IwVector3d vSolvedPt;
                            bool[] plNegPos = { false, false };
                            try
                            {
                                // A closest-point solve maps the 3D point back to UV within the
                                // face's domain. If there is no solution, the sample is dropped.
                                pSurface.GlobalPointSolve(pFace.UVDomain,
                       IwSolverOperationType.Minimize, vItsc_Pt, Tolerance, null,
                            IwSolutionRequestedType.Single, pSolnArray);
                                if (pSolnArray.Size < 1)
                                {
                                    continue;
                                }
                                vSurfPt = new IwVector2d((pSolnArray[0]).m_vStart[0],
                                                         (pSolnArray[0]).m_vStart[1]);
                            }
                            finally
                            {
                                IwSolutionArray.RecycleSolution(pSolnArray);
                            }

                            // vSolvedPt receives the surface normal at vSurfPt, not a point.
                            pSurface.EvaluateNormal(vSurfPt, true, true, out
                                                                     vSolvedPt);
                            plNegPos[0] = false;
                            plNegPos[1] = false;

                            // Two rays are cast from the sample point, one to each side of the
                            // surface. iii 0 starts with sign +1 and iii 1 with -1 before the
                            // adjustments below.
                            for (int iii = 0; iii < 2; ++iii)
                            {
                                IwCurve pTestCurve;
                                double dSign = 1.0;
                                if (iii == 1) dSign = -1.0;

                                IwVector3d vFinalDir = new IwVector3d();
                                // The ray direction is vDir bent toward the normal. When the
                                // normal opposes vDir, the base direction is vDir minus the normal
                                // and the sign flips. Tracing a unit normal n through both
                                // branches, ray 0 always moves toward n's side: in this branch its
                                // direction is n-vDir, whose dot with n is 1-n·vDir, which is
                                // positive.
                                if (vSolvedPt.Dot(vDir) < 0.0)
                                {
                                    dSign = -dSign;
                                    vFinalDir = vDir - vSolvedPt;
                                    vFinalDir.Unitize();
                                }
                                else
                                {
                                    vFinalDir = vDir + vSolvedPt;
                                    vFinalDir.Unitize();
                                }
                                // For inward normals both signs swap, so ray 0 then leaves on the
                                // side opposite the normal. In both cases ray 0 heads to the side
                                // that should be outside.
                                if (bNormalsOutward == false)
                                    dSign = -dSign;
                                // Three bounding-sphere radii put the segment end outside the
                                // body, so every crossing between the sample point and the far end
                                // is found.
                                IwVector3d vStartingPt = vItsc_Pt + dSign * dRadius * 3 * vFinalDir;
                                IwCurve.CreateLineSegment(3, true, vItsc_Pt, vStartingPt,
                                                                   out pTestCurve);
                                IwSolutionArray pTestSolutionArray =
                                              IwSolutionArray.RecycleSolution();
                                try
                                {
                                    // Editing is switched off for the solve and restored in
                                    // finally, even if the solve throws. A throwing solve is
                                    // ignored and keeps whatever solutions were recorded.
                                    bool bEditState = EditingEnabled;
                                    EditingEnabled = false;
                                    try
                                    {
                                        IwTopologySolver.BrepCurveSolve(this, pTestCurve,
                           pTestCurve.NaturalInterval, IwSolverOperationType.Intersect,
                          IwSolutionRequestedType.All, dTolerance, 1.7976931348623158e+307,
                                             null, pTestSolutionArray);
                                    }
                                    catch
                                    {
                                    }
                                    finally
                                    {
                                        EditingEnabled = bEditState;
                                    }

                                    aIntersectionPoints.ReSet();
                                    for (int iiii = 0; iiii < pTestSolutionArray.Size;
                                                                            ++iiii)
                                    {
                                        var currSol = pTestSolutionArray[iiii];
                                        double dT = (currSol).m_vStart[0];
                                        // Only three-variable solutions are kept. Each one's curve
                                        // parameter is turned into a point, and points within
                                        // tolerance of one already kept are merged, so touching
                                        // the body twice at one spot counts once.
                                        if ((currSol).m_lNumVariables == 3)
                                        {
                                            pTestCurve.EvaluatePoint(dT, out vFinalDir);
                                            bool bFound = false;
                                            for (int jjjj = 0;
                                             jjjj < aIntersectionPoints.Size; ++jjjj)
                                            {
                                                if (vFinalDir.DistanceBetween(
                                                        aIntersectionPoints[jjjj])
                                                                        < dTolerance)
                                                {
                                                    bFound = true;
                                                    break;
                                                }
                                            }
                                            if (bFound == false)
                                            {
                                                aIntersectionPoints.Add(vFinalDir);
                                            }
                                        }
                                    }

                                    // One hit is subtracted for the face point the ray starts on,
                                    // and an odd remainder marks the ray's side as inside. For
                                    // example, 2 distinct hits give atest 1, which is true; 3 hits
                                    // give 2, which is false; no hits give -1, and since -1 % 2 is
                                    // -1 in C#, that is false.
                                    int atest = (aIntersectionPoints.Size - 1);

                                    plNegPos[iii] = false;
                                    if ((atest % 2) == 1)
                                    {
                                        plNegPos[iii] = true;
                                    }
                                }
                                finally
                                {
                                    IwSolutionArray.RecycleSolution(pTestSolutionArray);
                                }
                            }

                            // If both rays give the same parity, the sample cannot tell the sides
                            // apart. A second such sample ends this face's sampling through the
                            // breaks here and after the inner loop.
                            if (plNegPos[0] == plNegPos[1])
                            {
                                nBadIn++;
                                if (nBadIn == 2)
                                {
                                    break;
                                }

                                rbMaybeNotClosedSolid = true;
                            }
                            else
                            {
                                // If plNegPos[0] is true, the side that should be outside is
                                // inside, so the face disagrees with the requested orientation.
                                // That counts toward flipping the clear list.
                                if (plNegPos[0] == true)
                                    nGoodIn++;
                                else
                                    nGoodOut++;
                                ++nOK;
                            }

                        }
                        if (nBadIn >= 2)
                            break;
                    }
                }
                else
                {
                    IwSew pSew = new IwSew(new IwSewCallBack(), Tolerance, false, false);
                    pSew.FindAdjFacesOfSameOrient(this, pFace, 10, tv_phCheckedFacesClear, ref pFaceTree, aClearFaces, aReverseFaces);
                    // With bJustUnifyNormals, the fixed tally of 0 in and 10 out always selects
                    // aReverseFaces below, so only the grouping decides what is flipped.
                    nGoodOut = 10;
                    nGoodIn = 0;
                }

                // A tie, including the case with no usable sample at all, is flagged and then
                // treated like the unify-only case.
                if (nGoodIn == nGoodOut)
                {
                    rbMaybeNotClosedSolid = true;
                    nGoodOut = 10;
                    nGoodIn = 0;
                }

                bool bNegate = false;
                // More disagreeing than agreeing samples flips the clear list instead of the
                // reverse list. Any mix of both kinds of result raises rbMaybeNotClosedSolid.
                if (nGoodIn > nGoodOut)
                {
                    bNegate = true;
                    if (nGoodOut > 0)
                    {
                        rbMaybeNotClosedSolid = true;
                    }
                }
                else if (nGoodIn > 0)
                {
                    rbMaybeNotClosedSolid = true;
                }
                if (bNegate == true)
                {
                    aCheckedFacesClear.Append(aClearFaces);
                }
                else
                {
                    aCheckedFacesClear.Append(aReverseFaces);
                }
            }

            // Faces chosen by the tests are flipped in one pass after the loop. Faces lying
            // between two regions were already swapped inside the loop.
            if (aCheckedFacesClear.Size > 0)
            {
                FlipFacesOrientation(aCheckedFacesClear);
            }
        }

        /// <summary>
        /// Reverses each listed face by swapping its U and V parameters, which turns its normal
        /// around. Faces on an IwCFace-owned surface are swapped together with every face of that
        /// surface, and that surface's UV domain is transposed. The set stops a face reached this
        /// way from being swapped back when it appears again later in the list.
        /// </summary>
        public void FlipFacesOrientation(
            IwTArray<IwFace> reverseFaces)
        {
            IwTArray<IwFace> paParSrfFaces = new IwTArray<IwFace>();
            System.Collections.Generic.HashSet<IwFace> phCheckedFacesFlip = new System.Collections.Generic.HashSet<IwFace>();

            // Listeners get a single pre-edit notification before any face changes.
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            for (int i = 0; i < reverseFaces.Size; i++)
            {
                IwFace pFace = reverseFaces[i];
                IwSurface pSurface = pFace.Surface;

                if (phCheckedFacesFlip.Contains(pFace))
                {
                    continue;
                }

                if (pSurface.SurfaceOwner is IwCFace == false)
                {
                    pFace.SwapUV();
                    bool tv_bCheckedFaces = phCheckedFacesFlip.Add(pFace);
                    continue;
                }

                IwCFace cface = pSurface.SurfaceOwner as IwCFace;
                IwExtent2d uvDomain = cface.UVDomain;
                // Transposes the owner's UV domain the same way as for region-separating faces in
                // OrientTrimmedSurfaces.
                IwExtent2d uvDomain2 = new IwExtent2d(
                    new IwVector2d(uvDomain.Min.y, uvDomain.Min.x),
                    new IwVector2d(uvDomain.Max.y, uvDomain.Max.x));
                cface.UVDomain = uvDomain2;

                GetFacesOfSurface(pSurface, paParSrfFaces);
                for (int j = 0; j < paParSrfFaces.Size; ++j)
                {
                    IwFace pParFace = paParSrfFaces[j];
                    pParFace.SwapUV();
                    // Marking each swapped face means that a later entry for it, or for another
                    // face on the same surface, skips it.
                    bool tv_bCheckedFaces = phCheckedFacesFlip.Add(pParFace);
                    pSurface.SwapUV();
                }
                pSurface.SwapUV();
            }
        }

        /// <summary>
        /// Reports which region of the body contains the point. With bIntersectBoundaryElements, a
        /// point within d3DPointTolerance of the boundary is reported from the first boundary hit
        /// instead. Otherwise a body with one region answers directly, and bodies with more regions
        /// are resolved by ray firing along the axes, with skew rays as a tiebreak.
        /// </summary>
        public void Point3DClassify(
         IwVector3d cr3DPointToClassify,
         double d3DPointTolerance,
         bool bIntersectBoundaryElements,
         ref IwPointClass rPointClassification)
        {
            rPointClassification.PointClass = IwPointClassType.Unknown;

            if (bIntersectBoundaryElements)
            {
                IwSolutionArray pSolnArray = IwSolutionArray.RecycleSolution();
                try
                {
                    // Intersects the body's boundary with the point at the given tolerance. Any
                    // hit ends the method, with the first solution's object and parameters filling
                    // the result.
                    IwTopologySolver.BrepPointSolve(this, cr3DPointToClassify,
        IwSolverOperationType.Intersect, IwSolutionRequestedType.All,
        d3DPointTolerance, 0, null, pSolnArray);

                    if (pSolnArray.Size > 0)
                    {
                        IwSolution pCurrentSoln = pSolnArray[0];
                        rPointClassification.LoadFromIntersection(
                          pCurrentSoln.m_apObjects[0], pCurrentSoln.m_vStart, 0);
                        pSolnArray[0] = pCurrentSoln;
                        return;
                    }
                }
                finally
                {
                    IwSolutionArray.RecycleSolution(pSolnArray);
                }
            }

            IwTArray<IwRegion> aRegions = new IwTArray<IwRegion>(64);
            GetRegions(aRegions);

            // With a single region, every point belongs to it, so no rays are fired.
            if (aRegions.Size == 1)
            {
                rPointClassification.PointClass = IwPointClassType.Region;
                rPointClassification.ObjectUsed = aRegions[0];

                rPointClassification.Deviation = 0.0;
                return;
            }

            IwRegion otestregion;
            IwRegion ptestregion;
            IwRegion mtestregion;
            IwPointClass sNewSpace = new IwPointClass();
            try
            {
                // Each axis ray falls back to the opposite direction if firing throws, and to a
                // null region if both directions throw.
                RayFire(cr3DPointToClassify, new IwVector3d(1, 0, 0),
                                out otestregion, ref sNewSpace);
            }
            catch
            {
                try
                {
                    RayFire(cr3DPointToClassify, new IwVector3d(-1, 0, 0),
                                        out otestregion, ref sNewSpace);
                }
                catch
                {
                    otestregion = null;
                }
            }

            try
            {
                RayFire(cr3DPointToClassify, new IwVector3d(0, 1, 0),
                                        out ptestregion, ref sNewSpace);
            }
            catch
            {
                try
                {
                    RayFire(cr3DPointToClassify, new IwVector3d(0, -1, 0),
                                        out ptestregion, ref sNewSpace);
                }
                catch
                {
                    ptestregion = null;
                }
            }

            try
            {
                RayFire(cr3DPointToClassify, new IwVector3d(0, 0, 1),
                                    out mtestregion, ref sNewSpace);
            }
            catch
            {
                try
                {
                    RayFire(cr3DPointToClassify, new IwVector3d(0, 0, -1),
                                out mtestregion, ref sNewSpace);
                }
                catch
                {
                    mtestregion = null;
                }
            }

            // If the three axis rays disagree, three skew rays vote again. The (1,2,3) and (1,3,2)
            // results win when they agree; otherwise the (1,1,1) result is used.
            if ((otestregion != ptestregion) || (otestregion != mtestregion))
            {
                IwVector3d vRayDir = new IwVector3d(1, 1, 1);
                vRayDir.Unitize();
                try
                {
                    RayFire(cr3DPointToClassify, vRayDir, out otestregion,
                                                            ref sNewSpace);
                }
                catch
                {
                    vRayDir = -vRayDir;
                    try
                    {
                        RayFire(cr3DPointToClassify, vRayDir, out otestregion,
                                                                ref sNewSpace);
                    }
                    catch
                    {
                        otestregion = null;
                    }
                }

                vRayDir = new IwVector3d(1, 2, 3);
                try
                {
                    RayFire(cr3DPointToClassify, vRayDir, out ptestregion,
                                                            ref sNewSpace);
                }
                catch
                {
                    vRayDir = -vRayDir;
                    try
                    {
                        RayFire(cr3DPointToClassify, vRayDir, out ptestregion,
                                                                ref sNewSpace);
                    }
                    catch
                    {
                        ptestregion = null;
                    }
                }

                vRayDir = new IwVector3d(1, 3, 2);
                try
                {
                    RayFire(cr3DPointToClassify, vRayDir, out mtestregion,
                                                                ref sNewSpace);
                }
                catch
                {
                    vRayDir = -vRayDir;
                    try
                    {
                        RayFire(cr3DPointToClassify, vRayDir, out mtestregion,
                                                                ref sNewSpace);
                    }
                    catch
                    {
                        mtestregion = null;
                    }
                }

                if (ptestregion == mtestregion)
                {
                    otestregion = ptestregion;
                }
            }

            // A null region here means no ray produced an answer, which the assertion flags before
            // the result is written.
            if (otestregion == null)
            {
                IwAssert.Fails();
            }

            rPointClassification.PointClass = IwPointClassType.Region;
            rPointClassification.ObjectUsed = otestregion;

            rPointClassification.Deviation = 0.0;
        }
        #endregion
    }
}
