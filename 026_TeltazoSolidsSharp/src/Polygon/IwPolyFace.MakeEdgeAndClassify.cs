using System;
using System.Drawing;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.BrepOperations;
using System.Runtime;
using System.Runtime.CompilerServices;

namespace Teltazo.SolidsSharp.Polygon
{
	#region IwPolyFace
	public partial class IwPolyFace : IwListOwner, ITreeObject, IDisposable, IIdentifiable
	{
		/// <summary>
		/// Lines the seg on classify.
		/// </summary>
		/// <param name="bDoPointClassify">if set to <c>true</c> [b do point classify].</param>
		/// <param name="rClass">The class.</param>
		public void LineSegOnClassify(bool bDoPointClassify, IwLineSegClass rClass)
		{
			// The working arrays are cached on the face and only allocated on first use; the
			// finally block empties them so the next call starts with no stale entries.
			if (s_workEdges7 == null)
			{
				s_workEdges7 = new IwTArray<IwPolyEdge>();
			}

			if (s_workFaces == null)
			{
				s_workFaces = new IwTArray<IwPolyFace>();
			}

			if (s_workDoubles1 == null)
			{
				s_workDoubles1 = new IwTArray<double>();
			}

			if (s_workDoubles2 == null)
			{
				s_workDoubles2 = new IwTArray<double>();
			}

			if (s_workDoubles3 == null)
			{
				s_workDoubles3 = new IwTArray<double>();
			}

			IwTArray<IwPolyEdge> ilist = s_workEdges7;
			IwTArray<IwPolyFace> list = s_workFaces;
			IwTArray<double> p0s = s_workDoubles1;
			IwTArray<double> p1s = s_workDoubles2;
			IwTArray<double> btols = s_workDoubles3;

			// Vertices are classified before edges so that the edge pass can skip single hits that
			// land on a vertex already recorded as OnVertex.
			try
			{
				IwVector3d start = new IwVector3d();
				IwVector3d dir = new IwVector3d();
				rClass.GetLineSeg(out start, out dir);

				IwVector3d plineEnd = start + dir;

				IwExtent3d lineBbox = new IwExtent3d(start);
				lineBbox.AddPoint3d(plineEnd);

				IwExtent3d testBbox = new IwExtent3d();

				// UserIndex1 is reset to 0 for every edge in this pass, so the flags set here only
				// reflect the current segment.
				GetPolyEdges(ilist);
				int i;
				int size = ilist.Size;
				for (i = 0; i < size; ++i)
				{
					IwPolyEdge pPolyEdge = ilist[i];
					pPolyEdge.UserIndex1 = 0;
					IwPolyVertex pStartVertex = pPolyEdge.StartVertex;
					IwVector3d pt = pStartVertex.Point;
					double tol = pStartVertex.Tolerance + rClass.Tolerance;

					// A box around the vertex, grown by the vertex tolerance plus the classifier
					// tolerance, rejects far vertices before the exact point-to-segment distance
					// is computed.
					testBbox.SetMinMax(pt, pt);
					testBbox.ExpandAbsolute(tol);

					if (lineBbox.AreDisjoint(testBbox))
					{
						continue;
					}

					double localDevation, localParam;
					IwGeometryUtilities.SegmentPointDistance(start, plineEnd, pt, out localDevation,
															 out localParam);

					// A vertex within tolerance is recorded once, at its segment parameter. Both
					// the edge starting at it and its CW neighbour are flagged, so neither edge
					// reports the same point again as OnEdge.
					if (localDevation < tol)
					{
						pPolyEdge.UserIndex1 = 1;
						pPolyEdge.CWPolyEdge.UserIndex1 = 1;

						IwPolyPointClass pClass = new IwPolyPointClass();
						pClass.PointClass = IwPolyPointClassType.OnVertex;
						pClass.ObjectUsed = pStartVertex;
						pClass.Deviation = localDevation;
						rClass.InsertPointClass(pClass, localParam, false, out _);
					}

				}

				int j;
				for (j = 0; j < size; ++j)
				{
					IwPolyEdge pPolyEdge = ilist[j];

					// Edge tolerance plus classifier tolerance, used both for the box test and the
					// intersection.
					double tol = pPolyEdge.Tolerance + rClass.Tolerance;

					testBbox.SetMinMax(pPolyEdge.StartPoint, pPolyEdge.StartPoint);
					testBbox.AddPoint3d(pPolyEdge.EndPoint);
					testBbox.ExpandAbsolute(tol);

					if (testBbox.AreDisjoint(lineBbox))
					{
						continue;
					}

					// IntersectSegment fills parallel arrays. p0s holds edge parameters, p1s holds
					// segment parameters, and btols holds the deviations at those points. A size
					// of 2 means the segment overlaps the edge along a span.
					pPolyEdge.IntersectSegment(start, plineEnd, tol, p0s, p1s, btols);

					int xSize = p0s.Size;

					if (xSize == 0)
					{
						continue;
					}

					if (xSize == 1)
					{
						// A single hit on a flagged edge is taken to be the vertex already
						// recorded in the first pass.
						if (pPolyEdge.UserIndex1 == 1)
						{
							continue;
						}

						IwPolyPointClass pClass = new IwPolyPointClass();
						pClass.PointClass = IwPolyPointClassType.OnEdge;
						pClass.ObjectUsed = pPolyEdge;
						pClass.TParam = p0s[0];
						pClass.Deviation = btols[0];
						rClass.InsertPointClass(pClass, p1s[0], false, out _);
						continue;
					}

					int mid = 0;

					// The interval must run in increasing segment parameter. mid remembers which
					// original entry became the start, so the edge parameter and deviation stay
					// with their own end after the swap.
					if (p1s[0] > p1s[1])
					{
						mid = 1;

						double temp = p1s[0];
						p1s[0] = p1s[1];
						p1s[1] = temp;
					}

					IwLineSegInterval segInterval = new IwLineSegInterval(new IwExtent1d(p1s[0], p1s[1]));

					segInterval.m_vStart.PointClass = IwPolyPointClassType.OnEdge;
					segInterval.m_vStart.ObjectUsed = pPolyEdge;
					segInterval.m_vStart.Deviation = btols[mid];
					segInterval.m_vStart.TParam = p0s[mid];

					segInterval.m_vMid.PointClass = IwPolyPointClassType.OnEdge;
					segInterval.m_vMid.ObjectUsed = pPolyEdge;
					// The midpoint edge parameter is the average of both ends and does not depend
					// on the order.
					segInterval.m_vMid.TParam = (p0s[0] + p0s[1]) / 2;
					segInterval.m_vMid.Deviation = 0;

					segInterval.m_vEnd.PointClass = IwPolyPointClassType.OnEdge;
					segInterval.m_vEnd.ObjectUsed = pPolyEdge;
					segInterval.m_vEnd.Deviation = btols[1 - mid];
					segInterval.m_vEnd.TParam = p0s[1 - mid];
					IwVector3d edgePt = new IwVector3d();
					IwVector3d edgeBincd = pPolyEdge.ComputeBinormal();
					// The binormal is only unitized when it is not degenerate. A near-zero
					// binormal gives a dot product near 0, which passes the side test below.
					if(edgeBincd.LengthSquared() > 1e-24)
					{
						edgeBincd.Unitize();
					}
					pPolyEdge.EvaluatePoint((p0s[0] + p0s[1]) / 2, out edgePt);
					double midparam = (p1s[0] + p1s[1]) / 2;
					// The offset from the edge midpoint to the segment midpoint. Its sign along
					// the edge binormal tells which side of the edge the overlap lies on.
					IwVector3d intersectedPt = start + midparam * dir - edgePt;

					bool chkidIT = false;
					// When the two edge parameters differ by 1, the overlap spans the whole edge
					// and the side test is skipped. For example, p0s = {0, 1} gives |1 - 0| - 1 =
					// 0.
					if(System.Math.Abs(System.Math.Abs(p0s[1] - p0s[0]) - 1) < 1e-12)
					{
						chkidIT = true;
					}

					// The side threshold is tol/10000, so an offset of tiny negative size still
					// counts as on the edge. For example, with tol = 1e-3 the offset must be
					// greater than -1e-7.
					if (chkidIT || intersectedPt.Dot(edgeBincd) > -tol/10000)
					{
						rClass.InsertLineSegInterval(segInterval);
						continue;
						
					}

					// When the overlap is on the other side, only an end whose deviation is
					// essentially zero (below tol/10000) is kept, as a point. End 0 takes priority
					// over end 1.
					if (btols[0] < (tol)/10000)
					{
						IwPolyPointClass pClass = new IwPolyPointClass();
						pClass.PointClass = IwPolyPointClassType.OnEdge;
						pClass.ObjectUsed = pPolyEdge;
						pClass.TParam = p0s[0];
						pClass.Deviation = btols[0];
						rClass.InsertPointClass(pClass, p1s[mid], false, out _);
					}
					else if(btols[1] < (tol)/10000)
					{
						IwPolyPointClass pClass = new IwPolyPointClass();
						pClass.PointClass = IwPolyPointClassType.OnEdge;
						pClass.ObjectUsed = pPolyEdge;
						pClass.TParam = p0s[1];
						pClass.Deviation = btols[1];
						rClass.InsertPointClass(pClass, p1s[1 - mid], false, out _);
					}
					
				}

				UInt32 i0 = 0;

				// rClass.Size is read on each pass. ClassifyFaceInterval is given the index, so
				// intervals it may add are also visited.
				while (i0 < rClass.Size)
				{
					IwLineSegInterval rInterval = rClass[(int)i0];

					// Without point classification, only intervals with at least one classified
					// end are worked on here. Any interval whose midpoint is already classified is
					// left as it is.
					if (bDoPointClassify || rInterval.m_vStart.PointClass != IwPolyPointClassType.Unclassified ||
						rInterval.m_vEnd.PointClass != IwPolyPointClassType.Unclassified)
					{

						if (rInterval.m_vMid.PointClass == IwPolyPointClassType.Unclassified)
						{
							// The interval is classified against every face of the composite, not
							// just this face.
							GetFacesOfComposite(list);

							int j0 = 0;
							while (j0 < list.Size)
							{
								rClass.ClassifyFaceInterval((int)i0, bDoPointClassify, list[j0], null);
								j0 = j0 + 1;
							}
						}
					}

					i0 = i0 + 1;
				}


			}

			finally
			{
				ilist.ReSet();
				list.ReSet();
				p0s.ReSet();
				p1s.ReSet();
				btols.ReSet();
			}
		}
		/// <summary>
		/// MakeEdgeToSingleVertexLoop
		/// <param name="pStartVertexEdge">"Vertex"</param>
		/// <param name="pSingleVertexL">"The Single Vertex L"</param>
		/// <param name="rpNewEdge">"The Result P New Edge"</param>
		/// </summary>
		public void MakeEdgeToSingleVertexLoop(IwPolyEdge pStartVertexEdge, 
			IwPolyVertex pSingleVertexL, out IwPolyEdge rpNewEdge)
		{
			rpNewEdge = null;
			// The new edge starts at the start vertex of the sector edge and is inserted after
			// that edge's CW neighbour in its loop.
			IwPolyVertex rStartVertex = pStartVertexEdge.StartVertex;
			// A single-vertex loop holds exactly one edge, which is asserted here. That edge is
			// reused as the return leg from the isolated vertex.
			IwPolyEdge pSingleVertexEdge = pSingleVertexL.FirstPolyEdge;
			IwAssert.NotNull(pSingleVertexEdge);

			double dTolerance = pSingleVertexEdge.Tolerance;

			//Step 1: Remove the Single Vertex Loop from the List Owner.
			IwPolyLoop pSingleVertexLoop = pSingleVertexEdge.PolyLoop;
			// The lone edge is taken out of its own loop before it is inserted into this face's
			// loop. Otherwise it would belong to two loops.
			pSingleVertexLoop.Remove(pSingleVertexEdge);

			//Create and insert the new edge.
			IwPolyEdge rNewEdge = IwPolyEdge.Recycle(pSingleVertexEdge.Tolerance);

			rStartVertex.AddPolyEdge(rNewEdge);

			// Step 3: Connect up the new edge.
			rNewEdge.m_pNextRadialE = pSingleVertexEdge;
			rNewEdge.m_pLastRadialE = pSingleVertexEdge;
			pSingleVertexEdge.m_pNextRadialE = rNewEdge;
			pSingleVertexEdge.m_pLastRadialE = rNewEdge;

			// Step 4: Add the edge and coedge to the loop.
			IwVector3d pt2D = pSingleVertexL.Point - rStartVertex.Point;

			IwPolyEdge pCoedge = pStartVertexEdge.CWPolyEdge;
			IwPolyLoop pLoop = pCoedge.PolyLoop;
			// Order matters: the new edge goes in first, then the reused edge after it. This makes
			// the loop go out to the isolated vertex and back.
			pLoop.InsertAfter(rNewEdge, pCoedge);
			pLoop.InsertAfter(pSingleVertexEdge, rNewEdge);

			// Step 5: Dispose the single vertex loop.
			pSingleVertexLoop.Dispose();

			//Now we have the new edge that has been created. Notify the Edge About it.
			rNewEdge.Notify(IwNotifyOperation.ConstructionNotification, null, null);

            // Return the edge that leaves the isolated vertex (the reused return leg); callers
            // rely on it starting at pSingleVertexL.
            rpNewEdge = pSingleVertexEdge;
        }
		/// <summary>
		/// MakeEdgeToSingleVertexLoop
		/// <param name="pLoopVert">"Vertex"</param>
		/// <param name="pSingleVertexL">"The Single Vertex L"</param>
		/// <param name="bAllowNoSector">"Bool"</param>
		/// <param name="rpNewEdge">"The Result P New Edge"</param>
		/// </summary>
		public void MakeEdgeToSingleVertexLoop(IwPolyVertex pLoopVert, 
			IwPolyVertex pSingleVertexL,bool bAllowNoSector, out IwPolyEdge rpNewEdge)
		{
            rpNewEdge = null;

            IwPolyEdge pSVLEdge = pSingleVertexL.FirstPolyEdge;
            IwAssert.NotNull(pSVLEdge);

            //Step 1: Establish a 2-D Projection.
            IwVector3d pt2D = pSingleVertexL.Point - pLoopVert.Point;

            // Step 2: FindVertexSector
            IwPolyEdge pSectorEdge;
            // The sector is the wedge at pLoopVert that contains the direction to the isolated
            // vertex.
            FindVertexSector(pLoopVert, pt2D, true, out pSectorEdge);

			// No sector found: the call returns with a null edge unless bAllowNoSector is set. In
			// that case any edge of this face that starts at pLoopVert, other than the
			// single-vertex edge, is used.
			if (pSectorEdge == null)
			{
				if (!bAllowNoSector)
				{
					return;
				}

				IwTArray<IwPolyEdge> rSEList = new IwTArray<IwPolyEdge>();
				pLoopVert.GetStartingPolyEdges(rSEList);

				for (int i = 0; i < rSEList.Size; i++)
				{
					IwPolyEdge rSETest = rSEList[i];

					if (rSETest == pSVLEdge)
					{
						continue;
					}

					if (rSETest.StartVertex != pLoopVert)
					{
						continue;
					}

					if (rSETest.PolyFace != this)
					{
						continue;
					}

					pSectorEdge = rSETest;
					break;
				}
			}

			IwAssert.NotNull(pSectorEdge);

			this.MakeEdgeToSingleVertexLoop(pSectorEdge, pSingleVertexL, out rpNewEdge);
		}  // MakeEdgeToSingleVertex



