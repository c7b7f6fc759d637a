#pragma warning disable IDE0018 // Inline variable declarations should be simplified
using Teltazo.SolidsSharp.Core;
using System;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.BrepOperations
{
	public partial class IwQuadTessOnMesh : IwQuadTessellator
	{
		/// <summary>
		/// The desired number of rings across a cylindrical section of tube.  With this many rings, the angle of a chord 
		/// subtended at the center of the circular cross section is at most 360/ (2 * number of rings), which is 45 degrees
		/// when this value is 4. This is used for controlling the bounding box size of grid lines. A larger value causes
		/// more rectangles to be generated.
		/// Good values are 4, 5, or 6.
		/// </summary>
		private int numberRings;

		/// <summary>
		/// The target mesh.  This needs to be a copy of the solid's mesh at the time the nurbs surface was instantiated. 
		/// </summary>
		private IwMesh mesh;

		[ThreadStatic]
		private static int nextEndAnomaly;

		/// <summary>
		/// Instantiates the IwQuadTessOnMesh instance.  The shape is open for modification until paving is done.
		/// </summary>
		/// <param name="mesh">A copy of the solid mesh</param>
		/// <param name="numberRings">The desired number of rings across a 90-degree arc. With this many rings, the angle of a 
		/// chord subtended at the center of a quarter of the circular cross section is at most 90/this value.  For example, this
		/// is 4.0 if numberRings is 4. This is used for controlling the square size of grid lines. A larger value causes
		/// more rectangles to be generated. If this value exceeds the maximum number of rings generated between apertures,
		/// then this value is capped at that number.
		/// </param>
		/// <param name="max3DEdgeLength">Upperbound on desired edge length in 3D (use zero for no control over 3D edge length).  It is not uncommon for
		/// this to be exceeded by a certain factor due to the need to satisfy other limitations.</param>
		/// <param name="maximumAngleDeg">The upper bound on the desired angle (180 or less).</param>
		public IwQuadTessOnMesh(IwMesh mesh, int numberRings, double max3DEdgeLength, double maximumAngleDeg = 180.0) : base(max3DEdgeLength, maximumAngleDeg)
		{
			this.AllowFiveSided = false;
			this.Mesh = mesh;
			this.NumberRings = numberRings;
		}
		
		/// <summary>
		/// The number of rings to be generated.
		/// </summary>
		public int NumberRings
		{
			get
			{
				return numberRings;
			}
			set
			{
				numberRings = value;
			}
		}

		public IwMesh Mesh
		{
			get
			{
				return mesh;
			}
			set
			{
				mesh = value;
			}
		}

		private void TryConvertAnomaliesToQuads(IwTArray<IwPolyFace> polyFaces, out bool anySevenAnomalyFailure)
		{
			anySevenAnomalyFailure = false;

			new IwDebugCounter("QuadTessOnMeshAnomalies", out int debugCount);
			if (debugCount == 0)
			{
				Gfx.Erase(); Draw(); // for debug only
				Gfx.Yellow();
				foreach (IwPolyFace pface in polyFaces)
				{
					pface.Draw();
				}  // for debug only
				Gfx.Show(false);
			}

			foreach (IwPolyFace pface in polyFaces)
			{
				IwTArray<IwPolyEdge> pedges = new IwTArray<IwPolyEdge>();
				bool done = false;
				HashSet<IwPolyEdge> doNots = new HashSet<IwPolyEdge>();
				while (!done)
				{
					done = true;
					pface.GetPolyEdges(pedges); // one face at a time.
					IwPolyEdge goodEdge = null;
					double minDist = 1.7976931348623158e+307;
					foreach (IwPolyEdge pedge in pedges)
					{
						if (!doNots.Contains(pedge))
						{
							IwVector3d startPoint = pedge.StartPoint;
							// The far end is two CCW steps on, so the chord spans pedge and the
							// next edge; on a three-sided face it closes the loop and equals the
							// third side.
							IwVector3d endPoint = pedge.CCWPolyEdge.CCWPolyEdge.EndPoint;
							double chordDist = startPoint.DistanceBetween(endPoint);
							if (chordDist < this.Maximum3DEdgeLength)
							{ 
								double len1 = pedge.Length();
								double len2 = pedge.CCWPolyEdge.Length();
								double len3 = pedge.CCWPolyEdge.CCWPolyEdge.Length();
								double pfSize = len1 + len2 + len3;

								// check for a 3-sided face that also has an edge too small
								double minlen = System.Math.Min(len1, System.Math.Min(len2, len3));
								// A face whose perimeter is under twice the maximum edge length is
								// treated as degenerate, as is any face with one side below the
								// minimum edge length.
								if (pfSize < Maximum3DEdgeLength * 2 || minlen < this.Minimum3DEdgeLength)
								{ // degenerate 3-sided polygon case. Or, there is a 3-sided case where an edge is far too small.
									startPoint = pedge.StartPoint;
									double dist1 = startPoint.DistanceBetween(pedge.CCWPolyEdge.CCWPolyEdge.EndPoint);
									if (minlen < this.Minimum3DEdgeLength)
									{ // the face is 3-sided. one edge is too short.
										if (FaceHasOnlyOneShortEdge(pedge.StartPoint, pedge.CCWPolyEdge.CCWPolyEdge.EndPoint))
										{
											// Summing the normals of the two faces on either side
											// of the short edge gives an average direction; it is
											// not unitized because only the cross product's
											// direction is used.
											IwVector3d normal = GetFaceNormal(pedge.CCWPolyEdge) + GetFaceNormal(pedge.CCWPolyEdge.CCWPolyEdge); // avg normal
											IwVector3d shortEdge = pedge.CCWPolyEdge.CCWPolyEdge.EndPoint - pedge.StartPoint;
											// The operator * on two vectors is used here as the
											// cross product, giving a direction in the face plane
											// perpendicular to the short edge.
											IwVector3d vec = normal * shortEdge;
											// A near-zero cross product means the normal and the
											// short edge are parallel, so no plane direction
											// exists and the edge is skipped.
											if (!(vec.LengthSquared() < 1e-24))
											{
												vec.Unitize();
												/* peculiar test to see if the far edge (not connected to shortEdge) is low on the side where the centroid is.
														(back point)
														   /   \
														  /     \
												   (centr)-------(far point)
														 \     /
														  \   /
														 (geod. point) */
												IwVector3d backpt = pedge.CCWPolyEdge.Radial.CCWPolyEdge.EndPoint; // back point
												IwVector3d geodpoint = pedge.CCWPolyEdge.Radial.CWPolyEdge.StartPoint; //geod.point
												IwVector3d centr; // centroid of face
												IwGeometryUtilities.PointProjectToPlane(backpt, pedge.CCWPolyEdge.EndPoint, vec, out centr);
												IwVector3d testpt; // to remove the height of the side towards the short edge would be a metric for how low that side is.
												IwGeometryUtilities.PointProjectToPlane(geodpoint, pedge.CCWPolyEdge.CCWPolyEdge.EndPoint, vec, out testpt);
												var centrToBack = centr - backpt;
												var farToEdge = testpt - geodpoint;
												//------------
												if (centrToBack.Dot(farToEdge) > 0)
												{ // that side of face dips going towards the far edge, as good as it gets.
													var lenCentrToBack = centrToBack.Length();
													var lenFarToEdge = farToEdge.Length();
													// Both offsets must exceed a tenth of the maximum
													// edge length, so a nearly flat configuration is not
													// picked.
													if (lenCentrToBack > this.Maximum3DEdgeLength / 10 && lenFarToEdge > this.Maximum3DEdgeLength / 10)
													{
														// Among qualifying edges, the one whose chord is
														// shortest wins.
														if (dist1 < minDist)
														{
															minDist = dist1;
															goodEdge = pedge;
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}

					if (goodEdge != null)
					{
						// The two moved vertices are saved first so they can be restored if
						// closing the face fails.
						IwVector3d savedEndPoint = goodEdge.EndVertex.Point;
						IwVector3d otherPoint = goodEdge.CCWPolyEdge.EndVertex.Point;
						// Each vertex moves to the midpoint of the matching edge on the
						// neighbouring radial face.
						goodEdge.EndVertex.Point = goodEdge.CCWPolyEdge.Radial.CCWPolyEdge.Evaluate((0.5));
						goodEdge.CCWPolyEdge.EndVertex.Point = goodEdge.CCWPolyEdge.Radial.CWPolyEdge.Evaluate((0.5));
						// now, set the mesh normals
						SetMeshNormals(goodEdge.CCWPolyEdge);

						if (!TryToCloseFace(goodEdge.CCWPolyEdge, goodEdge.PolyFace, goodEdge.StartVertex, goodEdge.CCWPolyEdge.CCWPolyEdge.EndVertex, out IwPolyEdge polyEdge, out _))
						{
							goodEdge.EndVertex.Point = savedEndPoint;
							goodEdge.CCWPolyEdge.EndVertex.Point = otherPoint;
							// The edge is excluded for the rest of this face's loop, so the while
							// loop cannot retry the same failed move forever.
							doNots.Add(goodEdge); // don't try two possible ways
							continue;
						}
						// A success changes the face's edges, so the edge list is fetched again
						// and the search repeats until no edge qualifies.
						done = false; // we need to try this until there are none.
					}
				} // end while !done
			}
			// now, it could be possible that a four-sided face has a side with a sharp or a wide angle.
			// If so, the angle needs to be fixed.
			foreach (IwPolyFace pface in polyFaces)
			{
				IwTArray<IwPolyEdge> pedges = new IwTArray<IwPolyEdge>();
				pface.GetPolyEdges(pedges); // one face at a time.
				foreach (IwPolyEdge pedge in pedges)
				{
					// Age zero is skipped; only vertices with a nonzero age are revisited for
					// angle repair.
					if (MyExtensionsQuadTess.GetAge(pedge.StartVertex) != 0)
					{
						IwPolyEdge radialPolyEdge = pedge.Radial;
						if (radialPolyEdge != null)
						{
							if (radialPolyEdge.PolyFace.GetNumberOfPolyEdges() == 4)
							{
								IwVector3d vec1 = radialPolyEdge.CCWVector;
								double vec1CWvCCW = vec1.AngleBetweenInDegrees(radialPolyEdge.CWPolyEdge.CWVector);
								IwVector3d vec2 = radialPolyEdge.CCWPolyEdge.CCWVector;
								double vec2CWvCCW = vec2.AngleBetweenInDegrees(radialPolyEdge.CCWPolyEdge.CWPolyEdge.CWVector);
								// Angles under 45 degrees count as sharp and over 135 as wide; a
								// sharp angle tries both ends of pedge, a wide one only the end it
								// touches.
								if (vec1CWvCCW < 45 || vec2CWvCCW < 45)
								{ // an adjacent angle is sharp; try both ends of pedge
									IwPolyEdge ccwPedge = pedge.CCWPolyEdge;
									IwPolyEdge cwPedge = pedge.CWPolyEdge;
									// Points a quarter of the way from the start (or three
									// quarters toward the end) are the targets passed for moving a
									// valence-3 vertex.
									IwVector3d gp3 = ccwPedge.Evaluate(0.25);
									if (ccwPedge.StartVertex.ComputeValence() == 3)
									{ // do the ccw, then the cw
										TryConvertAnomaliesToQuads(polyFaces, ccwPedge.StartVertex, gp3);
									}
									gp3 = cwPedge.Evaluate(0.75);
									if (cwPedge.EndVertex.ComputeValence() == 3)
									{
										TryConvertAnomaliesToQuads(polyFaces, cwPedge.EndVertex, gp3);
									}
								}
								if (vec1CWvCCW > 135)
								{
									IwPolyEdge ccwPedge = pedge.CCWPolyEdge;
									IwVector3d gp3 = ccwPedge.Evaluate(0.25);
									if (ccwPedge.StartVertex.ComputeValence() == 3)
									{
										TryConvertAnomaliesToQuads(polyFaces, ccwPedge.StartVertex, gp3);
									}
								}
								if (vec2CWvCCW > 135)
								{
									IwPolyEdge cwPedge = pedge.CWPolyEdge;
									IwVector3d gp3 = cwPedge.Evaluate(0.75);
									if (cwPedge.EndVertex.ComputeValence() == 3)
									{
										TryConvertAnomaliesToQuads(polyFaces, cwPedge.EndVertex, gp3);
									}
								}
							}
						}
					}
				}
			}

			// Do another related fix for anomalies.
			IwTArray<IwPolyFace> deleteablePolyFaces = new IwTArray<IwPolyFace>();
			int numberofPolyEdges = 0;
			foreach (IwPolyFace pface in polyFaces)
			{
				numberofPolyEdges += pface.GetNumberOfPolyEdges(); // expected to be 4.
				IwTArray<IwPolyEdge> pedges = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyFace> failedPolyFaces = new IwTArray<IwPolyFace>();
				pface.GetPolyEdges(pedges);
				bool anyFailure = false;
				int numberOfPedges = pedges.Size;
				// A face with no edges left is queued for deletion rather than processed.
				if (numberOfPedges == 0)
				{
					deleteablePolyFaces.Add(pface);
					continue;
				}

				int processorCount = Environment.ProcessorCount;
				// The range size is the edge count divided by the processor count, with a floor of
				// 1, so a face with fewer edges than processors still gets ranges of one edge
				// each.
				Parallel.ForEach(Partitioner.Create(0, numberOfPedges, Math.Max(1, numberOfPedges / processorCount)),
					(range, loopState) => ConvertAnomaliesInRange(pedges, range, loopState, failedPolyFaces, ref anyFailure));
				if (deleteablePolyFaces.Size > 0)
				{
					this.PolyBrep.DeletePolyFaces(deleteablePolyFaces, false, true, true);
					deleteablePolyFaces = new IwTArray<IwPolyFace>();
				}
				// On failure, the failed faces are deleted and the method returns at once,
				// skipping cleanup, smoothing and merging.
				if (anyFailure)
				{
					IwAssert.Message("Anomaly conversion failed.");
					anySevenAnomalyFailure = true;
					PolyBrep.DeletePolyFaces(failedPolyFaces, false, true, true);
					return;
				}
			}
			// this is needed because some of the 3-sided faces capture a high pct angle
			// and the mesh doesn't fit well in those regions.
			// this does present a significant slowdown problem.
			PolyBrep.RemoveValence2VerticesAndDeleteDuplicateFaces();

			smoothInternal(polyFaces);
			mergeSmallEdges(polyFaces);
		}

		/// <summary>
		/// Paves a row of the paving shape by converting its nodes to quads and closures on the hinge poly face.
		/// </summary>
		/// <param name="pave">The paving shape.</param>
		/// <param name="row">The row to pave.</param>
		/// <param name="done">Set when this method stops early.</param>
		private void TryConvertAnomaliesToQuads(IwPavingShape pave, IwPavingRow row, out bool done)
		{ // May result in a problem for an adjacent row
			done = false;
			IwTArray<IwPolyEdge> intersectingPedges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> endEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPavingNode> nodes = new IwTArray<IwPavingNode>();
			nodes.Append(row); // This row's edges should have only one poly face.

			IwPolyFace polyFaceToPersist = null;
			// A row needs at least two nodes; the face of the second node is the hinge face that
			// must match the paving shape's face.
			if (nodes.Size > 1)
			{
				polyFaceToPersist = nodes[1].PolyEdge.PolyFace;
				if (polyFaceToPersist != pave.PolyFace)
				{
					done = true;
					return; // there will be an attempt to pave by another method.
				}
			}
			else
			{
				return;
			}
			// The very first and last edges of nodes need u-lengths.  The nodes in between
			// should be interpolated between the two.
			var lengthAt1 = Get3DLengthOf2DPolyEdge(nodes[0].PolyEdge.CWPolyEdge);
			var lengthAt2 = Get3DLengthOf2DPolyEdge(nodes.LastElement.PolyEdge.CCWPolyEdge);
			// When the first node's CW edge is the last node's edge, the row is a closed loop and
			// both end lengths become the mean edge length of the row.
			if (nodes[0].PolyEdge.CWPolyEdge == nodes.LastElement.PolyEdge)
			{  // this row wraps around.  The start length is therefore not a CCW point.
				if (nodes[0].NodeClass != NodeClassification.RowEnd)
				{
					double sumLength = 0;
					for (int i = 0; i < nodes.Size; i++)
					{
						IwPolyEdge pedge = nodes[i].PolyEdge;
						sumLength += Get3DLengthOf2DPolyEdge(pedge) ;
					}
					lengthAt1 = lengthAt2 = sumLength / nodes.Size;
				}
			}
			bool allLengthsCloseEnough = false;
			// If the two end lengths differ by under 10% of the maximum edge length, they are left
			// as they are instead of being raised to the lower bound.
			if (Math.Abs(lengthAt1 - lengthAt2) < 0.1 * Maximum3DEdgeLength)
			{
				allLengthsCloseEnough = true;
			}
			// Otherwise each end is kept between half and the full maximum edge length; for
			// example, with a maximum of 10, an end length of 3 becomes 5 and 12 becomes 10.
			if (lengthAt1 < 0.5 * Maximum3DEdgeLength && !allLengthsCloseEnough)
			{ // fit between  Maximum3DEdgeLength *  [.5 to 1]
				lengthAt1 = 0.5 * Maximum3DEdgeLength;
			}
			if (lengthAt1 > Maximum3DEdgeLength)
			{
				lengthAt1 = Maximum3DEdgeLength;
			}
			if (lengthAt2 < 0.5 * Maximum3DEdgeLength && !allLengthsCloseEnough)
			{
				lengthAt2 = 0.5 * Maximum3DEdgeLength;
			}
			if (lengthAt2 > Maximum3DEdgeLength)
			{
				lengthAt2 = Maximum3DEdgeLength;
			}

			// Set the node parameters to go from lengthAt1 to lengthAt2
			int startIndex = 0;
			int numIntervals = nodes.Size;
			// An already paved first node keeps its length, so interpolation starts at the second
			// node with one fewer interval.
			if (nodes[0].AlreadyPaved)
			{ // may need to develop the start point
				startIndex = 1;
				numIntervals -= 1; // reduce by 1 since lengthAt1 is already determined.
			}
			for (int i = startIndex; i < nodes.Size; i++)
			{
				// Target lengths are linear from lengthAt1 toward lengthAt2; with 4 nodes, lengths
				// of 5 and 8 give 5, 5.75, 6.5 and 7.25, and the last node never reaches lengthAt2
				// exactly.
				var x = i * 1.0 / numIntervals;
				if (startIndex is 1)
				{ // see above
					x = (i - 1.0) / numIntervals;
				}
				var currentPedge = nodes[i].PolyEdge;
				var value = lengthAt1 + x * (lengthAt2 - lengthAt1);
				IterativelyRefineLengthAtPolyVertex(currentPedge.StartVertex, value);
			}

			bool polyFaceChanged = false; // start on the hinge poly face
			for (int index = 0; index < nodes.Size; index++)
			{
				IwPavingNode node = nodes[index];
				if (node.AlreadyPaved) continue;
				if (node.PolyEdge.PolyFace == polyFaceToPersist)
				{
					node.AlreadyPaved = true;
					polyFaceToPersist.GetPolyEdges(endEdges);
					// A hinge face with four edges or fewer is already a quad, so nothing on this
					// row needs conversion.
					if (endEdges.Size <= 4) break; // this happens with a spur extrusion. no conversion is needed.

					if (endEdges.Size == 5)
					{ // weird. There was an edge added in TryConvertAnomaliesToQuads.
						PolyBrep.DeletePolyFace(polyFaceToPersist);
						return;
					}
					IwPolyEdge currentPedge = node.PolyEdge;
					var currentPedgeCCW = currentPedge.CWPolyEdge;
					var currentEdgeCCWm1 = currentPedgeCCW.CWPolyEdge;
					// determine the connecting edge later on

					if (currentPedge.CCWVector.AngleBetweenInDegrees(currentPedgeCCW.CWVector) < 30) // 15
					{ // this is a free-hanging face not connected to another face by its start and end.
						if (MyExtensionsQuadTess.GetAge(currentPedge.StartVertex) == 0)
						{
							if (!TryToCreateFreeHangingFace(currentPedgeCCW.StartPoint, currentPedge.EndPoint, intersectingPedges))
							{ // it didn't work out.
								if (TryConvertToQuads(currentPedge, currentPedge.PolyFace, currentPedgeCCW.StartVertex, currentPedge.EndVertex, out IwPolyEdge cp1, out IwPolyEdge cp2, out _) && !polyFaceChanged) // only need this once per row
								{
									SetPolyFaceToANewPolyFace(row, nodes, out _);
								}
								if (cp1 != null)
								{
									intersectingPedges.Add(cp1);
									intersectingPedges.Add(cp2);
									// The new closing edges are recorded so later nodes can check
									// against them, and the row moves to the next node.
									continue;
								}
							}
						}
						done = true;
						return;
					}
					var dist = GetPoint(currentPedgeCCW.StartVertex).DistanceBetween(GetPoint(currentPedgeCCW.EndVertex));
					var dist1 = GetPoint(currentPedge.StartVertex).DistanceBetween(GetPoint(currentPedge.EndVertex));
					var dist2 = GetPoint(currentEdgeCCWm1.StartVertex).DistanceBetween(GetPoint(currentEdgeCCWm1.EndVertex));
					var dist5 = Math.Max(dist, Math.Max(dist1, dist2));
					var dist3 = GetPoint(currentPedge.EndVertex).DistanceBetween(GetPoint(currentEdgeCCWm1.StartVertex));
					var d1p = currentPedge.Length();
					var d2p = currentPedgeCCW.Length();
					bool canClose = true;
					var d3p = Math.Max(d1p, Math.Max(d2p, dist2));
					// Closing is ruled out when the closing chord is over 1.3 times the longest of
					// the three nearby edges.
					if (dist3 > 1.3 * d3p)
					{
						canClose = false;
					}
					if (canClose)
					{ // is the length okay?
						canClose = FaceHasOnlyOneShortEdge(currentPedge.EndPoint, currentEdgeCCWm1.StartPoint);
					}
					// Closing is tried only when the closing chord is also under 1.3 times the
					// maximum edge length.
					if (dist3 < Maximum3DEdgeLength * 1.3  // 5
							&& canClose)
					{ // We know the start of the row and the end of the row.
					  // But the start and end may have no Radial, and therefore no adjacent face.
					  // In this case, the mesh must be used to determine if there is an existing closure face.	
						var angle1 = ComputeAngleOfFirstSegmentInAnteClockwiseDirectionToSecond(currentPedge);
						var angle2 = ComputeAngleOfFirstSegmentInAnteClockwiseDirectionToSecond(currentPedgeCCW);
						var isCorner1 = angle1 < 180; // only valence 3 in a corner
						var isCorner2 = angle2 < 180; // only valence 3 in a corner
						if (isCorner1 && isCorner2)
						{
							if (angle1 < 170 && angle2 < 170)
							{
								// Both ends must be corners whose angles add up to within 70
								// degrees of 180.
								if (Math.Abs(angle1 + angle2 - 180) < 70) //45
								{
									if (angle1 < 30)
									{
										if (MyExtensionsQuadTess.GetAge(currentPedge.StartVertex) > 0)
										{
											done = true;
											return;
										}
									}
									if (angle2 < 30)
									{
										if (MyExtensionsQuadTess.GetAge(currentPedge.StartVertex) > 0)
										{
											// fail if there is already a connecting edge, and the faces already have adjacent faces
											var st = GetPoint(currentEdgeCCWm1.StartVertex);
											if (st.DistanceBetween(GetPoint(currentPedgeCCW.EndVertex)) < dist3)
											{
												if (TryToCloseFace(currentPedge, currentPedge.PolyFace, currentEdgeCCWm1.StartVertex, currentPedgeCCW.EndVertex, out var pedge, out _))
												{
													done = true;
													return;
												}
												if (pedge != null)
												{
													intersectingPedges.Add(pedge);
													continue;
												}
											}
										}
									}
									if (!TryToCreateFreeHangingFace(currentEdgeCCWm1.StartPoint, currentPedge.EndPoint, intersectingPedges))
									{
										if (TryToCloseFace(currentPedge, currentPedge.PolyFace, currentEdgeCCWm1.StartVertex, currentPedge.EndVertex, out IwPolyEdge closingPedge, out _) && !polyFaceChanged)
										{
											SetPolyFaceToANewPolyFace(row, nodes, out _);
										}
										if (closingPedge != null)
										{
											intersectingPedges.Add(closingPedge);
											continue;
										}
									}
									else
									{
										done = true;
										return;
									}
								}
							}
						}
						else
						{
							if (angle1 < 30)
							{ // more like a reversal
								if (FaceHasOnlyOneShortEdge(currentPedge.EndPoint, currentPedgeCCW.StartPoint))
								{
									done = true;
									return;
								}
							}
							if (angle2 < 30)
							{
								if (FaceHasOnlyOneShortEdge(currentPedge.EndPoint, currentPedgeCCW.StartPoint))
								{
									done = true;
									return;
								}
							}
						}
					}

					// convert the node to a closure region.
					TryConvertToClosure(node);
					if (index == 0)
					{
						if (node.NodeClass == NodeClassification.RowEnd)
						{ // this gets it into the RowEnd handler for index 0.
							// A RowEnd first node on the hinge face with a nearly straight angle
							// is relabelled RowEndOrSide so it can be paved as a side.
							if (node.PolyEdge.PolyFace == polyFaceToPersist)
							{
								if (node.AngleAtStartDeg > 180 - RowSideUpperTolDeg)
								{ // try to change a 3-valence side to a 2-valence RowEnd
									node.NodeClass = NodeClassification.RowEndOrSide;
								}
							}
						}
					}

					if (node.NodeClass != NodeClassification.RowEnd)
					{ // Don't tamper wiith RowEnd
						bool doBreak = false;
						bool doProceed = false;
						if (index == 0)
						{
							doProceed = true;
						}
						else if (index == 1)
						{
							if (nodes[0].AngleAtStartDeg > 180 - RowSideUpperTolDeg)
							{
								node.NodeClass = NodeClassification.RowSide;
								doProceed = true;
							}
						}
						else if (node.PolyEdge.CWPolyEdge != nodes[index - 1].PolyEdge)
						{
							doProceed = true;
						}
						if (doProceed)
						{
							if (node.NodeClass == NodeClassification.RowEndOrSide)
							{
								if (index == 0)
								{
									if (nodes.Size < 2)
									{
										IwAssert.Fails();
									}
									Create_Quads(node, nodes[1], intersectingPedges, out done);
									if (done) return;
									// Create_Quads uses two nodes, so index is advanced past the
									// second one.
									index++;
									doBreak = true;
								}
								else
								{
									doBreak = true;
								}
							}
							if (!doBreak)
							{
								if (node.NodeClass == NodeClassification.RowSide || node.NodeClass == NodeClassification.RowSideOrCorner)
								{
									if (nodes.Size > index + 1)
									{
										Create_Quads(node, nodes[index + 1], intersectingPedges, out done);
										if (done) return;
										index++;
										doBreak = true;
									}
									else
									{
										IwAssert.Message("We need more nodes to finish this. The algorithm needs to be improved.");
										done = true;
										return;
									}
								}
							}
							if (!doBreak)
							{
								if (node.NodeClass == NodeClassification.RowCorner)
								{
									if (nodes.Size < 2)
									{
										IwAssert.Fails();
									}
									// Corners are split at one third and one half along the node.
									Create_Quads2(node, 0.3333333333333333, 0.5, intersectingPedges, out done);
									if (done) return;
									doBreak = true;
								}
							}
						}
						if (!doBreak)
						{
							bool newPolyFaceSet = false;
							if (index == 1)
							{
								if (nodes[0].NodeClass == NodeClassification.RowEnd)
								{ // Now is a good time to clean it up.  
									SetPolyFaceToANewPolyFace(row, nodes, out newPolyFaceSet);
								}
							}
							if (node.NodeClass == NodeClassification.RowSide || node.NodeClass == NodeClassification.RowSideOrCorner || node.NodeClass == NodeClassification.RowEndOrSide)
							{
								var newpface = Create_ClosureVertex(node, 0.5, true, out IwPolyFace nface, intersectingPedges, out done);
								if (done) return;
								if (newpface == IwStatus.OK)
								{
									doBreak = true;
									// A single & is used, so both operands are always evaluated;
									// each is a plain bool here, so the result matches &&.
									if (row.PreviousRow.Size == 1 & newPolyFaceSet)
									{
										polyFaceToPersist = node.PolyEdge.PolyFace;
									}
									if (nface != null)
									{ // polyface has changed for next time.
										polyFaceToPersist = nface;
									}
								}
								else
								{
									if (nodes.Size > index + 1 && nodes[index + 1].NodeClass != NodeClassification.RowCorner)
									{ // try to pave these two units.
										Create_Quads(node, nodes[index + 1], intersectingPedges, out done);
										if (done) return;
										index++;
										node = nodes[index];
										doBreak = true;
									}
									else
									{
										done = true;
										return;
									}
								}
							}
							if (node.NodeClass == NodeClassification.RowCorner || node.NodeClass == NodeClassification.RowCornerOrReversal)
							{
								// Corners place the closure vertex at two thirds along the edge,
								// reversals at three quarters.
								Create_ClosureVertex(node, 0.6666666666666666, true, out IwPolyFace nface, intersectingPedges, out done);
								if (done) return;
								if (nface != null)
								{
									polyFaceToPersist = nface;
								}
								else
								{
									doBreak = true;
									if (row.PreviousRow.Size == 1 & newPolyFaceSet)
									{
										polyFaceToPersist = node.PolyEdge.PolyFace;
									}
									var status = ClosuresForRowCorner(node, 0.3333333333333333, 0.5, intersectingPedges, out done);
									if (done || status == IwStatus.Error)
									{
										return;
									}
								}
							}
							if (node.NodeClass == NodeClassification.RowReversal)
							{
								Create_ClosureVertex(node, 0.75, true, out _, intersectingPedges, out done);
								if (done) return;
								doBreak = true;
								if (row.PreviousRow.Size == 1 & newPolyFaceSet)
								{
									polyFaceToPersist = node.PolyEdge.PolyFace;
								}
								// A reversal needs two more closures, at 0.5/0.625 and 0.25/0.375,
								// so the turn is filled on both sides.
								var status = ClosuresForRowCorner(node, 0.5, 0.625, intersectingPedges, out done);
								if (done || status == IwStatus.Error)
								{
									return;
								}
								status = ClosuresForRowCorner(node, 0.25, 0.375, intersectingPedges, out done);
								if (done || status == IwStatus.Error)
								{
									return;
								}
							}
						}
						if (doBreak)
						{ // polyface has changed for next time.
							polyFaceChanged = true;
						}
					}
					// On the last node with a connecting edge, the row's last gap is closed if its
					// span is under 1.5 times the maximum edge length.
					if (index == nodes.Size - 1)
					{
						if (node.ConnectingPolyEdge != null)
						{
							var xp1 = node.PolyEdge.CWPolyEdge.StartVertex;
							var xp2 = node.PolyEdge.CCWPolyEdge.EndVertex;
							try
							{
								if (xp1.Point.DistanceBetween(xp2.Point) < this.Maximum3DEdgeLength * 1.5)
								{
									TryToCloseFace(node.PolyEdge, node.PolyEdge.PolyFace, xp1, xp2, out IwPolyEdge ne, out bool ascb);
									if (row.NextRow.Size > 1)
									{
										// The next row's first node is marked paved and its second
										// node gets the new closing edge as its connecting edge.
										row.NextRow[0].AlreadyPaved = true;
										row.NextRow[1].ConnectingPolyEdge = ne;
									}
									if (ne != null)
									{
										intersectingPedges.Add(ne);
									}
									if (ascb)
									{  // affected face will need votes to be ascb next time.
									   // This occurs when the new face is the smoothest option
										IwTArray<IwPolyFace> affectedPolyFaces = new IwTArray<IwPolyFace>();
										affectedPolyFaces.Add(ne.PolyFace);
										IwTArray<IwPolyFace> sweepPolyFaces = new IwTArray<IwPolyFace>();
										SetMeshNormalVoteInfo(affectedPolyFaces, ne.Radial, sweepPolyFaces, true);
									}
								}
							}
							catch
							{
								IwAssert.Message("This should not happen");
							}
							if (polyFaceToPersist == null) IwAssert.Fails();

							// The paving shape keeps the latest hinge face so the next row starts
							// on the face these closures left behind.
							pave.PolyFace = polyFaceToPersist;
							return;
						}
					}
				}
			}
			if (polyFaceToPersist == null) IwAssert.Fails();

			pave.PolyFace = polyFaceToPersist;
		}
	}
}
