/*
 * Splits a polyhedral face into triangles, and moves loops from this face into another face. Each
 * triangulation strategy cuts a face along a new edge with MakeManifoldEdge and collects the face
 * reported through its last out argument into the caller's array, which is reset first.
 * FillFaceWithCornerCutting repeatedly clips the corner with the smallest convex angle.
 * TriangulateOptimally and TriangulateNonPlanar keep a stack of pieces and split each piece until
 * it is a triangle. TriangulatePlanar first squeezes short edges and bridges inner loops into the
 * outer one, then handles quads directly or clips ears using cached corner scores and a spatial
 * tree of vertices.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	//--------------------------------------------------------
	//	The face of a polyhedral topological brep.
	//--------------------------------------------------------
	public partial class IwPolyFace : IwListOwner
	{
		/// <summary>
		/// For each candidate loop with a known orientation and a first edge, only the start point
		/// of that first edge is tested against the other face's outer loop. When it lies inside,
		/// the loop is taken out of this face and inserted into the other face. The recorded
		/// indices are positions in pLoops, not in either face.
		/// </summary>
		public void NestLoopsInOtherFace( IwTArray<IwPolyLoop> pLoops, IwPolyFace pOtherFace, IwTArray<int> rlIndicesOfTransferredLoops )
		{
			IwPolyLoop outerLoop = pOtherFace.OuterLoop;
			if ( rlIndicesOfTransferredLoops != null )
			{
				// Clearing first means the list holds only the loops moved by this call.
				rlIndicesOfTransferredLoops.ReSet();
			}

			for ( int l = 0; l < pLoops.Size; l++ )
			{
				IwPolyLoop candidateLoop = pLoops[l];
				if ( candidateLoop.Orientation != IwOrientationType.UnknownOrientation )
				{
					IwPolyEdge firstPolyEdge = candidateLoop.FirstPolyEdge;
					if ( firstPolyEdge != null )
					{
						pOtherFace.PointInLoopTest( outerLoop, firstPolyEdge.StartPoint, out bool bTestResult, true );
						if ( bTestResult )
						{
							Remove( candidateLoop );
							pOtherFace.PostInsert( candidateLoop );
							if ( rlIndicesOfTransferredLoops != null )
							{
								rlIndicesOfTransferredLoops.Add( l );
							}
						}
					}
				}
			}
		}




		/// <summary>
		/// The cut at each step is chosen by corner angle, measured against a per-vertex normal.
		/// Given normals are used only if their average is non-zero and every non-zero given normal
		/// lies within 30 degrees of that average. For example, given normals at 10 and 40 degrees
		/// from the average are rejected. Otherwise each vertex normal is derived from the
		/// binormals of the neighbouring faces across the two edges that meet at the vertex. Stops
		/// with Success once three edges remain or no corner can be cut.
		/// </summary>
		public IwStatus FillFaceWithCornerCutting( Dictionary<IwPolyVertex, IwVector3d> optVertexNormals, IwTArray<IwPolyFace> rNewTriangleFaces )
		{
			IwTArray<IwPolyVertex> vertices = GetPolyVertices();
			bool useGivenNormals = false;
			IwVector3d averageNormal = IwVector3d.Zero;
			IwTArray<IwVector3d> givenNormals = new IwTArray<IwVector3d>();

			if ( optVertexNormals != null )
			{
				foreach ( IwPolyVertex polyVertex in vertices )
				{
					if ( optVertexNormals.ContainsKey( polyVertex ) )
					{
						IwVector3d givenNormal = optVertexNormals[polyVertex];
						givenNormals.Add( givenNormal );
						averageNormal += givenNormal;
					}
				}

				// If no vertex has a given normal, or the given normals cancel out, the average
				// stays zero and the given normals are ignored.
				averageNormal.UnitizeIfNonZero();
				if ( averageNormal.LengthSquared() > 9.9999999999999999E-25 )
				{
					double maxAngleDeg = 0.0;
					foreach ( IwVector3d itemNormal in givenNormals )
					{
						// Zero-length given normals are left out of the angle check rather than
						// failing it.
						if ( !( itemNormal.LengthSquared() < 9.9999999999999999E-25 ) )
						{
							double angleDeg = averageNormal.AngleBetweenInDegrees( itemNormal );
							if ( angleDeg > maxAngleDeg )
							{
								maxAngleDeg = angleDeg;
							}
						}
					}

					if ( maxAngleDeg < 30.0 )
					{
						useGivenNormals = true;
					}
				}
			}

			// An accepted dictionary is copied whole, so entries for vertices outside this face
			// stay in the copy but are never looked up.
			Dictionary<IwPolyVertex, IwVector3d> vertexNormals = useGivenNormals ? new Dictionary<IwPolyVertex, IwVector3d>( optVertexNormals ) : new Dictionary<IwPolyVertex, IwVector3d>();
			if ( !useGivenNormals )
			{
				// An edge contributes a normal only when its radial and its clockwise neighbour's
				// radial both belong to a face. The normal is the negated unit sum of the two
				// binormals, stored at the edge's start vertex. The first edge to reach a vertex
				// wins.
				foreach ( IwPolyEdge polyEdge in GetPolyEdges() )
				{
					if ( polyEdge.Radial == null )
					{
						continue;
					}

					if ( polyEdge.Radial.PolyFace == null )
					{
						continue;
					}

					IwPolyEdge cWPolyEdge = polyEdge.CWPolyEdge;
					if ( cWPolyEdge.Radial == null )
					{
						continue;
					}

					if ( cWPolyEdge.Radial.PolyFace == null )
					{
						continue;
					}

					IwVector3d dir = polyEdge.Radial.ComputeBinormal();
					IwVector3d cwBinormal = cWPolyEdge.Radial.ComputeBinormal();
					IwVector3d binormalSum = dir + cwBinormal;
					binormalSum.UnitizeIfNonZero();
					IwVector3d vertexNormal = -binormalSum;
					if ( vertexNormal.LengthSquared() > 9.9999999999999999E-25 )
					{
						if ( !vertexNormals.ContainsKey( polyEdge.StartVertex ) )
						{
							vertexNormals.Add( polyEdge.StartVertex, vertexNormal );
						}
					}
				}
			}

			// Reset after the normals are gathered, so an early Error below still leaves the
			// output empty.
			rNewTriangleFaces.ReSet();
			double tolerance = Tolerance;
			IwTArray<IwPolyLoop> loops = new IwTArray<IwPolyLoop>();
			GetPolyLoops( loops );
			if ( loops.Size > 1 )
			{
				return IwStatus.Error;
			}

			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			Dictionary<IwPolyEdge, double> cornerAngles = new Dictionary<IwPolyEdge, double>();
			// Each pass clips one corner and removes one edge from this face. Cached angles for
			// edges the cut does not touch carry over to the next pass.
			while ( GetNumberOfPolyEdges() > 3 )
			{
				GetPolyEdges( polyEdges );
				// This large value marks a corner that cannot be cut, so it never wins the
				// comparison at the end of the pass.
				double bestAngle = 1.7976931348623158E+307;
				IwPolyEdge bestEdge = null;
				foreach ( IwPolyEdge edge in polyEdges )
				{
					if ( !cornerAngles.ContainsKey( edge ) )
					{
						// The corner is first judged against the face's own partial average
						// normal. The stored vertex normal replaces that result only if it makes
						// the corner convex, and either the first test found it concave or the
						// stored normal gives a smaller angle.
						IwVector3d startingVertexNormal = edge.StartVertex.ComputePartialAverageNormal( true, this );
						bool isConcave = !edge.IsConvexCorner( startingVertexNormal, out double dConvexAngleDeg, out _ );

						if ( vertexNormals.ContainsKey( edge.StartVertex ) )
						{
							IwVector3d storedNormal = vertexNormals[edge.StartVertex];
							if ( edge.IsConvexCorner( storedNormal, out double dConvexAngleDeg2, out _ ) && ( isConcave || dConvexAngleDeg2 < dConvexAngleDeg ) )
							{
								isConcave = false;
								dConvexAngleDeg = dConvexAngleDeg2;
							}
						}

						if ( isConcave )
						{
							dConvexAngleDeg = 1.7976931348623158E+307;
						}

						// The candidate ear is the triangle formed by the previous point, the
						// corner and the next point.
						IwVector3d startPoint = edge.CWPolyEdge.StartPoint;
						IwVector3d cornerPoint = edge.StartPoint;
						IwVector3d endPoint = edge.EndPoint;
						IwVector3d toNext = endPoint - cornerPoint;
						IwVector3d toPrev = startPoint - cornerPoint;
						toNext.UnitizeIfNonZero();
						toPrev.UnitizeIfNonZero();
						IwVector3d triangleNormal = toNext * toPrev;
						triangleNormal.UnitizeIfNonZero();
						// A zero product means the three points are collinear or coincide, so the
						// corner is marked uncuttable instead of being tested.
						if ( triangleNormal.LengthSquared() > 9.9999999999999999E-25 )
						{
							IwVector3d pointInTriangle = ( startPoint + cornerPoint + endPoint ) / 3.0;
							// The start of every other edge, excluding the three that touch the
							// ear, is projected onto the ear's plane. If any lands inside the ear,
							// within 1000 times the face tolerance, the corner is blocked.
							foreach ( IwPolyEdge otherEdge in polyEdges )
							{
								if ( otherEdge == edge || otherEdge == edge.CCWPolyEdge || otherEdge == edge.CWPolyEdge )
								{
									continue;
								}

								IwGeometryUtilities.PointProjectToPlane( otherEdge.StartPoint, pointInTriangle, triangleNormal, out IwVector3d vInPlane );
								if ( IwGeometryUtilities.IsPointInTriangle( startPoint, cornerPoint, endPoint, vInPlane, Tolerance * 1000.0 ) )
								{
									dConvexAngleDeg = 1.7976931348623158E+307;
								}
							}

							cornerAngles.Add( edge, dConvexAngleDeg );
						}
						else
						{
							cornerAngles.Add( edge, 1.7976931348623158E+307 );
						}
					}

					double cornerAngle = cornerAngles[edge];
					if ( cornerAngle < bestAngle && cornerAngle < 1.7976931348623158E+307 )
					{
						bestAngle = cornerAngle;
						bestEdge = edge;
					}
				}

				if ( bestEdge == null )
				{
					break;
				}

				// The chosen corner and the edges around it get new neighbours from the cut, so
				// their cached angles are dropped and recomputed on the next pass.
				bool removed = cornerAngles.Remove( bestEdge );
				removed = cornerAngles.Remove( bestEdge.CCWPolyEdge );
				removed = cornerAngles.Remove( bestEdge.CWPolyEdge );
				removed = cornerAngles.Remove( bestEdge.CWPolyEdge.CWPolyEdge );
				// The new edge runs between the edges on either side of the chosen corner, which
				// cuts off the corner at bestEdge's start vertex.
				MakeManifoldEdge( bestEdge.CWPolyEdge, bestEdge.CCWPolyEdge, bIs2DPlanar: false, out _, out _, out IwPolyFace pNewPolyFace );
				rNewTriangleFaces.Add( pNewPolyFace );
			}

			return IwStatus.Success;
		}




		/// <summary>
		/// Pieces are taken from a stack. In each piece, the edge with the largest sum of its own
		/// CCW corner angle and the angle two edges further on is chosen, and the piece is split
		/// between those two corners. For a square every sum is 180, so the first edge wins because
		/// the comparison is strict. Both pieces go back on the stack until every piece is a
		/// triangle. Error is returned when no sum exceeds zero.
		/// </summary>
		public IwStatus TriangulateOptimally( IwTArray<IwPolyFace> rNewTriangleFaces )
		{
			rNewTriangleFaces.ReSet();
			IwTArray<IwPolyLoop> loops = new IwTArray<IwPolyLoop>();
			GetPolyLoops( loops );
			if ( loops.Size > 1 )
			{
				return IwStatus.Error;
			}

			IwTArray<IwPolyFace> faceStack = new IwTArray<IwPolyFace>();
			faceStack.Add( this );
			_ = new IwVector3d();
			IwTArray<IwPolyEdge> iwTArray3 = IwPolyEdge.CreateArray();
			while ( faceStack.Size > 0 )
			{
				IwPolyFace lastElement = faceStack.LastElement;
				faceStack.RemoveLast();
				if ( lastElement.IsTriangle() )
				{
					continue;
				}

				lastElement.GetNormal( true, false, out IwVector3d normal );
				IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
				lastElement.GetPolyEdges( faceEdges );
				// Pieces with exactly three edges are skipped here as well as by IsTriangle.
				if ( faceEdges.Size == 3 )
				{
					continue;
				}

				IwPolyEdge bestEdge = null;
				double bestAngleSum = 0.0;
				foreach ( IwPolyEdge polyEdge in faceEdges )
				{
					double angleHere = polyEdge.CalculatePositiveCCWAngleDeg( normal );
					double angleTwoOn = polyEdge.CCWPolyEdge.CCWPolyEdge.CalculatePositiveCCWAngleDeg( normal );
					if ( angleHere + angleTwoOn > bestAngleSum )
					{
						bestAngleSum = angleHere + angleTwoOn;
						bestEdge = polyEdge;
					}
				}

				if ( bestEdge == null )
				{
					IwAssert.Fails();
					return IwStatus.Error;
				}

				IwPolyEdge cCWPolyEdge = bestEdge.CCWPolyEdge.CCWPolyEdge;
				lastElement.MakeManifoldEdge( bestEdge, cCWPolyEdge, bIs2DPlanar: false, out var _, out var _, out var pNewPolyFace );
				rNewTriangleFaces.Add( pNewPolyFace );
				lastElement.GetNormal( true, false, out normal );
				pNewPolyFace.GetNormal( true, false, out normal );
				// The new face is pushed last, so it is popped and processed next.
				faceStack.Add( lastElement );
				faceStack.Add( pNewPolyFace );
			}

			return IwStatus.Success;
		}




		/// <summary>
		/// Works like TriangulateOptimally, but FindSplitLine chooses the two edge indices to join.
		/// If the strict search finds nothing, the search is retried with the loose side check.
		/// Only if both attempts fail does the method assert and return Error.
		/// </summary>
		public IwStatus TriangulateNonPlanar( IwTArray<IwPolyFace> rNewTriangleFaces )
		{
			rNewTriangleFaces.ReSet();
			IwTArray<IwPolyLoop> loops = new IwTArray<IwPolyLoop>();
			GetPolyLoops( loops );
			if ( loops.Size > 1 )
			{
				return IwStatus.Error;
			}

			IwTArray<IwPolyFace> faceStack = new IwTArray<IwPolyFace>();
			faceStack.Add( this );
			_ = new IwVector3d();
			while ( faceStack.Size > 0 )
			{
				IwPolyFace lastElement = faceStack.LastElement;
				faceStack.RemoveLast();
				if ( lastElement.IsTriangle() )
				{
					continue;
				}

				lastElement.GetNormal( true, false, out IwVector3d normal );
				IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
				lastElement.GetPolyEdges( faceEdges );
				if ( faceEdges.Size == 3 )
				{
					continue;
				}

				FindSplitLine( faceEdges, normal, 0.0, pbOptUseLooseSideCheck: false, out bool bFound, out int iIndex, out int iSecondIndex );
				if ( !bFound )
				{
					bool bDoSharpestSplit = true;
					FindSplitLine( faceEdges, normal, 0.0, bDoSharpestSplit, out bFound, out iIndex, out iSecondIndex );
					if ( !bFound )
					{
						IwAssert.Fails();
						return IwStatus.Error;
					}
				}

				lastElement.MakeManifoldEdge( faceEdges[iIndex], faceEdges[iSecondIndex], bIs2DPlanar: false, out var _, out var _, out var pNewPolyFace );
				rNewTriangleFaces.Add( pNewPolyFace );
				lastElement.GetNormal( true, false, out normal );
				pNewPolyFace.GetNormal( true, false, out normal );
				faceStack.Add( lastElement );
				faceStack.Add( pNewPolyFace );
			}

			return IwStatus.Success;
		}




		/// <summary>
		/// Registers the edge in the spatial tree under a box around its start vertex, widened by
		/// that vertex's tolerance, so lookups near a point find the edges that start there.
		/// </summary>
		public static void my_add_edge_to_vertex_tree( IwPolyEdge pNewEdge, IwTree<IwPolyEdge> pVertexTree )
		{
			IwPolyVertex startVertex = pNewEdge.StartVertex;
			IwExtent3d ext = new IwExtent3d( startVertex.Point );
			ext.ExpandAbsolute( startVertex.Tolerance );
			pVertexTree.AddToSpatialTree( ext, pNewEdge );
		}




		/// <summary>
		/// First squeezes edges shorter than the face tolerance, then processes pieces from a
		/// stack. For each piece it bridges inner loops into the outer loop, cuts quads along a
		/// chosen diagonal, and clips ears from larger pieces. The face normal is computed once and
		/// is used for every convexity test, including tests on pieces split off later. Returns
		/// Error if no triangle was produced.
		/// </summary>
		public IwStatus TriangulatePlanar( IwTArray<IwPolyFace> rNewTriangleFaces, Dictionary<IwPolyEdge, IwPolyEdge> optUsedEdges = null )
		{
			rNewTriangleFaces.ReSet();
			IwTArray<IwPolyEdge> originalEdges = new IwTArray<IwPolyEdge>( 256 );
			IwPolyBrep polyBrep = PolyBrep;
			int size;
			do
			{
				GetPolyEdges( originalEdges );
				size = originalEdges.Size;
				// A face with three or fewer edges returns Success with no new faces, unlike the
				// Error at the end when nothing is produced.
				if ( size <= 3 )
				{
					return IwStatus.Success;
				}

				bool bSqueezedOne = false;
				for ( int i = 0; i < size; i++ )
				{
					IwPolyEdge polyEdge = originalEdges[i];
					if ( polyEdge.Length() < m_dTolerance )
					{
						polyBrep.SqueezeEdge( polyEdge, polyEdge.StartVertex );
						bSqueezedOne = true;
						// Only one edge is squeezed per pass, because squeezing changes the face
						// and makes the edge array out of date. The edges are then read again.
						break;
					}
				}

				if ( !bSqueezedOne )
				{
					break;
				}
			}
			while ( true );

			IwTArray<IwPolyFace> faceStack = new IwTArray<IwPolyFace>();
			faceStack.Add( this );
			IwTree<IwPolyEdge> vertexTree = null;
			IwVector3d vNormal = default;
			GetNormal( false, false, out vNormal );
			while ( faceStack.Size > 0 )
			{
				IwPolyFace lastElement = faceStack.LastElement;
				faceStack.RemoveLast();
				if ( lastElement.IsTriangle() )
				{
					continue;
				}

				IwTArray<IwPolyLoop> polyLoops = new IwTArray<IwPolyLoop>( 64 );
				lastElement.GetPolyLoops( polyLoops );
				// Loop 0 is left alone. Among the others, the loop with the fewest elements is
				// joined to the rest by a new edge at its closest point, and the loops are reread.
				// If no connecting edges are found, the remaining inner loops stay in place.
				while ( polyLoops.Size > 1 )
				{
					IwPolyLoop smallestLoop = null;
					int smallestCount = 99999999;
					IwPolyEdge pFirstPolyEdge;
					IwPolyEdge pSecondPolyEdge;
					for ( int j = 1; j < polyLoops.Size; j++ )
					{
						if ( polyLoops[j].ListCount < smallestCount )
						{
							smallestLoop = polyLoops[j];
							smallestCount = smallestLoop.ListCount;
						}
					}

					lastElement.FindClosestPointToLoop( smallestLoop, null, out pFirstPolyEdge, out pSecondPolyEdge );
					if ( pFirstPolyEdge == null || pSecondPolyEdge == null )
					{
						break;
					}

					lastElement.MakeManifoldEdge( pFirstPolyEdge, pSecondPolyEdge, bIs2DPlanar: false, out var _, out var _, out _ );
					lastElement.GetPolyLoops( polyLoops );
				}

				IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>( 256 );
				lastElement.GetPolyEdges( faceEdges );
				// Equivalent to more than three edges.
				if ( faceEdges.Size >= 3 && faceEdges.Size != 3 )
				{
					double dConvexAngleDeg;
					double val;
					double dConvexAngleDeg2;
					double val2;
					// If either corner 0 or corner 2 exceeds 135 degrees, the diagonal runs from
					// edge 0 to edge 2 through that wide corner. A wide corner 1 or 3 overrides
					// this with the diagonal from edge 1 to edge 3. For example, angles of 150,
					// 60, 90 and 60 degrees give the diagonal from edge 0 to edge 2.
					if ( faceEdges.Size == 4 )
					{
						double cornerAngle0 = faceEdges[0].CalculatePositiveCCWAngleDeg();
						dConvexAngleDeg = faceEdges[1].CalculatePositiveCCWAngleDeg();
						val = faceEdges[2].CalculatePositiveCCWAngleDeg();
						dConvexAngleDeg2 = faceEdges[3].CalculatePositiveCCWAngleDeg();
						IwPolyEdge wideCornerEdge = null;
						if ( cornerAngle0 > 135.0 || val > 135.0 )
						{
							wideCornerEdge = faceEdges[0];
						}

						if ( dConvexAngleDeg > 135.0 || dConvexAngleDeg2 > 135.0 )
						{
							wideCornerEdge = faceEdges[1];
						}

						if ( wideCornerEdge != null )
						{
							lastElement.MakeManifoldEdge( wideCornerEdge, wideCornerEdge.CCWPolyEdge.CCWPolyEdge, bIs2DPlanar: false, out _, out _, out IwPolyFace pNewPolyFace );
							if ( pNewPolyFace == null )
							{
								continue;
							}

							// Both halves of a split quad are triangles, so nothing is pushed back
							// on the stack.
							rNewTriangleFaces.Add( pNewPolyFace );
							continue;
						}

						// Only the convexity results matter here, and the out angles are
						// overwritten. When all four corners are convex, the shorter diagonal is
						// cut.
						if ( faceEdges[0].IsConvexCorner( vNormal, out dConvexAngleDeg2, out dConvexAngleDeg ) && faceEdges[1].IsConvexCorner( vNormal, out dConvexAngleDeg2, out dConvexAngleDeg ) && faceEdges[2].IsConvexCorner( vNormal, out dConvexAngleDeg2, out dConvexAngleDeg ) && faceEdges[3].IsConvexCorner( vNormal, out dConvexAngleDeg2, out dConvexAngleDeg ) )
						{
							IwPolyFace pNewPolyFace2;
							val = faceEdges[0].StartPoint.DistanceBetweenSquared( faceEdges[2].StartPoint );
							val2 = faceEdges[1].StartPoint.DistanceBetweenSquared( faceEdges[3].StartPoint );
							// Diagonals whose squared lengths agree within a relative tolerance of
							// 1e-6 count as equal. The tie is then broken by the pair of opposite
							// edges whose lengths differ more. For a 4 by 2 rectangle, both
							// differences are zero, so the diagonal from edge 1 to edge 3 is cut.
							if ( Math.Abs( val - val2 ) < 0.0000010 * ( 1.0 + val ) )
							{
								double edge0LengthSq = faceEdges[0].StartPoint.DistanceBetweenSquared( faceEdges[0].EndPoint );
								double edge1LengthSq = faceEdges[1].StartPoint.DistanceBetweenSquared( faceEdges[1].EndPoint );
								double edge2LengthSq = faceEdges[2].StartPoint.DistanceBetweenSquared( faceEdges[2].EndPoint );
								double edge3LengthSq = faceEdges[3].StartPoint.DistanceBetweenSquared( faceEdges[3].EndPoint );
								if ( Math.Abs( edge0LengthSq - edge2LengthSq ) > Math.Abs( edge1LengthSq - edge3LengthSq ) )
								{
									lastElement.MakeManifoldEdge( faceEdges[0], faceEdges[2], bIs2DPlanar: false, out _, out _, out pNewPolyFace2 );
								}
								else
								{
									lastElement.MakeManifoldEdge( faceEdges[1], faceEdges[3], bIs2DPlanar: false, out _, out _, out pNewPolyFace2 );
								}
							}
							else if ( val < val2 )
							{
								lastElement.MakeManifoldEdge( faceEdges[0], faceEdges[2], bIs2DPlanar: false, out _, out _, out pNewPolyFace2 );
							}
							else
							{
								lastElement.MakeManifoldEdge( faceEdges[1], faceEdges[3], bIs2DPlanar: false, out _, out _, out pNewPolyFace2 );
							}

							if ( pNewPolyFace2 == null )
							{
								continue;
							}

							rNewTriangleFaces.Add( pNewPolyFace2 );
							continue;
						}
					}

					IwTArray<IwPolyEdge> insideVertices = new IwTArray<IwPolyEdge>( 256 );
					bool flag2 = false;
					IwExtent3d pExtent = default;
					lastElement.CalculateBoundingBox( ref pExtent );
					// The tree is built once, from the edges of the face after squeezing. Edges
					// created later are added with my_add_edge_to_vertex_tree.
					if ( vertexTree == null )
					{
						vertexTree = new IwTree<IwPolyEdge>( pExtent );
						for ( int k = 0; k < originalEdges.Size; k++ )
						{
							IwPolyEdge pEdge = originalEdges[k];
							IwPolyVertex startVertex = pEdge.StartVertex;
							IwExtent3d ext = new IwExtent3d( startVertex.Point );
							ext.ExpandAbsolute( startVertex.Tolerance );
							vertexTree.AddToSpatialTree( ext, pEdge );
						}
					}

					// These arrays are indexed by each edge's UserIndex1: cornerScores holds the
					// cached integer score, cornerSharpness the sharpness.
					IwTArray<int> cornerScores = new IwTArray<int>( 512 );
					IwTArray<double> cornerSharpness = new IwTArray<double>( 512 );
					lastElement.GetPolyEdges( faceEdges );
					// Each edge's UserIndex1 becomes its slot in the two arrays. A score of zero
					// means the score has not been computed yet.
					for ( int l = 0; l < faceEdges.Size; l++ )
					{
						faceEdges[l].UserIndex1 = l;
						cornerScores.Add( 0 );
						cornerSharpness.Add( 0.0 );
					}

					// The loop ends when the piece has three edges, or by returning Error.
					while ( !flag2 )
					{
						lastElement.GetPolyEdges( faceEdges );
						if ( faceEdges.Size == 3 )
						{
							break;
						}

						int bestIndex = 0;
						int bestScore = s_largeCount;
						double bestSharpness = 1.7976931348623158E+307;
						IwPolyEdge partnerEdge = null;
						for ( int m = 0; m < faceEdges.Size; m++ )
						{
							IwPolyEdge cornerEdge = faceEdges[m];
							IwPolyEdge cWPolyEdge = cornerEdge.CWPolyEdge;
							IwPolyEdge cCWPolyEdge = cornerEdge.CCWPolyEdge;
							if ( cWPolyEdge == null || cCWPolyEdge == null )
							{
								continue;
							}

							IwPolyVertex startVertex2 = cWPolyEdge.StartVertex;
							IwPolyVertex startVertex3 = cCWPolyEdge.StartVertex;
							IwPolyEdge insidePartner = null;
							// A reflex corner scores s_largeCount. A convex corner scores its
							// angle, truncated to an integer. Any vertex inside the ear adds
							// 100000, so a 70.8 degree corner with an inside vertex scores 100070.
							if ( cornerScores[cornerEdge.UserIndex1] == 0 )
							{
								int cornerScore = 0;
								double convexAngle;
								double dOptSharpnessDeg;
								if ( !cornerEdge.IsConvexCorner( vNormal, out convexAngle, out dOptSharpnessDeg ) )
								{
									convexAngle = 0.0;
									cornerScore = s_largeCount;
								}
								else if ( convexAngle > 150.0 )
								{
									double dOptSharpnessDeg2;
									double dOptSharpnessDeg3;
									if ( !cornerEdge.IsConvexCorner( vNormal, out dOptSharpnessDeg2, out dOptSharpnessDeg3 ) )
									{
										convexAngle = 0.0;
										cornerScore = s_largeCount;
									}
								}

								cornerScore = ( int )( cornerScore + convexAngle );
								lastElement.FindInsideVertices( cornerEdge, cCWPolyEdge, cWPolyEdge, vertexTree, insideVertices, out insidePartner );
								if ( insideVertices.Size > 0 )
								{
									cornerScore += 100000;
								}

								cornerScores[cornerEdge.UserIndex1] = cornerScore;
								cornerSharpness[cornerEdge.UserIndex1] = dOptSharpnessDeg;
							}

							// The lowest score wins, and ties go to the lower sharpness. Only
							// scores computed in this pass come with a partner edge. Cached scores
							// leave the partner null.
							if ( cornerScores[cornerEdge.UserIndex1] < bestScore || ( cornerScores[cornerEdge.UserIndex1] == bestScore && cornerSharpness[cornerEdge.UserIndex1] < bestSharpness ) )
							{
								bestScore = cornerScores[cornerEdge.UserIndex1];
								bestIndex = m;
								bestSharpness = cornerSharpness[cornerEdge.UserIndex1];
								partnerEdge = insidePartner;
							}
						}

						// The best score is still s_largeCount only when every corner is reflex or has no
						// usable score, so no ear can be cut.
						if ( bestScore == s_largeCount )
						{
							IwAssert.Warning( "Could not triangulate: Planar face too complex for our algorithms. Refine your geometry to fix this" );
							return IwStatus.Error;
						}

						IwPolyEdge bestEdge = faceEdges[bestIndex];
						// A cached score can carry the inside-vertex penalty without a partner, so
						// the partner is looked up again for the chosen corner.
						if ( partnerEdge == null && cornerScores[bestEdge.UserIndex1] > 99999 )
						{
							lastElement.FindInsideVertices( bestEdge, bestEdge.CCWPolyEdge, bestEdge.CWPolyEdge, vertexTree, insideVertices, out partnerEdge );
						}
						int baseScore = cornerScores[bestEdge.UserIndex1];
						if ( baseScore > 99999 )
						{
							baseScore %= 100000;
						}

						// With no inside vertex, the ear is clipped by joining the edges around
						// the corner. The affected edges' scores are cleared, and the new edge and
						// its radial get fresh slots at the end of both arrays and entries in the
						// tree.
						if ( partnerEdge == null )
						{
							IwPolyEdge cWPolyEdge2 = bestEdge.CWPolyEdge;
							IwPolyEdge cCCWPolyEdge = bestEdge.CCWPolyEdge;
							IwPolyVertex startVertex4 = cWPolyEdge2.StartVertex;
							IwPolyVertex startVertex5 = cCCWPolyEdge.StartVertex;
							if ( optUsedEdges != null && !optUsedEdges.ContainsKey( bestEdge ) )
							{
								optUsedEdges.Add( bestEdge, bestEdge );
							}

							lastElement.MakeManifoldEdge( cWPolyEdge2, cCCWPolyEdge, bIs2DPlanar: false, out var pNewEdge, out var _, out IwPolyFace pNewPolyFace6 );
							if ( pNewPolyFace6 != null )
							{
								rNewTriangleFaces.Add( pNewPolyFace6 );
							}

							cornerScores[cCCWPolyEdge.UserIndex1] = 0;
							cornerScores[cWPolyEdge2.UserIndex1] = 0;
							cornerScores[bestEdge.UserIndex1] = 0;
							pNewEdge.UserIndex1 = cornerScores.Size;
							cornerScores.Add( 0 );
							cornerSharpness.Add( 0.0 );
							pNewEdge.Radial.UserIndex1 = cornerScores.Size;
							cornerScores.Add( 0 );
							cornerSharpness.Add( 0.0 );
							my_add_edge_to_vertex_tree( pNewEdge, vertexTree );
							my_add_edge_to_vertex_tree( pNewEdge.Radial, vertexTree );
							continue;
						}

						// With an inside vertex, the piece is split from the chosen corner to that
						// vertex's edge instead. Both pieces are pushed on the stack, and clipping
						// also continues on the current piece.
						lastElement.MakeManifoldEdge( bestEdge, partnerEdge, bIs2DPlanar: false, out var pNewEdge2, out var _, out var pNewPolyFace7 );
						if ( pNewPolyFace7 != null )
						{
							rNewTriangleFaces.Add( pNewPolyFace7 );
						}

						cornerScores[partnerEdge.UserIndex1] = 0;
						cornerScores[bestEdge.UserIndex1] = 0;
						pNewEdge2.UserIndex1 = cornerScores.Size;
						cornerScores.Add( 0 );
						cornerSharpness.Add( 0.0 );
						pNewEdge2.Radial.UserIndex1 = cornerScores.Size;
						cornerScores.Add( 0 );
						cornerSharpness.Add( 0.0 );
						my_add_edge_to_vertex_tree( pNewEdge2, vertexTree );
						my_add_edge_to_vertex_tree( pNewEdge2.Radial, vertexTree );
						if ( pNewPolyFace7 != null )
						{
							faceStack.Add( lastElement );
							faceStack.Add( pNewPolyFace7 );
						}
					}
				}
			}

			if ( rNewTriangleFaces.Size > 0 )
			{
				return IwStatus.Success;
			}

			return IwStatus.Error;
		}



		/// <summary>
		/// For each diagonal of a quad, from edge 0 to edge 2 and then from edge 1 to edge 3, every
		/// edge starting at either end of the diagonal is tested for being parallel to it, with
		/// tolerance 10.0. At the first match the quad is split along that diagonal, the new face
		/// is added, and true is returned. Faces without four edges return false.
		/// </summary>
		private static bool my_is_retriangle_quad( IwPolyFace pFace, IwTArray<IwPolyFace> rNewFaces )
		{
			IwTArray<IwPolyEdge> quadEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> otherVertexEdges = new IwTArray<IwPolyEdge>();

			pFace.GetPolyEdges( quadEdges );
			if ( quadEdges.Size != 4 )
			{
				return false;
			}

			double iwToleranceNormalDeviation = 10.0;
			for ( int i = 0; i < 2; i++ )
			{
				IwPolyVertex startVertex = quadEdges[i].StartVertex;
				IwPolyVertex startVertex2 = quadEdges[i + 2].StartVertex;
				IwVector3d diagonalDir = startVertex.Point - startVertex2.Point;
				startVertex.GetStartingPolyEdges( vertexEdges );
				startVertex2.GetStartingPolyEdges( otherVertexEdges );
				// The edges from both ends of the diagonal are checked together in one pass.
				vertexEdges.Append( otherVertexEdges );
				for ( int j = 0; j < vertexEdges.Size; j++ )
				{
					vertexEdges[j].GetLine( out var ptOnLine, out var delta );
					if ( !delta.IsParallelTo( diagonalDir, iwToleranceNormalDeviation ) )
					{
						continue;
					}

					IwPolyEdge pFirstPolyEdge = null;
					IwPolyLoop pNewPolyLoop = null;
					IwPolyFace pNewPolyFace = null;
					IwPolyEdge firstCornerEdge = quadEdges[i];
					IwPolyEdge oppositeCornerEdge = quadEdges[i + 2];
					pFace.MakeManifoldEdge( firstCornerEdge, oppositeCornerEdge, false, out pFirstPolyEdge, out pNewPolyLoop, out pNewPolyFace, false );
					IwAssert.NotNull( pNewPolyFace );
					rNewFaces.Add( pNewPolyFace );
					return true;
				}
			}

			return false;
		}
	}
}
