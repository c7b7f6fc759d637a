using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// Boundary-representation edge: a 3D curve, the parameter interval of it that the edge uses,
    /// and a tolerance, with its edgeuses held in the topology list inherited from IwTopology.
    /// </summary>
    [Serializable]
    public class IwEdge : IwTopology, IIdentifiable 
    {
        public IwEdge() { 
        }

        /// <summary>
        /// One recycle bin per thread, because the field is ThreadStatic; each thread lazily
        /// creates its own bin on first access.
        /// </summary>
        [ThreadStatic]
        static IwTArrayRecycleBin<IwEdge> btb;
        public static IwTArrayRecycleBin<IwEdge> Bin
        {
            get
            {
                if (btb == null)
                    btb = new IwTArrayRecycleBin<IwEdge>();
                return btb;
            }
        }


      // Underlying three-dimensional curve.
      internal IwCurve m_pCurve;
      // Parameter interval of the curve used by the edge.
      internal IwExtent1d m_vInterval;
      // Edge tolerance.
      internal double m_dTol;
      // Any integer value used to identify this object.
      internal int m_uniqueId;   



      [OnSerializing()]
      public void OnSerializing(StreamingContext sc)
      {
      }

      public int UniqueId
      {
          set { m_uniqueId = value; }
          get { return m_uniqueId; }
      }
      /// <summary>
      /// Gets/Sets the material ID associated with this edge.
      /// </summary>
      public int MaterialID
      {
          // MaterialID is stored in UserIndex2, so writing either one changes the other.
          get { return UserIndex2; }
          set { UserIndex2 = value; }
      }
      /// <summary>
      /// End vertex derived from the start vertex; it equals StartVertex when the edge is closed.
      /// </summary>
      public IwVertex EndVertex
      {
          get
          {
              return GetOtherVertex(StartVertex);
          }
      }

      /// <summary>
      /// Disposal detaches the edge from a shared curve owner, or disposes the curve only when this
      /// edge owns it.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
          if (!IsDisposed)
          {
              if (disposing)
              {
                  // Listeners are notified before the curve is released, so they still see a
                  // complete edge.
                  Notify(IwNotifyOperation.DestructionNotification, null, null);
                  if (m_pCurve != null)
                  {
                      // When the curve is owned by an IwCEdge, only this edge is removed from that
                      // owner; the curve itself stays alive for the other edges.
                      if (m_pCurve.Owner != this)
                      {
                          IwCEdge pCE = m_pCurve.Owner as IwCEdge;
                          if (pCE != null)
                              pCE.RemoveEdge(this);
                      }
                  }
                  // An owned curve is disposed and the field cleared, so later code that checks
                  // m_pCurve for null sees the edge as curveless.
                  if (m_pCurve != null)
                      if (m_pCurve.Owner == this)
                      {
                          m_pCurve.Dispose();
                          m_pCurve = null;
                      }
              }         
              base.Dispose(disposing);
              // Set after base disposal, so a second Dispose call skips all of the work above.
              this.IsDisposed = true;
          }
      }

	/// <summary>
	/// Links a new pair of edgeuses into the edge's list beside a reference edgeuse, so that the
	/// orientation ordering around the edge is kept.
	/// </summary>
	public void AddOrientedEUPair(
	        IwEdgeuse pEU1, 
	        IwEdgeuse pEU2, 
	        IwEdgeuse pEUSector)
	{
		// The reference edgeuse is the primary's mate on a lamina edge; otherwise it is the sector
		// edgeuse or its radial, whichever is directly followed by the radial.
		IwEdgeuse pSortEU;
		if(IsLamina())
			pSortEU = PrimaryEdgeuse.Mate;
		else
        if (pEUSector.NextListNode == pEUSector.Radial)
            pSortEU = pEUSector;
        else
			pSortEU = pEUSector.Radial;
		// Each insertion goes right after pSortEU, so the second insert ends up first. When
		// orientations match, the result is pSortEU, pEU2, pEU1; otherwise it is pSortEU, pEU1,
		// pEU2.
		if (pSortEU.Orientation == pEU1.Orientation) {
			InsertAfter(pEU1, pSortEU);
			InsertAfter(pEU2, pSortEU);
		} else {
			InsertAfter(pEU2, pSortEU);
			InsertAfter(pEU1, pSortEU);
		}
	}
	
      // Computes the shortest distance to this edge from a point provided in 3-space and parameter on
      // Edge's curve where that shortest distance took place.
      //
      // Input:
      //     point:  Input point from which distance is measured from edge.
      //
      // Output:
      //      success_status:
      //          True: Successful.
      //          False: Failure.
      //
      //      parameter: Parameter of the closest point to this edge.
      //          Only valid if function returns true.
      //
      //      distance: Distance from input point to closests point on this edge.
      //          Only valid if function returns true.

	public void ClosestPoint(
            IwVector3d crPoint,
            out bool rbSuccess,
            out double rdParameter,
            out double rdDistance)
	{
		rbSuccess = false;
        rdParameter = 0.0;
        rdDistance = 0.0;

        // The solution array comes from a pool and is returned to it in finally, even when solving
        // throws.
        IwSolutionArray vSolutions = IwSolutionArray.RecycleSolution();
        try
        {
            Curve.GlobalPointSolve(Interval,
                                   IwSolverOperationType.Minimize, crPoint, Tolerance,
                                   null, null,
                                   IwSolutionRequestedType.All, vSolutions);
 
            // No minimum found: rbSuccess stays false and both outputs stay 0.
            if (vSolutions.Size < 1)
                return;

            // Only the first solution is used; when several minima exist, which one comes first is
            // up to the solver.
            IwSolution vSol = vSolutions[0];
            rbSuccess = true;
            rdParameter = vSol.m_vStart[0];
            rdDistance = vSol.m_vStart.m_dSolutionValue;
        }
        finally
        {
            IwSolutionArray.RecycleSolution(vSolutions);
        }
	}
	
      //Computes precise attribute of edge, including edge's length,
      //Area and volume of a profile surface described by the edge rotated by 360 degrees
      //About a relative input origin to result in a volume, as well as computing moments in
      //three dimensions about that relative input origin.

	public void ComputePreciseProperties(
            double dDesiredAccuracy,
            IwVector3d crOriginOfComputation,
            double dCrossSectionRadius,
            out double rdEdgeLength,
            out double rdDeltaArea,
            out double rdDeltaVolume,
            IwTArray<IwVector3d> rDeltaMoments)
    {
		// Outputs are zeroed first, so a failing integration leaves zero totals instead of stale
		// values.
		rdEdgeLength = 0.0;
		rdDeltaArea = 0.0;
		rdDeltaVolume = 0.0;
		// There are eight moment vectors, filled from integrator slots 3..26 in groups of three
		// (x, y, z).
		rDeltaMoments.SetSize(8);
		for (int i = 0; i < rDeltaMoments.Size; i++)
			rDeltaMoments[i] = new IwVector3d(0.0, 0.0, 0.0);
        // The integrator is given 10000 evaluations and a 1e-24 threshold. It integrates 27
        // quantities at once: length, area, volume and 24 moment components.
        IwODEIntegrator vODEIntegrator=new IwODEIntegrator(new IwODEEdgeLengthIFEO(Curve, crOriginOfComputation, dCrossSectionRadius),10000,1.0e-24);
        double dLength = Curve.ApproximateLength(Interval, 10);
        IwTArray<double> vRetVals = new IwTArray<double>(27,27);
		IwExtent1d vDomain = Interval;
        double dRange = vDomain.Max - vDomain.Min;
        IwTArray<double> vStepVals=new IwTArray<double>(27,27);
		// Every slot except the first gets a near-max step limit, so in practice only the length
		// slot limits the step size.
		for (int i = 0; i < vStepVals.Size; i++)
			vStepVals[i] = 1.7976931348623158e+307;
		// The length slot's step limit is one tenth of a 10-sample approximate length; for
		// example, a length of 5 gives a limit of 0.5.
		vStepVals[0] = dLength / 10.0;
        vODEIntegrator.RungeKuttaODEIntegrate(vRetVals, Interval.Min, Interval.Max, dDesiredAccuracy, 
            dRange / 2.0, 0.0, out int liNumEvals, out int liNumSteps, vStepVals);
		rdEdgeLength = vRetVals[0];
		rdDeltaArea = vRetVals[1];
		rdDeltaVolume = vRetVals[2];
		// Integrator results are added to the zero vectors set above, so each moment ends up equal
		// to its integrated value.
		rDeltaMoments[0] = new IwVector3d(rDeltaMoments[0].x + vRetVals[3], rDeltaMoments[0].y + vRetVals[4], rDeltaMoments[0].z + vRetVals[5]);
		rDeltaMoments[1] = new IwVector3d(rDeltaMoments[1].x + vRetVals[6], rDeltaMoments[1].y + vRetVals[7], rDeltaMoments[1].z + vRetVals[8]);
		rDeltaMoments[2] = new IwVector3d(rDeltaMoments[2].x + vRetVals[9], rDeltaMoments[2].y + vRetVals[10], rDeltaMoments[2].z + vRetVals[11]);
		rDeltaMoments[3] = new IwVector3d(rDeltaMoments[3].x + vRetVals[12], rDeltaMoments[3].y + vRetVals[13], rDeltaMoments[3].z + vRetVals[14]);
		rDeltaMoments[4] = new IwVector3d(rDeltaMoments[4].x + vRetVals[15], rDeltaMoments[4].y + vRetVals[16], rDeltaMoments[4].z + vRetVals[17]);
		rDeltaMoments[5] = new IwVector3d(rDeltaMoments[5].x + vRetVals[18], rDeltaMoments[5].y + vRetVals[19], rDeltaMoments[5].z + vRetVals[20]);
		rDeltaMoments[6] = new IwVector3d(rDeltaMoments[6].x + vRetVals[21], rDeltaMoments[6].y + vRetVals[22], rDeltaMoments[6].z + vRetVals[23]);
		rDeltaMoments[7] = new IwVector3d(rDeltaMoments[7].x + vRetVals[24], rDeltaMoments[7].y + vRetVals[25], rDeltaMoments[7].z + vRetVals[26]);
	}
	
	//Converts underlying curve to analytic curve if possible
	//analytic curve is equivalent to a stored NURBS curve and generally much faster to work with in downstream computations

	public void ConvertCurveToAnalytics()
    {
		IwCurve pOrigCurve = Curve;
		IwCurve pNewCurve = null;
		IwExtent1d vParamRange = Interval;
		// Only IwBSCircle curves are converted; for any other curve type the method does nothing.
		if(pOrigCurve is IwBSCircle){
	        IwBSCircle pCircle = pOrigCurve as IwBSCircle;
	        pNewCurve = new IwCircle(pCircle.Position.Origin, pCircle.Position.XAxis, pCircle.Position.YAxis,
                new IwPeriodicExtent1d(pCircle.StartAngleInDegrees, pCircle.EndAngleInDegrees), pCircle.Radius, 3);
	        double startParam;
            double endParam; 
            // When the whole natural interval is used, the circle's own angles serve directly.
            // Otherwise the end points are evaluated and inverted onto the analytic circle's
            // parameterization.
            if (vParamRange.Min == pCircle.NaturalInterval.Min && vParamRange.Max == pCircle.NaturalInterval.Max) {
				startParam = pCircle.StartAngleInDegrees;
				endParam = pCircle.EndAngleInDegrees;
			}else{
				IwVector3d	start_pnt, end_pnt;
				pCircle.EvaluatePoint(vParamRange.Min, out start_pnt);
				pCircle.EvaluatePoint(vParamRange.Max, out end_pnt);
				pCircle.STEPInversion(start_pnt, out startParam);
                pCircle.STEPInversion(end_pnt, out endParam);
			}
			// The interval is set before the curve is swapped, so the interval is always expressed
			// in the new circle's parameters. The old curve is not disposed here.
			Interval = new IwExtent1d(startParam, endParam);
			this.Curve = pNewCurve;
			pNewCurve.SetOwner(this);
		}
	}

      // Creates a copy of the edge's curve and trims it to the edge interval.
      //
      // Output:
      //       Failure: Null
      //       Success: returns a trimmed curve (which needs to be deleted)
	public IwCurve CreateTrimmedCurve()
    {
        IwCurve pCopyOfCurve;
	    // The edge's own curve is never trimmed; only the copy is, so shared curves stay intact.
	    this.Curve.Copy(out pCopyOfCurve);
	    IwExtent1d vExtInt = Interval;
	    try {
            pCopyOfCurve.Trim(ref vExtInt);
        }catch(Exception e){
            IwAssert.Message(e.Message);
	        return null;
        }
		return pCopyOfCurve;
	}
	/// <summary>
	/// Same as CreateTrimmedCurve, but the trimmed copy is also converted to NURBS. Null is
	/// returned when trimming throws.
	/// </summary>
	public IwBSplineCurve CreateNURBSTrimmedCurve()
	{
        IwCurve pCopyOfCurve;
	    this.Curve.Copy(out pCopyOfCurve);
        IwExtent1d vExtInt = Interval;
        try {
            pCopyOfCurve.Trim(ref vExtInt);
        } catch (Exception e) {
            IwAssert.Message(e.Message);
            return null;
        }
        return pCopyOfCurve.GetNURBS(true);
	}

	//returns the 3D global space point at the normalized (0-1) parameter along the edge
	//and based on the edge Orientation
	public void EvaluatePoint (
        double normalizedParameter, 
        out IwVector3d point)
    {
		// Values up to 1e-12 outside [0, 1] are clamped quietly; anything further out asserts
		// before being clamped.
		if(normalizedParameter < 0) {
			if(normalizedParameter < -1e-12){
				IwAssert.Fails();
			}

			normalizedParameter = 0.0;
		}
		if(normalizedParameter > 1){
            if (normalizedParameter > 1.000000000001) {
                IwAssert.Fails();
            }
            normalizedParameter = 1.0;
		}

		// An opposite primary edgeuse reverses the direction: 0.25 becomes 0.75, so 0 always maps
		// to the edge start seen along the primary edgeuse.
		if(PrimaryEdgeuse.Orientation == IwOrientationType.OppositeOrientation){
			normalizedParameter=1.0 - normalizedParameter;
		}
        double param = m_vInterval.Evaluate(normalizedParameter);
        Curve.EvaluatePoint(param, out point);
	}
	
	//! Identifies the radial edgeuse or coincident faceuse
      //! of a target edgeuse being classified relative to this edge.
      //! The region of the radial edgeuse may optionally be provided. The radial
      //! edgeuse found is either part of the sector (coincident faceuse is NULL)
      //! or coincident with the edgeuse (the coincident faceuse is provided).
      //!
      //! Input:
      //!     cpEdgeuseToClassify: The edgeuse being classified.
      //!     cpRegionOfSector: The region of the sector to search for or NULL.
      //!     eRequiredEUOrientation: The orientation of the sector edgeuses with
      //!                             respect to this edge.
 public IwStatus FindRadialSector(
            IwEdgeuse cpEdgeuseToClassify, 
            IwRegion cpRegionOfSector, 
            IwOrientationType eRequiredEUOrientation, 
            out IwEdgeuse rpRadialEdgeuse, 
            out IwFaceuse rpCoincidentFaceuse)
	
        {
            rpRadialEdgeuse = null;
            rpCoincidentFaceuse = null;
            // Both working arrays come from the per-thread pool and go back in finally on every
            // return path.
            IwTArray<IwEdgeuse> vSectorEdgeuses=IwEdgeuse.Bin.RecycleArray();
            IwTArray<IwEdgeuse> vEdgeuses=IwEdgeuse.Bin.RecycleArray();
            try
            {
                GetEdgeuses(vEdgeuses);
                for (int i = 0; i < vEdgeuses.Size; i++) {
                    IwEdgeuse pEU = vEdgeuses[i];
                    // When a region is given, edgeuses whose shell lies in another region are
                    // skipped.
                    IwRegion pRegion = pEU.Shell.Region;
                    if (cpRegionOfSector != null)
                        if (pRegion != cpRegionOfSector)
                            continue;
                    // Select edgeuses that have a good orientation within its loop.
                    if (pEU.Orientation == eRequiredEUOrientation)
                        vSectorEdgeuses.Add(pEU);
                }
                if (vSectorEdgeuses.Size == 0)
                    return IwStatus.Error;
                // With a known region, a single candidate is taken without classification.
                if (vSectorEdgeuses.Size == 1 && cpRegionOfSector != null) {
                    rpRadialEdgeuse = vSectorEdgeuses[0];
                    return IwStatus.Success;
                }
                // A lone candidate on a wire edge is also accepted directly; a lone candidate on
                // other edges still goes through classification.
                if (vSectorEdgeuses.Size == 1)
                    if (IsWire()) {
                        rpRadialEdgeuse = vSectorEdgeuses[0];
                        return IwStatus.Success;
                    }
                // Up to ten sample positions are tried: j = 0 uses the midpoint 0.5 and j = 1..9
                // use j/11 (0.0909 to 0.818), so a degenerate spot at one parameter does not
                // decide the outcome.
                for (int j = 0; j <= 9; j++)
                    for (int i = 0; i < vSectorEdgeuses.Size; i++) {
                        IwEdgeuse pRadialEdgeuse = vSectorEdgeuses[i];
                        int lResult;
                        double dParam = (j / 11.0);
                        if (j == 0)
                            dParam = 0.5;
                        RadialSectorClassify(dParam, pRadialEdgeuse, cpEdgeuseToClassify, out lResult);
                        // A result of 0 means this candidate's sector rejected the point; the
                        // search moves on to the next candidate or parameter.
                        if (lResult == 0)
                            continue;
                        // Results 2..5 name the edgeuse that is coincident, either the candidate
                        // itself, its mate, its radial or the radial's mate, and return that
                        // edgeuse's faceuse.
                        switch (lResult) {
                        case 1:
                            rpRadialEdgeuse = pRadialEdgeuse;
                            return IwStatus.Success;
                        case 2:
                            rpRadialEdgeuse = pRadialEdgeuse;
                            rpCoincidentFaceuse = pRadialEdgeuse.Faceuse;
                            return IwStatus.Success;
                        case 3:
                            rpRadialEdgeuse = pRadialEdgeuse.Mate;
                            rpCoincidentFaceuse = pRadialEdgeuse.Mate.Faceuse;
                            return IwStatus.Success;
                        case 4:
                            rpRadialEdgeuse = pRadialEdgeuse.Radial;
                            rpCoincidentFaceuse = pRadialEdgeuse.Radial.Faceuse;
                            return IwStatus.Success;
                        case 5:
                            rpRadialEdgeuse = pRadialEdgeuse.Radial.Mate;
                            rpCoincidentFaceuse = pRadialEdgeuse.Radial.Mate.Faceuse;
                            return IwStatus.Success;
                        }
                    }
            }
            finally
            {
                IwEdgeuse.Bin.RecycleArray(vSectorEdgeuses);
                IwEdgeuse.Bin.RecycleArray(vEdgeuses);
            }
            // Reached when every sample and candidate returned 0.
            return IwStatus.Error; // Possibly a tolerance problem.
        }


      //     Classifies a target edgeuse relative to the sector formed by an edgeuse of this edge
      //     and its radial edgeuse, by stepping off along the binormals at a point of this edge.
      //
      //     Input:
      //            dNormalizedParam: Normalized parameter on this edge's interval at which to classify.
      //            cpEdgeuseOfSector: The edgeuse of the sector to classify against.
      //            cpEdgeuseToClassify: The edgeuse being classified.
      //
      //     Output:
      //            rlResult: 0 outside, 1 inside, 2/3 coincident with the sector edgeuse or its mate,
      //                      4/5 coincident with the radial edgeuse or its mate.

     public void RadialSectorClassify(double dNormalizedParam, IwEdgeuse cpEdgeuseOfSector, IwEdgeuse cpEdgeuseToClassify, out int rlResult)
     {
         IwEdgeuse pMSectorEU = cpEdgeuseOfSector;
         IwEdgeuse pMSectorRadial = pMSectorEU.Radial;
         IwCurve pMEdgeCurve = Curve;

         bool bIsLamina = IsLamina();
         //
         // Get the point of classification on the edge's curve and rebase it
         // to the curve of the edge of the edgeuse being classified.
         //
         double dParamOnPEdge = m_vInterval.Evaluate(dNormalizedParam);
         IwVector3d vPntClassify;
         pMEdgeCurve.EvaluatePoint(dParamOnPEdge,out vPntClassify);
         IwEdge pSectorEdge = cpEdgeuseToClassify.Edge;
         IwAssert.NotNull(pSectorEdge);
         IwCurve pSectorEdgeCurve = pSectorEdge.Curve;
         IwAssert.NotNull(pSectorEdgeCurve);
         // Use a slightly looser tolerance for the drop search tolerance.
         double dDropSearchTol = pSectorEdge.Tolerance + Tolerance;
         double dParamOnSectorEdgeCurve;
         // When both edges share one curve, the parameter carries over directly and no projection
         // is needed.
         if (pSectorEdgeCurve == pMEdgeCurve)
             dParamOnSectorEdgeCurve = dParamOnPEdge;
         else {
             bool bSuccessful = false;
             double dNewParam = 0.0;
             // Widen the search tolerance tenfold until the point drops onto the curve.
             for (double de=1.0; !bSuccessful && de<1.0e6; de *= 10)
             {
                 double dp;
                 pSectorEdgeCurve.DropPoint(pSectorEdge.Interval, vPntClassify, null, dDropSearchTol*de, null, out bSuccessful, out dNewParam, out dp);
             }
             if (bSuccessful == false)
                 IwAssert.Fails();
             dParamOnSectorEdgeCurve = dNewParam;
         }

         bool bCheckResult = false;
         bool bIsInsideSector = false;
         double dOffsetStaticTol = 0.0;
         int liIter = 0;
         double dEdge1EndDistance_1 = 0.0;
         double dEdge1EndDistance = 0.0;
         double dEdge1EndDistance_2 = 0.0;
         double dTol0 = 0.0;
         double dTol1 = 0.0;
         double dTol2 = 0.0;
         double dOldOffsetTol = 0.0;
         // All three faces planar: no end point disambiguation.
         bool bNoEndPntDisamb = false;
         // When all three faces are planar, tangent directions stay constant, so repeated
         // step-offs cannot separate near-coincident faces. Endpoint disambiguation is skipped in
         // that case.
         if (pMSectorEU.Face.Surface is IwBSPlane
                 && pMSectorRadial.Face.Surface is IwBSPlane
                 && cpEdgeuseToClassify.Face.Surface is IwBSPlane)
             bNoEndPntDisamb = true;
         int liNumEndpntTests = 0;
         // Each pass steps off the three edgeuses by dOffsetStaticTol and compares directions. The
         // offset grows only while some pair of directions lies within 10 degrees.
         while (!bCheckResult) {
             IwVector3d vClsfyPntEdge1 = default(IwVector3d);
             IwVector3d vU1Vec0 = default(IwVector3d);
             IwVector3d vU1Vec1 = default(IwVector3d);
             IwVector3d vNorm1;
             IwVector3d vNoSeed = default(IwVector3d);
             IwVector3d vUnused = default(IwVector3d);
             bool bEuclidianStepOffFailed = false;
             try {
                 // A failed step-off is recorded instead of thrown; the first pass asserts, and
                 // later passes fall back on the angles from the previous pass.
                 pMSectorEU.EvaluateBinormalStepOff(
                         dParamOnPEdge, dOffsetStaticTol,
                         out vClsfyPntEdge1, out vU1Vec0, out vU1Vec1, out vUnused,
                         vPntClassify, vNoSeed);
             } catch {
                 bEuclidianStepOffFailed = true;
             }

             vNorm1 = vU1Vec1 * vU1Vec0;
             IwVector3d vClsfyPntEdge2 = default(IwVector3d);
             IwVector3d vU2Vec0 = default(IwVector3d);
             IwVector3d vU2Vec1 = default(IwVector3d);
             try {
                 // The radial and the classified edgeuse are seeded with vU1Vec1, so all three
                 // step-offs refer to the same reference direction.
                 pMSectorRadial.EvaluateBinormalStepOff(
                         dParamOnPEdge, dOffsetStaticTol,
                         out vClsfyPntEdge2, out vU2Vec0, out vU2Vec1, out vUnused,
                         vPntClassify, vU1Vec1);
             } catch {
                 bEuclidianStepOffFailed = true;
             }
             IwVector3d vClsfyPntEdge3 = default(IwVector3d);
             IwVector3d vU3Vec0 = default(IwVector3d);
             IwVector3d vU3Vec1 = default(IwVector3d);
             try {
                 cpEdgeuseToClassify.EvaluateBinormalStepOff(
                         dParamOnSectorEdgeCurve, dOffsetStaticTol,
                         out vClsfyPntEdge3, out vU3Vec0, out vU3Vec1, out vUnused,
                         vPntClassify, vU1Vec1);
             } catch {
                 bEuclidianStepOffFailed = true;
             }

             vU1Vec1.Unitize();
             // Double cross product with the unitized vU1Vec1: projects vU3Vec0 onto the plane
             // normal to vU1Vec1, the plane in which the sector test compares directions.
             vU3Vec0 = vU1Vec1 * vU3Vec0 * vU1Vec1;
             if (bEuclidianStepOffFailed) {
                 if (liIter == 0)
                     IwAssert.Fails();
                 // Coincidence is reported only below half a degree (PI/360), and the smaller of
                 // the two angles picks which side is coincident; ties within 1e-12 go to the
                 // sector edgeuse.
                 if (dTol1 <= dTol2 + 1e-12 && dTol1 < Math.PI / 360.0) {
                     rlResult = 2;
                     IwVector3d vNorm3 = vU3Vec1 * vU3Vec0;
                     // Opposite face normals mean the classified edgeuse matches the mate rather
                     // than the edgeuse itself.
                     if (vNorm1.Dot(vNorm3) < 0.0)
                         rlResult = 3;
                     return;
                 }
                 if (dTol2 <= dTol1 + 1e-12 && dTol2 < Math.PI / 360.0) {
                     rlResult = 4;
                     IwVector3d vNorm4 = vU2Vec1 * vU2Vec0;
                     IwVector3d vNorm5 = vU3Vec1 * vU3Vec0;
                     if (vNorm4.Dot(vNorm5) < 0.0)
                         rlResult = 5;
                     return;
                 }
                 if (bIsInsideSector)
                     rlResult = 1;
                 else
                     rlResult = 0;
                 return;
             }

             // Check if vU3Vec0 lies in between the sector vectors.
             if (vU3Vec0.IsInsideSector(vU1Vec0, vNorm1, vU2Vec0))
                 bIsInsideSector = true;
             else
                 bIsInsideSector = false;
             // A lamina edge's two edgeuses bound the whole space around the edge, so every
             // direction counts as inside.
             if (bIsLamina)
                 bIsInsideSector = true;
             bCheckResult = true;

             // Calculate live distances
             double dDist1 = vClsfyPntEdge1.DistanceBetween(vClsfyPntEdge3);
             double dDist2 = vClsfyPntEdge2.DistanceBetween(vClsfyPntEdge3);
             dEdge1EndDistance_1 = Math.Min(dDist1, dDist2);

             // After three growth passes, step-off points farther apart than the drop tolerance
             // end the search. A non-lamina edge keeps its inside/outside answer, while a lamina
             // edge is classified by angle.
             if (liIter > 2 && dEdge1EndDistance_1 > dDropSearchTol) {
                 if (!bIsLamina)
                     break;
                 if (dTol1 > 1.0e-6) {
                     rlResult = 1;
                     return;
                 }
                 rlResult = 2;
                 return;
             }

             vU1Vec0.AngleBetweenInRadians(vU2Vec0, out dTol0);
             vU1Vec0.AngleBetweenInRadians(vU3Vec0, out dTol1);
             vU2Vec0.AngleBetweenInRadians(vU3Vec0, out dTol2);
             // PI/18 is 10 degrees; any pair closer than that is too ambiguous to classify, so the
             // offset is enlarged and the test repeated, up to 20 passes.
             if (dTol0 < Math.PI / 18.0 ||
                     dTol1 < Math.PI / 18.0 ||
                     dTol2 < Math.PI / 18.0) {
                 if (bIsLamina && dTol1 > Math.PI / 18.0) {
                     rlResult = 1;
                     return;
                 }
                 liIter++;
                 if (liIter < 20)
                     bCheckResult = false;

                 // The offset goes 0, then the drop tolerance, then twice that. After that, a
                 // secant step on the change in distance picks the next offset, clamped to between
                 // one third and three times the previous offset.
                 if (liIter == 1)
                     dOffsetStaticTol = dDropSearchTol;
                 if (liIter == 2) {
                     dOldOffsetTol = dOffsetStaticTol;
                     dOffsetStaticTol = dDropSearchTol * 2.0;
                 }
                 if (liIter > 2) {
                     double dDistChange = dEdge1EndDistance_1 - dEdge1EndDistance;
                     // A flat distance change would divide by zero, so the offset simply doubles
                     // instead.
                     if (Math.Abs(dDistChange) < 1e-12)
                         dOffsetStaticTol = 2.0 * dOldOffsetTol;
                     else {
                         double dRatio = (dOffsetStaticTol - dOldOffsetTol) / dDistChange;
                         dOldOffsetTol = dOffsetStaticTol;
                         dOffsetStaticTol = dDropSearchTol * dRatio;
                         if (dOffsetStaticTol < 0.0)
                             dOffsetStaticTol = 2.0 * dOldOffsetTol;
                         else if (dOffsetStaticTol > 3.0 * dOldOffsetTol)
                             dOffsetStaticTol = 3.0 * dOldOffsetTol;
                         else if (dOffsetStaticTol < dOldOffsetTol / 3.0)
                             dOffsetStaticTol = dOldOffsetTol / 3.0;
                     }
                 }
             }

             bool bIsSameEdgeltEdgeDist = false;

             if (liIter > 2) {
                 // Distances that stayed within 1% over three passes mean the surfaces no longer
                 // separate, so they are treated as coincident.
                 if (Math.Abs(dEdge1EndDistance_1 - dEdge1EndDistance) < (dEdge1EndDistance_1/100 + 1e-12)){
                     if (Math.Abs(dEdge1EndDistance_1 - dEdge1EndDistance_2) < (dEdge1EndDistance_1/100 + 1e-12))
                     { 
                         bIsSameEdgeltEdgeDist = true;
                     }
                 }
             }
             if (liIter > 2)
             {
                 // 0.001 degrees counts as exact directional coincidence once growth has started.
                 if (dTol1 < IwMath.DegreesToRadians(0.001) || dTol2 < IwMath.DegreesToRadians(0.001))
                     bIsSameEdgeltEdgeDist = true;
             }
             if (bIsSameEdgeltEdgeDist)
             {
                 // Coincidence is accepted only after 8 consecutive agreeing passes; any
                 // disagreeing pass resets the count.
                 liNumEndpntTests++;
                 if (liNumEndpntTests < 8)
                     bIsSameEdgeltEdgeDist = false;
             }
             else
             {
                 liNumEndpntTests = 0;
             }

             if (bNoEndPntDisamb)
             {
                 // With planar faces, agreement below 0.0001 degrees is taken at once, because
                 // nothing changes between passes.
                 if (dTol1 < IwMath.DegreesToRadians(0.0001) || dTol2 < IwMath.DegreesToRadians(0.0001))
                     bIsSameEdgeltEdgeDist = true;
             }

             if (bIsSameEdgeltEdgeDist)
             {
                 if (dTol1 <= dTol2 + 1e-12 && dTol1 < Math.PI / 360.0) {
                     rlResult = 2;
                     IwVector3d vNorm3 = vU3Vec1 * vU3Vec0;
                     if (vNorm1.Dot(vNorm3) < 0.0)
                         rlResult = 3;
                     return;
                 }
                 if (dTol2 <= dTol1 + 1e-12 && dTol2 < Math.PI / 360.0) {
                     rlResult = 4;
                     IwVector3d vNorm4 = vU2Vec1 * vU2Vec0;
                     IwVector3d vNorm5 = vU3Vec1 * vU3Vec0;
                     if (vNorm4.Dot(vNorm5) < 0.0)
                         rlResult = 5;
                     return;
                 }
             }
             // Planar faces need only one pass; further step-offs would give the same vectors.
             if (bNoEndPntDisamb)
                 break;

             // The last two distances are shifted back for the stability test on the next pass.
             dEdge1EndDistance_2 = dEdge1EndDistance;
             dEdge1EndDistance = dEdge1EndDistance_1;
         }

         //
         // Perform final classification arguments and issue an appropriate return.
         //
         if (bIsInsideSector)
             rlResult = 1;
         else
             rlResult = 0;
         // On a lamina edge, the result is 1 even when the sector test said outside.
         if (bIsLamina)
             rlResult = 1;
     }

	/// <summary>
	/// Finds the edgeuse whose sector contains the curve leaving this edge, or the faceuse the
	/// curve runs along. A wire edge returns its primary edgeuse without any test.
	/// </summary>
	public void FindRadialSectorOfCurve(double dEdgeParam, IwCurve crCurve, IwExtent1d crInterval, 
            IwOrientationType eOrientationToSector,	bool bForceSectoring,
            out IwEdgeuse rpRadialEdgeuse, out IwFaceuse rpCoincidentFaceuse)
    {
        rpRadialEdgeuse = null;
        rpCoincidentFaceuse = null;
        if (IsWire()) {
            rpRadialEdgeuse = PrimaryEdgeuse;
            return;
        }
        IwTArray<IwEdgeuse> vEdgeuses=IwEdgeuse.Bin.RecycleArray();
        try {
            GetEdgeuses(vEdgeuses);
            for (int i=0;i<vEdgeuses.Size;i++) {
                IwEdgeuse pEU =vEdgeuses[i];
                int lResult;
                // A classification that throws skips that edgeuse rather than ending the search.
                try { 
                    RadialSectorOfCurveClassify(pEU, dEdgeParam, crCurve, crInterval, eOrientationToSector, bForceSectoring, out lResult);
                }catch {
                    continue;
                }
                if (lResult == 0)
                    continue;
                switch (lResult) {
                case 1:
                    rpRadialEdgeuse = pEU;
                    return;
                // Coincident results set only the faceuse; rpRadialEdgeuse stays null for them.
                case 2:
                    rpCoincidentFaceuse = pEU.Faceuse;
                    return;
                case 3:
                    rpCoincidentFaceuse = pEU.Radial.Faceuse;
                    return;
                }
            }
        } finally {
            IwEdgeuse.Bin.RecycleArray(vEdgeuses);
        }
    }

	/// <summary>
	/// True when the indexed edgeuse's UV trim curve has a bounding box at least 1e6 times longer
	/// in one UV direction than the other, i.e. it runs along a constant U or V.
	/// </summary>
	public bool IsIsoCurve(int lFaceIndex)
    {
        IwTArray<IwEdgeuse> vEdgeuses=new IwTArray<IwEdgeuse>(32);
        GetEdgeuses(vEdgeuses);
        int lEdgeuseCounter = 0;
        for (int i=0;i<vEdgeuses.Size;i++) {
            IwEdgeuse pEdgeuse=vEdgeuses[i];
            // The extra increment steps over each mate, so the counter numbers every other edgeuse
            // of the list.
            i++;
            if (lFaceIndex == lEdgeuseCounter) {
                //MM The face's curve must be an Iso-parametric curve.
                IwCurve pUVTrimCurve = pEdgeuse.UVTrimCurve;
                // A missing UV curve ends the search with false.
                if (pUVTrimCurve == null)
                    break;
                IwExtent3d vCurveBB = new IwExtent3d();
                pUVTrimCurve.CalculateBoundingBox(pUVTrimCurve.NaturalInterval, ref vCurveBB);
                IwVector3d vDiagonal = vCurveBB.DiagonalVector;
                if (Math.Abs(vDiagonal.x) < 1.0e-6 * Math.Abs(vDiagonal.y)) {
                    return true;                    
                }
                if (Math.Abs(vDiagonal.y) < 1.0e-6 * Math.Abs(vDiagonal.x)) {
                    return true;                    
                }
            }
            lEdgeuseCounter++;
            }
        return false;
    }

	
     // Classifies a curve in relation to the sector formed by an edgeuse of this edge and its radial edgeuse.
     // 
     // Input:
     //      cpEdgeuseOfSector: The edgeuse of the sector in which the curve is classified.
     //      dEdgeParam: The parameter of this edge at which the curve is classified.
     //      crCurve: The curve to be classified against the sector.
     //      crInterval: The parameter interval of the curve.
     //      eOrientationToSector: Orientation of the curve with respect to the sector.
     //      bForceSectoring: True to stop without a coincidence result when stepping off stalls.
     //      rlResult: 0 outside, 1 inside, 2 coincident with the sector edgeuse, 3 coincident with its radial edgeuse.
