/*
 * Gives a small set of triangles, those whose corners have four or five outgoing edges, hand-built
 * vertex positions instead of the base subdivision rules. SetupDefaultAttributes finds those
 * triangles and records one edge per triangle in m_specialCaseSetupEdgeSet. Every later step walks
 * the vertices around such an edge by hopping to the mate edge and then to its counter-clockwise
 * successor. SetupForSmoothingBeforeSplit fills per-vertex and per-edge positions,
 * SetupForSmoothingAfterSplit moves the per-edge ones onto vertices and empties the edge maps, and
 * ComputeUpdatedVertexPoint returns them. ComputeSpecialPointsOnLimitSurface fills a separate map
 * that EvaluatePointOnLimit reads, and any vertex missing from a map falls back to the base class.
 */
namespace Teltazo.SolidsSharp.Polygon
{
    using System.Collections.Generic;
    using Teltazo.SolidsSharp.Core;
    public class IwSSWrapMeshEvaluator : IwSSPIXARCatmulClarkLoopEvaluator
    {
		#region Special Case Data 
            /// <summary>
            /// Limit positions keyed by vertex, filled by ComputeSpecialPointsOnLimitSurface and
            /// read by EvaluatePointOnLimit.
            /// </summary>
            Dictionary<IwSSVertex, IwVector3d> specialCaseLimitPositions = new Dictionary<IwSSVertex, IwVector3d>();
		    /// <summary>
		    /// Vertex positions that replace the base smoothing rule: filled before the split,
		    /// extended after it with the edge entries, and read by ComputeUpdatedVertexPoint.
		    /// </summary>
		    Dictionary<IwSSVertex, IwVector3d> specialPositionBeforeSplit = new Dictionary<IwSSVertex, IwVector3d>();
		    /// <summary>
		    /// Edge-point stencils keyed by an edge; after the split each value is moved to that
		    /// edge's end vertex.
		    /// </summary>
		    Dictionary<IwSSEdge, IwVector3d> specialEdgeCaseEval = new Dictionary<IwSSEdge, IwVector3d>();
		    /// <summary>
		    /// Averages keyed by the recorded edge; after the split each value moves to the end
		    /// vertex of that edge's counter-clockwise successor.
		    /// </summary>
		    Dictionary<IwSSEdge, IwVector3d> specialEdgeCaseEval2 = new Dictionary<IwSSEdge, IwVector3d>();
		    /// <summary>
		    /// One edge per qualifying triangle, chosen in SetupDefaultAttributes, and every
		    /// special-case loop starts from these edges. Because this is a set, finding the same
		    /// edge again adds nothing.
		    /// </summary>
		    HashSet<IwSSEdge> m_specialCaseSetupEdgeSet = new HashSet<IwSSEdge>();
		#endregion

		#region Public Methods
			public IwSSWrapMeshEvaluator()
			{
			}
		#endregion

		#region Public Methods: Limit Surface Evaluation
            public override IwVector3d EvaluatePointOnLimit(IwSSVertex vertex)
            {
                // A stored special position wins over the base evaluation; vertices without one,
                // which is every vertex when the map is empty, use the base limit rule.
                if (!specialCaseLimitPositions.ContainsKey(vertex))
                    return base.EvaluatePointOnLimit(vertex);
                else
                    return specialCaseLimitPositions[vertex];
            }
        #endregion

