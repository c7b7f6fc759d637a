/*
 * Maps constraint-flagged edges of the original quad mesh onto iso-parameter segments of their
 * faces' B-spline surfaces, then reshapes those surfaces so their cross tangents follow the edge
 * directions of the finer poly mesh. CreateIsoSegmentsForBrepConstraintEdges fills the shared
 * dictionaries: face to surface, face to knot-insert direction, face to parameter sides, and
 * segment to edge. CreateSurfaceGridForEachFace then builds one Hermite grid per surface. The
 * AdjustSurfaceGrid methods edit grid points through ModifyGridDataPointToFollowFinerMeshTangency,
 * and CreateAndReplaceFinerSurface rebuilds each face surface from its grid. Each step reads the
 * dictionaries the previous step wrote, so they must run in that order.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications
{
    public partial class IwQuadMeshToNurbs : IwMeshToNurbs
    {

        /// <summary>
        /// Find Polyedge on Finer mesh whose tangency is closer to direction at point on FinerMesh.
        /// </summary>
        /// <param name="tPnt"> Point on Finer Mesh </param>
        /// <param name="tVec">Direction to compare in P0 -> P1 direction</param>
        /// <param name="rFineEdge">Output found on Finer Poly edge </param>
        private bool FindFinerEdgeInDirection(IwPolyBrep FinerPolyBrep, IwVector3d tPnt, IwVector3d tVec, out IwPolyEdge rFineEdge)
        {
            // Collects the mesh vertices nearest tPnt, asks FindEdgeInDirection for each vertex's
            // best edge and its angle to tVec, and keeps the edge with the smallest angle over all
            // vertices.
            bool rbFound = false;
            rFineEdge = null;
             IwTArray<IwPolyVertex> tPVerts = new IwTArray<IwPolyVertex>();
            IwStatus pStatus = FindClosestVertex(FinerPolyBrep, tPnt, tPVerts);
            if (pStatus != IwStatus.Success || tPVerts.Size == 0)
            {
                return rbFound;
            }
            int nVrts = tPVerts.Size;
            IwPolyEdge eCandidate = null;

            // Large starting angle, so the first angle compared always replaces it.
            double rAngleOutDg = 1.7976931348623158e+307;
            for (int i = 0; i < nVrts; i++)
            {
                IwPolyVertex pVrt = tPVerts[i];
                double aA;
                IwPolyEdge tPE = FindEdgeInDirection(pVrt, tVec, out aA);
                // Strict comparison: when two vertices give the same angle, the earlier vertex's
                // edge is kept.
                if (aA < rAngleOutDg)
                {
                    rAngleOutDg = aA;
                    eCandidate = tPE;
                }
            }
          
            // set chosen edge
            if (eCandidate == null)
            {
                return rbFound; // No match no point continuing.
            }
            rFineEdge = eCandidate;
            rbFound = true;
            return rbFound;
        }

      

        private bool IsInsertMidKnotSegment(IwBSplineSurface pSurf, IwSurfaceIsoSegment isoSeg, double angDegreeTolerance)
        {
            double startParamU = isoSeg.StartParameter;
            double endParamV = isoSeg.EndParameter;
            double midParam = (startParamU + endParamV) / 2.0;
            double consP = isoSeg.ConstantParameter;
            IwSrfParamType dd = isoSeg.IsoCurveDirection;

            return true;
        }

        

        /// <summary>
        /// Depth-first bisection driven by a stack rather than recursion. Example with segment
        /// [0,1] and stepOffDistance 0.2: tol is about 0.200001. [0,1] is accepted and split.
        /// [0.5,1] is popped first, accepted and split. [0.75,1] is accepted but not split, because
        /// its half of 0.125 is within tol. The output therefore holds parents as well as their
        /// halves.
        /// </summary>
        private void FindCandidateInsertKnotSegments(IwSurfaceIsoSegment isoSeg, double angDegreeTolerance ,double stepOffDistance, IwTArray<IwSurfaceIsoSegment> rIsoSegments, out bool rbInsertKnots)
        {
            rbInsertKnots = false;
            rIsoSegments.ReSet();
            IwBSplineSurface surf = isoSeg.NurbSurface;

            double startParam = isoSeg.StartParameter;
            double endParam = isoSeg.EndParameter;

            double fullParamDistance = Math.Abs(startParam - endParam);
            // The 1e-6 relative term lets a halved length that equals stepOffDistance up to
            // rounding still count as small, so no extra split is made.
            double paramDistTol = stepOffDistance + fullParamDistance * 1e-6;
            IwTArray<IwSurfaceIsoSegment> isoSegments = new IwTArray<IwSurfaceIsoSegment>();
            isoSegments.Add(isoSeg);

            while (true)
            {
                if (isoSegments.Size == 0)
                {
                    break;
                }

                // pop last one off    ( keep splitting process linear recursion)
                IwSurfaceIsoSegment tIsoSeg = isoSegments.LastElement;
                // Removing the last element makes this a stack, and midTIsoSegEnd is pushed last,
                // so end halves are examined before start halves.
                isoSegments.RemoveLast();
                double tStart = tIsoSeg.StartParameter;
                double tEnd = tIsoSeg.EndParameter;

                // Segments already within tolerance are dropped without being recorded.
                if (Math.Abs(tStart - tEnd) <= paramDistTol)
                {
                    continue; // go back to top of loop.
                }

                
                if (IsInsertMidKnotSegment(surf, tIsoSeg, angDegreeTolerance)) // potentially split seg according to anglesdiff
                {
                    rIsoSegments.Add(tIsoSeg);
                    rbInsertKnots = true;
                    
                    // The segment stays recorded, but its halves would fall within tolerance, so
                    // splitting stops here. Each split halves the length, which guarantees the
                    // loop ends.
                    if (Math.Abs(tEnd - tStart) / 2.0 <= paramDistTol)
                    {
                        continue; // go back to top of loop.
                    }

                    // split iso segment into two smaller segments 
                    // and add them to the array for further angle tol checking 
                    double midParam = (tStart + tEnd) / 2.0;
                    // The copy keeps the surface, iso direction and constant parameter; only the
                    // parameter range is changed for each half.
                    IwSurfaceIsoSegment midTIsoSegStart = new IwSurfaceIsoSegment(tIsoSeg);
                    midTIsoSegStart.StartParameter = tStart;
                    midTIsoSegStart.EndParameter = midParam;

                    IwSurfaceIsoSegment midTIsoSegEnd = new IwSurfaceIsoSegment(tIsoSeg);
                    midTIsoSegEnd.StartParameter = midParam;
                    midTIsoSegEnd.EndParameter = tEnd;

                    isoSegments.Add(midTIsoSegStart);
                    isoSegments.Add(midTIsoSegEnd);

                } // done with inner - if

            } // done with outer - while

            return;
        }

      

        /// <summary>
        /// Takes the derivative across the iso curve at midUV (dv for a U-direction segment, du for
        /// a V-direction one) and searches the finer mesh for the edge best aligned with it.
        /// rFinerEdge stays null if none is found.
        /// </summary>
        private void GetFinerEdgeFromIsoSegment(IwSurfaceIsoSegment isoSeg, IwVector2d midUV, out IwPolyEdge rFinerEdge)
        {
            rFinerEdge = null;  
            IwBSplineSurface pSurf = isoSeg.NurbSurface;
            IwSrfParamType direction = isoSeg.IsoCurveDirection;

            // evalate 1st derivatives at midpoint uv only concern with du & dv
            pSurf.Evaluate1stDerivatives(midUV, true, true, out var tPt, out var du, out var dv);
            IwVector3d tVector;
            if (direction == IwSrfParamType.UDirection)
            {
                tVector = dv;
            }
            else // IwSrfParamType::VDirection
            {
                tVector = du;
            }

            // Derivatives point toward increasing parameter. When midUV sits on the last knot of
            // the cross parameter, the vector points off the surface, and negating it turns it
            // back across the surface.
            bool isReversed = false;
            if (direction == IwSrfParamType.VDirection)
            {
                // pSurf only gives hint at the reverseness of the direction, so we need to check if it is the same as the curve direction.
                int iSz = pSurf.NurbPointer.m_uBasis.KnotVector.Length - 1;
                if (Math.Abs(pSurf.NurbPointer.m_uBasis.KnotVector[iSz] - midUV.x) <= 1e-6)
                {
                    isReversed = true;
                }
            }
            else // IwSrfParamType::UDirection
            {
                int iSz = pSurf.NurbPointer.m_vBasis.KnotVector.Length - 1;
                if (Math.Abs(pSurf.NurbPointer.m_vBasis.KnotVector[iSz] - midUV.y) <= 1e-6)
                {
                    isReversed = true;
                }
            }

            if (isReversed )
            {
                tVector *= -1.0;
            }

            // Uses the class's FinerPolyBrep, not a parameter, as the mesh to search.
            if (!FindFinerEdgeInDirection(FinerPolyBrep, tPt, tVector, out var tPE))
            {
                return;
            }
            rFinerEdge = tPE;
        }

        // if finerMesh vertex has more than 2 edges, then the edge closest to the direction at midpoint is chosen in this case
        internal IwPolyEdge GetVertexEdgeInDirection(IwPolyVertex finerVertex, IwVector3d direction)
        {
            // Edges are compared by their direction leaving finerVertex. CCWVector is negated when
            // the vertex is not the edge's start. The first edge with the smallest angle wins, and
            // a vertex with no edges triggers the assertion.
            IwTArray<IwPolyEdge> vertEdges = new IwTArray<IwPolyEdge>();
            finerVertex.GetPolyEdges(vertEdges);

            IwPolyEdge rFindPE = null;
            double angleDgOut = 1.7976931348623158e+307;

            foreach (IwPolyEdge tPE in vertEdges)
            {
                IwVector3d tDir = tPE.CCWVector;
                if (tPE.StartVertex != finerVertex)
                {
                    tDir *= -1.0;
                }

                double t_angleDG = direction.AngleBetweenInDegrees(tDir);
                if (t_angleDG < angleDgOut)
                {
                    angleDgOut = t_angleDG;
                    rFindPE = tPE;
                }
            }

            if (rFindPE == null)
            {
                IwAssert.Fails();
            }
            return rFindPE;
        }

        /// <summary>
        /// The first direction seen for a face is stored. Any later different direction raises it
        /// to BothDirections, which then stays, because U or V always differs from it. Example: U
        /// then U stays U; U then V becomes BothDirections.
        /// </summary>
        private void UpdateFaceInsertKnotDirectionMap(IwFace face, IwSurfaceIsoSegment isoSegment, Dictionary<IwFace, IwSurfaceSubdivisionType> rFaceInsertKnotDirectionMap)
        {
            IwSurfaceSubdivisionType t;
            if (isoSegment.IsoCurveDirection == IwSrfParamType.UDirection)
            {
                t = IwSurfaceSubdivisionType.UDirection;
            }
            else // IwSrfParamType::VDirection
            {
                t = IwSurfaceSubdivisionType.VDirection;
            }

            if (rFaceInsertKnotDirectionMap.ContainsKey(face))
            {
                if (rFaceInsertKnotDirectionMap[face] != t)
                {
                    rFaceInsertKnotDirectionMap[face] = IwSurfaceSubdivisionType.BothDirections;
                }
            }
            else
            {
                rFaceInsertKnotDirectionMap.Add(face, t);
            }
        }

        /// <summary>
        /// Either UDirection for row 0 or VDirection for row first.
        /// </summary>
        private void UpdateParameterSideArray(IwSrfParamType isoDirection, IwParameterSide updateSide, IwTArray<IwParameterSide> DirectionSides)
        {

            // Slot 0 of DirectionSides tracks U-direction segments and slot 1 tracks V-direction
            // ones, so the array needs at least two entries. None takes the new side, and a
            // different side raises the slot to BothSides.
            if (isoDirection == IwSrfParamType.UDirection)
            {
                IwParameterSide currentDirectionSide = DirectionSides[0];
                if (currentDirectionSide == IwParameterSide.None)
                {
                    DirectionSides[0] = updateSide;
                }
                else if (currentDirectionSide != updateSide)
                {
                    DirectionSides[0] = IwParameterSide.BothSides;
                }
            }
            else // IwSrfParamType::VDirection
            {
                IwParameterSide currentDirectionSide = DirectionSides[1];
                if (currentDirectionSide == IwParameterSide.None)
                {
                    DirectionSides[1] = updateSide;
                }
                else if (currentDirectionSide != updateSide)
                {
                    DirectionSides[1] = IwParameterSide.BothSides;
                }
            }
        }
        
        /// <summary>
        /// Decides whether the segment's constant parameter lies nearer the minimum or maximum of
        /// the cross parameter's knot range. Example: range [0,1] with cParam 0.7 gives
        /// MaximumSide; cParam 0.5 is a tie and stays MinimumSide.
        /// </summary>
        private void UpdateFaceDirectionParameterSideMap(IwFace face, IwSurfaceIsoSegment isoSeg, Dictionary<IwFace, IwTArray<IwParameterSide>> FaceDirectionSideMap)
        {
            
            IwSrfParamType tDir = isoSeg.IsoCurveDirection;
            double cParam = isoSeg.ConstantParameter;
            IwNurbsSurface nSurf = isoSeg.NurbSurface.NurbPointer;
            IwParameterSide side = IwParameterSide.MinimumSide;

            double minParam, maxParam;
            if (tDir == IwSrfParamType.UDirection)
            {
                int sz = nSurf.m_vBasis.KnotVector.Length;
                minParam = nSurf.m_vBasis.KnotVector[0];
                maxParam = nSurf.m_vBasis.KnotVector[sz - 1];
               
            }
            else 
            {
                int sz = nSurf.m_uBasis.KnotVector.Length;
                minParam = nSurf.m_uBasis.KnotVector[0];
                maxParam = nSurf.m_uBasis.KnotVector[sz - 1];
                
            }

            if(Math.Abs(cParam - minParam) > Math.Abs(cParam - maxParam) )
            {
                side = IwParameterSide.MaximumSide;
            }
           

            IwTArray<IwParameterSide> tSides;
            if (!FaceDirectionSideMap.ContainsKey(face))
            {
                // A new face starts with None in both slots so UpdateParameterSideArray records
                // the first side it sees.
                tSides = new IwTArray<IwParameterSide>();
                tSides.SetSize(2);
                tSides[0] = IwParameterSide.None;
                tSides[1] = IwParameterSide.None;
                FaceDirectionSideMap.Add(face, tSides);
            }
            else
            {
                tSides = FaceDirectionSideMap[face];   // by reference
            }

             UpdateParameterSideArray(tDir, side, tSides);
        }

        /// <summary>
        /// Only rIsoSegments and rFacesWithInsertKnot are reset. The dictionaries keep and add to
        /// whatever the caller passed in.
        /// </summary>
        private void CreateIsoSegmentsForBrepConstraintEdges(IwTArray<IwPolyEdge> polyEdges, IwTArray<IwSurfaceIsoSegment> rIsoSegments, IwTArray<IwFace> rFacesWithInsertKnot, Dictionary<IwFace, IwBSplineSurface> rFaceToFinerSurfaceMap, Dictionary<IwFace, IwSurfaceSubdivisionType> rFaceInsertKnotDirectionMap, Dictionary<IwSurfaceIsoSegment, IwPolyEdge> SegPolyEdgeMap, Dictionary<IwFace,IwTArray<IwParameterSide>> rFaceDirectionSideMap)
        {
            rIsoSegments.ReSet();
            rFacesWithInsertKnot.ReSet();
            int sz = polyEdges.Size;
            for (int i = 0; i < sz; i++)
            {
                //find iso segments
                IwPolyEdge pEdge = polyEdges[i];
                 IwFace tFace = GetEdgeuseOfOrigPolyEdge(pEdge).Face; 
               
                // Faces whose surface is not a B-spline are skipped, and their edges produce no
                // segment.
                IwBSplineSurface pSurf = tFace.Surface as IwBSplineSurface;
                if (pSurf == null)
                {
                    continue;
                }
                // A face is added once, with its current surface; later edges on the same face
                // reuse that entry.
                if (!rFaceToFinerSurfaceMap.ContainsKey(tFace))
                {
                    rFaceToFinerSurfaceMap.Add(tFace, pSurf);
                }

                bool bErrFlag = true;  // pessimistic assumption
                IwSurfaceIsoSegment tEdgeIsoSeg = new IwSurfaceIsoSegment(pSurf, pEdge.StartPoint, pEdge.EndPoint, BrepGeometryTolerance, out bErrFlag);

                // An edge that cannot be expressed as an iso segment within BrepGeometryTolerance
                // is dropped from every output. Its face may still be in rFaceToFinerSurfaceMap
                // from the step above.
                if (!bErrFlag)
                {
                    SegPolyEdgeMap.Add(tEdgeIsoSeg, pEdge);
                    rFacesWithInsertKnot.AddUnique(tFace);
                    rIsoSegments.Add(tEdgeIsoSeg);
                    UpdateFaceInsertKnotDirectionMap(tFace, tEdgeIsoSeg, rFaceInsertKnotDirectionMap);
                    UpdateFaceDirectionParameterSideMap(tFace, tEdgeIsoSeg, rFaceDirectionSideMap);

                }

            }
        }

       

        private IwStatus ReinterpolateSurfaceAsG2(IwSurface surface, IwSrfParamType direction, out IwSurface newSurface)
        {

            // Takes the iso curve at parameter 0.0 and its position, first and second derivatives
            // at both ends of its natural interval, to interpolate a cubic with matching end
            // conditions.
            surface.CreateIsoParametricCurve(direction, 0.0, 1e-6, out var tIsoCurve);
            tIsoCurve.Evaluate2nd(tIsoCurve.NaturalInterval.Min, true, out var cP0, out var d0, out var q0);
            tIsoCurve.Evaluate2nd(tIsoCurve.NaturalInterval.Max, true, out var cPN, out var dPN, out var qPN);

            IwTArray<IwVector3d> tPnts = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> tD1s = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> tD2s = new IwTArray<IwVector3d>();
            tPnts.Add(cP0);
            tPnts.Add(cPN);
            tD1s.Add(d0);
            tD1s.Add(dPN);
            tD2s.Add(q0);
            tD2s.Add(qPN);

            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Centripetal, 3, 3, tPnts, tD1s, tD2s, true, out var reinterpolatedCurve);

            // Draws the surface in black, the new curve in red, the first derivatives in cyan and
            // the second derivatives in blue for visual comparison.
            Gfx.Black();
            surface.Draw();
            Gfx.Red();
            reinterpolatedCurve.Draw();
            Gfx.Cyan();
            d0.Draw(cP0);
            dPN.Draw(cPN);
            Gfx.Blue();
            q0.Draw(cP0);
            qPN.Draw(cPN);
            Gfx.Show(false);
            newSurface = null;
            return IwStatus.Success;
        }

        private IwStatus ModifyGridDataPointToFollowFinerMeshTangency(IwHermiteSurfaceGrid surfGrid, IwSurfaceIsoSegment isoSeg, double paramAlong)
        {
            // Locates the grid point by finding the segment's UV in the surface's knot vectors. A
            // UV not found there returns the sentinel 99999999, and the method then returns Error.
            IwVector2d edgeuv = isoSeg.GetUVPoint(paramAlong);
            GetFinerEdgeFromIsoSegment(isoSeg, edgeuv, out var finerPolyEdge);

            // Returns Error, leaving the grid untouched, when no finer edge is found or the edge
            // is lamina.
            if (finerPolyEdge == null || finerPolyEdge.IsLamina())
            {
                return IwStatus.Error;
            }
            IwTArray<double> tUknotVector = new IwTArray<double>();
            IwTArray<double> tVknotVector = new IwTArray<double>();

            isoSeg.NurbSurface.NurbPointer.m_uBasis.GetKnots(tUknotVector);
            isoSeg.NurbSurface.NurbPointer.m_vBasis.GetKnots(tVknotVector);

            int idxU = FindIdxInDoubleArray(tUknotVector, edgeuv.x);
            int idxV = FindIdxInDoubleArray(tVknotVector, edgeuv.y);

            if(idxU == 99999999 || idxV == 99999999)
            {
                return IwStatus.Error;
            }

            IwIntVector2d tIdx = new IwIntVector2d(idxU, idxV); // row ( U-dir) col ( V-dir) 
            IwSurfacePointData surfGrdPtData = surfGrid.GetGridPoint(tIdx);

            IwVector3d tDir1st, rightAngDir1st;
            // tDir1st is the grid derivative along the iso direction and rightAngDir1st the one
            // across it, chosen with the same U/V pairing used by GetFinerEdgeFromIsoSegment.
            if (isoSeg.IsoCurveDirection == IwSrfParamType.UDirection)
            {
                tDir1st = surfGrdPtData.m_vDU;
                rightAngDir1st = surfGrdPtData.m_vDV;
            }
            else
            {
                tDir1st = surfGrdPtData.m_vDV;
                rightAngDir1st = surfGrdPtData.m_vDU;
            }
            // The product of the finer edge vector with the along-iso derivative is unitized only
            // when it is not degenerate.
            IwVector3d vEdgeDir = finerPolyEdge.CCWVector * tDir1st;
            if (vEdgeDir.Length() > 1e-12)
            {
                vEdgeDir.Unitize();
            }
            // Only the direction of the cross derivative changes. It is projected into the plane
            // with normal vEdgeDir, then rescaled to its original length len1st.
            IwVector3d rightAngProjDir = rightAngDir1st.ProjectToPlane(vEdgeDir);  // project to plane formed by up normal = edgeDirection ( surf grid point pSurf unit tangent)
            double len1st = rightAngDir1st.Length();

            if (rightAngProjDir.Length() > 1E-12 )
            {
                rightAngProjDir.Unitize();
            }
            rightAngProjDir = len1st * rightAngProjDir;

            if (isoSeg.IsoCurveDirection == IwSrfParamType.UDirection)
            {
                surfGrdPtData.m_vDV = rightAngProjDir;
            }
            else
            {
                surfGrdPtData.m_vDU = rightAngProjDir;
            }

            // Writing the point back stores the changed cross derivative in the grid.
            surfGrid.SetGridPoint(tIdx, surfGrdPtData);

            IwStatus retStatus;
            return retStatus = IwStatus.Success;

        }


        private void CreateSurfaceGridForEachFace(IwTArray<IwFace> Faces, Dictionary<IwFace, IwBSplineSurface> faceToFinerSurfaceMap, Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid> finerSurfToHermiteGridMap)
        {
            // Builds one Hermite grid per face surface. Every face must be a key of
            // faceToFinerSurfaceMap, and no two faces may share a surface object, since
            // Dictionary.Add throws on a repeated key.
            int sz = Faces.Size;
            for (int i = 0; i < sz; i++)
            {
                IwFace face = Faces[i];

                IwBSplineSurface pSurf = faceToFinerSurfaceMap[face];
                IwHermiteSurfaceGrid hermiteGrid = new IwHermiteSurfaceGrid(pSurf);
                finerSurfToHermiteGridMap.Add(pSurf, hermiteGrid);
            }
        }
        private void AdjustSurfaceGridByIsoSegmentsMid(IwTArray<IwSurfaceIsoSegment> isoSegs, Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid> SurfToHermiteGridMap)
        {
            int sz = isoSegs.Size;
            for (int i = 0; i < sz; i++)
            {
                IwSurfaceIsoSegment tIsoSeg = isoSegs[i];
                // The indexer throws when the surface has no grid, so the null check only skips a
                // stored null grid.
                IwHermiteSurfaceGrid hGrid = SurfToHermiteGridMap[tIsoSeg.NurbSurface];

                if(hGrid == null)
                {
                    continue;
                }
                // Passes half the segment's parameter length as paramAlong, for example 0.2 for a
                // segment from 0.2 to 0.6.
                double paramDist = Math.Abs(tIsoSeg.StartParameter - tIsoSeg.EndParameter)/2.0;

                ModifyGridDataPointToFollowFinerMeshTangency(hGrid, tIsoSeg, paramDist);
            }

        }

        private void AdjustSurfaceGridByIsoSegmentsStartEnd(IwTArray<IwSurfaceIsoSegment> isoSegs, Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid> SurfToHermiteGridMap, Dictionary<IwSurfaceIsoSegment, IwPolyEdge> optSegToPolyEMap = null)
        {
            int sz = isoSegs.Size;
            for (int i = 0; i < sz; i++)
            {
                IwSurfaceIsoSegment tIsoSeg = isoSegs[i];
                IwHermiteSurfaceGrid hGrid = SurfToHermiteGridMap[tIsoSeg.NurbSurface];

                if (hGrid == null)
                {
                    continue;
                }
                double statParamDist = 0.0;
                // Edits the grid point at paramAlong 0 and again at the full parameter length of
                // the segment.
                double endParamDist = Math.Abs(tIsoSeg.EndParameter - tIsoSeg.StartParameter);

                IwStatus stat = ModifyGridDataPointToFollowFinerMeshTangency(hGrid, tIsoSeg, statParamDist);

                // The second edit happens only when the first one succeeded.
                if (stat == IwStatus.Success) // only modify if start is valid.
                {
                    ModifyGridDataPointToFollowFinerMeshTangency(hGrid, tIsoSeg, endParamDist);

                }

            }

        }



        /// <summary>
        /// Each face's grid is found through its current surface, and a successful rebuild then
        /// replaces that surface in FaceToSurfMap. A second call for the same faces would therefore
        /// look up the new surface and throw. A null rebuild keeps the old surface.
        /// </summary>
        private void CreateAndReplaceFinerSurface(IwTArray<IwFace> Faces, Dictionary<IwFace, IwBSplineSurface> FaceToSurfMap,  Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid> SurfToGridMap, Dictionary<IwBSplineSurface, IwBSplineSurface> optOldToNewSurfMap = null)
        {
            int sz = Faces.Size;
            for (int i = 0; i < sz; i++)
            {
                IwFace tFace = Faces[i];
                IwBSplineSurface oldSurf = FaceToSurfMap[tFace];
                IwHermiteSurfaceGrid hGrid = SurfToGridMap[oldSurf];

                IwBSplineSurface tSurface = hGrid.CreateSurfaceFromGrid();
                if (tSurface != null)
                {
                    FaceToSurfMap[tFace] = tSurface;
                    if (optOldToNewSurfMap != null)
                    {
                        // Dictionary.Add throws if two faces share the same old surface.
                        optOldToNewSurfMap.Add(oldSurf,tSurface);
                    }
                }

            }
            return;
        }

        /// <summary>
        /// Keeps only edges whose attribute 325 is a BrepConstraintAttribute and whose composite
        /// face is a quad patch. The composite lookup runs only after the attribute test passes.
        /// </summary>
        private void FindBrepConstraintEdges(IwPolyBrep origMesh, IwTArray<IwPolyEdge> rBrepConstraintEs)
        {
            rBrepConstraintEs.ReSet();

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            origMesh.GetPolyEdges(polyEdges);

            int sz = polyEdges.Size;

            for (int i = 0; i < sz; i++)
            {
                IwPolyEdge pE = polyEdges[i];
                if (pE.FindAttribute(325)
                    is not BrepConstraintAttribute || pE.GetMTNCompositeEdge().GetCompositeFace()
                        .ShapeType is not IwMTNFaceShapeType.Quadpatch)
                {
                    continue;
                }

                rBrepConstraintEs.Add(pE);
            }
        }

        private void CopyFaceToSurfDictionary(Dictionary<IwFace, IwBSplineSurface> sourceFSrfDic, Dictionary<IwFace, IwBSplineSurface> copyFSrfDic)
        {
            // Copies entries without cloning the surfaces, so both dictionaries share the same
            // surface objects. A face already in copyFSrfDic makes Add throw.
            foreach (var face in sourceFSrfDic.Keys)
            {
                IwBSplineSurface pSurf = sourceFSrfDic[face];
                copyFSrfDic.Add(face, pSurf);
            }
        }

        

        private void ComputeBlendSurfacesForFacesWithBrepConstraintEdges(double stepOffDistance, double angleDegreeTol, IwTArray<IwFace> rInsertKnotFaces, Dictionary<IwFace, IwBSplineSurface> rFaceToFinerSurfaceMap, Dictionary<IwFace, IwSurfaceSubdivisionType> rFaceInsertKnotDirectionMap, Dictionary<IwFace, IwTArray<IwParameterSide>> rFaceDirectionSideMap)
        {
            IwTArray<IwPolyEdge> tEdges = new IwTArray<IwPolyEdge>();
            // Gathers the constraint edges of OrigMesh into tEdges.
            FindBrepConstraintEdges(OrigMesh, tEdges);

            int sz = tEdges.Size;
        }
    }
}
