using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;
namespace Teltazo.SolidsSharp.Fillet
{
/// <summary>Creates fillet surfaces by setting the cross-section curve
/// to be a scaled blend of the tangent curves at its endpoints. The skinning
/// algorithm, IwBSplineSurface::CreateSkinnedSurface, is called to create the 
/// fillet surface from the surface's center line and the cross-section curves.</summary>
public class IwBlendCurveCrossSectionFSG :IwFilletSurfaceGenerator
{
   /// \cond HIDDEN_SYMBOLS

   private int m_lContinuity;
   private double m_dBlendScale;
   /// \endcond hidden_symbols

   /// <summary>
   ///  Constructor</summary>
   /// <param name="dBlendScale">Scales the crosssection curve.</param>
   /// <param name="lContinuity"> Order of continuity to use in the
   /// crossection curve blending algorithm.</param>
   public IwBlendCurveCrossSectionFSG(double dBlendScale, int lContinuity)
   {
      m_dBlendScale = dBlendScale;
      m_lContinuity = lContinuity;
   }
   /// <summary>
   /// creates a cross-section curve (centered at the origin)
   /// that blends the tangents defined by two points as described
   /// in IwFilletGeom.
   /// 
   /// The code handles special cases but essentially does:
   /// * Creates an IwEllipse that represents a circular arc, center "center", and
   /// normal to the plane of the points p1 and p2
   /// * gets the tangents from the ellipse at the endpoints,
   /// unitizes these tangents, and passes the result to
   /// IwBSplineCurve::CreateScaledFairBlendCurve</summary>
   /// <param name="pSurf1">The first face.</param>
   /// <param name="pSurf2">The second face.</param>
   /// <param name="pUV1">Parameters on face 1 corresponding to the fillet point.</param>
   /// <param name="pUV2">Parameters on face 2 corresponding to the fillet point.</param>
   /// <param name="sCenter">The current point on the fillet's spine curve.</param>
   /// <param name="sP1">Rail point on face 1 in 3D.</param>
   /// <param name="sP2">Rail point on face 2 in 3D.</param>
   /// <param name="dApproximationTol"> Spatial tolerance.</param>
   /// <param name="rpCrossSectionCurve">The output cross-section curve.</param>
   public override void CreateCrossSection(IwSurface pSurf1, IwSurface pSurf2, IwVector2d? pUV1, IwVector2d? pUV2, IwVector3d sCenter, IwVector3d sP1, IwVector3d sP2, double dApproximationTol, out IwCurve rpCrossSectionCurve )
   {
      IwVector3d v1 = sP1 - sCenter;
      IwVector3d v2 = sP2 - sCenter;
      double dMag1;
      double dMag2;
      // When the two rail points coincide within tolerance there is no arc to blend, so the
      // section collapses to a curve at a single point.
      if (sP1.DistanceBetween(sP2) < dApproximationTol)
      {
         IwBSplineCurve pBlendCurve;
         IwBSplineCurve.CreatePointCurve(sP1, 2, out pBlendCurve);
         rpCrossSectionCurve = pBlendCurve;
         return;
      }
      dMag1 = v1.Length();
      dMag2 = v2.Length();
      // A rail point on the spine point gives a zero radial vector, which cannot be unitized or
      // give a plane.
      if (dMag1 < 1e-12 || dMag2 < 1e-12)
         IwAssert.Fails();

      v1.Unitize();
      v2.Unitize();

      // The cross product fixes the plane of the section. It degenerates when v1 and v2 are
      // parallel or opposite, which the angle checks below reject.
      IwVector3d normal = v1 * v2;
      normal.Unitize();
      double angle;
      normal.CCWAngleBetweenInRadians(v1, v2, out angle);

      // An angle near 0 or near pi leaves the normal ill defined, so both ends are rejected.
      if (Math.Abs(angle) < 1e-6)
         IwAssert.Fails();

      if (Math.Abs(angle) > Math.PI - 1e-6)
         IwAssert.Fails();

      // Flipping the normal makes the counterclockwise angle from v1 to v2 positive. The angle is
      // then measured again so that it matches the new normal.
      if (angle < 0.0)
         normal = -normal;

      normal.CCWAngleBetweenInRadians(v1, v2, out angle);

      if (angle < 1e-12)
         IwAssert.Fails();

      // The 2nd basis vector comes from crossing the normal with 'v1'.  We're
      // trying to make the plane of the ellipse coincident with the radial
      // vector 'v1', the normal vector for the plane is 'normal', and we're
      // crossing these to find the other basis vector.
      IwAxis2Placement a2p = new IwAxis2Placement(false);
      // dir2 lies in the plane at right angles to v1. Crossing it back with the normal gives dir1
      // along v1, so the arc starts at sP1.
      IwVector3d dir2 = normal * v1;
      IwVector3d dir1 = dir2 * normal;
      dir1.Unitize();
      dir2.Unitize();
      a2p.SetCanonical(sCenter, dir1, dir2);

      // The extent is in degrees. For example, an angle of pi/2 gives 0 to 90.
      IwPeriodicExtent1d angleExtent = new IwPeriodicExtent1d(0.0, angle * 180.0 / Math.PI);

      // Both radii equal dMag1, so the ellipse is a circular arc. It runs from sP1 toward sP2 but
      // is not forced to pass through sP2 when the two radii differ.
      IwEllipse pEllipse = new IwEllipse(a2p.Origin, a2p.XAxis, a2p.YAxis, angleExtent, dMag1, dMag1, 3);

      IwVector3d[] position = new IwVector3d[2];
      // With one derivative requested, position[0] receives the point and position[1] the first
      // derivative. Only the derivative is used, and the given rail points serve as the ends.
      pEllipse.Evaluate(pEllipse.NaturalInterval.Min, 1, true, position);

      IwTArray<IwVector3d> pt = new IwTArray<IwVector3d>();
      IwTArray<IwVector3d> tVec = new IwTArray<IwVector3d>();

      pt.Add(sP1);
      position[1].Unitize();
      tVec.Add(position[1]);
      // tMag1 copies the tangent after unitizing, so it has length 1.
      IwVector3d tMag1 = new IwVector3d(position[1]);

      pEllipse.Evaluate(pEllipse.NaturalInterval.Max, 1, true, position);
      position[1].Unitize();
      pt.Add(sP2);
      tVec.Add(position[1]);
      IwVector3d tMag2 = new IwVector3d(position[1]);

      tMag2.Unitize();
      // The second tangent gets the same length as the first, so both ends are equally weighted in
      // the surface derivative projection below.
      tMag2 = tMag2 * tMag1.Length();
      IwTArray<IwVector3d> pAdditionalTanData = null;
      IwTArray<IwVector3d> rAdditionalTanData = new IwTArray<IwVector3d>();

      // Sets up for cross product derivative surface blending
      if (m_lContinuity > 1)
      {
         if (pUV1 != null)
         {
            if (pUV2 != null)
            {
               IwVector2d uv1PrimeVector = new IwVector2d();
               IwVector2d uv2PrimeVector = new IwVector2d();

               IwStatus pStatus;
               // The 3D tangents are dropped into each face's parameter space to give the
               // direction in which the higher-order derivatives are taken.
               pStatus = pSurf1.DropVector(pUV1.Value, true, true, tMag1, out uv1PrimeVector);
               pStatus = pSurf2.DropVector(pUV2.Value, true, true, tMag2, out uv2PrimeVector);

               IwVector3d vec1_1;
               IwVector3d vec2_1;
               if (m_lContinuity == 2)
               {
                  IwVector3d vec1_2;

                  pSurf1.ComputeHigherOrderDerivs(pUV1.Value, uv1PrimeVector, out vec1_2);
                  pSurf1.EvaluatePoint(pUV1.Value, out vec2_1);

                  // With continuity 2 the list holds two vectors: face 1, then face 2.
                  rAdditionalTanData.Add(vec1_2);

                  IwVector3d vec2_2;
                  pSurf2.ComputeHigherOrderDerivs(pUV2.Value, uv2PrimeVector, out vec2_2);

                  rAdditionalTanData.Add(vec2_2);

                  pSurf2.EvaluatePoint(pUV2.Value, out vec1_1);
               }
               if (m_lContinuity == 3)
               {
                  IwVector3d vec10;
                  IwVector3d vec20;

                  pSurf1.ComputeHigherOrderDerivs(pUV1.Value, uv1PrimeVector, out vec10, out vec20);
                  pSurf1.EvaluatePoint(pUV1.Value, out vec2_1);
                  // With continuity 3 the list holds four vectors in this order: face 1 first
                  // order, face 2 first order, face 1 second order, face 2 second order.
                  rAdditionalTanData.Add(vec10);

                  IwVector3d vec11;
                  IwVector3d vec21;
                  pSurf2.ComputeHigherOrderDerivs(pUV2.Value, uv2PrimeVector, out vec11, out vec21);
                  rAdditionalTanData.Add(vec11);
                  pSurf2.EvaluatePoint(pUV2.Value, out vec1_1);
                  rAdditionalTanData.Add(vec20);
                  rAdditionalTanData.Add(vec21);
               }
               pAdditionalTanData = rAdditionalTanData;
            }
         }
      }

      // pt and tVec always hold exactly two entries, the start at sP1 and the end at sP2.
      rpCrossSectionCurve = IwBSplineCurve.CreateScaledFairBlendCurve(m_dBlendScale, pt, tVec, pAdditionalTanData, false);

   }
   /// <summary>
   /// Creates a b-spline surface by skinning circular cross-sections
   /// perpendicular to the surface's center line. The surface's center line ("spine")
   /// and the end points of its rail curves must already be established. The center line is
   /// a sequence of points that act as guides for generating the fillet surface.</summary>
   /// <param name="rFilletSolver">A solver containing input geometry and tools.</param>
   /// <param name="pCenterLine">A spine passing through the points at the origins of the cross-sections.</param>
   /// <param name="pRail1Curve">A curve on a face
   /// that is on one "side" of the spine and close to it. When
   /// creating a fillet surface, the pRail1Curve is usually offset along
   /// the normal of surface 1 from the desired connection point.</param>
   /// <param name="pRail2Curve">A curve on the face that is on the
   /// other "side" of the spline and close to it. When creating a fillet surface,
   /// pRail2Curve is usually offset along the normal of surface 2 from the
   /// desired connection point.</param>
   /// <param name="crFilletPoints">Intersection points and rail endpoint locations.</param>
   /// <param name="pSurf1">A surface with which the fillet surface is to be tangent-connected
   /// at pRail1Curve.</param>
   /// <param name="pUV1">A curve on the surface pSurf1 that represents pRail1Curve in 
   /// the pSurf1's parameter space.</param>
   /// <param name="pSurf2">A surface with which the fillet surface is to be tangent-connected
   /// at pRail2Curve.</param>
   /// <param name="pUV2">A curve on the surface pSurf2 that represents pRail2Curve in 
   /// the pSurf2's paramater space.</param>
   /// <param name="rpFilletSurface">The created fillet surface.</param>
   public override void CreateSurface(IwFilletSolver rFilletSolver, IwBSplineCurve pCenterLine, IwBSplineCurve pRail1Curve, IwBSplineCurve pRail2Curve, IwTArray<IwTsectPnt> crFilletPoints, IwSurface pSurf1, IwCurve pUV1, IwSurface pSurf2, IwCurve pUV2, out IwBSplineSurface rpFilletSurface)
   {
      double dApproximationTol = rFilletSolver.ApproximationTol;
      bool bNeedG1Continuity = false;
      // Only the constant radius solver asks for G1 continuity.
      if (rFilletSolver.SolverType == IwFilletSolverType.ConstantRadius) { bNeedG1Continuity = true; }
      CreateSurfaceFromCurves(pCenterLine, pRail1Curve, pRail2Curve, dApproximationTol, bNeedG1Continuity, pSurf1, pUV1, pSurf2, pUV2, out rpFilletSurface);
   }

