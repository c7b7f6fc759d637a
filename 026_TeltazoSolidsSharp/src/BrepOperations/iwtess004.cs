using System;
using System.Linq;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;

using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using static Teltazo.SolidsSharp.Core.IwAssert;

namespace Teltazo.SolidsSharp.BrepOperations
{
	public partial class IwTess
	{

//--	----------------------------------------IwTess::SmoothPolygons			----
		/// <summary>
		/// Moves every interior vertex that is not connected to a surface boundary one step
		/// towards the centroid of its neighbourhood, repeated for the configured number of passes.
		/// Only smoothing technique 1 is supported.
		/// </summary>
		/// <param name="pPolyBrep">								poly brep to smooth </param>
		public void SmoothPolygons(IwPolyBrep pPolyBrep)
		{
			if ( m_smoothingData == null )   // not smoothing ? 
				return;

			IwTArray<IwPolyEdge> aEdges = new IwTArray<IwPolyEdge>(64);
			IwTArray<IwPolyEdge> aLE = new IwTArray<IwPolyEdge>(64);
			IwTArray<IwPolyVertex> aVertex = new IwTArray<IwPolyVertex>(64);
			
			// The vertex list is taken once. Positions updated in one pass are seen by later
			// vertices in the same pass and by the next pass.
			pPolyBrep.GetPolyVertices(aVertex);

			for ( int iPass=0; iPass<m_smoothingData.m_lSmoothingPasses; iPass++ ) 
			{
				for ( int iVert=0; iVert<aVertex.Size; iVert++ ) 
				{
					IwPolyVertex pPV = aVertex[iVert];

					// Vertices on open (lamina) boundaries are never moved.
					if ( pPV.IsLaminaVertex() )
						continue;

					pPV.GetPolyEdges(aEdges);
					// Any edge that maps to an edgeuse ties the vertex to a surface boundary. Such
					// vertices keep their position so the mesh stays attached to the model edges.
					bool mNoEdgeConnectsToASurfaceBoundary = true;
					for ( int iEdge=0; iEdge<aEdges.Size; iEdge++ ) 
					{
						IwEdgeuse pEdgeuse = GetEdgeuseOfUVPolyEdge(aEdges[iEdge]);
						if ( pEdgeuse != null )
						{
							mNoEdgeConnectsToASurfaceBoundary = false;
							break;
						}
					}

					if ( mNoEdgeConnectsToASurfaceBoundary )
					{
						IwVector3d crentroid = new IwVector3d(); 
						double dArea;
						double dMinArea = 0;
						double dMaxArea;
				
						if ( TessellationAlgorithm == IwTessAlgorithmType.Simplex )
						{
							// go towards the average of the surrounding face points
							pPV.GetStartingPolyEdges(aEdges);
					
							IwVector3d ptAverage = new IwVector3d(0,0,0);
							int iTotal = 0;
							for ( int i=0; i<aEdges.Size; i++ ) 
							{
								aEdges[i].PolyFace.GetPolyEdges(aLE);
								for ( int j=0; j<aLE.Size; j++ ) 
								{
									IwPolyEdge pPE = aLE[j];
									if ( pPE.StartVertex != pPV ) 
									{
										iTotal++;
										ptAverage += pPE.StartPoint;		// sloppy (should divide by number of contributors, not number of polyedges, but hey ...)
									}
								}
							}
					
							// The divisor counts every contributing edge start, so a shared
							// neighbour point is counted once per face it appears in.
							crentroid = ptAverage / iTotal;
						}
						else
						{
							my_compute_properties(pPV.Point, aEdges, out crentroid, out dArea, out dMinArea, out dMaxArea);


							// A negative triangle area means the fan is folded or wound the other
							// way, so the move is refused.
							if ( dMinArea < 0 )
								Fails();

							// A vertex is left in place when its largest to smallest fan triangle
							// area ratio is under the configured minimum.
							if ( dMaxArea/dMinArea < m_smoothingData.m_dMinSmoothingRatio ) 
								continue; // not enough room to move !!!
						}


						IwVector3d vNewPos = new IwVector3d();
						
						if ( m_smoothingData.m_lSmoothingTechnique == IwSmoothingData.IwSmoothingTechnique.kTriangleCentroid )	// pure and simple as vanilla as you can get 
							vNewPos = crentroid;
						else										// other techniques are not supported
							Fails();
				
						var vDir = vNewPos - pPV.Point;
						// Moves only a fraction of the way to the target. For example, a step size
						// of 0.5 stops halfway between the old position and the centroid.
						var vNewPos2 = pPV.Point + m_smoothingData.m_dSmoothingStepSize * vDir;

						// if using corner-cutting, there is a chance that the move results in an area that is too small
						// the method used here, by comparing to the min area, provides NO guarantees whatsoever that a 
						// given move won't result in a new min area that is considerably smaller than the old area (can 
						// happen easily when something collapses)
						if ( TessellationAlgorithm == IwTessAlgorithmType.CornerCutting )
						{
							double dNewMinArea, dNewMaxArea;
							IwVector3d ret;
							my_compute_properties(vNewPos2, aEdges, 
								out ret,
								out dArea,
								out dNewMinArea,
								out dNewMaxArea);
							// Under corner cutting, the move is dropped if the smallest fan
							// triangle would shrink compared with before the move. This is
							// measured on the same edge list at the candidate position.
							if ( dNewMinArea < dMinArea )
								continue;
						}

						pPV.Point = vNewPos2;
					}
				}
			}	//  for ( int iPass
		}


//--	----------------------------------------IwTess::my_compute_properties			--
		/// <summary>
		/// Computes area of planar closed loop of poly edges using crReferencePoint as
		/// reference point (usually working directly in 3D, so you can use the incoming
		/// current pos of the one vertex used for part of the loop) of the smoothable vertex
		/// being considered. 
		/// 
		/// It is assumed that the first vertex of the first PE == vertex in question.
		/// </summary>
		/// <param name="crReferencePoint"> </param>
		/// <param name="crPolyEdges"> </param>
		/// <param name="rCentroid"> </param>
		/// <param name="rdArea"> </param>
		/// <param name="rdMinArea"> </param>
		/// <param name="rdMaxArea"> </param>
		public void my_compute_properties(IwVector3d crReferencePoint,
									   IwTArray<IwPolyEdge> crPolyEdges,
									   out IwVector3d rCentroid,
									   out double rdArea,
									   out double rdMinArea,
									   out double rdMaxArea)
		{
			rdArea = 0;
			// Start values sit near the double range limits, so the first triangle always replaces
			// both.
			rdMinArea = 1.7976931348623158e+307; rdMaxArea = -1.7976931348623158e+307;
			rCentroid = new IwVector3d(0,0,0);

			int sz = crPolyEdges.Size;  // number of boundaries
			for ( int i=1; i<sz; i++ ) 
			{
				IwPolyEdge pPE1 = crPolyEdges[i-1];
				IwPolyEdge pPE2 = crPolyEdges[i];
				i++;

				var vOrigin = pPE1.EndPoint-crReferencePoint;
				var vNext = pPE2.StartPoint-crReferencePoint;
				// Only x and y are used, so this is the signed area of the pair's triangle
				// projected onto the XY plane, doubled. For example, vOrigin (1,0) and vNext (0,1)
				// give dAreaI = 1 and d = 0.5.
				double dAreaI = (vOrigin.x * vNext.y - vNext.x * vOrigin.y);
				rCentroid.x += (dAreaI * (vOrigin.x + vNext.x));
				rCentroid.y += (dAreaI * (vOrigin.y + vNext.y));

				double d = dAreaI/2;
				rdArea += d;
				if ( d < rdMinArea )
					rdMinArea = d;
				if ( d > rdMaxArea )
					rdMaxArea = d;
			}

			// This is the standard polygon centroid formula: the sum of area times vertex sum,
			// divided by six times the total signed area. The result is relative to
			// crReferencePoint and is shifted back in the next two lines. z is left at 0 before
			// the shift and is never shifted.
			rCentroid = rCentroid / (6.0 * rdArea);
			rCentroid.x = crReferencePoint.x + rCentroid.x;
			rCentroid.y = crReferencePoint.y + rCentroid.y;
		}


//--	----------------------------------------IwTess::SplitSegmentOfLoop			----
		/// <summary>
		/// Splits the polyedge of the loop that is closest to the given vertex
		/// (edges that start or end in the vertex are ignored). Used to move away from
		/// a vertex that is too close to another segment.
		/// </summary>
		/// <param name="pLoop"> </param>
		/// <param name="cpSplitVertex"> </param>
		/// <param name="rbSplitDone"> </param>
		public void SplitSegmentOfLoop(IwPolyLoop pLoop, IwPolyVertex cpSplitVertex, out bool rbSplitDone)
		{
			rbSplitDone = false;
			var	vSplitPointPos = cpSplitVertex.Point;
			var	aEdges = new IwTArray<IwPolyEdge>(256);
			pLoop.GetPolyEdges(aEdges);

			{
				IwPolyEdge pClosestPE = null;
				var dClosest = 1.7976931348623158e+307;

				for ( int e=0; e<aEdges.Size; e++ ) 
				{
					IwPolyEdge pPE = aEdges[e];
					// Edges touching the split vertex would report a distance of zero, so they are
					// skipped.
					if ( pPE.StartVertex == cpSplitVertex )  // ignore all edges that contribute to the loop that checks against
						continue;                            // itself
					if ( pPE.EndVertex == cpSplitVertex ) 
						continue;

					{
						IwEdgeuse pEdgeuse = GetEdgeuseOfUVPolyEdge(pPE);
						if ( pEdgeuse != null )
						{
							IwCurve pCurve = pEdgeuse.UVTrimCurve;
							if ( pCurve == null ) 
							{
								double dOutTol;
								// The UV trim curve is built on demand and stored on the edgeuse,
								// so later calls reuse it. An edgeuse for which no curve can be
								// built is skipped.
								pEdgeuse.CreateUVTrimCurve(out dOutTol, out pCurve);
								if ( pCurve == null ) 
									continue;

								pEdgeuse.SetUVTrimCurve(pCurve, dOutTol);
							}

							IwSolutionArray aSoln = new IwSolutionArray(16);
							IwExtent1d	eInterval = pCurve.NaturalInterval;
							var pt = new IwVector3d(vSplitPointPos);	// 3d position is the start guess, the result is the 3d closest point

							pCurve.GlobalPointSolve(pCurve.NaturalInterval, IwSolverOperationType.Minimize, pt, 1.0e-12, null, null, IwSolutionRequestedType.Single, aSoln);
							if ( aSoln.Size > 0 ) 
							{
								IwSolution pSolution = aSoln[0];
								// The solution value is the minimised distance, so the smallest
								// one across all curves picks the edge to split.
								if ( pSolution.m_vStart.m_dSolutionValue < dClosest ) {
									pClosestPE = pPE;
									dClosest = pSolution.m_vStart.m_dSolutionValue;
								}
							}
						}
					}
				} // for each polyedge in the loop being checked

				if( pClosestPE != null )  
				{ 
					TrySplitSegment(pClosestPE, vSplitPointPos, 0.01, out rbSplitDone); 
					return; 
				}
			}
		}


//--	----------------------------------------IwTess::TrySubdivideManifoldEdge			----
		public void TrySubdivideManifoldEdge(
					IwPolyEdge pEdgeToSplit, 
					IwVector3d inverseScale, 
					IwTessSrfCache	pSC,
					IwPolygonGrid2D pVertexGrid)
		{
			// The lamina state is taken from the starting edge and applied to every edge created
			// from it.
			var	bLaminaEdge = pEdgeToSplit.IsLamina();

			// create a list of edges that will be subdivided, initialize with edge that makes this call ...
			IwTArray<IwPolyEdge> aEdgesToSplit = new IwTArray<IwPolyEdge>(32);
			aEdgesToSplit.Add(pEdgeToSplit);


			// until no more edges to split - go through the edges still to check and split them where required.
			// new edges that result from a split are added to the edges-to-split list:
			int sz;
			bool bDoneSplitting;
			do
			{
				bDoneSplitting = true;
				// The size is captured before the loop, so edges appended by a split in this pass
				// are only checked on the next pass. Passes repeat until a full pass splits
				// nothing.
				sz = aEdgesToSplit.Size;
				for ( int i=0; i<sz; i++ ) 
				{
					IwPolyEdge pPE = aEdgesToSplit[i];

					int Decision = 0;		// return value from ray intersection test - compare against:

					CheckAgainstSurfaceCache(
						pSC, 
						EleDiv(pPE.StartPoint, inverseScale), 
						EleDiv(pPE.EndPoint, inverseScale), 
						1.1,
						bLaminaEdge,
						out Decision);

					// A Decision greater than 1 asks for a split; 0 and 1 keep the edge.
					if ( Decision > 1 )	
					{
						bDoneSplitting = false;
						
							// split the edge through its middle:
							var	vecStartV = pPE.StartPoint;
							var	vecEndV = pPE.EndPoint;

							var	vSplitPointPos = (vecStartV+vecEndV)/2;	// point in the middle of endpoints of polyedge

							IwPolyEdge	pCreatedPE1 = null;		// new edge created by split

							IwPolyVertex	pNewVert;

							var pNextRadialE = pPE.m_pNextRadialE;

							pPE.PolyFace.MakeVertexSplitPolyEdge(pPE, vSplitPointPos, out pCreatedPE1, out pNewVert);

							if ( pVertexGrid != null ) 
								AddEdgeStartVertexToVertexTree(pCreatedPE1, pVertexGrid);

								aEdgesToSplit.Add(pCreatedPE1);

							if ( !bLaminaEdge )   // independent side
							{
								// The split also creates a vertex on the radial partner. If the
								// new edge's radial neighbour is still the old one, the other half
								// is reached through the edge that was split.
								IwPolyEdge pMatching = pCreatedPE1.m_pNextRadialE;
								if ( pMatching == pNextRadialE )	
									pMatching = pPE.m_pNextRadialE;

								if ( pVertexGrid != null ) 
									AddEdgeStartVertexToVertexTree(pMatching, pVertexGrid);
							}
					}
				}		// for loop checking edges that need checking for subdivision

			} while ( !bDoneSplitting );
		}