		/// <summary>
		/// Create an edge
		/// <param name="pStartVertexEdge">Starting vertex</param>
		/// <param name="pEndVertexEdge">Ending vertex</param>
		/// <param name="bIs2DPlanar">Is2DPlanar</param>
		/// <param name="rpNewEdge">resulting new edge</param>
		/// <param name="rpNewLoop">resulting new loop</param>
		/// <param name="rpNewFace">resulting new face</param>
		/// <param name="skipLoopCollection"></param>
		/// </summary>
		public void MakeManifoldEdge(IwPolyEdge pStartVertexEdge, 
			IwPolyEdge pEndVertexEdge, bool bIs2DPlanar, out IwPolyEdge rpNewEdge, out IwPolyLoop rpNewLoop, out IwPolyFace rpNewFace, bool skipLoopCollection = false)
		{
			MakeManifoldEdgeAdvanced(pStartVertexEdge.PolyBrep, pStartVertexEdge, pEndVertexEdge,
									  bIs2DPlanar, false,  false, out rpNewEdge,out rpNewLoop, out rpNewFace, skipLoopCollection);
		}

		/// <summary>
		/// Create an non manifold edge
		/// <param name="pStartVertexEdge">Starting vertex</param>
		/// <param name="pEndVertexEdge">Ending vertex</param>
		/// <param name="bIs2DPlanar">Is2DPlanar</param>
		/// <param name="rpNewEdge">resulting new edge</param>
		/// <param name="rpNewLoop">resulting new loop</param>
		/// <param name="rpNewFace">resulting new face</param>
		/// <param name="skipLoopCollection"></param>
		/// </summary>
		public void MakeNonManifoldEdge(IwPolyEdge pStartVertexEdge, 
			IwPolyEdge pEndVertexEdge, bool bIs2DPlanar, out IwPolyEdge rpNewEdge, out IwPolyLoop rpNewLoop, out IwPolyFace rpNewFace, bool skipLoopCollection = false)
		{
			//null check
			IwPolyFace rMateFace = Mate;
			// This face must already have a mate. The same edge is built on both sides of the
			// lamina.
			if (rMateFace == null)
			{
				IwAssert.Fails();
			}

			//laminas
			IwPolyEdge rEndLamina = pEndVertexEdge.CWPolyEdge.Mate;
			IwPolyEdge rStartLamina = pStartVertexEdge.CWPolyEdge.Mate;

			this.MakeManifoldEdgeAdvanced(
				pStartVertexEdge.PolyBrep,
				pStartVertexEdge,
				pEndVertexEdge,
				bIs2DPlanar,
				false,
				false,
				out rpNewEdge,
				out rpNewLoop,
				out rpNewFace,
				skipLoopCollection
							   );

			rMateFace.MakeManifoldEdgeAdvanced(
				pStartVertexEdge.PolyBrep, rEndLamina,
				rStartLamina, bIs2DPlanar, false, false, out IwPolyEdge pNewEdge,
				out IwPolyLoop rNewLoop, out IwPolyFace rNewFace, skipLoopCollection
						  );

			// The mate links are set both ways for the faces, the new faces, the new edges and
			// their radials, so each side can reach the other.
			rMateFace.Mate = this;
			Mate = rMateFace;

			rpNewFace.Mate = rNewFace;
			rNewFace.Mate = rpNewFace;

			rpNewEdge.Mate = pNewEdge;
			pNewEdge.Mate = rpNewEdge;

			// After the split, the new edge's face on this side must be the mate of the new edge's
			// face on the other side.
			if (rpNewEdge.PolyFace.Mate != pNewEdge.PolyFace)
			{
				IwAssert.Fails();
			}

			rpNewEdge.Radial.Mate = pNewEdge.Radial;
			pNewEdge.Radial.Mate = rpNewEdge.Radial;
		}

