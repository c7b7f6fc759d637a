/*
 * Grows and reshapes the quad mesh of a traced area. It paves a boundary side with a new row of
 * faces and evens out that row's edge lengths, splits 6-, 8- and 10-sided faces into quads around
 * a centre vertex, pulls faces over concave corners into the area, and cuts corner-to-corner
 * connections. The mesh edits go through MakeSingleVertexLoop, MakeEdgeToSingleVertexLoop and
 * MakeManifoldEdge on a face, and each resulting face is registered through AddFace or directly in
 * FacesInArea. The shared state is BoundaryEdges, the LeftEdge, RightEdge, BottomEdge and TopEdge
 * sides, FacesInArea and ApproximatingSurface. ConnectWithIntersectionsOffsetAlongEdges builds the
 * surface, maps vertices to uv with DropVerticesToSurface, builds an offset uv polyline between
 * two edges and hands it to IntersectAndCleaupWithUVPolyline.
 */
using Polygon = Teltazo.SolidsSharp.Polygon;
using Core = Teltazo.SolidsSharp.Core;
using Surface = Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsApplications
{
	//==============================================================================
	//==============================================================================
	public partial class IwTracedArea : Core.IwAObject
	{
		//--------------------------------------------------------------------------
		public void PaveOneBoundaryEdge(int boundaryEdgeToPave)
		{
			// Each call raises this side's PavingLevel by one before any mesh change and before
			// the null check below, so a pave that returns early still counts.
			IwBoundaryEdge bedge = BoundaryEdges[boundaryEdgeToPave];
			bedge.PavingLevel = bedge.PavingLevel + 1;

			// Neighbours are read with wrap-around, so for side 0 the previous side is the last
			// one, and for the last side the next one is side 0.
			IwBoundaryEdge otherBedge = BoundaryEdges.GetWithWrapAround(boundaryEdgeToPave - 1);
			IwBoundaryEdge nextBedge = BoundaryEdges.GetWithWrapAround(boundaryEdgeToPave + 1);

            // Drops the corner edges shared with the neighbouring sides, which the new paving row
            // now covers. If a neighbour has no edges left, the one two steps away is trimmed
            // instead. On each side, the edge nearest the paved side is the one removed.
            if (otherBedge.Edges.Size > 0)
            {
                otherBedge.Edges.RemoveLast();
            }
            else
            {
                otherBedge = BoundaryEdges.GetWithWrapAround(boundaryEdgeToPave - 2);
                if (otherBedge.Edges.Size > 0)
                {
                    otherBedge.Edges.RemoveLast();
                }
            }
            if (nextBedge.Edges.Size > 0)
            {
                nextBedge.Edges.RemoveFirst();
            }
            else
            {
                nextBedge = BoundaryEdges.GetWithWrapAround(boundaryEdgeToPave + 2);
                if (nextBedge.Edges.Size > 0)
                {
                    nextBedge.Edges.RemoveFirst();
                }
            }

			// Collects the inner edges of the new row in order along the side; at the end they
			// replace this side's edge list.
			Core.IwTArray<Polygon.IwPolyEdge> edgesToConstruct = new Core.IwTArray<Polygon.IwPolyEdge>();

			// A null result returns here after the neighbour trimming and level increment above
			// have already been applied.
			Core.IwTArray<Core.IwVector3d> newCornerPointsOfPave = ComputeNewPavingPoints(boundaryEdgeToPave);
			if (newCornerPointsOfPave == null)
			{
				// something is terribly wrong lets not pave the area
				return;
			}
			// With the first and last points dropped, entry i is the new start point for edge i of
			// the side; the loop reads entries 0 to Size-2.
			newCornerPointsOfPave.RemoveFirst();
			newCornerPointsOfPave.RemoveLast();

			// Every edge but the last gets its own new vertex: a single-vertex loop is made at the
			// new point inside the edge's face and joined to the face at edge.CCWPolyEdge, then a
			// manifold edge between that link and edge.CWPolyEdge cuts off a new face, which joins
			// the area.
			for (int i = 0; i < bedge.Edges.Size - 1; i++)
			{
				Polygon.IwPolyEdge edge = bedge.Edges[i];
				Core.IwVector3d newStartPoint = newCornerPointsOfPave[i];

				Polygon.IwPolyVertex newVertex;
				Polygon.IwPolyEdge remainedEdge;
				Polygon.IwPolyLoop newLoop;
				edge.PolyFace.MakeSingleVertexLoop(newStartPoint, edge.Tolerance, out newVertex, out remainedEdge, out newLoop);
				Polygon.IwPolyEdge singleEdge;
				edge.PolyFace.MakeEdgeToSingleVertexLoop(edge.CCWPolyEdge, newVertex, out singleEdge);

				Polygon.IwPolyFace newFace;
				Polygon.IwPolyEdge keptEdge;
				edge.PolyFace.MakeManifoldEdge(singleEdge, edge.CWPolyEdge, false, out keptEdge, out newLoop, out newFace, false);
				if (newFace != null)
				{
					AddFace(newFace);
				}
				else
				{
					// A missing face only trips the assertion; the loop carries on with keptEdge
					// as returned.
					Core.IwAssert.Fails();
				}
				
				bool doIt = false;
				// An over-long kept edge is split through its radial, and doIt records that the
				// row now has an extra edge at this spot, so both pieces get collected.
				if (keptEdge.Length() > Exec.MaximumQuadEdgeLength)
				{
					SplitEdge(keptEdge.Radial, null);
					doIt = true;
				}
								
				// The radial of the edge two steps counterclockwise from the original edge is this
				// step's edge of the new row.
				edgesToConstruct.Add(edge.CCWPolyEdge.CCWPolyEdge.Radial);
				
				if (doIt)
				{
					// add the Radial and next as well
					edgesToConstruct.Add(edge.CCWPolyEdge.CCWPolyEdge.Radial.CCWPolyEdge);
				}
			}
			// handle the last edge
			Polygon.IwPolyEdge lastEdge = bedge.Edges.LastElement;
			Polygon.IwPolyEdge lastKeptEdge;
			Polygon.IwPolyFace lastFace;
            Polygon.IwPolyLoop myloop;
			// The last edge gets no new vertex: its face is closed by a manifold edge from the
			// edge two steps counterclockwise to its clockwise neighbour. With a one-edge side
			// this is the only face made.
			lastEdge.PolyFace.MakeManifoldEdge(lastEdge.CCWPolyEdge.CCWPolyEdge, lastEdge.CWPolyEdge, false, out lastKeptEdge, out myloop, out lastFace, false);
			AddFace(lastFace);
			bool doItLast = false;
			// Same length check and split as in the loop, applied to the closing face's kept edge.
			if (lastKeptEdge.Length() > Exec.MaximumQuadEdgeLength)
			{
				SplitEdge(lastKeptEdge.Radial, null);
				doItLast = true;
			}

			edgesToConstruct.Add(lastEdge.CCWPolyEdge.CCWPolyEdge.Radial);
			
			if (doItLast)
			{
				// add the Radial and next as well
				edgesToConstruct.Add(lastEdge.CCWPolyEdge.CCWPolyEdge.Radial.CCWPolyEdge);
			}

			// smooth the edges and drop them to the surface
			int nsquare = 2;
			// 2*2+1 gives five smoothing passes over the row.
			nsquare = 2*nsquare + 1;
			for (int ndone = 0; ndone < nsquare; ndone++)
			{
				// Each pass walks consecutive pairs and moves only the start vertex of the second
				// edge, so this loop never moves the start of the row's first edge.
				for (int i = 1; i < edgesToConstruct.Size; i++)
				{
					Polygon.IwPolyEdge edge = edgesToConstruct[i - 1];
					Polygon.IwPolyEdge nextEdge = edgesToConstruct[i];

					double len = edge.Length();
					double nextLen = nextEdge.Length();
					
					// Example: len 12 and nextLen 8 give frac (20/2)/12 = 0.833, a point 10 units
					// along edge. Moving halfway from the current start toward it covers half the
					// gap to the mean length, and each point is dropped along the vertex normal.
					if (len > nextLen * 1.2)
					{
						double frac = (len + nextLen)/2.0 / len;
						Core.IwVector3d p1 = edge.Evaluate(frac);
						Core.IwVector3d n = nextEdge.StartVertex.ComputeAverageNormal(true);
						p1 = Exec.DropPointWithNormal(p1, n);
						Core.IwVector3d newStart = (p1 + nextEdge.StartPoint) / 2.0;
						newStart = Exec.DropPointWithNormal(newStart, n);
						nextEdge.StartVertex.Point = newStart;
					}

					// Example: len 8 and nextLen 12 give desl 10 and frac 1 - 10/12 = 0.167, a
					// point 2 units along nextEdge. The vertex moves halfway there, about 1 unit.
					// The two tests cannot both hold for positive lengths.
					if (nextLen > len * 1.2)
					{
						double desl = (len + nextLen) / 2.0;
						double frac = 1.0 - (desl/nextLen);
						Core.IwVector3d p = nextEdge.Evaluate(frac);
						Core.IwVector3d n = nextEdge.StartVertex.ComputeAverageNormal(true);
						p = Exec.DropPointWithNormal(p, n);
						Core.IwVector3d newStart = (p + nextEdge.StartPoint) / 2.0;
						newStart = Exec.DropPointWithNormal(newStart, n);
						nextEdge.StartVertex.Point = newStart;
					}
				}
			}

			// redo the bedge
			bedge.Edges.ReSet();
			// Because the side's edges are replaced with the new row, the next pave of this side
			// starts from this row.
			bedge.Edges.Append(edgesToConstruct);
		}

		//--------------------------------------------------------------------------
		// if we create a node here what faces do we remove and where do we place the node.
		public void SplitSkinnyQuadFace(Polygon.IwPolyFace face, IwTracedArea fta)
		{
			// given a face with 4 edges and one is much smaller do the split
			// which edge is {small} assume the long edges are a and c and the
			// small edges are b and d the we have an edge radial to a or c we need to remove the face bounded by the edge radial to a or c.

			Core.IwTArray<Polygon.IwPolyEdge> edges = face.GetPolyEdges();
			// Uses edge a and the edges after it counterclockwise; the second branch walks three
			// steps, so the face needs at least four edges.
			Polygon.IwPolyEdge edge = edges[0];
			double bl, dl;
			// bl and dl are not edge lengths. bl spans from a's start to the end of the next edge,
			// and dl from that next edge's start to the end of the edge after it; on a quad these
			// are its two diagonals.
			bl = edge.StartPoint.DistanceBetween(edge.CCWPolyEdge.EndPoint);
			dl = edge.CCWPolyEdge.StartPoint.DistanceBetween(edge.CCWPolyEdge.CCWPolyEdge.EndPoint);

			Polygon.IwPolyFace deletedFace;
			Polygon.IwPolyEdge resultEdge;
            Polygon.IwPolyLoop tempLoop;

			// A split happens only when one span is shorter than half the other. With bl 1 and dl
			// 3, 1 < 1.5, so the face is cut between a and the edge two steps on. If neither test
			// holds, nothing changes.
			if (bl < (dl / 2.0))
			{
				// The face produced by the cut is added to fta, which need not be this area.
				edge.PolyFace.MakeManifoldEdge(edge, edge.CCWPolyEdge.CCWPolyEdge, false, out resultEdge, out tempLoop, out deletedFace, false);
				fta.AddFace(deletedFace);
			}
			else if (dl < (bl / 2.0))
			{
				// Mirror case: the cut runs from the second edge to the fourth.
				edge.PolyFace.MakeManifoldEdge(edge.CCWPolyEdge, edge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false, out resultEdge, out tempLoop, out deletedFace, false);
				fta.AddFace(deletedFace);
			}
		}
		
		//--------------------------------------------------------------------------
		public void MakeStarInEightSided(Polygon.IwPolyEdge middleOfSide1)
		{
			// st1 we need this point in the middle of the faces
			Polygon.IwPolyEdge n1 = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
			// n1, n2 and n3 are every second edge after middleOfSide1; on an eight-sided face the
			// four spoke edges sit at positions 0, 2, 4 and 6.
			Polygon.IwPolyEdge n2 = n1.CCWPolyEdge.CCWPolyEdge;
			Polygon.IwPolyEdge n3 = n2.CCWPolyEdge.CCWPolyEdge;
            // The two-step walk past n3 is evaluated and discarded.
            _ = n3.CCWPolyEdge.CCWPolyEdge;
			Polygon.IwPolyFace face = middleOfSide1.PolyFace;

            // The centre is the mean of only three of the four spoke start points. It is then
            // moved onto the surface along the summed, unitized average normals of those three
            // vertices.
            Core.IwVector3d pt = (middleOfSide1.StartPoint + n1.StartPoint + n2.StartPoint) / 3.0;
            Core.IwVector3d normal = middleOfSide1.StartVertex.ComputeAverageNormal(true) + n1.StartVertex.ComputeAverageNormal(true) + n2.StartVertex.ComputeAverageNormal(true);
            normal.UnitizeIfNonZero();
            pt = Exec.DropPointWithNormal(pt, normal);

			Polygon.IwPolyVertex newVertex;
			Polygon.IwPolyEdge singleEdge;
			Polygon.IwPolyFace newFace;
			Polygon.IwPolyFace newFace2;
			Polygon.IwPolyFace newFace3;

			
            Polygon.IwPolyEdge keptEdge;
            Polygon.IwPolyLoop myloop;
			// A lone vertex is placed inside the face and linked to it from middleOfSide1, forming
			// the first spoke.
			face.MakeSingleVertexLoop(pt, middleOfSide1.Tolerance, out newVertex, out keptEdge, out myloop);
			face.MakeEdgeToSingleVertexLoop(middleOfSide1, newVertex, out singleEdge);

			// Each further spoke pairs n with the edge three steps clockwise from it, closing one
			// quad off the face. A failed split asserts and returns, keeping the spokes made so
			// far.
			face.MakeManifoldEdge(n1, n1.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out keptEdge, out myloop, out newFace, false);
			if (newFace != null)
			{
				AddFace(newFace);
			}
			else
			{
				Core.IwAssert.Fails();
				return;
			}
			n2.PolyFace.MakeManifoldEdge(n2, n2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out keptEdge, out myloop, out newFace2, false);
			if (newFace2 != null)
			{
				AddFace(newFace2);
			}
			else
			{
				Core.IwAssert.Fails();
				return;
			}
			n3.PolyFace.MakeManifoldEdge(n3, n3.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out keptEdge, out myloop, out newFace3, false);
			if (newFace3 != null)
			{
				AddFace(newFace3);
			}
			else
			{
				Core.IwAssert.Fails();
				return;
			}
		}
		//--------------------------------------------------------------------------
		public void MakeStarInTenSided(Polygon.IwPolyEdge middleOfSide1)
		{
			// st1 we need this point in the middle of the faces
			Polygon.IwPolyEdge n1 = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
			// Same walk as the eight-sided case with one more spoke: edges at positions 0, 2, 4, 6
			// and 8.
			Polygon.IwPolyEdge n2 = n1.CCWPolyEdge.CCWPolyEdge;
			Polygon.IwPolyEdge n3 = n2.CCWPolyEdge.CCWPolyEdge;
			Polygon.IwPolyEdge n4 = n3.CCWPolyEdge.CCWPolyEdge;
			Polygon.IwPolyFace face = middleOfSide1.PolyFace;
			
			// As in MakeStarInEightSided, the centre averages only three spoke start points before
			// it is dropped along the combined normal.
			Core.IwVector3d pt = (middleOfSide1.StartPoint + n1.StartPoint + n2.StartPoint) / 3.0;
            Core.IwVector3d normal = middleOfSide1.StartVertex.ComputeAverageNormal(true) + n1.StartVertex.ComputeAverageNormal(true) + n2.StartVertex.ComputeAverageNormal(true);
            normal.UnitizeIfNonZero();
            pt = Exec.DropPointWithNormal(pt, normal);
			
			Polygon.IwPolyVertex newVertex;
			Polygon.IwPolyEdge singleEdge;
			Polygon.IwPolyFace newFace;
			Polygon.IwPolyFace newFace2;
			Polygon.IwPolyFace newFace3;
			Polygon.IwPolyFace newFace4;

			
            Polygon.IwPolyEdge keptEdge;
            Polygon.IwPolyLoop myloop;
			face.MakeSingleVertexLoop(pt, middleOfSide1.Tolerance, out newVertex, out keptEdge, out myloop);
			face.MakeEdgeToSingleVertexLoop(middleOfSide1, newVertex, out singleEdge);
			
			// Four cuts after the first spoke give five faces around the centre, counting what
			// remains of face.
			face.MakeManifoldEdge(n1, n1.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out keptEdge, out myloop, out newFace, false);
			if (newFace != null)
			{
				AddFace(newFace);
			}
			else
			{
				Core.IwAssert.Fails();
				return;
			}
			n2.PolyFace.MakeManifoldEdge(n2, n2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out keptEdge, out myloop, out newFace2, false);
			if (newFace2 != null)
			{
				AddFace(newFace2);
			}
			else
			{
				Core.IwAssert.Fails();
				return;
			}
			n3.PolyFace.MakeManifoldEdge(n3, n3.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out keptEdge, out myloop, out newFace3, false);
			if (newFace3 != null)
			{
				AddFace(newFace3);
			}
			else
			{
				Core.IwAssert.Fails();
				return;
			}
			n4.PolyFace.MakeManifoldEdge(n4, n4.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out keptEdge, out myloop, out newFace4, false);
			if (newFace4 != null)
			{
				AddFace(newFace4);
			}
			else
			{
				Core.IwAssert.Fails();
				return;
			}
			
			// final check;
			SplitSkinnyQuadFace(face, this);
			// Together with the call on face just above, each of the five faces is cut by
			// SplitSkinnyQuadFace when one of its two spans is under half the other, and the
			// results are added to this area.
			SplitSkinnyQuadFace(newFace, this);
			SplitSkinnyQuadFace(newFace2, this);
			SplitSkinnyQuadFace(newFace3, this);
			SplitSkinnyQuadFace(newFace4, this);
		}
		
		//--------------------------------------------------------------------------
		public void MakeStarInSixSided(Polygon.IwPolyEdge middleOfSide1)
		{
			// st1 we need this point in the middle of the faces
			Polygon.IwPolyEdge n1 = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
			// Spokes start at edges 0, 2 and 4.
			Polygon.IwPolyEdge n2 = n1.CCWPolyEdge.CCWPolyEdge;
			Polygon.IwPolyFace face = middleOfSide1.PolyFace;

            // Unlike the eight- and ten-sided versions, the centre is the plain mean of the three
            // spoke start points and is not dropped to the surface.
            Core.IwVector3d pt = (middleOfSide1.StartPoint + n1.StartPoint + n2.StartPoint) / 3.0;

			Polygon.IwPolyVertex newVertex;
			Polygon.IwPolyEdge keptEdge, singleEdge;
			Polygon.IwPolyFace newFace;
			Polygon.IwPolyFace newFace2;

			Polygon.IwPolyLoop myloop;
			face.MakeSingleVertexLoop(pt, middleOfSide1.Tolerance, out newVertex, out keptEdge, out myloop);
			face.MakeEdgeToSingleVertexLoop(middleOfSide1, newVertex, out singleEdge);

			// Two cuts after the first spoke give three faces.
			face.MakeManifoldEdge(n1, n1.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out keptEdge, out myloop, out newFace, false);
			if (newFace != null)
			{
				AddFace(newFace);
			}
			else
			{
				Core.IwAssert.Fails();
				return;
			}
			n2.PolyFace.MakeManifoldEdge(n2, n2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out keptEdge, out myloop, out newFace2, false);
			if (newFace2 != null)
			{
				AddFace(newFace2);
			}
			else
			{
				Core.IwAssert.Fails();
				return;
			}
		}
		
		//--------------------------------------------------------------------------
		public void FillConcaveCorners()
		{
			// Draws the area before filling.
			Core.Gfx.Erase();
			Draw(1);
			Core.Gfx.Show(false);
			
			// One buffer is refilled by GetPolyEdges for each face.
			Core.IwTArray<Polygon.IwPolyEdge> edges = new Core.IwTArray<Polygon.IwPolyEdge>();
			
			bool needsRestart = false;
			// Any added face changes FacesInArea, so both loops break and the scan restarts from
			// the first face. The scan ends after a full pass adds nothing.
			do
			{
				needsRestart = false;
				foreach (Polygon.IwPolyFace face in FacesInArea)
				{
                    face.GetPolyEdges(edges);
					foreach (Polygon.IwPolyEdge edge in edges)
					{
						double ccwAngleRatio;
						
						// sum the angles around a node if they sum to angles greater than 180.
						double valenceAtNode = edge.StartVertex.ComputeValence();
						// Edges whose start vertex is a lamina vertex are skipped entirely.
						if (edge.StartVertex.IsLaminaVertex() == false)
						{
							double angle = edge.CalculatePositiveCCWAngleDeg();
							// An angle over 165 degrees at a vertex of valence exactly 3 marks a
							// concave point.
							if (angle > 180.0 - 15.0 && valenceAtNode == 3)
							{
								// we have a concave point remove it the face of this edge or the face next to it
								Polygon.IwPolyFace edgeFace = edge.Radial.PolyFace;
								Polygon.IwPolyFace edgeFace2 = edge.CWPolyEdge.Radial.PolyFace;
								// The other face is pulled in only when exactly one of the two
								// faces beside the corner is already in the area.
								if (FacesInArea.Contains(edgeFace) != FacesInArea.Contains(edgeFace2))
								{

									if (FacesInArea.Contains(edgeFace) == false)
									{
										AddFace(edgeFace);
										needsRestart = true;
										break;
									}
									else if (FacesInArea.Contains(edgeFace2) == false)
									{
										AddFace(edgeFace2);
										needsRestart = true;
										break;
									}
								}
							}
							
							// Separately from the test above, the face across edge becomes a
							// candidate when it lies outside the area.
							Polygon.IwPolyEdge ccwEdge = edge.Radial;
							if (FacesInArea.Contains(ccwEdge.PolyFace) == false)
							{
								ccwAngleRatio = angle;
								// Sums this edge's angle with its radial's angle; the bound
								// 180+15+30 below is 225 degrees.
								ccwAngleRatio += ccwEdge.CalculatePositiveCCWAngleDeg();
								// At valence 4, or with a sum under 225, the face is added only if
								// both faces reached by stepping clockwise and across are inside
								// the area and the second is not the current face; otherwise the
								// edge is skipped. Example: 120 + 110 = 230 at valence 3 takes the
								// else branch and adds the face at once.
								if (valenceAtNode == 4.0 || ccwAngleRatio < 180+15 + 30)
								{
									// lets make sure this is factible
									Polygon.IwPolyEdge ccwOfccw = edge.CWPolyEdge.Radial;
									if (FacesInArea.Contains(ccwOfccw.PolyFace) == false)
									{
										continue;
									}
									Polygon.IwPolyEdge cwOfccw = ccwOfccw.CWPolyEdge.Radial;
									if (FacesInArea.Contains(cwOfccw.PolyFace))
									{
										if (face != cwOfccw.PolyFace)
										{
											AddFace(ccwEdge.PolyFace);
											needsRestart = true;
											break;
										}
									}
								} 
								else 
								{
									AddFace(ccwEdge.PolyFace);
									needsRestart = true;
									break;
								}
							}
						}
					}
					if (needsRestart)
					{
						break;
					}
				}
			} while (needsRestart);
		}
		//--------------------------------------------------------------------------
		public void DropVerticesToSurface(Dictionary<Polygon.IwPolyVertex, Core.IwVector2d> uvOfVertices)
		{
			// ApproximatingSurface must already exist; boundary uvs are snapped to its natural
			// domain.
			Core.IwExtent2d domain = ApproximatingSurface.NaturalUVDomain;
			Core.IwVector2d uv = new Core.IwVector2d();
			// The pinning below treats sides 0 to 3 as the four sides of the uv rectangle; any
			// further side keeps its raw dropped uv.
			for (int i = 0; i < BoundaryEdges.Size; i++)
			{
				IwBoundaryEdge bedge = BoundaryEdges[i];
				for (int j = 0; j < bedge.Edges.Size; j++)
				{
					Polygon.IwPolyEdge edge = bedge.Edges[j];
					Polygon.IwPolyVertex vertex = edge.StartVertex;
					// The raw drop fills uv first, and the branches then overwrite all or part of
					// it.
					ApproximatingSurface.DropPoint(vertex.Point, ref uv);
					// Side starts go to the domain corners min, parameter (0,1), max and parameter
					// (1,0) for sides 0 to 3. Other vertices keep their drop with one coordinate
					// fixed: u = min on side 0, v = max on side 1, u = max on side 2 and v = min
					// on side 3.
					if (i == 0 && j == 0)
					{
						uv = domain.Min;
					}
					else if (i == 1 && j == 0)
					{
						uv = domain.Evaluate(0.0, 1.0);
					}
					else if (i == 2 && j == 0)
					{
						uv = domain.Max;
					}
					else if (i == 3 && j == 0)
					{
						uv = domain.Evaluate(1.0, 0.0);
					}
					else if (i == 0)
					{
						uv.x = domain.Min.x;
					}
					else if (i == 1)
					{
						uv.y = domain.Max.y;
					}
					else if (i == 2)
					{
						uv.x = domain.Max.x;
					}
					else if (i == 3)
					{
						uv.y = domain.Min.y;
					}
					// Dictionary.Add throws on a repeated key, so each boundary start vertex must
					// appear only once across the sides.
					uvOfVertices.Add(vertex, uv);
				}
			}
			Core.IwTArray<Polygon.IwPolyEdge> edges = new Core.IwTArray<Polygon.IwPolyEdge>();
			Core.IwVector2d innerUv = new Core.IwVector2d();
			// Interior vertices, and any vertex not reached above, get their raw dropped uv; the
			// ContainsKey check keeps the pinned boundary uvs and avoids duplicate adds.
			foreach(Polygon.IwPolyFace face in FacesInArea)
			{
				face.GetPolyEdges(edges);
				foreach(Polygon.IwPolyEdge edge in edges)
				{
					if (uvOfVertices.ContainsKey(edge.StartVertex) == false)
					{
						Polygon.IwPolyVertex vertex = edge.StartVertex;
						ApproximatingSurface.DropPoint(vertex.Point, ref innerUv);
						uvOfVertices.Add(vertex, innerUv);
					}
				}
			}
		}
		
		//--------------------------------------------------------------------------
		public void ConnectBottomLeftAndUpperRightCorner(Core.IwTArray<Polygon.IwPolyEdge> edgesToDeleteAfter)
		{
			// Takes the second-to-last edge of the left and right sides, so each side needs at
			// least two edges.
			Polygon.IwPolyEdge bottomLeftLongStrip = LeftEdge.Edges[LeftEdge.Edges.Size - 2];
			Polygon.IwPolyEdge topRightLongStrip = RightEdge.Edges[RightEdge.Edges.Size - 2];	
			
			// These edges are only recorded; the caller deletes them after the connection.
			edgesToDeleteAfter.Add(bottomLeftLongStrip);
			edgesToDeleteAfter.Add(topRightLongStrip);

			// The connection runs between the counterclockwise neighbours of the two recorded
			// edges.
			ConnectWithIntersections(bottomLeftLongStrip.CCWPolyEdge, topRightLongStrip.CCWPolyEdge);
		}
		
		//--------------------------------------------------------------------------
		public void Connect5And3ValenceSmallArea(Core.IwTArray<Polygon.IwPolyEdge> edgesToDeleteAfter)
		{
			// Acts only for areas of exactly 4 or 9 faces; any other count leaves the mesh
			// unchanged. The 4-face branch adds two faces, giving 6, so it does not fall through
			// into the 9-face branch.
			if (FacesInArea.Count == 4)
			{
				// 2 3 val connections
				Polygon.IwPolyEdge fiveValStripStart = BottomEdge.Edges.FirstElement;
				Polygon.IwPolyEdge fiveValStripEnd = TopEdge.Edges.FirstElement;

				// From the bottom strip the first edge and its clockwise neighbour are recorded;
				// from the top strip, the two edges after its first edge.
				edgesToDeleteAfter.Add(fiveValStripStart);
				edgesToDeleteAfter.Add(fiveValStripStart.CWPolyEdge);

				edgesToDeleteAfter.Add(fiveValStripEnd.CCWPolyEdge);
				edgesToDeleteAfter.Add(fiveValStripEnd.CCWPolyEdge.CCWPolyEdge);
				
				Polygon.IwPolyEdge startStripEdge;
				Polygon.IwPolyFace newStripFace;
				Polygon.IwPolyLoop myloop;
				// Each strip is cut by a manifold edge from its first edge to the edge two steps
				// counterclockwise. The new faces go straight into FacesInArea rather than through
				// AddFace.
				fiveValStripStart.PolyFace.MakeManifoldEdge(fiveValStripStart, fiveValStripStart.CCWPolyEdge.CCWPolyEdge, false, out startStripEdge, out myloop, out newStripFace, false);
				
				Polygon.IwPolyEdge endStripEdge;
				Polygon.IwPolyFace endStripFace;
				fiveValStripEnd.PolyFace.MakeManifoldEdge(fiveValStripEnd, fiveValStripEnd.CCWPolyEdge.CCWPolyEdge, false, out endStripEdge, out myloop, out endStripFace, false);
				
				FacesInArea.Add(newStripFace);
				FacesInArea.Add(endStripFace);
			}
			if (FacesInArea.Count == 9)
			{
				Polygon.IwPolyEdge topRight = BottomEdge.Edges.FirstElement;
				Polygon.IwPolyEdge bottomLeft = TopEdge.Edges.FirstElement;
				// The third start edge is reached from topRight by stepping counterclockwise,
				// across, clockwise and across again.
				Polygon.IwPolyEdge bottomRight = topRight.CCWPolyEdge.Radial.CWPolyEdge.Radial;
				
				edgesToDeleteAfter.Add(topRight);
				edgesToDeleteAfter.Add(topRight.CWPolyEdge);
				
				edgesToDeleteAfter.Add(bottomLeft.CCWPolyEdge);
				edgesToDeleteAfter.Add(bottomLeft.CCWPolyEdge.CCWPolyEdge);
				
				edgesToDeleteAfter.Add(bottomRight);
				edgesToDeleteAfter.Add(bottomRight.CWPolyEdge);
				
				Polygon.IwPolyFace newTopRightStrip, newBottomLeftStrip, newBottomRightStrip;
				Polygon.IwPolyEdge e1, e2, missedEdge;
				Polygon.IwPolyLoop myloop;
				
				// The three cuts use the same two-step pattern as the 4-face case.
				topRight.PolyFace.MakeManifoldEdge(topRight, topRight.CCWPolyEdge.CCWPolyEdge, false, out e1, out myloop, out newTopRightStrip, false);
				bottomLeft.PolyFace.MakeManifoldEdge(bottomLeft, bottomLeft.CCWPolyEdge.CCWPolyEdge, false, out e2, out myloop, out newBottomLeftStrip, false);
				bottomRight.PolyFace.MakeManifoldEdge(bottomRight, bottomRight.CCWPolyEdge.CCWPolyEdge, false, out missedEdge, out myloop, out newBottomRightStrip, false);
				
				FacesInArea.Add(newTopRightStrip);
				FacesInArea.Add(newBottomLeftStrip);
				FacesInArea.Add(newBottomRightStrip);
			}
		}
		
		//--------------------------------------------------------------------------
		public void ConnectBottomRightAndUpperLeftCorner(Core.IwTArray<Polygon.IwPolyEdge> edgesToDeleteAfter)
		{
			// Uses the second edge (index 1) of each side. Unlike the other corner connector, the
			// recorded edges themselves, not their neighbours, go to ConnectWithIntersections.
			Polygon.IwPolyEdge bottomRightLongStrip = RightEdge.Edges[1];
			Polygon.IwPolyEdge topLeftLongStrip = LeftEdge.Edges[1];

			edgesToDeleteAfter.Add(bottomRightLongStrip);
			edgesToDeleteAfter.Add(topLeftLongStrip);
			
			ConnectWithIntersections(bottomRightLongStrip, topLeftLongStrip);
		}
		
		//--------------------------------------------------------------------------
		public void ConnectWithIntersectionsOffsetAlongEdges(Core.IwTArray<Polygon.IwPolyEdge> edges, Polygon.IwPolyEdge startEdge, Polygon.IwPolyEdge endEdge)
		{
			// how far away the points should be pulled
			int debugNumConnect;
			// The start edge, end edge and edge chain are drawn only when the counter yields 0.
			new Core.IwDebugCounter("ConnectWithIntersectionsOffsetAlongEdges", out debugNumConnect);
			if (debugNumConnect==0)
			{
				// find the list of edges;
				Core.Gfx.Erase();
				Core.Gfx.Green();
				Draw(1);
				Core.Gfx.Red();
				startEdge.Draw();
				Core.Gfx.Blue();
				endEdge.Draw();
				Polygon.IwPolyEdge.DrawArray(edges);
				Core.Gfx.Show(false);
			}
			// create a surface around the face
			CreateApproximatingSurface();
			
			// drop all the vertices to the surface
			Dictionary<Polygon.IwPolyVertex, Core.IwVector2d> uvOfVertices = new Dictionary<Polygon.IwPolyVertex, Core.IwVector2d>();
			// This must come after the surface creation, because DropVerticesToSurface reads
			// ApproximatingSurface.
			DropVerticesToSurface(uvOfVertices);
			
			// connect a curve between the two
			Core.IwVector2d firstPt = uvOfVertices[startEdge.StartVertex];
			// Both start vertices must be in the map, or the dictionary indexer throws.
			Core.IwVector2d endPt = uvOfVertices[endEdge.StartVertex];

			// dist1 is the distance from the start point to whichever end of the edge chain is
			// nearer; dist2 below does the same for endEdge's end point. They are the offsets at
			// the two ends of the path.
			double dist1 = startEdge.StartPoint.DistanceBetween(edges.FirstElement.StartPoint);
			double dist1Alt = startEdge.StartPoint.DistanceBetween(edges.LastElement.EndPoint);
			if (dist1Alt < dist1)
			{
				dist1 = dist1Alt;
			}
			
			double dist2 = endEdge.EndPoint.DistanceBetween(edges.FirstElement.StartPoint);
			double dist2Alt = endEdge.EndPoint.DistanceBetween(edges.LastElement.EndPoint);
			if (dist2Alt < dist2)
			{
				dist2 = dist2Alt;
			}
			
			// NOTE: why the 99%?  If we use 100% the endEdge doesn't find radials and the IwQuadWrapAreaExec exits abnormally
			Core.IwVector2d boundaryFirstPoint = firstPt + (.999 * (endPt - firstPt));
			// Example: firstPt (0,0) and endPt (1,0.5) give a start of (0.001, 0.0005) and an end
			// of (0.999, 0.4995).
			Core.IwVector2d boundaryStartOffset = firstPt + (.001 * (endPt - firstPt));
			
			// Integer division gives one interior sample per three chain edges, so a chain of
			// fewer than three edges yields only the two end points.
			int nsteps = edges.Size/3;
			Core.IwTArray<Core.IwVector2d> newUvLocations = new Core.IwTArray<Core.IwVector2d>();
			newUvLocations.Add(boundaryStartOffset);			
			
			Core.IwVector2d boundaryDirection = boundaryFirstPoint - boundaryStartOffset;
			bool movePointDown = true;
			
			// The cutting plane's normal is the surface derivative along the path's dominant uv
			// direction: the u derivative unless v changes more.
			if (Math.Abs(boundaryDirection.y) > Math.Abs(boundaryDirection.x))
			{
				movePointDown = false;
			}
			
			Core.IwVector3d p = Core.IwVector3d.Zero, v1 = Core.IwVector3d.Zero, v2 = Core.IwVector3d.Zero;
			double fparm = 0.0;
			bool inBounds = false;
			for (int i = 0; i < nsteps; i++)
			{
				// frac runs from 1/nsteps to 1, so the last sample lies at boundaryFirstPoint,
				// which is also appended after the loop. With nsteps 3 the fracs are 1/3, 2/3 and
				// 1.
				double frac = (i + 1) / (double)(nsteps);
				
				// offset the maven from the start to the end
				double offset = dist1 + (frac * (dist2 - dist1));
				
				Core.IwVector2d nuv = boundaryStartOffset + (frac * boundaryDirection);
				
				// start an r9 estimate to drop to the surface offset from this point;
				ApproximatingSurface.Evaluate1stDerivatives(nuv, true, true, ref p, ref v1, ref v2);				
				
				Core.IwVector3d deriv = v1;
				if (movePointDown == false)
				{
					deriv = v2;
				}
				deriv.Unitize();
				
				Core.IwVector3d intersection = Core.IwVector3d.Zero;
				bool found = false;
				// intersect 
				foreach (Polygon.IwPolyEdge edge in edges)
				{
					Core.IwVector3d start = edge.StartPoint;
					Core.IwVector3d dir = edge.EndPoint - edge.StartPoint;
					// Each chain edge is tested as a line against the plane through p. The first
					// hit with a parameter in (0, 1] is taken, and a step with no hit adds no
					// point.
					Core.IwGeometryUtilities.LinePlaneIntersect(start, dir, p, deriv, ref fparm, ref inBounds);
					
					if (fparm > 0 && fparm <= 1.0)
					{
						// we have a hit
						found = true;
						intersection = start + (fparm * dir);
						break;
					}
				}
				if (found)
				{
					// adjust to make it offset
					Core.IwVector3d tv = p - intersection;
					double curOffset = tv.Length();
					tv.Unitize();
					Core.IwVector3d mavensPoint = intersection + offset * tv;
					
				
					Core.IwVector3d drop = Core.IwVector3d.Zero;
					Core.IwVector2d resultUv = new Core.IwVector2d();
					
					// Refines the target: drop it to the surface, measure the dropped point's
					// distance to the intersection, and stop once within 10% of offset; otherwise
					// shrink or grow offsetToUse by 5%. After 100 tries the last drop is kept.
					int niter = 0;
					double offsetToUse = offset;
					do
					{
						niter++;
						if (niter > 100)
						{
							break;
						}
						ApproximatingSurface.DropPoint(mavensPoint, ref resultUv);
						ApproximatingSurface.EvaluatePoint(resultUv, ref drop);
						
						double distToCheck = drop.DistanceBetween(intersection);
						// Example: offset 2 and a dropped distance of 2.5 give 0.25 > 0.1, so
						// offsetToUse becomes 1.9. The negated test also ends the loop when the
						// ratio is NaN, as with a zero offset and a zero distance.
						if (!(Math.Abs(distToCheck - offset) / offset > 0.1))
						{
							break;
						}
						
						Core.IwVector3d wt1 = drop - intersection;
						wt1.Unitize();
						Core.IwVector3d wt2 = Core.IwVector3d.Zero;
						// The direction toward the drop is projected into the cutting plane, so
						// the retried point stays in that plane.
						Core.IwGeometryUtilities.VectorProjectToPlane(wt1, deriv, ref wt2);
						Core.IwVector3d offsetVector = wt2;
						offsetVector.Unitize();
						
						if (distToCheck > offset)
						{
							offsetToUse = offsetToUse * 0.95;
							mavensPoint = intersection + offsetToUse*offsetVector;
						}
						if (distToCheck < offset)
						{
							offsetToUse = offsetToUse*1.05;
							mavensPoint = intersection + offsetToUse*offsetVector;
						}
						
					}while(true);
					
					// outside of the range
					if (ApproximatingSurface.NaturalUVDomain.IsPoint2dOnBoundary(resultUv))
					{
						// Only uvs reported on the domain boundary are pulled in, and the clamp
						// uses the fixed values 0.01 and 0.99 rather than the domain's own bounds.
						if (resultUv.x <= .01)
						{
							resultUv.x = 0.01;
						}
						if (resultUv.x >= .99)
						{
							resultUv.x = .99;
						}
						if (resultUv.y <= .01)
						{
							resultUv.y = 0.01;
						}
						if (resultUv.y >= .99)
						{
							resultUv.y = .99;
						}
					}
				
					newUvLocations.Add(resultUv);
				}
			}
			// The polyline ends at the 99.9% point and is passed with the vertex uv map and both
			// edges to IntersectAndCleaupWithUVPolyline.
			newUvLocations.Add(boundaryFirstPoint);
			
			// call the main solver;
			IntersectAndCleaupWithUVPolyline(uvOfVertices, newUvLocations, startEdge, endEdge);
		}
	}
}
