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
		/// Moves each oriented, non-empty loop whose first start point lies inside the outer loop
		/// of pOtherFace into that face. The indices into pLoops of the moved loops are recorded.
		/// </summary>
		public void NestLoopsInOtherFace( IwTArray<IwPolyLoop> pLoops, IwPolyFace pOtherFace, IwTArray<int> rlIndicesOfTransferredLoops )
		{
			IwPolyLoop iPolyLoop = pOtherFace.OuterLoop;
			if ( rlIndicesOfTransferredLoops != null )
			{
				rlIndicesOfTransferredLoops.ReSet();
			}

			for ( int l = 0; l < pLoops.Size; l++ )
			{
				IwPolyLoop iPolyLoop2 = pLoops[l];
				if ( iPolyLoop2.Orientation != IwOrientationType.UnknownOrientation )
				{
					IwPolyEdge firstPolyEdge = iPolyLoop2.FirstPolyEdge;
					if ( firstPolyEdge != null )
					{
						pOtherFace.PointInLoopTest( iPolyLoop, firstPolyEdge.StartPoint, out bool bTestResult, true );
						if ( bTestResult )
						{
							Remove( iPolyLoop2 );
							pOtherFace.PostInsert( iPolyLoop2 );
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
		/// Cuts off one corner at a time until three edges remain. Each pass picks the corner with
		/// the smallest convex angle whose triangle contains no other boundary vertex. A face with
		/// more than one loop is rejected.
		/// </summary>
		public IwStatus FillFaceWithCornerCutting( Dictionary<IwPolyVertex, IwVector3d> optVertexNormals, IwTArray<IwPolyFace> rNewTriangleFaces )
		{
			IwTArray<IwPolyVertex> iwTArray = GetPolyVertices();
			bool flag = false;
			IwVector3d iwVector3d = IwVector3d.Zero;
			IwTArray<IwVector3d> iwTArray2 = new IwTArray<IwVector3d>();

			if ( optVertexNormals != null )
			{
				foreach ( IwPolyVertex item in iwTArray )
				{
					if ( optVertexNormals.ContainsKey( item ) )
					{
						IwVector3d iwVector3d2 = optVertexNormals[item];
						iwTArray2.Add( iwVector3d2 );
						iwVector3d += iwVector3d2;
					}
				}

				iwVector3d.UnitizeIfNonZero();
				if ( iwVector3d.LengthSquared() > 9.9999999999999999E-25 )
				{
					double val = 0.0;
					foreach ( IwVector3d item2 in iwTArray2 )
					{
						if ( !( item2.LengthSquared() < 9.9999999999999999E-25 ) )
						{
							double num = iwVector3d.AngleBetweenInDegrees( item2 );
							if ( num > val )
							{
								val = num;
							}
						}
					}

					// The given normals are used only when every one lies within 30 degrees of
					// their average. Otherwise per-vertex normals are derived from the binormals
					// of the neighbouring faces.
					if ( val < 30.0 )
					{
						flag = true;
					}
				}
			}

			Dictionary<IwPolyVertex, IwVector3d> dictionary = flag ? new Dictionary<IwPolyVertex, IwVector3d>( optVertexNormals ) : new Dictionary<IwPolyVertex, IwVector3d>();
			if ( !flag )
			{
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
					IwVector3d iwVector3d3 = cWPolyEdge.Radial.ComputeBinormal();
					IwVector3d iwVector3d4 = dir + iwVector3d3;
					iwVector3d4.UnitizeIfNonZero();
					IwVector3d iwVector3d5 = -iwVector3d4;
					if ( iwVector3d5.LengthSquared() > 9.9999999999999999E-25 )
					{
						// Only the first normal found for a start vertex is kept.
						if ( !dictionary.ContainsKey( polyEdge.StartVertex ) )
						{
							dictionary.Add( polyEdge.StartVertex, iwVector3d5 );
						}
					}
				}
			}

			rNewTriangleFaces.ReSet();
			double tolerance = Tolerance;
			IwTArray<IwPolyLoop> iwTArray3 = new IwTArray<IwPolyLoop>();
			GetPolyLoops( iwTArray3 );
			if ( iwTArray3.Size > 1 )
			{
				return IwStatus.Error;
			}

			IwTArray<IwPolyEdge> iwTArray4 = new IwTArray<IwPolyEdge>();
			Dictionary<IwPolyEdge, double> dictionary2 = new Dictionary<IwPolyEdge, double>();
			while ( GetNumberOfPolyEdges() > 3 )
			{
				GetPolyEdges( iwTArray4 );
				// MaxValue/10 acts as the "not a candidate" mark; the loop stops when every corner
				// carries it.
				double num2 = 1.7976931348623158E+307;
				IwPolyEdge iwPolyEdge = null;
				foreach ( IwPolyEdge item3 in iwTArray4 )
				{
					if ( !dictionary2.ContainsKey( item3 ) )
					{
						IwVector3d startingVertexNormal = item3.StartVertex.ComputePartialAverageNormal( true, this );
						bool flag2 = !item3.IsConvexCorner( startingVertexNormal, out double dConvexAngleDeg, out _ );

						if ( dictionary.ContainsKey( item3.StartVertex ) )
						{
							IwVector3d iwVector3d6 = dictionary[item3.StartVertex];
							if ( item3.IsConvexCorner( iwVector3d6, out double dConvexAngleDeg2, out _ ) && ( flag2 || dConvexAngleDeg2 < dConvexAngleDeg ) )
							{
								flag2 = false;
								dConvexAngleDeg = dConvexAngleDeg2;
							}
						}

						if ( flag2 )
						{
							dConvexAngleDeg = 1.7976931348623158E+307;
						}

						IwVector3d startPoint = item3.CWPolyEdge.StartPoint;
						IwVector3d startPoint2 = item3.StartPoint;
						IwVector3d endPoint = item3.EndPoint;
						IwVector3d iwVector3d7 = endPoint - startPoint2;
						IwVector3d iwVector3d8 = startPoint - startPoint2;
						iwVector3d7.UnitizeIfNonZero();
						iwVector3d8.UnitizeIfNonZero();
						IwVector3d iwVector3d9 = iwVector3d7 * iwVector3d8;
						iwVector3d9.UnitizeIfNonZero();
						if ( iwVector3d9.LengthSquared() > 9.9999999999999999E-25 )
						{
							IwVector3d pointInTriangle = ( startPoint + startPoint2 + endPoint ) / 3.0;
							foreach ( IwPolyEdge item4 in iwTArray4 )
							{
								if ( item4 == item3 || item4 == item3.CCWPolyEdge || item4 == item3.CWPolyEdge )
								{
									continue;
								}

								IwGeometryUtilities.PointProjectToPlane( item4.StartPoint, pointInTriangle, iwVector3d9, out IwVector3d vInPlane );
								if ( IwGeometryUtilities.IsPointInTriangle( startPoint, startPoint2, endPoint, vInPlane, Tolerance * 1000.0 ) )
								{
									// The triangle would enclose another vertex, so this corner is
									// excluded.
									dConvexAngleDeg = 1.7976931348623158E+307;
								}
							}

							dictionary2.Add( item3, dConvexAngleDeg );
						}
						else
						{
							dictionary2.Add( item3, 1.7976931348623158E+307 );
						}
					}

					double num3 = dictionary2[item3];
					if ( num3 < num2 && num3 < 1.7976931348623158E+307 )
					{
						num2 = num3;
						iwPolyEdge = item3;
					}
				}

				if ( iwPolyEdge == null )
				{
					break;
				}

				// Cutting a corner changes the edges around it, so their cached angles are dropped
				// and get recomputed on the next pass.
				bool flag3 = dictionary2.Remove( iwPolyEdge );
				flag3 = dictionary2.Remove( iwPolyEdge.CCWPolyEdge );
				flag3 = dictionary2.Remove( iwPolyEdge.CWPolyEdge );
				flag3 = dictionary2.Remove( iwPolyEdge.CWPolyEdge.CWPolyEdge );
				MakeManifoldEdge( iwPolyEdge.CWPolyEdge, iwPolyEdge.CCWPolyEdge, bIs2DPlanar: false, out _, out _, out IwPolyFace pNewPolyFace );
				rNewTriangleFaces.Add( pNewPolyFace );
			}

			return IwStatus.Success;
		}




		/// <summary>
		/// Splits with a stack. Each step picks the edge whose corner angle plus the corner angle
		/// two edges further on is largest, and splits across those two corners.
		/// </summary>
		public IwStatus TriangulateOptimally( IwTArray<IwPolyFace> rNewTriangleFaces )
		{
			rNewTriangleFaces.ReSet();
			IwTArray<IwPolyLoop> iwTArray = new IwTArray<IwPolyLoop>();
			GetPolyLoops( iwTArray );
			if ( iwTArray.Size > 1 )
			{
				return IwStatus.Error;
			}

			IwTArray<IwPolyFace> iwTArray2 = new IwTArray<IwPolyFace>();
			iwTArray2.Add( this );
			_ = new IwVector3d();
			IwTArray<IwPolyEdge> iwTArray3 = IwPolyEdge.CreateArray();
			while ( iwTArray2.Size > 0 )
			{
				IwPolyFace lastElement = iwTArray2.LastElement;
				iwTArray2.RemoveLast();
				if ( lastElement.IsTriangle() )
				{
					continue;
				}

				lastElement.GetNormal( true, false, out IwVector3d normal );
				IwTArray<IwPolyEdge> iwTArray4 = new IwTArray<IwPolyEdge>();
				lastElement.GetPolyEdges( iwTArray4 );
				if ( iwTArray4.Size == 3 )
				{
					continue;
				}

				IwPolyEdge iwPolyEdge = null;
				double num = 0.0;
				foreach ( IwPolyEdge item in iwTArray4 )
				{
					double num2 = item.CalculatePositiveCCWAngleDeg( normal );
					double num3 = item.CCWPolyEdge.CCWPolyEdge.CalculatePositiveCCWAngleDeg( normal );
					if ( num2 + num3 > num )
					{
						num = num2 + num3;
						iwPolyEdge = item;
					}
				}

				if ( iwPolyEdge == null )
				{
					IwAssert.Fails();
					return IwStatus.Error;
				}

				IwPolyEdge cCWPolyEdge = iwPolyEdge.CCWPolyEdge.CCWPolyEdge;
				lastElement.MakeManifoldEdge( iwPolyEdge, cCWPolyEdge, bIs2DPlanar: false, out var _, out var _, out var pNewPolyFace );
				rNewTriangleFaces.Add( pNewPolyFace );
				lastElement.GetNormal( true, false, out normal );
				pNewPolyFace.GetNormal( true, false, out normal );
				iwTArray2.Add( lastElement );
				iwTArray2.Add( pNewPolyFace );
			}

			return IwStatus.Success;
		}




		/// <summary>
		/// Like TriangulateOptimally, but the split comes from FindSplitLine. A sharpest-split
		/// search runs as a fallback if the first search finds nothing.
		/// </summary>
		public IwStatus TriangulateNonPlanar( IwTArray<IwPolyFace> rNewTriangleFaces )
		{
			rNewTriangleFaces.ReSet();
			IwTArray<IwPolyLoop> iwTArray = new IwTArray<IwPolyLoop>();
			GetPolyLoops( iwTArray );
			if ( iwTArray.Size > 1 )
			{
				return IwStatus.Error;
			}

			IwTArray<IwPolyFace> iwTArray2 = new IwTArray<IwPolyFace>();
			iwTArray2.Add( this );
			_ = new IwVector3d();
			while ( iwTArray2.Size > 0 )
			{
				IwPolyFace lastElement = iwTArray2.LastElement;
				iwTArray2.RemoveLast();
				if ( lastElement.IsTriangle() )
				{
					continue;
				}

				lastElement.GetNormal( true, false, out IwVector3d normal );
				IwTArray<IwPolyEdge> iwTArray3 = new IwTArray<IwPolyEdge>();
				lastElement.GetPolyEdges( iwTArray3 );
				if ( iwTArray3.Size == 3 )
				{
					continue;
				}

				FindSplitLine( iwTArray3, normal, 0.0, pbOptUseLooseSideCheck: false, out bool bFound, out int iIndex, out int iSecondIndex );
				if ( !bFound )
				{
					bool bDoSharpestSplit = true;
					FindSplitLine( iwTArray3, normal, 0.0, bDoSharpestSplit, out bFound, out iIndex, out iSecondIndex );
					if ( !bFound )
					{
						IwAssert.Fails();
						return IwStatus.Error;
					}
				}

				lastElement.MakeManifoldEdge( iwTArray3[iIndex], iwTArray3[iSecondIndex], bIs2DPlanar: false, out var _, out var _, out var pNewPolyFace );
				rNewTriangleFaces.Add( pNewPolyFace );
				lastElement.GetNormal( true, false, out normal );
				pNewPolyFace.GetNormal( true, false, out normal );
				iwTArray2.Add( lastElement );
				iwTArray2.Add( pNewPolyFace );
			}

			return IwStatus.Success;
		}




		public static void my_add_edge_to_vertex_tree( IwPolyEdge pNewEdge, IwTree<IwPolyEdge> pVertexTree )
		{
			IwPolyVertex startVertex = pNewEdge.StartVertex;
			IwExtent3d ext = new IwExtent3d( startVertex.Point );
			ext.ExpandAbsolute( startVertex.Tolerance );
			pVertexTree.AddToSpatialTree( ext, pNewEdge );
		}




		public IwStatus TriangulatePlanar( IwTArray<IwPolyFace> rNewTriangleFaces, Dictionary<IwPolyEdge, IwPolyEdge> optUsedEdges = null )
		{
			rNewTriangleFaces.ReSet();
			IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>( 256 );
			IwPolyBrep polyBrep = PolyBrep;
			int size;
			// Edges shorter than the face tolerance are squeezed one at a time, and the edge list
			// is fetched again after each squeeze, until none remain. A face with three or fewer
			// edges is already done.
			do
			{
				GetPolyEdges( iwTArray );
				size = iwTArray.Size;
				if ( size <= 3 )
				{
					return IwStatus.Success;
				}

				bool flag = false;
				for ( int i = 0; i < size; i++ )
				{
					IwPolyEdge iwPolyEdge = iwTArray[i];
					if ( iwPolyEdge.Length() < m_dTolerance )
					{
						polyBrep.SqueezeEdge( iwPolyEdge, iwPolyEdge.StartVertex );
						flag = true;
						break;
					}
				}

				if ( !flag )
				{
					break;
				}
			}
			while ( true );

			IwTArray<IwPolyFace> iwTArray2 = new IwTArray<IwPolyFace>();
			iwTArray2.Add( this );
			IwTree<IwPolyEdge> iwTree = null;
			IwVector3d vNormal = default;
			GetNormal( false, false, out vNormal );
			while ( iwTArray2.Size > 0 )
			{
				IwPolyFace lastElement = iwTArray2.LastElement;
				iwTArray2.RemoveLast();
				if ( lastElement.IsTriangle() )
				{
					continue;
				}

				IwTArray<IwPolyLoop> polyLoops = new IwTArray<IwPolyLoop>( 64 );
				lastElement.GetPolyLoops( polyLoops );
				// Inner loops are bridged into the outer boundary one at a time, smallest loop
				// first, starting from index 1. This turns the face into a single loop before ears
				// are cut.
				while ( polyLoops.Size > 1 )
				{
					IwPolyLoop iwPolyLoop = null;
					int num = 99999999;
					IwPolyEdge pFirstPolyEdge;
					IwPolyEdge pSecondPolyEdge;
					for ( int j = 1; j < polyLoops.Size; j++ )
					{
						if ( polyLoops[j].ListCount < num )
						{
							iwPolyLoop = polyLoops[j];
							num = iwPolyLoop.ListCount;
						}
					}

					lastElement.FindClosestPointToLoop( iwPolyLoop, null, out pFirstPolyEdge, out pSecondPolyEdge );
					if ( pFirstPolyEdge == null || pSecondPolyEdge == null )
					{
						break;
					}

					lastElement.MakeManifoldEdge( pFirstPolyEdge, pSecondPolyEdge, bIs2DPlanar: false, out var _, out var _, out _ );
					lastElement.GetPolyLoops( polyLoops );
				}

				IwTArray<IwPolyEdge> iwTArray3 = new IwTArray<IwPolyEdge>( 256 );
				lastElement.GetPolyEdges( iwTArray3 );
				if ( iwTArray3.Size >= 3 && iwTArray3.Size != 3 )
				{
					double dConvexAngleDeg;
					double val;
					double dConvexAngleDeg2;
					double val2;
					// A quad with a corner above 135 degrees is split at that corner, or at the
					// corner opposite it, so the wide angle is divided.
					if ( iwTArray3.Size == 4 )
					{
						double num2 = iwTArray3[0].CalculatePositiveCCWAngleDeg();
						dConvexAngleDeg = iwTArray3[1].CalculatePositiveCCWAngleDeg();
						val = iwTArray3[2].CalculatePositiveCCWAngleDeg();
						dConvexAngleDeg2 = iwTArray3[3].CalculatePositiveCCWAngleDeg();
						IwPolyEdge iwPolyEdge2 = null;
						if ( num2 > 135.0 || val > 135.0 )
						{
							iwPolyEdge2 = iwTArray3[0];
						}

						if ( dConvexAngleDeg > 135.0 || dConvexAngleDeg2 > 135.0 )
						{
							iwPolyEdge2 = iwTArray3[1];
						}

						if ( iwPolyEdge2 != null )
						{
							lastElement.MakeManifoldEdge( iwPolyEdge2, iwPolyEdge2.CCWPolyEdge.CCWPolyEdge, bIs2DPlanar: false, out _, out _, out IwPolyFace pNewPolyFace );
							if ( pNewPolyFace == null )
							{
								continue;
							}

							rNewTriangleFaces.Add( pNewPolyFace );
							continue;
						}

						if ( iwTArray3[0].IsConvexCorner( vNormal, out dConvexAngleDeg2, out dConvexAngleDeg ) && iwTArray3[1].IsConvexCorner( vNormal, out dConvexAngleDeg2, out dConvexAngleDeg ) && iwTArray3[2].IsConvexCorner( vNormal, out dConvexAngleDeg2, out dConvexAngleDeg ) && iwTArray3[3].IsConvexCorner( vNormal, out dConvexAngleDeg2, out dConvexAngleDeg ) )
						{
							IwPolyFace pNewPolyFace2;
							val = iwTArray3[0].StartPoint.DistanceBetweenSquared( iwTArray3[2].StartPoint );
							val2 = iwTArray3[1].StartPoint.DistanceBetweenSquared( iwTArray3[3].StartPoint );
							// Diagonals count as equal when their squared lengths differ by less
							// than 1e-6 relative to the first one. In that case the diagonal
							// between the pair of opposite edges whose lengths differ more is
							// used.
							if ( Math.Abs( val - val2 ) < 0.0000010 * ( 1.0 + val ) )
							{
								double num3 = iwTArray3[0].StartPoint.DistanceBetweenSquared( iwTArray3[0].EndPoint );
								double num4 = iwTArray3[1].StartPoint.DistanceBetweenSquared( iwTArray3[1].EndPoint );
								double num5 = iwTArray3[2].StartPoint.DistanceBetweenSquared( iwTArray3[2].EndPoint );
								double num6 = iwTArray3[3].StartPoint.DistanceBetweenSquared( iwTArray3[3].EndPoint );
								if ( Math.Abs( num3 - num5 ) > Math.Abs( num4 - num6 ) )
								{
									lastElement.MakeManifoldEdge( iwTArray3[0], iwTArray3[2], bIs2DPlanar: false, out _, out _, out pNewPolyFace2 );
								}
								else
								{
									lastElement.MakeManifoldEdge( iwTArray3[1], iwTArray3[3], bIs2DPlanar: false, out _, out _, out pNewPolyFace2 );
								}
							}
							else if ( val < val2 )
							{
								lastElement.MakeManifoldEdge( iwTArray3[0], iwTArray3[2], bIs2DPlanar: false, out _, out _, out pNewPolyFace2 );
							}
							else
							{
								lastElement.MakeManifoldEdge( iwTArray3[1], iwTArray3[3], bIs2DPlanar: false, out _, out _, out pNewPolyFace2 );
							}

							if ( pNewPolyFace2 == null )
							{
								continue;
							}

							rNewTriangleFaces.Add( pNewPolyFace2 );
							continue;
						}
					}

					IwTArray<IwPolyEdge> iwTArray4 = new IwTArray<IwPolyEdge>( 256 );
					bool flag2 = false;
					IwExtent3d pExtent = default;
					lastElement.CalculateBoundingBox( ref pExtent );
					// The vertex tree is built once, from the edges of the face after short edges
					// are squeezed, and then shared by all split faces.
					if ( iwTree == null )
					{
						iwTree = new IwTree<IwPolyEdge>( pExtent );
						for ( int k = 0; k < iwTArray.Size; k++ )
						{
							IwPolyEdge pEdge = iwTArray[k];
							IwPolyVertex startVertex = pEdge.StartVertex;
							IwExtent3d ext = new IwExtent3d( startVertex.Point );
							ext.ExpandAbsolute( startVertex.Tolerance );
							iwTree.AddToSpatialTree( ext, pEdge );
						}
					}

					// These arrays are indexed by each edge's UserIndex1: iwTArray5 holds the
					// cached integer score, iwTArray6 the sharpness.
					IwTArray<int> iwTArray5 = new IwTArray<int>( 512 );
					IwTArray<double> iwTArray6 = new IwTArray<double>( 512 );
					lastElement.GetPolyEdges( iwTArray3 );
					for ( int l = 0; l < iwTArray3.Size; l++ )
					{
						iwTArray3[l].UserIndex1 = l;
						iwTArray5.Add( 0 );
						iwTArray6.Add( 0.0 );
					}

					while ( !flag2 )
					{
						lastElement.GetPolyEdges( iwTArray3 );
						if ( iwTArray3.Size == 3 )
						{
							break;
						}

						int num7 = 0;
						int num8 = s_largeCount;
						double val3 = 1.7976931348623158E+307;
						IwPolyEdge iwPolyEdge3 = null;
						for ( int m = 0; m < iwTArray3.Size; m++ )
						{
							IwPolyEdge iwPolyEdge4 = iwTArray3[m];
							IwPolyEdge cWPolyEdge = iwPolyEdge4.CWPolyEdge;
							IwPolyEdge cCWPolyEdge = iwPolyEdge4.CCWPolyEdge;
							if ( cWPolyEdge == null || cCWPolyEdge == null )
							{
								continue;
							}

							IwPolyVertex startVertex2 = cWPolyEdge.StartVertex;
							IwPolyVertex startVertex3 = cCWPolyEdge.StartVertex;
							IwPolyEdge iwPolyEdge5 = null;
							// A zero entry means the score is not yet cached for this edge; it is
							// also the reset value after a neighbouring cut.
							if ( iwTArray5[iwPolyEdge4.UserIndex1] == 0 )
							{
								int num9 = 0;
								double val4;
								double dOptSharpnessDeg;
								if ( !iwPolyEdge4.IsConvexCorner( vNormal, out val4, out dOptSharpnessDeg ) )
								{
									val4 = 0.0;
									num9 = s_largeCount;
								}
								else if ( val4 > 150.0 )
								{
									double dOptSharpnessDeg2;
									double dOptSharpnessDeg3;
									if ( !iwPolyEdge4.IsConvexCorner( vNormal, out dOptSharpnessDeg2, out dOptSharpnessDeg3 ) )
									{
										val4 = 0.0;
										num9 = s_largeCount;
									}
								}

								num9 = ( int )( num9 + val4 );
								lastElement.FindInsideVertices( iwPolyEdge4, cCWPolyEdge, cWPolyEdge, iwTree, iwTArray4, out iwPolyEdge5 );
								if ( iwTArray4.Size > 0 )
								{
									num9 += 100000;
								}

								iwTArray5[iwPolyEdge4.UserIndex1] = num9;
								iwTArray6[iwPolyEdge4.UserIndex1] = dOptSharpnessDeg;
							}

							// Ties on the score go to the corner with the smaller sharpness angle.
							if ( iwTArray5[iwPolyEdge4.UserIndex1] < num8 || ( iwTArray5[iwPolyEdge4.UserIndex1] == num8 && iwTArray6[iwPolyEdge4.UserIndex1] < val3 ) )
							{
								num8 = iwTArray5[iwPolyEdge4.UserIndex1];
								num7 = m;
								val3 = iwTArray6[iwPolyEdge4.UserIndex1];
								iwPolyEdge3 = iwPolyEdge5;
							}
						}

						// The best score is still s_largeCount only when every corner is reflex or has no
						// usable score, so no ear can be cut.
						if ( num8 == s_largeCount )
						{
							IwAssert.Warning( "Could not triangulate: Planar face too complex for our algorithms. Refine your geometry to fix this" );
							return IwStatus.Error;
						}

						IwPolyEdge iwPolyEdge6 = iwTArray3[num7];
						if ( iwPolyEdge3 == null && iwTArray5[iwPolyEdge6.UserIndex1] > 99999 )
						{
							lastElement.FindInsideVertices( iwPolyEdge6, iwPolyEdge6.CCWPolyEdge, iwPolyEdge6.CWPolyEdge, iwTree, iwTArray4, out iwPolyEdge3 );
						}
						// Scores of 100000 or more had the inside-vertex penalty added; the modulo
						// strips it, so 100135 becomes 135.
						int num10 = iwTArray5[iwPolyEdge6.UserIndex1];
						if ( num10 > 99999 )
						{
							num10 %= 100000;
						}

						// A null partner means no vertex lies inside the ear, so the corner is cut
						// off directly by joining its neighbouring edges.
						if ( iwPolyEdge3 == null )
						{
							IwPolyEdge cWPolyEdge2 = iwPolyEdge6.CWPolyEdge;
							IwPolyEdge cCCWPolyEdge = iwPolyEdge6.CCWPolyEdge;
							IwPolyVertex startVertex4 = cWPolyEdge2.StartVertex;
							IwPolyVertex startVertex5 = cCCWPolyEdge.StartVertex;
							if ( optUsedEdges != null && !optUsedEdges.ContainsKey( iwPolyEdge6 ) )
							{
								optUsedEdges.Add( iwPolyEdge6, iwPolyEdge6 );
							}

							lastElement.MakeManifoldEdge( cWPolyEdge2, cCCWPolyEdge, bIs2DPlanar: false, out var pNewEdge, out var _, out IwPolyFace pNewPolyFace6 );
							if ( pNewPolyFace6 != null )
							{
								rNewTriangleFaces.Add( pNewPolyFace6 );
							}

							// The edges around the cut changed, so their cached scores are cleared
							// and get recomputed on the next pass.
							iwTArray5[cCCWPolyEdge.UserIndex1] = 0;
							iwTArray5[cWPolyEdge2.UserIndex1] = 0;
							iwTArray5[iwPolyEdge6.UserIndex1] = 0;
							// Each new edge and its radial get fresh slots at the end of the score
							// arrays. This keeps UserIndex1 a valid index into both arrays.
							pNewEdge.UserIndex1 = iwTArray5.Size;
							iwTArray5.Add( 0 );
							iwTArray6.Add( 0.0 );
							pNewEdge.Radial.UserIndex1 = iwTArray5.Size;
							iwTArray5.Add( 0 );
							iwTArray6.Add( 0.0 );
							// New edges go into the vertex tree so that later inside-vertex
							// searches also see the diagonals just added.
							my_add_edge_to_vertex_tree( pNewEdge, iwTree );
							my_add_edge_to_vertex_tree( pNewEdge.Radial, iwTree );
							continue;
						}

						// A vertex lies inside the ear, so the face is split towards that vertex
						// instead. Both halves go back on the stack to be triangulated further.
						lastElement.MakeManifoldEdge( iwPolyEdge6, iwPolyEdge3, bIs2DPlanar: false, out var pNewEdge2, out var _, out var pNewPolyFace7 );
						if ( pNewPolyFace7 != null )
						{
							rNewTriangleFaces.Add( pNewPolyFace7 );
						}

						iwTArray5[iwPolyEdge3.UserIndex1] = 0;
						iwTArray5[iwPolyEdge6.UserIndex1] = 0;
						pNewEdge2.UserIndex1 = iwTArray5.Size;
						iwTArray5.Add( 0 );
						iwTArray6.Add( 0.0 );
						pNewEdge2.Radial.UserIndex1 = iwTArray5.Size;
						iwTArray5.Add( 0 );
						iwTArray6.Add( 0.0 );
						my_add_edge_to_vertex_tree( pNewEdge2, iwTree );
						my_add_edge_to_vertex_tree( pNewEdge2.Radial, iwTree );
						if ( pNewPolyFace7 != null )
						{
							iwTArray2.Add( lastElement );
							iwTArray2.Add( pNewPolyFace7 );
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
		/// For a quad, splits along a diagonal when either end vertex already has an edge within 10
		/// degrees of that diagonal's direction.
		/// </summary>
		private static bool my_is_retriangle_quad( IwPolyFace pFace, IwTArray<IwPolyFace> rNewFaces )
		{
			IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> iwTArray2 = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> iwTArray3 = new IwTArray<IwPolyEdge>();

			pFace.GetPolyEdges( iwTArray );
			if ( iwTArray.Size != 4 )
			{
				return false;
			}

			double iwToleranceNormalDeviation = 10.0;
			for ( int i = 0; i < 2; i++ )
			{
				IwPolyVertex startVertex = iwTArray[i].StartVertex;
				IwPolyVertex startVertex2 = iwTArray[i + 2].StartVertex;
				IwVector3d iwVector3d = startVertex.Point - startVertex2.Point;
				startVertex.GetStartingPolyEdges( iwTArray2 );
				startVertex2.GetStartingPolyEdges( iwTArray3 );
				iwTArray2.Append( iwTArray3 );
				for ( int j = 0; j < iwTArray2.Size; j++ )
				{
					iwTArray2[j].GetLine( out var ptOnLine, out var delta );
					if ( !delta.IsParallelTo( iwVector3d, iwToleranceNormalDeviation ) )
					{
						continue;
					}

					IwPolyEdge pFirstPolyEdge = null;
					IwPolyLoop pNewPolyLoop = null;
					IwPolyFace pNewPolyFace = null;
					IwPolyEdge iwPolyEdge = iwTArray[i];
					IwPolyEdge iwPolyEdge2 = iwTArray[i + 2];
					pFace.MakeManifoldEdge( iwPolyEdge, iwPolyEdge2, false, out pFirstPolyEdge, out pNewPolyLoop, out pNewPolyFace, false );
					IwAssert.NotNull( pNewPolyFace );
					rNewFaces.Add( pNewPolyFace );
					return true;
				}
			}

			return false;
		}
	}
}