		/// <summary>
		/// MakeManifoldEdgeAdvanced
		/// <param name="pPolyBrep">The Brep</param>
		/// <param name="pStartVertexEdge">StarVertexEdge</param>
		/// <param name="pEndVertexEdge">EndVertexEdge</param>
		/// <param name="bIs2DPlanar">Is2DPlanar</param>
		/// <param name="bSkipLoopNesting">SkipLoopNesting</param>
		/// <param name="bSkipNotification">SkipNotification</param>
		/// <param name="rpNewEdge">resulting new edge</param>
		/// <param name="rpNewLoop">resulting new loop</param>
		/// <param name="rpNewFace">resulting new face</param>
		/// <param name="skipLoopCollection"></param>
		/// </summary>
		public void MakeManifoldEdgeAdvanced(IwPolyBrep pPolyBrep, IwPolyEdge pStartVertexEdge, IwPolyEdge pEndVertexEdge, bool bIs2DPlanar, bool bSkipLoopNesting, bool bSkipNotification, out IwPolyEdge rpNewEdge, out IwPolyLoop rpNewLoop, out IwPolyFace rpNewFace, bool skipLoopCollection = false)
		{
            rpNewEdge = null;
			rpNewLoop = null;
			rpNewFace = null;

			// The same edge at both ends would make a zero-length edge.
			if (pStartVertexEdge == pEndVertexEdge)
			{
				IwAssert.Fails("Starting and Ending Poly Edges Cannot be the Same");
				return;
			}

			if (pPolyBrep == null)
			{
				throw new ArgumentNullException(); // We probably can't continue
			}

			if (pStartVertexEdge == null)
			{
				throw new ArgumentNullException(); // We probably can't continue
			}

			if (pEndVertexEdge == null)
			{
				throw new ArgumentNullException(); // We probably can't continue
			}

			// The face receives a pre-edit notification before any topology changes. The brep
			// receives one too unless notification is skipped.
			Notify(IwNotifyOperation.PreEditNotification, null, null);

			IwPolyLoop rpStartEdgeLoop = pStartVertexEdge.PolyLoop;

			if (!bSkipNotification)
			{
				pPolyBrep.Notify(IwNotifyOperation.PreEditNotification, null, null);
			}

			IwPolyLoop rpEndEdgeLoop = pEndVertexEdge.PolyLoop;

			IwPolyVertex rStartVertex = pStartVertexEdge.StartVertex;
			IwPolyVertex rEndVertex = pEndVertexEdge.StartVertex;

			IwPolyEdge pStartCW = pStartVertexEdge.CWPolyEdge;
			IwPolyEdge pEndCW = pEndVertexEdge.CWPolyEdge;

			// Create and insert the first new edge
			double dPlaneTol = Tolerance;

			// The new edge is made as two half edges, one per side. They are radial partners of
			// each other.
			IwPolyEdge pNewEdge0 = IwPolyEdge.Recycle(Tolerance);
			IwPolyEdge pNewEdge1 = IwPolyEdge.Recycle(Tolerance);


			// Step 2: Connect the New Edges.
			pNewEdge0.m_pNextRadialE = pNewEdge1;
			pNewEdge0.m_pLastRadialE = pNewEdge1;
			pNewEdge1.m_pNextRadialE = pNewEdge0;
			pNewEdge1.m_pLastRadialE = pNewEdge0;

			// Step 4: Add the edges to the loops.

			bool bAddToStartVertexEdge = rStartVertex.IsSingleVertexLoop();
			bool bAddToEndVertexEdge = rEndVertex.IsSingleVertexLoop();

			rpStartEdgeLoop.InsertAfter(pNewEdge0, pStartCW);
			rpEndEdgeLoop.InsertAfter(pNewEdge1, pEndCW);

			// If an end vertex was an isolated single-vertex loop, its placeholder edge is removed
			// and recycled. The two new half edges are then linked directly to each other at that
			// end. Otherwise they are linked in front of the existing vertex edge.
			if (bAddToStartVertexEdge)
			{
				// Remove startVertexEdge before adding to the new edge to avoid reverse access check.
				rStartVertex.RemovePolyEdge(pStartVertexEdge);                      // Remove it from vertex
                rpStartEdgeLoop.Remove(pStartVertexEdge);                           // Also remove it from the loop
                IwPolyEdge.Recycle(pStartVertexEdge);                               // Recycle the Old Vertex Edge.
                pNewEdge0.PreviousListNode = pNewEdge1;
				pNewEdge1.NextListNode = pNewEdge0;
			}
			else// Put this edge before the start vertex polyedge.
			{
				pNewEdge1.NextListNode = pStartVertexEdge;
				pStartVertexEdge.PreviousListNode = pNewEdge1;
			}

			if (bAddToEndVertexEdge)
			{
				// Remove endVertexEdge before adding to the new edge to avoid reverse access check.
				rEndVertex.RemovePolyEdge(pEndVertexEdge);                          // Remove it from vertex
                rpEndEdgeLoop.Remove(pEndVertexEdge);                               // Also remove it from the loop
                IwPolyEdge.Recycle(pEndVertexEdge);                                 // Recycle the Old Vertex Edge.
                pNewEdge0.NextListNode = pNewEdge1;
				pNewEdge1.PreviousListNode = pNewEdge0;
			}
			else
			{
				// Put this edge before the end vertex polyedge.
				pNewEdge0.NextListNode = pEndVertexEdge;
				pEndVertexEdge.PreviousListNode = pNewEdge0;
			}


			// Step 3: Obtain the Vertex Edges and add these.
			rStartVertex.AddPolyEdge(pNewEdge0);
			rEndVertex.AddPolyEdge(pNewEdge1);
            //Now we have the new edges that has been created. Notify the Edge About it.

            pNewEdge0.Notify(IwNotifyOperation.ConstructionNotification, null, null);
			pNewEdge1.Notify(IwNotifyOperation.ConstructionNotification, null, null);

			// With skipLoopCollection, only the edges are linked. No loops are split or merged and
			// no face is created, so rpNewLoop and rpNewFace stay null.
			if (skipLoopCollection)
			{
				rpNewEdge = pNewEdge0;
				return;
			}	

			// The same loop at both ends means the new edge splits it into two loops, which may
			// produce a new face. Different loops are joined into one.
			if (rpStartEdgeLoop == rpEndEdgeLoop)
			{
				rpNewEdge = pNewEdge0;
				// The loops are the same, then we have a split loop scenario.
				this.SplitLoopAtCoincidence(pNewEdge0, pNewEdge1, out rpNewLoop, out rpNewFace);

				if (rpNewFace != null)
				{
					if (pPolyBrep.FreezePersistentID)
					{
						rpNewFace.m_lPersistentID = this.m_lPersistentID;
					}
					else
					{
						rpNewFace.m_lPersistentID = pPolyBrep.GetNextPersistentID();
					}
				}
			}
			else
			{
				IwPolyLoop pActiveLoop = null;
				IwPolyLoop pLoopToRemove = null;

				// The two edge loops are not the same.
				if (rpStartEdgeLoop.m_eOrientation == IwOrientationType.OppositeOrientation || rpEndEdgeLoop.m_eOrientation == IwOrientationType.SameOrientation)
				{
					this.Remove(rpStartEdgeLoop);
					pLoopToRemove = rpStartEdgeLoop;
					pActiveLoop = rpEndEdgeLoop;
				}
				else
				{
					if (rpEndEdgeLoop.m_eOrientation == IwOrientationType.OppositeOrientation || rpStartEdgeLoop.m_eOrientation == IwOrientationType.SameOrientation)
					{
						this.Remove(rpEndEdgeLoop);
						pLoopToRemove = rpEndEdgeLoop;
						pActiveLoop = rpStartEdgeLoop;
					}
					else
					{
						this.Remove(rpEndEdgeLoop);
						pLoopToRemove = rpEndEdgeLoop;
						pActiveLoop = rpStartEdgeLoop;
					}
				}

				// UpdateList walks from the new edge and reassigns every reachable edge to the
				// surviving loop. Only after that is the other loop cleared and disposed.
				pActiveLoop.UpdateList(pNewEdge0, 0);
				rpNewEdge = pNewEdge0;

				pLoopToRemove.ClearList();
				pLoopToRemove.Dispose();
			}

			// For a non-planar result that is a non-degenerate triangle, a near-zero normal is
			// treated as a failure.
			if (!bIs2DPlanar)
			{
				if(IsTriangle())
				{
					if (!IsDegenerate(true))
					{
						IwVector3d dummyNormal = new IwVector3d();
						GetNormal(true, false, out dummyNormal);
												
						if(dummyNormal.LengthSquared() < 1e-24)
						{
							IwAssert.Fails();
						}
					}
				}
				
			}

			if (rpNewFace != null)
			{
				if (!bIs2DPlanar)
				{
					if(rpNewFace.IsTriangle())
					{
						if (!IsDegenerate(true))
						{
							IwVector3d dummyNormal = new IwVector3d();
							rpNewFace.GetNormal(true, true, out dummyNormal);							
						}
					}
					
				}

				// The new face inherits the user value, unique id and smoothing group of this
				// face.
				rpNewFace.m_lUserLong1 = this.m_lUserLong1;
				rpNewFace.UniqueId = UniqueId;
				rpNewFace.m_lSmoothGroup = m_lSmoothGroup;

				if (!bSkipNotification)
				{
					this.Notify(IwNotifyOperation.SplitNotification, this, rpNewFace);
				}

				if (!bSkipLoopNesting)
				{
					IwTArray<IwPolyLoop> loopList = IwPolyLoop.Bin.RecycleArray();

					try
					{
						this.GetPolyLoops(loopList);
						// More than one loop left on this face means there are inner loops. Except
						// for the start loop, they are re-nested against the new face.
						if (loopList.Size != 1)
						{
							if (loopList.Size == 0)
							{
								IwAssert.Fails();
							}

							bool removed = loopList.RemoveElement(rpStartEdgeLoop);

							NestLoopsInOtherFace(loopList, rpNewFace, null);
						}
					}
					finally
					{
						IwPolyLoop.Bin.RecycleArray(loopList);
					}
				}

				if (!bSkipNotification)
				{
					rpNewFace.Notify(IwNotifyOperation.ConstructionNotification, null, null);
				}
			}
		}

