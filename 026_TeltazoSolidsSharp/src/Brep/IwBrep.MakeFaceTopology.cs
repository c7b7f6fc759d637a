using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Brep
{
	/// <summary>
	/// A boundary representation is a collection of faces, edges, vertices and regions that represent
	/// a piece or pieces of geometry.  A boundary representation model can be manifold or not manifold.
	/// </summary>
	public partial class IwBrep : IwTopology
	{
		/// <summary>
		/// Makes a FACE Topology from a <see cref="IwPolyFace"/> passed in.
		/// </summary>
		/// <param name="pPolyFace">the <see cref="IwPolyFace"/> to use to create the <see cref="IwFace"/></param>
		/// <param name="rpBFace">[out] the resulting <see cref="IwFace"/></param>
		public void MakeFaceFromPolyFace(IwPolyFace pPolyFace, out IwFace rpBFace)
		{
			IwTArray<IwPolyLoop> rPLoops = new IwTArray<IwPolyLoop>(); // Loops
			IwTArray<IwPolyEdge> rPEdges = new IwTArray<IwPolyEdge>(); // Edges
			IwTArray<IwCurve> rpEdgeCurves = new IwTArray<IwCurve>();
			IwTArray<int> rLoopEdges = new IwTArray<int>();

			pPolyFace.GetPolyLoops(rPLoops);

			//  Make the 3D curves for each edge (note that the order of the edges in  
			//  the curve list will be 'counterclockwise' for outer loops and 'clockwise'  
			//  for inner loops).

			for (int loop = 0; loop < rPLoops.Size; loop++)
			{
				rPLoops[loop].GetPolyEdges(rPEdges);
				IwVector3d EEndPoint = new IwVector3d(0.0, 0.0, 0.0);
				for (int edge = 0; edge < rPEdges.Size; edge++)
				{
					IwPolyEdge pPolyEdge = rPEdges[edge];

					IwVector3d startPt = pPolyEdge.StartPoint;
					if (edge > 0)
					{
						// Consecutive edges must meet within a thousandth of the brep tolerance.
						// For example, with a tolerance of 1e-3 the gap must be at most 1e-6.
						if (startPt.DistanceBetween(EEndPoint) > Tolerance / 1000)
							IwAssert.Fails();
					}

					IwVector3d endPt = pPolyEdge.EndPoint;
					EEndPoint = endPt;

					IwPolyEdge pRadEdge = pPolyEdge.Radial;
					// Only edges with a radial partner get a curve. The partner is either the edge
					// itself or an edge on another polyface. Edges whose partner is on this same
					// face are internal and left out.
					if (pRadEdge != null)
						if (pPolyEdge == pRadEdge || pRadEdge.PolyFace != pPolyEdge.PolyFace)
						{
							// Make a new line segment curve and attach the array of curves
							IwCurve.CreateLineSegment(3, true, startPt, endPt, out var pLineCrv);
							IwAssert.NotNull(pLineCrv);
							rpEdgeCurves.Add(pLineCrv);
						}
				}
			}

			// Create the Wire Face
			IwStatus S = CreatePlanarFaceWith3DCurves(InfiniteRegion, rpEdgeCurves,
				 Tolerance, out rpBFace, false);
		}
		/// <summary>
		/// Makes a FACE topology on a PLANE <see cref="IwBSPlane"/> surface.
		/// </summary>
		/// <param name="pPolyFace">the <see cref="IwPolyFace"/> to use to create the <see cref="IwFace"/></param>
		/// <param name="rpBFace">[out] the resulting <see cref="IwFace"/></param>
		public void MakeFaceFromPolyFaceFast(IwPolyFace pPolyFace, out IwFace rpBFace)
		{
			rpBFace = null;
			IwTArray<IwPolyLoop> rPLoops = new IwTArray<IwPolyLoop>(); // Loops
			IwTArray<IwPolyEdge> rPEdges = new IwTArray<IwPolyEdge>(); // Edges
			IwTArray<IwCurve> rpEdgeCurves = new IwTArray<IwCurve>();
			IwTArray<IwVector3d> rpLoopVertices = new IwTArray<IwVector3d>();
			IwTArray<IwOrientationType> rEdgeCurveOrOrder = new IwTArray<IwOrientationType>();
			IwTArray<int> rLoopEdges = new IwTArray<int>();

			pPolyFace.GetPolyLoops(rPLoops);
			// Holds the number of edges in each loop, the loop counts that MakeFaceWithCurves
			// expects.
			rLoopEdges.SetSize(rPLoops.Size);

			//  Make the 3D curves for each edge (note that the order of the edges in  
			//  the curve list will be 'counterclockwise' for outer loops and 'clockwise'  
			//  for inner loops).

			for (int loop = 0; loop < rPLoops.Size; loop++)
			{
				rPLoops[loop].GetPolyEdges(rPEdges);
				rLoopEdges[loop] = rPEdges.Size;

				for (int edge = 0; edge < rPEdges.Size; edge++)
				{
					IwVector3d startPt = rPEdges[edge].StartPoint;
					IwVector3d endPt = rPEdges[edge].EndPoint;

					// Make a new line segment curve and attach the array of curves
					IwCurve.CreateLineSegment(3, true, startPt, endPt, out var pLineCrv);
					IwAssert.NotNull(pLineCrv);
					rpEdgeCurves.Add(pLineCrv);

					// Set the loop order info and edges in the Brep
					rEdgeCurveOrOrder.Add(IwOrientationType.SameOrientation);
					rpLoopVertices.Add(startPt);
				}
			}

			// Sets the brep tolerance to 1e-5 for every later comparison, whatever value it had
			// before.
			SetTolerance(1.0e-5);

			IwBSPlane pBSP = null;

			//  Get the normal surface from the polyface
			//  Define the x axis from the longest line in the outer loop
			IwExtent2d uvDomain = new IwExtent2d();
			double MaxDeviation = 0.0;
			IwAxis2Placement SurfPlacement = new IwAxis2Placement(false);
			IwGeometryUtilities.PlaneFromPoints(rpLoopVertices.DataArray, 
				rpLoopVertices.Size, pPolyFace.GetNormal(true), SurfPlacement,
				 uvDomain, MaxDeviation);

			IwVector3d XVector = SurfPlacement.XAxis;
			IwVector3d YVector = SurfPlacement.YAxis;
			// The placement axes may not be unit length. Their lengths are kept as the plane's
			// scale before the axes are made unit vectors.
			IwVector2d Scale = new IwVector2d(XVector.Length(), YVector.Length());
			XVector.Unitize();
			YVector.Unitize();
			pBSP = new IwBSPlane(SurfPlacement.Origin, XVector, YVector, Scale, uvDomain);

			pBSP.MakeNurb();

			// Build the Face Topology
			MakeFaceWithCurves(InfiniteRegion, rLoopEdges, rpEdgeCurves, null,
				 rEdgeCurveOrOrder, rpLoopVertices, pBSP, pBSP.NaturalUVDomain,
				 IwOrientationType.SameOrientation, out var rpNewRegion, 
				 out var rpNewShell, out rpBFace);

			// Make sure the brep tolerance matches geometry tolerances or
			// improper operations of certain functions might occur as a result
			// of comparisons against the brep tolerance
			rpBFace.Tolerance = Math.Max(MaxDeviation, rpBFace.Tolerance);
		}
		/// <summary>
		/// This method provides a mechanism to create CFaces and Composites based on
		/// user specifications.The function is meant to be called after the user
		/// has previously called MakeEdgeTopology(2D version(w/ Curve2Ds)or3D version
		/// (w/ Curves)).It differs in that it only builds Topology; no geometric
		/// information is bound during this process.This is provided so that the
		/// High Level API can call this method without having to know about CFaces
		/// or Composites.
		/// </summary>
		/// <param name="pRegion">the <see cref="IwRegion"/> that will own the surface, if NULL the existing region will be used</param>
		/// <param name="pSurface">the <see cref="IwSurface"/> to attach to the topology</param>
		/// <param name="eSurfaceOrientation">the orientation of the surface, see <see cref="IwOrientationType"/></param>
		/// <param name="crEdgeLoops">An array of counts indicating the number of edgeuses in an edge loop</param>
		/// <param name="crEdgeuses">An array of edgeuses to use to create the face</param>
		/// <param name="crLoopVertices">for wire loops this array provides the start vertices</param>
		/// <param name="rpNewRegion">[out] the <see cref="IwRegion"/> that owns the new face</param>
		/// <param name="rpNewShell">[out] the <see cref="IwShell"/> that owns the new face</param>
		/// <param name="rpNewFace">[out] the new <see cref="IwFace"/></param>
		public void MakeFaceTopology(
			IwRegion pRegion,
			IwSurface pSurface,
			IwOrientationType eSurfaceOrientation,
			IwTArray<int> crEdgeLoops,
			IwTArray<IwEdgeuse> crEdgeuses,
			IwTArray<IwVertex> crLoopVertices,
			out IwRegion rpNewRegion,
			out IwShell rpNewShell,
			out IwFace rpNewFace)
		{
			rpNewRegion = null; rpNewShell = null; rpNewFace = null;

			IwAssert.NotNull(pRegion);
			IwAssert.NotNull(pSurface);

			// Needed because the owning shell is taken from the first edgeuse. Without edgeuses
			// there would be no shell.
			if (crEdgeuses.Size == 0)
			{
				IwAssert.Throw(IwThrowExceptions.InvalidData);
			}

			// Use the shell containing the input edgeuses
			// to own the new face
			IwShell pShell = crEdgeuses[0].Shell;
			int edgeuseOffset = 0;
			for (int i = 0; i < crEdgeLoops.Size; i++)
			{
				int edgecount = crEdgeLoops[i];

				// Check validity of edgeuses, they should match up 
				// if two are consecutive within a loop
				IwAssert.IsTrue((edgecount > 0));
				IwAssert.IsTrue((edgecount + edgeuseOffset <= crEdgeuses.Size));
				// Start from the loop's last edgeuse so the first edgeuse is checked against it
				// and the loop must close on itself. Each edgeuse must start at the vertex where
				// the previous edgeuse's mate starts, i.e. where the previous edgeuse ends.
				IwEdgeuse pPrevEU = crEdgeuses[edgeuseOffset + edgecount - 1];
				for (int j = 0; j < edgecount; j++)
				{
					IwEdgeuse pEU = crEdgeuses[edgeuseOffset++];
					IwEdgeuse pPrevEM = pPrevEU.Mate;
					if (pEU.Vertexuse.Vertex != pPrevEM.Vertexuse.Vertex)
					{
						IwAssert.Fails();
						return;
					}
					pPrevEU = pEU;
				}
			}

			// Allocate a new face
			IwFace pBFace = new IwFace();
			IwAssert.NotNull(pBFace);

			// Allocate a new faceuse for both sides
			IwFaceuse pFaceuse1 = new IwFaceuse();
			IwAssert.NotNull(pFaceuse1);
			IwFaceuse pFaceuse2 = new IwFaceuse();
			IwAssert.NotNull(pFaceuse2);

			// Initialize the faceuses
			pFaceuse1.face = pBFace;
			pFaceuse2.face = pBFace;
			pFaceuse1.otherFaceuse = pFaceuse2;
			pFaceuse2.otherFaceuse = pFaceuse1;
			pBFace.m_pSurface = pSurface;
			pSurface.SetOwner(pBFace);
			pBFace.m_vUVDomain = pSurface.NaturalUVDomain;
			pFaceuse1.Orientation = eSurfaceOrientation;

			// Set the face's Face Use back pointer
			if (eSurfaceOrientation == IwOrientationType.SameOrientation)
			{
				pBFace.m_pFU = pFaceuse1;
				pFaceuse2.Orientation = IwOrientationType.OppositeOrientation;
			}
			else
			{
				pBFace.m_pFU = pFaceuse2;
				pFaceuse2.Orientation = IwOrientationType.SameOrientation;
			}
			AddToFaceListHead(pBFace);

			// An empty shell is not yet owned by a region
			if (pShell.ListHead != null && pShell.ListCount == 0)
			{
				pShell.ListHead = null;
				pShell.m_tShellType = IwTopologyType.IwFaceuse;
			}
			// Attach the faceuses to the shell
			pShell.PostInsert(pFaceuse1);
			pShell.PostInsert(pFaceuse2);

			IwTArray<IwLoop> pLoops = IwLoop.Bin.RecycleArray();
			IwTArray<IwLoopuse> pLoopuses1 = IwLoopuse.Bin.RecycleArray();
			IwTArray<IwLoopuse> pLoopuses2 = IwLoopuse.Bin.RecycleArray();

			IwTArray<IwEdge> pEdges = IwEdge.Bin.RecycleArray();
			IwTArray<IwEdgeuse> pEdgeuses1 = IwEdgeuse.Bin.RecycleArray();
			IwTArray<IwEdgeuse> pEdgeuses2 = IwEdgeuse.Bin.RecycleArray();

			IwTArray<IwVertexuse> pVertexuses = IwVertexuse.Bin.RecycleArray();
			// The scratch arrays come from shared bins. The finally block hands them back even
			// when an assert throws part way through.
			try
			{
				// Create topological loops
				int totalloopuses = crEdgeLoops.Size + crLoopVertices.Size;
				for (int i = 0; i < totalloopuses; i++)
				{
					// allocate the new loop
					IwLoop pLoop = new IwLoop();
					IwAssert.NotNull(pLoop);
					pLoops.Add(pLoop);

					// allocate the new loopuses
					IwLoopuse pLoopuse1 = new IwLoopuse();
					IwAssert.NotNull(pLoopuse1);
					pLoopuses1.Add(pLoopuse1);
					IwLoopuse pLoopuse2 = new IwLoopuse();
					IwAssert.NotNull(pLoopuse2);
					pLoopuses2.Add(pLoopuse2);

					// set the loopuse orientation
					if (i == 0)
					{
						// mark first loopuse as the outer loop
						pLoopuse1.Orientation = IwOrientationType.SameOrientation;
						pLoopuse2.Orientation = IwOrientationType.SameOrientation;
					}
					else
					{
						// mark all other loopuses as inner loops
						pLoopuse1.Orientation = IwOrientationType.OppositeOrientation;
						pLoopuse2.Orientation = IwOrientationType.OppositeOrientation;
					}

					// set the loop's loopuse
					if (eSurfaceOrientation == IwOrientationType.SameOrientation)
					{
						pLoop.loopuse = pLoopuse1;
					}
					else
					{
						pLoop.loopuse = pLoopuse2;
					}

					// set the loopuse's loop
					pLoopuse1.Loop = pLoop;
					pLoopuse2.Loop = pLoop;

					// set the loopuses' mates
					pLoopuse1.m_pOtherLoopuse = pLoopuse2;
					pLoopuse2.m_pOtherLoopuse = pLoopuse1;

					// traverse pointers for loopuse1
					pFaceuse1.PostInsert(pLoopuse1);

					// traverse pointers for loopuse2
					pFaceuse2.PostInsert(pLoopuse2);
				}

				edgeuseOffset = 0;

				HashSet<IwEdge> sMiscProcessedWires = new HashSet<IwEdge>();

				IwShell pFirstSourceShell = null;

				// Create topological edges
				for (int i = 0; i < crEdgeLoops.Size; i++)
				{
					int edgecount = crEdgeLoops[i];

					pEdgeuses1.ReSet();
					pEdgeuses2.ReSet();

					for (int j = 0; j < edgecount; j++)
					{
						IwEdgeuse pEU = crEdgeuses[edgeuseOffset++];

						// for the first edge of each new edgeloop
						// check that the shell monikers are the same
						// sometimes, new loops are created by other edge
						// operations during the edgeloop setup phase
						// in those cases, we want to work with the
						// reconstructed edgeloops.
						if ( j == 0 )
						{
							// The first loop's shell is the reference. A later loop whose first
							// edgeuse sits in a different shell has its shell merged into that
							// reference shell, removed from its region and disposed.
							if ( i == 0 )
							{
								pFirstSourceShell = pEU.Shell;
							}
							else
							{
								if ( pEU.Shell != pFirstSourceShell )
								{
									IwShell pBogusShell = pEU.Shell;
									IwTopologyTraverser dummy = new IwTopologyTraverser();
									dummy.RemoveShell(pBogusShell, pFirstSourceShell);
									pBogusShell.Region.Remove(pBogusShell);
									pBogusShell.Dispose();
								}
							}
						}

						// grab the original edge owning the new edgeuse
						IwEdge pEdge = pEU.Edge;

						// locate wire edges amongst their own shells and 
						// avoid processing them repeatedly when they appear 
						// during the setup stage
						if ( pEdge.IsWire() && !sMiscProcessedWires.Contains( pEdge ) )
						{
							pEdgeuses1.Add(pEU);
							pEdgeuses2.Add(pEU.Mate);
							var okay = sMiscProcessedWires.Add( pEdge );
						}
						else
						{
							// create new edge topology 
							IwEdgeuse pEdgeuse1 = new IwEdgeuse();
							IwAssert.IsTrue(pEdgeuse1 != null);
							IwEdgeuse pEdgeuse2 = new IwEdgeuse();
							IwAssert.IsTrue(pEdgeuse2 != null);
							IwVertexuse pVUse1 = new IwVertexuse();
							IwAssert.IsTrue(pVUse1 != null);
							IwVertexuse pVUse2 = new IwVertexuse();
							IwAssert.IsTrue(pVUse2 != null);
							pEdgeuse1.m_pVU = pVUse1;
							pEdgeuse2.m_pVU = pVUse2;
							pVUse1.m_eTopologyType = IwTopologyType.IwEdgeuse;
							pVUse1.m_pOwner = pEdgeuse1;
							pVUse2.m_eTopologyType = IwTopologyType.IwEdgeuse;
							pVUse2.m_pOwner = pEdgeuse2;

							// set the use vertices, and their orientation
							IwVertex pVertex = pEU.Vertexuse.Vertex;
							IwVertex pMateVertex = pEU.Mate.Vertexuse.Vertex;

							pEdgeuse1.SetOrientation(pEU.Orientation);
							pEdgeuse2.SetOrientation(pEU.Mate.Orientation);

							// insert the new vertexuses into their vertices
							pVertex.PostInsert(pVUse1);
							pMateVertex.PostInsert(pVUse2);

							// An edge already met earlier in this call has one pair of edgeuses
							// from this face on it. The second pair must be placed in the radial
							// sector of the edge that follows the face loops, not simply next to
							// the original edgeuse.
							if (pEdges.FindElement(pEdge, out int edgeIndex))
							{
								// an edge containing more than two halfedges 
								// must be broken up into sections that follow 
								// the faceloops around the face that is being
								// inserted;   this region bound function 
								// happens to be perfect for doing that

								pEdgeuse1.m_tEdgeuseType = IwTopologyType.IwLoopuse;
								// Give the temporary edgeuse a loopuse owner, an edge owner and a
								// UV trim curve so FindRadialSector can evaluate it. The lines
								// after the search undo all three, so the edgeuse leaves this step
								// unowned.
								pEdgeuse1.m_pSorLU = pLoopuses1[i];
								pEdgeuse1.ListOwner = pEdge;
								// With the surface unowned the face boundary is not recomputed
								// while the face is only partly built. Ownership goes back to
								// pBFace straight after the search.
								pSurface.SetOwner(null);  // turns off face boundary calc
								pEdgeuse1.CreateUVTrimCurve(out var uvRange, out var uvCurve);
								pEdgeuse1.SetUVTrimCurve(uvCurve, 0.0);
								if (pEdge.FindRadialSector(pEdgeuse1, pRegion, IwOrientationType.SameOrientation, out var pEU2, out var pFU) != IwStatus.Success)
								{
									IwAssert.Fails();
								}
								pSurface.SetOwner(pBFace);
								pEdgeuse1.SetUVTrimCurve(null, 0.0);
								pEdgeuse1.m_pSorLU = null;
								pEdgeuse1.ListOwner = null;
								if (pEU2 == null)
								{
									IwAssert.Fails();
								}

								// attach the new edgeuses next to the edgeuse found in the radial sector
								pEU = pEU2;
							}
							else
								pEdges.Add(pEdge);

							// attach new edgeuses to the edge
							pEdge.AddOrientedEUPair(pEdgeuse1, pEdgeuse2, pEU);

							// save the edgeuse pair aside
							pEdgeuses1.Add(pEdgeuse1);
							pEdgeuses2.Add(pEdgeuse2);
						}

						// hook the latest edgeuse pair into the loopuses
						IwEdgeuse pNewEU1 = pEdgeuses1.LastElement;
						IwEdgeuse pNewEU2 = pEdgeuses2.LastElement;
						pNewEU1.m_tEdgeuseType = IwTopologyType.IwLoopuse;
						IwLoopuse pOwnerLU1 = pLoopuses1[i];
						pNewEU1.m_pSorLU = pOwnerLU1;
						if (j == 0)
						{
							pOwnerLU1.m_eChildType = IwTopologyType.IwEdgeuse;
							pOwnerLU1.m_pChild = pNewEU1;
						}
						pNewEU2.m_tEdgeuseType = IwTopologyType.IwLoopuse;
						IwLoopuse pOwnerLU2 = pLoopuses2[i];
						pNewEU2.m_pSorLU = pOwnerLU2;
						if (j == 0)
						{
							pOwnerLU2.m_eChildType = IwTopologyType.IwEdgeuse;
							pOwnerLU2.m_pChild = pNewEU2;
						}
					}
						
					// close the edgeuse loop
					IwEdgeuse pLast = pEdgeuses1.LastElement;
					IwEdgeuse pLast2 = pEdgeuses2.LastElement;
					// Link the pairs in a ring. Each side-1 edgeuse gets the previous one as
					// clockwise neighbour. Side 2 is linked the other way round, so the mate loop
					// runs in the opposite direction. With a single edgeuse it is linked to
					// itself.
					for (int j = 0; j < pEdgeuses1.Size; j++)
					{
						IwEdgeuse currEU1 = pEdgeuses1[j];  // next edgeuse
						IwEdgeuse currEM1 = pEdgeuses2[j];  // next edgeuse's mate
						currEU1.m_pCW = pLast;
						pLast.m_pCCW = currEU1;
						currEM1.m_pCCW = pLast2;
						pLast2.m_pCW = currEM1;
						pLast = currEU1;
						pLast2 = currEM1;
					}
				}

				// create "part of face, boundary of shell" topology, if necessary
				for(int i=0; i<crLoopVertices.Size; i++) 
				{
					IwVertex pPoint = crLoopVertices[i];

					IwVertexuse pVertexuse1=null;
					// A vertex that is on its own as a shell gives up its single vertexuse to this
					// loop. Its now empty shell is removed from its region and disposed.
					if( pPoint.IsShellVertex() )
					{
						pVertexuse1 = (IwVertexuse)pPoint.ListHead;
						IwShell shell1 = (IwShell)pVertexuse1.m_pOwner;
						shell1.ListHead = null;
						pVertexuse1.m_pOwner = null;
						shell1.Region.Remove(shell1);
						shell1.Dispose();
					}
					else
					{
						pVertexuse1 = new IwVertexuse();
						IwAssert.IsTrue(pVertexuse1 != null);
						pVertexuses.Add(pVertexuse1);
						pPoint.PostInsert(pVertexuse1);
					}

					IwVertexuse pVertexuse2 = new IwVertexuse();
					IwAssert.IsTrue(pVertexuse2 != null);
					pVertexuses.Add(pVertexuse2);
					pPoint.PostInsert(pVertexuse2);
					IwLoopuse pLUse1 = pLoopuses1[i + crEdgeLoops.Size];
					IwLoopuse pLUse2 = pLoopuses2[i + crEdgeLoops.Size];
					pVertexuse1.m_eTopologyType = IwTopologyType.IwLoopuse;
					pVertexuse1.m_pOwner = pLUse1;
					pLUse1.m_eChildType = IwTopologyType.IwVertexuse;
					pLUse1.m_pChild = pVertexuse1;
					pVertexuse2.m_eTopologyType = IwTopologyType.IwLoopuse;
					pVertexuse2.m_pOwner = pLUse2;
					pLUse2.m_eChildType = IwTopologyType.IwVertexuse;
					pLUse2.m_pChild = pVertexuse2;
				}

				// It has been decided that a face wire loop should
				// be able to split regions and potentially create shells.
				// Begin processing the regioning aspects of adding the
				// face wire here - afterwards, any unowned by face regions
				// will still require extrusion, but only to pierce in twain
				// some regions that are indeed bisected

				TestClosureSplitRegion( true, pFaceuse2, 
					out rpNewShell, out rpNewRegion );

				Notify( IwNotifyOperation.ConstructionNotification, pBFace, null );

				rpNewFace = pBFace;
			}
			finally
			{
				IwLoop.Bin.RecycleArray(pLoops);
				IwLoopuse.Bin.RecycleArray(pLoopuses1);
				IwLoopuse.Bin.RecycleArray(pLoopuses2);

				IwEdge.Bin.RecycleArray(pEdges);
				IwEdgeuse.Bin.RecycleArray(pEdgeuses1);
				IwEdgeuse.Bin.RecycleArray(pEdgeuses2);

				IwVertexuse.Bin.RecycleArray(pVertexuses);
			}
		}
		/// <summary>
		/// Creates a wire face from the input information
		/// </summary>
		/// <param name="pRegion">the <see cref="IwRegion"/> that will own the face, if NULL the existing face region will be used</param>
		/// <param name="crEdgeLoops">An array of counts indicating the number of edgeuses in an edge loop</param>
		/// <param name="crEdgeuses">An array of edgeuses to use to create the face</param>
		/// <param name="crLoopVertices">for wire loops this array provides the start vertices</param>
		/// <param name="pSurface">The surface definition for the face</param>
		/// <param name="crUVDomain">The face UV domain, this will be trimmed to the actual boundary</param>
		/// <param name="eSurfaceOrientation">Indicates if the faceuse shares the orientation of the surface it is on</param>
		/// <param name="rpNewRegion">[out] the new <see cref="IwRegion"/> that owns the face</param>
		/// <param name="rpNewShell">[out] the new <see cref="IwShell"/> that owns the face</param>
		/// <param name="rpNewFace">[out] the new face</param>
		public void MakeFace(
			IwRegion pRegion,
			IwTArray<int> crEdgeLoops,
			IwTArray<IwEdgeuse> crEdgeuses,
			IwTArray<IwVertex> crLoopVertices,
			IwSurface pSurface,
			IwExtent2d crUVDomain,
			IwOrientationType eSurfaceOrientation,
			out IwRegion rpNewRegion,
			out IwShell rpNewShell,
			out IwFace rpNewFace)
		{
			IwAssert.IsTrue(pSurface != null);

			rpNewRegion = null; rpNewShell = null; rpNewFace = null;

			if (pSurface.SurfaceOwner != null)
			{
				// A surface that already has an owner is only allowed when composites are enabled.
				if (!MakeComposites)
				{
					IwAssert.Fails();
				}
			}

			// MakeFaceTopology makes the surface owned by the new face. The earlier owner is saved
			// here and put back afterwards, so that step two can merge the face into a composite.
			IwAObject pOldOwner = (IwAObject)pSurface.SurfaceOwner;

			// step one, ignore parent/surface-owner relationship
			// and create the face topology

			MakeFaceTopology(
				pRegion,
				pSurface,
				eSurfaceOrientation,
				crEdgeLoops,
				crEdgeuses,
				crLoopVertices,
				out rpNewRegion,
				out rpNewShell,
				out rpNewFace);

			if (rpNewFace == null)
			{
				// face generation failed
				return;
			}
			pSurface.SetOwner(pOldOwner);

			// step two, hook up parent/surface-owner relationship
			rpNewFace.m_vUVDomain = crUVDomain;
			rpNewFace.Tolerance = Tolerance;

			IwAObject pCurrentOwner = (IwAObject)pSurface.SurfaceOwner;
			if (pCurrentOwner != null)
			{
				if (pCurrentOwner is IwCFace pCFace)
				{
					if (pCFace.Brep != this)
					{
						IwAssert.Fails();
					}
					pCFace.AddFace(rpNewFace);
				}
				else if ((object)pCurrentOwner is IwFace pFace)
				{
					if (pFace.Brep != this)
					{
						IwAssert.Fails();
					}
					// A second face on a surface already owned by a plain face makes both faces
					// part of one new composite face.
					if (pFace != rpNewFace)
					{
						// create a CFace
						var pNewCFace = new IwCFace(pFace, rpNewFace);

						AddToCFaceListHead(pNewCFace);
					}
				}
				else
				{
					IwAssert.Fails();
				}
			}
			else
			{
				// rpNewFace will own the surface
				rpNewFace.m_pSurface = pSurface;
				pSurface.SetOwner(rpNewFace);
			}

			if (rpNewRegion != null)
			{
				// check bounding regions and shells
				if (pRegion == InfiniteRegion)
				{
					// Editing is switched off while the infinite region is worked out, and the
					// saved state is always put back.
					bool bWasEditingEnabled = this.EditingEnabled;
					this.EditingEnabled = false;

					try
					{
						FindAndSetInfiniteRegion(rpNewShell);
					}
					finally
					{
						this.EditingEnabled = bWasEditingEnabled;
					}
				}
			}
		}
	}
}
