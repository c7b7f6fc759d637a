using System;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Summary of IwPrimitiveCreation.
    /// </summary>
    public class IwPrimitiveCreation
    {
        private Teltazo.SolidsSharp.Brep.IwRegion m_pRegion;

        private int m_lTagID;

        // The GUID of the command that creates the primitive: its faces are tagged with it.
        private Guid m_gTagGUID;

        public IwPrimitiveCreation() { }
        public IwPrimitiveCreation(IwRegion pRegion, int lTagID)
        {
            m_pRegion = pRegion;
            m_lTagID = lTagID;
        }
        public IwPrimitiveCreation(IwRegion pRegion, Guid gTagGUID)
        {
            m_pRegion = pRegion;
            m_gTagGUID = gTagGUID;
        }
        public IwPrimitiveCreation(IwRegion pRegion)
        {
            m_pRegion = pRegion;
        }

        private void NewRegion(IwRegion pRegion)
        {
            ;
        }

        public void CreateByTrimmingSurface(IwSurface surface, IwTArray<IwCurve> trimmingCurves)
        {
            IwTArray<IwCurve> newTrimmingCurves = new IwTArray<IwCurve>();

            // Create a new set of curves from the original set so that they don't get
            // modified when the placement gets applied to the curves.
            foreach (IwCurve curve in trimmingCurves)
            {
                IwCurve pTempCurve;
                curve.Copy(out pTempCurve);
                newTrimmingCurves.Add(pTempCurve);
            }

            IwTArray<IwCurve> aLoopCurves = new IwTArray<IwCurve>();
            IwTArray<IwOrientationType> aOrientTag = new IwTArray<IwOrientationType>();
            IwTArray<int> aSubLoops = new IwTArray<int>();
            IwTArray<IwVector3d> aVertices = new IwTArray<IwVector3d>();

            // The trim boundary is formed at 100 times the brep tolerance. With a tolerance of
            // 1e-6, curve ends up to 1e-4 apart are treated as joined.
            double dPrecision = m_pRegion.Brep.Tolerance * 100.0;
            IwFace.FormCurvesIntoTrimBoundary(newTrimmingCurves, dPrecision, aSubLoops, aLoopCurves, aOrientTag);

            IwBrep pInBrep = m_pRegion.Brep;

            IwRegion pRegion;
            IwShell pShell;
            IwFace pFace;
            // The face is built on the untrimmed surface's natural UV domain, and the orientation
            // tags decide which side of each loop is kept.
            pInBrep.MakeFaceWithCurves(m_pRegion, aSubLoops, aLoopCurves, null, aOrientTag, aVertices, surface, surface.NaturalUVDomain,
                IwOrientationType.SameOrientation, out pRegion, out pShell, out pFace);
        }

        public void CreateBox(double dLength, double dWidth, double dHeight, IwAxis2Placement rRefFrame)
        {
            IwBrep brep = m_pRegion.Brep;

            // Get the local Z Axis and insertion point from the reference frame.
            IwVector3d insertionPoint = rRefFrame.Origin;

            IwShell pShell;
            IwVertex pVertex;

            // Form a vertex at the point we are going to do our topological sweeps.
            brep.MakeShellVertex(this.m_pRegion, insertionPoint, out pShell, out pVertex);

            // Each vector is the box side, scaled from the frame axes. A negative length reverses
            // that side's direction.
            IwVector3d pSweepVect1 = dLength * rRefFrame.XAxis;
            IwVector3d pSweepVect2 = dWidth * rRefFrame.YAxis;
            IwVector3d pSweepVect3 = dHeight * rRefFrame.ZAxis;

            IwTopologySweep pRadialSweep1 = new IwTopologySweep(new IwLinearSweepGeometryCreation(pSweepVect1));
            IwTArray<IwVertex> pVertices = new IwTArray<IwVertex>();
            pVertices.Add(pVertex);

            // The box is built by sweeping a vertex into an edge, then the edge into a face, then
            // the face into a solid. Each step needs the element produced by the step before it.
            pRadialSweep1.DoSweep(brep, m_pRegion, null, null, pVertices, null, null, null);

            IwEdge pEdge1 = pRadialSweep1.GetToHigher(pVertex);
            IwAssert.NotNull(pEdge1);

            IwTopologySweep pRadialSweep2 = new IwTopologySweep(new IwLinearSweepGeometryCreation(pSweepVect2));
            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();
            pEdges.Add(pEdge1);

            pRadialSweep2.DoSweep(brep, m_pRegion, null, pEdges, null, null, null, null);

            IwFace pFace = pRadialSweep2.GetToHigher(pEdge1);
            IwAssert.NotNull(pFace);

            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            faces.Add(pFace);

            IwTopologySweep pRadialSweep3 = new IwTopologySweep(new IwLinearSweepGeometryCreation(pSweepVect3));
            if (m_lTagID > 0)
            {
                // Tag ids of zero or less disable tagging, so only positive ids are applied to the
                // solid.
                pRadialSweep3.SetTagging(true, m_lTagID);
            }
            // Sewing is needed only on the last sweep, which closes the solid.
            pRadialSweep3.SetDoSewing(true);
            pRadialSweep3.DoSweep(brep, m_pRegion, faces, null, null, null, null, null);

            TagFacesWithGUID(brep);
        }

        /// <summary>
        /// Creates a cone (a cylinder when both radii are equal) by revolving its profile from
        /// dStartAngle to dEndAngle about the frame's Z axis. A partial turn is closed by its two
        /// end faces only with bCapEnds. dOffsetDistance offsets the profile's outer curves
        /// (outwards when positive) before the revolution, and bReverseOrientation turns the
        /// faces to point into the solid.
        /// </summary>
        public void CreateCone(double dHeight, double dBaseRadius, double dTopRadius,
            double dStartAngle, double dEndAngle, bool bReverseOrientation, double dOffsetDistance,
            IwAxis2Placement rRefFrame, bool bCapEnds)
        {
            // A height below 1e-12 would place the top centre on the base centre, leaving no axis
            // segment to revolve.
            if (dHeight < 1e-12)
            {
                IwAssert.Fails();
            }
            IwBrep pInBrep = m_pRegion.Brep;
            pInBrep.EditingEnabled = true;

            // Get the z axis and center from the reference frame.
            IwVector3d cvCenter = new IwVector3d(rRefFrame.Origin);
            IwVector3d cvZAxis = new IwVector3d(rRefFrame.ZAxis);

            IwAxis2Placement pPriPlacement = new IwAxis2Placement(rRefFrame);

            // Rotating the frame by the start angle makes its X axis the direction in which the
            // profile is drawn. The revolution therefore starts at dStartAngle.
            pPriPlacement.RotateAboutAxisDegrees(dStartAngle, cvZAxis);

            // Get the Up Axis from pPriPlacement. It also contains the size and position information for the cone.
            IwVector3d cvUpAxis = new IwVector3d(pPriPlacement.XAxis);

            IwVector3d TopCenter = new IwVector3d(cvCenter + dHeight * cvZAxis);
            IwVector3d pt1 = new IwVector3d(cvCenter + dBaseRadius * cvUpAxis);
            IwVector3d pt2 = new IwVector3d(TopCenter + dTopRadius * cvUpAxis);

            IwTArray<IwCurve> pInSweepCurves = new IwTArray<IwCurve>();

            // The length tolerance scales with the size of the coordinates. For points of about
            // 100 it is 1e-12 * (1 + 100 + 100), roughly 2e-10. This keeps distance tests
            // meaningful far from the origin.
            double ILengthTol = 1.0e-12 * (1 + pt2.MaxDimension + pt1.MaxDimension);
            // The slanted side line is required. Zero length here means both radii are zero and
            // the apex coincides with the base.
            if (pt2.DistanceBetween(pt1) > ILengthTol)
            {
                IwCurve pSidePathCurve_int;
                IwCurve.CreateLineSegment(3, false, pt1, pt2, out pSidePathCurve_int);
                pInSweepCurves.Add(pSidePathCurve_int);

            }
            else
            {
                IwAssert.Fails();
            }
            // When the base radius is zero the base disc shrinks to a point and is left out. The
            // profile is then apex, slant and top only.
            if (cvCenter.DistanceBetween(pt1) > ILengthTol)
            {
                IwCurve pPathCurve1_int;
                IwCurve.CreateLineSegment(3, true, cvCenter, pt1, out pPathCurve1_int);
                pInSweepCurves.Add(pPathCurve1_int);
            }

            if (cvCenter.DistanceBetween(TopCenter) > ILengthTol)
            {
                IwCurve pPathCurve2_int;
                IwCurve.CreateLineSegment(3, false, cvCenter, TopCenter, out pPathCurve2_int);
                pInSweepCurves.Add(pPathCurve2_int);
            }
            else
            {
                IwAssert.Fails();
            }

            // When the top radius is zero the top closes to a point, which gives a pointed cone,
            // and this segment is left out.
            if (pt2.DistanceBetween(TopCenter) > ILengthTol)
            {
                IwCurve pSeamCurve_int;
                IwCurve.CreateLineSegment(3, false, pt2, TopCenter, out pSeamCurve_int);
                pInSweepCurves.Add(pSeamCurve_int);
            }

            // A closed profile needs at least three segments: slant, axis and at least one radius
            // line.
            if (pInSweepCurves.Size < 3)
            {
                IwAssert.Fails();
            }

            double dRotationAngle = dEndAngle - dStartAngle;
            bool bFullTurn = false;
            // A sweep counts as a full turn when the span differs from 360 by less than 360 *
            // 1e-12 degrees.
            if (Math.Abs(dRotationAngle - 360.0) < 360 * 1E-12)
            {
                bFullTurn = true;
            }

            // An offset cone is revolved from the offset of its outer profile, the base line, the
            // slant and the top line, which run from the axis round to the axis.
            if (dOffsetDistance != 0.0)
            {
                IwTArray<IwCurve> pOuterCurves = new IwTArray<IwCurve>();
                IwCurve pOuterCurve;
                if (cvCenter.DistanceBetween(pt1) > ILengthTol)
                {
                    IwCurve.CreateLineSegment(3, false, cvCenter, pt1, out pOuterCurve);
                    pOuterCurves.Add(pOuterCurve);
                }
                IwCurve.CreateLineSegment(3, false, pt1, pt2, out pOuterCurve);
                pOuterCurves.Add(pOuterCurve);
                if (pt2.DistanceBetween(TopCenter) > ILengthTol)
                {
                    IwCurve.CreateLineSegment(3, false, pt2, TopCenter, out pOuterCurve);
                    pOuterCurves.Add(pOuterCurve);
                }
                pInSweepCurves = OffsetRevolvedProfile(pOuterCurves, false, cvCenter, cvZAxis, cvZAxis * cvUpAxis, dOffsetDistance);
            }

            // A full turn is swept as an open edge sweep and sewn, because its seam closes on
            // itself. A partial turn sweeps the planar face, which gives capped end faces, unless
            // its ends are to stay open.
            CreateRotationalSweep(pInSweepCurves, cvCenter, cvZAxis, dRotationAngle, 1, !bFullTurn && bCapEnds);

            FinishRevolvedPrimitive(pInBrep, bReverseOrientation);

            pInBrep.EditingEnabled = false;
        }

        /// <summary>
        /// Creates a sphere by revolving a half circle about the frame's Z axis from dStartAngle
        /// to dEndAngle. dBottomAngle and dTopAngle (degrees from the bottom and top poles) cut the
        /// sphere flat at either pole. A partial turn is closed by its two end faces only with
        /// bCapEnds. dOffsetDistance offsets the profile (outwards when positive) before the
        /// revolution, and bReverseOrientation turns the faces to point into the solid.
        /// </summary>
        public void CreateSphere(double dRadius, double dStartAngle, double dEndAngle, double dTopAngle, double dBottomAngle,
            bool bReverseOrientation, double dOffsetDistance, IwAxis2Placement rRefFrame, bool bCapEnds)
        {
            IwBrep pInBrep = m_pRegion.Brep;
            pInBrep.EditingEnabled = true;

            // Get the z axis and center from the reference frame.
            IwVector3d cvCenter = new IwVector3d(rRefFrame.Origin);
            IwVector3d pInZAxis = new IwVector3d(rRefFrame.ZAxis);

            IwAxis2Placement pPriPlacement = new IwAxis2Placement(rRefFrame);

            pPriPlacement.RotateAboutAxisDegrees(dStartAngle, pInZAxis);

            // Get the Up Axis from pPriPlacement. It also contains the size and position information for the sphere.
            IwVector3d pInXAxis = new IwVector3d(pPriPlacement.XAxis);
            IwVector3d yAxis = new IwVector3d(pPriPlacement.YAxis);

            IwVector3d PntUp = new IwVector3d(cvCenter + dRadius * pInZAxis);
            IwVector3d PntDown = new IwVector3d(cvCenter - dRadius * pInZAxis);

            // Create a new plane where the circular path will reside in.
            // The X and Y vectors parallel to this plane will be needed
            // to setup the profile.
            IwAxis2Placement pOper = new IwAxis2Placement(false);
            // Rotate ZAxis by 180 degree in such a way that the normal direction
            // of half-circle can be following -Y, and then spin the half
            // circle by 360 degrees along Z axis to form the sphere.
            pOper.SetCanonical(cvCenter, -pInZAxis, yAxis * pInZAxis);

            // Revolve the half-circle 360 degree around Z axis to form
            // a complete circle.
            IwNurbCircleParam eParam = IwNurbCircleParam.Quadric;
            IwBSplineCurve pPathCurve;
            // Only half a circle is built, from the bottom pole (0 degrees) to the top pole (180
            // degrees), cut short by the bottom and top angles. Revolving it about the axis through
            // the poles produces the sphere surface.
            double dArcStart = dBottomAngle;
            double dArcEnd = 180.0 - dTopAngle;
            if (dArcEnd - dArcStart < 1e-6)
            {
                IwAssert.Fails();
            }
            IwBSplineCurve.CreateCircleSegment(3, pOper, dRadius, dArcStart, dArcEnd, eParam, out pPathCurve);

            // The profile is closed along the axis; where the arc is cut short, a line from its
            // end to the axis sweeps into the flat face there.
            IwVector3d sArcStart, sArcEnd;
            pPathCurve.EvaluatePoint(pPathCurve.NaturalInterval.Min, out sArcStart);
            pPathCurve.EvaluatePoint(pPathCurve.NaturalInterval.Max, out sArcEnd);
            IwVector3d sAxisStart = cvCenter + (sArcStart - cvCenter).Dot(pInZAxis) * pInZAxis;
            IwVector3d sAxisEnd = cvCenter + (sArcEnd - cvCenter).Dot(pInZAxis) * pInZAxis;
            double dLengthTol = 1.0e-12 * (1 + cvCenter.MaxDimension + dRadius);

            IwTArray<IwCurve> pOuterCurves = new IwTArray<IwCurve>();
            IwCurve pLine;
            if (sAxisStart.DistanceBetween(sArcStart) > dLengthTol)
            {
                IwCurve.CreateLineSegment(3, false, sAxisStart, sArcStart, out pLine);
                pOuterCurves.Add(pLine);
            }
            // The arc goes in as its two halves, so that the surface swept from each reaches
            // at most one pole.
            IwBSplineCurve pHalfArc;
            IwBSplineCurve.CreateCircleSegment(3, pOper, dRadius, dArcStart, 0.5 * (dArcStart + dArcEnd), eParam, out pHalfArc);
            pOuterCurves.Add(pHalfArc);
            IwBSplineCurve.CreateCircleSegment(3, pOper, dRadius, 0.5 * (dArcStart + dArcEnd), dArcEnd, eParam, out pHalfArc);
            pOuterCurves.Add(pHalfArc);
            if (sArcEnd.DistanceBetween(sAxisEnd) > dLengthTol)
            {
                IwCurve.CreateLineSegment(3, false, sArcEnd, sAxisEnd, out pLine);
                pOuterCurves.Add(pLine);
            }

            IwTArray<IwCurve> pCurves;
            if (dOffsetDistance != 0.0)
            {
                pCurves = OffsetRevolvedProfile(pOuterCurves, false, cvCenter, pInZAxis, pInZAxis * pInXAxis, dOffsetDistance);
            }
            else
            {
                pCurves = new IwTArray<IwCurve>(pOuterCurves);
                IwCurve.CreateLineSegment(3, false, sAxisEnd, sAxisStart, out pLine);
                pCurves.Add(pLine);
            }

            // Try to determine how much to sweep by and how many repeticitions.
            double pSweepAngleTol = 360.0 * 1e-12;

            double dRotationAngle = dEndAngle - dStartAngle;
            bool bFullTurn = false;
            if (Math.Abs(dRotationAngle - 360.0) < pSweepAngleTol)
            {
                bFullTurn = true;
            }

            CreateRotationalSweep(pCurves, cvCenter, pInZAxis, dRotationAngle, 1, !bFullTurn && bCapEnds);

            FinishRevolvedPrimitive(pInBrep, bReverseOrientation);

            pInBrep.EditingEnabled = false;
        }

        /// <summary>
        /// Method to create a torus.
        /// </summary>
        /// <param name="dMajorRadius">The major radius.</param>
        /// <param name="dMinorRadius">The minor radius.</param>
        /// <param name="dStartAngle">The major start angle.</param>
        /// <param name="dEndAngle">The major end angle.</param>
        /// <param name="dMinorStartAngle">The minor start angle: where the cross-section begins.</param>
        /// <param name="dMinorEndAngle">The minor end angle. A partial cross-section is closed by
        /// two lines through the centre of the minor circle.</param>
        /// <param name="bReverseOrientation">If true, the faces point into the solid.</param>
        /// <param name="dOffsetDistance">Offset of the cross-section (outwards when positive).</param>
        /// <param name="rRefFrame">The reference frame.</param>
        /// <param name="bOpenEnds">If true, the torus will be swept as a tube.</param>
        public void CreateTorus(double dMajorRadius, double dMinorRadius, double dStartAngle,
            double dEndAngle, double dMinorStartAngle, double dMinorEndAngle, bool bReverseOrientation,
            double dOffsetDistance, IwAxis2Placement rRefFrame, bool bOpenEnds)
        {
            IwBrep pInBrep = m_pRegion.Brep;
            pInBrep.EditingEnabled = true;

            // Get the z axis and center from the reference frame.
            IwVector3d cvZAxis = rRefFrame.ZAxis;
            IwVector3d cvCenter = rRefFrame.Origin;

            // Get the major start angle from the reference.
            IwAxis2Placement pPriPlacement = new IwAxis2Placement(rRefFrame);
            pPriPlacement.RotateAboutAxisDegrees(dStartAngle, cvZAxis);

            // Get the Up Axis from pPriPlacement. It also contains the size and position
            // information for the torus.
            IwVector3d cvXAxis = pPriPlacement.XAxis;
            IwVector3d cvYAxis = pPriPlacement.YAxis;

            // The centre of the minor circle sits at the major radius along the rotated X axis,
            // which is the start angle of the sweep.
            IwVector3d pCircleCenter = cvCenter + dMajorRadius * cvXAxis;

            IwTArray<IwCurve> pCurves = new IwTArray<IwCurve>();

            // Create a new plane where the circular path will reside in.
            // The X and Y vectors parallel to this plane will be needed
            // to setup the profile.
            IwAxis2Placement pOper = new IwAxis2Placement(false);
            // Building the profile's X axis as -Y cross Z avoids crossing nearly anti-parallel
            // vectors. The profile circle lies in the plane spanned by the radial direction and
            // the axis.
            IwVector3d pCurveXAxis = -cvYAxis * cvZAxis;

            pCurveXAxis.Unitize();
            cvZAxis.Unitize();
            // Create the revolution path. The placement associated
            // with this path will then be used to place the elliptical
            // profile.
            pOper.SetCanonical(pCircleCenter, -cvZAxis, pCurveXAxis);

            // Cross product with close to anti-parallel vector won't
            // come up with a good vector. Therefore, the x axis of
            // pOper is constructed special to avoid the problem.

            // Revolve the half-circle 360 degree around Z axis to form
            // a complete circle.
            IwNurbCircleParam eParam = IwNurbCircleParam.Quadric;
            IwBSplineCurve pPriPathCurve;
            double fSweepAngleTol = 360.0 * 1e-12;
            if (Math.Abs(dMinorEndAngle - dMinorStartAngle - 360.0) < fSweepAngleTol)
            {
                // A full cross-section is made of two half circles, so that each edge of the
                // profile has two distinct vertices.
                IwBSplineCurve.CreateCircleSegment(3, pOper, dMinorRadius, dMinorStartAngle, dMinorStartAngle + 180.0, eParam, out pPriPathCurve);
                pCurves.Add(pPriPathCurve);
                IwBSplineCurve.CreateCircleSegment(3, pOper, dMinorRadius, dMinorStartAngle + 180.0, dMinorEndAngle, eParam, out pPriPathCurve);
                pCurves.Add(pPriPathCurve);
            }
            else
            {
                IwBSplineCurve.CreateCircleSegment(3, pOper, dMinorRadius, dMinorStartAngle, dMinorEndAngle, eParam, out pPriPathCurve);
                pCurves.Add(pPriPathCurve);
                IwVector3d sArcStart, sArcEnd;
                pPriPathCurve.EvaluatePoint(pPriPathCurve.NaturalInterval.Min, out sArcStart);
                pPriPathCurve.EvaluatePoint(pPriPathCurve.NaturalInterval.Max, out sArcEnd);
                IwCurve pLine;
                IwCurve.CreateLineSegment(3, false, sArcEnd, pCircleCenter, out pLine);
                pCurves.Add(pLine);
                IwCurve.CreateLineSegment(3, false, pCircleCenter, sArcStart, out pLine);
                pCurves.Add(pLine);
            }

            if (dOffsetDistance != 0.0)
            {
                pCurves = OffsetRevolvedProfile(pCurves, true, cvCenter, cvZAxis, cvZAxis * cvXAxis, dOffsetDistance);
            }

            // Try to determine how much sewwp by and how many repeticitions.
            double dRotationAngle = dEndAngle - dStartAngle;
            bool bFullTurn = false;
            if (Math.Abs(dRotationAngle - 360.0) < fSweepAngleTol)
            {
                bFullTurn = true;
            }

            // With bOpenEnds a partial torus is swept from the edges of its cross-section alone,
            // as a tube without end faces.
            CreateRotationalSweep(pCurves, cvCenter, cvZAxis, dRotationAngle, 1, !bFullTurn && !bOpenEnds);

            FinishRevolvedPrimitive(pInBrep, bReverseOrientation);

            pInBrep.EditingEnabled = false;
        }

        public void CreateTorus(double dMajorRadius, double dMinorRadius,
            double dStartAngle, double dEndAngle, IwAxis2Placement rRefFrame)
        {
            CreateTorus(dMajorRadius, dMinorRadius, dStartAngle, dEndAngle, 0.0, 360.0, false, 0.0, rRefFrame, false);
        }

        /// <summary>
        /// The profile of an offset solid of revolution: crOuterCurves, a chain that runs from the
        /// axis round to the axis (or, with bClosed, a loop away from the axis), offset in its plane
        /// by dOffsetDistance (outwards, away from the region the chain bounds, when positive) with
        /// the corners extended. An open chain is closed along the axis.
        /// </summary>
        private IwTArray<IwCurve> OffsetRevolvedProfile(IwTArray<IwCurve> crOuterCurves, bool bClosed,
            IwVector3d crAxisPoint, IwVector3d crAxis, IwVector3d crPlaneNormal, double dOffsetDistance)
        {
            double dTolerance = m_pRegion.Brep.Tolerance;
            IwTArray<IwCurve> aNURBS = new IwTArray<IwCurve>();
            IwTArray<IwVector3d> aLoopPoints = new IwTArray<IwVector3d>();
            for (int i = 0; i < crOuterCurves.Size; i++)
            {
                IwCurve pCurve = crOuterCurves[i];
                aNURBS.Add(pCurve.GetNURBS(false));
                IwExtent1d sInterval = pCurve.NaturalInterval;
                for (int j = 0; j < 8; j++)
                {
                    IwVector3d sPoint;
                    pCurve.EvaluatePoint(sInterval.Evaluate(j / 8.0), out sPoint);
                    aLoopPoints.Add(sPoint);
                }
            }

            // The chain's ends projected onto the axis close the loop (open chain).
            IwVector3d sFirst, sLast;
            aNURBS[0].EvaluatePoint(aNURBS[0].NaturalInterval.Min, out sFirst);
            aNURBS[aNURBS.Size - 1].EvaluatePoint(aNURBS[aNURBS.Size - 1].NaturalInterval.Max, out sLast);
            aLoopPoints.Add(sLast);
            if (!bClosed)
            {
                aLoopPoints.Add(crAxisPoint + (sLast - crAxisPoint).Dot(crAxis) * crAxis);
                aLoopPoints.Add(crAxisPoint + (sFirst - crAxisPoint).Dot(crAxis) * crAxis);
            }

            // Side 1 of the offset lies outside a loop that turns clockwise about the plane normal.
            double dTurn = 0.0;
            for (int i = 0; i < aLoopPoints.Size; i++)
            {
                dTurn += (aLoopPoints[i] * aLoopPoints[(i + 1) % aLoopPoints.Size]).Dot(crPlaneNormal);
            }
            int lOutside = dTurn < 0.0 ? 1 : 2;

            IwTArray<IwCompositeCurve> aComposites = new IwTArray<IwCompositeCurve>();
            aComposites.Add(new IwCompositeCurve(3, aNURBS, bClosed, null, null));
            IwTArray<int> aDirections = new IwTArray<int>();
            aDirections.Add(dOffsetDistance > 0.0 ? lOutside : 3 - lOutside);
            IwTArray<IwBSplineCurve> aOffsets = new IwTArray<IwBSplineCurve>();
            IwCompositeCurve.CreateOffsetsOfManyCurves(aComposites, aDirections, dTolerance, crPlaneNormal,
                IwOffsetCornerType.LinearExtension, true, Math.Abs(dOffsetDistance), aOffsets);

            IwTArray<IwCurve> aProfile = new IwTArray<IwCurve>();
            for (int i = 0; i < aOffsets.Size; i++)
            {
                aProfile.Add(aOffsets[i]);
            }
            if (!bClosed && aOffsets.Size > 0)
            {
                // end -> its foot on the axis -> the start's foot -> start
                aOffsets[0].EvaluatePoint(aOffsets[0].NaturalInterval.Min, out sFirst);
                aOffsets[aOffsets.Size - 1].EvaluatePoint(aOffsets[aOffsets.Size - 1].NaturalInterval.Max, out sLast);
                IwVector3d[] aClosing = {
                    sLast,
                    crAxisPoint + (sLast - crAxisPoint).Dot(crAxis) * crAxis,
                    crAxisPoint + (sFirst - crAxisPoint).Dot(crAxis) * crAxis,
                    sFirst };
                for (int i = 0; i < 3; i++)
                {
                    if (aClosing[i].DistanceBetween(aClosing[i + 1]) > dTolerance)
                    {
                        IwCurve pLine;
                        IwCurve.CreateLineSegment(3, false, aClosing[i], aClosing[i + 1], out pLine);
                        aProfile.Add(pLine);
                    }
                }
            }
            return aProfile;
        }

        /// <summary>
        /// The steps after a cone, sphere or torus is swept: with bReverseOrientation the faces
        /// are turned to point into the solid, and the faces are tagged with the creating
        /// command's GUID. They work on the brep the primitive was made in: the sweep may have
        /// taken the region of an open primitive out of it.
        /// </summary>
        private void FinishRevolvedPrimitive(IwBrep pBrep, bool bReverseOrientation)
        {
            if (bReverseOrientation)
            {
                IwTArray<IwFace> aFaces = new IwTArray<IwFace>();
                pBrep.GetFaces(aFaces);
                pBrep.FlipFacesOrientation(aFaces);
            }
            TagFacesWithGUID(pBrep);
        }

        // Tags each face with the GUID of the command that creates the primitive (the tag's
        // ordinal is the face's 1-based index); the app finds a face's command by this tag.
        private void TagFacesWithGUID(IwBrep brep)
        {
            if (m_gTagGUID == Guid.Empty)
            {
                return;
            }
            IwTArray<IwFace> aFaces = new IwTArray<IwFace>();
            brep.GetFaces(aFaces);
            for (int i = 0; i < aFaces.Size; i++)
            {
                if (aFaces[i].FindAttribute(IwTagAttribute.TagEdgeIdentifier) == null)
                {
                    aFaces[i].AddAttribute(new IwTagAttribute(IwTagAttribute.TypeTag.CreatedBy, m_gTagGUID, i + 1));
                }
            }
        }

        public void CreateLinearSweep(IwTArray<IwCurve> cr3DCurves, IwVector3d crSweepVect, double dSweepDist, int nRepetitions, bool bCapEnds)
        {
            if (bCapEnds)
            {
                if (nRepetitions != 1)
                {
                    IwAssert.Fails();
                }
            }

            IwBrep brep = this.m_pRegion.Brep;

            brep.EditingEnabled = true;

            double tolerance = brep.Tolerance;

            // Don't modify input array of curves, will need to use latter.
            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();

            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();

            // A successful planar face means the edges are read back from the face. Splits made
            // while the face was formed can change the number of edges compared with the input
            // curves.
            if (brep.CreatePlanarFacesWith3DCurves(this.m_pRegion, cr3DCurves, tolerance, pFaces) == IwStatus.IW_SUCCESS)
            {
                IwTArray<IwEdge> pTempEdges = new IwTArray<IwEdge>();

                for (int iIndex = 0; iIndex < pFaces.Size; ++iIndex)
                {
                    // We retrieve all the edges of the newly created face, because we need them for
                    // the sweep that will follow. At this point, we have a face having the wires in
                    // `pCurves' as boundaries. However, if boundaries would have been intersecting
                    // the face, then splits would have occurred and, as a result, number of wires
                    // could have been different than `pCurves->n_elements()'.
                    pFaces[iIndex].GetEdges(pTempEdges);

                    int unused = pEdges.Append(pTempEdges);
                }
            }
            else
            {
                // Store edges.
                for (int iIndex = 0; iIndex < cr3DCurves.Size; ++iIndex)
                {
                    IwCurve pCurve = cr3DCurves[iIndex];

                    IwEdge pEdge;
                    brep.CreateWireEdgeFromCurve(pCurve, pCurve.NaturalInterval, out pEdge);

                    pEdges.Add(pEdge);
                }

                // Here the fallback edges come from the curves themselves, with no face, so
                // capping is turned off below.
                pFaces.SetSize(0);
            }

            if (pFaces.Size != 0)
            {
                // If a planar face could be formed with the curves defining rWire (which is
                // usually the case), then it only makes sense to cap the solid we are
                // creating via the sweep. We will simply use the same planar face, after
                // sweeping it along the same axis.

                pEdges.ReSet();

                IwTArray<IwEdge> pTempEdges = new IwTArray<IwEdge>();

                for (int iIndex = 0; iIndex < pFaces.Size; ++iIndex)
                {
                    IwFace pFace = pFaces[iIndex];

                    // We retrieve all the edges of the newly created face, because we need them for
                    // the sweep that will follow. At this point, we have a face having the wires in
                    // `pCurves' as boundaries. However, if boundaries would have been intersecting
                    // the face, then splits would have occurred and, as a result, number of wires
                    // could have been different than `pCurves->n_elements()'.
                    pFace.GetEdges(pTempEdges);

                    int unused = pEdges.Append(pTempEdges);
                }
            }
            else
            {
                // Capping end not supported.
                bCapEnds = false;
            }

            IwTopologySweep pLinearSweep = new IwTopologySweep(
            new IwLinearSweepGeometryCreation(dSweepDist * crSweepVect));

            if (this.m_lTagID > 0)
            {
                pLinearSweep.SetTagging(true, this.m_lTagID);
            }

            if (bCapEnds)
            {
                // Right places for sewing of a linear sweep.
                // 1. along the sweeping edge.
                // 2. Normal to the face used for linear sweep.
                //
                // After a linear sweep, we need only sewing concerned with normal to the
                // face used for linear sweep.
                //
                // Set sewed brep as a output of topologyswep

                pLinearSweep.SetRepetitions(nRepetitions);

                // The capped sweep sweeps the faces without sewing internally. A separate IwSew
                // pass over the whole brep then joins the caps to the sides.
                pLinearSweep.SetDoSewing(false);

                pLinearSweep.DoSweep(brep, this.m_pRegion, pFaces, null, null, null, null, null);

                IwSewCallBack pCallback = new IwSewCallBack();

                IwSew pSew = new IwSew(pCallback, tolerance, true, false);
                pSew.m_bFastEdgeCompare = true;
                pSew.m_bSplitEdgesWithVertices = false;
                pSew.m_bDoRegionNesting = true;

                int nWEdgesFoundByTopology;
                int nUnmatchedEdges;
                double dAdaptiveToleranceMin;
                double dAdaptiveToleranceMax;

                ParallelOptions poParallelOptionsMultiCPU = new ParallelOptions();
                // Sewing may use every logical processor.
                poParallelOptionsMultiCPU.MaxDegreeOfParallelism = System.Environment.ProcessorCount;

                pSew.DoSewing(brep, poParallelOptionsMultiCPU, null, null, out nWEdgesFoundByTopology, out nUnmatchedEdges,
                    out dAdaptiveToleranceMin, out dAdaptiveToleranceMax, false);
            }
            else
            {
                pLinearSweep.SetRepetitions(nRepetitions);

                pLinearSweep.DoSweep(brep, this.m_pRegion, null, pEdges, null, null, null, null);

                // Take off face used for linear sweep since it's useless as a sheet body.
                // Returned status from this function said that faces were not sewed.
                for (int iIndex = 0; iIndex < pFaces.Size; ++iIndex)
                {
                    // In the open case only the side walls are wanted, so the profile faces are
                    // removed after the sweep.
                    brep.DeleteFace(pFaces[iIndex]);
                }
            }

            brep.EditingEnabled = false;
        }

        public void CreateLinearSweep(IwTArray<IwFace> aFaces, IwVector3d crSweepVect, double dSweepDist, int nRepetitions, bool bCapEnds)
        {
            if (bCapEnds)
            {
                if (nRepetitions != 1)
                {
                    IwAssert.Fails();
                }
            }

            // The faces are provided as the boundary of the sweep.
            if (aFaces.Size == 0)
            {
                IwAssert.Fails();
            }

            IwFace pFirstFace = aFaces[0];

            // This sheet body should contain at least one face.
            IwBrep pInBrep = this.m_pRegion.Brep;

            pInBrep.EditingEnabled = true;

            double dTolerance = pInBrep.Tolerance;

            IwTopologySweep pLinearSweep = new IwTopologySweep(
            new IwLinearSweepGeometryCreation(dSweepDist * crSweepVect));

            if (this.m_lTagID > 0)
            {
                pLinearSweep.SetTagging(true, this.m_lTagID);
            }

            if (bCapEnds)
            {
                // Right places for sewing of a linear sweep.
                // 1. along the sweeping edge.
                // 2. Normal to the face used for linear sweep.
                //
                // After a linear sweep, we need only sewing concerned with normal to the
                // face used for linear sweep.
                //
                // Set sewwed brep as a output of topologyswep

                pLinearSweep.SetRepetitions(nRepetitions);

                pLinearSweep.SetDoSewing(false);

                pLinearSweep.DoSweep(pInBrep, this.m_pRegion, aFaces, null, null, null, null, null);

                // Perform the gluing.
                IwSewCallBack pCallback = new IwSewCallBack();

                IwSew pSew = new IwSew(pCallback, dTolerance, true, false);
                pSew.m_bFastEdgeCompare = true;
                pSew.m_bSplitEdgesWithVertices = false;
                pSew.m_bDoRegionNesting = true;

                int nWEdgesFoundByTopology;
                int nUnmatchedEdges;
                double dAdaptiveToleranceMin;
                double dAdaptiveToleranceMax;

                ParallelOptions poParallelOptionsMultiCPU = new ParallelOptions();
                poParallelOptionsMultiCPU.MaxDegreeOfParallelism = System.Environment.ProcessorCount;

                pSew.DoSewing(pInBrep, poParallelOptionsMultiCPU, null, null, out nWEdgesFoundByTopology, out nUnmatchedEdges,
                    out dAdaptiveToleranceMin, out dAdaptiveToleranceMax, false);
            }
            else
            {
                IwTArray<IwEdge> erEdges = new IwTArray<IwEdge>();

                // The open sweep takes only the edges of aFaces. Other geometry in the brep is
                // left alone.
                IwTArray<IwEdge> pTempEdges = new IwTArray<IwEdge>();
                for (int iIndex = 0; iIndex < aFaces.Size; ++iIndex)
                {
                    aFaces[iIndex].GetEdges(pTempEdges);
                    int unused = erEdges.Append(pTempEdges);
                }

                pLinearSweep.SetRepetitions(nRepetitions);

                pLinearSweep.DoSweep(pInBrep, this.m_pRegion, null, erEdges, null, null, null, null);

                for (int iIndex = 0; iIndex < aFaces.Size; ++iIndex)
                {
                    pInBrep.DeleteFace(aFaces[iIndex]);
                }
            }

            pInBrep.EditingEnabled = false;
        }

        public void CreateRotationalSweep(IwTArray<IwCurve> r3DCurves, IwVector3d crRotAxisBasePt, IwVector3d crRotAxisDir,
            double dRotAngle, int nRepetitions, bool bCapEnds)
        {
            // Repetitions are only allowed with open sweeps. A capped sweep must turn exactly
            // once.
            if (bCapEnds)
            {
                if (nRepetitions != 1)
                {
                    IwAssert.Fails();
                }
            }

            IwBrep brep = this.m_pRegion.Brep;

            double dTolerance = brep.Tolerance;

            brep.EditingEnabled = true;

            // Don't modify input array of curves, will need to use latter.
            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();

            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();

            // If the curves do not bound a planar region, the profile falls back to wire edges
            // with no face. pFaces is emptied so the later checks treat the input as an open
            // profile. An uncapped sweep sweeps the curves themselves as wire edges (the planar
            // face would join smoothly meeting curves into one edge); its face is still made, for
            // the axis check below, and deleted after the sweep.
            bool bPlanarFaces = brep.CreatePlanarFacesWith3DCurves(this.m_pRegion, r3DCurves, dTolerance, pFaces) == IwStatus.IW_SUCCESS;
            if (!bCapEnds || !bPlanarFaces)
            {
                // Store edges.
                for (int iIndex = 0; iIndex < r3DCurves.Size; ++iIndex)
                {
                    IwCurve pCurve = r3DCurves[iIndex];

                    IwEdge pEdge;
                    brep.CreateWireEdgeFromCurve(pCurve, pCurve.NaturalInterval, out pEdge);

                    pEdges.Add(pEdge);
                }

                if (!bPlanarFaces)
                    pFaces.SetSize(0);
            }

            IwFace pStartFace = null;

            if (pFaces.Size != 0)
            {
                // If a planar face could be formed with the curves defining rWire (which is
                // usually the case), then it only makes sense to cap the solid we are
                // creating via the sweep. We will simply use the same planar face, after
                // sweeping it along the same axis.

                pStartFace = pFaces[0];

                IwTArray<IwEdge> pTempEdges = new IwTArray<IwEdge>();

                for (int iIndex = 0; iIndex < pFaces.Size; ++iIndex)
                {
                    IwFace pFace = pFaces[iIndex];

                    // We retrieve all the edges of the newly created face, because we need them for
                    // the sweep that will follow. At this point, we have a face having the wires in
                    // `pCurves' as boundaries. However, if boundaries would have been intersecting
                    // the face, then splits would have occurred and, as a result, number of wires
                    // could have been different than `pCurves->n_elements()'.
                    pFace.GetEdges(pTempEdges);

                    // An uncapped sweep sweeps the wire edges stored above instead.
                    if (bCapEnds)
                        pEdges.Append(pTempEdges);
                }
            }

            if (pStartFace != null)
            {
                // On the axis of revolution, delete the portion of the revolution that would
                // extend inside of the profile. It is not correct to extend revolved edges
                // inside the profile.

                // Only those edges which lie outside the bounds of the profile will survive.
                IwExtent3d cEx;
                cEx = default(IwExtent3d);
                // The bounding sphere of the profile face determines how long the axis line must
                // be. The line runs 2 * radius either side of the point on the axis nearest the
                // sphere centre, so it always spans the whole face. For example, with radius 5 the
                // line is 20 long.
                pStartFace.CalculateBoundingBox(ref cEx);

                IwVector3d cOpCenter;
                cOpCenter = default(IwVector3d);
                double dRadiusOut;

                cEx.ComputeSphereBound(out cOpCenter, out dRadiusOut);

                // Create a line along the axis of revolution to use as a pass-through curve
                // to split edges along the axis of rotation.
                double dParam;

                // IwVector3d is assigned here and then unitized. Whether this modifies the
                // caller's crRotAxisDir depends on IwVector3d being a value type.
                IwVector3d cRotAxisDir = crRotAxisDir;
                cRotAxisDir.Unitize();

                // dParam is the parameter of the foot of the perpendicular from the sphere centre
                // to the axis. Because the direction was unitized, dParam is also a distance along
                // the axis.
                IwGeometryUtilities.LineClosestPoint(crRotAxisBasePt, cRotAxisDir, cOpCenter, out dParam);

                IwVector3d cProjPt = crRotAxisBasePt + dParam * cRotAxisDir;

                IwVector3d cLnPt1 = cProjPt - 2.0 * dRadiusOut * cRotAxisDir;
                IwVector3d cLnPt2 = cProjPt + 2.0 * dRadiusOut * cRotAxisDir;

                IwCurve pLine;
                IwCurve.CreateLineSegment(3, true, cLnPt1, cLnPt2, out pLine);

                IwAssert.NotNull(pLine);

                //Initialize Classification of Curve Helper
                IwCurveClass pHelper = new IwCurveClass(pLine, pLine.NaturalInterval, null, pStartFace.Tolerance);

                // Classify the above wire to see if the line lies completely internal
                // to the face. If so, the whole face falls inside rev axis - discard
                // the sweeped profile.
                pStartFace.CurveOnClassify(true, pHelper);

                // If any piece of the axis line has its midpoint classified as inside the face,
                // the axis passes through the profile. A revolution would then self-intersect, so
                // the face is removed and the call fails.
                for (int iIndex = 0; iIndex < pHelper.Size; ++iIndex)
                {
                    if (pHelper[iIndex].MidPointClass.PointClass == IwPointClassType.Face)
                    {
                        // Delete the face.
                        IwTopologyIntersector pHelper1 = new IwTopologyIntersector();

                        IwTArray<IwFace> pStartFaceArray = new IwTArray<IwFace>();
                        pStartFaceArray.Add(pStartFace);

                        pHelper1.DeleteFaces(pStartFaceArray, false);
                        // The face's edges and vertices went with it; an uncapped sweep's wire
                        // edges and their vertices go too, and nothing is left to sweep.
                        if (!bCapEnds)
                        {
                            IwTArray<IwVertex> pWireVertices = brep.GetVerticesOfEdges(pEdges);
                            foreach (IwEdge pEdge in pEdges)
                                brep.DeleteEdge(pEdge);
                            foreach (IwVertex pVertex in pWireVertices)
                                brep.DeleteVertex(pVertex);
                        }
                        pEdges.SetSize(0);
                        pFaces.SetSize(0);
                        IwAssert.Fails();
                    }
                }
            }
            else
            {
                // Capping not supported.
                bCapEnds = false;
            }

            // The sweep geometry receives the original, non-unitized axis direction. The angle is
            // in degrees, as passed in by CreateCone, CreateSphere and CreateTorus.
            IwTopologySweep pRotationalSweep = new IwTopologySweep(
            new IwRotationalSweepGeometry(crRotAxisBasePt, crRotAxisDir, dRotAngle, dTolerance));

            if (this.m_lTagID > 0)
            {
                pRotationalSweep.SetTagging(true, this.m_lTagID);
            }

            // With capping, the planar face itself is swept, which yields a closed solid whose end
            // faces are copies of the profile. The callers only request capping for a full 360
            // degree turn.
            if (bCapEnds)
            {
                // finish the tube
                pRotationalSweep.SetRepetitions(nRepetitions);

                // The side faces and the caps are made apart; the sweep sews them into the solid.
                pRotationalSweep.SetDoSewing(true);

                pRotationalSweep.DoSweep(brep, this.m_pRegion, pFaces, null, null, null, null, null);
            }
            else
            {
                pRotationalSweep.SetRepetitions(nRepetitions);

                // The edge-only sweep does not sew internally. It is sewn afterwards by IwSew with
                // a callback built from this sweep.
                pRotationalSweep.SetDoSewing(false);

                pRotationalSweep.DoSweep(brep, this.m_pRegion, null, pEdges, null, null, null, null);

                // Take off face used for the sweep since it's useless as a sheet body.
                IwTopologyIntersector pDeleteFaces = new IwTopologyIntersector();
                // The planar profile face served only for the axis check. In an open sweep it
                // would remain as a loose face, so it is removed.
                pDeleteFaces.DeleteFaces(pFaces, false);

                // This callback is bound to the sweep object and receives the sweep's data for the
                // sew pass.
                IwSewCallBack pCallback = new IwSweepSewCallBack(pRotationalSweep);

                IwSew pSew = new IwSew(pCallback, brep.Tolerance, true, false);

                int nWEdgesFoundByTopology;
                int nUnmatchedEdges;
                double dAdaptiveToleranceMin;
                double dAdaptiveToleranceMax;

                ParallelOptions poParallelOptionsMultiCPU = new ParallelOptions();
                poParallelOptionsMultiCPU.MaxDegreeOfParallelism = System.Environment.ProcessorCount;

                pSew.DoSewing(brep, poParallelOptionsMultiCPU, null, null, out nWEdgesFoundByTopology, out nUnmatchedEdges,
                    out dAdaptiveToleranceMin, out dAdaptiveToleranceMax, false);
            }

            brep.EditingEnabled = false;
        }

        public void CreateCurveSweep(
            IwTArray<IwCurve> r3DCurves,
            IwBSplineCurve pPathCurve,
            IwBSplineCurve pScaleReference,
            IwBSplineCurve pScaleCurve,
            double dApproximationTolerance,
            bool bCapEnds,
            bool bTranslationalSweep,
            bool bMoveProfileCenterToPath,
            bool bOrientProfilePurpendicularToPath,
            IwTArray<IwFace> rStartFaces,
            IwTArray<IwFace> rSideFaces,
            IwTArray<IwFace> rEndFaces
        )
        {
            IwAssert.Fails(); // Currently we redirect to CreateCurveSweepFromFaces so this method should never be called.

            rStartFaces.ReSet();
            rEndFaces.ReSet();
            rSideFaces.ReSet();

            IwBrep pInBrep = m_pRegion.Brep;
            double dTolerance = pInBrep.Tolerance;

            pInBrep.EditingEnabled = true;

            // Creation of Path - Start.
            IwBrep pPathBrep = new IwBrep();
            pPathBrep.SetTolerance(dApproximationTolerance);
            pPathBrep.EditingEnabled = true;

            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();
            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();

            IwStatus iwRet = pPathBrep.CreatePlanarFacesWith3DCurves(pPathBrep.InfiniteRegion, r3DCurves, dTolerance, pFaces);

            if (iwRet != IwStatus.IW_SUCCESS)
            {
                for (int iIndex = 0; iIndex < r3DCurves.Size; ++iIndex)
                {
                    IwCurve pCurve = r3DCurves[iIndex];

                    IwEdge pEdge;
                    pPathBrep.CreateWireEdgeFromCurve(pCurve, pCurve.NaturalInterval, out pEdge);

                    pEdges.Add(pEdge);
                }

                pFaces.SetSize(0);
            }

            if (pFaces.Size != 0)
            {
                // These edges will be used as the sweeping path.
                pFaces[0].GetEdges(pEdges);

                pFaces.SetSize(0);
            }
            else
            {
                // Capping face not supported.
                bCapEnds = false;
            }

            this.CreateCurveSweepFromFaces(pFaces, pEdges, pPathCurve, pScaleReference, pScaleCurve,
                dApproximationTolerance, bTranslationalSweep, bMoveProfileCenterToPath,
                bOrientProfilePurpendicularToPath, rSideFaces);

            if (bCapEnds)
            {
                // Get the face out of the rSideFaces.
                IwTArray<IwCurve> aUVLine1 = new IwTArray<IwCurve>();
                IwTArray<IwCurve> aUVLine2 = new IwTArray<IwCurve>();

                for (int iIndex = 0; iIndex < rSideFaces.Size; ++iIndex)
                {
                    //findout the iso-parametric line
                    IwSurface pSur = rSideFaces[iIndex].Surface;
                    IwCurve pCurve;

                    IwExtent2d pUVDomain = pSur.NaturalUVDomain;

                    if (bTranslationalSweep)
                    {
                        pSur.CreateIsoParametricCurve(IwSrfParamType.VDirection, pUVDomain.Min.y, dApproximationTolerance / 10, out pCurve);
                    }
                    else
                    {
                        pSur.CreateIsoParametricCurve(IwSrfParamType.UDirection, pUVDomain.Min.x, dApproximationTolerance / 10, out pCurve);
                    }
                    aUVLine1.Add(pCurve);

                    if (bTranslationalSweep)
                    {
                        pSur.CreateIsoParametricCurve(IwSrfParamType.VDirection, pUVDomain.Max.y, dApproximationTolerance / 10, out pCurve);
                    }
                    else
                    {
                        pSur.CreateIsoParametricCurve(IwSrfParamType.UDirection, pUVDomain.Max.x, dApproximationTolerance / 10, out pCurve);
                    }
                    aUVLine2.Add(pCurve);
                }

                iwRet = pInBrep.CreatePlanarFacesWith3DCurves(this.m_pRegion, aUVLine1, dApproximationTolerance, rStartFaces);

                iwRet = pInBrep.CreatePlanarFacesWith3DCurves(this.m_pRegion, aUVLine2, dApproximationTolerance, rEndFaces);

                int unused, unused2;
                double dToMin, dToMax;

                pInBrep.SewFaces(dApproximationTolerance, out unused, out unused2, out dToMin, out dToMax);
            }

            if (this.m_lTagID != 0)
            {
                pInBrep.TagBrepOrdinally(this.m_lTagID);
            }
        }

        public void CreateCurveSweepFromFaces(
            IwTArray<IwFace> rFaces,
            IwTArray<IwEdge> rEdges,
            IwBSplineCurve pPathCurve,
            IwBSplineCurve pScaleReference,
            IwBSplineCurve pScaleCurve,
            double dApproximationTolerance,
            bool bTranslationalSweep,
            bool bMoveProfileCenterToPath,
            bool bOrientProfilePurpendicularToPath,
            IwTArray<IwFace> rNewFaces
        )
        {
            IwAssert.Fails();
            // Do not support nested, just ignor all nest profile and first screen outer and deal as with
            // no nested profile.
            // Sweep an wire along another edge. All wires and faces must lie within
            // the same plane. Wires may not span surfaces.

            rNewFaces.ReSet();

            if ((rFaces.Size < 1) && (rEdges.Size < 1))
            {
                IwAssert.Fails();
            }

            // Create the Density aware path.
            IwBSplineCurve pAlterPathCurve = null;

            if (pScaleCurve != null && pScaleReference != null)
            {
                IwExtent1d cPathRange = pPathCurve.NaturalInterval;
                pScaleCurve.EditParameterization(cPathRange);

                IwTArray<IwVector3d> pScaleArray = new IwTArray<IwVector3d>();

                // Scaled path.
                int nUniqueKnots = Math.Max(pPathCurve.GetNumberOfUniqueKnots(), pScaleCurve.GetNumberOfUniqueKnots());
                // The number of samples is ten per unique knot, with a minimum of 30. A curve with
                // 5 unique knots is sampled 51 times, counting both ends.
                int nNumSamples = Math.Max(30, nUniqueKnots * 10);

                IwVector3d cBasePt = new IwVector3d();
                IwVector3d cProjPt = new IwVector3d();

                pScaleCurve.EvaluatePoint(cPathRange.Min, out cBasePt);

                IwExtent1d cScaleRef = pScaleReference.NaturalInterval;

                IwSolutionArray pSolutionArray = IwSolutionArray.RecycleSolution();

                try
                {
                    pScaleReference.GlobalPointSolve(cScaleRef, IwSolverOperationType.Minimize,
                            cBasePt, 1e-6, null, null,
                            IwSolutionRequestedType.Single, pSolutionArray);

                    pScaleReference.EvaluatePoint(pSolutionArray[0].m_vStart[0], out cProjPt);

                    // dNormalize is the reciprocal of the scale distance at the start of the path.
                    // Every later sample is divided by it, so the scale starts at 1. For example,
                    // a start distance of 4 and a later distance of 6 give a scale of 1.5.
                    double dNormalize = 1.0 / cBasePt.DistanceBetween(cProjPt);

                    IwTArray<double> dParams = new IwTArray<double>();
                    for (int iI = 0; iI <= nNumSamples; ++iI)
                    {
                        double d_I = iI * 1.0 / nNumSamples;
                        double dParam = cPathRange.Evaluate(d_I);
                        dParams.Add(dParam);

                        pScaleCurve.EvaluatePoint(dParam, out cBasePt);

                        pScaleReference.GlobalPointSolve(cScaleRef, IwSolverOperationType.Minimize,
                            cBasePt, 1e-6, null, null,
                            IwSolutionRequestedType.Single, pSolutionArray);

                        pScaleReference.EvaluatePoint(pSolutionArray[0].m_vStart[0], out cProjPt);

                        double d = cBasePt.DistanceBetween(cProjPt);
                        d *= dNormalize;

                        pScaleArray.Add(new IwVector3d(d, d, d));
                    }

                    IwBSplineCurve.InterpolatePoints(pScaleArray, dParams, 3, null, null,
                        false, IwCurveParameterizationType.ChordLength, out pAlterPathCurve);

                    // The scale curve is reparameterized onto the path's interval and made
                    // compatible with it. Path and scale can then be evaluated together by the
                    // swept surface.
                    pAlterPathCurve.EditParameterization(cPathRange);

                    IwBSplineCurve.MakeCurvesCompatible(new IwTArray<IwBSplineCurve> { pPathCurve, pAlterPathCurve }, 1e-6);
                }
                finally
                {
                    IwSolutionArray.RecycleSolution(pSolutionArray);
                }
            }

            // Put the sweeping path to the origin.
            IwVector3d[] pPathPosition = new IwVector3d[2];
            pPathCurve.Evaluate(pPathCurve.NaturalInterval.Min, 1, true, pPathPosition);

            IwVector3d pTan = new IwVector3d();
            IwVector3d pTan2 = new IwVector3d();
            IwVector3d pTan3 = new IwVector3d(0.0, 0.0, -1.0);

            // The cross product with -Z gives a side vector for the path frame. When the tangent
            // is mostly along Z that product would be poor, so Y is used instead.
            pTan2 = pTan3 * pPathPosition[1]; // Fixed for near anti-parallel vector comparison.

            // If the first derivative of the path is parallel to the Z axis, a new
            // Y axis is selected as well as a new Z axis.
            if ((Math.Abs(pPathPosition[1].z) > Math.Abs(pPathPosition[1].x)) && (Math.Abs(pPathPosition[1].z) > Math.Abs(pPathPosition[1].y)))
            {
                pTan2.Set(0.0, 1.0, 0.0);
            }

            pPathPosition[1].MakeUnitOrthoVectors(pTan2, out pTan, out pTan2, out pTan3);

            // Once the x, y and z axes have been determined the profile can be
            // moved by the new placement to the origin using an inverse transformation.

            IwAxis2Placement pPlacement = new IwAxis2Placement(false);
            pPlacement.SetCanonical(pPathPosition[0], pTan, pTan2);

            // We need to move the path pCurve from the origin to the first location of the profile.
            // Thus we need to invert the placement rather than changing the placement of the profile.
            // don't modify input wires, will need to use latter.

            IwAxis2Placement pInversePlacement = new IwAxis2Placement(false);
            pPlacement.Invert(ref pInversePlacement);

            // The path is moved so that its start lies at the origin with its tangent as the frame
            // X. Profiles are transformed into this frame before being swept, then placed back
            // with pPlacement.
            pPathCurve.Transform(pInversePlacement);

            IwAxis2Placement pPostTransformPlacement = new IwAxis2Placement(false);
            IwVector3d pos = new IwVector3d(0, 0, 0);

            if (bOrientProfilePurpendicularToPath)
            {
                IwBrep pBrep = m_pRegion.Brep;

                IwExtent3d ext3d = new IwExtent3d();
                pBrep.CalculateBoundingBox(ref ext3d, false);

                double radius;
                ext3d.ComputeSphereBound(out pos, out radius);

                pPostTransformPlacement.RotateAboutAxisDegrees(180, new IwVector3d(0, 1, 0));
            }

            // Check to see if any of the faces of a particular wire are complex.
            // e.g. boolean subtraction to produce circle and square yields a wire array - with multiple faces.
            IwTArray<IwFace> pFacesArray = new IwTArray<IwFace>();
            IwTArray<IwCompositeCurve> pCompositesArray = new IwTArray<IwCompositeCurve>();
            IwTArray<IwCompositeCurve> pTempCompositesArray = new IwTArray<IwCompositeCurve>();

            for (int iI = 0; iI < rFaces.Size; ++iI)
            {
                rFaces[iI].CreateComposites(pTempCompositesArray);

                pCompositesArray.Append(pTempCompositesArray);

                for (int iJ = 0; iJ < pTempCompositesArray.Size; ++iJ)
                {
                    IwBSplineCurve pBSCurve;
                    pTempCompositesArray[iJ].MakeCompositeNurb(out pBSCurve);

                    if (bOrientProfilePurpendicularToPath)
                    {
                        pBSCurve.Transform(pPostTransformPlacement);
                    }
                    else
                    {
                        pBSCurve.Transform(pInversePlacement);
                    }

                    IwBSplineSurface pNewSurface;
                    IwBSplineSurface.CreateSweptSurface(pBSCurve,
                        pPathCurve, pAlterPathCurve, bTranslationalSweep, dApproximationTolerance, out pNewSurface);

                    if (!bMoveProfileCenterToPath && bOrientProfilePurpendicularToPath)
                    {
                        IwAxis2Placement pPostInversePlacement = new IwAxis2Placement(false);
                        pPostTransformPlacement.Invert(ref pPostInversePlacement);
                        pNewSurface.Transform(pPostInversePlacement, null);
                    }
                    else
                    {
                        pNewSurface.Transform(pPlacement, null);
                    }

                    IwTArray<IwFace> aOutFaces = new IwTArray<IwFace>();

                    m_pRegion.Brep.CreateFacesFromSurface(pNewSurface, pNewSurface.NaturalUVDomain,
                        IwContinuityType.GeometricContinuity1, aOutFaces);

                    int unused = rNewFaces.Append(aOutFaces);
                }
            }

            // Now go through each wire's edge array and sweep its edges.
            IwTArray<IwCurve> pCurves = new IwTArray<IwCurve>();
            for (int iI = 0; iI < rEdges.Size; ++iI)
            {
                IwEdge pEdge = rEdges[iI];

                IwCurve pCurveForDupe;
                pEdge.Curve.Copy(out pCurveForDupe);

                IwExtent1d cInterval = pEdge.Interval;

                pCurveForDupe.Trim(ref cInterval);

                pCurves.Add(pCurveForDupe);
            }

            // Build composites from all of the non-face bounded wires.

            double dWTolerance = m_pRegion.Brep.Tolerance;

            IwCompositeCurve.BuildCompositesFromCurves(pCurves, true, 0, dWTolerance,
                0, 0, 0, 0, pTempCompositesArray);

            int unused2 = pCompositesArray.Append(pTempCompositesArray);

            for (int iJ = 0; iJ < pTempCompositesArray.Size; ++iJ)
            {
                IwBSplineCurve pBSCurve;
                pTempCompositesArray[iJ].MakeCompositeNurb(out pBSCurve);

                if (bOrientProfilePurpendicularToPath)
                {
                    pBSCurve.Transform(pPostTransformPlacement);
                }
                else
                {
                    pBSCurve.Transform(pInversePlacement);
                }

                IwBSplineSurface pNewSurface;
                IwBSplineSurface.CreateSweptSurface(pBSCurve, pPathCurve, pAlterPathCurve,
                    bTranslationalSweep, dApproximationTolerance, out pNewSurface);

                if (!bMoveProfileCenterToPath && bOrientProfilePurpendicularToPath)
                {
                    IwAxis2Placement pPostInversePlacement = new IwAxis2Placement(false);
                    pPostTransformPlacement.Invert(ref pPostInversePlacement);
                    pNewSurface.Transform(pPostInversePlacement, null);
                }
                else
                {
                    pNewSurface.Transform(pPlacement, null);
                }

                IwTArray<IwFace> aOutFaces = new IwTArray<IwFace>();

                m_pRegion.Brep.CreateFacesFromSurface(pNewSurface, pNewSurface.NaturalUVDomain,
                    IwContinuityType.GeometricContinuity1, aOutFaces);

                int unused = rNewFaces.Append(aOutFaces);
            }
        }

        // CreateDraftSweep
        public void CreateDraftSweep(IwTArray<IwCurve> cr3DCurves,
            IwVector3d crSweepVect, double dSweepDist, double dDraftAngleDeg,
            bool bCapEnds)
        {
            IwAssert.Fails();

            // Create the opposite wire to offset - CopyShallow and move it.
            IwAxis2Placement pMove = new IwAxis2Placement(false);
            IwVector3d direction = crSweepVect;
            direction.Unitize();
            IwVector3d translation = dSweepDist * direction;
            pMove.Translate(translation);

            IwTArray<IwCurve> pCurves = new IwTArray<IwCurve>();

            for (int iIndex = 0; iIndex < cr3DCurves.Size; ++iIndex)
            {
                IwCurve pCurve = null;
                cr3DCurves[iIndex].Copy(out pCurve);
                pCurve.Transform(pMove);

                pCurves.Add(pCurve);
            }

            // Offset distance equals tan(draft) times the sweep distance. For example, 45 degrees
            // over a distance of 10 gives an offset of 10. A negative result selects the other
            // offset side.
            double dIDist = Math.Tan(dDraftAngleDeg * Math.PI / 180.0) * dSweepDist;

            IwBrep pInBrep = m_pRegion.Brep;

            pInBrep.EditingEnabled = true;

            double dTolerance = pInBrep.Tolerance;

            // offset the profile.
            int lOffsetType = 1;

            if (dIDist < 0)
            {
                lOffsetType = 2;
            }

            IwBrep pOffsetBrep;
            OffsetProfile(pCurves, dTolerance, Math.Abs(dIDist), lOffsetType, false, false, out pOffsetBrep, null);

            // Don't modify input array of curves, will need to use latter.
            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();

            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>();

            if (pInBrep.CreatePlanarFacesWith3DCurves(m_pRegion, cr3DCurves, dTolerance, pFaces) == IwStatus.IW_SUCCESS)
            {
                IwTArray<IwEdge> pTempEdges = new IwTArray<IwEdge>();

                for (int i = 0; i < pFaces.Size; ++i)
                {
                    // We retrieve all the edges of the newly created face, because we need them for
                    // the sweep that will follow. At this point, we have a face having the wires in
                    // `pCurves' as boundaries. However, if boundaries would have been intersecting
                    // the face, then splits would have occurred and, as a result, number of wires
                    // could have been different than `pCurves->n_elements()'.

                    pFaces[i].GetEdges(pTempEdges);

                    int unused = pEdges.Append(pTempEdges);
                }
            }
            else
            {
                // Store edges.
                for (int iIndex = 0; iIndex < cr3DCurves.Size; ++iIndex)
                {
                    IwCurve pCurve = cr3DCurves[iIndex];

                    IwEdge pEdge;
                    pInBrep.CreateWireEdgeFromCurve(pCurve, pCurve.NaturalInterval, out pEdge);

                    pEdges.Add(pEdge);
                }

                pFaces.SetSize(0);
            }

            if (pFaces.Size == 0)
            {
                bCapEnds = false;
            }

            if (this.m_lTagID > 0)
            {
                IwTopologySweep pTagSweep = new IwTopologySweep(
                new IwLinearSweepGeometryCreation(new IwVector3d(0.0, 0.0, 1.0)));

                pTagSweep.SetTagging(true, this.m_lTagID);

                pTagSweep.TagProfile(pFaces, pEdges, null, null, null, null);
            }

            // Get the edges of the offseted profile
            IwTArray<IwEdge> allEdges = new IwTArray<IwEdge>();
            pOffsetBrep.GetEdges(allEdges);

            // Need to tag the base profiles
            int offsetProfileBaseTag = pOffsetBrep.NewMark();

            for (int i = 0; i < pEdges.Size; ++i)
            {
                IwEdge pEdge = pEdges[i];

                // find the corresponding offset edge
                IwVector3d pPointOnEdge;
                // The edge midpoint, moved by the sweep vector, is the probe used to find the
                // matching edge in the offset profile.
                IwStatus stat = pEdge.PrimaryEdgeuse.NormalizedEvaluate(0.5, false, out pPointOnEdge);

                IwVector3d newPointOnEdge = pPointOnEdge + dSweepDist * crSweepVect;

                IwEdge pClosestEdge = null;
                double curClosestError = 1.7976931348623158e+307;
                double pClosestParam = 0.0;

                for (int j = 0; j < allEdges.Size; ++j)
                {
                    double param;
                    double error;
                    bool bClosest;

                    IwEdge tmpEdge = allEdges[j];

                    tmpEdge.ClosestPoint(newPointOnEdge, out bClosest, out param, out error);

                    if (bClosest && error < curClosestError)
                    {
                        // Found a better edge
                        pClosestEdge = tmpEdge;
                        curClosestError = error;
                        pClosestParam = param;
                    }
                }

                // Porcess the new edge
                if (pClosestEdge != null)
                {
                    IwExtent1d cTrimInterval = pClosestEdge.Interval;

                    IwSurface pNewSurface = null;

                    // If the nearest point is at an end of the offset edge, there is no matching
                    // span, so the base edge is blended to a point and not to an edge.
                    if (cTrimInterval.IsValueOnBoundary(pClosestParam))
                    {
                        IwVector3d pTrimPointBase = new IwVector3d();
                        pClosestEdge.Curve.EvaluatePoint(pClosestParam, out pTrimPointBase);
                        pInBrep.CreateEdgePointBlend(1, 1, pEdge.PrimaryEdgeuse, pTrimPointBase, out pNewSurface);
                    }
                    else
                    {
                        // Need to tag the base profiles
                        pClosestEdge.Mark();

                        IwEdgeEdgeBlend edgeEdgeBlend = new IwEdgeEdgeBlend();
                        edgeEdgeBlend.m_lBlendType = 1;
                        edgeEdgeBlend.m_dApproximationTol = dTolerance;
                        edgeEdgeBlend.m_dAngleTol = 0.0;

                        pInBrep.CreateEdgeEdgeBlend(edgeEdgeBlend, pEdge.PrimaryEdgeuse, pClosestEdge.PrimaryEdgeuse, out pNewSurface);

                        // Set the ordinal of the new face
                        IwFace pOrigFace1 = pEdge.PrimaryEdgeuse.Face;
                        IwFace pOrigFace2 = pClosestEdge.PrimaryEdgeuse.Face;

                        if (pOrigFace2 != null)
                        {
                            IwTagAttribute pAttr1 = pOrigFace1.FindAttribute(106) as IwTagAttribute;
                            IwTagAttribute pAttr2 = pOrigFace2.FindAttribute(106) as IwTagAttribute;

                            if (pAttr1 != null && pAttr2 != null)
                            {
                                IwTagAttribute pTagAttr = new IwTagAttribute(pAttr1);

                                pTagAttr.m_lPrimaryOrdinal -= 100000;

                                pOrigFace2.AddAttribute(pTagAttr);
                            }
                        }
                    }

                    IwFace pNewFace;

                    pInBrep.CreateFaceFromSurface(pNewSurface, pNewSurface.NaturalUVDomain, out pNewFace);

                    IwTagAttribute pLabel = pEdge.FindAttribute(106) as IwTagAttribute;

                    if (pLabel != null)
                    {
                        IwTagAttribute pTagAttr = new IwTagAttribute(pLabel);

                        pTagAttr.m_lPrimaryOrdinal += 100000;

                        pNewFace.AddAttribute(pTagAttr);
                    }
                }
            }

            // We need to handled weird geomerty cases situations where edges need
            // to be sewn but where not handled by the above code.
            // E.g., in the case where the person is doing a sweep on circle, we need
            // to sew the edge not tagged to the unused curves.
            for (int i = 0; i < allEdges.Size; ++i)
            {
                IwEdge pEdge = allEdges[i];

                if (pEdge.IsMarked() == false)
                {
                    IwVector3d pPointOnEdge;
                    IwStatus stat = pEdge.PrimaryEdgeuse.NormalizedEvaluate(0.5, false, out pPointOnEdge);

                    IwVector3d newPointOnEdge = pPointOnEdge - dSweepDist * crSweepVect;

                    IwEdge pClosestEdge = null;
                    double curClosestError = 1.7976931348623158e+307;
                    double pClosestParam = 0.0;

                    for (int j = 0; j < pEdges.Size; ++j)
                    {
                        bool bClosest;
                        double param;
                        double error;
                        IwEdge tmpEdge = pEdges[j];
                        tmpEdge.ClosestPoint(newPointOnEdge, out bClosest, out param, out error);

                        if (bClosest && error < curClosestError)
                        {
                            // Found a better edge
                            pClosestEdge = tmpEdge;
                            curClosestError = error;
                            pClosestParam = param;
                        }
                    }

                    // Process the new edge
                    if (pClosestEdge != null)
                    {
                        IwExtent1d cTrimInterval = pClosestEdge.Interval;

                        IwSurface pNewSurface = null;

                        // Snap the parameter to the nearer end of the edge.
                        if (pClosestParam < cTrimInterval.Evaluate(0.5))
                        {
                            pClosestParam = cTrimInterval.Evaluate(0.0);
                        }
                        else
                        {
                            pClosestParam = cTrimInterval.Evaluate(1.0);
                        }

                        if (cTrimInterval.IsValueOnBoundary(pClosestParam, 0.001))
                        {
                            IwVector3d pTrimPointBase = new IwVector3d();
                            pClosestEdge.Curve.EvaluatePoint(pClosestParam, out pTrimPointBase);
                            pInBrep.CreateEdgePointBlend(1, 1, pEdge.PrimaryEdgeuse, pTrimPointBase, out pNewSurface);
                        }
                        else
                        {
                            IwAssert.Fails();
                        }

                        IwFace pNewFace;

                        pInBrep.CreateFaceFromSurface(pNewSurface, pNewSurface.NaturalUVDomain, out pNewFace);

                        IwTagAttribute pLabel = pClosestEdge.FindAttribute(106) as IwTagAttribute;

                        if (pLabel != null)
                        {
                            IwTagAttribute pTagAttr = new IwTagAttribute(pLabel);

                            pTagAttr.m_lPrimaryOrdinal += 100000;

                            pNewFace.AddAttribute(pTagAttr);
                        }
                    }
                }
            }

            // Now CopyShallow these faces from the offsetted brep to the other brep
            pInBrep.MergeBrep(pOffsetBrep, IwMergeOperationType.CombineOnly, 0, true);

            // Perform the gluing.

            IwSewCallBack pCallback = new IwSewCallBack();

            IwSew pSew = new IwSew(pCallback, dTolerance, true, false);
            pSew.m_bFastEdgeCompare = true;
            pSew.m_bSplitEdgesWithVertices = false;
            pSew.m_bDoRegionNesting = true;

            int nWEdgesFoundByTopology;
            int nUnmatchedEdges;
            double dAdaptiveToleranceMin;
            double dAdaptiveToleranceMax;

            ParallelOptions poParallelOptionsMultiCPU = new ParallelOptions();
            poParallelOptionsMultiCPU.MaxDegreeOfParallelism = System.Environment.ProcessorCount;

            pSew.DoSewing(pInBrep, poParallelOptionsMultiCPU, null, null, out nWEdgesFoundByTopology, out nUnmatchedEdges,
                out dAdaptiveToleranceMin, out dAdaptiveToleranceMax, false);

            pInBrep.EditingEnabled = false;
        }

        public void CreatePipeSweep(
            double dPipeRadius,
            IwBSplineCurve pPathCurve,
            IwBSplineCurve pPipeSeam,
            bool bKeepPurpendicularToPath,
            double dApproximationTolerance,
            bool bCapEnds,
            bool bTranslationalSweep,
            IwTArray<IwFace> rStartFaces,
            IwTArray<IwFace> rSideFaces,
            IwTArray<IwFace> rEndFaces
        )
        {
            IwAssert.Fails();
        }

        public void CreateSkinPrimitive(
            IwTArray<int> rCurvesInEachProfile,
            IwTArray<IwCurve> r3DCurves,
            double dApproximationTolerance,
            int lDegree,
            bool bCapEnds,
            IwTArray<IwFace> rStartFaces,
            IwTArray<IwFace> rSideFaces,
            IwTArray<IwFace> rEndFaces
        )
        {
            IwAssert.Fails();
            rStartFaces.ReSet();
            rEndFaces.ReSet();
            rSideFaces.ReSet();

            if (rCurvesInEachProfile.Size < 2)
            {
                // At least two profiles are needed to skin.
                IwAssert.Fails();
            }

            IwBrep pInBrep = m_pRegion.Brep;
            double dTolerance = pInBrep.Tolerance;
            pInBrep.EditingEnabled = true;

            // Don't modify input array of curves, will need to use latter.
            IwBrep pPlaneBrep = new IwBrep();
            pPlaneBrep.SetTolerance(dTolerance);

            pPlaneBrep.EditingEnabled = true;

            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();

            IwTArray<IwCurve> pTempCurves = new IwTArray<IwCurve>();

            int iCount = 0;

            IwTArray<IwFace> pTempFace = new IwTArray<IwFace>();

            IwTArray<IwBSplineCurve> aCurves = new IwTArray<IwBSplineCurve>();

            bool bIsPlane = false;

            for (int iOuter = 0; iOuter < rCurvesInEachProfile.Size; ++iOuter)
            {
                pTempCurves.ReSet();

                for (int iInner = 0; iInner < rCurvesInEachProfile[iOuter]; ++iInner)
                {
                    // r3DCurves is consumed in order, with rCurvesInEachProfile[i] curves per
                    // profile. The counts must add up to the size of r3DCurves.
                    pTempCurves.Add(r3DCurves[iCount]);

                    iCount++;
                }

                if (!bIsPlane)
                {
                    if (pPlaneBrep.CreatePlanarFacesWith3DCurves(pPlaneBrep.InfiniteRegion, pTempCurves, dTolerance, pTempFace) != IwStatus.IW_SUCCESS)
                    {
                        bIsPlane = true;
                    }
                }

                if (bIsPlane)
                {
                    if (!bIsPlane && iOuter > 0)
                    {
                        IwAssert.Fails();
                    }

                    bIsPlane = true;

                    double dCompositeTolerance = pInBrep.Tolerance;

                    IwTArray<IwCompositeCurve> pCompositesArray = new IwTArray<IwCompositeCurve>();
                    IwCompositeCurve.BuildCompositesFromCurves(pTempCurves, true, 0.0, dCompositeTolerance,
                        0, 0, 0, 0, pCompositesArray);

                    if (pCompositesArray.Size != 1)
                    {
                        // NOTE: A face bounded composite can't yet be swept, nor can it be affected with
                        // Global Operations. This is, in part, due to the fact that adjacency and
                        // continuity are computed topologically on a face basis (each boundary holds its
                        // adjacency for the face as a whole), not on a composite curve basis. I.E.
                        // I curve usually has two topological adjacent faces, a composite can theoretically
                        // have many.
                        IwAssert.Fails();
                    }

                    IwBSplineCurve pNewCurve;
                    pCompositesArray[0].MakeCompositeNurb(out pNewCurve);

                    aCurves.Add(pNewCurve);
                }

                if (pTempFace.Size > 1)
                {
                    IwAssert.Fails();
                }

                int unused = pFaces.Append(pTempFace);
            }

            if (pFaces.Size < 2)
            {
                // Since the supplied curves are not making any planar face, need skin them together.
                bCapEnds = false;
            }

            // Do the sweeping.
            CreateSkinFromFaces(pFaces, aCurves, dApproximationTolerance, lDegree, rSideFaces);

            if (bCapEnds)
            {
                if (rSideFaces.Size == 0)
                {
                    IwTArray<IwCurve> aUVLine1 = new IwTArray<IwCurve>();

                    IwTArray<IwCurve> aUVLine2 = new IwTArray<IwCurve>();

                    for (int iIndex = 0; iIndex < rSideFaces.Size; ++iIndex)
                    {
                        // findout the iso-parametrics lines
                        IwSurface pSur = rSideFaces[iIndex].Surface;
                        IwCurve pCurve;

                        IwExtent2d pUVDomain = pSur.NaturalUVDomain;

                        pSur.CreateIsoParametricCurve(IwSrfParamType.UDirection, pUVDomain.Min.x, dApproximationTolerance / 10, out pCurve);
                        aUVLine1.Add(pCurve);

                        pSur.CreateIsoParametricCurve(IwSrfParamType.UDirection, pUVDomain.Max.x, dApproximationTolerance / 10, out pCurve);
                        aUVLine2.Add(pCurve);
                    }

                    IwStatus iwRet = pInBrep.CreatePlanarFacesWith3DCurves(m_pRegion, aUVLine1, dApproximationTolerance, rStartFaces);

                    iwRet = pInBrep.CreatePlanarFacesWith3DCurves(m_pRegion, aUVLine2, dApproximationTolerance, rEndFaces);

                    int unused, unused2;
                    double dToMin, dToMax;

                    pInBrep.SewFaces(pInBrep.Tolerance * 10, out unused, out unused2, out dToMin, out dToMax);
                }
                else
                {
                    int unused, unused2;
                    double dToMin, dToMax;

                    pInBrep.SewFaces(pInBrep.Tolerance * 10, out unused, out unused2, out dToMin, out dToMax);

                    pInBrep.FillPlanarHoles(true);
                }
            }

            if (this.m_lTagID != 0)
            {
                pInBrep.TagBrepOrdinally(this.m_lTagID);
            }
        }

        public void CreateSwungPrimitive(IwTArray<IwCurve> rXYCurves,
         IwTArray<IwCurve> rXZCurves, double dScale, double dApproximationTolerance)
        {
            double dSwingScale = 0.0;

            IwTArray<IwFace> pSwungFaces = new IwTArray<IwFace>();

            IwRegion pRegion = m_pRegion;

            for (int iXY = 0; iXY < rXYCurves.Size; ++iXY)
            {
                IwBSplineCurve pXYCurve = (IwBSplineCurve)rXYCurves[iXY];

                if (pXYCurve != null)
                {
                    for (int iXZ = 0; iXZ < rXZCurves.Size; ++iXZ)
                    {
                        IwBSplineCurve pXZCurve = (IwBSplineCurve) rXZCurves[iXZ];

                        if (pXZCurve != null)
                        {
                            IwBSplineSurface pBSurface;

                            if (iXY == 0 && iXZ == 0)
                            {
                                IwVector3d cMaxZ = new IwVector3d();
                                pXZCurve.EvaluatePoint(pXZCurve.NaturalInterval.Min, out cMaxZ);

                                double d = 0;

                                // Get the farthest point of the X-Z profile curve div by 1./(1,1,1)

                                IwVector3d cDivide = new IwVector3d(0.0, 1.0, 0.0);

                                // d is the negated Y of the start point, which makes the plane
                                // pass through that point for the intersection.
                                d = -cMaxZ.Dot(cDivide);

                                IwSolutionArray pSolutionArray = IwSolutionArray.RecycleSolution();

                                try
                                {
                                    pXYCurve.GlobalPropertyAnalysis(pXYCurve.NaturalInterval,
                                        IwCurvePropertyType.PlaneIntersection,
                                        d, cDivide, dApproximationTolerance, pSolutionArray);

                                    if (pSolutionArray.Size > 0)
                                    {
                                        IwSolution pSol = pSolutionArray[0];

                                        pXYCurve.EvaluatePoint(pSol.m_vStart[0], out cMaxZ);
                                    }

                                    // The swing scale is the reciprocal of |x| at the located
                                    // point. For example, x = 2 gives 0.5. It is computed only for
                                    // the first pair and reused for all the others.
                                    dSwingScale = Math.Abs(1.0 / cMaxZ.x);
                                }
                                finally
                                {
                                    IwSolutionArray.RecycleSolution(pSolutionArray);
                                }
                            }

                            IwBSplineSurface.CreateSwungSurface(pXZCurve, pXYCurve, dScale * dSwingScale, out pBSurface);

                            pRegion.Brep.CreateFacesFromSurface(pBSurface, pBSurface.NaturalUVDomain,
                                IwContinuityType.GeometricContinuity1, pSwungFaces);
                        }
                    }
                }
            }

            if (this.m_lTagID != 0)
            {
                pRegion.Brep.TagBrepOrdinally(this.m_lTagID);
            }
        }

        public void CreateSkinFromFaces(IwTArray<IwFace> rFaces, IwTArray<IwBSplineCurve> rCurvesToLoft,
         double dApproximationTolerance, int lDegree, IwTArray<IwFace> rNewFaces)
        {
            IwAssert.Fails();
            rNewFaces.ReSet();

            // All wires and curves lie in the same XY plane(temporarily).
            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();

            // Initialize the swept profile vectors array.
            IwTArray<int> aCCIndices = new IwTArray<int>();

            // Get all the curves - store them in the curve's array.
            IwTArray<IwBSplineCurve> aBSCurves = new IwTArray<IwBSplineCurve>();

            IwTArray<IwCompositeCurve> aCompCurves = new IwTArray<IwCompositeCurve>();

            // We must have the same number of curves on each face....! Currently not detecting.
            int CountOfCurves = 0;

            for (int iFaceCount = 0; iFaceCount < rFaces.Size; ++iFaceCount)
            {
                IwFace pFace = rFaces[iFaceCount];

                IwVector3d cNormal = new IwVector3d();

                pFace.Surface.EvaluateNormal(pFace.UVDomain.Evaluate(0.5, 0.5), true, true, out cNormal);

                pFace.CreateComposites(aCompCurves);

                if (iFaceCount == 0)
                {
                    CountOfCurves = aCompCurves.Size;
                }
                else if (CountOfCurves != aCompCurves.Size)
                {
                    IwAssert.Fails();
                }

                for (int iIndex = 0; iIndex < aCompCurves.Size; ++iIndex)
                {
                    IwBSplineCurve pBSCurve;
                    aCompCurves[iIndex].MakeCompositeNurb(out pBSCurve);

                    aBSCurves.Add(pBSCurve);
                    aCCIndices.Add(iIndex);
                }
            }

            if (rFaces.Size == 0)
            {
                int unused = aBSCurves.Append(rCurvesToLoft);

                CountOfCurves = 1;

                for (int iIndex = 0; iIndex < aBSCurves.Size; ++iIndex)
                {
                    aCCIndices.Add(0);
                }
            }

            // Create an array of surface profiles to send in to be swept.
            IwTArray<IwBSplineCurve> pPCurvesToSweep = new IwTArray<IwBSplineCurve>();

            IwTArray<IwFace> aOutFaces = new IwTArray<IwFace>();

            // Create the skin.
            // Create the swept surfaces.
            for (int iIndex = 0; iIndex < CountOfCurves; ++iIndex)
            {
                pPCurvesToSweep.ReSet();
                for (int ii = 0; ii < aBSCurves.Size; ++ii)
                {
                    // Curves are grouped by their composite index across the faces. The k-th loop
                    // of each face is lofted together with the k-th loop of the others.
                    if (iIndex == aCCIndices[ii])
                    {
                        pPCurvesToSweep.Add(aBSCurves[ii]);
                    }
                }

                IwBSplineSurface pNewSurface;

                IwExtent1d paramIVL = pPCurvesToSweep[0].NaturalInterval;

                for (int jj = 1; jj < pPCurvesToSweep.Size; ++jj)
                {
                    IwExtent1d paramIVLj = pPCurvesToSweep[jj].NaturalInterval;

                    if (!IwMath.AreSame(paramIVL.Min, paramIVLj.Min) || !IwMath.AreSame(paramIVL.Max, paramIVLj.Max))
                    {
                        // All curves do not have the same parametric limits.
                        break;
                    }
                }

                // No rail curves are given, so the surface is fitted through the section curves
                // alone.
                if (IwBSplineSurface.CreateRailsSweeperSurface(new IwTArray<IwBSplineCurve>(), pPCurvesToSweep, out pNewSurface, null) !=
                    IwStatus.IW_SUCCESS)
                {
                    IwAssert.Fails();
                }

                m_pRegion.Brep.CreateFacesFromSurface(pNewSurface, pNewSurface.NaturalUVDomain,
                        IwContinuityType.GeometricContinuity1, aOutFaces);

                int unused = rNewFaces.Append(aOutFaces);
            }
        }

        /// <summary>
        /// Adds a rectangle of 0 thickness to the part.
        /// </summary>
        /// <param name="dToleranceOfBrep"> Tolerance of the Brep.</param>
        /// <param name="dWidth">The width of the box.</param>
        /// <param name="dHeight">The height of the box.</param>
        /// <param name="crRefFrame">Position and orientation of the box.</param>
        public static IwBrep CreateRectangle(double dToleranceOfBrep, double dWidth,
         double dHeight, IwAxis2Placement crRefFrame)
        {
            // Make sure the user requests a reasonable box.
            IwAssert.IsTrue((dWidth > dToleranceOfBrep));
            IwAssert.IsTrue((dHeight > dToleranceOfBrep));
            // Get the local Z Axis and insertion point from the reference frame.
            IwVector3d vInsertionPoint = crRefFrame.Origin;
            // The four corners are origin, origin + X width, origin + Y height, and the corner
            // opposite the origin.
            IwVector3d vPoint1 = vInsertionPoint + (dWidth * crRefFrame.XAxis);
            IwVector3d vPoint2 = vInsertionPoint + (dHeight * crRefFrame.YAxis);
            IwVector3d vPoint3 = vPoint1 + vPoint2 - vInsertionPoint;
            IwBSplineSurface pBSplineSurface;
            IwBSplineSurface.CreateBilinearSurface(vInsertionPoint, vPoint1, vPoint2, vPoint3, out pBSplineSurface);
            IwSurface pPlane;
            // The analytic copy gives the face a plane surface in place of a bilinear B-spline.
            pBSplineSurface.CopyAndAddAnalytics(out pPlane);
            IwBrep pBrep = new IwBrep();
            if (pBrep == null)
            {
                IwAssert.Message(ExternMessages.aA(1922));
                return null;
            }
            pBrep.SetTolerance(dToleranceOfBrep);
            IwFace pNonTrimmedPlanarFace;
            pBrep.CreateFaceFromSurface(pPlane, pPlane.NaturalUVDomain, out pNonTrimmedPlanarFace);
            return pBrep;
        }

        /// <summary>
        /// Adds a circle of 0 thickness to the part.
        /// </summary>
        /// <param name="dToleranceOfBrep"> Tolerance of the Brep.</param>
        /// <param name="dRadius">Radius of the circle.</param>
        /// <param name="crRefFrame">Position and orientation.</param>
        public static IwBrep CreateCircle(double dToleranceOfBrep, double dRadius, IwAxis2Placement crRefFrame)
        {
            // Make sure the user requests a reasonable circle.
            IwAssert.IsTrue((dRadius > dToleranceOfBrep));

            IwBrep pBrep = new IwBrep();
            if (pBrep == null)
            {
                IwAssert.Message(ExternMessages.aA(1922));
                return null;
            }
            pBrep.SetTolerance(dToleranceOfBrep);
            IwBSplineCurve pCircle;
            IwBSplineCurve.CreateCircleSegment(3, crRefFrame, dRadius, 0, 360, IwNurbCircleParam.Quadric, out pCircle);
            if (pCircle == null)
            {
                IwAssert.Message(ExternMessages.aA(1922));
                return null;
            }

            IwTArray<IwCurve> pCurves = new IwTArray<IwCurve>();
            pCurves.Add(pCircle);

            pBrep.EditingEnabled = true;

            IwFace pFace;
            try
            {
                // Any exception while forming the disc face makes the method return null. The brep
                // is then left with editing enabled.
                IwStatus rStatus = pBrep.CreatePlanarFaceWith3DCurves(pBrep.InfiniteRegion, pCurves, dToleranceOfBrep, out pFace);
            }
            catch
            {
                IwAssert.Message(ExternMessages.aA(1922));
                return null;
            }

            pBrep.EditingEnabled = false;

            return pBrep;
        }

        /// <summary>
        /// Performs a 2D Boolean between two single-face planar sheets and writes the result into
        /// pBrepA, which is edited in place and returned through rpResult. Both operands must hold
        /// exactly one surface, each an IwBSPlane, and the two planes must be coincident. Otherwise
        /// an assertion is raised. rpResult stays null unless the whole sequence completes.
        /// </summary>
        public static void Boolean2D(IwBrep pBrepA, IwBrep pBrepB, Iw2DBooleanOperationType eBooleanType, out IwBrep rpResult)
        {
            rpResult = null;

            // The intersector uses the looser of the two brep tolerances, so geometry that matches
            // within either operand's tolerance is treated as common. The angle argument is 20
            // degrees expressed in radians: 20 * pi / 180 is about 0.349.
            IwTopologyIntersector pBoolean = new IwTopologyIntersector(pBrepA, pBrepB,
                Math.Max(pBrepA.Tolerance, pBrepB.Tolerance), 20.0 * Math.PI / 180.0);

            // Only A's prior editing state is saved, and it is put back only on the exception
            // path. On normal completion both breps are left with editing enabled and with
            // composites turned on.
            bool bEditA = pBrepA.EditingEnabled;
            pBrepA.EditingEnabled = true;

            pBrepB.EditingEnabled = true;

            pBrepA.MakeComposites = true;

            pBrepB.MakeComposites = true;

            try
            {
                IwTArray<IwSurface> aSurfaces = new IwTArray<IwSurface>();

                pBrepA.GetSurfaces(aSurfaces);

                if (aSurfaces.Size != 1)
                {
                    IwAssert.Fails();
                }

                IwBSPlane pPlaneA = aSurfaces[0] as IwBSPlane;

                if (pPlaneA == null)
                {
                    IwAssert.Fails();
                }

                pBrepB.GetSurfaces(aSurfaces);

                if (aSurfaces.Size != 1)
                {
                    IwAssert.Fails();
                }

                IwBSPlane pPlaneB = aSurfaces[0] as IwBSPlane;

                if (pPlaneB == null)
                {
                    IwAssert.Fails();
                }

                bool bUnionCoincidence;
                // The Boolean below assumes both faces lie in one plane. Coincident planes are the
                // precondition for relating faces edge to edge instead of intersecting them in 3D.
                pPlaneA.UnionCoincidenceDomains(pPlaneB, out bUnionCoincidence);

                if (!bUnionCoincidence)
                {
                    IwAssert.Fails();
                }

                // Intersecting first inserts the shared edges and vertices into both breps. The
                // GetCommon calls below read exactly those results, so this call must come before
                // them.
                pBoolean.IntersectInsertRelate();

                // At this point, all faces on the same side as either brep will be in a relation.
                // Now, we mark the intersections so that they can be deleted, before relating
                // walls.
                // This is needed for wall on the same side depending on the boolean
                // being performed.

                IwTArray<IwEdge> OpAEdges = new IwTArray<IwEdge>();
                IwTArray<IwEdge> OpBEdges = new IwTArray<IwEdge>();
                pBoolean.GetCommonEdges(OpAEdges, OpBEdges);

                // The return value is discarded. The call opens a fresh marking pass, so every
                // Mark/IsMarked below refers to this pass and not to marks left by earlier
                // operations.
                int unused = pBrepA.NewMark();

                // OpAEdges and OpBEdges are parallel arrays: index i in one is the partner of
                // index i in the other. Both are marked so they count as shared boundary.
                for (int iIndex = 0; iIndex < OpAEdges.Size; ++iIndex)
                {
                    IwEdge pEdgeA = OpAEdges[iIndex];
                    IwEdge pEdgeB = OpBEdges[iIndex];

                    pEdgeA.Mark();
                    pEdgeB.Mark();
                }

                // Mark common vertices since they have to remain in place.
                IwTArray<IwVertex> OpAVertices = new IwTArray<IwVertex>();
                IwTArray<IwVertex> OpBVertices = new IwTArray<IwVertex>();
                pBoolean.GetCommonVertices(OpAVertices, OpBVertices);

                IwTArray<IwEdge> pVertexEdges = new IwTArray<IwEdge>(32);
                IwTArray<IwEdgeuse> pEdgeuses = new IwTArray<IwEdgeuse>();
                for (int iIndex = 0; iIndex < OpAVertices.Size; ++iIndex)
                {
                    IwVertex pVertexA = OpAVertices[iIndex];
                    IwVertex pVertexB = OpBVertices[iIndex];

                    // Common vertices are marked so they stay in place. pVertexEdges is refilled
                    // on each pass, so after the loop it holds only the edges of the last vertex.
                    pVertexA.Mark();

                    pVertexB.Mark();

                    pVertexA.GetEdges(pVertexEdges);
                }

                for (int iIndex = 0; iIndex < OpAEdges.Size; ++iIndex)
                {
                    IwEdge pOpAEdge = OpAEdges[iIndex];
                    IwEdge pOpBEdge = OpBEdges[iIndex];

                    pOpAEdge.GetEdgeuses(pEdgeuses);

                    for (int iL = 0; iL < pEdgeuses.Size; ++iL)
                    {
                        // Must be a planar face, can only have one edgeuse, however,
                        // since brep's coincident, need to see which face(side)
                        // is inside the other brep.

                        IwEdgeuse outEdgeuse;

                        // OpAEdge's edgeuse.
                        IwEdgeuse pEdgeuse = pEdgeuses[iL];

                        // OpAEdge's face.
                        IwFace pFace = pEdgeuse.Face;

                        // Each face of A is handled at most once, even when it touches several
                        // common edges. After being marked, its matching B face is found through
                        // the radial sector around the partner edge and the two are related.
                        if (!pFace.IsMarked())
                        {
                            pFace.Mark();

                            // Try to find a sector around OpBEdge that is cointained within
                            // OpAEdge's face.
                            IwStatus stat = pOpBEdge.FindRadialSector(pEdgeuse, null, IwOrientationType.SameOrientation,
                                out outEdgeuse,
                                out IwFaceuse pFaceuse);

                            if (pFaceuse != null)
                            {
                                IwFace pFaceFromOperand = pFaceuse.Face;

                                pFaceFromOperand.Mark();

                                // The argument order is (A face, B face). The second loop below
                                // keeps this order by passing its operand face first.
                                pBoolean.Relate(pFace, pFaceFromOperand);
                            }
                        }
                    }

                    // Mark each of the faces as related for merging.

                    // OpBEdge's edgeuses.
                    pOpBEdge.GetEdgeuses(pEdgeuses);

                    for (int iL = 0; iL < pEdgeuses.Size; ++iL)
                    {
                        // In this case the marks are reversed...
                        IwEdgeuse outEdgeuse;
                        IwFaceuse pFaceuse;

                        IwEdgeuse pEdgeuse = pEdgeuses[iL];

                        // OpBEdge's face.
                        IwFace pFace = pEdgeuse.Face;

                        if (!pFace.IsMarked())
                        {
                            pFace.Mark();

                            // Attempt to find the corresponding radial sector within OpAEdge.
                            try
                            {
                                // A failed sector search for a B face only skips that edgeuse. It
                                // does not abort the Boolean. Because the face was already marked,
                                // it will not be retried through another edge.
                                IwStatus stat = pOpAEdge.FindRadialSector(pEdgeuse, null, IwOrientationType.SameOrientation,
                                    out outEdgeuse,
                                    out pFaceuse);
                            }
                            catch
                            {
                                continue;
                            }

                            if (pFaceuse != null)
                            {
                                IwFace pFaceFromOperand = pFaceuse.Face;

                                pFaceFromOperand.Mark();

                                pBoolean.Relate(pFaceFromOperand, pFace);
                            }
                        }
                    }
                }

                IwTArray<IwFace> aFacesToDelete = new IwTArray<IwFace>();

                IwTArray<IwFace> aFacesA = new IwTArray<IwFace>();

                pBrepA.GetFaces(aFacesA);

                for (int i = 0; i < aFacesA.Size; i++)
                {
                    bool bInside = false;

                    // Operand B
                    IwFace pFace = aFacesA[i];

                    // A face of A counts as inside only if it was related to a B face above. An
                    // unrelated face lies outside B.
                    if (pBoolean.GetOther(pFace) != null)
                    {
                        // InsertRelate() stores off the relation within the brep doing the containment.
                        bInside = true;
                    }

                    // Only Intersection2D and Difference2D remove faces of A. Intersection keeps
                    // the faces inside B, and Difference drops them. Union2D and Merge2D leave A's
                    // faces alone and add B's outside faces in the next loop.
                    switch (eBooleanType)
                    {
                        case Iw2DBooleanOperationType.Intersection2D:
                            {
                                if (!bInside)
                                {
                                    aFacesToDelete.Add(pFace);
                                }
                            }
                            break;
                        case Iw2DBooleanOperationType.Difference2D:
                            {
                                if (bInside)
                                {
                                    aFacesToDelete.Add(pFace);
                                }
                            }
                            break;
                    }
                }

                pBoolean.DeleteFaces(aFacesToDelete, false);

                // We need to sew the faces if a merge is about to happen.
                bool bNewFacesCreated = false;
                IwTArray<int> aOutSense = new IwTArray<int>();
                IwTArray<IwCurve> paOutCurves = new IwTArray<IwCurve>();
                IwTArray<IwBSplineCurve> papaOutSegCurves = new IwTArray<IwBSplineCurve>();
                IwTArray<IwOrientationType> paOutTags = new IwTArray<IwOrientationType>();
                IwTArray<IwVector3d> attrDataArr = new IwTArray<IwVector3d>();

                IwTArray<IwFace> aFacesB = new IwTArray<IwFace>();

                pBrepB.GetFaces(aFacesB);

                for (int i = 0; i < aFacesB.Size; i++)
                {
                    bool bInside = false;

                    IwFace pFace = aFacesB[i];

                    // For B, containment is tested with GetBrep, not with GetOther as for A. Faces
                    // that have a relation are treated as already covered by A.
                    if (pBoolean.GetBrep(pFace) != null)
                    {
                        bInside = true;
                    }

                    switch (eBooleanType)
                    {
                        case Iw2DBooleanOperationType.Union2D:
                        case Iw2DBooleanOperationType.Merge2D:
                            {
                                if (!bInside)
                                {
                                    bNewFacesCreated = true;
                                    // The output arrays are reset on every face because
                                    // CreateCurvesFromFace appends to them. Without the reset, a
                                    // later face would receive the loops of earlier faces as well.
                                    aOutSense.ReSet();
                                    paOutCurves.ReSet();
                                    paOutTags.ReSet();
                                    attrDataArr.ReSet();

                                    pFace.CreateCurvesFromFace(IwOrientationType.SameOrientation, aOutSense, paOutCurves,
                                        null, paOutTags, attrDataArr);

                                    // Create new face and CopyShallow loops.
                                    IwRegion pNewRegion;
                                    IwShell pNewShell;
                                    IwFace pNewFace;

                                    // B's outside face is rebuilt in A from its trim curves, on
                                    // A's plane and in A's infinite region. This only works
                                    // because of the coincidence check above.
                                    pBrepA.MakeFaceWithCurves(pBrepA.InfiniteRegion, aOutSense, paOutCurves, null, paOutTags,
                                        attrDataArr, pPlaneA, pPlaneA.NaturalUVDomain, IwOrientationType.SameOrientation,
                                        out pNewRegion,
                                        out pNewShell, out pNewFace);
                                }
                            }
                            break;
                    }
                }

                // Merge2D keeps the copied faces as separate pieces. Union2D sews them to A and
                // then removes the seams that sewing left behind.
                if ((bNewFacesCreated) && (eBooleanType != Iw2DBooleanOperationType.Merge2D))
                {
                    int unused1, unused2;
                    double dToMin, dToMax;

                    pBrepA.SewFaces(pBrepA.Tolerance, out unused1, out unused2, out dToMin, out dToMax);

                    // Delete manifoldL edges from sew.
                    pBrepA.GetEdges(OpAEdges);

                    for (int iIndex = 0; iIndex < OpAEdges.Size; ++iIndex)
                    {
                        IwEdge pPossibleManFoldEdge = OpAEdges[iIndex];

                        // After sewing, a manifold edge has a face on both sides. In a
                        // single-plane sheet that is an interior seam between A and a copied face,
                        // so deleting it joins the two regions.
                        if (pPossibleManFoldEdge.IsManifold())
                        {
                            pBrepA.DeleteEdge(pPossibleManFoldEdge, false);
                        }
                    }

                    pBrepA.GetVertices(OpAVertices);

                    for (int iIndex = 0; iIndex < OpAVertices.Size; ++iIndex)
                    {
                        IwVertex pPossibleVertex = OpAVertices[iIndex];

                        // A vertex left with no edges after the seam removal is removed as well.
                        // OpAEdges is reused here as scratch storage.
                        pPossibleVertex.GetEdges(OpAEdges);

                        if (OpAEdges.Size == 0)
                        {
                            pBrepA.DeleteVertex(pPossibleVertex, false);
                        }
                    }
                }

                rpResult = pBrepA;
            }
            catch
            {
                // On any exception, rpResult stays null and A's editing state is restored. Partial
                // edits to either brep are not undone.
                pBrepA.EditingEnabled = bEditA;
            }
        }

        public static void OffsetProfile(
            IwTArray<IwCurve> r3DCurves,
            double dApproximationTolerance,
            double dOffsetDistance,
            int lOffsetType,
            bool bRoundCorners,
            bool bShellResult,
            out IwBrep pResult,
            IwVector3d? cpOptZAxis
        )
        {
            IwAssert.Fails();
            pResult = null;

            IwBrep pPlaneBrep = new IwBrep();
            // Size of profiles in world coordinates
            IwExtent3d ext = new IwExtent3d();
            ext.Init();

            double dMinLength = 1.7976931348623158e+307;

            for (int ii = 0; ii < r3DCurves.Size; ++ii)
            {
                IwExtent3d extTmp = new IwExtent3d();

                r3DCurves[ii].CalculateBoundingBox(r3DCurves[ii].NaturalInterval, ref extTmp);

                ext.Union(extTmp, ref ext);

                // Find the "length" of the shortest profile
                double dLen = r3DCurves[ii].ApproximateLength(r3DCurves[ii].NaturalInterval, 5);

                if (dLen < dMinLength)
                {
                    dMinLength = dLen;
                }
            }

            IwVector3d tempDiagonalVect = ext.DiagonalVector;
            double dExtDiagonal = tempDiagonalVect.Length();

            // If the approximation tolerance is too high, decrement it
            if (dApproximationTolerance > dMinLength / 10.0)
            {
                // The tolerance is capped at a tenth of the shortest curve. For example, a
                // shortest curve 0.5 long caps it at 0.05, so no curve is smaller than the
                // tolerance.
                dApproximationTolerance = dMinLength / 10.0;
            }

            double dApprox = Math.Min(dExtDiagonal * 0.000001, dApproximationTolerance);

            pPlaneBrep.SetTolerance(dApproximationTolerance);

            IwTArray<IwFace> pFace = new IwTArray<IwFace>();

            pPlaneBrep.EditingEnabled = true;

            pPlaneBrep.MakeComposites = true;

            IwTArray<int> aOutSense = new IwTArray<int>();

            IwTArray<IwCompositeCurve> aCompCurves = new IwTArray<IwCompositeCurve>();

            IwTArray<IwCompositeCurve> aCompCurvesTemp = new IwTArray<IwCompositeCurve>();

            IwVector3d pNormal = new IwVector3d();

            if (pPlaneBrep.CreatePlanarFacesWith3DCurves(pPlaneBrep.InfiniteRegion, r3DCurves, pPlaneBrep.Tolerance, pFace) == IwStatus.IW_SUCCESS)
            {
                for (int iIndex = 0; iIndex < pFace.Size; ++iIndex)
                {
                    IwFace pIWFace = pFace[iIndex];

                    pIWFace.Surface.EvaluateNormal(pIWFace.UVDomain.Evaluate(0.5, 0.5), true, true, out pNormal);

                    pIWFace.CreateComposites(aCompCurvesTemp);

                    for (int iInnerIndex = 0; iInnerIndex < aCompCurvesTemp.Size; ++iInnerIndex)
                    {
                        // Every composite receives the same offset side, lOffsetType: 1 for one
                        // side and 2 for the other.
                        aOutSense.Add(lOffsetType);
                    }

                    int unused = aCompCurves.Append(aCompCurvesTemp);

                    // Have the z axis point out of the 3d curves.
                    if (cpOptZAxis.HasValue)
                    {
                        pNormal = cpOptZAxis.Value;
                    }
                }
            }
            else if (cpOptZAxis.HasValue)
            {
                pNormal = cpOptZAxis.Value;

                IwTArray<IwCurve> paCurves = new IwTArray<IwCurve>();

                foreach (IwCurve pCurve in r3DCurves)
                {
                    if (pCurve is IwBSplineCurve)
                    {
                        paCurves.Add(pCurve);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }

                // Build composites.
                IwCompositeCurve.BuildCompositesFromCurves(paCurves, false, dApproximationTolerance,
                    dApproximationTolerance, 0, 0, 0, 0, aCompCurves);

                for (int iIndex = 0; iIndex < aCompCurves.Size; ++iIndex)
                {
                    aOutSense.Add(lOffsetType);
                }
            }
            else
            {
                IwAssert.Fails();
            }

            IwOffsetCornerType joinType = IwOffsetCornerType.LinearExtension;

            if (bRoundCorners)
            {
                joinType = IwOffsetCornerType.FilletCorner;
            }

            IwTArray<IwBSplineCurve> paResult = new IwTArray<IwBSplineCurve>();

            IwCompositeCurve.CreateOffsetsOfManyCurves(
                    aCompCurves, aOutSense, dApproximationTolerance, pNormal, joinType,
                    true, // Offset on the plane.
                    dOffsetDistance,
                    paResult
                );

            IwBrep pBrep = new IwBrep();
            pBrep.EditingEnabled = true;
            pBrep.MakeComposites = true;
            // The result brep's tolerance is one millionth of the profile diagonal. A diagonal of
            // 100 gives 1e-4.
            pBrep.SetTolerance(dExtDiagonal * 0.000001);

            IwTArray<IwCurve> pConvertArray = new IwTArray<IwCurve>();

            for (int iIndex = 0; iIndex < paResult.Size; ++iIndex)
            {
                IwCurve pNewCurve;
                paResult[iIndex].Copy(out pNewCurve);

                pConvertArray.Add(pNewCurve);
            }

            try
            {
                IwTArray<IwCurve> paCurves = new IwTArray<IwCurve>();

                foreach (IwBSplineCurve pBSplineCurve in paResult)
                {
                    paCurves.Add(pBSplineCurve);
                }

                // Create face.
                if (pBrep.CreatePlanarFacesWith3DCurves(pBrep.InfiniteRegion, paCurves, pBrep.Tolerance, pFace) != IwStatus.IW_SUCCESS)
                {
                    IwAssert.Fails();
                }

                // Boolean - if offset distance is 0.0, leave shell as is.
                if (IwMath.IsZero(dOffsetDistance))
                {
                    bShellResult = false;
                }

                if (bShellResult && lOffsetType == 1)
                {
                    // For type 1 the difference is original minus offset, and for type 2 it is
                    // offset minus original. In both cases the larger region is the first operand.
                    Boolean2D(pPlaneBrep, pBrep, Iw2DBooleanOperationType.Difference2D, out pResult);
                }
                else if (bShellResult && lOffsetType == 2)
                {
                    Boolean2D(pBrep, pPlaneBrep, Iw2DBooleanOperationType.Difference2D, out pResult);
                }
                else
                {
                    pResult = pBrep;
                }
            }
            catch
            {
                // If all else fails, revert the the curves as is.
                for (int iIndex = 0; iIndex < paResult.Size; ++iIndex)
                {
                    IwEdge pEdge;
                    IwCurve pNewCurve;
                    pConvertArray[iIndex].Copy(out pNewCurve);
                    pBrep.CreateWireEdgeFromCurve(pNewCurve, pNewCurve.NaturalInterval, out pEdge);
                }
                pResult = pBrep;
            }
        }
    }
}