   public void CreateSurfaceFromCurves(IwBSplineCurve rCenterLine, IwBSplineCurve rRail1Curve, IwBSplineCurve rRail2Curve, double dApproximationTol, bool bNeedG1Continuity, IwSurface pSurf1, IwCurve pUV1, IwSurface pSurf2, IwCurve pUV2, out IwBSplineSurface rpFilletSurface)
   {
      // The output stays null if the rail sweep fails below.
      rpFilletSurface = null;
      // Make sure the rails have enough knot intervals; the longest interval
      // is split in half until there are at least three of them.
      IwTArray<double> pKnotArray = new IwTArray<double>();
      IwTArray<double> cKnotArray = new IwTArray<double>();
            rRail1Curve.GetKnots(pKnotArray);
            rRail2Curve.GetKnots(cKnotArray);

      // Both rails must have the same knot count, because every knot is inserted into both at the
      // same parameter. From here on, only rail 1's knots are read again.
      if (cKnotArray.Size != pKnotArray.Size)
         IwAssert.Fails();

      IwTArray<IwBSplineCurve> pCurves = new IwTArray<IwBSplineCurve>(pKnotArray.Size * 2);
      IwTArray<double> prams = new IwTArray<double>();
      // first off subdivde the knot spacing so that the degree boost won't
      // throw lots of iprs into the middle of the fillet.
      if (pKnotArray.Size == 2)
      {
         double segmentLength = (pKnotArray[1] - pKnotArray[0]) / 3.0;
         double p1 = pKnotArray[0] + segmentLength;
         double p2 = p1 + segmentLength;

         rRail1Curve.InsertOneKnot(p1, 1);
         rRail2Curve.InsertOneKnot(p1, 1);
         rRail1Curve.InsertOneKnot(p2, 1);
         rRail2Curve.InsertOneKnot(p2, 1);
                rRail1Curve.GetKnots(pKnotArray);
      }

      // The longest span is halved until there are at least four knots, that is, three spans.
      while (pKnotArray.Size < 4)
      {
         int insLoc = 0;
         double dist = 0.0;

         for (int rrkanLoop = 1; rrkanLoop < pKnotArray.Size; rrkanLoop++)
         {
            double dtmp = pKnotArray[rrkanLoop] - pKnotArray[rrkanLoop - 1];

            if (dtmp > dist)
            {
               insLoc = rrkanLoop;
               dist = dtmp;
            }
         }
         double param = (pKnotArray[insLoc] + pKnotArray[insLoc - 1]) / 2.0;
         rRail1Curve.InsertOneKnot(param, 1);
         rRail2Curve.InsertOneKnot(param, 1);
                rRail1Curve.GetKnots(pKnotArray);
      }
      // This is checked over the rail's interval, because sections are taken at rail knot
      // parameters.
      bool isCenterPeriodic = rCenterLine.IsPeriodic(rRail1Curve.NaturalInterval);

      for (int ppCntr = 1; ppCntr < pKnotArray.Size; ppCntr++)
      {
         IwVector3d pCenter;
         IwVector3d pRail1Pt;
         IwVector3d pRail2Pt;

         // iInteriorCount is 0, so each span yields only its two end sections. The start of every
         // span after the first is skipped because it equals the previous span's end. That gives
         // one section per knot, matching prams.
         for (int iInteriorCount = 0, iSectionCntr = 0; iSectionCntr <= iInteriorCount + 1; iSectionCntr++)
         {
            // assuming that the initial knot spacing is large enough for this to be ok.
            double param = pKnotArray[ppCntr - 1] + iSectionCntr * (pKnotArray[ppCntr] - pKnotArray[ppCntr - 1]) / (iInteriorCount + 1.0);

            if (iSectionCntr == 0)
               param = pKnotArray[ppCntr - 1];

            if (iSectionCntr == iInteriorCount + 1)
               param = pKnotArray[ppCntr];

            if (iSectionCntr == 0 && ppCntr != 1)
            {
               // The last crossection of the previous span is used.
            }
            else
            {
               rCenterLine.EvaluatePoint(param, out pCenter);
               rRail1Curve.EvaluatePoint(param, out pRail1Pt);
               rRail2Curve.EvaluatePoint(param, out pRail2Pt);

               IwVector2d? v1 = null;
               IwVector2d? p2 = null;

               // crossSectionUVParms1 and crossSectionUVParms2 are the parameters of pSurf1 and pSurf2 that correspond to the
               // fillet point.
               IwVector2d crossSectionUVParms1 = new IwVector2d();
               IwVector2d crossSectionUVParms2 = new IwVector2d();

               // Without UV curves, no face parameters are passed.
               if (pUV1 != null && pUV2 != null)
               {
                  IwVector3d uv1;
                  IwVector3d uv2;
                  pUV1.EvaluatePoint(param, out uv1);
                  pUV2.EvaluatePoint(param, out uv2);
                  crossSectionUVParms1 = new IwVector2d(uv1.x, uv1.y);
                  crossSectionUVParms2 = new IwVector2d(uv2.x, uv2.y);
                  v1 = crossSectionUVParms1;
                  p2 = crossSectionUVParms2;
               }

               IwCurve pCurve = null;
               // On a periodic spine, the last span's closing section is a copy of the first one,
               // so the seam matches exactly.
               if (isCenterPeriodic && ppCntr == pKnotArray.Size - 1)
               {
                  pCurve = new IwBSplineCurve(pCurves[0]);
               }
               else
               {
                  CreateCrossSection(pSurf1, pSurf2, v1, p2, pCenter, pRail1Pt, pRail2Pt, dApproximationTol, out pCurve);
               }
               prams.Add(param);
               pCurves.Add(pCurve.GetNURBS(true));
            }
         }
      }

      double angleTol = 1e-8;
      IwVector3d lsp;
      IwVector3d lep;
      bool railIsLine = rCenterLine.IsLine(11, angleTol, out lsp, out lep);

      // Only a degree 1 spine counts as a line.
      if (rCenterLine.Degree != 1 && railIsLine)
         railIsLine = false;

      bool isLinear = false;

      if (railIsLine)
      {
         isLinear = true;
         IwVector3d startpt;
         IwVector3d endvec;
         bool rrlresult = rRail1Curve.IsLine(11, angleTol, out startpt, out endvec);

         // stops us from trying to make a surface out of a line,
         // which is going to crash when we try to get
         // greville abcissa or draw it as a line...

         double relang;
         // The ruled case also needs each rail to be a line parallel to the spine within 1e-6
         // radians.
         endvec.AngleBetweenInRadians(lep, out relang);

         if (!rrlresult || relang > 1e-6) { isLinear = false; }
         bool rr1result = rRail2Curve.IsLine(11, angleTol, out startpt, out endvec);


         endvec.AngleBetweenInRadians(lep, out relang);

         if (!rr1result || relang > 1e-6) { isLinear = false; }
      }

      IwBSplineSurface pResultSurface = null;

      if (isLinear)
      {  // everything is a line.  we happen to know
         // it's a ruled surface...
         IwBSplineCurve aCurve = pCurves[0];
         IwBSplineCurve bCurve = pCurves.LastElement;
         // The ruled surface spans the first and last sections. Its u range is then set to the
         // rail interval and its v range to 0 to 1, so the parameters agree with the rails.
         IwBSplineSurface.CreateRuledSurface(aCurve, bCurve, IwSrfParamType.UDirection, out pResultSurface);
         // promote it linearly to fit the rails
         IwExtent1d i1e = rRail1Curve.NaturalInterval;
         IwExtent2d se2 = new IwExtent2d(new IwVector2d(i1e.Min, 0.0), new IwVector2d(i1e.Max, 1.0));
         pResultSurface.Reparameterize(se2);
      }
      else
      {
         double arcRadius;
         double startAngle;
         double endAngle;
         IwAxis2Placement arcPlacement = new IwAxis2Placement(false);

         bool railIsArc = rCenterLine.IsArc(11, angleTol, ref arcPlacement, out arcRadius, out startAngle, out endAngle);

         // Code exists for IwSrfOfRev constructed surfaces to check for
         // critical points.  arcs in the spine will often need those.
         bool isArc = false;

         if (railIsArc)
         {
            // Revolution is used only when the spine and both rails are degree 2 arcs.
            if (rCenterLine.Degree == 2)
            {
               isArc = true;
               double arad2;
               double st2;
               double et2;
               IwAxis2Placement apl2 = new IwAxis2Placement(false);
               bool rn1arc = rRail1Curve.IsArc(11, angleTol, ref apl2, out arad2, out st2, out et2);

               if (!rn1arc) { isArc = false; }

               if (rRail1Curve.Degree != 2) { isArc = false; }
               bool r2na = rRail2Curve.IsArc(11, angleTol, ref apl2, out arad2, out st2, out et2);

               if (!r2na) { isArc = false; }

               if (rRail2Curve.Degree != 2) { isArc = false; }
            }
         }

         if (isArc)
         {
            // The first section is swept about the spine arc's axis through endAngle. The surface
            // is then reparameterized like the ruled case.
            IwBSplineSurface.CreateSurfOfRevolution(pCurves[0], arcPlacement.Origin, arcPlacement.ZAxis,
                                   endAngle, out pResultSurface, false);
            IwExtent1d railInt = rRail1Curve.NaturalInterval;
            IwExtent2d expT2E = new IwExtent2d(new IwVector2d(railInt.Min, 0.0), new IwVector2d(railInt.Max, 1.0));
            pResultSurface.Reparameterize(expT2E);
         }
         else
         {
            // We're making a skin surface, but make the 1st and last endcondition
            // B-Splines simple corners.
            IwBSplineSurface[] ppSrf = new IwBSplineSurface[2];

            // When both rails are closed, the last section is replaced by a copy of the first, so
            // the skin closes on identical curves.
            if (rRail1Curve.IsClosed(rRail1Curve.NaturalInterval))
            {
               if (rRail2Curve.IsClosed(rRail2Curve.NaturalInterval))
               {
                  IwCurve pCrvClone;
                  pCurves[0].Copy(out pCrvClone);
                  pCurves.LastElement.Dispose();
                  pCurves.RemoveLast();
                  pCurves.Add(pCrvClone as IwBSplineCurve);

               }
            }

            // A rail usage of 0 skins through the sections at the knot parameters in prams. Any
            // other value sweeps the sections along both rails.
            if (m_lRailUsage == 0)
            {
               IwBSplineSurface.CreateSkinnedSurface(pCurves, true, IwSrfParamType.UDirection, dApproximationTol, null, null, false, prams, ppSrf, out pResultSurface, null);
            }
            else
            {
               IwTArray<IwBSplineCurve> pCurveArray = new IwTArray<IwBSplineCurve>() { rRail1Curve, rRail2Curve };
               IwStatus fbstatus = IwBSplineSurface.CreateRailsSweeperSurface(pCurveArray, pCurves, out pResultSurface, null);

               // A failed sweep leaves rpFilletSurface null.
               if (fbstatus != IwStatus.IW_SPA_SUCCESS)
               {
                  IwAssert.Fails();
                  return;
               }
            }

            // The end-condition surfaces filled by skinning are not part of the result, so they
            // are disposed.
            for (int txxtLoop = 0; txxtLoop < 2; txxtLoop++)
            {
               if (ppSrf[txxtLoop] != null) { ppSrf[txxtLoop].Dispose(); }
            }
         }
      }
      rpFilletSurface = pResultSurface;
      return;
   }
   /// <summary>Scales the cross-section curve.</summary>
   public double BlendScale { get { return m_dBlendScale; } }

   /// <summary>Order of continuity to use in the
   /// crossection curve blending algorithm.</summary>
   public int Continuity {get { return m_lContinuity; } }

   /// <summary>This property will return IwFilletSurfaceGeneratorType::BlendCurve.</summary>
   public override IwFilletSurfaceGeneratorType FilletSurfaceGeneratorType { get { return IwFilletSurfaceGeneratorType.BlendCurve; } }
}
}