public void RadialSectorOfCurveClassify(	
            IwEdgeuse cpEdgeuseOfSector, 
            double dEdgeParam, IwCurve crCurve,
            IwExtent1d crInterval,
			IwOrientationType eOrientationToSector,
			bool bForceSectoring,
            out int rlResult)
    {
        IwEdgeuse pMSectorEU = cpEdgeuseOfSector;
        IwEdgeuse pMSectorRadial = pMSectorEU.Radial;

        double dEdgeCurveTol = Tolerance;
        // The curve is stepped off from its start, or from its end when it is oppositely oriented
        // to the sector.
        double dEndParam = crInterval.Min;
        if (eOrientationToSector == IwOrientationType.OppositeOrientation)
            dEndParam = crInterval.Max;

        bool bOutOfLoop = false;
        bool bIsInsideSector = false;
        // The first pass uses a zero offset; later passes grow it as tol, 2*tol, then by a factor
        // of 4 each time.
        double dStepOffTol = 0.0;
        int liNumEndpntTests = 0;
        double dEdge1EndDistance_1 = 0.0;
        double dEdge1EndDistance = 0.0;
        double dEdge1EndDistance_2 = 0.0;
        while (!bOutOfLoop)
        {
            //
            // Perform a single stepping off the path to get a basis for classsification.
            IwVector3d vPnt1, vU1Vec0, vU1Vec1;
            pMSectorEU.EvaluateBinormalStepOff(dEdgeParam, dStepOffTol, out vPnt1, out vU1Vec0, out vU1Vec1);
            IwVector3d vNorm1 = vU1Vec1 * vU1Vec0;

            IwVector3d vPnt2, vU2Vec0, vU2Vec1;
            pMSectorRadial.EvaluateBinormalStepOff(dEdgeParam, dStepOffTol, out vPnt2, out vU2Vec0, out vU2Vec1);

            double dParam;
            bool bCNCloseEnough;
            // Finds the curve parameter about dStepOffTol away from the chosen end, to a precision
            // of one hundredth of that distance.
            crCurve.EuclidianStepOff(crInterval, dEndParam, eOrientationToSector, dStepOffTol, dStepOffTol/100.0, out bCNCloseEnough, out dParam);
            IwVector3d dClCurvePoint, dClCurveTangent;
            crCurve.Evaluate1st(dParam,true,out dClCurvePoint, out dClCurveTangent);
            // Flipped so that the tangent always points away from the edge into the sector.
            if (eOrientationToSector == IwOrientationType.OppositeOrientation)
                dClCurveTangent = -dClCurveTangent;

            IwVector3d vU3Vec0 = dClCurvePoint;
            IwVector3d vU3Vec1 = dClCurveTangent;

            vU1Vec1.Unitize();
            vNorm1.Unitize();
            // Both directions are projected onto the plane normal to the edge tangent, so the
            // sector test compares only in-plane directions.
            vU2Vec0 = vU1Vec1 * vU2Vec0 * vU1Vec1;
            vU3Vec1 = vU1Vec1 * vU3Vec1 * vU1Vec1;
            double dMag3 = vU3Vec1.LengthSquared();
            // A curve tangent parallel to the edge leaves no in-plane direction, so the answer is
            // 0 (outside).
            if (dMag3 < 1e-24) {
                rlResult = 0;
                return;
            }

            if (vU3Vec1.IsInsideSector(vU1Vec0, vNorm1, vU2Vec0))
                bIsInsideSector = true;
            else
                bIsInsideSector = false;
            bOutOfLoop = true;

            double dTol0, dTol1, dTol2;
            vU1Vec0.AngleBetweenInRadians(vU2Vec0, out dTol0);
            vU1Vec0.AngleBetweenInRadians(vU3Vec1, out dTol1);
            vU2Vec0.AngleBetweenInRadians(vU3Vec1, out dTol2);
            // Any pair of directions within 10 degrees is ambiguous: the offset grows and the test
            // repeats, up to 20 tries.
            if (dTol0 < Math.PI/18.0 || dTol1 < Math.PI/18.0 || dTol2 < Math.PI/18.0) {
                if (IsLamina() && dTol1 > Math.PI/18.0) {
                    rlResult = 1;
                    return;
                }
                liNumEndpntTests++;
                if (liNumEndpntTests < 20)
                    bOutOfLoop = false;

                if (liNumEndpntTests == 1)
                    dStepOffTol = dEdgeCurveTol;
                if (liNumEndpntTests == 2)
                    dStepOffTol = dEdgeCurveTol*2.0;
                if (liNumEndpntTests > 2)
                    dStepOffTol = 4.0*dStepOffTol;
            }
            double dDist1 = vPnt1.DistanceBetween(vU3Vec0);
            double dDist2 = vPnt2.DistanceBetween(vU3Vec0);
            dEdge1EndDistance_1 = Math.Min(dDist1, dDist2);

            // Once the step-off points separate by more than the edge tolerance, the sector answer
            // is accepted; a lamina edge answers 1 at once.
            if (liNumEndpntTests > 2 && dEdge1EndDistance_1 > dEdgeCurveTol) {
                if (IsLamina() && dTol1 > 1.0e-6) {
                    rlResult = 1;
                    return;
                }
                bOutOfLoop = true;
            }
            bool bSameEdgeUVDist = false;
            // Distances stable within 1% over three passes, or directions equal within 1e-12
            // radians, are treated as coincidence.
            if (liNumEndpntTests > 2 && Math.Abs(dEdge1EndDistance_1 - dEdge1EndDistance) < ((dEdge1EndDistance_1/100) + 1e-12)) {
                if (Math.Abs(dEdge1EndDistance_1 - dEdge1EndDistance_2) < ((dEdge1EndDistance_1/100) + 1e-12)) {
                    bSameEdgeUVDist = true;
                }
            }

            if (liNumEndpntTests > 2 && (dTol1 < 1e-12 || dTol2 < 1e-12)) {
                bSameEdgeUVDist = true;
            }

            if (bSameEdgeUVDist) {
                // Forced sectoring skips the coincidence results and returns only inside or
                // outside.
                if (bForceSectoring) break;

                // Coincidence needs an angle under half a degree; the smaller angle decides
                // whether the sector edgeuse (2) or its radial (3) is meant.
                if (dTol1 < dTol2 && dTol1 < Math.PI / 360.0) {
                    rlResult = 2;
                    return;
                } else if (dTol2 < dTol1 && dTol2 < Math.PI / 360.0) {
                    rlResult = 3;
                    return;
                }
            }
            dEdge1EndDistance_2 = dEdge1EndDistance;
            dEdge1EndDistance = dEdge1EndDistance_1;
        } // while

        if (bIsInsideSector)
            rlResult = 1;
        else
            rlResult = 0;
    }

      //Returns an edgeuse whose face is the given face.
      //
      //     Input:
      //          pFace: A pFace pointer to search.
      //
      //     Return Value:
      //          The first edgeuse of this edge used by the face, or null.

	public IwEdgeuse GetEdgeuseOfFace(IwFace pFace)
    {
		IwEdgeuse pEdgeuse = null;

		if (pFace == null) {
			return pEdgeuse;
		}
        // Returns the first match in list order; a face that uses the edge twice, such as a seam,
        // still yields just one edgeuse.
        IwTArray<IwEdgeuse> vEdgeuses = new IwTArray<IwEdgeuse>(32);
        GetEdgeuses(vEdgeuses);
        for (int i=0;i<vEdgeuses.Size;i++) {
            IwEdgeuse pCurEdgeuse = vEdgeuses[i];
			IwFace pFacePtr = pCurEdgeuse.Face;
			if (pFace == pFacePtr) {
				pEdgeuse = pCurEdgeuse;
				break;
			}
		}
		return pEdgeuse;
	}
	
      // Searches the loop edgeuses of this edge for a surface provided as well as a faceuse orientation.
      //    
      // Input:
      //      surface:  IwSurface pointer to find.
      //    
      //      surfOrient:  Required orientation of the faceuse.
      //    
      //      edgeuseOrient: Preferred orientation of the edgeuse in the loop.

	public IwEdgeuse GetOrientedEdgeuseOfSurfaceSide (
        IwSurface surface, 
        IwOrientationType surfOrient, 
        IwOrientationType edgeuseOrient)
    {
		// The first loop edgeuse on the surface with the right faceuse orientation is kept. It is
		// replaced only by one that has the preferred edgeuse orientation, and that replacement
		// ends the search.
		IwEdgeuse	pSurfaceEd = null;
        IwTArray<IwEdgeuse> vEdgeuses = new IwTArray<IwEdgeuse>();
        GetEdgeuses(vEdgeuses);
        for (int i=0;i<vEdgeuses.Size;i++) {
            IwEdgeuse pEdgeuse=vEdgeuses[i];
            if (pEdgeuse.IsLoopEdgeuse()) {
                IwFaceuse pFaceuse = pEdgeuse.Faceuse;
                if (surface == pFaceuse.Face.Surface)
                    if (surfOrient == pFaceuse.Orientation) {
                        if (pSurfaceEd == null)
                            pSurfaceEd = pEdgeuse;
                        else if (pSurfaceEd.Orientation != edgeuseOrient)
                            if (pEdgeuse.Orientation == edgeuseOrient) {
                                pSurfaceEd = pEdgeuse;
                                break;
                            }
                    }
            }
		}
		return pSurfaceEd;
	}

      //! Gets the edgeuse of this edge used by the given faceuse.
      //
      //  Input:
      //      faceuse: The faceuse that contains the edgeuse.

      // Return Value:
      //      Edgeuse used by given faceuse, or null if the edge is not used by the faceuse.
	public IwEdgeuse GetEdgeuseOfFaceuse(IwFaceuse faceuse)
    {
        IwTArray<IwEdgeuse> vEdgeuses=new IwTArray<IwEdgeuse>();
        GetEdgeuses(vEdgeuses);
        for (int i=0;i<vEdgeuses.Size;i++) {
            IwEdgeuse pEdgeuse=vEdgeuses[i];
            if (faceuse == pEdgeuse.Faceuse)
                return pEdgeuse;
        }
        return null;
	}

	
      //       Returns the Brep the edge is owned by.
      //       Failure: null pointer if there is no primary edgeuse or shell.
      //      Success: Brep of the primary edgeuse's shell.

	public override IwBrep Brep { 
        get { 
		  	IwBrep pBrep = null;
		  	IwEdgeuse pEdgeuse = PrimaryEdgeuse;
		  	if (pEdgeuse == null) {
                // An edge without edgeuses or a shell is not attached to any brep; the method
                // reports this and returns null.
                IwAssert.Message(A.ac.ij(1922));
			    return null;
		  	}
		  	IwShell pShell = pEdgeuse.Shell;
		  	if(pShell == null){
              IwAssert.Message(A.ac.ij(1922));
			  return null;
		  	}
		  	pBrep = pShell.Brep;
		  	return pBrep;
        } 
    }
    public IwCurve Curve
    {
        get { return m_pCurve; }
        set { m_pCurve = value; }
    }

      // Returns the tangent vector to this edge at its start or end, pointing into the edge.
      // Output:
      //     tangent: Non-weighted.

	public void GetEndTangentIntoEdge(bool bAtStart, out IwVector3d rTangent)
    {
		IwCurve f = Curve;
		IwExtent1d vMap = Interval;
		double dOldStart;
		if(bAtStart){	
              //In for Start.
            dOldStart=vMap.Min;
		}else
            dOldStart=vMap.Max;
		IwVector3d	vStartPnt, vEndPnt;
		f.Evaluate1st(dOldStart, true, out vStartPnt, out vEndPnt);
		rTangent = vEndPnt;
		if(!bAtStart){
			rTangent = -rTangent; // Switch to out for end.
		}
	}
    /// <summary>
    /// Raw curve derivative at either interval end, with no sign change and no account of edgeuse
    /// orientation.
    /// </summary>
    public void GetEndTangent(bool bAtStart, out IwVector3d rTangent)
    {
        IwCurve f = Curve;
        IwExtent1d vMap = Interval;
        double dParamAtEnd;
        if (bAtStart) {
            dParamAtEnd = vMap.Min;
        } else
            dParamAtEnd = vMap.Max;
        IwVector3d vStartPnt, vEndPnt;
        f.Evaluate1st(dParamAtEnd, true, out vStartPnt, out vEndPnt);
        rTangent = vEndPnt;
    }

      //Input:
      //      pSurface: The reference surface in search of the UVTrimCurve.
      //
      // Return Value:
      //
      //    UVTrimCurve whose face uses this edge and whose surface matches the given surface,
      //        or Null if the given surface does not match any face surface of this edge

	public IwCurve GetUVTrimCurveOfSurface(IwSurface pSurface)
    {
		IwCurve puv_curve = null;
        IwTArray<IwEdgeuse> vEdgeuses = new IwTArray<IwEdgeuse>(32);
        GetEdgeuses(vEdgeuses);
        for (int i=0;i<vEdgeuses.Size;i++) {
            IwEdgeuse pLoopEdgeuse=vEdgeuses[i];
			if (pSurface == pLoopEdgeuse.Face.Surface) {
				puv_curve = pLoopEdgeuse.UVTrimCurve;
				// A missing UV curve is built on demand and stored through SetTrimCurve, so later
				// calls find it cached.
				if (puv_curve == null) {
				// Regenerate the missing UV curve.
					IwCurve puv_trim_curve;
					double max_distance_to_surface;
					pLoopEdgeuse.CreateUVTrimCurve(out max_distance_to_surface, out puv_trim_curve, null);
                    IwAssert.NotNull(puv_trim_curve);
                    IwFace pFace = pLoopEdgeuse.Loopuse.Faceuse.Face;
					SetTrimCurve(pFace, puv_trim_curve, max_distance_to_surface);
					return puv_trim_curve;
				}
				return puv_curve;
			}
		}
		return puv_curve;
	}


    public double Tolerance
    {
        get { return m_dTol; }
        // Assignment only ever raises the tolerance; lowering it needs ShrinkTolerance.
        set { SetTolerance(value, true); }
    }

      // Sets the tolerance of this edge and raises the tolerance of its vertices to it.
      //
      // Input
      //      value: The tolerance value to set this edge as.
      //      bUpdateOnlyIfLarger: if true then the edge tolerance will only be adjusted if the given value is larger than its current value.
	
        public void SetTolerance(double value, bool bUpdateOnlyIfLarger)
        {
            if (bUpdateOnlyIfLarger && value < m_dTol)
            {
                return;
            }
            m_dTol = value;
            // Raise the tolerance of the end vertices to the edge tolerance.
            IwVertex pStartVertex = Vertex;
            // Both end vertices are raised to at least the edge tolerance, keeping vertex
            // tolerance >= edge tolerance.
            IwVertex pEndVertex = GetOtherVertex(pStartVertex);
            if (pStartVertex.Tolerance < value) {
                pStartVertex.Tolerance = value;
            }
            if (pEndVertex.Tolerance < value) {
                pEndVertex.Tolerance = value;
            }
        }
	

    //! Returns the number of edgeuses of this edge used by the face's upward faceuse.

        public int GetNumberFaceOccurances(IwFace pFace)
        {
            // Occurrences are counted only for the face's upward faceuse; edgeuses on the other
            // faceuse are not counted.
            IwFaceuse pFaceuse = pFace.UpwardFaceuse;
            //MM Collect all the edgeuses in the edge's list;
            IwTArray<IwEdgeuse> vFaceuses=IwEdgeuse.Bin.RecycleArray();
            try {
                GetEdgeuses(vFaceuses);
                int lNumOccurrences = 0;
                for (int i = 0; i < vFaceuses.Size; i++)
                {
                    IwEdgeuse pEU = vFaceuses[i];

                    if (pEU.Faceuse == pFaceuse) {
                        lNumOccurrences++;
                    }
                }
                return lNumOccurrences;
            } finally {
                IwEdgeuse.Bin.RecycleArray(vFaceuses);
            }
        }
        public IwExtent1d Interval
        {
            get { return m_vInterval; }
            set {
                // A zero-length interval is reported but still stored.
                if (IwMath.AreSame(value.Min, value.Max))
                    IwAssert.Message(A.ac.ij(42323));
                m_vInterval = value; 
            }
        }
        public void GetFaces(IwTArray<IwFace> rFaces)
        {
            rFaces.ReSet();
            
            IwTArray<IwEdgeuse> vEdgeuses = IwEdgeuse.Bin.RecycleArray();
            try
            {
                // Collect this edge's edgeuses.
                GetEdgeuses(vEdgeuses);
                for (int lEdgeuses = 0; lEdgeuses < vEdgeuses.Size; lEdgeuses++) {
                    IwEdgeuse pEdgeuse = vEdgeuses[lEdgeuses];

                    //
                    // Extract information from edgeuse of edge used in loop.
                    //
                    if (pEdgeuse.IsLoopEdgeuse()) {
                        IwFace pFace = pEdgeuse.Face;
                        // Compare a previous list of faces to determine if this
                        // face has already been found
                        bool bFacesFound = false;
                        int lFacePointerNum;
                        for (lFacePointerNum = 0; lFacePointerNum < rFaces.Size; lFacePointerNum++) {
                            if (pFace == rFaces[lFacePointerNum]) {
                                bFacesFound = true;
                                break;
                            }
                        }
                        if (!bFacesFound) {
                            rFaces.Add(pFace);
                        }
                    }
                }
            }
            finally
            {
                IwEdgeuse.Bin.RecycleArray(vEdgeuses);
            }
        }
        
      // Returns the edgeuse that heads the edge's edgeuse list.

        public IwEdgeuse PrimaryEdgeuse
        {
            get { return ListHead as IwEdgeuse; }
        }

    /// <summary>
    /// Returns the reverse edgeuse if the primary edgeuse is opposite orientation or returns the primary edgeuse if it is of same orientation
    /// </summary>
    public IwEdgeuse SameOrientedEdgeuse
    {
      get
            {
          
            // The primary edgeuse and its mate have opposite orientations, so one of the two is
            // always same-oriented.
            IwEdgeuse vPrimEdgeuse = PrimaryEdgeuse;
            if (vPrimEdgeuse.Orientation == IwOrientationType.OppositeOrientation)
                vPrimEdgeuse = vPrimEdgeuse.Mate;

            return vPrimEdgeuse;
        }
    }

      //! Returns the distinct vertices of this edge.
        public void GetVertices(IwTArray<IwVertex> rVertices)
        {
            rVertices.ReSet();
            IwVertex pStartVertex = Vertex;
            IwVertex pEndVertex = GetOtherVertex(pStartVertex);
            rVertices.Add(pStartVertex);
            // A closed edge adds its single vertex only once.
            if (pEndVertex != null)
                if (pEndVertex != pStartVertex)
                    rVertices.Add(pEndVertex);
        }

      // Vertex used by the primary edgeuse.
	public IwVertex Vertex
    {
        get { return PrimaryEdgeuse.Vertexuse.Vertex; }
    }

      //! Given one vertex of this edge, the other vertex is returned.
      //!
      //!     Return Value:  The other vertex, null if the given vertex was not a vertex of this edge.
	public IwVertex GetOtherVertex(IwVertex pVertex)
    {
		// The other vertex is the one at the mate's vertexuse. A vertex not on this edge is
		// reported and null is returned.
		IwVertex	v1 = Vertex;
		if(v1 == pVertex)
			return PrimaryEdgeuse.Mate.Vertexuse.Vertex;
		else if(PrimaryEdgeuse.Mate.Vertexuse.Vertex == pVertex) 
			return v1;
		IwAssert.Message(A.ac.ij(1922));
        return null;
	}

      // Returns the start vertex of the edge with respect to the primary edgeuse's orientation.
	public IwVertex StartVertex
    {
        get { 
	        IwEdgeuse pEdgeuse = PrimaryEdgeuse; 
	        if(pEdgeuse == null)
		        return null;
	        if(pEdgeuse.Orientation == IwOrientationType.SameOrientation)
		        return pEdgeuse.Vertexuse.Vertex;
	    return pEdgeuse.Mate.Vertexuse.Vertex;
        }
    }
      // Gets all the edgeuses of this edge.
      //
      // Input:
      //  rEdgeuses is an edgeuse pointer array to fill with the edgeuses of this edge.
	public void GetEdgeuses(IwTArray<IwEdgeuse> rEdgeuses){
		base.GetListObjects(rEdgeuses);
	}

      // Searches for tangent edges connected to this edge, accumulating a list of edges
      // tangent within the constraint provided including orientation of the edge within
      // the string.
      //
      // Input:
      //     angular tolerance for tangency edge finding.
      //
      // Output:
      //     rEdgeString: The tangent edge string, including this edge.
      //     rEdgeOrients: Array of edge orientations for the edges found.
	public void FindTangentEdgeString ( double dAngleToleranceDeg,
                       IwTArray<IwEdge> rEdgeString, 
                       IwTArray<IwOrientationType> rEdgeOrients )
    {
		rEdgeString.ReSet();
		rEdgeOrients.ReSet();

		// The string always starts with this edge, marked SameOrientation.
		rEdgeString.Add(this);
		rEdgeOrients.Add(IwOrientationType.SameOrientation); // Initial orientation.

		//MM If this edge is self-closing nothing more that can be said or done.
		if(IsClosed())
			return;
		
        IwTArray<IwEdge> vEdges = new IwTArray<IwEdge>(16);
		// MM Going backward first.
		bool bEdgesHaveBeenFound = false;
		// Extends backward from the front edge's free vertex until no further tangent edge is
		// found.
		while(!bEdgesHaveBeenFound){
			bEdgesHaveBeenFound = true;
			IwEdge pStartEdge = rEdgeString[0];
			
			IwVertex pStartVertex = pStartEdge.StartVertex;
			if(rEdgeOrients[0] == IwOrientationType.OppositeOrientation)
				pStartVertex = pStartEdge.GetOtherVertex(pStartVertex); 

			// Search the edges at the vertex for one that is not yet in the string,
			// not closed and tangent to the current end edge.
			pStartVertex.GetEdges(vEdges);
            // The index starts far negative, so the "> -1" test fails when nothing is found.
            int lPotEndEdgeuseNum = Int32.MinValue;
            IwOrientationType eOrientOut = IwOrientationType.SameOrientation;
			for(int i = 0; i < vEdges.Size; i++){
				IwEdge pEdge = vEdges[i];
                int lEdgePointerInst;
				if(!rEdgeString.FindElement(pEdge, out lEdgePointerInst)){
					// A closed edge at the vertex stops the scan of that vertex.
					if(pEdge.IsClosed())
						break;
					if(pStartVertex.AreEdgesTangent(pStartEdge, pEdge, dAngleToleranceDeg)){
						lPotEndEdgeuseNum = i;
						// An edge that starts at the shared vertex is walked backward in the
						// string.
						if(pEdge.StartVertex == pStartVertex)
                            eOrientOut = IwOrientationType.OppositeOrientation;
						// When the candidate's own edgeuses form a tangent sector, it is rejected:
						// the index is reset to -1 and the scan goes on.
						if(!pEdge.PrimaryEdgeuse.IsTangentSector(dAngleToleranceDeg))
							break;
						lPotEndEdgeuseNum = -1;
					}
				}
			}

			if(lPotEndEdgeuseNum > -1){
				rEdgeString.InsertAt(0, vEdges[lPotEndEdgeuseNum], 1);
				rEdgeOrients.InsertAt(0, eOrientOut, 1);
				bEdgesHaveBeenFound = false;
			}
		}
		
		bEdgesHaveBeenFound = false;
		// The mirror pass extends forward from the last edge's free vertex.
		while(!bEdgesHaveBeenFound){
			bEdgesHaveBeenFound = true;
			IwEdge pEndEdge = rEdgeString.LastElement;
			IwVertex pEndVertex = pEndEdge.StartVertex;
			if(rEdgeOrients.LastElement == IwOrientationType.SameOrientation)
				pEndVertex = pEndEdge.GetOtherVertex(pEndVertex); 

			pEndVertex.GetEdges(vEdges);
			int lPotEndEdge = -1;
			IwOrientationType eOrientOut = IwOrientationType.OppositeOrientation;
            int lPotEndEdgeuseNum; 
			for(int i = 0; i < vEdges.Size; i++){
				IwEdge pEdge = vEdges[i];
				if(!rEdgeString.FindElement(pEdge, out lPotEndEdgeuseNum)){
					if(pEdge.IsClosed())
						break;
					if(pEndVertex.AreEdgesTangent(pEndEdge, pEdge, dAngleToleranceDeg)){
						lPotEndEdge = i;
						if(pEdge.StartVertex == pEndVertex)
							eOrientOut = IwOrientationType.SameOrientation;
						if(!pEdge.PrimaryEdgeuse.IsTangentSector(dAngleToleranceDeg))
							break;
						lPotEndEdge = -1;
					}
				}
			}

			if(lPotEndEdge > -1){
				rEdgeString.Add(vEdges[lPotEndEdge]);
				rEdgeOrients.Add(eOrientOut);
				bEdgesHaveBeenFound = false;
			}
		}
		
    }

      //Inserts one end of a manifold edge at the given vertexuse by relinking
      //the clockwise and counterclockwise edgeuse pointers of the four edgeuses.
	public void InsertManifoldEdgeEnd(IwVertexuse pVertexuse, bool bIsStartVertex){
		// The relinking below assumes the list order of a manifold edge: four edgeuses, a loop
		// pair and an out-of-loop pair.
		IwTArray<IwEdgeuse> vEdgeuses = IwEdgeuse.Bin.RecycleArray();
        try {
            GetEdgeuses(vEdgeuses);
            if (vEdgeuses.Size != 4) {
                IwAssert.Fails();
            }

            IwEdgeuse pOutLoopPrim, pLoopCW, pLoopPrim, pLoopCCW;
            // The roles are read in reverse at the end vertex, because the end vertex sees the
            // edgeuses from the other side.
            if (bIsStartVertex) {
                pOutLoopPrim = vEdgeuses[0];
                pLoopPrim = vEdgeuses[1];
                pLoopCW = vEdgeuses[2];
                pLoopCCW = vEdgeuses[3];
            } else {
                pLoopCCW = vEdgeuses[0];
                pLoopCW = vEdgeuses[1];
                pLoopPrim = vEdgeuses[2];
                pOutLoopPrim = vEdgeuses[3];
            }
            IwVertexuse pVertexuse1 = pOutLoopPrim.Vertexuse;
            IwVertexuse pVertexuse2 = pLoopCW.Vertexuse;
            IwVertex pVertex = pVertexuse.Vertex;
            // Both new vertexuses are attached to the target vertex before the CW/CCW links are
            // rewired.
            pVertex.PostInsert(pVertexuse1);
            pVertex.PostInsert(pVertexuse2);

            // A loop vertexuse has no neighbouring edges, so the new edgeuses simply link to each
            // other around it.
            if (pVertexuse.IsLoopVertexuse()) {
                pOutLoopPrim.m_pCW = pLoopCCW;
                pLoopCCW.m_pCCW = pOutLoopPrim;

                pLoopPrim.m_pCCW = pLoopCW;
                pLoopCW.m_pCW = pLoopPrim;
                return;
            }

		// Otherwise the edge is spliced between the vertexuse's edgeuse and its CW neighbour, on
		// both sides through their mates.
		IwEdgeuse pEL1 = pVertexuse.Edgeuse;
		IwEdgeuse pEL2 = pEL1.m_pCW;
		IwEdgeuse pEL3 = pEL1.Mate;
		IwEdgeuse pEL4 = pEL2.Mate;

		pEL1.m_pCW = pLoopCCW;
		pLoopCCW.m_pCCW = pEL1;
		pEL2.m_pCCW = pOutLoopPrim;
		pOutLoopPrim.m_pCW = pEL2;

		pEL3.m_pCCW = pLoopCW;
		pLoopCW.m_pCW = pEL3;
		pEL4.m_pCW = pLoopPrim;
		pLoopPrim.m_pCCW = pEL4;
        } finally {
            IwEdgeuse.Bin.RecycleArray(vEdgeuses);
        }
	}
	
	//Determines whether an edge is a lamina edge:
	//it has exactly 2 edgeuses, used in a loop.

	public bool IsLamina()
    {
        IwTArray<IwEdgeuse> vEdgeuses = IwEdgeuse.Bin.RecycleArray();
        try {
            GetEdgeuses(vEdgeuses);
            if (vEdgeuses.Size != 2) {
                // To consider a edge a lamina edge, there can only be 2 edgeuses.
                return false;
            }
    	    // Only the first edgeuse is checked for loop use.
    	    if(!vEdgeuses[0].IsLoopEdgeuse())
		        return false;
        } finally {
            IwEdgeuse.Bin.RecycleArray(vEdgeuses);
        }
		return true;
	}
	
	
      //Determines if a lamina edge is a silhouette edge with respect to
      //the viewing vector, by testing binormals sampled along the edge
      //against the angle tolerance.

	public bool IsLaminaAndSilhouette(
            IwVector3d rViewVector, 
            int lNumSamples, 
            double dAngleTolDeg)
	{
		if(!IsLamina())
			return false;
		IwVector3d	vVelocity, vAccel, vNormal;
		IwExtent1d vParamRange = Interval;

		bool is_silhouette = true;
		// Eleven fixed samples at 0, 0.1, ..., 1; the lNumSamples argument is not read.
		for (int i=0; i <= 10; i++) {
			double dEdgeParameter = i / 10.0;
			PrimaryEdgeuse.EvaluateBinormal(vParamRange.Evaluate(dEdgeParameter), false, out vVelocity, out vAccel, out vNormal);
			IwVector3d vTest = vAccel * vNormal;
			// Samples with a degenerate binormal cross product are skipped; when all are skipped,
			// the edge counts as silhouette.
			if(vTest.LengthSquared() < 1e-24)
				continue;
			vTest.Unitize();
            double dAngleTol;
            vTest.AngleBetweenInRadians(rViewVector, out dAngleTol);
			dAngleTol = dAngleTol * 180.0 / Math.PI;
			// Silhouette means the binormal stays within dAngleTolDeg of perpendicular to the
			// view; for example, with a 2-degree tolerance only 88..92 degrees pass.
			if(dAngleTol > (90+dAngleTolDeg) || dAngleTol < (90-dAngleTolDeg)){
				is_silhouette = false;
				break;
			}
		}
		
		return is_silhouette;
	}
	
	//! Lowers the edge tolerance to the given value and updates the vertex tolerances.

        public void ShrinkTolerance(double dNewEdgeTolerance){

        // Only lowering is allowed here; a larger value throws a ComputationError.
        if (dNewEdgeTolerance > m_dTol)
                IwAssert.Throw(IwThrowExceptions.ComputationError);

        m_dTol = dNewEdgeTolerance;

        IwVertex Vertex1 = Vertex;
    IwVertex Vertex2 = GetOtherVertex(Vertex1);

    // cannot do anything about shrinking vertex tolerances, but must at least enforce that the edge is set to the new value

    Vertex1.SetTolerance(dNewEdgeTolerance,false);
    Vertex2.SetTolerance(dNewEdgeTolerance,false);
    // Vertex tolerances are recomputed from geometry only when a curve exists to measure against.
    if (m_pCurve != null)
    {
        Vertex1.UpdateTolerance();
        Vertex2.UpdateTolerance();
    }
}
        
	//! Returns true if this edge is a wire edge; false if not.
	public bool IsWire() 
    {
        bool bIsAWireEdge = false;
        IwEdgeuse pEdgeuse = PrimaryEdgeuse;
        if (pEdgeuse != null)
            if (pEdgeuse.m_tEdgeuseType == IwTopologyType.IwShell)
                bIsAWireEdge = true;
        return bIsAWireEdge;
		}
	
      // Determines whether this edge is manifold: it has four edgeuses and
      // its primary edgeuse is used in a loop.
	public bool IsManifold(){
		// Four edgeuses means two faces meet here; both are reached through a loop pair and an
		// out-of-loop pair.
		if(ListCount != 4)
			return false;
		if(!PrimaryEdgeuse.IsLoopEdgeuse())
			return false;
		return true;
	}
	
	//! Returns whether this non-wire edge is a seam edge of the surface of its first face.
      //!
      //! Return Value:
      //!     True if this edge is a seam edge; False if it is not.

	public bool IsSeamEdge()
    {
        if (IsWire())
            return false;
        
        IwTArray<IwFace> vFaces= new IwTArray<IwFace>();
        GetFaces(vFaces);
        // Only the first face's surface is tested; a non-wire edge is expected to have at least
        // one face here.
        if (IsSeam(vFaces[0].Surface, false))
            return true;
        return false;
    }
	
      //! Determines whether this edge is a seam of the surface.
      //!
      //! Input:
      //!     crSurface: The surface to test.
      //!     bKnowSurfacesAreSame: True if the edgeuse surfaces are known to be the given surface.
      //!
      //! Return Value
      //!     True when two edgeuses of the edge on the given surface form a seam.
      //!     False otherwise.

	 public bool IsSeam(IwSurface crSurface, bool bKnowSurfacesAreSame = false)
    {
        double dTol = Tolerance;
		// A surface that is closed in neither U nor V has no seam.
		if(crSurface.IsClosed(
                crSurface.NaturalUVDomain,
                IwSrfParamType.UDirection, dTol) == false)
		    if(crSurface.IsClosed(
                crSurface.NaturalUVDomain,
                IwSrfParamType.VDirection, dTol) == false)
                return false;




		int lNumFaces = 0;
		IwEdgeuse[] ppLoopEdgeuses = {null, null};
        IwTArray<IwEdgeuse> vEdgeuses = new IwTArray<IwEdgeuse>(32);
        GetEdgeuses(vEdgeuses);
        for (int i=0;i<vEdgeuses.Size;i++) {
            IwEdgeuse pLoopEdgeuse=vEdgeuses[i];
            // The extra increment skips each mate, so only every other edgeuse is looked at.
            i++;
			if(pLoopEdgeuse.Face.Surface == crSurface || bKnowSurfacesAreSame) {
				if(lNumFaces == 0) {
					ppLoopEdgeuses[lNumFaces] = pLoopEdgeuse;
				}
				if(lNumFaces==1) {
					ppLoopEdgeuses[lNumFaces]= pLoopEdgeuse;
				}
				else if(lNumFaces == 2)
					return false;
				lNumFaces++;
			}
		}


		if (lNumFaces == 2)
        {
            // A closed but non-periodic surface is judged geometrically: mid-edge points on the
            // two edgeuses more than 1e-4 apart mean they lie on different sides of the domain.
            if(!crSurface.PeriodicUVDomain.IsPeriodicU)
                if(!crSurface.PeriodicUVDomain.IsPeriodicV)
                {
                    IwVector3d vPoint0,vPoint1;
                    IwStatus poStatus0=ppLoopEdgeuses[0].NormalizedEvaluate(0.5, true, out vPoint0);
                    IwStatus poStatus1=ppLoopEdgeuses[1].NormalizedEvaluate(0.5, true, out vPoint1);
                    if (vPoint0.DistanceBetween(vPoint1) > 9.999999999999999e-05)
                        return true;
                    else
                        return false;
                }

            // Otherwise a seam is detected through the UV composite curve, which is generated and
            // stored first when it is missing.
            IwCurve puv_curve = ppLoopEdgeuses[0].UVTrimCurve;
			if(puv_curve == null)
			{
				double max_distance_to_surface;
				IwCurve puv_trim_curve;
				ppLoopEdgeuses[0].CreateUVTrimCurve(out max_distance_to_surface, out puv_trim_curve, null);
                IwAssert.NotNull(puv_trim_curve);
                puv_curve = puv_trim_curve;
				// A curve built for a reversed faceuse is stored on the mate, which is the
				// same-oriented edgeuse.
				if(ppLoopEdgeuses[0].Faceuse.Orientation != IwOrientationType.SameOrientation){
					ppLoopEdgeuses[0].Mate.SetUVTrimCurve(puv_trim_curve, max_distance_to_surface);
				}else{
					ppLoopEdgeuses[0].SetUVTrimCurve(puv_trim_curve, max_distance_to_surface);
				}
			}
		


		IwUVCompositeCurve puvComp = puv_curve as IwUVCompositeCurve;
		if(puvComp!=null){
			if(puvComp.IsSeam){
				return true;
                }
            }
        }
		return false;
	}
	
	//! Determines whether this edge is closed, where closed means that the starting and ending vertices on
      //! the edge are the same vertex.
      //!
      //! Return Value:
      //!     True if the edge is closed.
      //!     False if the edge is not closed.

	public bool IsClosed()
    {
		IwVertex pVertex1 = Vertex;
		bool bIsClosed = false;
		if(pVertex1 == GetOtherVertex(pVertex1))
			bIsClosed = true;
		return bIsClosed;
	}
	
	//! Passes a notification on to the base topology.

	public override void Notify(
        IwNotifyOperation eNotifyOperation, 
        IwAObject pData1 = null, 
        IwAObject pData2 = null)
    {
		base.Notify(eNotifyOperation, pData1, pData2);
	}

	public void OutputGraphics(int lMode, double dChordHeightTolerance, double dAngleToleranceDeg){
	}

      // Replaces the edge curve with another 3d curve and places it in this edge's ownership.
	public void Replace3DCurve (IwCurve p3DCurve)
    {
        IwCurve crv = Curve;
        // An owned curve is disposed; a shared one only drops this edge from its IwCEdge owner.
        if (crv.Owner == this)
            crv.Dispose(); // kills edge curve, if not shared...
        else
            (crv.Owner as IwCEdge).RemoveEdge(this);

        Curve = p3DCurve;
        p3DCurve.SetOwner(this);
        // The interval is reset to the new curve's full natural range.
        Interval = p3DCurve.NaturalInterval;
    }
	
	//! Sets the orientation of the edgeuses of this edge pairwise: the first edgeuse of each pair
      //! gets the given orientation and the second one the inverse orientation.
      //!
      //!     Input:
      //!         eOrientation: One of SameOrientation, OppositeOrientation or UnknownOrientation.
	public void SetOrientation ( IwOrientationType eOrientation ){
		IwTArray<IwEdgeuse> vEdgeuses = IwEdgeuse.Bin.RecycleArray();
        try {
            GetEdgeuses(vEdgeuses);
            // Walks in pairs (0,1), (2,3), ..., because i also advances inside the loop. The first
            // of each pair gets eOrientation and the second gets its inverse; an odd trailing
            // edgeuse is left unchanged.
            for (int i=1;i<vEdgeuses.Size;i++) {
                IwEdgeuse pPrevEdgeuse = vEdgeuses[i - 1];
                IwEdgeuse pCurEdgeuse = vEdgeuses[i];
                pPrevEdgeuse.SetOrientation(eOrientation);
		        if(eOrientation == IwOrientationType.SameOrientation)
		            pCurEdgeuse.SetOrientation(IwOrientationType.OppositeOrientation);
		        else if(eOrientation == IwOrientationType.OppositeOrientation)
			        pCurEdgeuse.SetOrientation(IwOrientationType.SameOrientation);
		        else
			        pCurEdgeuse.SetOrientation(IwOrientationType.UnknownOrientation);
		        i++;
            }
        } finally {
            IwEdgeuse.Bin.RecycleArray(vEdgeuses);
        }
	}
	
      //! Places a uv curve in the same-oriented edgeuse of this edge used in the given face.
      //!
      //! Input:
      //!     pFace: Face whose edgeuse gets the uv curve.
      //!
      //!     pUVTrimCurve: The curve to place.
      //!
      //!     dMaxDistanceToSurface: Maximum distance between the trim curve and surface.

	public void SetTrimCurve(IwFace pFace, IwCurve pUVTrimCurve, double dMaxDistanceToSurface){
		IwTArray<IwEdgeuse> vEdgeuses = new IwTArray<IwEdgeuse>(32);
        GetEdgeuses(vEdgeuses);
        for (int i=0;i<vEdgeuses.Size;i++) {
            IwEdgeuse pEdgeuse=vEdgeuses[i];
			IwFace		pTestFace = pEdgeuse.Face;
			if(pTestFace == pFace){

				// Only the same-oriented edgeuse of the face takes the curve. When there is none,
				// the method asserts.
				if(pEdgeuse.Orientation == IwOrientationType.SameOrientation){
					pEdgeuse.SetUVTrimCurve(pUVTrimCurve, dMaxDistanceToSurface);
					// Runs validation with fixing on, so the new curve's parameterization is
					// brought into line with the edge interval.
					ValidateGeometry(true);
					return;
				}
			}
		}
		IwAssert.Fails();
	}

      // Checks that the curve end points lie within the vertex tolerances and that the uv trim curves
      // share the edge interval; reports problems through IwAssert.
      //
      // Input
      //     bFixTolerances: To enlarge vertex tolerances where the deviation is less than 100 times the tolerance.
	public void ValidateGeometry ( bool bFixTolerances ){
		IwEdgeuse pEdgeuse = PrimaryEdgeuse;
		if(pEdgeuse.Orientation == IwOrientationType.OppositeOrientation)
			pEdgeuse = pEdgeuse.Mate;
		IwVertex pVertex1 = pEdgeuse.Vertexuse.Vertex;
		IwVertex pVertex2 = GetOtherVertex(pVertex1);
		IwCurve pCurve = Curve;

		// check the end points of the curve
		IwVector3d pnt1, pnt2;
        IwExtent1d vExt;
        vExt = Interval;
		pCurve.EvaluatePoint(vExt.Min, out pnt1);
		pCurve.EvaluatePoint(vExt.Max, out pnt2);
		double t1 = pnt1.DistanceBetween(pVertex1.Point);
		if (t1 > pVertex1.Tolerance)
		{
			if (bFixTolerances)
            {
				// Small gaps, under 100 times the tolerance, are fixed by setting the vertex
				// tolerance to twice the gap; for example, a gap of 0.003 against a tolerance of
				// 0.001 gives 0.006.
				if (t1 < pVertex1.Tolerance * 100.0)
                {
					pVertex1.Tolerance = t1 * 2.0;
				}else
					IwAssert.Message(A.ac.ij(42366));
			}else
                IwAssert.Message(A.ac.ij(42366));
		}

		double t2 = pnt2.DistanceBetween(pVertex2.Point);
		if (t2 > pVertex2.Tolerance)
		{
			if (bFixTolerances)
            {
				if (t2 < pVertex2.Tolerance * 100.0)
                {
					pVertex2.Tolerance = t2 * 2.0;
				}else
					IwAssert.Message(A.ac.ij(42366));
			}else
                IwAssert.Message(A.ac.ij(42366));
		}

        //MM Check that each uv trim curve has the edge interval.
        IwTArray<IwEdgeuse> vEdgeuses = new IwTArray<IwEdgeuse>(64);
        this.GetEdgeuses(vEdgeuses);
        for (int i=0;i<vEdgeuses.Size;i++) {
            IwEdgeuse pEdgeuse1=vEdgeuses[i];
            if (pEdgeuse1.m_pUVTrimCurve != null) {
                IwExtent1d vUVParam = pEdgeuse1.m_pUVTrimCurve.NaturalInterval;
                // A UV curve whose parameter range differs is reparameterized onto the edge
                // interval.
                if (!IwMath.AreSame(vUVParam.Min, this.m_vInterval.Min)) {
                    IwAssert.Warning(A.ac.ij(42385));
			         pEdgeuse1.m_pUVTrimCurve.EditParameterization(this.m_vInterval);
				}
                if (!IwMath.AreSame(vUVParam.Max, this.m_vInterval.Max)) {
                    IwAssert.Warning(A.ac.ij(42385));
                    pEdgeuse1.m_pUVTrimCurve.EditParameterization(this.m_vInterval);
                }
                IwVector3d vPoint1, vPoint2;
                IwStatus pStatus = pEdgeuse.NormalizedEvaluate(0.0, true, out vPoint1);
                IwStatus pStatus2 = pEdgeuse.CWEdgeuse.NormalizedEvaluate(1.0, true, out vPoint2);
                if (vPoint1.DistanceBetween(vPoint2) > 1.0e-6) {
                    IwVector2d vAt = new IwVector2d(vPoint1.x, vPoint1.y);
                    IwSrfParamType eDir;
                    bool bIsSingularity = pEdgeuse.Face.Surface.IsSingularity(vAt, out eDir);
                }
            }
        }
	}