        #region Public Methods
			public override void ComputeSpecialPointsOnLimitSurface(int subdLevel)
			{
			    // Cleared first so positions from an earlier level never carry over. Levels other
			    // than 0 and 1 leave the map empty, so every vertex then uses the base rule.
			    specialCaseLimitPositions.Clear();

			    if (subdLevel == 0)
			    {
				    // Each branch walks the faces around the start vertex: from an edge, its mate
				    // and then the mate's counter-clockwise edge give the next spoke. Any missing
				    // mate ends the walk for this edge, and vertices not yet stored fall back to
				    // the base rule.
				    foreach (IwSSEdge edge in m_specialCaseSetupEdgeSet)
				    {
					    IwSSVertex sv = edge.StartVertex;
					    // Skips edges whose start vertex was already set by an earlier edge, so
					    // the first such edge in set order decides the position.
					    if(specialCaseLimitPositions.ContainsKey(sv))
						    continue;

					    // Regular limit stencil: weight 16 for the vertex, 4 for each of four edge
					    // neighbours and 1 for each of four diagonal neighbours, 36 in total. If
					    // all nine points equal p, (16p + 16p + 4p)/36 gives back p.
					    IwVector3d position = 16.0 * sv.m_point;
					    var ccw = edge.m_CCWE;

					    // At level 0 the first edge neighbour is the midpoint of the next edge in
					    // the face rather than a vertex.
					    IwVector3d edgeCenter = (ccw.StartPoint + ccw.EndPoint) / 2.0;

					    if(edge.m_mateEdge != null)
					    {
						    IwVector3d e0_pos0 = edge.m_mateEdge.m_CWE.StartPoint;
						    position += 4.0 * edgeCenter + e0_pos0;

						    IwSSEdge e1 = edge.m_mateEdge.m_CCWE;
						    IwVector3d e1Center = e1.EndPoint;
						    if (e1.m_mateEdge != null)
						    {
							    IwVector3d e1_pos0 = e1.m_mateEdge.m_CWE.StartPoint;
							    position += 4.0 * e1Center + e1_pos0;

							    IwSSEdge e2 = e1.m_mateEdge.m_CCWE;
							    IwVector3d e2Center = e2.EndPoint;
							    if (e2.m_mateEdge != null)
							    {
								    IwVector3d e2_pos0 = e2.m_mateEdge.m_CWE.StartPoint;
								    position += 4.0 * e2Center + e2_pos0;

								    IwSSEdge e3 = e2.m_mateEdge.m_CCWE;
								    IwVector3d e3Center = e3.EndPoint;
								    if (e3.m_mateEdge != null)
								    {
									    IwVector3d e3_pos0 = e3.m_mateEdge.m_CCWE.EndPoint;
									    position += 4.0 * e3Center + e3_pos0;
									    // Dividing by the total weight 36 makes the result an
									    // affine average of the points.
									    position /= 36.0;

									    specialCaseLimitPositions.Add(sv, position);

									    // Edge 2 and its adjacent neighbors
									    IwVector3d e2_position = (3.0 * e1.StartPoint + e1Center) / 4.0;
									    // These points lie three quarters toward the start of
									    // their edge and stand in for neighbours of the end vertex
									    // and of the third vertex. For a start at (0,0,0) and an
									    // end at (4,0,0), (3·0 + 4)/4 gives (1,0,0).
									    IwVector3d e3_position = (3.0 * e3.StartPoint + e3Center) / 4.0;

									    IwSSVertex ev = edge.EndVertex;
									    // End-vertex stencil: the two quarter points take the
									    // place of one edge neighbour (weight 4) and one diagonal
									    // (weight 1) in the same 16/4/1 scheme.
									    position = 16.0 * ev.m_point + 4.0 * e2_position + e3_position;

									    if(ccw.m_mateEdge != null)
									    {
										    e3_pos0 = ccw.m_mateEdge.m_CWE.StartPoint;
										    position += 4.0 * ccw.EndPoint + e3_pos0;
										    IwSSEdge e0 = ccw.m_mateEdge.m_CCWE;

										    if(e0.m_mateEdge != null)
										    {
											    e1_pos0 = e0.m_mateEdge.m_CWE.StartPoint;
											    position += 4.0 * e0.EndPoint + e1_pos0;

											    IwSSEdge e_prev = e0.m_mateEdge.m_CCWE;
											    if(e_prev.m_mateEdge != null)
											    {
													e2_pos0 = e_prev.m_mateEdge.m_CWE.StartPoint;
													position += 4.0 * e_prev.EndPoint + e2_pos0;
													position /= 36.0;

													// The ContainsKey guards keep the first value stored
													// for a vertex that several recorded edges reach,
													// since Dictionary.Add throws on a duplicate key.
													if (!specialCaseLimitPositions.ContainsKey(ev))
														specialCaseLimitPositions.Add(ev, position);

												    // Edge 0 and its adjacent neighbors
												    IwSSEdge e0_pre = edge.m_CWE;

												    // Third vertex, the start of the clockwise edge,
												    // uses the same quarter points with their weights
												    // swapped: e3_position gets 4 and e2_position gets
												    // 1.
												    position = 16.0 * e0_pre.StartPoint + 4.0 * e3_position + e2_position;
												    if(ccw.m_CCWE.m_mateEdge != null)
												    {
													    IwSSEdge ee2 = ccw.m_CCWE.m_mateEdge.m_CCWE;
													    e3_pos0 = ee2.m_CCWE.EndPoint;
													    position += 4.0 * ee2.EndPoint + e3_pos0;

													    if(ee2.m_mateEdge != null)
													    {
														    IwSSEdge ee3 = ee2.m_mateEdge.m_CCWE;
														    e0_pos0 = ee3.m_CCWE.EndPoint;
														    position += 4.0 * ee3.EndPoint + e0_pos0;
														    if(ccw.m_mateEdge != null)
														    {
															    e2_pos0 = ccw.m_mateEdge.m_CCWE.EndPoint;
															    position += 4.0 * ccw.StartPoint + e2_pos0;
															    position /= 36.0;
															    if (!specialCaseLimitPositions.ContainsKey(e0_pre.StartVertex))
																    specialCaseLimitPositions.Add(e0_pre.StartVertex, position);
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
				    }
			    }
			    else if(subdLevel == 1)
			    {
				    // Level 1 follows the same walk one spoke further and may store up to four
				    // vertices of the face ahead of edge: its start, the end of e0, edge's end and
				    // the end of e1.
				    foreach (IwSSEdge edge in m_specialCaseSetupEdgeSet)
				    {
					    IwSSVertex sv = edge.StartVertex;
					    if(specialCaseLimitPositions.ContainsKey(sv))
						    continue;

					    IwVector3d position = 16.0 * sv.m_point;
					    var e0 = edge.m_CCWE;
					    var e1 = e0.m_CCWE;

					    // At this level the first edge neighbour is e0's end vertex itself, not a
					    // midpoint.
					    IwVector3d e1Center = e0.EndPoint;

					    if(edge.m_mateEdge != null)
					    {
						    IwVector3d e1_pos0 = edge.m_mateEdge.m_CWE.StartPoint;
						    position += 4.0 * e1Center + e1_pos0;

						    IwSSEdge e2 = edge.m_mateEdge.m_CCWE;
						    IwVector3d e2Center = e2.EndPoint;
						    if (e2.m_mateEdge != null)
						    {
							    IwVector3d e2_pos0 = e2.m_mateEdge.m_CWE.StartPoint;
							    position += 4.0 * e2Center + e2_pos0;

							    IwSSEdge e3 = e2.m_mateEdge.m_CCWE;
							    IwVector3d e3Center = e3.EndPoint;
							    if (e3.m_mateEdge != null)
							    {
								    IwVector3d e3_pos0 = e3.m_mateEdge.m_CWE.StartPoint;
								    position += 4.0 * e3Center + e3_pos0;

								    IwSSEdge e4 = e3.m_mateEdge.m_CCWE;
								    IwVector3d e4Center = e4.EndPoint;
								    if (e4.m_mateEdge != null)
								    {
									    IwVector3d e4_pos0 = e4.m_mateEdge.m_CCWE.EndPoint;
									    position += 4.0 * e4Center + e4_pos0;
									    position /= 36.0;

									    if (!specialCaseLimitPositions.ContainsKey(sv))
										    specialCaseLimitPositions.Add(sv, position);

									    // Quarter points along e2 and e4, used in place of
									    // neighbours in the next three stencils.
									    IwVector3d e2_position = (3.0 * e2.StartPoint + e2Center) / 4.0;
									    IwVector3d e3_position = (3.0 * e4.StartPoint + e4Center) / 4.0;

									    //2ND VERTEX ON CAGE FACE
									    IwSSEdge e0_pre = e0.m_CCWE;
									    // Weights so far are 16 + 4 + 1 + 4 + 1 = 26. The two mate
									    // steps below each add 4 + 1, which brings the total to
									    // the 36 divided out later.
									    position = 16.0 * e0_pre.StartPoint;
									    position += 4.0 * e0.StartPoint + e2_position;
									    position += 4.0 * edge.StartPoint + e3_position;
									    if(e0_pre.m_mateEdge != null)
									    {
										    IwVector3d cw_pre = e0_pre.m_mateEdge.m_CWE.StartPoint;
										    position += 4.0 * e0_pre.EndPoint + cw_pre;

										    if(e0.m_mateEdge != null)
										    {
											    IwVector3d ccw_e0 = e0.m_mateEdge.m_CCWE.EndPoint;
											    position += 4.0 * e0.m_mateEdge.m_CWE.StartPoint + ccw_e0;

											    //CALC NEW POINT
											    position /= 36.0;
											    if (!specialCaseLimitPositions.ContainsKey(e0_pre.StartVertex))
												    specialCaseLimitPositions.Add(e0_pre.StartVertex, position);

											    //3RD VERTEX ON CAGE FACE
											    IwSSVertex ev = edge.EndVertex;

											    position = 16.0 * ev.m_point;
											    position += 4.0 * e2_position;
											    position += e3_position;
											    // ccw_e0 is reused here to hold a diagonal point;
											    // its value from the second vertex is no longer
											    // needed.
											    ccw_e0 = e0.m_mateEdge.m_CWE.StartPoint;
											    position += 4.0 * e0.EndPoint + ccw_e0;

											    IwSSEdge e_prev = e0.m_mateEdge.m_CCWE;
											    if(e_prev.m_mateEdge != null)
											    {
												    e1_pos0 = e_prev.m_mateEdge.m_CWE.StartPoint;
												    position += 4.0 * e_prev.EndPoint + e1_pos0;

												    IwSSEdge e_next = e_prev.m_mateEdge.m_CCWE;
												    if(e_next.m_mateEdge != null)
												    {
													    e2_pos0 = e_next.m_mateEdge.m_CWE.StartPoint;
													    position += 4.0 * e_next.EndPoint + e2_pos0;
													    position /= 36.0;
													    if (!specialCaseLimitPositions.ContainsKey(ev))
														    specialCaseLimitPositions.Add(ev, position);

													    //4TH VERTEX ON CAGE FACE
													    IwSSVertex lastVertex = e1.EndVertex;
													    // Fourth vertex mirrors the third, with the quarter
													    // points' weights swapped.
													    position = 16.0 * lastVertex.m_point;
													    position += 4.0 * e3_position;
													    position += e2_position;
													    if(e1.m_CCWE.m_mateEdge != null)
													    {
														    var prev_e0 = e1.m_CCWE.m_mateEdge.m_CCWE;
														    e4_pos0 = prev_e0.m_CCWE.EndPoint;
														    position += 4.0 * prev_e0.EndPoint + e4_pos0;
														    if(prev_e0.m_mateEdge != null)
														    {
															    IwSSEdge ee2 = prev_e0.m_mateEdge.m_CCWE;
															    e3_pos0 = ee2.m_CCWE.EndPoint;
															    position += 4.0 * ee2.EndPoint + e3_pos0;
															    if(e1.m_mateEdge != null)
															    {
																    e1_pos0 = e1.m_mateEdge.m_CCWE.EndPoint;
																    position += 4.0 * e1.StartPoint + e1_pos0;
																    position /= 36.0;
																    if (!specialCaseLimitPositions.ContainsKey(lastVertex))
																	    specialCaseLimitPositions.Add(lastVertex, position);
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
					    }
				    } //for
			    }//else
		    }

			public override IwVector3d ComputeUpdatedVertexPoint(IwSSVertex vertex)
			{
				// Special positions apply only once the executive's current level is above 0. At
				// level 0 every vertex uses the base rule even if the map has entries.
				if(m_pGeomExecutive.m_currentSubdivisionLevel > 0)
				{
					if(specialPositionBeforeSplit.ContainsKey(vertex))
						return specialPositionBeforeSplit[vertex];
				}
				return base.ComputeUpdatedVertexPoint(vertex);
			}

			public override void SetupForSmoothingBeforeSplit(IwSSBrep brep, int currentSubdivisionLevel, bool useLimitPoint)
			{
				// Only the vertex map is cleared here. The two edge maps are emptied at the end of
				// SetupForSmoothingAfterSplit, so they start empty only when the two calls
				// alternate.
				specialPositionBeforeSplit.Clear();
				// Level 1 and levels above 1 build the same kinds of entries from different
				// neighbour points; levels 0 and below store nothing.
				if(currentSubdivisionLevel == 1)
				{
					foreach (IwSSEdge edge in m_specialCaseSetupEdgeSet)
					{
						IwSSVertex sv = edge.StartVertex;
						if(edge.m_mateEdge != null)
						{
							// Regular vertex stencil: 36 for the vertex, 6 for each of four edge
							// neighbours and 1 for each of four diagonals, divided by 64. At level
							// 1 one edge neighbour is the midpoint of edge's end and its
							// successor's end.
							IwVector3d position = 36.0 * sv.m_point;
							position += 6.0 * (edge.EndPoint + edge.m_CCWE.EndPoint) / 2.0;
							IwSSEdge e0 = edge.m_mateEdge.m_CCWE;
							position += 6.0 * e0.EndPoint;
							if(e0.m_mateEdge != null)
							{
								IwSSEdge e1 = e0.m_mateEdge.m_CCWE;
								position += 6.0 * e1.EndPoint;

								if(e1.m_mateEdge != null)
								{
									IwSSEdge e2 = e1.m_mateEdge.m_CCWE;
									position += 6.0 * e2.EndPoint;
									position += e0.m_CCWE.EndPoint;
									position += e1.m_CCWE.EndPoint;
									position += e2.m_CCWE.EndPoint;
									if(e2.m_mateEdge != null)
									{
										position += e2.m_mateEdge.m_CCWE.m_CCWE.EndPoint;
										position /= 64.0;
										if (!specialPositionBeforeSplit.ContainsKey(sv))
											specialPositionBeforeSplit.Add(sv, position);

										// Points one eighth of the way along e0 and e2 from their
										// start: with a start at (0,0,0) and an end at (8,0,0),
										// (7·0 + 8)/8 gives (1,0,0). They stand in for neighbours
										// in the edge and vertex stencils below.
										IwVector3d posE0 = (7.0 * e0.StartPoint + e0.EndPoint) / 8.0;
										IwVector3d posE2 = (7.0 * e2.StartPoint + e2.EndPoint) / 8.0;

										IwSSEdge e_c8 = edge.m_CCWE;
										// Edge stencil with weight 6 on each end and 1 on each of
										// four side points, 16 in total.
										position = 6.0 * e_c8.StartPoint + 6.0 * e_c8.EndPoint;
										IwSSEdge pair = e_c8.m_mateEdge;
										position += posE0 + posE2 + pair.m_CCWE.EndPoint + pair.m_CWE.StartPoint;
										position /= 16.0;
										if (!specialEdgeCaseEval.ContainsKey(e_c8))
											specialEdgeCaseEval.Add(e_c8, position);


										// Sum of two 16-weight edge stencils divided by 32. The
										// first uses edge's own start; the second puts posE0 in
										// place of that start and posE2 in place of one side
										// point.
										position = 6.0 * edge.EndPoint + 6.0 * edge.StartPoint;
										position += edge.StartPoint + edge.m_mateEdge.m_CCWE.EndPoint + e_c8.EndPoint + edge.m_mateEdge.m_CWE.StartPoint;
										position += 6.0 * edge.EndPoint + 6.0 * posE0;
										position += posE2 + edge.m_mateEdge.m_CCWE.EndPoint + e_c8.EndPoint + edge.m_mateEdge.m_CWE.StartPoint;
										position /= 32.0;
										if (!specialEdgeCaseEval.ContainsKey(edge))
											specialEdgeCaseEval.Add(edge, position);

										IwSSEdge eC_n = edge.m_CWE;

										if(eC_n.m_mateEdge != null)
										{
											// Same two-stencil average for the clockwise neighbour
											// edge: in the second half posE2 replaces its end and
											// posE0 replaces edge's start.
											position = 6.0 * eC_n.StartPoint + 6.0 * eC_n.EndPoint;
											position += edge.StartPoint + e_c8.StartPoint + eC_n.m_mateEdge.m_CCWE.EndPoint + eC_n.m_mateEdge.m_CWE.StartPoint;
											position += 6.0 * eC_n.StartPoint + 6.0 * posE2;
											position += posE0 + e_c8.StartPoint + eC_n.m_mateEdge.m_CCWE.EndPoint + eC_n.m_mateEdge.m_CWE.StartPoint;
											position /= 32.0;
											if (!specialEdgeCaseEval.ContainsKey(eC_n))
												specialEdgeCaseEval.Add(eC_n, position);
										}

										// Plain average of four points, stored under edge but
										// applied after the split to the end of edge's successor.
										IwVector3d eP_posn = (edge.EndPoint + edge.m_CCWE.EndPoint + posE0 + posE2) / 4.0;
										if (!specialEdgeCaseEval2.ContainsKey(edge))
											specialEdgeCaseEval2.Add(edge, eP_posn);

										// Vertex stencils for the ends of edge and e_c8 need the
										// mates named in these conditions; without them those
										// vertices keep the base rule.
										if(e_c8.m_mateEdge != null && e_c8.m_mateEdge.m_CCWE.m_mateEdge != null)
										{
											position = 36.0 * edge.EndPoint ;
											IwSSEdge e_c = edge.m_mateEdge;
											position += 6.0 * edge.m_CCWE.EndPoint + 6.0 * posE0 + 6.0 * e_c.m_CWE.StartPoint + 6.0 * e_c8.m_mateEdge.m_CCWE.EndPoint;
											position += posE2 + e0.EndPoint + e_c8.m_mateEdge.m_CWE.StartPoint + e_c8.m_mateEdge.m_CCWE.m_mateEdge.m_CWE.StartPoint ;
											position /= 64.0;
											if(!specialPositionBeforeSplit.ContainsKey(edge.EndVertex))
												specialPositionBeforeSplit.Add(edge.EndVertex,   position);
										}

										if(e_c8.m_mateEdge != null && e_c8.m_mateEdge.m_CWE.m_mateEdge != null)
										{
											position = 36.0 * e_c8.EndPoint ;
											IwSSEdge e_c = edge.m_CWE.m_mateEdge;
											position += 6.0 * e_c8.StartPoint + 6.0 * posE2 + 6.0 * e_c.m_CCWE.EndPoint + 6.0 * e_c8.m_mateEdge.m_CWE.StartPoint;
											position += posE0 + e2.EndPoint + e_c8.m_mateEdge.m_CCWE.EndPoint + e_c8.m_mateEdge.m_CWE.m_mateEdge.m_CCWE.EndPoint;
											position /= 64.0;
											if(!specialPositionBeforeSplit.ContainsKey(e_c8.EndVertex))
												specialPositionBeforeSplit.Add(e_c8.EndVertex,  position);
										}
									}
								}
							}
						}
					}
				}
				else if(currentSubdivisionLevel > 1)
				{
					// Above level 1 the end of edge's successor replaces the level-1 midpoint, and
					// the neighbouring edges prev and next get stencils too.
					foreach (IwSSEdge edge in m_specialCaseSetupEdgeSet)
					{
						IwSSVertex sv = edge.StartVertex;
						if(edge.m_mateEdge != null)
						{
							IwVector3d position = 36.0 * sv.m_point;
							position += 6.0 * edge.m_CCWE.EndPoint;
							IwSSEdge e0 = edge.m_mateEdge.m_CCWE;
							position += 6.0 * e0.EndPoint;
							if(e0.m_mateEdge != null)
							{
								IwSSEdge e1 = e0.m_mateEdge.m_CCWE;
								position += 6.0 * e1.EndPoint;

								if(e1.m_mateEdge != null)
								{
									IwSSEdge e2 = e1.m_mateEdge.m_CCWE;
									position += 6.0 * e2.EndPoint;
									position += e0.m_CCWE.EndPoint;
									position += e1.m_CCWE.EndPoint;
									position += e2.m_CCWE.EndPoint;
									if(e2.m_mateEdge != null)
									{
										position += e2.m_mateEdge.m_CCWE.m_CCWE.EndPoint;
										position /= 64.0;
										if (!specialPositionBeforeSplit.ContainsKey(sv))
											specialPositionBeforeSplit.Add(sv, position);

										IwVector3d posE0 = (7.0 * e0.StartPoint + e0.EndPoint) / 8.0;
										IwVector3d posE2 = (7.0 * e2.StartPoint + e2.EndPoint) / 8.0;

										IwSSEdge prev = edge.m_CCWE;
										position = 36.0 * prev.EndPoint;
										// A missing mate skips the rest of this edge, but the
										// position already stored for sv stays.
										if (prev.m_mateEdge == null)
											continue;
										IwSSEdge pairPrev = prev.m_mateEdge;
										IwSSEdge next = prev.m_CCWE;
										IwSSEdge pairNext = next.m_mateEdge;
										if (pairNext == null)
											continue;

										position += 6.0 * prev.StartPoint + 6.0 * next.EndPoint + 6.0 * pairPrev.m_CWE.StartPoint + 6.0 * next.m_CCWE.EndPoint;
										position += posE0 + posE2 + pairPrev.m_CCWE.EndPoint + pairNext.m_CWE.StartPoint;
										position /= 64.0;
										if (!specialPositionBeforeSplit.ContainsKey(prev.EndVertex))
											specialPositionBeforeSplit.Add(prev.EndVertex, position);

										// Weights 1.5 + 1.5 + 1 + 1 + 1 sum to 6, so this is a
										// weighted average.
										IwVector3d posE0_update = (1.5 * posE0 + 1.5 * posE2 + prev.EndPoint + prev.StartPoint + next.EndPoint) / 6.0;
										if (!specialEdgeCaseEval2.ContainsKey(edge))
											specialEdgeCaseEval2.Add(edge, posE0_update);

										// Same 32-weight double edge stencil as at level 1, with
										// prev's end in place of e_c8's end.
										position = 6.0 * edge.EndPoint + 6.0 * edge.StartPoint;
										position += edge.StartPoint + edge.m_mateEdge.m_CCWE.EndPoint + prev.EndPoint + edge.m_mateEdge.m_CWE.StartPoint;
										position += 6.0 * posE0 + 6.0 * edge.EndPoint;
										position += posE2 + edge.m_mateEdge.m_CCWE.EndPoint + prev.EndPoint + edge.m_mateEdge.m_CWE.StartPoint;
										position /= 32.0;
										if (!specialEdgeCaseEval.ContainsKey(edge))
											specialEdgeCaseEval.Add(edge, position);

										IwSSEdge edge_n = edge.m_CWE;

										if(edge_n.m_mateEdge != null)
										{
											position = 6.0 * edge_n.StartPoint + 6.0 * edge_n.EndPoint;
											position += edge.StartPoint + prev.StartPoint + edge_n.m_mateEdge.m_CCWE.EndPoint + edge_n.m_mateEdge.m_CWE.StartPoint;
											position += 6.0 * edge_n.StartPoint + 6.0 * posE2;
											position += posE0 + prev.StartPoint + edge_n.m_mateEdge.m_CCWE.EndPoint + edge_n.m_mateEdge.m_CWE.StartPoint;
											position /= 32.0;
											if (!specialEdgeCaseEval.ContainsKey(edge_n))
												specialEdgeCaseEval.Add(edge_n, position);
										}


										// 16-weight edge stencils for prev and next, each using
										// posE0 and posE2 as two of its side points.
										position = 6.0 * prev.EndPoint + 6.0 * prev.StartPoint;
										position += posE2 + posE0 + pairPrev.m_CCWE.EndPoint + pairPrev.m_CWE.StartPoint;
										position /= 16.0;
										if (!specialEdgeCaseEval.ContainsKey(prev))
											specialEdgeCaseEval.Add(prev, position);

										position = 6.0 * next.StartPoint + 6.0 * next.EndPoint;
										position += posE0 + posE2 + pairNext.m_CCWE.EndPoint + pairNext.m_CWE.StartPoint;
										position /= 16.0;
										if (!specialEdgeCaseEval.ContainsKey(next))
											specialEdgeCaseEval.Add(next, position);
									}
								}
							}
						}
					}
				}
			}

			public override void SetupForSmoothingAfterSplit(IwSSBrep brep, int currentSubdivisionLevel, bool useLimitPoint)
			{
				// Each edge value goes to the vertex the stored edge ends at when this runs, so
				// the edge links at call time decide the key. Positions already set before the
				// split are kept.
				foreach (var val in specialEdgeCaseEval)
				{
					IwSSEdge chgEdge = val.Key;
					if(!specialPositionBeforeSplit.ContainsKey(chgEdge.EndVertex))
					{
						specialPositionBeforeSplit.Add(chgEdge.EndVertex, val.Value);
					}
				}

				foreach (var val in specialEdgeCaseEval2)
				{
					IwSSEdge chgEdge = val.Key;
					if(!specialPositionBeforeSplit.ContainsKey(chgEdge.m_CCWE.EndVertex))
					{
						specialPositionBeforeSplit.Add(chgEdge.m_CCWE.EndVertex, val.Value);
					}
				}

				// Emptied so the next SetupForSmoothingBeforeSplit starts without stale edge
				// entries.
				specialEdgeCaseEval.Clear();
				specialEdgeCaseEval2.Clear();
			}

			/// <summary>
			/// Left empty, so the base implementation of this step is not called for this
			/// evaluator.
			/// </summary>
			public override void SetupSpecialCases(IwSSBrep brep, IwTArray<IwSSFace> faces)
			{

			}

			public override void SetupDefaultAttributes(IwSSBrep brep, IwTArray<IwSSFace> crFaces, IwPolyBrep pOptBrep = null, IwTArray<IwPolyFace> aOptComputationalFaces = null)
			{
				// Base attributes are set first; the triangles needing special treatment are found
				// afterwards.
				base.SetupDefaultAttributes(brep, crFaces, pOptBrep, aOptComputationalFaces);

				IwTArray<IwSSEdge> ssEdgeArray = new IwTArray<IwSSEdge>();
				IwTArray<IwSSEdge> edgeArray = new IwTArray<IwSSEdge>();

				IwTArray<IwSSFace> faceArray = new IwTArray<IwSSFace>();
				brep.GetSSFaces(faceArray, false);

				// find all edges needing special treatment
				foreach(IwSSFace face in faceArray)
				{
					face.GetSSEdges(ssEdgeArray);
					// Only faces with exactly three edges are examined.
					if(ssEdgeArray.Size != 3)
						continue;
					bool is3ValenceTri = true;
					IwSSEdge ignoreMe = null;
					foreach (IwSSEdge e in ssEdgeArray)
					{
						// An edge without a mate disqualifies the triangle.
						if(e.Mate == null)
						{
							is3ValenceTri = false;
							break;
						}
						e.StartVertex.GetEdgesStartingHere(edgeArray);
						// Counts the edges leaving each corner: 4 is accepted, 5 marks this edge
						// as the one to record, and any other count disqualifies the triangle. The
						// default case does not leave the loop, so later corners are still
						// examined, and with two corners of count 5 the later edge is kept.
						switch (edgeArray.Size)
                        {
                            case 5:
                                ignoreMe = e;
                                break;
                            case 4:
                                break;
                            default:
                                is3ValenceTri = false;
                                break;
                        }
					}

					// A triangle whose corners all have count 4 adds nothing; a qualifying
					// triangle adds exactly one edge.
					if(is3ValenceTri && ignoreMe != null)
					{
						m_specialCaseSetupEdgeSet.Add(ignoreMe);
					}
				}
			}
		#endregion
	};
}
