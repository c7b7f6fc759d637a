/*
 * Holds one side's use of a loop inside a face use, and builds and repairs the u-v trim curves of
 * its edge uses. The child link is either a single vertex use or one edge use of a closed ring.
 * For an edge loop, the gathering methods and Draw walk that ring through m_pCCW until it returns
 * to the start. CreateTrimCurves is the main path: it lists the ring and gives each edge use a
 * trim curve, taken from an optional pool, kept after being measured against the 3D edge curve, or
 * newly projected onto a copy of the face surface. It then rebuilds short cap edges as straight
 * u-v segments and closes gaps at vertices through AdjustTrimCurveEnds, gathering gap statistics
 * and raising tolerances on the way. Temporary arrays come from recycle bins and are handed back
 * in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Brep
{
	using IwExtent1d = Core.IwExtent1d;
	using IwVector2d = Core.IwVector2d;
	using IwVector3d = Core.IwVector3d;
	using IwStatus = Core.IwStatus;
	using IwExtent2d = Core.IwExtent2d;
	using IwTopologyType = Core.IwTopologyType;
	using IwExtent3d = Core.IwExtent3d;
	using IwSolverOperationType = Core.IwSolverOperationType;
	using IwOrientationType = Core.IwOrientationType;
	using IwSolution = Core.IwSolution;
	using IwAssert = Core.IwAssert;
	using IwCurve = Curve.IwCurve;
	using IwTopology = Core.IwTopology;
	
	using IwBSplineCurve = Curve.IwBSplineCurve;
	using IwMath = Core.IwMath;
	using IwGeometryUtilities = Core.IwGeometryUtilities;
	using IwCrvOnSurf = Curve.IwCrvOnSurf;

	using IwSurface = Surface.IwSurface;
	using IwTArrayRecycleBin = Core.IwTArrayRecycleBin<SolidsSharp.Brep.IwLoopuse>;
	using IwSrfParamType = Surface.IwSrfParamType;
	using IwThrowExceptions = Core.IwThrowExceptions;
	using Gfx = Core.Gfx;

	/// <summary>
	/// IwLoopuse.
	/// <para>
	/// A directed use of a IwLoop entity by a IwFaceuse.
	/// </para>
	/// </summary>
	public class IwLoopuse : IwTopology
	{
		// a list of loopuses used to recycle all the loopuses
		[ThreadStatic]
		private static IwTArrayRecycleBin s_oBin;
		/// <summary>
		/// Bin.
		/// </summary>
		public static IwTArrayRecycleBin Bin
		{
			// Creates the bin on first access. Because the field is ThreadStatic, each thread gets
			// its own bin and runs this null check once.
			get
			{
				if (s_oBin == null) 
				{
					s_oBin = new IwTArrayRecycleBin();
				}
				return s_oBin;
			}
		}

		/// <summary>
		/// The loop this use refers to; the Loop property asserts that it has been set.
		/// </summary>
		internal IwLoop m_pLoop;
		/// <summary>
		/// The paired loop use; OtherLoopuse asserts that it is non-null.
		/// </summary>
		internal IwLoopuse m_pOtherLoopuse;
		/// <summary>
		/// Starts as unknown until it is set through Orientation or SetOrientation.
		/// </summary>
		internal IwOrientationType m_eOrientation = IwOrientationType.UnknownOrientation;

		//
		//	loop/edge links
		//
		internal IwTopologyType m_eChildType;
		/// <summary>
		/// Holds a IwVertexuse when m_eChildType is IwVertexuse, otherwise the start edge use of
		/// the CCW ring. The casts in the gathering methods depend on the type field matching the
		/// real object, and CollectEdgeuses sets both together.
		/// </summary>
		internal IwTopology m_pChild;

		/// <summary>
		/// Fields are filled in afterwards; CollectEdgeuses, for example, sets the child link.
		/// </summary>
		internal IwLoopuse() 
		{ 
		}
		
		// close the gap in u-v space between the end of one trim curve and the start of the next
		private void AdjustTrimCurveEnds(IwEdgeuse cpA, IwEdgeuse cpB, IwVector3d cpPt3d, double cdDist, IwExtent2d cBBox, bool bSameDegreeEndpoints, out bool rbStrangeCurve)
		{
			// Cleared first, so every early return reports false.
			rbStrangeCurve = false;

			IwCurve pCrvA;
			IwCurve pCrvB;
			double dStart, dEnd, dDist;

			// uvec references are safe
			pCrvA = cpA.UVTrimCurve;
			pCrvB = cpB.UVTrimCurve;
			// The natural intervals are captured before any trimming so that each curve can be
			// reparameterized back onto the same range afterwards.
			IwExtent1d parRangeA = pCrvA.NaturalInterval;
			IwExtent1d parRangeB = pCrvB.NaturalInterval;
			// dim is the diagonal of the u-v box, and its smaller side dmin caps how large a gap
			// this routine will try to close.
			IwVector3d dim = (IwVector3d)(cBBox.Max - cBBox.Min);
			double dmin = Math.Min(dim.x, dim.y);

			// Gaps larger than one twentieth of the smaller box side are left alone. For example,
			// a 2 by 10 box gives dmin 2, so any cdDist above 0.1 is skipped.
			if (cdDist > dmin / 20.0) return;

			// all the code below expects cdDist > 0
			if (cdDist == 0.0) return;

			// dStart is where A's edge use begins: the minimum of its range when co-oriented, the
			// maximum when reversed. bDirectionA records which end of curve A EditEndPoint has to
			// move later.
			dStart = parRangeA.Min;
			bool bDirectionA = true;
			if (cpA.Orientation == IwOrientationType.OppositeOrientation)
			{
				bDirectionA = false;
				dStart = parRangeA.Max;
			}
			// dEnd is where B's edge use finishes: the maximum unless B is reversed. dStart and
			// dEnd are therefore the two ends that should meet at the shared vertex.
			dEnd = parRangeB.Max;
			bool bDirectionB = false;
			if (cpB.Orientation == IwOrientationType.OppositeOrientation)
			{
				bDirectionB = true;
				dEnd = parRangeB.Min;
			}
			double dP0, dP1;
			bool rbSuccess;

			// Searches near those ends for the closest parameters on both curves. The search
			// distance is widened by a relative 1e-5 so that the known gap lies inside it.
			pCrvA.LocalCurveIntersect(parRangeA, pCrvB, parRangeB, cdDist + 1e-05*cdDist, dStart, dEnd, out rbSuccess, out dP0, out dP1, out dDist);
			// If the search fails, the plain end parameters are used, which leaves the trims below
			// with nothing to cut.
			if (!rbSuccess) 
			{
				dDist = cdDist;
				dP0 = dStart;
				dP1 = dEnd;
			}
			// A meeting point more than a tenth of the curve's parameter range away from its end
			// is not treated as local. For a range of 0..1 with dStart 0, any dP0 above 0.1 is
			// rejected. The same test is then applied to B, and either rejection resets both
			// parameters.
			if (Math.Abs(dStart-dP0) > ((parRangeA.Max-parRangeA.Min)/10.0))
			{
				dDist = cdDist;
				dP0 = dStart;
				dP1 = dEnd;
			}
			if (Math.Abs(dEnd-dP1) > ((parRangeB.Max-parRangeB.Min)/10.0))
			{
				dDist = cdDist;
				dP0 = dStart;
				dP1 = dEnd;
			}

			// Only B-spline curves are cut back to the meeting parameter. The part from dP0 to A's
			// far end is kept, so which side survives depends on the edge use orientation.
			if (!IwMath.AreSame(dStart, dP0) && (pCrvA is IwBSplineCurve))
			{
				IwExtent1d oRange = new IwExtent1d();

				if (cpA.Orientation == IwOrientationType.CoOrientation)
				{
					oRange.SetMinMax(dP0, parRangeA.Max);
				}
				else
				{
					oRange.SetMinMax(parRangeA.Min, dP0);
				}

				// Degenerate ranges are skipped. After trimming, the curve is stretched back onto
				// its old natural interval so that dStart and dEnd remain valid parameters.
				if (!IwMath.AreSame(oRange.Min, oRange.Max))
				{
					pCrvA.Trim(ref oRange);
					pCrvA.EditParameterization(parRangeA);

				}

			}
			// Performs the same cut on B, keeping the part from its start up to dP1 when
			// co-oriented, or from dP1 to its maximum when reversed.
			if (!IwMath.AreSame(dEnd, dP1) && (pCrvB is IwBSplineCurve))
			{
				IwExtent1d oRange = new IwExtent1d();

				if (cpB.Orientation == IwOrientationType.CoOrientation)
				{
					oRange.SetMinMax(parRangeB.Min, dP1);
				}
				else
				{
					oRange.SetMinMax(dP1, parRangeB.Max);
				}

				if (!IwMath.AreSame(oRange.Min, oRange.Max))
				{
					pCrvB.Trim(ref oRange);
					pCrvB.EditParameterization(parRangeB);
				}
			}

			// calculate the gap between the curve ends and try to decrease it
			IwVector3d[] aCrv = IwVector3d.GetLittleVector3dArray();
			IwVector3d[] bCrv = IwVector3d.GetLittleVector3dArray();
			// The pooled arrays are returned in the finally block, even when one of the edits
			// below throws.
			try
			{
				// At each end, index 0 receives the u-v point and index 1 the first derivative.
				pCrvA.Evaluate(dStart, 1, true, aCrv);
				pCrvB.Evaluate(dEnd, 1, true, bCrv);
				dDist = aCrv[0].DistanceBetween(bCrv[0]);
				// Scale for the near-zero test below. Using 1 plus the largest coordinate keeps
				// the 1e-12 threshold relative for large parameter values.
				double dMaxParallelValue = 1.0 + aCrv[0].MaxDimension;
				if (dDist > 0)
				{
					// Both end tangents must be non-zero (squared length above 1e-24), because the
					// angle and line intersection below need directions.
					if (aCrv[1].LengthSquared() > 1.0e-24)
					{
						if (bCrv[1].LengthSquared() > 1.0e-24)
						{
							double u, v;
							IwVector3d pt3d = new IwVector3d();
							double angle;
							bool bSuccess = false;
							// first try to locate the vertex point on the surface
							if (dDist > 1.0e-12)
							{
								IwVector2d ptGuess2d = new IwVector2d(aCrv[0].x, aCrv[0].y);
								IwFace face = cpA.Face;
								IwSurface surface = face.Surface;
								IwSolution solution = new IwSolution();
								surface.LocalPointSolve(face.UVDomain, IwSolverOperationType.Minimize, cpPt3d, ptGuess2d, out bSuccess, ref solution);

								if (bSuccess) 
								{
								  pt3d.x = solution.m_vStart[0]; 
								  pt3d.y = solution.m_vStart[1]; 
								  pt3d.z = 0.0;
								}								
							}

							// Without a surface solution, the joint comes from the tangent lines.
							// The angle is folded into 0..90 degrees so that opposite directions
							// count as parallel.
							if (!bSuccess) 
							{
								aCrv[1].AngleBetweenInRadians(bCrv[1], out angle);
								if (angle > Math.PI / 2.0) angle = Math.PI - angle;
								// Lines that cross at more than 20 degrees are intersected. Lines
								// closer to parallel give an unreliable crossing, so the midpoint
								// of the two ends is used instead.
								if (dDist > 1.0e-12*dMaxParallelValue && angle > 20.0*Math.PI/180.0)
								{
									try
									{
										// Takes the closest point on A's tangent line and clamps
										// it into the u-v box. It is accepted only within twice
										// the gap of A's end; for a gap of 0.01, a crossing up to
										// 0.02 away is kept, and anything farther falls back to
										// the midpoint.
										bool bClosest = IwGeometryUtilities.LineLineClosestPoint(aCrv[0], aCrv[1], bCrv[0], bCrv[1], out u, out v);
										IwVector3d pt = aCrv[0] + (u * aCrv[1]);
										IwVector2d ptTemp = new IwVector2d(pt.x, pt.y);
										ptTemp = cBBox.ClampPoint2d(ptTemp);

										if (((IwVector3d)ptTemp - aCrv[0]).Length() < cdDist*2.0)
										{
											pt3d = new IwVector3d(ptTemp.x, ptTemp.y,0.0);
										}
										else
										{
											pt3d = (aCrv[0] + bCrv[0]) / 2.0;
										}
									}
									catch
									{
										// internal numeric failure - fall back to the midpoint
										pt3d = (aCrv[0] + bCrv[0]) / 2.0;
									}
								}
								else
								{
									pt3d = (aCrv[0] + bCrv[0]) / 2.0;
								}

								// When the flag is set, the earlier choice is overridden. The
								// lower-degree curve's end becomes the joint, so only the
								// higher-degree curve moves; equal degrees use the midpoint.
								if (bSameDegreeEndpoints)
								{
									if (pCrvA.Degree < pCrvB.Degree) pt3d = aCrv[0];
									else if (pCrvB.Degree < pCrvA.Degree) pt3d = bCrv[0];
									else pt3d = (aCrv[0] + bCrv[0]) / 2.0;
								}

							} // if bsuccess 

							IwVector3d bStartpt, aStartpt;
							double dStartpointWeight, dEndpointWeight;

							// uvec references are safe
							pCrvA.GetEndsWithWeights(out aStartpt, out bStartpt, out dStartpointWeight, out dEndpointWeight);
							// Picks A's weight at the end being moved: the start weight when
							// co-oriented, otherwise the end weight.
							double dsStartpointWeight = dStartpointWeight;
							if (!bDirectionA) dsStartpointWeight = dEndpointWeight;

							// uvec references are safe
							pCrvB.GetEndsWithWeights(out aStartpt, out bStartpt, out dStartpointWeight, out dEndpointWeight);
							// For B the moving end is its finish when co-oriented, so the end
							// weight is used unless B is reversed.
							double deStartpointWeight = dStartpointWeight;
							if (!bDirectionB) deStartpointWeight = dEndpointWeight;

							try
							{
								// A rational curve receives the joint in homogeneous form (point
								// times weight) together with that weight, so the end keeps its
								// weight while moving to pt3d.
								if (pCrvA.IsRational) 
								{
									pCrvA.EditEndPoint(pt3d * dsStartpointWeight, bDirectionA, dsStartpointWeight);
								}
								else
								{
									pCrvA.EditEndPoint(pt3d, bDirectionA);
								}
							}
							catch {}

							// Each edit is attempted on its own, so a failure on A still lets B be
							// moved; exceptions from either edit are swallowed.
							try
							{
								if (pCrvB.IsRational) 
								{
									pCrvB.EditEndPoint(pt3d * deStartpointWeight, bDirectionB, deStartpointWeight);
								}
								else
								{
									pCrvB.EditEndPoint(pt3d, bDirectionB);
								}
							}
							catch {}

						} // same direction
					} // non-zero direction vector
				} // if segment is present

				// Set whenever the gap got past the early returns, whether or not the ends were
				// actually edited.
				rbStrangeCurve = true;

				IwVector3d endPt3dA;
				IwVector3d endPt3dB;

				IwStatus eStatA = cpA.NormalizedEvaluate(0.0, true, out endPt3dA);
				IwStatus eStatB = cpB.NormalizedEvaluate(1.0, true, out endPt3dB);
			} 
			finally
			{
				// Reached even if an edit above throws.
				IwVector3d.RecycleLittleVector3dArray(aCrv);
				IwVector3d.RecycleLittleVector3dArray(bCrv);
			}

       		 return;
		}
		
		/// <summary>
		/// Find the best given uv curve.
		/// </summary>
		/// <param name="cpSurface">A surface.</param>
		/// <param name="cpEU">A edgeuse.</param>
		/// <param name="rUVCurves">A tarray of uv curves</param>
		/// <param name="rOrientations">A tarray of orientations.</param>
		/// <param name="rpUVCurve">A uv curve</param>
		/// <returns></returns>
		public void my_find_best_uv_curve(IwSurface cpSurface, IwEdgeuse cpEU,
			IwTArray<IwCurve> rUVCurves, IwTArray<IwOrientationType> rOrientations,
			out IwCurve rpUVCurve)
		{
			// Stays null on every path where no curve is accepted.
			rpUVCurve = null;
			// Sentinel distance meaning that no candidate was measured.
			const double dNoMatch = 1.7976931348623158e+307;

			IwVector3d[] oPtOrig = IwVector3d.GetLittleVector3dArray(); 

			IwVector3d[] oPt = IwVector3d.GetLittleVector3dArray(); 
			try
			{
				IwCurve pCrv;
				IwExtent1d parRange;
				pCrv = cpEU.Edge.Curve;
				parRange = cpEU.Edge.Interval;

				// Reference point and tangent at the middle of the edge's 3D interval.
				pCrv.Evaluate(parRange.Evaluate(0.5), 1, true, oPtOrig);

				// take care of the direction
				IwEdgeuse spOEU = cpEU.Edge.PrimaryEdgeuse;
				// The edge curve runs in the direction of the primary edge use. The tangent is
				// flipped when cpEU differs from it, so that it points along cpEU.
				if (spOEU.Orientation != cpEU.Orientation) oPtOrig[1] = -oPtOrig[1];

				// Index 0 is only the default; it is returned only if some candidate beat
				// dNoMatch.
				int lBestGuess = 0;
				double dist = dNoMatch;
				for (int k=0; k<rUVCurves.Size; k++)
				{
					// Null entries are curves taken by earlier calls, because a chosen curve is
					// nulled out of the list at the end.
					IwCurve pUVCrv = rUVCurves[k];
					if (pUVCrv == null) continue;
					// Each u-v candidate is mapped through the surface so that its midpoint and
					// tangent can be compared with the edge in 3D.
					IwCrvOnSurf pOCurve = new IwCrvOnSurf(pUVCrv, cpSurface);
		  
					pOCurve.Evaluate(pOCurve.NaturalInterval.Evaluate(0.5), 1, true, oPt);
		  
					// take care of the direction
					if (rOrientations[k] != spOEU.Orientation) oPt[1] = -oPt[1];

					// skip curves running in the opposite direction
					if (oPt[1].Dot(oPtOrig[1]) < 0) continue;
					double dCurrentDist = oPt[0].DistanceBetween(oPtOrig[0]);
					if (dCurrentDist < dist)
					{
						dist = dCurrentDist;
						lBestGuess = k;

						// if the guess is very close, use it
						if (dist < 1e-12)
						{
							// A near-exact match, closer than 1e-12, ends the search early.
							break;
						}
					}
				}

				// make sure that we have a reasonable result
				if (dist == dNoMatch || dist > cpEU.Edge.Tolerance * 100.0)
				{
					// The best distance must be within 100 times the edge tolerance; a tolerance
					// of 1e-4 allows up to 0.01. Otherwise the method asserts with a message and
					// returns null.
					IwAssert.Message(A.ac.ij(42831));
					rpUVCurve = null;
					return;
				}

				// The candidate object itself is handed out, so the reversals and
				// reparameterization below change the curve that sits in the pool.
				rpUVCurve = rUVCurves[lBestGuess];

				// re-orient the curve
				if (rOrientations[lBestGuess] != spOEU.Orientation) 
				{
					// This reversal turns the candidate to the primary edge use's direction. The
					// one below turns it to cpEU's own direction, so the two can cancel each
					// other.
					IwExtent1d oParRangeTmp = rpUVCurve.NaturalInterval;
					rpUVCurve.ReverseParameterization(oParRangeTmp, ref oParRangeTmp);
				}
				
				if (cpEU.Orientation != cpEU.Edge.PrimaryEdgeuse.Orientation)
				{
					IwExtent1d oParRangeTmp = rpUVCurve.NaturalInterval;
					rpUVCurve.ReverseParameterization(oParRangeTmp, ref oParRangeTmp);
				}
				
				// Gives the trim curve the edge interval, so the trim curve and the 3D curve share
				// parameters. The entry is then removed from the pool so it cannot be chosen
				// twice.
				rpUVCurve.EditParameterization(cpEU.Edge.Interval);
				// remove the selected element from the list
				rUVCurves[lBestGuess] = null;
			}
			finally 
			{
				IwVector3d.RecycleLittleVector3dArray(oPtOrig);
				IwVector3d.RecycleLittleVector3dArray(oPt);
			}
        	return;        
		}
		
		/// <summary>
		/// Calculate the UV bounding box.
		/// </summary>
		/// <param name="rBBox">bounding box extents</param>
		/// <returns></returns>
		public void CalculateUVBoundingBox(ref IwExtent2d rBBox)
		{
			// Reset so that vertex loop uses and empty rings still return an initialized box.
			rBBox.Init();

			// A vertex loop use has no trim curves, so calling this on one asserts.
			if (IsVertexLoopuse()) { IwAssert.Fails(); return; }
			
			IwTArray<IwEdgeuse> aUse = new IwTArray<IwEdgeuse>(64);
			GetEdgeuses(aUse);

			for (int k=0; k<aUse.Size; k++)
			{
				IwCurve pCurve = aUse[k].UVTrimCurve;
				// Every edge use must already have a trim curve, so CreateTrimCurves has to run
				// before this.
				if (pCurve == null) IwAssert.Throw(IwThrowExceptions.ComputationError);

				IwExtent3d oBBox3d = new IwExtent3d();

				pCurve.CalculateBoundingBox(ref oBBox3d);
				// Keeps only the u-v part of the curve's 3D box.
				IwExtent2d oBBox2d = new IwExtent2d(oBBox3d);

				// combine the bounding box
				if (k == 0)
				{
					// The first box replaces the initialized one rather than being unioned with
					// it.
					rBBox = oBBox2d;
				}
				else
				{
					rBBox.Union(oBBox2d, ref rBBox);
				}
			}
        	return;
		}

		/// <summary>
		/// Create the trim curves.
		/// </summary>
		/// <param name="bAdjustTolerances">True to adjust tolerances.</param>
		/// <param name="cpOptUVCurves">Optional UV curves.</param>
		/// <param name="cpOptOrientations">Optional orientations.</param>
		/// <param name="rlTotalDropped">Number dropped.</param>
		/// <param name="rdMeanCurveSurfaceGap">Mean Curve Surface Gap.</param>
		/// <param name="rdMaxCurveSurfaceGap">Max Curve Surface Gap</param>
		/// <param name="rdMean3DVertexGap">Mean 3D Vertex Gap.</param>
		/// <param name="rdMax3DVertexGap">Max 3D Vertex Gap.</param>
		/// <param name="rdMeanPSCurveCurveGap">rdMeanPSCurveCurveGap.</param>
		/// <param name="rdMaxPSCurveCurveGap">rdMaxPSCurveCurveGap</param>
		/// <param name="success">Success of function.</param>
		public void CreateTrimCurves(bool bAdjustTolerances, IwTArray<IwCurve> cpOptUVCurves, IwTArray<IwOrientationType> cpOptOrientations, out int rlTotalDropped, out double rdMeanCurveSurfaceGap, out double rdMaxCurveSurfaceGap, out double rdMean3DVertexGap, out double rdMax3DVertexGap, out double rdMeanPSCurveCurveGap, out double rdMaxPSCurveCurveGap, out bool success)
		{
			// All outputs start at zero or false, so the early return on an evaluation failure
			// leaves them defined.
			success = false;

			rlTotalDropped = 0;

			rdMeanCurveSurfaceGap = 0.0;
			rdMaxCurveSurfaceGap = 0.0;

			rdMean3DVertexGap = 0.0;
			rdMax3DVertexGap = 0.0;
			rdMeanPSCurveCurveGap = 0.0;
			rdMaxPSCurveCurveGap = 0.0;

			IwFace pFace = Faceuse.Face;
			IwSurface pSurface = pFace.Surface;
			IwExtent2d oSurfaceRange = pFace.UVDomain;

			IwTArray<IwEdgeuse> aEdgeuseA = IwEdgeuse.Bin.RecycleArray();
			IwTArray<IwCurve> aCurveWorksCrs = IwCurve.Bin.RecycleArray();

			if (cpOptUVCurves != null) 
			{
				// The optional curves are copied into a working array, so my_find_best_uv_curve
				// can null out chosen entries without changing the caller's array.
				int dummy = aCurveWorksCrs.Append(cpOptUVCurves);
			}

			// A copy of the surface made on first need and used for every projection in this call;
			// it is disposed in finally.
			IwSurface scpMemo2Surface = null;
			try 
			{
				double dTotalCurveSurfaceGap = 0.0;
				double dMaxCurveSurfaceGap = 0.0;
				double dTotal3DGap = 0.0;
				double dMax3DGap = 0.0;
				double dTotalPSCurveCurveGap = 0.0;
				double dMaxPSCurveCurveGap = 0.0;

				// get a list of all edgeuses in loop
				GetEdgeuses(aEdgeuseA);
				// Starts as the edge use count and serves as the divisor for the means; it is set
				// back to zero on success.
				rlTotalDropped = aEdgeuseA.Size;

				// An edge loop with no edge uses is a computation error; a vertex loop is allowed
				// to have none.
				if(rlTotalDropped == 0 && m_eChildType != IwTopologyType.IwVertexuse) IwAssert.Throw(IwThrowExceptions.ComputationError);

				// Set when a trim curve is chosen or created, or when a real u-v gap is found; it
				// enables the cap-edge pass below.
				bool lbAllEdgeCurvesAccountedFor = false;

				// for each edgeuse in our list
				for(int lBCounter = 0; lBCounter < aEdgeuseA.Size; ++lBCounter)
				{
					IwEdgeuse pEdgeuse = aEdgeuseA[lBCounter];
					IwEdge pEdge = pEdgeuse.Edge;

					IwBSplineCurve pCurve3D = pEdge.Curve as IwBSplineCurve;
					IwExtent1d edgeParRange = pEdge.Interval;
					IwCurve pUVCrv = pEdgeuse.UVTrimCurve;
					double dTempPSCurveCurveGap;
					
					// An existing trim curve is only checked for a u-v gap between its start and
					// the end of the next edge use in CW order.
					if (pUVCrv != null)
					{
						// check for a gap between this trim curve and the next one
						IwVector3d start, end;
						// Normalized parameter 0 is this edge use's start and 1 is the neighbour's
						// end. The true flag returns u-v points.
						IwStatus status1 = pEdgeuse.NormalizedEvaluate(0, true, out start);
						IwStatus status2 = pEdgeuse.CWEdgeuse.NormalizedEvaluate(1, true, out end);
						// An evaluation failure returns at once with success false, instead of
						// throwing.
						if (status1 != IwStatus.IW_SUCCESS || status2 != IwStatus.IW_SUCCESS) 
						{ 
							success = false; 
							return; 
						}   // skip this face - generate error, but do not crash
						// A u-v gap above 1e-6 counts only if the two surface points are also
						// farther apart than the face tolerance and the start is not at a surface
						// singularity, where separate u-v points can meet in 3D.
						if (start.DistanceBetween(end) > 1e-06) 
						{
							IwVector3d uvA, uvB;
							pSurface.EvaluatePoint(new IwVector2d(start), out uvA);
							pSurface.EvaluatePoint(new IwVector2d(end), out uvB);
							if (!(uvB.DistanceBetween(uvA) < pFace.Tolerance)) 
							{
								var pntBeing = new IwVector2d(start.x, start.y);
								if(pEdgeuse.Face.Surface.IsSingularity(pntBeing, out var dontCare) == false) lbAllEdgeCurvesAccountedFor = true;
							}
						}

					}
					else
					{
						// do we have a list to select from?
						if (cpOptUVCurves != null && pUVCrv == null)
						{
							// Orientations must be supplied alongside the optional curves, one per
							// entry.
							IwAssert.NotNull(cpOptOrientations);

							my_find_best_uv_curve(pSurface, pEdgeuse, aCurveWorksCrs, cpOptOrientations, out pUVCrv);

							if (pUVCrv != null)
							{
								pEdgeuse.SetUVTrimCurve(pUVCrv, 0.0);
							
								// A chosen curve is kept without testing when tolerances are not
								// being adjusted or when the 3D curve is already a curve on a
								// surface.
								if (!bAdjustTolerances || (pCurve3D is IwCrvOnSurf)) continue;
							}
						}
						
						// Reached for a chosen curve that still needs testing, or when no curve
						// exists.
						lbAllEdgeCurvesAccountedFor = true;
						
						// the curve may not exist
						if (pUVCrv != null)
						{
							// Measures the largest distance between the 3D edge curve and the trim
							// curve mapped onto the surface.
							IwCrvOnSurf pOTC = new IwCrvOnSurf(pUVCrv, pSurface);
							IwEdge oCurveEdge = pEdgeuse.Edge;
							IwCurve oCurve = oCurveEdge.Curve;
							bool bCrvIntersectIsAccurate = false;

							IwCurve temp = oCurve;
							temp.CurveMaxDistanceBetween(oCurveEdge.Interval, pOTC,
								pOTC.NaturalInterval.Min, 
								pOTC.NaturalInterval.Max,
								8, null,
								out dTempPSCurveCurveGap);
								
							// A gap under a thousandth of the model tolerance is taken as
							// accurate. Otherwise an accepted curve is measured again below with a
							// different setting.
							if (dTempPSCurveCurveGap < pEdge.Brep.Tolerance / 1000)
							{
								bCrvIntersectIsAccurate = true;
							}

							// Error Checking
							bool bXYZmatchesPSCurveCurveToTolerance = false;
							// The curve is accepted if the gap is within 100 times the model
							// tolerance or, failing that, under a tenth of the edge's approximate
							// length; a 5-unit edge accepts gaps up to 0.5.
							if (dTempPSCurveCurveGap < pEdge.Brep.Tolerance * 100.0) 
							{
								bXYZmatchesPSCurveCurveToTolerance = true;
							}
							else
							{
								// or error is a fraction of the edge's length
								double dTempCurveLen = oCurve.ApproximateLength(oCurveEdge.Interval, 10);
								if(dTempPSCurveCurveGap < dTempCurveLen / 10.0) 
								{
									bXYZmatchesPSCurveCurveToTolerance = true;
								}
							}

							if(bXYZmatchesPSCurveCurveToTolerance == true)
							{
								if(!bCrvIntersectIsAccurate)
								{
									IwCurve temp2 = oCurve;
								
									temp2.CurveMaxDistanceBetween(oCurveEdge.Interval, pOTC,
										pOTC.NaturalInterval.Min, 
										pOTC.NaturalInterval.Max,
										0, null, 
										out dTempPSCurveCurveGap);
								}
								
								// Accepted gaps feed the statistics.
								dTotalCurveSurfaceGap += dTempPSCurveCurveGap;
								dMaxCurveSurfaceGap = Math.Max(dMaxCurveSurfaceGap, dTempPSCurveCurveGap);
								// The curve is kept as it is unless tolerances are being adjusted
								// and the edge tolerance is below twice the gap, for example a gap
								// of 0.01 against a tolerance of 0.015.
								if (!bAdjustTolerances || !(pEdge.Tolerance < 2.0 * dTempPSCurveCurveGap))	
								{
									continue;
								}
								else // create a better curve
								{
									if (scpMemo2Surface == null) 
									{
										pSurface.Copy(out scpMemo2Surface);
										IwAssert.NotNull(scpMemo2Surface);
									}
									// A fresh projection replaces the old curve only if it at
									// least halves the gap. In that case the mate edge use's curve
									// is cleared as well.
									pEdgeuse.CreateUVTrimCurve(out double dTempPSCurveCurveGap2, out IwCurve pOCurve2, scpMemo2Surface);

									if (dTempPSCurveCurveGap > dTempPSCurveCurveGap2 * 2.0) // A better trim was created
									{
										pEdgeuse.SetUVTrimCurve(null, 0.0); // delete the old one.
										pUVCrv = null; 
										
										IwEdgeuse spMCEU = pEdgeuse.Mate;
										spMCEU.SetUVTrimCurve(null, 0.0);

										// The new gap is added on top of the one already counted
										// above.
										dTotalCurveSurfaceGap += dTempPSCurveCurveGap2;
										dMaxCurveSurfaceGap = Math.Max(dMaxCurveSurfaceGap, dTempPSCurveCurveGap2);

										if (!bAdjustTolerances)
										{
											dTempPSCurveCurveGap2 = 0.0;
										}
										
										pEdgeuse.SetUVTrimCurve(pOCurve2, dTempPSCurveCurveGap2);
										continue;
									}
									else // Accept the original, but tighten the tolerance
									{
										// Otherwise the original curve stays and the edge
										// tolerance is raised to twice its gap.
										pEdge.Tolerance = 2.0 * dTempPSCurveCurveGap;
										continue;
									}
								}
							} // end if gap < tolerance conditions

							// A curve that fails both acceptance tests is discarded and replaced
							// below.
							pEdgeuse.SetUVTrimCurve(null, 0.0);
							pUVCrv = null; 
						}
					  
						// it wasn't appropriate to use that, so create one
						if (scpMemo2Surface == null) 
						{
							pSurface.Copy(out scpMemo2Surface);
							IwAssert.NotNull(scpMemo2Surface);
						}
						
						pEdgeuse.CreateUVTrimCurve(out dTempPSCurveCurveGap, out pUVCrv, scpMemo2Surface);

						// if the projection fails, drop points instead
						if (pUVCrv == null)
						{
							IwAssert.Message(A.ac.ij(42974));
							// When projection yields no curve, point dropping builds one instead.
							pEdgeuse.CreateUVTrimCurveByPointDropping(out dTempPSCurveCurveGap, out pUVCrv, scpMemo2Surface);
						}
						 
						dTotalCurveSurfaceGap += dTempPSCurveCurveGap;
						dMaxCurveSurfaceGap = Math.Max(dMaxCurveSurfaceGap, dTempPSCurveCurveGap);
						
						// Without tolerance adjustment the curve is stored with a zero gap; the
						// real gap has already gone into the statistics.
						if (!bAdjustTolerances) 
						{
							dTempPSCurveCurveGap = 0.0;
						}
						
						pEdgeuse.SetUVTrimCurve(pUVCrv, dTempPSCurveCurveGap);
					}
				} // for all edgeuses

				// Cap-edge pass: a joint counts as a jump when the two u-v ends differ in u or v
				// by more than the domain diagonal divided by 1.2. A 0..1 by 0..1 domain gives a
				// limit of about 0.83.
				if (lbAllEdgeCurvesAccountedFor)
				{
					IwVector2d diagVector = oSurfaceRange.DiagonalVector;
					diagVector /= 1.2;
					
					for(int lWCounter = 0; lWCounter < aEdgeuseA.Size; ++lWCounter)
					{
						IwEdgeuse oTempSpEU = aEdgeuseA[lWCounter];
					
						IwVector3d oPoint3d, oMatePoint3d;
						IwStatus eStatusA = oTempSpEU.NormalizedEvaluate(0.0, true, out oPoint3d);
						IwStatus eStatusB = oTempSpEU.CWEdgeuse.NormalizedEvaluate(1.0, true, out oMatePoint3d); 
						bool bIsBad = false;
						if ((System.Math.Abs(oPoint3d.x - oMatePoint3d.x) > diagVector.x)) 
						{ 
							bIsBad = true; 
						}
						if ((System.Math.Abs(oPoint3d.y - oMatePoint3d.y) > diagVector.y)) 
						{ 
							bIsBad = true; 
						}
						
						IwVector3d oPoint3dA, oPoint3dB;
						IwStatus eStatusAA = oTempSpEU.NormalizedEvaluate(1.0, true, out oPoint3dA);
						IwStatus eStatusBB = oTempSpEU.CCWEdgeuse.NormalizedEvaluate(0.0, true, out oPoint3dB);
						bool bIsBadOne = false;
						if ((System.Math.Abs(oPoint3dB.x - oPoint3dA.x) > diagVector.x)) 
						{ 
							bIsBadOne = true; 
						}
						if ((System.Math.Abs(oPoint3dB.y - oPoint3dA.y) > diagVector.y)) 
						{ 
							bIsBadOne = true; 
						}
						
						// Acts only when both joints of an edge use jump and its two neighbours
						// differ. The edge must also be shorter than both neighbours; its curve is
						// then replaced by a straight segment between the neighbours' ends,
						// ordered by orientation and reparameterized to the edge interval.
						if (bIsBad && bIsBadOne && (oTempSpEU.CWEdgeuse != oTempSpEU.CCWEdgeuse))
						{	// usually this happens when there is a "cap" edge to the face
							double dACurveLength, dACCWCurveLength, dACWCurveLength;
							dACurveLength = oTempSpEU.Edge.Curve.ApproximateLength(oTempSpEU.Edge.Interval, 7);
							dACCWCurveLength  = oTempSpEU.CCWEdgeuse.Edge.Curve.ApproximateLength(oTempSpEU.CCWEdgeuse.Edge.Interval, 7);
							dACWCurveLength = oTempSpEU.CWEdgeuse.Edge.Curve.ApproximateLength(oTempSpEU.CWEdgeuse.Edge.Interval, 7);
							if ((dACurveLength < dACCWCurveLength) && (dACurveLength < dACWCurveLength))
							{
								oTempSpEU.SetUVTrimCurve(null, 0.0);
								IwCurve pUVCurve = null;
								if (oTempSpEU.Orientation == IwOrientationType.CoOrientation)
								{
									IwCurve.CreateLineSegment(2, true, oMatePoint3d, oPoint3dB, out pUVCurve);
								}
								else 
								{
									IwCurve.CreateLineSegment(2, true, oPoint3dB, oMatePoint3d, out pUVCurve);
								}
								
								pUVCurve.EditParameterization(oTempSpEU.Edge.Interval);
								oTempSpEU.SetUVTrimCurve(pUVCurve, 0.0);
							}
						}
						
					}
				}

				// test for vertex-pcurve gap
				for(int k = 0; k < aEdgeuseA.Size; ++k)
				{
					// Vertex gap pass: each joint between an edge use and the next in CW order on
					// a different edge is measured in u-v and, if there is a gap, adjusted.
					IwEdgeuse pEdgeuse = aEdgeuseA[k];
					IwVertex pVertex = pEdgeuse.Vertexuse.Vertex;
					IwEdgeuse pNextOEdgeuse = pEdgeuse.CWEdgeuse;
					if (pEdgeuse.Edge != pNextOEdgeuse.Edge)
					{
						IwVector3d endPt3dA;
						IwVector3d endPt3dB;
						
						IwStatus eStatA = pEdgeuse.NormalizedEvaluate(0.0, true, out endPt3dA);
						IwStatus eStatB = pNextOEdgeuse.NormalizedEvaluate(1.0, true, out endPt3dB);
						
						double dDist3d = endPt3dA.DistanceBetween(endPt3dB);
						
						// Threshold relative to the point's size: 1e-12 times (1 plus the largest
						// coordinate).
						double dEPSILON = (1.0 + endPt3dA.MaxDimension) * 1e-12;
						if (dDist3d > dEPSILON)
						{
							IwVector3d oSurfPt3d = new IwVector3d();
							IwVector2d oSurfPt = new IwVector2d(endPt3dA.x,endPt3dA.y);

							// figure out the uv derivs of the surface
							IwVector3d oSurfDeriv = new IwVector3d();
							IwVector3d oTempVect = new IwVector3d();
							
							// Singular surface points are skipped completely, so they add nothing
							// to the statistics or tolerances.
							if (pSurface.IsSingularity(oSurfPt, out var pcOptParamType)) 
							    { 
								continue; 
							}
							pSurface.Evaluate1stDerivatives(oSurfPt, true, true, out oSurfPt3d, out oSurfDeriv, out oTempVect);
							
							// worry about singularities and stuff
							bool bSharpEdge = false;
							// Sets the flag when one surface partial derivative is more than ten
							// times the other. AdjustTrimCurveEnds then uses the degree-based
							// choice of joint.
							if ((oSurfDeriv.Length() > (oTempVect.Length() * 10.0)) || (oTempVect.Length() > (oSurfDeriv.Length()  * 10.0)))
							{
								bSharpEdge = true;
							}

							bool bSuccess;
							AdjustTrimCurveEnds(pEdgeuse, pNextOEdgeuse, pVertex.Point, dDist3d, oSurfaceRange, bSharpEdge, out bSuccess);
						}
				
						// dDist3d holds the u-v gap as measured before adjustment, and that is the
						// value recorded.
						dTotalPSCurveCurveGap += dDist3d;
						dMaxPSCurveCurveGap = Math.Max(dMaxPSCurveCurveGap, dDist3d);

						// Evaluating with false gives the 3D point, and its distance to the vertex
						// feeds the 3D vertex statistics.
						IwStatus eStatC = pEdgeuse.NormalizedEvaluate(0.0, false, out endPt3dA);
						double dDist2d = endPt3dA.DistanceBetween(pVertex.Point);

						dTotal3DGap += dDist2d;
						dMax3DGap = Math.Max(dMax3DGap, dDist2d);
						
						if (bAdjustTolerances)
						{
							// Vertex tolerance only ever grows, to twice the gap; a gap of 0.002
							// lifts a tolerance of 0.001 to 0.004.
							if (pVertex.Tolerance < 2.0 * dDist2d) 
							{
								pVertex.Tolerance = 2.0 * dDist2d;
							}
						}
					}
				}

				// Return computed quantities.
				success = true;
				// The means divide by the edge use count taken before the loop.
				rdMeanCurveSurfaceGap = dTotalCurveSurfaceGap / rlTotalDropped;
				rdMaxCurveSurfaceGap = dMaxCurveSurfaceGap;
				rdMean3DVertexGap = dTotal3DGap / rlTotalDropped;
				rdMax3DVertexGap = dMax3DGap;
				rdMeanPSCurveCurveGap = dTotalPSCurveCurveGap / rlTotalDropped;
				rdMaxPSCurveCurveGap = dMaxPSCurveCurveGap;

				// clear the drop counter
				rlTotalDropped = 0;
			} 
			catch 
			{
				// Return zero quantities on failure.
				success = false;
				// Any exception yields all-zero outputs and false.
				rlTotalDropped = 0;
				rdMeanCurveSurfaceGap = 0.0;
				rdMaxCurveSurfaceGap = 0.0;
				rdMean3DVertexGap = 0.0; 
				rdMax3DVertexGap = 0.0;
				rdMeanPSCurveCurveGap = 0.0;
				rdMaxPSCurveCurveGap = 0.0;	

				return;

			}
			finally
			{
				// Runs on every exit, including the early return: disposes the surface copy and
				// returns both arrays to their bins.
				if(scpMemo2Surface != null) scpMemo2Surface.Dispose();
				
				IwEdgeuse.Bin.RecycleArray(aEdgeuseA);
				IwCurve.Bin.RecycleArray(aCurveWorksCrs);
			}

			return;
		}

		
		/// <summary>
		/// GetEdges.
		/// </summary>
		/// <param name="rEdges">Array of edges</param>
		/// <returns></returns>
		public void GetEdges(IwTArray<IwEdge> rEdges)
		{
			// The set keeps each edge once, because a loop can use the same edge twice.
			System.Collections.Generic.HashSet<IwEdge> oEdgeSet = new System.Collections.Generic.HashSet<IwEdge>();

			rEdges.ReSet();
			if (IsVertexLoopuse()) return;

			// Walks the CCW ring from the child back to itself; a null link trips the assertion.
			IwEdgeuse pStartUse = (IwEdgeuse)m_pChild;
			IwAssert.IsTrue(pStartUse != null);

			IwEdgeuse pEdgeuse = pStartUse;
			do
			{
				IwEdge pEdge = pEdgeuse.Edge;

				if (!oEdgeSet.Contains(pEdge))
				{
					bool bAdded = oEdgeSet.Add(pEdge);
					rEdges.Add(pEdge);
				}

				pEdgeuse = pEdgeuse.m_pCCW;
			    IwAssert.IsTrue (pEdgeuse != null);
			} while(pEdgeuse != pStartUse);
			
		}

		/// <summary>
		/// GetEdgeuses.
		/// </summary>
		/// <returns>Array of edgeuses.</returns>
		public IwTArray<IwEdgeuse> GetEdgeuses()
		{
			// Convenience form that fills and returns a new array.
			IwTArray<IwEdgeuse> allEdgeUses = new IwTArray<IwEdgeuse>();
			GetEdgeuses(allEdgeUses);
			return allEdgeUses;
		}
		
		/// <summary>
		/// GetEdgeuses.
		/// </summary>
		/// <param name="rEdgeuses">Array of edgeuses.</param>
		/// <returns></returns>
		public void GetEdgeuses(IwTArray<IwEdgeuse> rEdgeuses)
		{
			// Lists every edge use in CCW order, including repeated uses of the same edge.
			rEdgeuses.ReSet();
			if (IsVertexLoopuse()) return;

			IwEdgeuse pStartUse = (IwEdgeuse) m_pChild;
			IwAssert.IsTrue(pStartUse != null);

			IwEdgeuse pEdgeuse = pStartUse;
			do
			{
				rEdgeuses.Add(pEdgeuse);
				pEdgeuse = pEdgeuse.m_pCCW;
				IwAssert.IsTrue(pEdgeuse != null);
			}while(pEdgeuse != pStartUse);
		}

		/// <summary>
		/// GetVertexuses.
		/// </summary>
		/// <param name="rVertexuses">Array of Vertexuses</param>
		public void GetVertexuses(IwTArray<IwVertexuse> rVertexuses)
		{ 
			rVertexuses.ReSet();

			// A vertex loop use yields its single vertex use. Otherwise each edge use contributes
			// the vertex use at its start, so repeats are possible.
			if (IsVertexLoopuse())
			{
				IwVertexuse pStartUse = (IwVertexuse)m_pChild;
				IwAssert.IsTrue(pStartUse != null);
				rVertexuses.Add(pStartUse);
			}
			else
			{
				IwEdgeuse pStartUse = (IwEdgeuse) m_pChild;
				IwAssert.IsTrue(pStartUse != null);
				IwEdgeuse pEdgeuse = pStartUse;
				do
				{
					IwVertexuse pUseOfVertexInL = pEdgeuse.Vertexuse;
					rVertexuses.Add(pUseOfVertexInL);
					pEdgeuse = pEdgeuse.m_pCCW;
					IwAssert.IsTrue(pEdgeuse != null);
				} while(pEdgeuse != pStartUse);
			}
		}

		/// <summary>
		/// IwVertexuse Vertexuse.
		/// </summary>
		public IwVertexuse Vertexuse
		{
			get
			{
				IwVertexuse spVU = null;
				// Asserts unless the child is a vertex use.
				if (m_eChildType == IwTopologyType.IwVertexuse)
				{
					spVU = m_pChild as IwVertexuse;
				}		
				IwAssert.NotNull(spVU);
				return spVU;
			}
		}

		
		/// <summary>
		/// Faceuse owning this loopuse.
		/// </summary>
		public IwFaceuse Faceuse
		{
			get
			{
				// The list owner must be a face use; any other owner asserts.
				IwFaceuse pFaceuse = ListOwner as IwFaceuse ;
				IwAssert.NotNull(pFaceuse);
				return pFaceuse;
			}
		}
		
		/// <summary>
		/// GetLoop.
		/// </summary>
		public IwLoop Loop
		{
			get 
			{
				IwAssert.IsTrue(m_pLoop != null);
				return m_pLoop;
			}
			set { m_pLoop = value; }
		}
		
		/// <summary>
		/// GetOrientation.
		/// </summary>
		public IwOrientationType Orientation
		{
			get 
			{
				return m_eOrientation;
			}
			set { m_eOrientation = value; }
		}

		/// <summary>
		/// SetOrientation.
		/// </summary>
		/// <param name="eNewOrientation">New orientation.</param>
		/// <returns></returns>
		public void SetOrientation(IwOrientationType eNewOrientation)
		{
			m_eOrientation = eNewOrientation;
		}
		

		/// <summary>
		/// GetOtherLoopuse.
		/// </summary>
		public IwLoopuse OtherLoopuse
		{
			get
			{
				IwAssert.IsTrue(m_pOtherLoopuse != null);
				return m_pOtherLoopuse;
			}
		}

		/// <summary>
		/// IwShell Shell.
		/// </summary>
		public override IwShell Shell
		{
			get
			{
				// The shell is read from the owning face use; a missing owner or a non-face owner
				// asserts.
				IwShell spSh = null;
				if (ListOwner != null)
				{
					IwFaceuse spFU = ListOwner as IwFaceuse;
					if (spFU != null)
					{
						spSh = spFU.Shell;
					}
				}
				IwAssert.NotNull(spSh);
				return spSh;
			}
		}

		/// <summary>
		/// GetVertices.
		/// </summary>
		/// <param name="rVertices">Array of vertices.</param>
		public void GetVertices(IwTArray<IwVertex> rVertices)
		{
			rVertices.ReSet();

			if (IsVertexLoopuse())
			{
				IwVertexuse pStartUse = (IwVertexuse)m_pChild;
				IwAssert.IsTrue(pStartUse != null);
				IwVertex pVertex = pStartUse.Vertex;
				rVertices.Add(pVertex);
				return;
			}

			IwEdgeuse pStartEdgeuse = (IwEdgeuse)m_pChild;
			IwAssert.IsTrue(pStartEdgeuse != null);
			IwEdgeuse pEdgeuse = pStartEdgeuse;
			// Collects both this edge use's vertex and its mate's vertex, with the set removing
			// duplicates, in first-seen order.
			System.Collections.Generic.HashSet<IwVertex> oVertexSet = new System.Collections.Generic.HashSet<IwVertex>();
			do
			{
				IwVertex pVertex = pEdgeuse.Vertexuse.Vertex;
				if (!oVertexSet.Contains(pVertex))
				{
					bool bAdded = oVertexSet.Add(pVertex);
					rVertices.Add(pVertex);
				}

				IwVertex pMateVertex = pEdgeuse.Mate.Vertexuse.Vertex;
				if (!oVertexSet.Contains(pMateVertex))
				{
					bool bMateAdded = oVertexSet.Add(pMateVertex);
					rVertices.Add(pMateVertex);
				}

				pEdgeuse = pEdgeuse.m_pCCW;
				IwAssert.IsTrue(pEdgeuse != null);
			} while(pEdgeuse != pStartEdgeuse);
		}

		// return true if the loopuse represents a single vertexuse

		/// <summary>
		/// IsVertexLoopuse.
		/// </summary>
		/// <returns>True if vertex loopuse.</returns>
		public bool IsVertexLoopuse()
		{
			bool lbVertexLoopuse = false;
			// True exactly when the child type marks a single vertex use.
			if (m_eChildType == IwTopologyType.IwVertexuse) lbVertexLoopuse = true;
			return lbVertexLoopuse;
		}

		/// <summary>
		/// Links this loopuse to the ring of edgeuses starting at the given edgeuse.
		/// </summary>
		/// <param name="pEdgeuse">Edgeuse.</param>
		/// <returns></returns>
		public void CollectEdgeuses(IwEdgeuse pEdgeuse)
		{
			IwAssert.NotNull(pEdgeuse);

			// Makes pEdgeuse the start of the ring and points every edge use in it back at this
			// loop use, checking that the CW and CCW links agree.
			m_eChildType = IwTopologyType.IwEdgeuse;
			m_pChild = pEdgeuse;
			IwEdgeuse cur_pEdgeuse = pEdgeuse;
			int i = 0;
			while (true)
			{
				cur_pEdgeuse.m_tEdgeuseType = IwTopologyType.IwLoopuse;
				cur_pEdgeuse.m_pSorLU = this;
				// Stops after marking the edge use whose CCW link returns to the start.
				if (cur_pEdgeuse.m_pCCW == m_pChild) break;

				IwAssert.IsTrue(cur_pEdgeuse.m_pCCW.m_pCW == cur_pEdgeuse);
				IwAssert.IsTrue(cur_pEdgeuse.m_pCW.m_pCCW == cur_pEdgeuse);

				cur_pEdgeuse = cur_pEdgeuse.m_pCCW;
				i++;
				// More than 100000 steps means the ring never closes.
				if (i > 100000) IwAssert.Fails();
			}
		}

		/// <summary>
		/// Draws the loop, coloring each edge by its kind.
		/// </summary>
		public void Draw()
		{
			IwTArray<IwEdgeuse> oUseArray = new IwTArray<IwEdgeuse>();
		
			if (IsVertexLoopuse()) 
			{ 
				((IwVertexuse)m_pChild).Vertex.Draw(); 
			}
			else
			{
				GetEdgeuses(oUseArray);
				for (int k=0;k< oUseArray.Size;k++)
				{
					IwEdgeuse pEdgeuse = oUseArray[k];
					IwEdge pEdge = pEdgeuse.Edge;
					// Colours each edge by kind: manifold black, lamina red, wire cyan, anything
					// else blue.
					if (pEdge.IsManifold()) Gfx.Black();
					else if (pEdge.IsLamina()) Gfx.Red();
					else if (pEdge.IsWire()) Gfx.Cyan();
					else Gfx.Blue();
					pEdgeuse.Draw();
				}
			}
			return;
		}
	}
}