		/// <summary>
		///  Get Connected Faces
		/// <returns>the connected faces</returns>
		/// </summary>
		public IwTArray<IwPolyFace> GetConnectedFaces()
		{
			IwPolyBrep rBrep = PolyBrep;
			HashSet<IwPolyFace> rFaceSet = new HashSet<IwPolyFace>();
			IwTArray<IwPolyFace> rFaces = new IwTArray<IwPolyFace>();

			IwTArray<IwPolyFace> rFaceLook = new IwTArray<IwPolyFace>();
			rFaceLook.Add(this);

			// Depth-first walk over adjacency, using the list as a stack. This face appears in the
			// result only if it is reached again through a neighbour.
			while (rFaceLook.Size > 0)
			{
				IwTArray<IwPolyFace> rList = new IwTArray<IwPolyFace>();
				IwPolyFace rPF = rFaceLook.LastElement;
				rFaceLook.RemoveLast();

				// Each face reached is recorded before it is expanded, so each face is expanded
				// only once.
				rPF.GetAdjacentPolyFaces(false, 0.0, rList, null);

				foreach (IwPolyFace rt in rList)
				{
					if (!rFaceSet.Contains(rt))
					{
						rFaceSet.Add(rt);
						rFaces.Add(rt);
						rFaceLook.Add(rt);
					}
				}
			}

			return rFaces;
		}

