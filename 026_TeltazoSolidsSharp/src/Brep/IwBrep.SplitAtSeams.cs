/*
 * Splits the faces of this B-rep along the seams of closed surfaces. SplitAtSeams takes a list of
 * all surfaces up front and forces editing and composite creation on. It runs SplitSurfaceAtSeam
 * on each surface, gathers the new faces, and restores both flags at the end. SplitSurfaceAtSeam
 * finds the closed directions and can repair a nearly closed B-spline into a closed one. For a
 * surface of revolution, it first rotates or recuts the geometry so the seam falls in the unused
 * gap of the trim boundary. It then merges a seam curve for each closed direction and reorders the
 * loops around the seam edges. SqueezeEdge collapses an edge into one of its vertices by relinking
 * the edgeuse rings and moving vertexuses.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Teltazo.SolidsSharp.Brep
{
	public partial class IwBrep : IwTopology, ISerializable, IIdentifiableContainer, IDisposable
	{
		/// <summary>
		/// Returns Error when editing or composite creation is off, when the B-spline repair fails,
		/// or when any seam merge fails. Returns Success with nothing split when no direction is
		/// closed and none is repaired to closed. The surface's owner is cast to IwFace. New faces
		/// are appended to rpNewFaces.
		/// </summary>
		public IwStatus SplitSurfaceAtSeam(IwSurface pSurface, bool bAlsoSplitAtMiddleOfClosedSurfaces, IwTArray<IwFace> rpNewFaces, bool bFixClosedSurfaceGeometry, bool bFixFaceOrientation)
		{
			if (!EditingEnabled)
			{
				return IwStatus.Error;
			}
			if (!this.MakeComposites)
			{
				return IwStatus.Error;
			}
			IwExtent2d iwExtent2d = pSurface.NaturalUVDomain;
			IwFace iwFace = (IwFace)pSurface.SurfaceOwner;
			// A face domain that reaches outside the natural domain triggers an assertion message
			// and is clamped to the natural domain.
			if (!iwFace.UVDomain.IsContainedBy(iwExtent2d))
			{
				IwAssert.Message(A.ac.ij(35742));
				iwFace.UVDomain = iwExtent2d;
			}
			double tolerance = iwFace.Tolerance;
			// numClosedDirs counts closed directions stored in seamOrder, at most two; seamOrder holds the order in
			// which the seams are split later.
			int numClosedDirs = 0;
			IwSrfParamType[] seamOrder = new IwSrfParamType[2];
			bool closedInU = false;
			// Closedness is tested over the natural domain with the face tolerance. U is recorded
			// before V, so the default split order is U then V.
			if (pSurface.IsClosed(iwExtent2d, IwSrfParamType.UDirection, new double?(tolerance)))
			{
				seamOrder[numClosedDirs++] = IwSrfParamType.UDirection;
				closedInU = true;
			}
			bool closedInV = false;
			if (pSurface.IsClosed(iwExtent2d, IwSrfParamType.VDirection, new double?(tolerance)))
			{
				seamOrder[numClosedDirs++] = IwSrfParamType.VDirection;
				closedInV = true;
			}
			// numSingularCorners counts singular corners at the domain minimum and maximum, so it is at most 2
			// here.
			int numSingularCorners = 0;
			IwSrfParamType uordinal;
			// Only the two domain corners are tested, and the direction returned in uordinal is
			// not used.
			if (pSurface.IsSingularity(pSurface.NaturalUVDomain.Min, out uordinal))
			{
				numSingularCorners++;
			}
			if (pSurface.IsSingularity(pSurface.NaturalUVDomain.Max, out uordinal))
			{
				numSingularCorners++;
			}
			// With no closed direction, the code continues only for a B-spline surface with
			// bFixClosedSurfaceGeometry set that FixInaccurateClosedSurface reports as now closed.
			// The face domain is reset to the repaired natural domain even when nothing was
			// closed.
			if (numClosedDirs == 0)
			{
				bool fixedToClosed = false;
				IwSrfParamType fixedClosedDir;
				IwBSplineSurface iwBSplineSurface = pSurface as IwBSplineSurface;
				if (bFixClosedSurfaceGeometry && iwBSplineSurface != null)
				{
					if (iwBSplineSurface.FixInaccurateClosedSurface(tolerance, out fixedToClosed, out fixedClosedDir) != IwStatus.Success)
					{
						return IwStatus.Error;
					}
					iwExtent2d = pSurface.NaturalUVDomain;
					iwFace.UVDomain = iwExtent2d;
					if (fixedToClosed)
					{
						seamOrder[numClosedDirs++] = fixedClosedDir;
						iwFace.Notify(IwNotifyOperation.PreEditNotification, null, null);
					}
				}
				if (!fixedToClosed)
				{
					return IwStatus.Success;
				}
			}
			IwTArray<IwLoop> iwTArray = new IwTArray<IwLoop>();
			// Composite faces skip the surface-of-revolution handling and go straight to the seam
			// merge.
			if (!(iwFace is IwCFace))
			{
				iwFace.GetLoops(iwTArray);
				IwBSSurfOfRevolution iwBSSurfOfRevolution = pSurface as IwBSSurfOfRevolution;
				if (iwBSSurfOfRevolution != null)
				{
					// With SwapUVFlag set, the closed flags are swapped before they are applied to
					// the STEP UV domain below.
					if (iwBSSurfOfRevolution.SwapUVFlag)
					{
						bool wasClosedInU = closedInU;
						closedInU = closedInV;
						closedInV = wasClosedInU;
					}
					IwExtent2d sTEPUVDomain = iwBSSurfOfRevolution.STEPUVDomain;
					// Each closed direction gets a period equal to the full width or height of the
					// STEP domain. The boundary points can then be unwrapped past the domain
					// edges.
					IwPeriodicUVDomain iwPeriodicUVDomain = new IwPeriodicUVDomain(sTEPUVDomain);
					if (closedInU)
					{
						iwPeriodicUVDomain.SetPeriodicU(true, sTEPUVDomain.DiagonalVector.x);
					}
					if (closedInV)
					{
						iwPeriodicUVDomain.SetPeriodicV(true, sTEPUVDomain.DiagonalVector.y);
					}
					iwPeriodicUVDomain.Init();
					IwTArray<IwCurve> trimCurves = new IwTArray<IwCurve>();
					IwTArray<int> loopCurveCounts = new IwTArray<int>();
					iwFace.CreateOriented3DTrimBoundary(loopCurveCounts, trimCurves);
					IwTArray<IwVector2d> loopUVs = new IwTArray<IwVector2d>();
					IwTArray<IwVector3d> tessPoints = new IwTArray<IwVector3d>();
					int curveIdx = 0;
					// Builds one continuous periodic parameter image of the trim boundary.
					// loopCurveCounts holds the curve count of each loop, and curveIdx walks the flat curve
					// list.
					for (int i = 0; i < loopCurveCounts.Size; i++)
					{
						int numLoopCurves = loopCurveCounts[i];
						loopUVs.ReSet();
						for (int j = 0; j < numLoopCurves; j++)
						{
							IwCurve iwCurve = trimCurves[curveIdx++];
							// Each trim curve is tessellated, and every point is inverted to STEP
							// UV with the face tolerance.
							iwCurve.Tessellate(iwCurve.NaturalInterval, 0.0, 20.0, 2, null, tessPoints);
							foreach (IwVector3d current in tessPoints)
							{
								IwVector2d stepUV;
								IwLocationType iwLocationType;
								iwBSSurfOfRevolution.STEPInversion(sTEPUVDomain, current, iwFace.Tolerance, out stepUV, out iwLocationType);
								loopUVs.Add(stepUV);
							}
						}
						// The first loop is added as is. Each later loop is first prefixed with
						// the point EvaluateExtended(0.5, 0.5) and then added.
						if (i == 0)
						{
							iwPeriodicUVDomain.AddPointsContinuous(loopUVs);
						}
						else
						{
							loopUVs.InsertAt(0, iwPeriodicUVDomain.EvaluateExtended(0.5, 0.5));
							iwPeriodicUVDomain.AddPointsContinuous(loopUVs);
						}
					}
					// Min and Max bound all the unwrapped points, so they can lie outside the STEP
					// domain.
					IwVector2d min = iwPeriodicUVDomain.Min;
					IwVector2d max = iwPeriodicUVDomain.Max;
					// curveIdx is zero only when the face has no trim curves; that case is handled by
					// the copy-and-rebuild branch below.
					if (curveIdx > 0)
					{
						// A used range that lies wholly at or below the domain start is shifted up
						// one period. For example, with domain 0..360, a range of -90..-10 becomes
						// 270..350.
						if (closedInU && min.x < sTEPUVDomain.Min.x && max.x <= sTEPUVDomain.Min.x)
						{
							min.x += iwPeriodicUVDomain.UPeriod;
							max.x += iwPeriodicUVDomain.UPeriod;
						}
						if (closedInV && min.y < sTEPUVDomain.Min.y && max.y <= sTEPUVDomain.Min.y)
						{
							min.y += iwPeriodicUVDomain.VPeriod;
							max.y += iwPeriodicUVDomain.VPeriod;
						}
						bool rotatedU = false;
						// The seam is moved only when the used U span is under 90% of the domain
						// width. It goes to the middle of the unused gap. For example, with domain
						// 0..360 and a used range of 30..200, the span is 170 and the half gap is
						// 95, so the new seam is at 295.
						if (closedInU && (max.x - min.x) < sTEPUVDomain.DiagonalVector.x - sTEPUVDomain.DiagonalVector.x * 0.1)
						{
							rotatedU = true;
							double usedUSpan = max.x - min.x;
							double halfUGap = (sTEPUVDomain.DiagonalVector.x - usedUSpan) / 2.0;
							double newUSeam = max.x + halfUGap;
							// A seam past the domain end wraps back one period. For example, with
							// a used range of 200..350, 350 + 105 = 455 becomes 95.
							if (newUSeam > sTEPUVDomain.Max.x)
							{
								newUSeam -= iwPeriodicUVDomain.UPeriod;
							}
							IwAxis2Placement position = iwBSSurfOfRevolution.Position;
							IwAxis2Placement uRotation = new IwAxis2Placement(false);
							IwVector3d matrixColumn = position.ZAxis;
							// The rotation axis is the placement Z axis, reversed for an
							// inside-out surface.
							if (iwBSSurfOfRevolution.InsideOutFlag)
							{
								matrixColumn = -matrixColumn;
							}
							// The angle passed is newUSeam, a U parameter, so this assumes U is
							// measured in degrees.
							uRotation.RotateAboutAxisAtPointDegrees(newUSeam, position.Origin, matrixColumn);
							pSurface.Transform(uRotation, null);
							iwExtent2d = pSurface.NaturalUVDomain;
							iwFace.UVDomain = iwExtent2d;
							// After rotating, the surface needs no seam merge unless it is also
							// closed in V, is a sphere, or has singular corners.
							if (!closedInV && !(iwBSSurfOfRevolution is IwBSSphere) && numSingularCorners == 0)
							{
								return IwStatus.Success;
							}
						}
						// A sphere with both corners singular and no U rotation is turned 90
						// degrees about its Y axis. The angle is +90 when min.y lies above the
						// middle of the STEP V range, and -90 otherwise.
						if (closedInU && !rotatedU && iwBSSurfOfRevolution is IwBSSphere && numSingularCorners == 2)
						{
							IwAxis2Placement spherePosition = iwBSSurfOfRevolution.Position;
							IwAxis2Placement sphereTip = new IwAxis2Placement(false);
							IwVector3d tipAxis = spherePosition.YAxis;
							if (iwBSSurfOfRevolution.InsideOutFlag)
							{
								tipAxis = -tipAxis;
							}
							double tipAngle = -90.0;
							if (min.y > sTEPUVDomain.Evaluate(0.5, 0.5).y)
							{
								tipAngle = 90.0;
							}
							sphereTip.RotateAboutAxisAtPointDegrees(tipAngle, spherePosition.Origin, tipAxis);
							pSurface.Transform(sphereTip, null);
							iwExtent2d = pSurface.NaturalUVDomain;
							iwFace.UVDomain = iwExtent2d;
						}
						// V uses the same 90% gap rule as U. Instead of a rotation, the generating
						// curve is split at newVSeam and rejoined.
						if (closedInV)
						{
							double usedVSpan = max.y - min.y;
							if (usedVSpan < sTEPUVDomain.DiagonalVector.y - sTEPUVDomain.DiagonalVector.y * 0.1)
							{
								double halfVGap = (sTEPUVDomain.DiagonalVector.y - usedVSpan) / 2.0;
								double newVSeam = max.y + halfVGap;
								if (newVSeam > sTEPUVDomain.Max.y)
								{
									newVSeam -= iwPeriodicUVDomain.VPeriod;
								}
								IwCurve genCurve = iwBSSurfOfRevolution.GetGenCurve();
								IwBSplineCurve iwBSplineCurve = genCurve as IwBSplineCurve;
								if (iwBSplineCurve != null)
								{
									IwCurve recutGenCurve;
									iwBSplineCurve.CreateBySplitAndJoinClosed(newVSeam, out recutGenCurve);
									if (recutGenCurve != null)
									{
										// The recut curve gets the old curve's interval, so the V
										// parameter range stays the same before the surface is
										// rebuilt as a NURBS.
										recutGenCurve.EditParameterization(genCurve.NaturalInterval);
										iwBSSurfOfRevolution.SetGenCurve(recutGenCurve);
										iwBSSurfOfRevolution.MakeNurb();
										iwBSSurfOfRevolution.Notify(IwNotifyOperation.PreEditNotification, null, null);
										iwExtent2d = iwBSSurfOfRevolution.NaturalUVDomain;
										iwFace.UVDomain = iwExtent2d;
										// U is already handled here, either rotated or not closed,
										// so with no singular corners nothing remains to merge.
										if ((rotatedU || !closedInU) && numSingularCorners == 0)
										{
											return IwStatus.Success;
										}
									}
								}
							}
						}
					}
					else
					{
						// No trim curves were found. The face, with its surrounding wire edges and
						// vertices, is deleted and rebuilt on a copy of the surface over the
						// copy's full natural domain.
						IwSurface pResultSurface;
						pSurface.Copy(out pResultSurface);
						iwExtent2d = pResultSurface.NaturalUVDomain;
						IwTArray<IwFace> facesToDelete = new IwTArray<IwFace>();
						facesToDelete.Add(iwFace);
						DeleteFacesAndSurroundingWireEdgesVertices(facesToDelete, false, true);
						IwFace newFace;
						CreateFaceFromSurface(pResultSurface, iwExtent2d, out newFace);
						rpNewFaces.Add(newFace);
						return IwStatus.Success;
					}
				}
			}
			IwSurface origSurface;
			// This copy is taken before any split and serves as the reference surface for
			// classification and for every merge.
			pSurface.Copy(out origSurface);
			iwExtent2d = pSurface.NaturalUVDomain;
			bool closedInBoth = false;
			// When both directions are closed, the U-min iso curve is classified against the face.
			// If it comes back as one piece with both ends in the face interior, V is split first.
			if (numClosedDirs == 2)
			{
				closedInBoth = true;
				IwCurve uSeamCurve = null;
				pSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, iwExtent2d.Min.x, tolerance, out uSeamCurve);
				IwCurveClass iwCurveClass = new IwCurveClass(uSeamCurve, uSeamCurve.NaturalInterval, null, tolerance);
				iwFace.CurveOnClassify(false, iwCurveClass, true, origSurface);
				if (iwCurveClass.Size == 1 && iwCurveClass[0].StartPointClass.PointClass == IwPointClassType.Face && iwCurveClass[0].EndPointClass.PointClass == IwPointClassType.Face)
				{
					seamOrder[0] = IwSrfParamType.VDirection;
					seamOrder[1] = IwSrfParamType.UDirection;
				}
			}
			// The first pass merges the seams. The second pass runs only with
			// bAlsoSplitAtMiddleOfClosedSurfaces, and it passes bFixVClosedDiagonal as true.
			for (int k = 0; k < 2; k++)
			{
				bool bFixVClosedDiagonal = false;
				if (k == 1)
				{
					if (!bAlsoSplitAtMiddleOfClosedSurfaces)
					{
						break;
					}
					bFixVClosedDiagonal = true;
				}
				for (int l = 0; l < numClosedDirs; l++)
				{
					IwSrfParamType seamDirection = seamOrder[l];
					IwTArray<IwFace> seamNewFaces = new IwTArray<IwFace>();
					IwTArray<IwEdge> seamEdges = new IwTArray<IwEdge>();
					if (k > 0 || l > 0)
					{
						bFixFaceOrientation = false;
					}
					// Whatever value the caller passed, the orientation fix ends up false for the
					// first of two seams and true for every other merge.
					if (numClosedDirs == 2 && l == 0)
					{
						bFixFaceOrientation = false;
					}
					else
					{
						bFixFaceOrientation = true;
					}
					if (this.MergeSeamCurveOnSurface(pSurface, seamDirection, bFixVClosedDiagonal, seamNewFaces, seamEdges, closedInBoth, bFixFaceOrientation, origSurface) != IwStatus.Success)
					{
						return IwStatus.Error;
					}
					// After a first-pass merge, each face whose non-outer loop uses a seam edge
					// has all its loops removed. That loop is reinserted first with same
					// orientation. The others follow with opposite orientation.
					if (!bFixVClosedDiagonal)
					{
						for (int m = 0; m < seamEdges.Size; m++)
						{
							IwEdge iwEdge = seamEdges[m];
							IwTArray<IwEdgeuse> seamEdgeuses = new IwTArray<IwEdgeuse>();
							iwEdge.GetEdgeuses(seamEdgeuses);
							for (int n = 0; n < seamEdgeuses.Size; n++)
							{
								IwLoop loop = seamEdgeuses[n].Loopuse.Loop;
								if (!loop.IsOuterLoop())
								{
									IwFace face = loop.Face;
									IwTArray<IwLoop> faceLoops = new IwTArray<IwLoop>();
									face.GetLoops(faceLoops);
									for (int loopIdx = 0; loopIdx < faceLoops.Size; loopIdx++)
									{
										IwLoop iwLoop = faceLoops[loopIdx];
										IwLoopuse iwLoopuse;
										IwLoopuse iwLoopuse2;
										iwLoop.GetLoopuses(out iwLoopuse, out iwLoopuse2);
										face.RemoveLoop(iwLoop);
										if (iwLoop == loop)
										{
											iwLoopuse.Orientation = IwOrientationType.SameOrientation;
											iwLoopuse2.Orientation = IwOrientationType.SameOrientation;
										}
										else
										{
											iwLoopuse.Orientation = IwOrientationType.OppositeOrientation;
											iwLoopuse2.Orientation = IwOrientationType.OppositeOrientation;
										}
									}
									face.InsertLoop(loop, false);
									for (int reinsertIdx = 0; reinsertIdx < faceLoops.Size; reinsertIdx++)
									{
										IwLoop otherLoop = faceLoops[reinsertIdx];
										if (otherLoop != loop)
										{
											face.InsertLoop(otherLoop, false);
										}
									}
								}
							}
						}
					}
					// Each seam's new faces are appended in order, and the returned count is not
					// used.
					int num14 = rpNewFaces.Append(seamNewFaces);
				}
			}
			return IwStatus.Success;
		}
		/// <summary>
		/// rpNewFaces is cleared first. The surface list is a snapshot, so surfaces created during
		/// splitting are not visited. A surface that fails contributes no faces, and the loop still
		/// continues with the rest.
		/// </summary>
		public void SplitAtSeams(bool bAlsoSplitAtMiddleOfClosedSurfaces, IwTArray<IwFace> rpNewFaces, bool bFixClosedSurfaceGeometry = false, bool bFixFaceOrientation = false)
		{
			rpNewFaces.ReSet();
			IDMappersGenerateUniqueIDs();
			IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
			this.GetSurfaces(surfaces);
			bool editingEnabled = EditingEnabled;
			this.EditingEnabled = true;
			bool makeComposites = this.MakeComposites;
			this.MakeComposites = true;
			try
			{
				IwTArray<IwFace> newFaces = new IwTArray<IwFace>();
				for (int i = 0; i < surfaces.Size; i++)
				{
					IwSurface iwSurface = surfaces[i];
					object surfaceOwner = iwSurface.SurfaceOwner;
					// newFaces is cleared for each surface, so only that surface's new faces are
					// appended.
					newFaces.ReSet();
					if (this.SplitSurfaceAtSeam(iwSurface, bAlsoSplitAtMiddleOfClosedSurfaces, newFaces, bFixClosedSurfaceGeometry, bFixFaceOrientation) == IwStatus.Success)
					{
                        int num;
					    num = rpNewFaces.Append(newFaces);
					}
				}
			}
			finally
			{
				// Restored in finally, so the caller's flags come back even when a split throws.
				EditingEnabled = editingEnabled;
				this.MakeComposites = makeComposites;
			}
		}
		/// <summary>
		/// Asserts that the edge is not a wire, that pSurvivingVertex is one of its ends, and that
		/// its two ends differ. Edgeuses are unlinked and disposed, vertexuses of the other vertex
		/// move to pSurvivingVertex, and that vertex and the edge are disposed.
		/// </summary>
		public void SqueezeEdge(IwEdge pEdgeToSqueeze, IwVertex pSurvivingVertex)
		{
			if (pEdgeToSqueeze.IsWire())
			{
				IwAssert.Fails();
			}
			IwVertex vertex = pEdgeToSqueeze.Vertex;
			IwVertex otherVertex = pEdgeToSqueeze.GetOtherVertex(vertex);
			if (vertex != pSurvivingVertex && otherVertex != pSurvivingVertex)
			{
				IwAssert.Fails();
			}
			if (vertex == otherVertex)
			{
				IwAssert.Fails();
			}
			this.Notify(IwNotifyOperation.PreEditNotification, null, null);
			IwVertex dyingVertex = pEdgeToSqueeze.GetOtherVertex(pSurvivingVertex);
			IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
			pEdgeToSqueeze.GetEdgeuses(edgeuses);
			pEdgeToSqueeze.Notify(IwNotifyOperation.PreEditNotification, null, null);
			for (int i = 0; i < edgeuses.Size; i++)
			{
				bool cwIsSelf = false;
				bool ccwIsSelf = false;
				IwEdgeuse iwEdgeuse = edgeuses[i];
				// The UV trim curve is dropped from every use of the edge before the rings change.
				if (iwEdgeuse.m_pUVTrimCurve != null)
				{
					iwEdgeuse.m_pUVTrimCurve = null;
				}
				iwEdgeuse.Face.Notify(IwNotifyOperation.PreEditNotification, null, null);
				IwEdgeuse cWEdgeuse;
				// cwIsSelf means the clockwise neighbour is also this edge, and ccwIsSelf the
				// counter-clockwise one. When both hold, the loop consists only of this edge.
				IwEdgeuse cwNeighbour = cWEdgeuse = iwEdgeuse.CWEdgeuse;
				if (cWEdgeuse.Edge == pEdgeToSqueeze)
				{
					cwIsSelf = true;
					cwNeighbour = cwNeighbour.CWEdgeuse;
					if (cwNeighbour.Edge == pEdgeToSqueeze)
					{
						ccwIsSelf = true;
					}
				}
				IwEdgeuse ccwNeighbour = cWEdgeuse = iwEdgeuse.CCWEdgeuse;
				if (cWEdgeuse.Edge == pEdgeToSqueeze)
				{
					ccwIsSelf = true;
					ccwNeighbour = ccwNeighbour.CCWEdgeuse;
					if (ccwNeighbour.Edge == pEdgeToSqueeze)
					{
						cwIsSelf = true;
					}
				}
				// A loopuse whose child is this edgeuse is pointed at the clockwise neighbour, so
				// it never references a removed edgeuse.
				if (iwEdgeuse.Loopuse.m_pChild == iwEdgeuse)
				{
					iwEdgeuse.Loopuse.m_pChild = cwNeighbour;
				}
				// When the loop is made only of this edge, a new vertexuse on the surviving vertex
				// becomes the loopuse's child. This is done only for even-indexed edgeuses.
				if (cwIsSelf && ccwIsSelf && i % 2 == 0)
				{
					IwVertexuse iwVertexuse = new IwVertexuse();
					pSurvivingVertex.PreInsert(iwVertexuse);
					iwVertexuse.m_pOwner = iwEdgeuse.Loopuse;
					iwVertexuse.m_eTopologyType = IwTopologyType.IwLoopuse;
					iwEdgeuse.Loopuse.m_pChild = iwVertexuse;
					iwEdgeuse.Loopuse.m_eChildType = IwTopologyType.IwVertexuse;
				}
				// The neighbours are linked to each other, past this edgeuse, closing the ring
				// without it.
				cwNeighbour.m_pCCW = ccwNeighbour;
				ccwNeighbour.m_pCW = cwNeighbour;
			}
			// Removal waits until every use is relinked, because the relinking reads neighbours
			// that can be other uses of this same edge.
			for (int j = 0; j < edgeuses.Size; j++)
			{
				IwEdgeuse edgeuseToRemove = edgeuses[j];
				IwVertexuse vertexuse = edgeuseToRemove.Vertexuse;
				pEdgeToSqueeze.Remove(edgeuseToRemove);
				vertexuse.Vertex.Remove(vertexuse);
				edgeuseToRemove.Dispose();
				vertexuse.Dispose();
			}
			// Vertexuses still on the dying vertex, which belong to other edges, are moved to the
			// surviving vertex before it is disposed.
			IwTArray<IwVertexuse> dyingVertexuses = new IwTArray<IwVertexuse>();
			dyingVertex.GetVertexuses(dyingVertexuses);
			for (int k = 0; k < dyingVertexuses.Size; k++)
			{
				IwVertexuse movedVertexuse = dyingVertexuses[k];
				dyingVertex.Remove(movedVertexuse);
				pSurvivingVertex.PostInsert(movedVertexuse);
			}
			dyingVertex.Dispose();
			// The edge curve is recorded only when a deleted-curves list exists.
			if (this.m_pDeletedCurves != null)
			{
				this.m_pDeletedCurves.Add(pEdgeToSqueeze.Curve);
			}
			pEdgeToSqueeze.Dispose();
		}
	}
}