		/// <summary>
		/// dca must be sorted ascending. The parameter is inserted before the first larger entry.
		/// It is dropped when any entry before that point lies within tol in 3D, and also when it
		/// is not below any entry. An empty list never receives a value.
		/// </summary>
		void InsertParameterIfDistinct(IwCurve curve, double closestPointParam, IwTArray<double> dca, double tol)
		{
			IwVector3d sampleCurvePoint;
			curve.EvaluatePoint(closestPointParam, out sampleCurvePoint);

			for ( int i=0; i<dca.Size; i++ ) 
			{
				var dca_i = dca[i];
				IwVector3d dca_pb;
				curve.EvaluatePoint(dca_i, out dca_pb);
				if ( dca_pb.DistanceBetween(sampleCurvePoint) < tol ) 
				{
					return;
				}
				if ( closestPointParam < dca_i ) 
				{
					dca.InsertAt(i, closestPointParam);
					break;
				}
			}
		}

//--	----------------------------------------IwTess::TessellatePolyEdge			----
		public void TessellatePolyEdge(IwPolyEdge pPolyEdgeToTessellate, HashSet<IwPolyEdge> processedEdges, Dictionary<IwEdge, int> edgeSubdivisions)
		{
			// The parameter array is created once and then reused across calls. Its contents come
			// from the previous edge until they are filled here.
			if ( s_doubleScratch2 == null )
				s_doubleScratch2 = new IwTArray<double>();


			IwAssert.NotNull(pPolyEdgeToTessellate);
			var dca = s_doubleScratch2;

			// convert from edge to edgeuse ..
			TessAux pTessAux = GetTessAuxFromShadowPE(pPolyEdgeToTessellate);
			if ( pTessAux == null )
				return;
			var pEdgeuse = pTessAux.edgeuse;

			var pEdge = pEdgeuse.Edge;

			var dint = pTessAux.Get3DInterval();	// true 3D edge interval

			var pCurve = pEdge.Curve;
			IwAssert.NotNull(pCurve);
			var cint = pCurve.NaturalInterval;

			// Clamps the 3D interval to the curve's own domain so that evaluations stay inside it.
			if ( dint.Min < cint.Min )
				dint.Min = cint.Min;
			if ( dint.Max > cint.Max )
				dint.Max = cint.Max;

			if ( TessellationAlgorithm == IwTessAlgorithmType.QuadPavingForsubDProfile ) 
			{
				int subdivisionAmount = edgeSubdivisions[pEdge];

				if ( subdivisionAmount > 1 )
				{
					// Adds 2 to the requested edge count when tessellating quad subdivision
					// patches. For example, a count of 4 becomes 6.
					subdivisionAmount += 2;				// tess quad subds: add 2 to num edges
					int numSubdivisionsForAPatchEdge = subdivisionAmount;

					// Compute the subdivision points for the polyedge: start from parameters at inflection and
					// silhouette points, subdivide in between, then pull the control polygon of a spline
					// through these points onto the curve.

					IwBSplineCurve		pCurve2;
					IwTArray<IwVector3d>	aVerts = new IwTArray<IwVector3d>();
					IwTArray<double>			aParideals = new IwTArray<double>();

					IwTArray<IwVector3d> myout = new IwTArray<IwVector3d>();
					IwTArray<IwVector3d> myoutb = new IwTArray<IwVector3d>();

					double dopt = pCurve.ApproximateLength(200);

					// if the edge is a line, just go with linear ..
					IwVector3d mylinestart, mylineend;
					if ( pCurve.IsLine(20, dopt*0.000001, out mylinestart, out mylineend) )
					{
						// evenly spaced points between the two ends
						var mylinepoints = new IwTArray<IwVector3d>();
						var mycpa = new IwTArray<double>();
						pCurve.EquallySpacedPoints(dint.Min, dint.Max, numSubdivisionsForAPatchEdge, pEdge.Tolerance*100, mylinepoints, mycpa);

						ClampAndSplitPolyEdgeWithPoints(pPolyEdgeToTessellate, mylinepoints, mycpa, processedEdges);

						return;
					}

					if ( pCurve != null )
					{
						var myinf = new IwSolutionArray(5);
						double myit = dopt / subdivisionAmount;		// length
						// Candidates closer than half a target segment length to an existing point
						// are merged. For example, a length of 10 split 5 ways gives a segment of
						// 2 and a gap of 1.
						double mygap = myit / 2.0;

						// copy original curve and use those solutions instead to check against
						IwCurve mycurvecopy;
						pCurve.Copy(out mycurvecopy);

						var myaxisplace = new IwAxis2Placement(false);
						// Scaling the copy to unit length makes the analysis tolerance relative:
						// the edge tolerance is divided by the length in the same way.
						var myscale = new IwVector3d(1/dopt, 1/dopt, 1/dopt);
						mycurvecopy.Transform(myaxisplace, myscale);

						// inflection points for tangents
						mycurvecopy.GlobalPropertyAnalysis(
							mycurvecopy.NaturalInterval, 
							IwCurvePropertyType.InflectionPoints, 
							0.0,
							new IwVector3d(0.0, 0.0, 0.0),
							pEdge.Tolerance/dopt,		
							myinf);

						var mycp1 = new IwTArray<double>();
						// Both interval ends are seeded first. InsertParameterIfDistinct only
						// inserts before an existing larger entry, so every later parameter needs
						// Max already present.
						mycp1.Add(dint.Min); mycp1.Add(dint.Max);

						foreach ( var myinfa in myinf )
						{
							InsertParameterIfDistinct(pCurve, myinfa.m_vStart[0], mycp1, mygap);
						}

						mycurvecopy.GlobalPropertyAnalysis(
							 mycurvecopy.NaturalInterval, 
							 IwCurvePropertyType.SilhouetteVector, 
							 0.0,
							 new IwVector3d(1.0, 0.0, 0.0),
							 pEdge.Tolerance/dopt,		
							 myinf);

						foreach ( var myinfa in myinf )
						{
							InsertParameterIfDistinct(pCurve, myinfa.m_vStart[0], mycp1, mygap);
						}
						
						mycurvecopy.GlobalPropertyAnalysis(
							 mycurvecopy.NaturalInterval, 
							 IwCurvePropertyType.SilhouetteVector, 
							 0.0,
							 new IwVector3d(0.0, 1.0, 0.0),
							 pEdge.Tolerance/dopt,		
							 myinf);

						foreach ( var myinfa in myinf )
						{
							InsertParameterIfDistinct(pCurve, myinfa.m_vStart[0], mycp1, mygap);
						}
						

						var mycp2 = new IwTArray<IwVector3d>();
						var myout2 = new IwTArray<double>();
						var mycp3 = new IwTArray<double>(mycp1);
						for ( int i=1; i<mycp1.Size; i++ ) 
						{
							var myint = new IwExtent1d(mycp1[i-1], mycp1[i]);
							double d3dlen = pCurve.ApproximateLength(myint, 100);
							// A span twice as long as a target segment gets about four pieces. For
							// example, d3dlen = 3 and myit = 1 give 1 + 6 = 7.
							int mysegs = 1 + (int)(d3dlen*2 / myit);
							if ( mysegs > 1 )
							{
								pCurve.EquallySpacedPoints(myint.Min, myint.Max, mysegs, pEdge.Tolerance*100, mycp2, myout2);

								// insert in-between points
								for ( int j=1; j<myout2.Size-1; j++ ) 
								{
									InsertParameterIfDistinct(pCurve, myout2[j], mycp3, mygap);
								}
							}
						}

						mycp2.ReSet();
						for ( int j=0; j<mycp3.Size; j++ )			// param to point
						{
							IwVector3d	tempv;
							pCurve.EvaluatePoint(mycp3[j], out tempv);
							mycp2.Add(tempv);
						}

						IwBSplineCurve castleCurve;
						IwBSplineCurve.CreateControlPointCurve(3, 3, mycp2, null, false, out castleCurve);

						var castleCPv = new IwTArray<IwVector3d>();
						castleCurve.GetControlPolygon(castleCPv);

						var castleOutPostv = new IwTArray<IwVector3d>();
						castleOutPostv.Add(castleCPv[0]);

						// Fifty passes each move every inner control point by half of its residue,
						// so the control polygon gradually settles towards the sampled curve
						// points. The end control points stay fixed.
						for ( int i=0; i<50; i++ ) 
						{
							castleOutPostv.ReSet();
							for ( int j=1; j<castleCPv.Size-1; j++ ) 
							{			// pull control point towards the matching curve point
								var localPerCurvePoint = mycp2[j];

								double myDist = castleCurve.ClosestPoint(castleCPv[j]);
								IwVector3d myCurveatClosestPoint;
								castleCurve.EvaluatePoint(myDist, out myCurveatClosestPoint);
								IwVector3d myResidue = localPerCurvePoint - myCurveatClosestPoint;

								castleOutPostv.Add(castleCPv[j] + (0.5)*myResidue);
							}

							for ( int j=1; j<castleCPv.Size-1; j++ ) 
							{
								castleCurve.SetControlPoint(IwControlPointFormType.NonRational, j, castleOutPostv[j-1], 0);
							}


							castleCurve.GetControlPolygon(castleCPv);

							// insert points until control points are inside desired distances
							bool bReallyNotGood = false;

							bool loopagainout = false;
							while ( !loopagainout ) 
							{
								loopagainout = true;
								for ( int i2=1; i2<castleCPv.Size; i2++ )
								{
									var preptest = castleCPv[i2-1];
									// Control points more than 1.25 target lengths apart get a
									// midpoint. The parameter and curve-point arrays grow at the
									// same index so all three lists stay aligned.
									if ( preptest.DistanceBetween(castleCPv[i2]) > 1.25*myit ) 
									{
										bReallyNotGood = true;

										var midpoint = (castleCPv[i2-1] + castleCPv[i2])/2.0;
										castleCPv.InsertAt(i2, midpoint);
										double midparam = (mycp3[i2-1] + mycp3[i2])/2.0;
										mycp3.InsertAt(i2, midparam);

										IwVector3d newmidpoint;
										pCurve.EvaluatePoint(midparam, out newmidpoint);
										
										mycp2.InsertAt(i2, newmidpoint);

										loopagainout = false;
										break;
									}
								}
							}

							if ( bReallyNotGood )
							{
								castleCurve.Dispose();
								IwBSplineCurve.CreateControlPointCurve(3, 3, castleCPv, null, false, out castleCurve);
							}

						}

						castleCurve.GetControlPolygon(castleCPv);
						// The first and last entries are the edge's own end vertices and must not
						// be inserted again.
						castleCPv.RemoveFirst(); castleCPv.RemoveLast();
						mycp3.RemoveFirst(); mycp3.RemoveLast();
						ClampAndSplitPolyEdgeWithPoints(pPolyEdgeToTessellate, castleCPv, mycp3, processedEdges);

						return;
					}

					pCurve.EquallySpacedPoints(dint.Min, dint.Max, subdivisionAmount, pEdge.Tolerance*100, aVerts, aParideals);

					for ( int iPar=0; iPar<aParideals.Size; iPar++ ) 
					{
						// Parameters are replaced by their index, which gives the approximation a
						// uniform parameterisation.
						aParideals[iPar] = iPar;
					}

					// The points are scaled down before fitting and scaled back afterwards. For
					// example, a length of 200 gives a factor of 10.
					double dScale = dopt / 20.0;
					for ( int iVert=0; iVert<aVerts.Size; iVert++ ) 
					{
						aVerts[iVert] = aVerts[iVert] * dScale;
					}

					IwBSplineCurve.CreateApproximatingCurve(numSubdivisionsForAPatchEdge, IwCurveParameterizationType.Uniform, 3, 3, aVerts, aParideals, myout, myoutb, out pCurve2, false);

					var myplace = new IwAxis2Placement(false);
					var myinversescale = new IwVector3d(1/dScale, 1/dScale, 1/dScale);
					pCurve2.Transform(myplace, myinversescale);

					var aControlPoints = new IwTArray<IwVector3d>();
					pCurve2.GetControlPolygon(aControlPoints);
					aControlPoints.RemoveFirst(); aControlPoints.RemoveLast();

					var aControlParams = new IwTArray<double>();
					for ( int iCP=0; iCP<aControlPoints.Size; iCP++ ) 
					{
						double dParam = pCurve.ClosestPoint(aControlPoints[iCP]);
						aControlParams.Add(dParam);
					}

					ClampAndSplitPolyEdgeWithPoints(pPolyEdgeToTessellate, aControlPoints, aControlParams, processedEdges);
					return;
				}
			}
			else
			{
				if ( TessellationAlgorithm == IwTessAlgorithmType.Simplex  )
				{
					m_rCurveTess.m_bEvaluatorBasedTessellation = true;	

					int badsub = edgeSubdivisions[pEdge];

					var dopt = pCurve.ApproximateLength(dint, 30);

					var pNurbsC = pCurve.GetNURBS(true);

					// increase the number of subdivisions until the segments are within the limits
					for ( int iEquallyIters=0; iEquallyIters<10; iEquallyIters++ ) 
					{
						for ( int iEquallyIters2=0; iEquallyIters2<10; iEquallyIters2++ ) 
						{
							pNurbsC.EquallySpacedPoints(dint.Min, dint.Max, 
								badsub + iEquallyIters2, dopt/(badsub*1000.0), null, dca);

							if ( dca.Size != 0 )
								break;

							if ( dca.Size == 0 && iEquallyIters2 == 9 ) 
							{
								dca.Add(dint.Min); dca.Add(dint.Max);
							}
						}

						double max_angle_degrees = 360;
						if ( m_rSurfaceTess.m_dAngleToleranceDegrees > 0 )
							max_angle_degrees = m_rSurfaceTess.m_dAngleToleranceDegrees;
						// An unchanged array size means no segment exceeded the length or angle
						// limit, so the current count is accepted.
						if ( IwQuadTessellator.ComputeNewParametersIfSizesToLarge(pCurve, dca, 
								m_rSurfaceTess.m_dMaxEdgeLength3D, max_angle_degrees).Size == dca.Size )
						{
							break;
						}

						// The count grows in larger steps as it gets bigger. From 200 on it no
						// longer grows, and the remaining iterations repeat the same count.
						if ( badsub < 20 )
						{
							badsub += 1;
						}
						else if ( badsub < 50 ) 
						{
							badsub += 2;
						}
						else if ( badsub < 100 ) 
						{
							badsub += 3;
						}
						else if ( badsub < 200 ) 
						{
							badsub += 4;
						}
					}
				}
				else 		// remaining algorithms use the curve tessellation driver:
				{
					m_rCurveTess.TessellateCurve(pEdge, pCurve, dint, dca, null);
				}

				ClampAndSplitPolyEdge(pPolyEdgeToTessellate, dca, processedEdges);

				// verify the points are not too far apart
				if ( TessellationAlgorithm == IwTessAlgorithmType.Simplex )
				{
					if ( dca.Size == 0 )
					{
						// An edge with no points may pass only if it is already within the 3D
						// length limit.
						if ( pPolyEdgeToTessellate.Length() > m_rSurfaceTess.m_dMaxEdgeLength3D ) 
						{
							Fails();	// no points only exception
						}
					}

					for ( int i=1; i<dca.Size; i++ ) 
					{
						IwVector3d	igva, igvb;
						pCurve.EvaluatePoint(dca[i-1], out igva);
						pCurve.EvaluatePoint(dca[i], out igvb);
						double dd = igva.DistanceBetween(igvb);
						if ( dd > m_rSurfaceTess.m_dMaxEdgeLength3D ) 
						{
							Fails();	// points too far apart
						}
					}
				}
			}
		}