		/// <summary>
		/// Create a new polyvertex by actually splitting a polyedge into two.
		/// <param name="pEdgeToSplit">polyedge to split</param>
		/// <param name="crSplitPoint">split point</param>
		/// <param name="rpNewEdge">resulting new polyedge</param>
		/// <param name="rpNewVertex">resulting new polyvertex</param>
		/// </summary>
		public void MakeVertexSplitPolyEdge(IwPolyEdge pEdgeToSplit, IwVector3d crSplitPoint, out IwPolyEdge rpNewEdge, out IwPolyVertex rpNewVertex)
		{
			PolyBrep.MakeVertexSplitPolyEdge(pEdgeToSplit, crSplitPoint, null, out rpNewEdge, out rpNewVertex);
		}

		/// <summary>
		/// Quadrant of p around q, counted counterclockwise: 0 is right-above, 1 is left-above, 2
		/// is left-below, 3 is right-below. Ties on x or y fall to the left or below side.
		/// </summary>
		private int Quad2D(IwVector3d p, IwVector3d q)
		{
			if (p.x > q.x)
			{
				if (p.y > q.y)
				{
					return 0; //Quad0
				}
				else
				{
					return 3; //Quad3
				}
			}
			else
			{
				if(p.y > q.y)
				{
					return 1; // Quad 1
				}
				else
				{
					return 2; // Quad 2
				}
			}
		}

