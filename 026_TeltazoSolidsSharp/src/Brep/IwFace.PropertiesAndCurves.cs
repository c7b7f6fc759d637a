namespace Teltazo.SolidsSharp.Brep {
  using System;
  using Teltazo.SolidsSharp.Core;
  using Teltazo.SolidsSharp.Curve;
  using Teltazo.SolidsSharp.Performance;
  using Teltazo.SolidsSharp.Surface;
  using Teltazo.SolidsSharp.BrepOperations;
  using System.Collections.Generic;

  /**
   * @class IwFace
   * @brief IwFace class
   *
   * A face is a bounded two-dimensional element of an IwBrep that has an underlying surface
   * geometry. An IwFace belongs to two IwFaceuses, called the upward and downward faceuses.
   * The face's orientation is the same as its upward faceuse.
   *
   * Every face is contained within two body objects:  The IwRegion positioned above the face
   * and the IwRegion positioned below face.  The IwFace class has no explicit topological
   * attributes pointing to these two regions. Instead, the regions are accessed through the
   * IwFace’s upward and downward faceuses. The upward faceuse is positioned above the face and
   * the downward faceuse is positioned below the face.
   *
   * A region on a certain side of a face corresponds uniquely to a faceuse positioned on that
   * side of the face. For example, region A is positioned above the face if and only if
   * region A is contained in the face’s upward faceuse. Region B is positioned below the face
   * if and only if region B is contained in the face’s downward faceuse. Because the IwRegion
   * class has an attribute telling whether the region is infinite or not, it is always
   * possible to determine which region is positioned above or below a face, even if one or
   * both of the two regions is the infinite region.
   */
  public partial class IwFace : IwTopology, IIdentifiable {

    //============================================================================

    /** @brief Computes volume and moment properties of a face extruded to a thickness.
     *         This contribution to region properties is needed to compute region properties. In
     *         this procedure one computes essentially the average of the region property of the
     *         region truncated at either side of a face. It is expected that this computation
     *         be followed by a series of computations on other faces of the same region, that
     *         with the volume and moment properties be added as an algebraic sum in relation
     *         to a given reference point and that the results be divided by the region area to
     *         compute the centroid coordinates.
     *
     *         Volume moments are computed for a small thickness on both sides of a face. Then
     *         a region property is computed as the centroid of this volume multiplied by the
     *         area.
     *
     *         One should add up contributions from all faces of a closed boundary and divide by
     *         the area to obtain the coordinates of the centroid.
     *
     *         The method can fail if the face's geometry (surface and orientation) are
     *         discontinuous.
     *
     *         rDeltaMoments will contain 3 zeroth, 3 first, and 2 second moments, in that order.
     *   @param[out] rdDeltaArea Area of the face.
     *   @param[out] rdDeltaVolume Volume of face when extruded towards its upward region.
     *   @param[out] rDeltaMoments Array of 8 volume moments.
     */
    public void ComputePreciseProperties(IwOrientationType eOrientation,
      double dDesiredAccuracy, IwVector3d crOriginOfComputation, double dEstimatedArea,
      double dFaceThickness, out double rdDeltaArea, out double rdDeltaVolume,
      IwTArray<IwVector3d> rDeltaMoments)
    {
      double paramValue;
      double dArea = paramValue = 0.0;
      double dVolume = paramValue;
      // The caller's array is resized to exactly 8 and cleared, because each boundary curve adds
      // into it below.
      rDeltaMoments.SetSize(8);
      for (int i = 0; i < rDeltaMoments.Size; ++i) {
        rDeltaMoments[i] = new IwVector3d(0, 0, 0);
      }

      // Create the line integrals that will lead to the volume moments computation.
      IwTArray<int> cLoops = new IwTArray<int>();
      IwTArray<IwCurve> pIntegCurves = new IwTArray<IwCurve>();
      // If the orientation is flipped parameter space is not traversed the blessed way:
      // direction will be changed.
      CreateOrientedTrimBoundary(true, true, cLoops, pIntegCurves);

      // The integrator's state is 27 wide: index 1 is area, 2 is volume, 3..14 feed the four
      // unsigned moment vectors and 15..26 the four signed ones. Every slot starts near
      // double.MaxValue so a slot the integrand never writes stays recognisably unset.
      IwTArray<double> dParams = new IwTArray<double>(27, 27);
      for (int i = 0; i < dParams.Size; ++i) {
        dParams[i] = 1.7976931348623158e+307;
      }

      // Only the volume and the last four moment vectors change sign with orientation. Area and
      // the first four moment vectors are added as they are.
      double dDirection = 1.0;
      if (eOrientation == 0) {
        dDirection = -1.0;
      }

      int j = 0;
      for (int i = 0; i < cLoops.Size; ++i) {
        for (int k = 0; k < cLoops[i]; ++k) {
          IwCurve pCurve = pIntegCurves[j++];
          // Slot 0 is rewritten before every curve because the integrator may change dParams while
          // it runs. It holds a tenth of the caller's estimated area, e.g. 0.5 for an estimate of
          // 5.0.
          dParams[0] = dEstimatedArea/10.0;// The average area.

          IwODEIntegrator Integ = new IwODEIntegrator(new IwODEAreaIFEO(
            Surface, pCurve, UVDomain.Min.y, dDesiredAccuracy/10.0, dParams,
            crOriginOfComputation, dFaceThickness));

          // The ODE solver integrates a function and its derivative. When applied to the curve,
          // it computes the area as the end value of the integral, and the moments too. Thus
          // results are contributions to properties.
          IwTArray<double> dVals = new IwTArray<double>(27, 27);

          IwExtent1d cRange = pCurve.NaturalInterval;
          int iNumGoodSteps, iNumBadSteps;
          try {
            // The integration uses a tenth of the requested accuracy and an initial step of half
            // the curve's parameter range, e.g. 0.5 for an interval of [0,1].
            Integ.RungeKuttaODEIntegrate(
              dVals, cRange.Min, cRange.Max, dDesiredAccuracy/10.0,
              (cRange.Max - cRange.Min)/2.0, 0.0, out iNumGoodSteps, out iNumBadSteps, dParams);
          } catch {
            // A curve whose integration throws makes the whole computation fail, so no partial
            // totals are returned. An empty boundary gives zero area, zero volume and eight
            // zero vectors.
            throw;
          }

          dArea        += (double)dVals[1]*1.0;
          dVolume      += (double)dVals[2]*dDirection;

          rDeltaMoments[0] = rDeltaMoments[0] + new
            IwVector3d((double)dVals[3], (double)dVals[4], (double)dVals[5]);
          rDeltaMoments[1] = rDeltaMoments[1] + new
            IwVector3d((double)dVals[6], (double)dVals[7], (double)dVals[8]);
          rDeltaMoments[2] = rDeltaMoments[2] + new
            IwVector3d((double)dVals[9], (double)dVals[10], (double)dVals[11]);
          rDeltaMoments[3] = rDeltaMoments[3] + new
            IwVector3d((double)dVals[12], (double)dVals[13], (double)dVals[14]);
          rDeltaMoments[4] = rDeltaMoments[4] + new
            IwVector3d((double)dVals[15]*dDirection, (double)dVals[16]*dDirection, (double)dVals[17]*dDirection);
          rDeltaMoments[5] = rDeltaMoments[5] + new
            IwVector3d((double)dVals[18]*dDirection, (double)dVals[19]*dDirection, (double)dVals[20]*dDirection);
          rDeltaMoments[6] = rDeltaMoments[6] + new
            IwVector3d((double)dVals[21]*dDirection, (double)dVals[22]*dDirection, (double)dVals[23]*dDirection);
          rDeltaMoments[7] = rDeltaMoments[7] + new
            IwVector3d((double)dVals[24]*dDirection, (double)dVals[25]*dDirection, (double)dVals[26]*dDirection);
        }
      }
      rdDeltaArea = dArea;
      rdDeltaVolume = dVolume;
    }

    //============================================================================

    /** @brief Computes volume and moment properties of a face extruded to a thickness.
     *         This contribution to region properties is needed to compute region properties. In
     *         this procedure one computes essentially the average of the region property of the
     *         region truncated at either side of a face. It is expected that this computation
     *         be followed by a series of computations on other faces of the same region, that
     *         with the volume and moment properties be added as an algebraic sum in relation
     *         to a given reference point and that the results be divided by the region area to
     *         compute the centroid coordinates.
     *
     *         Volume moments are computed for a small thickness on both sides of a face. Then
     *         a region property is computed as the centroid of this volume multiplied by the
     *         area.
     *
     *         One should add up contributions from all faces of a closed boundary and divide by
     *         the area to obtain the coordinates of the centroid.
     *
     *         The method can fail if the face's geometry (surface and orientation) are
     *         discontinuous.
     *
     *         aDeltaMoments will contain 3 zeroth, 3 first, and 2 second moments, in that order.
     *   @param[in] crOriginOfComputation Initial location of coordinate system.
     *   @param[out] rdDeltaArea Area of the face, or the "infinita" area.
     *   @param[out] rdDeltaVolume Volume of face when extruded towards its upward region.
     *   @param[out] rDeltaBarycenter Integral over volume of face in extruded towards its upward region.
     *   @param[out] aDeltaMoments Array of 8 volume moments.
     *   @param[in] dFaceThickness Face thickness.
     *   @param[in] dMaxSideSize Guideline for the size of triangulation facets -is effective
     *         only if dFaceThickness is zero.
     */
    public void ComputeProperties(IwVector3d crOriginOfComputation, out double rdDeltaArea,
      out double rdDeltaVolume, out IwVector3d rDeltaBarycenter, IwTArray<IwVector3d> aDeltaMoments,
      double dFaceThickness, double dMaxSideSize) {

      // The properties come from a one-face copy, so this face and its brep are never changed by
      // the computation.
      IwBrep pTmpBrep = new IwBrep();
      IwTArray<IwFace> faces = new IwTArray<IwFace>();
      faces.Add(this);
      Brep.CopyFaces(faces, pTmpBrep, null);
      // Orientation is corrected only when thickness is zero. Then the tessellated copy has to
      // face the infinite region, and swapping UV on the copy reverses its normal.
      if (dFaceThickness == 0) {
        // Evaluating the orientation of CopyFaces() results to make the neccessary adjustment
        // to orientation.
        IwFaceuse faceuse = UpwardFaceuse;
        IwOrientationType eFaceOrientation = faceuse.Orientation;
        IwRegion infiniteRegion = Brep.InfiniteRegion;
        // The orientation that counts is that of the faceuse on the infinite region's side,
        // whichever of the two that is.
        if (!ReferenceEquals(faceuse.Shell.Region, infiniteRegion)) {
          // Faceuse is not associated to the infinite region, its OtherFaceuse is.
          eFaceOrientation = faceuse.OtherFaceuse.Orientation;
        }
        if (eFaceOrientation == IwOrientationType.OppositeOrientation) {
          IwTArray<IwFace> newFace = new IwTArray<IwFace>(1);
          pTmpBrep.GetFaces(newFace);
          newFace[0].SwapUV();
        }
      }
      pTmpBrep.ComputeProperties(crOriginOfComputation, dFaceThickness, dMaxSideSize, out rdDeltaArea,
        out rdDeltaVolume, out rDeltaBarycenter, aDeltaMoments);
    }

    /** @brief As above, and also gives rCentroid, the area centroid of the face, taken from a
     *         tessellated one-face copy. */
    public void ComputeProperties(IwVector3d crOriginOfComputation, out double rdDeltaArea,
      out double rdDeltaVolume, out IwVector3d rDeltaBarycenter, out IwVector3d rCentroid,
      IwTArray<IwVector3d> aDeltaMoments, double dFaceThickness, double dMaxSideSize) {
      ComputeProperties(crOriginOfComputation, out rdDeltaArea, out rdDeltaVolume, out rDeltaBarycenter,
        aDeltaMoments, dFaceThickness, dMaxSideSize);
      IwBrep pTmpBrep = new IwBrep();
      IwTArray<IwFace> faces = new IwTArray<IwFace>();
      faces.Add(this);
      Brep.CopyFaces(faces, pTmpBrep, null);
      pTmpBrep.ConvertToPolyBrep(0.0, 20.0, dMaxSideSize, 0.0, false, false, out bool bFailedFaces,
        out var pPolyBrep, out var pTess, out int lNumLamina);
      pPolyBrep.ComputeAreaCentroid(out double dArea, out rCentroid);
    }

    //============================================================================

    /** @brief Converts an IwBSplineSurface face to an IwAnalyticSurface face if possible. */
    public void ConvertSurfaceToAnalytics() {
      // Only B-spline faces are converted. Any other surface type returns without a change.
      if (!(Surface is IwBSplineSurface afaceSurface)) {
        return;
      }

      afaceSurface.CopyAndAddAnalytics(out IwSurface pImmediateResult);

      // The conversion works on the copy made with analytics, not on the face's own surface.
      afaceSurface = pImmediateResult as IwBSplineSurface;
      bool bRetVal = afaceSurface.TryConvertToFullAnalytics(out IwAnalyticSurface pAnalyticSurface);

      // When no full analytic form is found, the face is left exactly as it was. Seam repair and
      // domain remapping happen only once conversion has succeeded.
      if (pAnalyticSurface != null) {
        HashSet<IwEdge> processedEdges = new HashSet<IwEdge>();
        IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
        UpwardFaceuse.GetEdgeuses(edgeuses);
        foreach (IwEdgeuse edgeuse in edgeuses) {
          if (edgeuse.IsDisposed) {
            continue;
          }

          IwEdge edge = edgeuse.Edge;

          // The set stops a seam edge from being handled twice, since both of its uses can appear
          // in the edgeuse list.
          if (processedEdges.Contains(edge)) {
            continue;
          }

          // A seam edge on the spline has to be removed because the analytic surface closes
          // periodically. The neighbours of both seam uses are spliced together in the loop and in
          // the mate loop before anything is disposed.
          if (edge.IsSeam(Surface, false)) {
            bool added = processedEdges.Add(edge);

            IwLoopuse loopuse = edgeuse.Loopuse;
            IwEdgeuse edgeuse2 = edgeuse.Radial;
            IwEdgeuse mateEdgeuse = edgeuse.Mate;
            IwVertex vertex1 = edgeuse.Vertexuse.Vertex;
            IwVertex vertex3 = mateEdgeuse.Vertexuse.Vertex;

            // First join the previous loop boundaries of the two seam uses
            IwEdgeuse previousEdgeuse = edgeuse.CWEdgeuse;
            IwAssert.NotNull(previousEdgeuse);

            IwEdgeuse nextEdgeuse = edgeuse2.CCWEdgeuse;
            IwAssert.NotNull(nextEdgeuse);

            // Only the CW/CCW links are rewired here, and the mate side is set the opposite way so
            // both faceuse loops stay consistent.
            previousEdgeuse.m_pCCW = nextEdgeuse;
            nextEdgeuse.m_pCW = previousEdgeuse;

            IwEdgeuse previousMateEdgeuse = previousEdgeuse.Mate;
            IwAssert.NotNull(previousMateEdgeuse);
            IwEdgeuse nextMateEdgeuse = nextEdgeuse.Mate;
            IwAssert.NotNull(nextMateEdgeuse);
            previousMateEdgeuse.m_pCW = nextMateEdgeuse;
            nextMateEdgeuse.m_pCCW = previousMateEdgeuse;

            // When the radial use is also the neighbour, the loop held nothing but the seam. Once
            // it is removed the loop collapses to a single vertex use, as the block below builds.
            bool bStatus1 = (edgeuse.Radial == previousEdgeuse);
            // Now join the next loop boundaries of the two seam uses
            IwEdgeuse nextEdgeuse2 = edgeuse.CCWEdgeuse;
            IwAssert.NotNull(nextEdgeuse2);
            IwEdgeuse previousEdgeuse2 = edgeuse2.CWEdgeuse;
            IwAssert.NotNull(previousEdgeuse2);

            nextEdgeuse2.m_pCW = previousEdgeuse2;
            previousEdgeuse2.m_pCCW = nextEdgeuse2;

            IwEdgeuse previousMateEdgeuse2 = nextEdgeuse2.Mate;
            IwAssert.NotNull(previousMateEdgeuse2);
            IwEdgeuse nextMateEdgeuse2 = previousEdgeuse2.Mate;
            IwAssert.NotNull(nextMateEdgeuse2);
            previousMateEdgeuse2.m_pCCW = nextMateEdgeuse2;
            nextMateEdgeuse2.m_pCW = previousMateEdgeuse2;

            bool bStatus2 = (edgeuse.Radial == nextEdgeuse2);

            IwBrep mBrep = this.Brep;

            // Topology is deleted only when editing is enabled. Otherwise the links are rewired
            // but the seam edge and its vertex uses stay in place.
            if (mBrep != null) {
              if(mBrep.EditingEnabled) {
                IwVertexuse pVertexuse = edgeuse.Vertexuse;
                IwAssert.NotNull(pVertexuse);
                IwVertexuse pNextMateVertexuse = mateEdgeuse.Vertexuse;
                IwAssert.NotNull(pNextMateVertexuse);

                pVertexuse.Vertex.Remove(pVertexuse);
                pVertexuse.Dispose();
                pNextMateVertexuse.Vertex.Remove(pNextMateVertexuse);
                pNextMateVertexuse.Dispose();

                // Vertex uses reached through the radial uses are read before the edgeuses are
                // disposed, because Radial is followed from edgeuse and mateEdgeuse.
                IwVertexuse pRadVertexuse = edgeuse.Radial.Vertexuse;
                IwAssert.NotNull(pRadVertexuse);
                IwVertexuse pMatRadVertexuse = mateEdgeuse.Radial.Vertexuse;
                IwAssert.NotNull(pMatRadVertexuse);
                pRadVertexuse.Vertex.Remove(pRadVertexuse);
                pRadVertexuse.Dispose();
                pMatRadVertexuse.Vertex.Remove(pMatRadVertexuse);
                pMatRadVertexuse.Dispose();

                edgeuse.Dispose();
                mateEdgeuse.Dispose();

                mBrep.RemoveFromEdgeListHead(edge);
                edge.Dispose();
              }
            }
            // The original loop now holds no edges, so it and its partner loopuse each get a fresh
            // vertex use on vertex1.
            if (bStatus1)     // Seam edgeuse
            {
              IwVertexuse pPointuse = new IwVertexuse();
              pPointuse.m_pOwner = loopuse;
              pPointuse.m_eTopologyType = IwTopologyType.IwLoopuse;
              loopuse.m_pChild = pPointuse;
              loopuse.m_eChildType = IwTopologyType.IwVertexuse;
              vertex1.PostInsert(pPointuse);

              IwLoopuse pOtherLoopuse = loopuse.m_pOtherLoopuse;
              IwVertexuse pOtherPointUse = new IwVertexuse();
              pOtherPointUse.m_pOwner = pOtherLoopuse;
              pOtherPointUse.m_eTopologyType = IwTopologyType.IwLoopuse;
              pOtherLoopuse.m_pChild = pOtherPointUse;
              pOtherLoopuse.m_eChildType = IwTopologyType.IwVertexuse;
              vertex1.PostInsert(pOtherPointUse);
            }

            loopuse.m_eOrientation = IwOrientationType.UnknownOrientation;
            loopuse.m_eOrientation = IwOrientationType.UnknownOrientation;
            // Cutting the seam splits the boundary into two loops, and the second one is built
            // here as a new loop with two partner loopuses.
            IwLoop pLoop = new IwLoop();

            IwLoopuse pNewloopuse0 = new IwLoopuse();
            if (bStatus2)     // Seam edgeuse
            {
              IwVertexuse pNewpointuse0 = new IwVertexuse();
              pNewpointuse0.m_pOwner = pNewloopuse0;
              pNewpointuse0.m_eTopologyType = IwTopologyType.IwLoopuse;
              pNewloopuse0.m_pChild = pNewpointuse0;
              pNewloopuse0.m_eChildType = IwTopologyType.IwVertexuse;
              vertex3.PostInsert(pNewpointuse0);
            } else {
              pNewloopuse0.CollectEdgeuses(nextEdgeuse);
            }
            pNewloopuse0.m_pLoop = pLoop;

            IwLoopuse newLoopuse1 = new IwLoopuse();
            if (bStatus2)     // Seam edgeuse
            {
              IwVertexuse pNewpointuse1 = new IwVertexuse();
              pNewpointuse1.m_pOwner = newLoopuse1;
              pNewpointuse1.m_eTopologyType = IwTopologyType.IwLoopuse;
              newLoopuse1.m_pChild = pNewpointuse1;
              newLoopuse1.m_eChildType = IwTopologyType.IwVertexuse;
              vertex3.PostInsert(pNewpointuse1);
            } else {
              newLoopuse1.CollectEdgeuses(nextMateEdgeuse);
            }
            newLoopuse1.m_pLoop = pLoop;

            pLoop.loopuse = pNewloopuse0;
            pNewloopuse0.m_pOtherLoopuse = newLoopuse1;
            newLoopuse1.m_pOtherLoopuse = pNewloopuse0;

            // The new loopuses go into the upward faceuse and its counterpart, keeping the two
            // sides paired through btu.
            UpwardFaceuse.PostInsert(pNewloopuse0);
            UpwardFaceuse.otherFaceuse.PostInsert(newLoopuse1);
          }
        }

        // Compute UV domain adjustment for different surface type
        IwPeriodicUVDomain Dom1 = Surface.PeriodicUVDomain;
        IwPeriodicUVDomain Dom2 = pAnalyticSurface.PeriodicUVDomain;
        IwVector2d vec1 = Dom1.DiagonalVector;
        IwExtent2d uvDom = UVDomain;
        // The old UV box is scaled by the ratio of the two periodic domains' diagonals and then
        // shifted by the new domain's minimum. For example, a diagonal of 1 mapped onto one of 2π
        // scales u = 0.25 to π/2 before the shift.
        double XRatio = Dom2.DiagonalVector.x / vec1.x;
        double YRatio = Dom2.DiagonalVector.y / vec1.y;
        IwVector2d minPoint = uvDom.Min;
        IwVector2d maxPoint = uvDom.Max;
        minPoint.x *= XRatio;
        minPoint.y *= YRatio;
        maxPoint.x *= XRatio;
        maxPoint.y *= YRatio;
        minPoint = minPoint + Dom2.Min;
        maxPoint = maxPoint + Dom2.Min;

        // When the scaled minimum lands past the maximum, the range has wrapped around the period,
        // so one period is subtracted from the minimum on a periodic axis only.
        if (minPoint.x > maxPoint.x) {
          // Need to wrap
          if (Dom2.IsPeriodicU) {
            minPoint.x -= Dom2.UPeriod;
          }
        }

        if (minPoint.y > maxPoint.y) {
          // Need to wrap
          if (Dom2.IsPeriodicV) {
            minPoint.y -= Dom2.VPeriod;
          }
        }
        IwExtent2d newUVDom = new IwExtent2d(minPoint, maxPoint);

        // The parameter-space curves belong to the old parameterisation, so they are dropped
        // before the surface is replaced.
        RemoveParameterSpaceCurves();

        Surface = pAnalyticSurface;
        pAnalyticSurface.SetOwner(this);

        UVDomain = newUVDom;
      }
    }

    /** @brief Creates composite curves describing all the loops of a face.
     *
     *         The returned composite curves are in the appropriate orientation and separated.
     *         This means that for each outer loop using the face in "Same Orientation" the
     *         returned composite curve will be placed before an attached inner loop of the
     *         same orientation, and no further outer loops, at the i-th entry of the array.
     *         Similarly, the composite curves for all outer loops using the face in
     *         "Opposite Orientation" will be immediately followed by all attached inner loops
     *         of the same orientation.
     *         Note that this method can be used to compute trimming boundaries, however it is
     *         inefficient as it wastefully computes 3d parameter-domain bounding curve pairs
     *         which is unnecessary if only the uv-parameter-domain trimming curves are needed.
     *         Do not use it for this purpose, rather use IwFace::CreateUVTrimCurveBoundaries()
     *         instead.
     *   @param[out] rComposites Array of IwCompositeCurves created to describe all the
     *         loops of this face.
     */
     public void CreateComposites(IwTArray<IwCompositeCurve> rComposites) {
      rComposites.ReSet();

      IwTArray<int> aiLoops = new IwTArray<int>();
      IwTArray<IwCurve> apBoundaryCurves
        = new IwTArray<IwCurve>();
      IwTArray<IwOrientationType> aeCurveOrients
        = new IwTArray<IwOrientationType>();
      IwTArray<IwVector3d> acLoopPoints
        = new IwTArray<IwVector3d>();

      // The UV curves are not requested, so only the 3D boundary curves are built.
      CreateCurvesFromFace(IwOrientationType.SameOrientation, aiLoops,
        apBoundaryCurves, null, aeCurveOrients, acLoopPoints);

      IwTArray<bool> pCompSense = new IwTArray<bool>();
      IwTArray<IwCurve> pComponentCurves = new IwTArray<IwCurve>();
      int j = 0;
      for (int i = 0; i < aiLoops.Size; ++i) {
        int iNumCurves = aiLoops[i];
        pCompSense.ReSet();
        pComponentCurves.ReSet();

        for (int k = 0; k < iNumCurves; ++k) {
          // Taking element 0 each time consumes the flat curve list loop by loop, in the order
          // given by aiLoops.
          IwCurve pTempCurve = apBoundaryCurves[0];
          apBoundaryCurves.RemoveAt(0, 1);

          bool bDir = true;
          if (aeCurveOrients[j++] == IwOrientationType.OppositeOrientation) {
            bDir = false;
          }

          IwExtent1d test = new IwExtent1d(0.0, 1.0);
          // Each component is reparameterised to [0,1] before it goes into the composite. This
          // changes the curve in the list, which is why the curves are fresh copies.
          pTempCurve.EditParameterization(test);

          pComponentCurves.Add(pTempCurve);
          pCompSense.Add(bDir);
        }

        IwCompositeCurve pCurve = new IwCompositeCurve(3, pComponentCurves, true, pCompSense, null);
        rComposites.Add(pCurve);
      }
    }

    //============================================================================

    /** @brief Creates new curves by trimming a user-specified set of 3D or UV curves. Each
     *         new curve is included in a list of valid split boundaries that are further split
     *         by new curves.
     *
     *         This method creates new curves by splitting a user-specified set of existing 3D
     *         or UV curves along their interior. The new curves are added to the lists of
     *         valid split boundaries. A face owns many kinds of curves: UV boundaries, 3D
     *         boundaries, UV parameter curves or PCurves, 3D parameter curves or SCurves, which
     *         at least for now are not needed as some kind of cache and thus can't be useful for
     *         computing a UV trim curve.  Mixing different kind of curves one can compute many
     *         kind of curves: UV boundaries and UV parameter curves, 3D boundaries and 3D
     *         parameter curves, 3D boundaries and UV boundaries, UV boundaries and UV parameter
     *         curves.
     *
     *         The loops on the resulting curves correspond to the loop structure of the face.
     *
     *         Each new curve is included in the user-specified SplitEdgeCurveBoundaries
     *         boundary. If cpOpt3DCurvesToTrim is non-null and not empty, the (IwCurve*) entries
     *         at index i form the boundary for the (IwCurve*) entries in the valid input 3D
     *         boundary array at the same index i. Similarly, if cpOptUVCurvesToTrim is non-null
     *         and not empty, the (IwCurve*) entries at index i form the boundary for the
     *         (IwCurve*) entries in the input UV boundary array at index i. If both
     *         cpOpt3DCurvesToTrim and cpOptUVCurvesToTrim are non-null and not empty, then the
     *         input 3D boundary array and the input UV boundary array are trimmed pairwise.
     *         Zero-length entries in an input boundary array are present, represent the
     *         degenerate boundary or portion thereof that exists for zero-length face loop
     *         edges, are ignored and do not cause the return of FALSE.
     *
     *         cpdOpt3DCurveTolerance specifies the tolerance within which the new curves must lie
     *         with respect to each boundary against which they are trimmed. Only those lying
     *         within this tolerance will be returned in pOptNew3DCurves and pOptNewUVCurves.
     *         Only when an entry in the final result boundary arrays pOptNew3DCurves and
     *         pOptNewUVCurves is to be included does the curve, either 3D or UV entry, that is
     *         returned. When a curve is absent, its space is replaced by a zero-entry, i.e. no
     *         knots, no coefficients and no vertices [CurveClass(curve).VertexCount() = 0] or
     *         its pointer is set to NULL, but its counterpart is replaced with a valid IwCurve.
     *         The arrays then will always contain the same number of curves.
     *
     *   @param[in] cpOpt3DCurvesToTrim An array of 3D curves to be trimmed to the exclusion
     *         of any existing 3D trimming boundary. Curves not to be checked are represented
     *         by a zero-law, NULL entry.
     *   @param[in] cpOptUVCurvesToTrim An array of 2D curves to be trimmed to the exclusion
     *         of any existing 2D trimming boundary. Curves not to be checked are represented
     *         by a zero-law, NULL entry.
     *   @param[out] pOptNew3DCurves Array of IwCurve*. If non-NULL, on exit it will contain
     *         3D (IwCurve*) elements for each curve that lies in the interior of the face (or
     *         faces for an un-filletted face-edge), and will be null entries for all other
     *         curves. One new curve, which is valid or invalid for classification, and is
     *         possibly trimmed by some number of existing 3D domain boundaries equal to the
     *         number of equivalent fragments, will be created for each input curve that is to
     *         be checked (if the number of equivalent fragments is non-zero). A valid new curve
     *         is created even if an existing curve overlaps some existing edge.
     *   @param[out] pOptNewUVCurves Array of IwCurve*. If non-NULL, on exit it will contain
     *         UV (IwCurve*) elements for each curve that lies in the interior of the face (or
     *         faces for an un-filletted face-edge), and will be null entries for all other
     *         curves. One new curve, which is valid or invalid for classification, and is
     *         possibly trimmed by some number of existing UV domain boundaries equal to the
     *         number of equivalent fragments, will be created for each input curve that is to
     *         be checked (if the number of equivalent fragments is non-zero). Since a contact
     *         zone edge classification may take place on either side of the zone, the number
     *         of contact zone edges may be doubled. A valid new curve is created even if an
     *         existing curve overlaps some existing edge.
     *   @param[in] bForceUVClassify UVs are in general to be found in the caches of PCurves and
     *         SCurves, but for some strange reason there is also a UV boundary cache, which is
     *         readily available. By setting this argument to true if both UVs and 3D curves
     *         are available, one can say which set should be given priority over the other.
     */
    public void CreateCurvesByTrimming(
      double ? cpdOpt3DCurveTolerance,
      IwTArray<IwCurve> cpOpt3DCurvesToTrim,
      IwTArray<IwCurve> cpOptUVCurvesToTrim,
      IwTArray<IwCurve> pOptNew3DCurves,
      IwTArray<IwCurve> pOptNewUVCurves,
      bool bForceUVClassify) {
        IwAssert.IsTrue(
          (cpOpt3DCurvesToTrim != null)
          || (cpOptUVCurvesToTrim != null));
      IwAssert.IsTrue(
        (pOptNew3DCurves != null)
        || (pOptNewUVCurves != null));

      IwTArray<IwCurve> pNew3DCurveArray = new IwTArray<IwCurve>(100);
      IwTArray<IwCurve> pNewUVCurveArray = new IwTArray<IwCurve>(100);

      // User-specified split curve span.
      double span = Tolerance;
      if (cpdOpt3DCurveTolerance != null) {
        span = Math.Max(span, (double)cpdOpt3DCurveTolerance);
      }

      if (cpOptUVCurvesToTrim != null) {
        IwAssert.IsTrue(pOptNewUVCurves != null);

        for (int i = 0; i < cpOptUVCurvesToTrim.Size; i++) {
          IwCurve pCrv = cpOptUVCurvesToTrim[i];
          IwCurve pCrv3d = cpOptUVCurvesToTrim[i]; // used to fetch natural interval

          // The 3D curve is used for classification unless UV classification is forced. The UV
          // curve still supplies the parameter interval used when trimming.
          if ((cpOpt3DCurvesToTrim != null) && !bForceUVClassify) {
            pCrv3d = cpOpt3DCurvesToTrim[i];
          }

          if (pCrv3d != null) {
            if (!pCrv3d.IsDegenerate()) {
              // Classify points on curve
              IwCurveClass classCurve = new IwCurveClass(pCrv3d, pCrv3d.NaturalInterval,
                pCrv, span);
              // Pass in TRUE to get all the curve intervals (including those whose classification
              // is unknown).
              CurveOnClassify(true, classCurve, false, null);

              // Now get the curve intervals which are inside the face.
              for (int j = 0; j < classCurve.Size; j++) {
                IwCurveInterval pInt = classCurve[j];
                // Intervals shorter than 1e-12 relative to their end are dropped. For example, for
                // Max = 9 the cutoff is 1e-11.
                double u1 = 1.0 + Math.Abs(pInt.Interval.Max);
                if (pInt.Interval.Max - pInt.Interval.Min < 1.0e-12 * u1) {
                  // Interval too small so skip.
                  continue;
                }

                IwPointClassType iType = pInt.MidPointClass.PointClass;

                // Now create a new curve for each valid interval.
                if (iType == IwPointClassType.Face || iType == IwPointClassType.Edge) {
                  if ((pOptNew3DCurves != null) && (cpOpt3DCurvesToTrim != null)) {
                    cpOpt3DCurvesToTrim[i].Copy(out IwCurve pNew3DCurve);

                    pNew3DCurve.Trim(ref pInt.Interval);

                    pNew3DCurveArray.Add(pNew3DCurve);
                  }

                  if (cpOptUVCurvesToTrim[i] != null) {
                    IwCurve cpOptUVCurveToTrimCopy = cpOptUVCurvesToTrim[i];
                    cpOptUVCurveToTrimCopy.Copy(out IwCurve pNewUVCurve);

                    pNewUVCurve.Trim(ref pInt.Interval);

                    pNewUVCurveArray.Add(pNewUVCurve);
                  } else {
                    // A null is added so that the UV results stay aligned with the 3D results.
                    pNewUVCurveArray.Add(null);
                  }
                }
              }
            }
          }
        }
      } else {
        // The case where 2D is not provided.
        // Only 3D data is to be trimmed.
        IwAssert.IsTrue(pOptNew3DCurves != null);

        // This branch is reached only when no UV curves were given. It assumes 3D curves were
        // given and that none of them is null.
        for (int i = 0; i < cpOpt3DCurvesToTrim.Size; i++) {
          if (!cpOpt3DCurvesToTrim[i].IsDegenerate()) {
            IwCurveClass classCurve = new IwCurveClass(
              cpOpt3DCurvesToTrim[i],
              cpOpt3DCurvesToTrim[i].NaturalInterval,
              null,
              span);

            // Pass in TRUE to get all the curve intervals (including those whose classification
            // is unknown).
            CurveOnClassify(true, classCurve, false, null);
            // Now get the curve intervals which are inside the face.
            for (int j = 0; j < classCurve.Size; j++) {
              IwCurveInterval pInt = classCurve[j];
              IwPointClassType iType = pInt.MidPointClass.PointClass;

              // Now create a new curve for each valid interval.
              if (iType == IwPointClassType.Face || iType == IwPointClassType.Edge) {
                cpOpt3DCurvesToTrim[i].Copy(out IwCurve pNew3DCurve);

                pNew3DCurve.Trim(ref pInt.Interval);

                pNew3DCurveArray.Add(pNew3DCurve);
              }
            }
          }
        }
      }

        // Transfer list of 3D and UV new curves to the pOpt* return arguments.
      if (pOptNewUVCurves != null) {
          pOptNewUVCurves.ReSet();
        int iCount = pOptNewUVCurves.Append(pNewUVCurveArray);
      }

      if (pOptNew3DCurves != null) {
        pOptNew3DCurves.ReSet();
        int iCount = pOptNew3DCurves.Append(pNew3DCurveArray);
      }
    }

    /** @brief Creates array of 3D (and/or UV) curves describing boundary loops of the face.
     *
     *         This method returns curve information describing the loops of the face. If this
     *         method is called with pOpt3DCurves pointing to a valid IwTArray, on exit this
     *         array will be filled with pointers to newly created 3D curves describing each
     *         of the face's boundaries in the order that they are encountered when traversing
     *         boundaries via the IwLoopuse structure.
     *
     *   @param[in] eOrientation Determines which faceuse of the face is to be
     *         traversed, same as the face, or opposite.
     *   @param[out] rCurveLoops An array of integers. On exit this array will contain
     *         the number of curves comprising each loop traversal.
     *   @param[out] pOpt3DCurves If non-NULL, this should point to an uninitialized
     *         IwTArray of IwCurves. On exit this array will be filled with 3D curves
     *         describing each and every edge traversal encountered by traversing the
     *         face loops.
     *   @param[out] pOptUVCurves If non-NULL, this should point to an uninitialized
     *         IwTArray of IwCurves. On exit this array will be filled with UV curves
     *         describing each and every edge traversal encountered by traversing the
     *         face loops.
     *   @param[out] rCurveOrients An array of IwOrientationType enumerators. On
     *         exit this array will contain orientation of each curve with respect to the
     *         face loops, that is the relative outward orientation.
     *   @param[out] rLoopPoints An empty array. On exit this array will contain
     *         a data point for each vertex-only loop of the face. Faces which do not
     *         contain vertex-only loopuses will return an empty array.
     */
    public void CreateCurvesFromFace(
      IwOrientationType eOrientation,
      IwTArray<int> rCurveLoops,
      IwTArray<IwCurve> pOpt3DCurves,
      IwTArray<IwCurve> pOptUVCurves,
      IwTArray<IwOrientationType> rCurveOrients,
      IwTArray<IwVector3d> rLoopPoints) {
      // At least one output array, 3D or UV, must be requested.
      if (pOpt3DCurves == null) {
        if (pOptUVCurves == null) {
          IwAssert.Fails();
        }
      }

      rCurveLoops.ReSet();
      if (pOpt3DCurves != null) {
        pOpt3DCurves.ReSet();
      }

      if (pOptUVCurves != null) {
        pOptUVCurves.ReSet();
      }

      rCurveOrients.ReSet();
      rLoopPoints.ReSet();

      IwTArray<IwLoopuse> pLoopuses = new IwTArray<IwLoopuse>(16);
      IwTArray<IwEdgeuse> pEdgeuses = new IwTArray<IwEdgeuse>(64);
      IwTArray<IwVertexuse> pVertexuses = new IwTArray<IwVertexuse>(64);

      IwFaceuse faceuse = UpwardFaceuse;
      // The faceuse whose orientation matches the request is traversed. When neither matches, the
      // other faceuse is used.
      if (faceuse.Orientation != eOrientation) {
        faceuse = faceuse.OtherFaceuse;
      }
      faceuse.GetLoopuses(pLoopuses);

      // Tolerance for usin an extra Line. The ratio 1/100 is arbitrary.
      IwExtent2d uv = UVDomain;
      IwVector2d diag = uv.DiagonalVector;
      // The gap tolerance is one hundredth of the UV domain diagonal. For example, a 3 by 4 domain
      // gives 0.05.
      double u1 = diag.Length()/100.0;

      for (int i = 0; i < pLoopuses.Size; ++i) {
        IwLoopuse loopuse = pLoopuses[i];

        // A vertex-only loop gives only a point and adds no entry to rCurveLoops, so counts in
        // rCurveLoops do not match the loopuse index.
        if (loopuse.IsVertexLoopuse()) {
          loopuse.GetVertexuses(pVertexuses);
          IwVertexuse vUse = pVertexuses[0];
          rLoopPoints.Add(vUse.Vertex.Point);
        } else {
          loopuse.GetEdgeuses (pEdgeuses);
          rCurveLoops.Add(pEdgeuses.Size);

          // Evaluate the loop at param = 1 (note that last realDataEdgeUse is not seam).
          // This makes the code in the for loop below safe.
          IwVector3d eval1;
          // eval1 begins as the end of the last edgeuse, so the first edgeuse is compared with the
          // loop's closing point.
          IwStatus    iStatus = pEdgeuses.LastElement.NormalizedEvaluate(1.0, true, out eval1);

          for (int j = 0; j < pEdgeuses.Size; ++j) {
            IwEdgeuse edgeUse = pEdgeuses[j];

            // Evaluate at param = 0.
            IwVector3d eval0;
            iStatus = edgeUse.NormalizedEvaluate(0.0, true, out eval0);

            // Gap lines are added only for UV-only output. The curve count of the loop is then
            // raised by one so that the loop counts still match the curve lists.
            if ((pOptUVCurves != null) && (pOpt3DCurves == null)) {
              if (eval1.DistanceBetween(eval0) > u1) {
                // Inject a line.
                IwCurve.CreateLineSegment(2, true, eval1, eval0, out IwCurve pLine);
                pOptUVCurves.Add(pLine);
                rCurveOrients.Add(IwOrientationType.SameOrientation);
                int ci = rCurveLoops.LastElement;
                rCurveLoops[rCurveLoops.Size-1] = ci+1;
              }
            }

            // Evaluate at param = 1.
            iStatus = edgeUse.NormalizedEvaluate(1.0, true, out eval1);

            rCurveOrients.Add(edgeUse.Orientation);

            if (pOptUVCurves != null) {
              IwCurve pEdgeuseUVCurve = edgeUse.UVTrimCurve;
              if (pEdgeuseUVCurve == null) {
                // A trim curve that is missing is created. An existing one is copied, so the
                // caller always gets curves it owns.
                edgeUse.CreateUVTrimCurve(out double dPrecision, out pEdgeuseUVCurve, null);
              } else {
                pEdgeuseUVCurve.Copy(out IwCurve pCopyofUVCurve);
                IwAssert.NotNull(pCopyofUVCurve);
                pEdgeuseUVCurve = pCopyofUVCurve;
              }

              IwAssert.NotNull(pEdgeuseUVCurve);

              pOptUVCurves.Add(pEdgeuseUVCurve);
            }

            if (pOpt3DCurves != null) {
              IwCurve pEdge3DCurve = edgeUse.Edge.Curve;
              IwExtent1d interval = edgeUse.Edge.Interval;

              pEdge3DCurve.Copy(out IwCurve pCopyofCurve);
              // The copied edge curve is cut down to the edge's own interval.
              pCopyofCurve.Trim(ref interval);

              pOpt3DCurves.Add(pCopyofCurve);
            }
          }// End Edgeuses ( Edges ) for a loopuse.
        }// End !IsVertexLoop
      } // End Loopuses for a faceuse.
    }
  }
}
