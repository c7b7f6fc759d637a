/*
 * Moves the vertices of the quad-wrap polygon brep onto a target mesh, relaxes them, and edits the
 * wrap's face topology. Projection sends each non-ignored vertex to the point returned by
 * my_ProjectPointOnMesh. Vertices that the projection reports back as not projected are instead
 * placed at the average of their projected 1-ring neighbours. Two smoothing routines blend
 * vertices toward neighbour averages or push them along a tangent; each computes all targets
 * before moving any point. Static helpers group connected faces, keep only the largest group, snap
 * opposite diamond faces around six-edge vertices and re-route an edge beside five-edge vertices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Single = System.Single;

namespace Teltazo.SolidsSharp.Applications;

public partial class IwQuadWrapWithOccTree
{
	/// <summary>
	/// The ignore filter rebuilds polyVerts in place, keeping the same array instance. The later
	/// loop reads projectPoints[i] for each index of the filtered list, so it relies on one
	/// projected point per vertex in that order.
	/// </summary>
	IwStatus my_QuadWrapVerticesProjection(IwPolyBrep ShrinkPBrep, IwMesh projectMesh, HashSet<IwPolyVertex> ignoreVertices, double mu)
	{
		var polyVerts = new IwTArray<IwPolyVertex>();
		ShrinkPBrep.GetPolyVertices(polyVerts);
		double tol = ShrinkPBrep.Tolerance;

		// Exclude the ignored vertices
		if (ignoreVertices != null)
		{
			var tempPolyVerts = new IwTArray<IwPolyVertex>();

			foreach (var poly_vert in polyVerts)
			{
				if (!ignoreVertices.Contains(poly_vert))
				{
					tempPolyVerts.Add(poly_vert);
				}
			}

			polyVerts.ReSet();
			polyVerts.Append(tempPolyVerts);
		}

		int vn = polyVerts.Size;

		var projectPoints = new IwTArray<IwVector3d>();
		var ignoreProjVerts = new HashSet<IwPolyVertex>();
		bool b_have_ignore_proj_vert = false;
		// ignoreProjVerts receives the vertices the projection did not place, and
		// b_have_ignore_proj_vert reports whether there are any; tol is the brep's own tolerance.
		my_ProjectPointOnMesh(polyVerts, projectMesh, tol, mu, projectPoints, ignoreProjVerts, out b_have_ignore_proj_vert);

		var r_ignore_proj_verts = new IwTArray<IwPolyVertex>();

		// Projected vertices are moved first, so the averaging pass below already sees their new
		// positions on the mesh.
		for (int i = 0; i < vn; i++)
		{
			var poly_vert = polyVerts[i];
			if (ignoreProjVerts.Contains(poly_vert))
			{
				r_ignore_proj_verts.Add(poly_vert);
				continue;
			}

			var proj_pt = projectPoints[i];
			poly_vert.Point = proj_pt;
		}

		if (b_have_ignore_proj_vert)
		{
			var vert_1_ring = new IwTArray<IwPolyVertex>();
			var smooth_ignore_proj_verts = new IwTArray<IwPolyVertex>();
			var ignore_proj_vert_smooth_pts = new IwTArray<IwVector3d>();

			// Standard vertex smoothing http://resources.mpi-inf.mpg.de/departments/d4/teaching/winter0506/gp/mesh-smoothing.pdf
			int ignore_proj_vert_num = r_ignore_proj_verts.Size;

			// Example: an unprojected vertex whose ring has four neighbours, one of them also
			// unprojected, has its count reduced from 4 to 3 and moves to the mean of the other
			// three points.
			for (int i = 0; i < ignore_proj_vert_num; i++)
			{
				var ignore_proj_vert = r_ignore_proj_verts[i];

				ignore_proj_vert.GetAdjacentVertexRings(1, vert_1_ring);
				int vert_1_ring_num = vert_1_ring.Size;
				int proj_vert_1_ring_num = vert_1_ring_num;
				IwVector3d proj_vert_1_ring_ave_point = new IwVector3d(0, 0, 0);
				for (int v1 = 0; v1 < vert_1_ring_num; v1++)
				{
					var poly_vert_1 = vert_1_ring[v1];

					// The ring may contain the vertex itself, and it is dropped with the same
					// count decrement as an unprojected neighbour.
					if (ignore_proj_vert == poly_vert_1 || ignoreProjVerts.Contains(poly_vert_1))
					{
						proj_vert_1_ring_num--;
						continue;
					}

					proj_vert_1_ring_ave_point += poly_vert_1.Point;
				}

				// Every neighbour of an unprojected vertex may itself be unprojected; the count
				// then reaches zero and the vertex keeps its old point.
				if (proj_vert_1_ring_num == 0)
				{
					continue;
				}
				proj_vert_1_ring_ave_point /= proj_vert_1_ring_num;
				smooth_ignore_proj_verts.Add(ignore_proj_vert);
				ignore_proj_vert_smooth_pts.Add(proj_vert_1_ring_ave_point);
			}

			// New points are written only after every average is computed, from the two
			// index-aligned arrays filled above.
			int smooth_ignore_proj_vert_num = smooth_ignore_proj_verts.Size;

			for (int i = 0; i < smooth_ignore_proj_vert_num; i++)
			{
				var poly_vert = smooth_ignore_proj_verts[i];
				IwVector3d proj_vert_1_ring_ave_point = ignore_proj_vert_smooth_pts[i];
				poly_vert.Point = proj_vert_1_ring_ave_point;
			}
		}

		return IwStatus.Success;
	}
	/// <summary>
	/// Runs the projection on the member brep against m_mesh. It returns Error when there is no
	/// brep or when the inner pass does not succeed.
	/// </summary>
	IwStatus QuadWrapVerticesProjection(HashSet<IwPolyVertex> ignoreVerts, double mu)
	{
		if (m_quadWrapBrep == null)
		{
			return IwStatus.Error;
		}

		IwPolyBrep shrink_pBrep = m_quadWrapBrep;

		if (my_QuadWrapVerticesProjection(shrink_pBrep, m_mesh, ignoreVerts, mu) != IwStatus.Success)
		{
			return IwStatus.Error;
		}

		return IwStatus.Success;
	}

	/// <summary>
	/// Returns the mean of the CCWVector of each edge starting at the vertex. Example: edge vectors
	/// (2,0,0) and (0,2,0) give (1,1,0).
	/// </summary>
	IwStatus GetVertexNeighborVector(IwPolyVertex pVert, out IwVector3d rNeborVec)
	{
		var adjPolyEs = new IwTArray<IwPolyEdge>();
		pVert.GetStartingPolyEdges(adjPolyEs);

		int adjPolyE_num = adjPolyEs.Size;
		IwVector3d vert_nebor_vec = new IwVector3d(0, 0, 0);
		for (int i = 0; i < adjPolyE_num; i++)
		{
			var edge_vec = adjPolyEs[i].CCWVector;
			vert_nebor_vec += edge_vec;
		}

		rNeborVec = vert_nebor_vec / adjPolyE_num;

		return IwStatus.Success;
	}

	/// <summary>
	/// The result is the plain mean of the adjacent face normals and is not rescaled to unit
	/// length.
	/// </summary>
	IwStatus GetVertexNormal(IwPolyVertex pVert, out IwVector3d rVertNorm)
	{
		var adjPolyFs = new IwTArray<IwPolyFace>();
		pVert.GetPolyFaces(adjPolyFs);

		int adjPolyF_num = adjPolyFs.Size;
		IwVector3d vert_norm = new IwVector3d(0, 0, 0);
		for (int i = 0; i < adjPolyF_num; i++)
		{
			var poly_face_norm = adjPolyFs[i].GetNormal();
			vert_norm += poly_face_norm;
		}

		rVertNorm = vert_norm / adjPolyF_num;

		return IwStatus.Success;
	}

	/// <summary>
	/// Removes from the neighbour vector its component along the averaged normal, leaving the
	/// tangential part. Example: vector (1,0,2) with normal (0,0,1) gives (1,0,0).
	/// </summary>
	IwStatus GetVertexLaplacianTangent(IwPolyVertex pVert, out IwVector3d rLapTangent)
	{
		GetVertexNeighborVector(pVert, out var P_direction_vec);
		GetVertexNormal(pVert, out var norm_at_P);
		var tangent = P_direction_vec - P_direction_vec.Dot(norm_at_P) * norm_at_P;
		rLapTangent = tangent;
		return IwStatus.Success;
	}

	/// <summary>
	/// Each non-ignored vertex gets exactly one target in smoothVertPoints, so that list stays
	/// index-aligned with tmpVerts. The final blend is lamda*target + (1-lamda)*current. Example:
	/// with lamda 0.5, a current point (0,0,0) and a target (2,0,0), the vertex moves to (1,0,0).
	/// </summary>
	IwStatus StandardVertexSmoothing(HashSet<IwPolyVertex> ignoreVerts, double lamda)
	{
		if (m_quadWrapBrep == null)
		{
			return IwStatus.Error;
		}

		IwPolyBrep shrink_pBrep = m_quadWrapBrep;

		var diamond_center = new HashSet<IwPolyVertex>();

		foreach (var pf in shrink_pBrep.GetPolyEdges())
		{
			// ignoreVerts may be null here, as the filter below also allows.
			if (ignoreVerts != null && ignoreVerts.Contains(pf.StartVertex))
			{
				continue;
			}
		}

		var tmpVerts = new IwTArray<IwPolyVertex>();
		shrink_pBrep.GetPolyVertices(tmpVerts);

		if (ignoreVerts != null)
		{
			var tempVerts = new IwTArray<IwPolyVertex>();

			foreach (var poly_vert in tmpVerts)
			{
				if (!ignoreVerts.Contains(poly_vert))
				{
					tempVerts.Add(poly_vert);
				}
			}

			tmpVerts.ReSet();
			tmpVerts.Append(tempVerts);
		}

		var smoothIndP = new IwTArray<IwPolyEdge>();
		var vert1RingIndP = new IwTArray<IwPolyEdge>();
		var smoothVertPoints = new IwTArray<IwVector3d>();

		// All targets are gathered before any point moves, so every average uses the neighbours'
		// old positions.
		foreach (var poly_vert in tmpVerts)
		{
			// skip vertices on boundary
			if (poly_vert.IsLaminaVertex())
			{
				smoothVertPoints.Add(poly_vert.Point);
				continue;
			}

			if (diamond_center.Contains(poly_vert))
			{
				smoothVertPoints.Add(poly_vert.Point);
				continue;
			}

			poly_vert.GetStartingPolyEdges(vert1RingIndP);

			smoothIndP.ReSet();

			// find the first edge on the indP which is not gettingIn with diamond_center
			bool b_smooth_center_point = false;
			foreach (var poly_edge in vert1RingIndP)
			{
				// For a vertex with four starting edges, the target is the midpoint between this
				// edge's end point and the start point of the clockwise edge of the radial of its
				// clockwise edge. The loop stops at the first edge that yields one.
				if (diamond_center.Contains(poly_edge.EndVertex) && vert1RingIndP.Size == 4) // if the star vertex ( indP ) has 1 ring size is 4
				{
					var poly_edge_cw = poly_edge.CWPolyEdge;
					var poly_edge_cw_radial = poly_edge_cw.Radial;
					if (poly_edge_cw_radial != null) // our vertices are rectenglar return center of rectanglar
					{
						var snap_center_point = (poly_edge_cw_radial.CWPolyEdge.StartPoint + poly_edge.EndPoint) / 2;
						smoothVertPoints.Add(snap_center_point);
						b_smooth_center_point = true;
						break;
					}
				}
			}

			if (!b_smooth_center_point)
			{
				if (smoothIndP.Size > 0)
				{
					smoothVertPoints.Add(poly_vert.Point);
				}
				else
				{
					// The target is the mean of the starting edges' end points. Example:
					// neighbours at (±1,0,0) and (0,±1,0) average to the origin.
					var ave = IwVector3d.Zero;
					foreach (var poly_edge in vert1RingIndP)
					{
						ave += poly_edge.EndPoint;
					}

					ave /= vert1RingIndP.Size;
					smoothVertPoints.Add(ave);
				}
			}
		}

		for (int i = 0; i < tmpVerts.Size; i++)
		{
			tmpVerts[i].Point = lamda * smoothVertPoints[i] + (1 - lamda) * tmpVerts[i].Point;
		}

		return IwStatus.Success;
	}

	#region debug
	/// <summary>
	/// Moves each non-ignored vertex by lamda times its Laplacian tangent. The work runs in two
	/// parallel passes so that every tangent is computed from unmoved points. If the passes were
	/// merged, one range could read points that another range had already shifted.
	/// </summary>
	IwStatus VerticesSmoothing(HashSet<IwPolyVertex> ignoreVerts, double lamda)
	{
		if (m_quadWrapBrep == null)
		{
			return IwStatus.Error;
		}

		IwPolyBrep shrink_pBrep = m_quadWrapBrep;

		var tmpVerts = new IwTArray<IwPolyVertex>();
		shrink_pBrep.GetPolyVertices(tmpVerts);

		if (ignoreVerts != null)
		{
			var tempVerts = new IwTArray<IwPolyVertex>();

			foreach (var poly_vert in tmpVerts)
			{
				if (!ignoreVerts.Contains(poly_vert))
				{
					tempVerts.Add(poly_vert);
				}
			}

			tmpVerts.ReSet();
			tmpVerts.Append(tempVerts);
		}

		int v_num = tmpVerts.Size;

		// The early return keeps an empty range away from Partitioner.Create, which rejects a
		// range whose end is not above its start.
		if (v_num == 0)
		{
			return IwStatus.Success;
		}

		IwTArray<IwVector3d> sLaplacianTangents = new IwTArray<IwVector3d>();

		// The array is sized up front so each parallel range writes only its own indices and never
		// grows the array.
		sLaplacianTangents.SetSize(v_num);

		int num_cores = Environment.ProcessorCount;
		// Chunk size is v_num divided by the core count, with a minimum of 1. Example: 100
		// vertices on 8 cores give chunks of 12, so nine ranges, the last covering 96 to 99.
		var rangePartitioner = Partitioner.Create(0, v_num, Math.Max(1, v_num / num_cores));

		Parallel.ForEach(rangePartitioner, (range) =>
		{
			int startIndex = range.Item1, endIndex = range.Item2;

			for (int i = startIndex; i < endIndex; i++)
			{
				IwPolyVertex polyVert = tmpVerts[i];
				GetVertexLaplacianTangent(polyVert, out IwVector3d tangent);

				sLaplacianTangents[i] = tangent;
			}
		});

		Parallel.ForEach(rangePartitioner, (range) =>
		{
			int startIndex = range.Item1, endIndex = range.Item2;

			for (int i = startIndex; i < endIndex; i++)
			{
				IwPolyVertex polyVert = tmpVerts[i];
				IwVector3d tangent = sLaplacianTangents[i];

				IwVector3d P_prime = polyVert.Point + lamda * tangent;
				polyVert.Point = P_prime;
			}
		});

		return IwStatus.Success;
	}

	/// <summary>
	/// Depth-first flood fill using an explicit stack. Faces are marked as checked when pushed, so
	/// each face is added to rGroupFaces once. The start face always comes first, followed by every
	/// face reachable through GetAdjacentPolyFaces.
	/// </summary>
	static IwStatus FacesGrouping(IwPolyFace face, IwTArray<IwPolyFace> rGroupFaces)
	{
		rGroupFaces.ReSet();

		var checkdFaces = new HashSet<IwPolyFace>();

		var k_adjacent_faces = new IwTArray<IwPolyFace>();

		var k_temp_stack = new IwTArray<IwPolyFace>();
		k_temp_stack.Add(face);
		checkdFaces.Add(face);

		bool b_is_stack_empty = false;
		while (!b_is_stack_empty)
		{
			if (k_temp_stack.Size == 0)
			{
				break;
			}

			var curFace = k_temp_stack.LastElement;
			k_temp_stack.RemoveLast();
			rGroupFaces.Add(curFace);
			curFace.GetAdjacentPolyFaces(false, 0, k_adjacent_faces);
			for (int i = 0; i < k_adjacent_faces.Size; i++)
			{
				var adjacentFace = k_adjacent_faces[i];
				if (!checkdFaces.Contains(adjacentFace))
				{
					k_temp_stack.Add(adjacentFace);
					checkdFaces.Add(adjacentFace);
				}
			}
		}

		return IwStatus.Success;
	}
	/// <summary>
	/// Splits all faces into connected groups, measures each group's bounding-box diagonal and
	/// deletes the faces of every other group. Example: diagonals of 10 and 2 delete the second
	/// group. Because the comparison is strict, on a tie the earlier group is kept.
	/// </summary>
	static IwStatus RemoveInternalSkin(IwPolyBrep brep)
	{
		var all_faces = new IwTArray<IwPolyFace>();
		brep.GetPolyFaces(all_faces);
		var size = all_faces.Size;

		IwTGroups<IwPolyFace> groups = new IwTGroups<IwPolyFace>();
		var checkedFaces = new HashSet<IwPolyFace>();
		var tempFaces = new IwTArray<IwPolyFace>();

		for (int i = 0; i < size; i++)
		{
			var face = all_faces[i];
			if (!checkedFaces.Contains(face))
			{
				FacesGrouping(face, tempFaces);
				var group_num = tempFaces.Size;
				if (group_num == 0)
				{
					continue;
				}
				else
				{
					groups.NewGroup();
					for (int j = 0; j < group_num; j++)
					{
						var face_j = tempFaces[j];
						// checkedFaces is shared across groups, so a face already placed in a
						// group is never added to a second one.
						if (!checkedFaces.Contains(face_j))
						{
							checkedFaces.Add(face_j);
							groups.AddObjectToCurrentGroup(face_j);
						}
					}
				}
			}


		}

		var group_size = groups.Size;
		bool b_dump = false;
		if (b_dump)
		{
			Gfx.Erase();
			Gfx.Black();
			for (int i = 0; i < group_size; i++)
			{
				groups.GetObjectsInGroup(i, tempFaces);
				var temp_group_size = tempFaces.Size;
				for (int j = 0; j < temp_group_size; j++)
				{
					tempFaces[j].Draw();
				}

				if (b_dump)
				{
					Gfx.Show(false);
				}
			}

			brep.Dump();
			brep.Draw();
			Gfx.Show(false);
		}

		double max_group_diag_vec = 0;
		int max_group_len_pos = 0;
		for (int i = 0; i < group_size; i++)
		{
			groups.GetObjectsInGroup(i, tempFaces);


			IwExtent3d bbox_item_group = new IwExtent3d();
			bbox_item_group.Init();



			int temp_group_size = tempFaces.Size;
			for (int j = 0; j < temp_group_size; j++)
			{
				var temp_face = tempFaces[j];
				IwExtent3d temp_bbox = new IwExtent3d();
				temp_face.CalculateBoundingBox(ref temp_bbox);

				bbox_item_group.Union(temp_bbox, ref bbox_item_group);
			}

			// Only the length of the union box's diagonal is compared between groups.
			var bbox_diag_vec_item_group = bbox_item_group.DiagonalVector;

			if (bbox_diag_vec_item_group.Length() > max_group_diag_vec)
			{
				max_group_diag_vec = bbox_diag_vec_item_group.Length();
				max_group_len_pos = i;
			}
		}

		// remove all other groups
		for (int i = 0; i < group_size; i++)
		{
			if (i != max_group_len_pos)
			{
				groups.GetObjectsInGroup(i, tempFaces);
				size = tempFaces.Size;
				for (int j = 0; j < size; j++)
				{
					IwPolyFace face = tempFaces[j];
					brep.DeletePolyFace(face, false, true, true);
				}
			}
		}

		return IwStatus.Success;
	}
	/// <summary>
	/// Returns true only when the vertex has exactly twice lEdgeNum poly edges and none of them is
	/// lamina. Example: lEdgeNum 6 needs 12 edges.
	/// </summary>
	static bool IsNumberSidedVertex(IwPolyVertex pVert, int lEdgeNum)
	{
		var return_value = false;
		var temp_polyE = new IwTArray<IwPolyEdge>();
		pVert.GetPolyEdges(temp_polyE);
		if (temp_polyE.Size != lEdgeNum * 2)
		{
			return return_value;
		}

		for (var lI = 0; lI < lEdgeNum * 2; lI++)
		{
			var temp_pe = temp_polyE[lI];
			if (temp_pe.IsLamina())
			{
				return return_value;
			}
		}

		return_value = true;
		return return_value;
	}

	/// <summary>
	/// Each step moves from the current edge to the radial of its clockwise edge, crossing one
	/// face. Around a vertex with six faces, three steps land on the face across from the start.
	/// </summary>
	static IwStatus FindCCWCrossFacesEdge(IwPolyEdge edge, int lCrossFaceNum, out IwPolyEdge rCFEdge)
	{
		rCFEdge = null;
		var temp_edge = edge;
		for(int i = 0; i < lCrossFaceNum;++i)
		{
			temp_edge = temp_edge.CWPolyEdge.Radial;
		}
		rCFEdge = temp_edge;
		return IwStatus.Success;
	}

	/// <summary>
	/// Walks the faces around pVert, starting from an edge that begins at the vertex and stepping
	/// to the radial of the clockwise edge until it returns to that start. It reports the first
	/// diamond face whose face three steps across is also a diamond. When there is no such pair it
	/// still returns Success, with rbFindIt false.
	/// </summary>
	static IwStatus Find2OppositeDiamondFacesFrom6SidedVertex(IwPolyVertex pVert, out bool rbFindIt, out IwPolyFace rDimF1, out IwPolyFace rDimF2)
	{
		rDimF1 = null;
		rDimF2 = null;
		rbFindIt = false;
		var firstPE = pVert.FirstPolyEdge;
		if (firstPE.StartVertex != pVert)
		{
			firstPE = firstPE.Radial;
		}

		var temp_pe = firstPE;

		var flag_1 = false;
		while (!flag_1)
		{
			var poly_face = temp_pe.PolyFace;
			IwPolyVertex getIn, getOut;
			if (IwPolyBrep.IsDiamondPolygon(poly_face, out getIn, out getOut))
			{
				IwPolyEdge opp_face_edge;
				FindCCWCrossFacesEdge(temp_pe, 3, out opp_face_edge);

				if (opp_face_edge == null)
				{
					return IwStatus.Error;
				}
				var opp_face= opp_face_edge.PolyFace;

				if (IwPolyBrep.IsDiamondPolygon(opp_face, out getIn, out getOut))
				{
					// exist 2 opposite diamond facesS
					rbFindIt = true;
					rDimF1 = poly_face;
					rDimF2 = opp_face;
					return IwStatus.Success;
				}
			}


			temp_pe = temp_pe.CWPolyEdge.Radial;
			if (temp_pe == firstPE)
			{
				break;
			}
		}
		return IwStatus.Success;
	}

	/// <summary>
	/// Diamond faces from all six-edge vertices are collected first and snapped in a single
	/// SnapDiamondFaces call after the scan. dim_faces prevents a face shared by two such vertices
	/// from being listed twice. rbDoRemoveFaces is true only when snapping ran and succeeded.
	/// </summary>
	static IwStatus RemoveHighVolumeVertices(IwPolyBrep brep, out bool rbDoRemoveFaces)
	{
		rbDoRemoveFaces = false;
		var verts = new IwTArray<IwPolyVertex>();
		brep.GetPolyVertices(verts);

		var temp_faces = new IwTArray<IwPolyFace>();
		var vn = verts.Size;

		HashSet<IwPolyFace> dim_faces = new HashSet<IwPolyFace>();

		var rmv_verts = new IwTArray<IwPolyVertex>();
		var rmv_faces = new IwTArray<IwPolyFace>();
		for (int i = 0; i < vn; i++)
		{
			var pv = verts[i];

			if (IsNumberSidedVertex(pv, 6))
			{
				IwPolyFace d_face_2, d_face_1;
				bool bFind2OppositeDimF = false;
				if (Find2OppositeDiamondFacesFrom6SidedVertex(pv, out bFind2OppositeDimF, out d_face_1, out d_face_2) != IwStatus.Success)
				{
					return IwStatus.Error;
				}

				if (bFind2OppositeDimF)
				{
					if (d_face_1 == null || d_face_2 == null)
					{
						return IwStatus.Error;
					}

					rmv_verts.Add(pv);

					if (!dim_faces.Contains(d_face_1))
					{
						rmv_faces.Add(d_face_1);
						dim_faces.Add(d_face_1);
					}

					if (!dim_faces.Contains(d_face_2))
					{
						rmv_faces.Add(d_face_2);
						dim_faces.Add(d_face_2);
					}
				}
			}
		}

		int rmv_face_num = rmv_faces.Size;
		if (rmv_face_num == 0)
		{
			return IwStatus.Success;
		}

		if (brep.SnapDiamondFaces(rmv_faces) != IwStatus.Success)
		{
			return IwStatus.Error;
		}

		rbDoRemoveFaces = true;
		return IwStatus.Success;
	}

	/// <summary>
	/// For each five-edge vertex with a three-edge neighbour, removes the edge clockwise of the
	/// connecting edge, merging its two faces. It then inserts a new edge in the merged face from
	/// the three-edge vertex to the end vertex of outmost_face_edge.
	/// </summary>
	static IwStatus Remove5SidedVertices(IwPolyBrep brep)
	{
		var verts = new IwTArray<IwPolyVertex>();
		brep.GetPolyVertices(verts);
		var vn = verts.Size;
		double tol = brep.Tolerance;

		var pes = new IwTArray<IwPolyEdge>();
		for (int i = 0; i < vn; i++)
		{
			var pv = verts[i];
			if (IsNumberSidedVertex(pv, 5))
			{
				IwPolyEdge external_3side_diamond = null;
				pv.GetStartingPolyEdges(pes);
				foreach (var pe in pes)
				{
					if (IsNumberSidedVertex(pe.EndVertex, 3))
					{
						external_3side_diamond = pe;
						break;
					}
				}

				if (external_3side_diamond != null)
				{
					var pvExternal3SideBase = external_3side_diamond.EndVertex;

					var reAssignInD_pE = external_3side_diamond.CWPolyEdge;

					var outmost_face_edge = reAssignInD_pE.Radial.CCWPolyEdge;
					var p_vert_out_5Side = outmost_face_edge.EndVertex;

					bool bDisplay = false;
					if (bDisplay) //debug
					{
						Gfx.Erase();
						Gfx.Black();
						brep.Draw();
						Gfx.Red();
						pv.Point.Draw();
						Gfx.Blue();
						pvExternal3SideBase.Point.Draw();
						Gfx.Green();
						p_vert_out_5Side.Point.Draw();
						Gfx.Show(false);
					}


					var theFaceNormal = external_3side_diamond.PolyFace.GetNormal();
					var outmostFaceNormal = outmost_face_edge.PolyFace.GetNormal();
					var mid = (theFaceNormal + outmostFaceNormal) / 2;
					// Unitizing is skipped when the two normals nearly cancel. Example: normals
					// (0,0,1) and (0,1,0) average to (0,0.5,0.5), which is unitized to about
					// (0,0.707,0.707).
					if (mid.Length() >= 1e-12)
					{
						mid.Unitize();
					}

					if (brep.RemoveEdgeBetweenCoplanarFaces(reAssignInD_pE, true, mid, null, out IwPolyFace merge_face, false) == false)
					{
						return IwStatus.Error;
					}

					brep.MakeEdgeInFace(merge_face, pvExternal3SideBase, p_vert_out_5Side, tol, out IwPolyEdge pe, out IwPolyLoop pl, out IwPolyFace mkf, false, false);


					if (bDisplay) //debug
					{
						Gfx.Erase();
						Gfx.Black();
						brep.Draw();
						Gfx.Red();
						pv.Point.Draw();
						Gfx.Blue();
						pvExternal3SideBase.Point.Draw();
						Gfx.Green();
						p_vert_out_5Side.Point.Draw();
						Gfx.Show(false);
					}
				}
			}
		}

		return IwStatus.Success;
	}

	/// <summary>
	/// The list is cleared first and then filled with edges that are neither lamina nor manifold.
	/// The method returns true exactly when at least one such edge is found.
	/// </summary>
	static bool FindNonmanifoldEdges(IwPolyBrep brep, IwTArray<IwPolyEdge> nonmanifoldEs)
	{
		bool return_value = false;
		nonmanifoldEs.ReSet();

		var all_edges = new IwTArray<IwPolyEdge>();
		brep.GetPolyEdges(all_edges);
		for (var i = 0; i < all_edges.Size; i++)
		{
			var e = all_edges[i];
			if (!e.IsLamina() && !e.IsManifold())
			{
				nonmanifoldEs.Add(e);
				return_value = true;
			}
		}

		return return_value;
	}
	#endregion
}