		/// <summary>
		/// Computes the x coordinate of the intersection of the segment with the given horizontal ray. 
		/// It is the caller's responsibility to make sure the ray is within the segment. 
		/// This function must not be called when dq.y = 0.
		/// </summary>
		/// <param name="p"></param>
		/// <param name="q"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		private double XIntersect(IwVector3d p, IwVector3d q, double y)
		{
			// Linear interpolation along p–q at height y. p.y must differ from q.y.
			return q.x - (q.y - y) * ((p.x - q.x) / (p.y - q.y));
		}

		/// <summary>
		/// Compute the winding delta contribution of the given segment to the winding number of a polygon point. 
		/// This delta is determined by examining a given segment and the algebraic difference 
		/// in the  winding numbers of the rays that connect its endpoints to the query point. 
		/// This function updates the segment's "a-state", and then adjusts its output parameter to 
		/// account for any singularities in the segment measure at the "corners"
		/// </summary>
		/// <param name="a"></param>
		/// <param name="p"></param>
		/// <param name="q"></param>
		/// <param name="z"></param>
		private void EdgeWindigTest(ref int a, IwVector3d p, IwVector3d q, IwVector3d z)
		{
			// a is the change in quadrant from one edge end to the next. A value of 3 or -3 is a
			// single step across the 3/0 boundary, so it becomes -1 or 1. A value of ±2 is a jump
			// to the opposite quadrant. Its sign is flipped when the edge crosses the horizontal
			// through z to the right of z.
			switch (a)
			{
				case 3:
					a = -1;
					break;
				case -3:
					a = 1;
					break;
				case -2:
				case 2:
					if(XIntersect(p, q, z.y) > z.x)
					{
						a = -a;
					}

					break;
			}
		}

