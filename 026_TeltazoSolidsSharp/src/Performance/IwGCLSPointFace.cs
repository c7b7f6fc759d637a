/*
 * Solves one point against one cached triangular face primitive, for the operation chosen on the
 * shared solver: plane classification, plane intersection, nearest point (Minimize) or ray fire.
 * SolveLocal first finds which argument is the face and then skips invisible or non-triangular
 * faces. Plane results go into the solver's shared face lists. Minimize and ray-fire results
 * become IwSolution entries, added through AddSortedSolution. In each solution the point and the
 * face-side point fill six start slots, with the point first unless m_bSwapOrder is set.
 */
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwGCLSPointFace : IwGCLSPoint
    {
        public IwGCLSPointFace(IwGraphicsCacheSolver rGCSolver, bool bSwapOrder) : base(rGCSolver, bSwapOrder)
        {
        }

        /// <summary>
        /// The face is expected in b when m_bSwapOrder is false and in a when it is true. If it
        /// sits in the other argument, the flag is toggled so the slot layout below matches.
        /// Because the flag is a field, the toggle persists into later calls. If neither argument
        /// is a face, nothing happens.
        /// </summary>
        internal override void SolveLocal(IwAObject a, IwAObject b)
        {
            CacheFacePrimitive cgcfpPrim = null;
            if (m_bSwapOrder == false)
            {
                cgcfpPrim = b as CacheFacePrimitive;
                if (cgcfpPrim == null)
                {
                    cgcfpPrim = a as CacheFacePrimitive;
                    m_bSwapOrder = !m_bSwapOrder;
                }
                if (cgcfpPrim == null)
                {
                    return;
                }
            }
            else
            {
                cgcfpPrim = a as CacheFacePrimitive;
                if (cgcfpPrim == null)
                {
                    cgcfpPrim = b as CacheFacePrimitive;
                    m_bSwapOrder = !m_bSwapOrder;
                }
                if (cgcfpPrim == null)
                {
                    return;
                }
            }

            if (cgcfpPrim.IsVisible() == false)
            {
                return;
            }
            // Only faces whose Indices array exists and has exactly three entries are handled;
            // anything else is skipped.
            if ((cgcfpPrim.Indices == null) || (cgcfpPrim.Indices.Length != 3))
            {
                return;
            }

            IwVector3d vPoint0 = cgcfpPrim.GetPoint(0);
            if (m_rGCSolver.m_eSolverOperation == IwSolverOperationType.PlaneClassify)
            {
                IwVector3d vOptVector = m_rGCSolver.m_cpOptVectors[0];
                // The tolerance grows with the point's size: a MaxDimension of 1000 gives 1e-12 *
                // 1001, about 1.0e-9.
                double dPlaneEpsilon = 0.000000000001 * (1.0 + m_vPoint.MaxDimension);
                IwVector3d vPoint1 = cgcfpPrim.GetPoint(1);
                IwVector3d vPoint2 = cgcfpPrim.GetPoint(2);
                bool bInside0 = IwGeometryUtilities.PlaneClassifyPoint(m_vPoint, vOptVector, vPoint0, dPlaneEpsilon) == IwPointClassification.Inside;
                bool bInside1 = IwGeometryUtilities.PlaneClassifyPoint(m_vPoint, vOptVector, vPoint1, dPlaneEpsilon) == IwPointClassification.Inside;
                bool bInside2 = IwGeometryUtilities.PlaneClassifyPoint(m_vPoint, vOptVector, vPoint2, dPlaneEpsilon) == IwPointClassification.Inside;
                // If all three corners are Inside, the face goes to FacesAbovePlane. If none are
                // Inside, the face is ignored. A mixed result falls through to FacesOnPlane.
                if (bInside0 && bInside1 && bInside2)
                {
                    m_rGCSolver.FacesAbovePlane.Add(cgcfpPrim);
                    return;
                }
                if (!bInside0 && !bInside1 && !bInside2)
                {
                    return;
                }
                m_rGCSolver.FacesOnPlane.Add(cgcfpPrim);
            }

            if (m_rGCSolver.m_eSolverOperation == IwSolverOperationType.PlaneIntersect)
            {
                IwVector3d vNormal = m_rGCSolver.m_cpOptVectors[0];
                double dDist = 0;
                IwGeometryUtilities.PlanePointDistance(m_vPoint, vNormal, vPoint0, out dDist);
                // This is a cheap rejection. If the plane is farther from the first corner than
                // the face's radius around that corner, it cannot cut the face. Comparing squares
                // avoids a square root and ignores the sign of dDist; for example, a distance of 3
                // against a squared radius of 4 gives 9 > 4, so the face is rejected.
                if ((dDist * dDist) > cgcfpPrim.RadiusFromFirstPointSquared)
                {
                    return;
                }
                IwVector3d vPoint1 = cgcfpPrim.GetPoint(1);
                IwVector3d vPoint2 = cgcfpPrim.GetPoint(2);

                int iCurve;
                IwGeometryUtilities.TrianglePlaneIntersection(vPoint0, vPoint1, vPoint2, m_vPoint, vNormal, out iCurve, out IwVector3d startPoint, out IwVector3d endPoint);
                // Only an iCurve value of 2 produces a recorded segment; any other result is
                // dropped.
                if (iCurve == 2)
                {
                    // The list is created on the first hit, so FaceIntersections stays null when
                    // no face is cut.
                    if (m_rGCSolver.FaceIntersections == null)
                    {
                        m_rGCSolver.FaceIntersections = new IwTArray<CacheFaceIntersectionSegment>();
                    }
                    CacheFaceIntersectionSegment intSeg = new CacheFaceIntersectionSegment();
                    intSeg.face = cgcfpPrim;
                    intSeg.startPoint = startPoint;
                    intSeg.endPoint = endPoint;

                    m_rGCSolver.FaceIntersections.Add(intSeg);
                }
            }

            if (m_rGCSolver.m_eSolverOperation == IwSolverOperationType.Minimize)
            {
                IwVector3d vPoint1 = cgcfpPrim.GetPoint(1);
                IwVector3d vPoint2 = cgcfpPrim.GetPoint(2);
                // The product of the two edges from vPoint2 serves as the face normal. A squared
                // length under 1e-24 (a length under 1e-12) means a degenerate face, which is
                // skipped.
                IwVector3d vSurfPose = (vPoint0 - vPoint2) * (vPoint1 - vPoint2);
                if (vSurfPose.LengthSquared() < 1e-24)
                {
                    return;
                }
                vSurfPose.Unitize();
                double dSolParam;
                bool bStartTan;
                IwVector3d u = vPoint0 - vPoint2;
                if (u.LengthSquared() < 1e-24)
                {
                    return;
                }
                u.Unitize();
                IwVector3d v = vPoint1 - vPoint2;
                if (v.LengthSquared() < 1e-24)
                {
                    return;
                }
                v.Unitize();
                // This rebuilds v as an in-plane direction built from u and the original v, giving
                // the axes for the placement below.
                v = u * v * u;
                IwVector3d vProjPoint = (IwVector3d)IwGeometryUtilities.PlaneDropPoint(new IwAxis2Placement(vPoint0, u, v), m_vPoint);
                // The line runs from the point along the normal to the face plane, which passes
                // through vPoint1. dSolParam is the parameter of the foot of that perpendicular. A
                // false return skips the face. bStartTan trips an assertion and also skips it.
                if (IwGeometryUtilities.LinePlaneIntersect(m_vPoint, vSurfPose, vPoint1, vSurfPose, out dSolParam, out bStartTan))
                {
                    if (bStartTan)
                    {
                        IwAssert.Fails();
                        return;
                    }
                }
                else return;

                IwVector3d vPlanePoint = m_vPoint + dSolParam * vSurfPose;
                IwVector3d vBCoords;

                // If the foot lies outside the triangle, the nearest point is taken on the edges
                // instead. Each dpv value is a parameter along its edge, scaled by that edge's
                // vector to get the edge point.
                if (IwGeometryUtilities.IsPointInTriangleFast(vPoint0, vPoint1, vPoint2, vPlanePoint, out vBCoords) == false)
                {
                    IwVector3d vW01 = vPoint0 - vPoint1;
                    IwVector3d vW12 = vPoint1 - vPoint2;
                    IwVector3d vW20 = vPoint2 - vPoint0;
                    double dpv01;
                    double dpv12;
                    double dpv20;
                    IwGeometryUtilities.SegmentPointDistance(vPoint0, vPoint1, m_vPoint, out _, out dpv01);
                    IwGeometryUtilities.SegmentPointDistance(vPoint1, vPoint2, m_vPoint, out _, out dpv12);
                    IwGeometryUtilities.SegmentPointDistance(vPoint2, vPoint0, m_vPoint, out _, out dpv20);
                    IwVector3d v01Pt = vPoint0 + (vPoint1 - vPoint0) * dpv01;
                    IwVector3d v12Pt = vPoint1 + (vPoint2 - vPoint1) * dpv12;
                    IwVector3d v20Pt = vPoint2 + (vPoint0 - vPoint2) * dpv20;
                    double d01 = 0.0;
                    double d12 = 0.0;
                    double d20 = 0.0;
                    IwVector3d vDiff = m_vPoint - v01Pt;
                    d01 = vDiff.Length();
                    vDiff = m_vPoint - v12Pt;
                    d12 = vDiff.Length();
                    vDiff = m_vPoint - v20Pt;
                    d20 = vDiff.Length();
                    // Later tests overwrite earlier ones, so ties go to the last match. If d01
                    // equals d12 and both are below d20, v12Pt wins; if all three are equal, v20Pt
                    // wins.
                    if (((d01 <= d12) &&
                         (d01 <= d20)))
                    {
                        vPlanePoint = v01Pt;
                    }
                    if (((d12 <= d01) &&
                         (d12 <= d20)))
                    {
                        vPlanePoint = v12Pt;
                    }
                    if (((d20 <= d12) &&
                         (d20 <= d01)))
                    {
                        vPlanePoint = v20Pt;
                    }
                }

                // The squared distance is measured here, and its square root is stored as the
                // solution value, so solutions sort by true distance.
                double dSolVal = m_vPoint.DistanceBetweenSquared(vPlanePoint);
                // With iShift 0, the point fills slots 0-2 and the face point fills slots 3-5.
                // With iShift 3, the point moves to slots 3-5 and the face point to 0-2, following
                // the argument order.
                int iShift = 0;
                if (m_bSwapOrder)
                {
                    iShift = 3;
                }
                IwSolution solution = new IwSolution();
                solution.m_apObjects[0] = cgcfpPrim;
                solution.m_apObjects[1] = null;
                solution.m_vStart[iShift] = m_vPoint.x;
                solution.m_vStart[iShift + 1] = m_vPoint.y;
                solution.m_vStart[iShift + 2] = m_vPoint.z;
                solution.m_vStart[3 - iShift] = vPlanePoint.x;
                solution.m_vStart[4 - iShift] = vPlanePoint.y;
                solution.m_vStart[5 - iShift] = vPlanePoint.z;
                solution.m_lNumVariables = 6;
                solution.m_lNumObjects = 1;
                solution.m_vStart.m_dSolutionValue = Math.Sqrt(dSolVal);
                m_rGCSolver.AddSortedSolution(solution, IwSortKeyType.BySolutionValue);
            }


            // This flag is set on the shared solver on every call that gets this far, whatever the
            // operation, so the solver holds true afterward.
            this.m_rGCSolver.checkBothSides = true;
            if (m_rGCSolver.m_eSolverOperation == IwSolverOperationType.RayFire)
            {
                IwVector3d vDir = m_rGCSolver.m_cpOptVectors[0];
                // dDot is the dot product of the direction with the offset to the first corner.
                // vProjPoint is the point advanced dDot along the direction.
                IwVector3d vFromPtToTriPt = vPoint0 - m_vPoint;
                // projected point on ray which is closest to first triangle point.
                double dDot = vFromPtToTriPt.x * vDir.x + vFromPtToTriPt.y * vDir.y + vFromPtToTriPt.z * vDir.z;
                IwVector3d vProjPoint = new IwVector3d(m_vPoint + dDot * vDir);

                // The radius rejection only takes effect when checkBothSides is false. Otherwise a
                // distant face still goes on to the full test.
                if (vProjPoint.DistanceBetweenSquared(vPoint0) > cgcfpPrim.RadiusFromFirstPointSquared)
                {
                    if (m_rGCSolver.checkBothSides == false)
                    {
                        return;
                    }
                }

                IwVector3d vPointA = cgcfpPrim.GetPoint(1);
                IwVector3d vPointB = cgcfpPrim.GetPoint(2);
                IwVector3d vTanAB = vPointA - vPoint0;
                IwVector3d v3C = cgcfpPrim.GetPoint(2) - vPoint0;
                // The face normal comes from the product of the two edges out of vPoint0. A zero
                // vector means a degenerate face, which is skipped.
                IwVector3d v4 = vTanAB * v3C;
                if (v4.IsZeroVector())
                {
                    return;
                }
                v4.Unitize();
                double dDistAB = vTanAB.Length();
                double dDistAC = v3C.Length();
                bool bError = false;
                // d6 starts very large so that it still has a value if LinePlaneIntersect throws.
                // The catch turns any exception into bError.
                double d6 = 100000000000000000000.0;
                IwVector3d v5 = new IwVector3d();
                try
                {
                    IwGeometryUtilities.LinePlaneIntersect(m_vPoint, m_rGCSolver.m_cpOptVectors[0], vPoint0, v4, out d6, out bError);
                }
                catch
                {
                    bError = true;
                }

                // A negative d6 places the plane behind the ray start. That case is rejected only
                // when checkBothSides is false.
                if (((bError == true) ||
                     ((d6 < 0.0) && (m_rGCSolver.checkBothSides == false))))
                {
                    return;
                }

                v5 = m_vPoint + m_rGCSolver.m_cpOptVectors[0] * d6;

                IwVector3d vBaryCoord;


                // The plane hit must lie inside the triangle for a solution to be recorded.
                if (IwGeometryUtilities.IsPointInTriangleFast(vPoint0, vPointA, vPointB, v5, out vBaryCoord) == false)
                {
                    return;
                }
                int iShift = 0;
                if (m_bSwapOrder)
                {
                    iShift = 3;
                }
                IwSolution solution = new IwSolution();
                solution.m_apObjects[0] = cgcfpPrim;
                solution.m_apObjects[1] = null;
                solution.m_vStart[iShift] = m_vPoint.x;
                solution.m_vStart[iShift + 1] = m_vPoint.y;
                solution.m_vStart[iShift + 2] = m_vPoint.z;
                solution.m_vStart[3 - iShift] = v5.x;
                solution.m_vStart[4 - iShift] = v5.y;
                solution.m_vStart[5 - iShift] = v5.z;
                solution.m_lNumVariables = 6;
                solution.m_lNumObjects = 1;
                // The value is the absolute ray parameter, so hits ahead of and behind the start
                // at the same parameter magnitude sort together.
                solution.m_vStart.m_dSolutionValue = System.Math.Abs(d6);
                m_rGCSolver.AddSortedSolution(solution, IwSortKeyType.BySolutionValue);
            }
        }
    }
}
