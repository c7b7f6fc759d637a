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
			// Faces whose UV domain reaches past the surface's natural domain are clamped back to
			// it, so the closure tests and seam splits below work on the surface's own parameter
			// range.
			if (!iwFace.UVDomain.IsContainedBy(iwExtent2d))
			{
				IwAssert.Message(A.ac.ij(35742));
				iwFace.UVDomain = iwExtent2d;
			}
			double tolerance = iwFace.Tolerance;
			// num counts closed directions stored in array, at most two; array holds the order in
			// which the seams are split later.
			int num = 0;
			IwSrfParamType[] array = new IwSrfParamType[2];
			bool flag = false;
			if (pSurface.IsClosed(iwExtent2d, IwSrfParamType.UDirection, new double?(tolerance)))
			{
				array[num++] = IwSrfParamType.UDirection;
				flag = true;
			}
			bool flag2 = false;
			if (pSurface.IsClosed(iwExtent2d, IwSrfParamType.VDirection, new double?(tolerance)))
			{
				array[num++] = IwSrfParamType.VDirection;
				flag2 = true;
			}
			// num2 counts singular corners at the domain minimum and maximum, so it is at most 2
			// here.
			int num2 = 0;
			IwSrfParamType uordinal;
			if (pSurface.IsSingularity(pSurface.NaturalUVDomain.Min, out uordinal))
			{
				num2++;
			}
			if (pSurface.IsSingularity(pSurface.NaturalUVDomain.Max, out uordinal))
			{
				num2++;
			}
			// An open surface is split only if the B-spline repair turns out to close it;
			// otherwise there is nothing to do and the result is Success.
			if (num == 0)
			{
				bool flag3 = false;
				IwSrfParamType iwSrfParamType;
				IwBSplineSurface iwBSplineSurface = pSurface as IwBSplineSurface;
				if (bFixClosedSurfaceGeometry && iwBSplineSurface != null)
				{
					if (iwBSplineSurface.FixInaccurateClosedSurface(tolerance, out flag3, out iwSrfParamType) != IwStatus.Success)
					{
						return IwStatus.Error;
					}
					// The repair can change the knot range, so the face's UV domain is re-read
					// from the surface before anything uses it.
					iwExtent2d = pSurface.NaturalUVDomain;
					iwFace.UVDomain = iwExtent2d;
					if (flag3)
					{
						array[num++] = iwSrfParamType;
						iwFace.Notify(IwNotifyOperation.PreEditNotification, null, null);
					}
				}
				if (!flag3)
				{
					return IwStatus.Success;
				}
			}
			IwTArray<IwLoop> iwTArray = new IwTArray<IwLoop>();
			// Composite faces skip the revolution re-alignment and go straight to the seam
			// splitting.
			if (!(iwFace is IwCFace))
			{
				iwFace.GetLoops(iwTArray);
				IwBSSurfOfRevolution iwBSSurfOfRevolution = pSurface as IwBSSurfOfRevolution;
				if (iwBSSurfOfRevolution != null)
				{
					// With swapped parameters, U and V closure mean the opposite directions in the
					// STEP domain, so the flags are exchanged to match.
					if (iwBSSurfOfRevolution.SwapUVFlag)
					{
						bool flag4 = flag;
						flag = flag2;
						flag2 = flag4;
					}
					IwExtent2d sTEPUVDomain = iwBSSurfOfRevolution.STEPUVDomain;
					IwPeriodicUVDomain iwPeriodicUVDomain = new IwPeriodicUVDomain(sTEPUVDomain);
					if (flag)
					{
						iwPeriodicUVDomain.SetPeriodicU(true, sTEPUVDomain.DiagonalVector.x);
					}
					if (flag2)
					{
						iwPeriodicUVDomain.SetPeriodicV(true, sTEPUVDomain.DiagonalVector.y);
					}
					iwPeriodicUVDomain.Init();
					IwTArray<IwCurve> iwTArray2 = new IwTArray<IwCurve>();
					IwTArray<int> iwTArray3 = new IwTArray<int>();
					iwFace.CreateOriented3DTrimBoundary(iwTArray3, iwTArray2);
					IwTArray<IwVector2d> iwTArray4 = new IwTArray<IwVector2d>();
					IwTArray<IwVector3d> iwTArray5 = new IwTArray<IwVector3d>();
					int num3 = 0;
					// Builds one continuous periodic parameter image of the trim boundary.
					// iwTArray3 holds the curve count of each loop, and num3 walks the flat curve
					// list.
					for (int i = 0; i < iwTArray3.Size; i++)
					{
						int num4 = iwTArray3[i];
						iwTArray4.ReSet();
						for (int j = 0; j < num4; j++)
						{
							IwCurve iwCurve = iwTArray2[num3++];
							iwCurve.Tessellate(iwCurve.NaturalInterval, 0.0, 20.0, 2, null, iwTArray5);
							foreach (IwVector3d current in iwTArray5)
							{
								IwVector2d item;
								IwLocationType iwLocationType;
								iwBSSurfOfRevolution.STEPInversion(sTEPUVDomain, current, iwFace.Tolerance, out item, out iwLocationType);
								iwTArray4.Add(item);
							}
						}
						if (i == 0)
						{
							iwPeriodicUVDomain.AddPointsContinuous(iwTArray4);
						}
						else
						{
							// Each later loop starts from the domain's midpoint, so its points are
							// unwrapped relative to a shared reference rather than wherever the
							// previous loop ended.
							iwTArray4.InsertAt(0, iwPeriodicUVDomain.EvaluateExtended(0.5, 0.5));
							iwPeriodicUVDomain.AddPointsContinuous(iwTArray4);
						}
					}
					IwVector2d min = iwPeriodicUVDomain.Min;
					IwVector2d max = iwPeriodicUVDomain.Max;
					// num3 is zero only when the face has no trim curves; that case is handled by
					// the copy-and-rebuild branch below.
					if (num3 > 0)
					{
						// If the whole used range lies before the STEP minimum, it is shifted one
						// period forward so the comparisons below use in-domain values.
						if (flag && min.x < sTEPUVDomain.Min.x && max.x <= sTEPUVDomain.Min.x)
						{
							min.x += iwPeriodicUVDomain.UPeriod;
							max.x += iwPeriodicUVDomain.UPeriod;
						}
						if (flag2 && min.y < sTEPUVDomain.Min.y && max.y <= sTEPUVDomain.Min.y)
						{
							min.y += iwPeriodicUVDomain.VPeriod;
							max.y += iwPeriodicUVDomain.VPeriod;
						}
						bool flag5 = false;
						// The rotation happens only when the used U range leaves a gap of more
						// than 10% of the full period. For example, with a 360 period and a used
						// span of 300, the gap is 60, half of it is 30, and the seam moves to
						// max+30, the middle of the unused gap.
						if (flag && (max.x - min.x) < sTEPUVDomain.DiagonalVector.x - sTEPUVDomain.DiagonalVector.x * 0.1)
						{
							flag5 = true;
							double num5 = max.x - min.x;
							double num6 = (sTEPUVDomain.DiagonalVector.x - num5) / 2.0;
							double num7 = max.x + num6;
							if (num7 > sTEPUVDomain.Max.x)
							{
								num7 -= iwPeriodicUVDomain.UPeriod;
							}
							IwAxis2Placement position = iwBSSurfOfRevolution.Position;
							IwAxis2Placement iwAxis2Placement = new IwAxis2Placement(false);
							IwVector3d matrixColumn = position.ZAxis;
							if (iwBSSurfOfRevolution.InsideOutFlag)
							{
								matrixColumn = -matrixColumn;
							}
							// The angle passed is num7, a U parameter, so this assumes U is
							// measured in degrees.
							iwAxis2Placement.RotateAboutAxisAtPointDegrees(num7, position.Origin, matrixColumn);
							pSurface.Transform(iwAxis2Placement, null);
							iwExtent2d = pSurface.NaturalUVDomain;
							iwFace.UVDomain = iwExtent2d;
							// Once rotated, a surface closed only in U with no singularity keeps
							// its seam in the unused gap and needs no split.
							if (!flag2 && !(iwBSSurfOfRevolution is IwBSSphere) && num2 == 0)
							{
								return IwStatus.Success;
							}
						}
						// For a sphere with two singular poles whose U seam was not moved, the
						// surface is tipped by 90 degrees about Y. The sign depends on which half
						// of V the boundary lies in.
						if (flag && !flag5 && iwBSSurfOfRevolution is IwBSSphere && num2 == 2)
						{
							IwAxis2Placement position2 = iwBSSurfOfRevolution.Position;
							IwAxis2Placement iwAxis2Placement2 = new IwAxis2Placement(false);
							IwVector3d matrixColumn2 = position2.YAxis;
							if (iwBSSurfOfRevolution.InsideOutFlag)
							{
								matrixColumn2 = -matrixColumn2;
							}
							double num8 = -90.0;
							if (min.y > sTEPUVDomain.Evaluate(0.5, 0.5).y)
							{
								num8 = 90.0;
							}
							iwAxis2Placement2.RotateAboutAxisAtPointDegrees(num8, position2.Origin, matrixColumn2);
							pSurface.Transform(iwAxis2Placement2, null);
							iwExtent2d = pSurface.NaturalUVDomain;
							iwFace.UVDomain = iwExtent2d;
						}
						// V closure is handled by re-cutting the closed generating curve in the
						// middle of its unused gap. This uses the same 10% and half-gap rule as U.
						if (flag2)
						{
							double num9 = max.y - min.y;
							if (num9 < sTEPUVDomain.DiagonalVector.y - sTEPUVDomain.DiagonalVector.y * 0.1)
							{
								double num10 = (sTEPUVDomain.DiagonalVector.y - num9) / 2.0;
								double num11 = max.y + num10;
								if (num11 > sTEPUVDomain.Max.y)
								{
									num11 -= iwPeriodicUVDomain.VPeriod;
								}
								IwCurve genCurve = iwBSSurfOfRevolution.GetGenCurve();
								IwBSplineCurve iwBSplineCurve = genCurve as IwBSplineCurve;
								if (iwBSplineCurve != null)
								{
									IwCurve iwCurve2;
									iwBSplineCurve.CreateBySplitAndJoinClosed(num11, out iwCurve2);
									if (iwCurve2 != null)
									{
										// The re-cut curve keeps the old parameter interval so
										// that existing V values stay valid.
										iwCurve2.EditParameterization(genCurve.NaturalInterval);
										iwBSSurfOfRevolution.SetGenCurve(iwCurve2);
										iwBSSurfOfRevolution.MakeNurb();
										iwBSSurfOfRevolution.Notify(IwNotifyOperation.PreEditNotification, null, null);
										iwExtent2d = iwBSSurfOfRevolution.NaturalUVDomain;
										iwFace.UVDomain = iwExtent2d;
										if ((flag5 || !flag) && num2 == 0)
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
						IwSurface pResultSurface;
						pSurface.Copy(out pResultSurface);
						iwExtent2d = pResultSurface.NaturalUVDomain;
						IwTArray<IwFace> iwTArray6 = new IwTArray<IwFace>();
						iwTArray6.Add(iwFace);
						DeleteFacesAndSurroundingWireEdgesVertices(iwTArray6, false, true);
						IwFace item2;
						CreateFaceFromSurface(pResultSurface, iwExtent2d, out item2);
						rpNewFaces.Add(item2);
						return IwStatus.Success;
					}
				}
			}
			IwSurface iwSurface;
			// The untouched copy is passed to the seam merge and to classification as a reference.
			pSurface.Copy(out iwSurface);
			iwExtent2d = pSurface.NaturalUVDomain;
			bool flag6 = false;
			if (num == 2)
			{
				flag6 = true;
				IwCurve pCurve3 = null;
				// When closed in both directions, the U seam is classified against the face. If it
				// lies fully inside the face's open domain, V is split first instead.
				pSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, iwExtent2d.Min.x, tolerance, out pCurve3);
				IwCurveClass iwCurveClass = new IwCurveClass(pCurve3, pCurve3.NaturalInterval, null, tolerance);
				iwFace.CurveOnClassify(false, iwCurveClass, true, iwSurface);
				if (iwCurveClass.Size == 1 && iwCurveClass[0].StartPointClass.PointClass == IwPointClassType.Face && iwCurveClass[0].EndPointClass.PointClass == IwPointClassType.Face)
				{
					array[0] = IwSrfParamType.VDirection;
					array[1] = IwSrfParamType.UDirection;
				}
			}
			// Pass 0 splits at the seams. Pass 1 is optional and splits the middle of closed
			// surfaces.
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
				for (int l = 0; l < num; l++)
				{
					IwSrfParamType uordinal2 = array[l];
					IwTArray<IwFace> iwTArray7 = new IwTArray<IwFace>();
					IwTArray<IwEdge> iwTArray8 = new IwTArray<IwEdge>();
					// Only the first seam of the first pass may keep the caller's orientation
					// setting. Note that the following if-else always overrides it.
					if (k > 0 || l > 0)
					{
						bFixFaceOrientation = false;
					}
					if (num == 2 && l == 0)
					{
						bFixFaceOrientation = false;
					}
					else
					{
						bFixFaceOrientation = true;
					}
					if (this.MergeSeamCurveOnSurface(pSurface, uordinal2, bFixVClosedDiagonal, iwTArray7, iwTArray8, flag6, bFixFaceOrientation, iwSurface) != IwStatus.Success)
					{
						return IwStatus.Error;
					}
					// After a seam split, any face where the new edge lies on an inner loop has
					// that loop made the outer loop. The loop is reinserted first with
					// SameOrientation, and every other loop follows with OppositeOrientation.
					if (!bFixVClosedDiagonal)
					{
						for (int m = 0; m < iwTArray8.Size; m++)
						{
							IwEdge iwEdge = iwTArray8[m];
							IwTArray<IwEdgeuse> iwTArray9 = new IwTArray<IwEdgeuse>();
							iwEdge.GetEdgeuses(iwTArray9);
							for (int n = 0; n < iwTArray9.Size; n++)
							{
								IwLoop loop = iwTArray9[n].Loopuse.Loop;
								if (!loop.IsOuterLoop())
								{
									IwFace face = loop.Face;
									IwTArray<IwLoop> iwTArray10 = new IwTArray<IwLoop>();
									face.GetLoops(iwTArray10);
									for (int num12 = 0; num12 < iwTArray10.Size; num12++)
									{
										IwLoop iwLoop = iwTArray10[num12];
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
									for (int num13 = 0; num13 < iwTArray10.Size; num13++)
									{
										IwLoop iwLoop2 = iwTArray10[num13];
										if (iwLoop2 != loop)
										{
											face.InsertLoop(iwLoop2, false);
										}
									}
								}
							}
						}
					}
					int num14 = rpNewFaces.Append(iwTArray7);
				}
			}
			return IwStatus.Success;
		}
		public void SplitAtSeams(bool bAlsoSplitAtMiddleOfClosedSurfaces, IwTArray<IwFace> rpNewFaces, bool bFixClosedSurfaceGeometry = false, bool bFixFaceOrientation = false)
		{
			rpNewFaces.ReSet();
			IDMappersGenerateUniqueIDs();
			IwTArray<IwSurface> iwTArray = new IwTArray<IwSurface>();
			this.GetSurfaces(iwTArray);
			// Editing and composite mode are forced on for the split and restored in finally, even
			// if an exception is thrown.
			bool editingEnabled = EditingEnabled;
			this.EditingEnabled = true;
			bool makeComposites = this.MakeComposites;
			this.MakeComposites = true;
			try
			{
				IwTArray<IwFace> iwTArray2 = new IwTArray<IwFace>();
				for (int i = 0; i < iwTArray.Size; i++)
				{
					IwSurface iwSurface = iwTArray[i];
					object surfaceOwner = iwSurface.SurfaceOwner;
					// iwTArray2 is cleared for each surface, so only that surface's new faces are
					// appended.
					iwTArray2.ReSet();
					if (this.SplitSurfaceAtSeam(iwSurface, bAlsoSplitAtMiddleOfClosedSurfaces, iwTArray2, bFixClosedSurfaceGeometry, bFixFaceOrientation) == IwStatus.Success)
					{
                        int num;
					    num = rpNewFaces.Append(iwTArray2);
					}
				}
			}
			finally
			{
				EditingEnabled = editingEnabled;
				this.MakeComposites = makeComposites;
			}
		}
		/// <summary>
		/// Collapses a non-wire edge with two distinct vertices into pSurvivingVertex. Adjacent
		/// edge uses are relinked around it, and the other vertex's uses are moved onto the
		/// survivor.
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
			IwVertex otherVertex2 = pEdgeToSqueeze.GetOtherVertex(pSurvivingVertex);
			IwTArray<IwEdgeuse> iwTArray = new IwTArray<IwEdgeuse>();
			pEdgeToSqueeze.GetEdgeuses(iwTArray);
			pEdgeToSqueeze.Notify(IwNotifyOperation.PreEditNotification, null, null);
			for (int i = 0; i < iwTArray.Size; i++)
			{
				bool flag = false;
				bool flag2 = false;
				IwEdgeuse iwEdgeuse = iwTArray[i];
				if (iwEdgeuse.m_pUVTrimCurve != null)
				{
					iwEdgeuse.m_pUVTrimCurve = null;
				}
				iwEdgeuse.Face.Notify(IwNotifyOperation.PreEditNotification, null, null);
				IwEdgeuse cWEdgeuse;
				// flag means the clockwise neighbour is also this edge, and flag2 the
				// counter-clockwise one. When both hold, the loop consists only of this edge.
				IwEdgeuse iwEdgeuse2 = cWEdgeuse = iwEdgeuse.CWEdgeuse;
				if (cWEdgeuse.Edge == pEdgeToSqueeze)
				{
					flag = true;
					iwEdgeuse2 = iwEdgeuse2.CWEdgeuse;
					if (iwEdgeuse2.Edge == pEdgeToSqueeze)
					{
						flag2 = true;
					}
				}
				IwEdgeuse iwEdgeuse3 = cWEdgeuse = iwEdgeuse.CCWEdgeuse;
				if (cWEdgeuse.Edge == pEdgeToSqueeze)
				{
					flag2 = true;
					iwEdgeuse3 = iwEdgeuse3.CCWEdgeuse;
					if (iwEdgeuse3.Edge == pEdgeToSqueeze)
					{
						flag = true;
					}
				}
				if (iwEdgeuse.Loopuse.m_pChild == iwEdgeuse)
				{
					iwEdgeuse.Loopuse.m_pChild = iwEdgeuse2;
				}
				// A loop made only of this edge would be left empty. On every second edge use, a
				// vertex use on the survivor is made the loop's first use. This assumes the uses
				// come in pairs.
				if (flag && flag2 && i % 2 == 0)
				{
					IwVertexuse iwVertexuse = new IwVertexuse();
					pSurvivingVertex.PreInsert(iwVertexuse);
					iwVertexuse.m_pOwner = iwEdgeuse.Loopuse;
					iwVertexuse.m_eTopologyType = IwTopologyType.IwLoopuse;
					iwEdgeuse.Loopuse.m_pChild = iwVertexuse;
					iwEdgeuse.Loopuse.m_eChildType = IwTopologyType.IwVertexuse;
				}
				iwEdgeuse2.m_pCCW = iwEdgeuse3;
				iwEdgeuse3.m_pCW = iwEdgeuse2;
			}
			// Edge uses and their vertex uses are removed only after all relinking is done,
			// because the walk above reads neighbouring uses.
			for (int j = 0; j < iwTArray.Size; j++)
			{
				IwEdgeuse iwEdgeuse4 = iwTArray[j];
				IwVertexuse vertexuse = iwEdgeuse4.Vertexuse;
				pEdgeToSqueeze.Remove(iwEdgeuse4);
				vertexuse.Vertex.Remove(vertexuse);
				iwEdgeuse4.Dispose();
				vertexuse.Dispose();
			}
			IwTArray<IwVertexuse> iwTArray2 = new IwTArray<IwVertexuse>();
			otherVertex2.GetVertexuses(iwTArray2);
			for (int k = 0; k < iwTArray2.Size; k++)
			{
				IwVertexuse iwVertexuse2 = iwTArray2[k];
				otherVertex2.Remove(iwVertexuse2);
				pSurvivingVertex.PostInsert(iwVertexuse2);
			}
			otherVertex2.Dispose();
			if (this.m_pDeletedCurves != null)
			{
				this.m_pDeletedCurves.Add(pEdgeToSqueeze.Curve);
			}
			pEdgeToSqueeze.Dispose();
		}
	}
}