		/// <summary>
		/// The IwPolyLoop overload, which does the work of the PointInPolygon routine. 
		/// The inside/outside state is set from the number of times the loop winds
		/// around the point.
		/// </summary>
		/// <param name="pLoopToTest"></param>
		/// <param name="crPointToTest"></param>
		/// <param name="rbInside"></param>
		/// <param name="bIn3D"></param>
		public void PointInLoopTest(IwPolyLoop pLoopToTest, IwVector3d crPointToTest, out bool rbInside, bool bIn3D)
		{
			IwAssert.NotNull(pLoopToTest);


			rbInside = false;

			int a = 0;
			int dw;

			int wn = 0;

			int lnIter = 0;

			if (s_workEdges12 == null)
			{
				s_workEdges12 = new IwTArray<IwPolyEdge>();
			}

			IwTArray<IwPolyEdge> rEdges = s_workEdges12;
			
			try
			{
				pLoopToTest.GetPolyEdges(rEdges);
				// A loop with two edges or fewer encloses no area and always reports outside.
				if (rEdges.Size <= 2)
				{
					return;
				}

				IwExtent3d loopBBoxLocal = new IwExtent3d();

				loopBBoxLocal.Init();

				IwExtent3d vertexBBoxLocal;
				IwPolyEdge pPolyEdge;

				for (int i = 0; i < rEdges.Size; i++)
				{
					loopBBoxLocal.AddPoint3d(rEdges[i].StartPoint);
				}

				vertexBBoxLocal = new IwExtent3d(crPointToTest);
				// A point farther than 10 times the face tolerance from the loop box is outside
				// without further work.
				vertexBBoxLocal.ExpandAbsolute(Tolerance * 10);

				if (vertexBBoxLocal.AreDisjoint(loopBBoxLocal))
				{
					bIn3D = false;
					return;
				}

				pPolyEdge = rEdges[0];
				IwAxis2Placement rProjection = new IwAxis2Placement(false);

				// For a 3D test the loop is projected onto a frame at the test point, with the x
				// axis toward an edge end and the y axis equal to normal × x. If the end point
				// coincides with the test point, the start point is used instead.
				if (bIn3D)
				{
					IwVector3d projOrigin = crPointToTest;
					IwVector3d projXAxis = pPolyEdge.EndPoint - projOrigin;

					if (projXAxis.LengthSquared() < 1E-24)
					{
						projXAxis = pPolyEdge.StartPoint - projOrigin;
					}

					projXAxis.Unitize();

					if (m_vNormal.LengthSquared() < 1E-24)
					{
						GetNormal(true);
					}

					IwVector3d projYAxis = m_vNormal * projXAxis;
					projYAxis.Unitize();

					rProjection.SetCanonical(projOrigin, projXAxis, projYAxis);
				}

				IwVector3d pt = rProjection.InvertPoint3d(crPointToTest);
				IwVector3d spt = new IwVector3d();

				dw = 0;
				bool FirstTime = true;
				for (int i = 0; i < rEdges.Size; ++i)
				{
					pPolyEdge = rEdges[i];
					IwPolyEdge pRadialE = pPolyEdge.Radial;
					//pRadialE will be null when it's a lamina so we cannot check for
					//tolerance between this and pPolyEdge.
					if(FirstTime)
					{
						FirstTime = false;
						spt = rProjection.InvertPoint3d(pPolyEdge.StartPoint);
						a = Quad2D(spt, pt);
					}

					lnIter++;

					IwVector3d psXY0 = rProjection.InvertPoint3d(pPolyEdge.StartPoint);
					IwVector3d psXY1 = rProjection.InvertPoint3d(pPolyEdge.EndPoint);

					//extra check to make sure we dont exaggerate dw wrongly for planar faces
					if (psXY1.DistanceBetween(pt) < Tolerance)
					{
						rbInside = true;
						return;
					}

					//segment angle
					//rectangular sector of Cartesian plane, used for computing the 
					//Winding Number of the polygon-point being evaluated
					int b = Quad2D(psXY1, pt);
					dw = b - a;

					EdgeWindigTest(ref dw, psXY0, psXY1, pt); //sector diffrential, stored in quad of b and a


					a = b;
					wn += dw;
				}

				// The quadrant steps add up to ±4 for one full turn around the point, in either
				// direction. Any other total is outside. For example, a square around the point
				// gives 1+1+1+1 = 4.
				if (wn == 4 || wn == -4)
				{
					rbInside = true;
				}
			}
			finally
			{
				rEdges.ReSet();
			}
		}

		/// <summary>
		/// This point-in-polygon routine is specific to this face. It uses the polyloop version of the method.
		/// </summary>
		/// <param name="crPointToTest"></param>
		/// <param name="rbInside"></param>
		/// <param name="bIn3D"></param>
		public void PointInPolygon(IwVector3d crPointToTest, out bool rbInside, bool bIn3D)
		{
			rbInside = false;

			if (s_workLoops == null)
			{
				s_workLoops = new IwTArray<IwPolyLoop>();
			}

			IwTArray<IwPolyLoop> loops = s_workLoops;

			try
			{
				GetPolyLoops(loops);
				if (loops.Size == 0)
				{
					return;
				}

				int i = 0;
				while (i < loops.Size)
				{
					bool in2;
					PointInLoopTest(loops[i], crPointToTest, out in2, bIn3D);

					// Loop 0 is taken as the outer boundary. Any later loop that contains the
					// point is a hole, so the point is then outside.
					if (i == 0 && !in2)
					{
						// Early return for "Exterior" loop.
						rbInside = false;
						return;
					}

					if (i != 0 && in2)
					{
						// Early return for "interior" loop.
						rbInside = false;
						return;
					}

					i = i + 1;
				}

				rbInside = true;
			}
			finally
			{
				loops.ReSet();
			}
		}