		// follow the loop of lamina edges from pStartEdge, 
		// accumulating edges that participate in this lamina loop into rEdgesOfLoop
		public void TraceLaminaLoop(IwPolyEdge pStartEdge, IwTessSrfCache pTessCache, IwTArray<IwPolyEdge> rEdgesOfLoop)
		{
			rEdgesOfLoop.ReSet();
			if ( !pStartEdge.IsLamina() )
				Fails();

			var	aEdgesAtVertex = new IwTArray<IwPolyEdge>(64);
			var	aLaminaEdgesAtVertex = new IwTArray<IwPolyEdge>(64);
			var	dResolution = new IwVector3d(1,1,1);

			// The first pass traces the loop and subdivides its edges. Subdivision changes the
			// loop, so the second pass traces it again to return the final edge list.
			for ( int iterIncr=0; iterIncr<2; iterIncr++ ) 
			{
				var seen = new HashSet<IwPolyEdge>();   // lamina edges of loop so far
				bool nz_iz = seen.Add(pStartEdge);
				rEdgesOfLoop.ReSet();
				rEdgesOfLoop.Add(pStartEdge);

				bool done = false;
				while ( !done ) 
				{
					// The next edge is determined by the start vertex of the current edge;
					// only lamina edges count.
					IwPolyEdge pCurrentEdge = rEdgesOfLoop.LastElement;
					// Tracing walks through each edge's start vertex, so the loop is collected in
					// reverse of edge direction.
					IwPolyVertex pVCommon = pCurrentEdge.StartVertex;
					pVCommon.GetPolyEdges(aEdgesAtVertex);

					aLaminaEdgesAtVertex.ReSet();
					for ( int i=0; i<aEdgesAtVertex.Size; i++ ) 
					{
						IwPolyEdge pPE = aEdgesAtVertex[i];
						if ( pPE.IsLamina() && pPE != pCurrentEdge )
							aLaminaEdgesAtVertex.Add(pPE);
					}

					if ( aLaminaEdgesAtVertex.Size == 0 )
					{
						done = true;
						break; 
					}
						
					if ( aLaminaEdgesAtVertex.Size > 1 ) 
					{
						// Choose edge according to the CCW angle around the binormal of the current edge
						var	vNormal = pCurrentEdge.ComputeBinormal();
						var	vTangentV = (pCurrentEdge.EndPoint-pCurrentEdge.StartPoint);
						var	vCCWNormalV = vTangentV * vNormal;	vCCWNormalV.Unitize();

						IwPolyEdge pNextEdge = null;
						double dBest = 1.7976931348623158e+307;				// minimal angle
						for ( int iAdjacentEdge=0; iAdjacentEdge<aLaminaEdgesAtVertex.Size; iAdjacentEdge++ ) 
						{
							var	pAdjacentEdge = aLaminaEdgesAtVertex[iAdjacentEdge];

							// tangent of the adjacent edge pointing away from the common vertex:
							IwVector3d vAdjacentTangentV;
							if ( pAdjacentEdge.StartVertex == pVCommon )
								vAdjacentTangentV = (pAdjacentEdge.EndPoint-pAdjacentEdge.StartPoint);
							else
								vAdjacentTangentV = (pAdjacentEdge.StartPoint-pAdjacentEdge.EndPoint);

					  		double		dCCWAngle;
							vCCWNormalV.CCWAngleBetweenInRadians(vTangentV, vAdjacentTangentV, out dCCWAngle);
							if ( dCCWAngle < 0 ) 
								dCCWAngle = Math.PI*2 + dCCWAngle;
							
							// Turns the counter-clockwise angle into the clockwise one. Taking the
							// minimum picks the sharpest clockwise turn at a vertex where several
							// lamina edges meet.
							dCCWAngle = Math.PI*2 - dCCWAngle;

							if ( dCCWAngle < dBest ) 
							{
								dBest = dCCWAngle;
								pNextEdge = pAdjacentEdge;
							}
						}

						if ( seen.Contains(pNextEdge) )      // in loop already
						{
							// Coming back to an edge already collected closes the loop.
							if ( rEdgesOfLoop.DoesContainElement(pNextEdge) )
								break;  // loop done
							Fails();
							break;
						}

						// add to loop so far, continue tracing
						bool nz = seen.Add(pNextEdge);
						rEdgesOfLoop.Add(pNextEdge);
					}
					else	// size()==1
					{
						if ( seen.Contains(aLaminaEdgesAtVertex[0]) )      // in loop already
						{
							if ( rEdgesOfLoop.DoesContainElement(aLaminaEdgesAtVertex[0]) )
								break;  // loop done
							Fails();
							break;
						}

						// add to loop so far, continue tracing
						bool xs = seen.Add(aLaminaEdgesAtVertex[0]);
						rEdgesOfLoop.Add(aLaminaEdgesAtVertex[0]);
					}
				}  // while not done tracing lamina loop

				if ( iterIncr == 0 )  // only on the first pass
				{
					for ( int iLaminaEdge=0; iLaminaEdge<rEdgesOfLoop.Size; iLaminaEdge++ ) 
					{
						var	pLaminaEdge = rEdgesOfLoop[iLaminaEdge];

						TrySubdivideManifoldEdge(pLaminaEdge, dResolution, pTessCache, null);
					}
				}
			}
		}

	}
}