public override string ToString() {
            // The description gives the kind of edge in a fixed order, disposed first, then wire,
            // lamina, manifold, or other; the first match wins.
            StringBuilder sb = new StringBuilder(A.ac.ij(42484));
            sb.Append(NodeNumber);
            if (IsDisposed)
                sb.Append(A.ac.ij(20831));
            else if (IsWire())
                sb.Append(A.ac.ij(20852));
            else if (IsLamina())
                sb.Append(A.ac.ij(20903));
            else if (IsManifold())
                sb.Append(A.ac.ij(20972));
            else
                sb.Append(A.ac.ij(20993));
            // A zero or negative id is not printed.
            if (UniqueId > 0) {
                sb.Append(A.ac.ij(21022));
                sb.Append(UniqueId);
            }
            if(StartVertex != null)
            {

                sb.Append(A.ac.ij(21076));
                sb.Append(StartVertex.NodeNumber);
                sb.Append(GetOtherVertex(StartVertex).NodeNumber);

                // Endpoint printing
                sb.Append(A.ac.ij(21083));
                sb.Append(StartVertex.Point);
                sb.Append(A.ac.ij(21100));
                sb.Append(GetOtherVertex(StartVertex).Point);
            }
            sb.Append(A.ac.ij(9044));
            return sb.ToString();
        }
    /// <summary>
    /// Null entries are skipped; the draw color changes between edges so neighbouring edges can be
    /// told apart.
    /// </summary>
    public static void DrawArray(IEnumerable<IwEdge> rEdges){
		foreach(IwEdge e in rEdges){
			if(e == null){
				continue;
			}
			Gfx.ChangeCurrentColor();
			e.Draw();
		}
	}
    public static void dArray(IEnumerable<IwEdge> rEdges)
    {
		Gfx.Cyan();
		foreach(IwEdge e in rEdges){
			if(e == null){
				continue;
			}
			e.Draw();
		}
		Gfx.Show(false);
	}
    public void DrawAndShow() {
        Gfx.Cyan();
        Draw();
        Gfx.Show(false);
            }
    public void Draw(){
        // Draws only the part of the curve used by the edge.
        Curve.DrawInterval(Interval);
    }

	//!Draws a copy of the edge's curve transformed by the given placement.

	public void DrawWTransform(IwAxis2Placement crTransform)
    {
		// The copy is transformed, so the edge's own curve is never moved.
		if(m_pCurve == null)
			return; 
        IwCurve pCopyOfCurve;
        Curve.Copy(out pCopyOfCurve);
        pCopyOfCurve.Transform(crTransform);
        pCopyOfCurve.Draw();
	}

      //! Evaluates the given number of interior sample points of the edge, evenly spaced
      //! over the edge interval, in the order of the edge orientation.
      //!
      //!     Input:
      //!         int lInteriorPointNumber: The number of interior samples along the edge to find.
      //!
      //!     Output:
      //!         IwTArray<IwVector3d> rSamplePnts: The sample points returned.
      //!
      //!     Return Value
      //!         Success

	public IwStatus GetInteriorSamplePoints(int lInteriorPointNumber, IwTArray<IwVector3d> rSamplePnts)
	{
		rSamplePnts.ReSet();
		double 		sp, pr;
		sp = m_vInterval.Min;
        // The interval is split into n+1 equal steps and the end points are left out; for example,
        // n = 3 gives normalized 0.25, 0.5, 0.75.
        pr = m_vInterval.Length / (lInteriorPointNumber + 1);
		for(int i = 1; i <= lInteriorPointNumber; i++){
            double d = sp + (i * pr);
            IwVector3d vPointOut;
            // The parameter is normalized again so that EvaluatePoint applies the edge
            // orientation.
            EvaluatePoint((d - sp) / m_vInterval.Length, out vPointOut);
			rSamplePnts.Add(vPointOut);
		}

		return IwStatus.Success;
	}
	
	//! Gets one edgeuse of this edge per distinct face.
      //!
      //! Output:
      //!     rUniqEUs: The edgeuses found.

	public IwStatus GetUniqueFaceEdgeuses(IwTArray<IwEdgeuse> rUniqEUs)
    {
	        rUniqEUs.ReSet();

            IwTArray<IwEdgeuse> vEU = IwEdgeuse.Bin.RecycleArray();
	        GetEdgeuses(vEU);

	        // Process every edgeuse.
            HashSet<IwFace> vFaces = new HashSet<IwFace>();
	        for(int i = 0; i < vEU.Size; i++){
                IwEdgeuse edgeuse = vEU[i];
                IwFace face = edgeuse.Face;
                if (!vFaces.Contains(face))
                {
                    rUniqEUs.Add(edgeuse);
                    vFaces.Add(face);
                }
            }

            return IwStatus.Success;
    }

      //Determines whether or not an edge is a tangency edge.
      //!     Input:
      //         dDegreeTol: the angular tolerance, ~0.0001
      //         lInteriorPointNum == 5.
      //!          Returns:
      //!         TRUE if the surface normals agree along the edge (first order continuity).

    public bool IsG1ContinuityEdge(double dDegreeTol, int lInteriorPointNum)
        {
            // Only manifold edges between exactly two distinct faces are checked; a seam on one
            // face fails the count.
            if (!IsManifold())
                return false;
	        //  Get unique edgeuses in an IwTArray;
            IwTArray<IwEdgeuse> vUniqEUs = IwEdgeuse.Bin.RecycleArray();
            IwStatus pStatus = GetUniqueFaceEdgeuses(vUniqEUs);
            if (vUniqEUs.Size != 2)
                return false;
            IwEdgeuse pEdgeuse0 = vUniqEUs[0];
            IwEdgeuse pEdgeuse1 = vUniqEUs[1];

            IwCurve pTrimCurve0 = pEdgeuse0.UVTrimCurve;
            IwCurve pTrimCurve1 = pEdgeuse1.UVTrimCurve;
            IwSurface puSurf0 = pEdgeuse0.Face.Surface;
            IwSurface puSurf1 = pEdgeuse1.Face.Surface;

            // Interior samples only; for example, 5 points fall at 1/6 .. 5/6 of each UV curve's
            // natural interval.
            double dStepOffParam = 1.0 / (lInteriorPointNum + 1);

            for (int i = 1; i <= lInteriorPointNum; i++)
            {
                double dEdgeParam = i * dStepOffParam;

                IwVector2d vUV0, vUV1;
                pTrimCurve0.EvaluatePoint(pTrimCurve0.NaturalInterval.Evaluate(dEdgeParam), out vUV0);
                pTrimCurve1.EvaluatePoint(pTrimCurve1.NaturalInterval.Evaluate(dEdgeParam), out vUV1);

                IwVector3d vNormal0, vNormal1;
                puSurf0.EvaluateNormal(vUV0, true, true, out vNormal0);
                puSurf1.EvaluateNormal(vUV1, true, true, out vNormal1);

                // Make sure that both normals point the same way.
                if (vNormal0.Dot(vNormal1) < 0.0)
                    vNormal1 = -vNormal1;

                if (!vNormal0.IsParallelTo(vNormal1, dDegreeTol))
                    return false;
            }
            return true;
        }

      // ! Determines whether or not an edge is a tangency edge.
      //!     Input:
      //         dDegreeTol: the angular tolerance, ~0.0001
      //         lInteriorPointNum == 5.
      //!          Returns:
      //!         TRUE if edge is a second order tangency edge.
    public bool IsG2ContinuityEdge(double dDegreeTol, int lInteriorPointNum)
        {
            if (!IsManifold())
                return false;

            //  Get unique edgeuses in an IwTArray;
            IwTArray<IwEdgeuse> vUniqEUs = IwEdgeuse.Bin.RecycleArray();
            IwStatus pStatu = GetUniqueFaceEdgeuses(vUniqEUs);
            if (vUniqEUs.Size != 2)
                return false;
            IwEdgeuse pEdgeuse0 = vUniqEUs[0];
            IwEdgeuse pEdgeuse1 = vUniqEUs[1];

            IwCurve pTrimCurve0 = pEdgeuse0.UVTrimCurve;
            IwCurve pTrimCurve1 = pEdgeuse1.UVTrimCurve;
            IwSurface puSurf0 = pEdgeuse0.Face.Surface;
            IwSurface puSurf1 = pEdgeuse1.Face.Surface;

            double dStepOffParam = 1.0 / (lInteriorPointNum + 1);

            for (int i = 1; i <= lInteriorPointNum; i++)
            {
                double dEdgeParam = i * dStepOffParam;

                IwVector2d vUV0, vUV1;
                pTrimCurve0.EvaluatePoint(pTrimCurve0.NaturalInterval.Evaluate(dEdgeParam), out vUV0);
                pTrimCurve1.EvaluatePoint(pTrimCurve1.NaturalInterval.Evaluate(dEdgeParam), out vUV1);

                double d0, d1, d2, d3;
                IwVector3d vPoint0, vPoint1, vPoint2, vPoint3;
                puSurf0.EvaluateGeometric(vUV0, true, true, out d0, out d1, out d2, out d3, out vPoint0, out vPoint1, out vPoint2, out vPoint3);

                double d4, d5, d6, d7;
                IwVector3d vPoint4, vPoint5, vPoint6, vPoint7;
                puSurf1.EvaluateGeometric(vUV1, true, true, out d4, out d5, out d6, out d7, out vPoint4, out vPoint5, out vPoint6, out vPoint7);

                // The third and fourth geometric vectors of each surface are compared at each
                // sample; every pair must be parallel within the tolerance.
                bool bAreSame1 = vPoint2.IsParallelTo(vPoint6, dDegreeTol);
                bool bAreSame2 = vPoint3.IsParallelTo(vPoint7, dDegreeTol);
                if (!bAreSame1 || !bAreSame2)
                    return false;
            }
            return true;
        }

    }
}