		/// <summary>
		/// Reverse the polyedge/polyvertex relationship.
		/// </summary>
		public void ReverseOrientation()
		{
			IwTArray<IwPolyEdge> edgeList = IwPolyEdge.Bin.RecycleArray();
			IwTArray<IwPolyVertex> vList = IwPolyVertex.Bin.RecycleArray();

			try
			{
				GetPolyEdges(edgeList);
				// Faces with fewer than three edges are left unchanged.
				if (edgeList.Size < 3)
				{
					return;
				}

				//Cache the oriented vertices					
				for (int i = 0; i < edgeList.Size; i++)
				{
					IwPolyEdge pPolyEdge = edgeList[i];
					vList.Add(pPolyEdge.EndVertex);
				}

				for (int i = 0; i < edgeList.Size; i++)
				{
					IwPolyEdge pPolyEdge = edgeList[i];
					IwPolyVertex pOrientedVertex = pPolyEdge.StartVertex;

					//Reorder the vertices directed edges by removing
					//and re inserting the poly edge from each adjacent vertex.

					// Remove this edge from the start vertex.
					pOrientedVertex.RemovePolyEdge(pPolyEdge);
					// Remove this edge from the oriented edge list					
					IwPolyEdge nextpoly = (IwPolyEdge)pPolyEdge.NextListNode;
					IwAssert.NotNull(nextpoly);
					
					// Swapping the list links reverses the loop direction. Each edge is then
					// re-registered at its former end vertex, which is now its start.
					pPolyEdge.NextListNode = pPolyEdge.PreviousListNode;
					pPolyEdge.PreviousListNode = nextpoly;

					IwPolyVertex newVertex = vList[i];
					newVertex.AddPolyEdge(pPolyEdge);

					// For a lamina edge, the radial partner is moved the opposite way, so both
					// sides stay consistent at each vertex.
					if (pPolyEdge.IsLamina())
					{
						IwPolyEdge pMate = pPolyEdge.Radial;
						if (pMate != null)
						{
							// Remove the radial edge from the directed edge list.
							newVertex.RemovePolyEdge(pMate);
							// Put this edge at the head of the directed edge list.
							pOrientedVertex.AddPolyEdge(pMate);
						}
					}
				}

				IwVector3d dummyN = new IwVector3d();

				// The normal is recomputed after reversal so that it matches the new direction.
				GetNormal(true, false, out dummyN);


			}
			finally
			{
				IwPolyEdge.Bin.RecycleArray(edgeList);
				IwPolyVertex.Bin.RecycleArray(vList);
			}
		}

		/// <summary>
		/// Starts a new edge loop for this poly face.
		/// <param name="rpNewLoop">resulting new edge loop</param>
		/// </summary>
		public void StartEdgeLoop(out IwPolyLoop rpNewLoop)
		{
			rpNewLoop = new IwPolyLoop(this);
		}

		/// <summary>
		/// Splits the edge loop when an edge coincides with another edge and
		/// the geometry is zero width (connects one part of an existing shell to another).
		/// <param name="pEdgeOfFirstSide">first poly edge</param>
		/// <param name="pEdgeOfSecondSide">second poly edge</param>
		/// <param name="rpNewLoop">resulting new loop</param>
		/// <param name="rpNewFace">resulting new face</param>
		/// </summary>
		public void SplitLoopAtCoincidence(IwPolyEdge pEdgeOfFirstSide, IwPolyEdge pEdgeOfSecondSide, out IwPolyLoop rpNewLoop, out IwPolyFace rpNewFace)
		{
			IwPolyLoop rLoop0 = pEdgeOfFirstSide.PolyLoop;

			rpNewFace = new IwPolyFace(Tolerance, null, null, this.PolyShell);
			rpNewFace.m_lUserLong1 = m_lUserLong1;
			rpNewFace.UniqueId = UniqueId;

			rpNewFace.m_lSmoothGroup = m_lSmoothGroup;
			rpNewFace.m_pFace = this.m_pFace;
			rpNewFace.m_vNormal = m_vNormal;
			rpNewFace.m_dMaxDeviation = m_dMaxDeviation;
			rpNewFace.m_vSphereCenter = m_vSphereCenter;
			rpNewLoop = new IwPolyLoop(rpNewFace);
			rpNewLoop.m_bClosed = true;
			rpNewLoop.m_eOrientation = IwOrientationType.SameOrientation;

			// UpdateList from the second edge claims every edge reachable from it for the new
			// loop. The first edge then reclaims its side for the old loop.
			rpNewLoop.UpdateList(pEdgeOfSecondSide, 0);

			int nNewLoopSideSize = rpNewLoop.ListCount;
			int nOldLoopSideSize = rLoop0.ListCount;
			rLoop0.UpdateList(pEdgeOfFirstSide, 0);

			// If the old loop was not same-oriented, the new loop is checked against the face
			// normal. If it is opposite, the two sides swap loops, so the new face gets the
			// correctly oriented side.
			if (rLoop0.m_eOrientation != IwOrientationType.SameOrientation)
			{
				IwVector3d normal0 = new IwVector3d();
				IwOrientationType eNewOrientation;
				double dNewTolerance;

				GetNormal(false,false, out normal0);
				rpNewLoop.ComputeLoopOrientation(normal0, out eNewOrientation, out dNewTolerance);
				if (eNewOrientation == IwOrientationType.OppositeOrientation)
				{
					rpNewLoop.UpdateList(pEdgeOfFirstSide, 0);
					rLoop0.UpdateList(pEdgeOfSecondSide, 0);
				}
			}
		}

		/// <summary>
		/// Sets the tolerance of the polyface.
		/// <param name="dTol">polyface tolerance</param>
		/// </summary>
		public void SetTolerance(double dTol, bool disableTolChecking = false)
		{
			this.m_dTolerance = dTol;

			// The tolerance is always stored. Values below 1e-12 only produce a warning unless
			// checking is disabled.
			if (!disableTolChecking)
			{
				if (dTol < 1E-12)
				{
					IwAssert.Warning("IwPolyFace.SetTolerance: Very small tolerance set, possible future failures?");
				}
			}
		}
	} // IwPolyFace
	#endregion

}
