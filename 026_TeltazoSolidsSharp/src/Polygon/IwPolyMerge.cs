using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	/// <summary>
	/// The faces a self-intersection search found (see <see cref="IwPolyMerge.FindSelfIntersection"/>).
	/// </summary>
	public class IwPolyIntersector
	{
		public IwTArray<IwPolyFace> intersectingFaces = new IwTArray<IwPolyFace>();
	}

	/// <summary>
	/// Boolean operations between two closed polygon solids (the polygon counterpart of IwMerge).
	/// The faces of each solid that cross the other are cut along the intersection: each such face
	/// is triangulated, every triangle meeting a triangle of the other solid is split along the
	/// line of their intersection segment, and each piece is classified as inside or outside the
	/// other solid by its generalized winding number. Faces that cross nothing are kept whole and
	/// classified by connected groups. The pieces the operation keeps (the pieces of the other
	/// solid reversed for a difference) are built into a new brep, sewn, and, unless switched off,
	/// the edges between coplanar pieces are removed again.
	/// </summary>
	public class IwPolyMerge
	{
		private readonly IwPolyBrep m_pBrep;
		private readonly IwPolyBrep m_pOtherBrep;
		private readonly double m_dTolerance;
		private readonly double m_dAngleTolerance;
		private readonly bool m_bGlueEdges;
		private bool m_bRemoveOnlyInvisibleEdges;
		private bool m_bRemoveCoPlanarEdges = true;
		private bool m_bCookieCutter;
		private bool m_bHasTrimmingPlane;
		private IwVector3d m_vTrimmingPlanePoint;
		private IwVector3d m_vTrimmingPlaneNormal;

		/// <param name="pBrep">The first operand (and the brep that receives ExecuteBoolean's result).</param>
		/// <param name="pOtherBrep">The second operand; may be the first for self operations.</param>
		/// <param name="dTolerance">Distance below which points are the same.</param>
		/// <param name="dAngleTolerance">Angle in radians below which neighbouring faces count as coplanar.</param>
		/// <param name="b_glueEdges">Whether moved faces are glued to matching edges of the target.</param>
		public IwPolyMerge(IwPolyBrep pBrep, IwPolyBrep pOtherBrep, double dTolerance, double dAngleTolerance, bool b_glueEdges = false)
		{
			m_pBrep = pBrep;
			m_pOtherBrep = pOtherBrep;
			m_dTolerance = dTolerance;
			m_dAngleTolerance = dAngleTolerance;
			m_bGlueEdges = b_glueEdges;
		}

		/// <summary>
		/// The faces found by the last <see cref="FindSelfIntersection"/>.
		/// </summary>
		public IwPolyIntersector PolyIntersector { get; private set; } = new IwPolyIntersector();

		/// <summary>
		/// With true, CleanupCoPlanarFaces removes only edges that are not visible.
		/// </summary>
		public void SetRemoveOnlyInvisibleEdges(bool bRemoveOnlyInvisibleEdges)
		{
			m_bRemoveOnlyInvisibleEdges = bRemoveOnlyInvisibleEdges;
		}

		/// <summary>
		/// Whether the edges between coplanar pieces of a boolean result are removed (default true).
		/// </summary>
		public void SetRemoveCoPlanarEdges(bool bRemoveCoPlanarEdges)
		{
			m_bRemoveCoPlanarEdges = bRemoveCoPlanarEdges;
		}

		/// <summary>
		/// In cookie-cutter style only the pieces of the first brep are kept; no faces of the other
		/// brep are added to the result.
		/// </summary>
		public void SetCookieCutter(bool bCookieCutter)
		{
			m_bCookieCutter = bCookieCutter;
		}

		/// <summary>
		/// Tells that the other brep is bounded by this plane where it cuts the first brep: the
		/// pieces of the first brep are then classified by their side of the plane instead of by
		/// winding number, which is exact for pieces lying on the plane.
		/// </summary>
		public void SetTrimmingPlane(IwVector3d crPlanePoint, IwVector3d crPlaneNormal)
		{
			m_bHasTrimmingPlane = true;
			m_vTrimmingPlanePoint = crPlanePoint;
			m_vTrimmingPlaneNormal = crPlaneNormal;
			m_vTrimmingPlaneNormal.Unitize();
		}

		/// <summary>
		/// Removes, in both breps, the manifold edges between faces whose normals differ by no more
		/// than the angle tolerance (only invisible edges when so set).
		/// </summary>
		public void CleanupCoPlanarFaces()
		{
			RemoveCoplanarEdges(m_pBrep, m_bRemoveOnlyInvisibleEdges);
			if (m_pOtherBrep != m_pBrep)
			{
				RemoveCoplanarEdges(m_pOtherBrep, m_bRemoveOnlyInvisibleEdges);
			}
		}

		private void RemoveCoplanarEdges(IwPolyBrep pBrep, bool bOnlyInvisible)
		{
			IwTArray<IwPolyEdge> edges = pBrep.GetPolyEdges();
			double dCosTolerance = Math.Cos(m_dAngleTolerance);
			for (int i = 0; i < edges.Size; i++)
			{
				IwPolyEdge edge = edges[i];
				if (edge.IsDisposed || edge.PolyFace == null || !edge.IsManifold() || (bOnlyInvisible && edge.IsVisible))
				{
					continue;
				}
				IwPolyFace other = edge.Radial.PolyFace;
				if (other == null || other == edge.PolyFace)
				{
					continue;
				}
				if (edge.PolyFace.GetNormal().Dot(other.GetNormal()) >= dCosTolerance)
				{
					pBrep.RemoveEdgeBetweenCoplanarFaces(edge, false, null);
				}
			}
		}

		/// <summary>
		/// Finds the faces of the first brep that intersect other faces of it, into
		/// <see cref="PolyIntersector"/>.
		/// </summary>
		public void FindSelfIntersection()
		{
			m_pBrep.TriangleSelfIntersectionTest(out IwTArray<IwPolyEdge> _, out IwTArray<IwPolyFace> faces, out IwTArray<IwVector3d> _);
			PolyIntersector = new IwPolyIntersector();
			PolyIntersector.intersectingFaces.Append(faces);
		}

		// Vertices of the other brep already recreated in the first by MoveFace.
		private readonly Dictionary<IwPolyVertex, IwPolyVertex> m_movedVertices = new Dictionary<IwPolyVertex, IwPolyVertex>();

		/// <summary>
		/// Moves a face of the other brep into the first: the face is rebuilt there with its loops
		/// and attributes and deleted from the other brep (vertices left without edges stay there).
		/// Faces moved through the same merge share the vertices they shared before, so their
		/// common edges are glued again and they end in one shell. With glueing, the new edges are
		/// also sewn to coincident edges of the first brep.
		/// </summary>
		public void MoveFace(IwPolyFace pFace, bool b_glueEdges, IwTArray<IwPolyEdge> pOptNewEdges)
		{
			IwTArray<IwPolyLoop> loops = pFace.GetPolyLoops();
			IwPolyFace newFace = null;
			List<List<IwPolyVertex>> sourceVertices = new List<List<IwPolyVertex>>();
			for (int l = 0; l < loops.Size; l++)
			{
				IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
				IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
				List<IwPolyVertex> loopVertices = new List<IwPolyVertex>();
				foreach (IwPolyEdge edge in loops[l])
				{
					points.Add(edge.StartPoint);
					m_movedVertices.TryGetValue(edge.StartVertex, out IwPolyVertex moved);
					vertices.Add(moved);
					loopVertices.Add(edge.StartVertex);
				}
				if (points.Size == 0)
				{
					continue;
				}
				if (newFace == null)
				{
					newFace = m_pBrep.CreateFaceAndGlueEdges(points, vertices, out IwTArray<IwPolyEdge> _);
					if (newFace == null)
					{
						return;
					}
				}
				else
				{
					m_pBrep.CreatePolyInnerLoop(points, vertices, newFace);
				}
				sourceVertices.Add(loopVertices);
			}
			if (newFace == null)
			{
				return;
			}
			// A face glued to one moved before joins its shell, as GlueEdges and Sew merge them.
			foreach (IwPolyEdge edge in newFace.GetPolyEdges())
			{
				if (edge.IsManifold() && edge.Radial.PolyFace.PolyShell != newFace.PolyShell)
				{
					m_pBrep.MergeShells(edge.Radial.PolyFace.PolyShell, newFace.PolyShell);
				}
			}
			IwTArray<IwPolyLoop> newLoops = newFace.GetPolyLoops();
			for (int l = 0; l < newLoops.Size && l < sourceVertices.Count; l++)
			{
				int k = 0;
				foreach (IwPolyEdge edge in newLoops[l])
				{
					if (k < sourceVertices[l].Count)
					{
						m_movedVertices[sourceVertices[l][k++]] = edge.StartVertex;
					}
				}
			}
			IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
			pFace.GetAttributes(attributes);
			for (int i = 0; i < attributes.Size; i++)
			{
				newFace.AddAttribute(attributes[i].MakeCopy());
			}
			m_pOtherBrep.DeletePolyFace(pFace, false, true, false);
			IwTArray<IwPolyEdge> newEdges = newFace.GetPolyEdges();
			if (pOptNewEdges != null)
			{
				pOptNewEdges.Append(newEdges);
			}
			if (b_glueEdges || m_bGlueEdges)
			{
				m_pBrep.SewWithTopologyOnly(newEdges, m_dTolerance, true, false, 0, out bool _, out int _);
			}
		}

		/// <summary>
		/// Collects into rSeedFaces the faces connected to pFace through shared edges that are not
		/// yet in rIdentityTable, and records them there. A face already recorded gives nothing.
		/// </summary>
		public static void my_collect_faces(IwPolyFace pFace, Dictionary<object, object> rIdentityTable, IwTArray<IwPolyFace> rSeedFaces)
		{
			if (rIdentityTable.ContainsKey(pFace))
			{
				return;
			}
			rIdentityTable.Add(pFace, pFace);
			Stack<IwPolyFace> stack = new Stack<IwPolyFace>();
			stack.Push(pFace);
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			while (stack.Count > 0)
			{
				IwPolyFace face = stack.Pop();
				rSeedFaces.Add(face);
				face.GetPolyEdges(edges);
				for (int i = 0; i < edges.Size; i++)
				{
					IwPolyEdge radial = edges[i].Radial;
					while (radial != null && radial != edges[i])
					{
						IwPolyFace next = radial.PolyFace;
						if (next != null && !rIdentityTable.ContainsKey(next))
						{
							rIdentityTable.Add(next, next);
							stack.Push(next);
						}
						radial = radial.Radial;
					}
				}
			}
		}

		/// <summary>
		/// Runs the operation and puts its result in place of the first brep's faces. Touching
		/// disjoint parts need no special handling here, so the flag only documents the caller's
		/// case.
		/// </summary>
		public void ExecuteBoolean(IwPolyBooleanOperationType eOperation, out IwPolyBrep rpResult, bool hasDisjointTouchingParts = false)
		{
			ManifoldBoolean(eOperation, out IwPolyBrep result);
			m_pBrep.DeletePolyFaces(new HashSet<IwPolyFace>(m_pBrep.GetPolyFaces()), false, true, true);
			result.MoveFaces(result.GetPolyFaces(), m_pBrep);
			result.Dispose();
			// Faces are moved one at a time; sewing joins any edges the move left apart.
			m_pBrep.Sew(m_dTolerance, true, true, true, out int _, out int _, false, false);
			rpResult = m_pBrep;
		}

		/// <summary>
		/// The boolean of the two breps as a new brep: Union keeps the outside pieces of both,
		/// Intersection the inside pieces of both, Difference the outside pieces of the first and
		/// the inside pieces of the other (reversed); Merge, PartialMerge and ExtractSeparate keep
		/// every piece. The operands are not changed.
		/// </summary>
		public void ManifoldBoolean(IwPolyBooleanOperationType eOperation, out IwPolyBrep rpResult)
		{
			Solid first = new Solid(m_pBrep);
			Solid second = new Solid(m_pOtherBrep);
			Intersect(first, second);
			rpResult = new IwPolyBrep(Math.Max(m_pBrep.Tolerance, m_pOtherBrep.Tolerance));
			VertexPool pool = new VertexPool(rpResult, m_dTolerance);

			bool bKeepAll = eOperation == IwPolyBooleanOperationType.Merge || eOperation == IwPolyBooleanOperationType.PartialMerge
				|| eOperation == IwPolyBooleanOperationType.ExtractSeparate;
			bool bFirstInside = eOperation == IwPolyBooleanOperationType.Intersection;
			bool bSecondInside = eOperation == IwPolyBooleanOperationType.Intersection || eOperation == IwPolyBooleanOperationType.Difference;
			bool bReverseSecond = eOperation == IwPolyBooleanOperationType.Difference;

			AddKeptPieces(first, second, true, bKeepAll, bFirstInside, false, pool);
			if (!m_bCookieCutter && m_pOtherBrep != m_pBrep)
			{
				AddKeptPieces(second, first, false, bKeepAll, bSecondInside, bReverseSecond, pool);
			}

			rpResult.Sew(m_dTolerance, true, true, true, out int _, out int _, false, false);
			if (m_bRemoveCoPlanarEdges)
			{
				RemoveCoplanarEdges(rpResult, false);
			}
		}

		// One operand: its faces as triangles, and the segments cut into each crossed face.
		private sealed class Solid
		{
			public readonly IwPolyBrep Brep;
			public readonly IwTArray<IwPolyFace> Faces;
			public readonly List<IwVector3d[]>[] Triangles;
			public readonly List<IwVector3d[]>[] Segments;
			public readonly IwExtent3d Box;
			public readonly Dictionary<IwPolyFace, int> Index = new Dictionary<IwPolyFace, int>();

			public Solid(IwPolyBrep pBrep)
			{
				Brep = pBrep;
				Faces = pBrep.GetPolyFaces();
				Triangles = new List<IwVector3d[]>[Faces.Size];
				Segments = new List<IwVector3d[]>[Faces.Size];
				Box = new IwExtent3d();
				Box.Init();
				for (int i = 0; i < Faces.Size; i++)
				{
					Index[Faces[i]] = i;
					Triangles[i] = Triangulate(Faces[i]);
					Segments[i] = new List<IwVector3d[]>();
					foreach (IwVector3d[] tri in Triangles[i])
					{
						foreach (IwVector3d p in tri)
						{
							Box.AddPoint3d(p);
						}
					}
				}
			}
		}

		// Records, for every pair of crossing triangles of the two solids, the segment of their
		// intersection on both faces.
		private void Intersect(Solid first, Solid second)
		{
			// The second solid's triangles are binned on a uniform grid (cells about the mean
			// triangle size, at least a sixteenth of the largest) so that each triangle of the
			// first meets only its neighbours; a triangle spanning very many cells is tested
			// against all.
			List<(int face, IwVector3d[] tri, IwExtent3d box)> others = new List<(int, IwVector3d[], IwExtent3d)>();
			double dSizeSum = 0.0, dMaxSize = 0.0;
			for (int j = 0; j < second.Faces.Size; j++)
			{
				foreach (IwVector3d[] triB in second.Triangles[j])
				{
					IwExtent3d box = TriangleBox(triB);
					others.Add((j, triB, box));
					double dSize = box.DiagonalVector.Length();
					dSizeSum += dSize;
					dMaxSize = Math.Max(dMaxSize, dSize);
				}
			}
			if (others.Count == 0)
			{
				return;
			}
			double dCell = Math.Max(Math.Max(dSizeSum / others.Count, dMaxSize / 16.0), 1e-9);
			Dictionary<(long, long, long), List<int>> grid = new Dictionary<(long, long, long), List<int>>();
			for (int k = 0; k < others.Count; k++)
			{
				foreach ((long, long, long) key in Cells(others[k].box, dCell))
				{
					if (!grid.TryGetValue(key, out List<int> list))
					{
						list = new List<int>();
						grid.Add(key, list);
					}
					list.Add(k);
				}
			}
			int[] stamp = new int[others.Count];
			int query = 0;
			for (int i = 0; i < first.Faces.Size; i++)
			{
				foreach (IwVector3d[] triA in first.Triangles[i])
				{
					IwExtent3d boxA = TriangleBox(triA);
					query++;
					IEnumerable<List<int>> candidates = CellCount(boxA, dCell) > 4096
						? new[] { AllIndices(others.Count) }
						: CellLists(grid, boxA, dCell);
					foreach (List<int> list in candidates)
					{
						foreach (int k in list)
						{
							if (stamp[k] == query)
							{
								continue;
							}
							stamp[k] = query;
							int j = others[k].face;
							if ((first.Brep == second.Brep && i == j) || boxA.AreDisjoint(others[k].box))
							{
								continue;
							}
							if (TriangleIntersection(triA, others[k].tri, out IwVector3d p, out IwVector3d q))
							{
								first.Segments[i].Add(new[] { p, q });
								second.Segments[j].Add(new[] { p, q });
							}
						}
					}
				}
			}
		}

		private static IEnumerable<List<int>> CellLists(Dictionary<(long, long, long), List<int>> grid, IwExtent3d box, double dCell)
		{
			foreach ((long, long, long) key in Cells(box, dCell))
			{
				if (grid.TryGetValue(key, out List<int> list))
				{
					yield return list;
				}
			}
		}

		private static List<int> AllIndices(int count)
		{
			List<int> all = new List<int>(count);
			for (int k = 0; k < count; k++)
			{
				all.Add(k);
			}
			return all;
		}

		private static double CellCount(IwExtent3d box, double dCell)
		{
			return (Math.Floor(box.Max.x / dCell) - Math.Floor(box.Min.x / dCell) + 1)
				* (Math.Floor(box.Max.y / dCell) - Math.Floor(box.Min.y / dCell) + 1)
				* (Math.Floor(box.Max.z / dCell) - Math.Floor(box.Min.z / dCell) + 1);
		}

		// The grid cells a box overlaps.
		private static IEnumerable<(long, long, long)> Cells(IwExtent3d box, double dCell)
		{
			long x0 = (long)Math.Floor(box.Min.x / dCell), x1 = (long)Math.Floor(box.Max.x / dCell);
			long y0 = (long)Math.Floor(box.Min.y / dCell), y1 = (long)Math.Floor(box.Max.y / dCell);
			long z0 = (long)Math.Floor(box.Min.z / dCell), z1 = (long)Math.Floor(box.Max.z / dCell);
			for (long x = x0; x <= x1; x++)
			{
				for (long y = y0; y <= y1; y++)
				{
					for (long z = z0; z <= z1; z++)
					{
						yield return (x, y, z);
					}
				}
			}
		}

		private IwExtent3d TriangleBox(IwVector3d[] tri)
		{
			IwExtent3d box = new IwExtent3d(tri[0]);
			box.AddPoint3d(tri[1]);
			box.AddPoint3d(tri[2]);
			box.ExpandAbsolute(m_dTolerance);
			return box;
		}

		// Adds to the result the pieces of this solid that the operation keeps: faces crossed by
		// the other solid are cut along their segments and each piece is classified; the other
		// faces are classified by connected groups and copied whole.
		private void AddKeptPieces(Solid solid, Solid other, bool bIsFirst, bool bKeepAll, bool bKeepInside, bool bReverse, VertexPool pool)
		{
			Dictionary<IwPolyFace, bool> groupInside = new Dictionary<IwPolyFace, bool>();
			for (int i = 0; i < solid.Faces.Size; i++)
			{
				IwPolyFace face = solid.Faces[i];
				if (solid.Segments[i].Count == 0)
				{
					if (!groupInside.TryGetValue(face, out bool bInside))
					{
						bInside = IsInside(FaceCentroid(face), other, bIsFirst);
						MarkUncutGroup(solid, face, bInside, groupInside);
					}
					if (bKeepAll || bInside == bKeepInside)
					{
						if (face.GetNumberOfLoops() > 1)
						{
							// A face with holes goes in as its triangles.
							foreach (IwVector3d[] tri in solid.Triangles[i])
							{
								AddPolygon(new List<IwVector3d>(tri), face, bReverse, pool);
							}
						}
						else
						{
							AddPolygon(OuterPoints(face), face, bReverse, pool);
						}
					}
					continue;
				}
				IwVector3d normal = face.GetNormal();
				foreach (IwVector3d[] tri in solid.Triangles[i])
				{
					foreach (List<IwVector3d> piece in CutTriangle(tri, normal, solid.Segments[i]))
					{
						IwVector3d centroid = IwVector3d.Zero;
						foreach (IwVector3d p in piece)
						{
							centroid += p;
						}
						centroid = centroid / piece.Count;
						if (bKeepAll || IsInside(centroid, other, bIsFirst) == bKeepInside)
						{
							AddPolygon(piece, face, bReverse, pool);
						}
					}
				}
			}
		}

		// Gives every uncut face reachable from pFace through edges between uncut faces the same
		// class.
		private static void MarkUncutGroup(Solid solid, IwPolyFace pFace, bool bInside, Dictionary<IwPolyFace, bool> rGroupInside)
		{
			Stack<IwPolyFace> stack = new Stack<IwPolyFace>();
			rGroupInside[pFace] = bInside;
			stack.Push(pFace);
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			while (stack.Count > 0)
			{
				IwPolyFace face = stack.Pop();
				face.GetPolyEdges(edges);
				for (int i = 0; i < edges.Size; i++)
				{
					IwPolyFace next = edges[i].Radial?.PolyFace;
					if (next == null || rGroupInside.ContainsKey(next) || !solid.Index.TryGetValue(next, out int index)
						|| solid.Segments[index].Count > 0)
					{
						continue;
					}
					rGroupInside[next] = bInside;
					stack.Push(next);
				}
			}
		}

		// Whether the point lies inside the other solid: by the trimming plane for pieces of the
		// first solid when one is set, otherwise by the generalized winding number (above 1/2).
		private bool IsInside(IwVector3d point, Solid other, bool bIsFirst)
		{
			if (bIsFirst && m_bHasTrimmingPlane)
			{
				return (point - m_vTrimmingPlanePoint).Dot(m_vTrimmingPlaneNormal) * TrimmingPlaneSide(other) > 0.0;
			}
			double dSolidAngle = 0.0;
			for (int i = 0; i < other.Triangles.Length; i++)
			{
				foreach (IwVector3d[] tri in other.Triangles[i])
				{
					dSolidAngle += SolidAngle(tri, point);
				}
			}
			return dSolidAngle / (4.0 * Math.PI) > 0.5;
		}

		private double m_dTrimmingPlaneSide;

		// +1 when the other solid lies on the plane normal's side, -1 otherwise.
		private double TrimmingPlaneSide(Solid other)
		{
			if (m_dTrimmingPlaneSide == 0.0)
			{
				double dStep = Math.Max(other.Box.DiagonalVector.Length() * 1e-3, m_dTolerance * 10.0);
				m_bHasTrimmingPlane = false;
				bool bInside = IsInside(m_vTrimmingPlanePoint + m_vTrimmingPlaneNormal * dStep, other, true);
				m_bHasTrimmingPlane = true;
				m_dTrimmingPlaneSide = bInside ? 1.0 : -1.0;
			}
			return m_dTrimmingPlaneSide;
		}

		// Signed solid angle of the triangle seen from the point (Van Oosterom and Strackee).
		private static double SolidAngle(IwVector3d[] tri, IwVector3d point)
		{
			IwVector3d a = tri[0] - point, b = tri[1] - point, c = tri[2] - point;
			double la = a.Length(), lb = b.Length(), lc = c.Length();
			double numerator = a.Dot(b * c);
			double denominator = la * lb * lc + a.Dot(b) * lc + a.Dot(c) * lb + b.Dot(c) * la;
			return 2.0 * Math.Atan2(numerator, denominator);
		}

		// The triangle split by the lines of the segments crossing it: each piece is convex and
		// crossed by no segment, so it lies wholly inside or outside the other solid.
		private List<List<IwVector3d>> CutTriangle(IwVector3d[] tri, IwVector3d faceNormal, List<IwVector3d[]> segments)
		{
			List<List<IwVector3d>> pieces = new List<List<IwVector3d>> { new List<IwVector3d>(tri) };
			IwVector3d normal = (tri[1] - tri[0]) * (tri[2] - tri[0]);
			if (normal.Length() < 1e-24)
			{
				return pieces;
			}
			normal.Unitize();
			foreach (IwVector3d[] segment in segments)
			{
				IwVector3d direction = segment[1] - segment[0];
				if (direction.Length() <= m_dTolerance || Math.Abs((segment[0] - tri[0]).Dot(normal)) > m_dTolerance)
				{
					continue;
				}
				IwVector3d side = normal * direction;
				side.Unitize();
				List<List<IwVector3d>> next = new List<List<IwVector3d>>();
				foreach (List<IwVector3d> piece in pieces)
				{
					if (!SegmentCrossesPiece(piece, segment, side))
					{
						next.Add(piece);
						continue;
					}
					SplitConvex(piece, segment[0], side, out List<IwVector3d> left, out List<IwVector3d> right);
					if (left.Count >= 3)
					{
						next.Add(left);
					}
					if (right.Count >= 3)
					{
						next.Add(right);
					}
				}
				pieces = next;
			}
			return pieces;
		}

		// Whether the segment's line cuts the convex piece and the segment overlaps it.
		private bool SegmentCrossesPiece(List<IwVector3d> piece, IwVector3d[] segment, IwVector3d side)
		{
			bool bPositive = false, bNegative = false;
			foreach (IwVector3d p in piece)
			{
				double d = (p - segment[0]).Dot(side);
				bPositive |= d > m_dTolerance;
				bNegative |= d < -m_dTolerance;
			}
			if (!bPositive || !bNegative)
			{
				return false;
			}
			// The piece's extent along the segment must overlap the segment.
			IwVector3d direction = segment[1] - segment[0];
			double dLength = direction.Length();
			direction = direction / dLength;
			double dMin = double.MaxValue, dMax = double.MinValue;
			foreach (IwVector3d p in piece)
			{
				double t = (p - segment[0]).Dot(direction);
				dMin = Math.Min(dMin, t);
				dMax = Math.Max(dMax, t);
			}
			return dMax > m_dTolerance && dMin < dLength - m_dTolerance;
		}

		private static void SplitConvex(List<IwVector3d> piece, IwVector3d origin, IwVector3d side, out List<IwVector3d> left, out List<IwVector3d> right)
		{
			left = new List<IwVector3d>();
			right = new List<IwVector3d>();
			for (int k = 0; k < piece.Count; k++)
			{
				IwVector3d p = piece[k], q = piece[(k + 1) % piece.Count];
				double dp = (p - origin).Dot(side), dq = (q - origin).Dot(side);
				if (dp >= 0.0)
				{
					left.Add(p);
				}
				if (dp <= 0.0)
				{
					right.Add(p);
				}
				if ((dp > 0.0 && dq < 0.0) || (dp < 0.0 && dq > 0.0))
				{
					IwVector3d crossing = p + (q - p) * (dp / (dp - dq));
					left.Add(crossing);
					right.Add(crossing);
				}
			}
		}

		// The segment where two non-coplanar triangles meet, if they do.
		private bool TriangleIntersection(IwVector3d[] triA, IwVector3d[] triB, out IwVector3d rStart, out IwVector3d rEnd)
		{
			rStart = rEnd = IwVector3d.Zero;
			if (!PlaneCut(triA, triB, out IwVector3d a0, out IwVector3d a1) || !PlaneCut(triB, triA, out IwVector3d b0, out IwVector3d b1))
			{
				return false;
			}
			IwVector3d direction = a1 - a0;
			if (direction.Length() < 1e-300)
			{
				direction = b1 - b0;
			}
			if (direction.Length() < 1e-300)
			{
				return false;
			}
			direction.Unitize();
			double ta0 = 0.0, ta1 = (a1 - a0).Dot(direction);
			double tb0 = (b0 - a0).Dot(direction), tb1 = (b1 - a0).Dot(direction);
			double lo = Math.Max(Math.Min(ta0, ta1), Math.Min(tb0, tb1));
			double hi = Math.Min(Math.Max(ta0, ta1), Math.Max(tb0, tb1));
			if (hi - lo <= m_dTolerance)
			{
				return false;
			}
			rStart = a0 + direction * lo;
			rEnd = a0 + direction * hi;
			return true;
		}

		// The segment where the triangle crosses the plane of the other triangle; false when it
		// lies on one side or in the plane.
		private bool PlaneCut(IwVector3d[] tri, IwVector3d[] planeTri, out IwVector3d rStart, out IwVector3d rEnd)
		{
			rStart = rEnd = IwVector3d.Zero;
			IwVector3d normal = (planeTri[1] - planeTri[0]) * (planeTri[2] - planeTri[0]);
			if (normal.Length() < 1e-24)
			{
				return false;
			}
			normal.Unitize();
			double[] d = new double[3];
			for (int k = 0; k < 3; k++)
			{
				d[k] = (tri[k] - planeTri[0]).Dot(normal);
				if (Math.Abs(d[k]) <= m_dTolerance * 1e-3)
				{
					d[k] = 0.0;
				}
			}
			if (!HasOppositeSigns(d))
			{
				// On one side, touching at a vertex or along an edge only, or coplanar: no crossing.
				return false;
			}
			List<IwVector3d> points = new List<IwVector3d>();
			for (int k = 0; k < 3; k++)
			{
				int n = (k + 1) % 3;
				if (d[k] == 0.0)
				{
					points.Add(tri[k]);
				}
				else if ((d[k] > 0.0 && d[n] < 0.0) || (d[k] < 0.0 && d[n] > 0.0))
				{
					points.Add(tri[k] + (tri[n] - tri[k]) * (d[k] / (d[k] - d[n])));
				}
			}
			if (points.Count < 2)
			{
				return false;
			}
			rStart = points[0];
			rEnd = points[1];
			return true;
		}

		private static bool HasOppositeSigns(double[] d)
		{
			bool bPositive = false, bNegative = false;
			foreach (double v in d)
			{
				bPositive |= v > 0.0;
				bNegative |= v < 0.0;
			}
			return bPositive && bNegative;
		}

		private static IwVector3d FaceCentroid(IwPolyFace face)
		{
			IwTArray<IwVector3d> points = face.GetPoints();
			IwVector3d sum = IwVector3d.Zero;
			for (int i = 0; i < points.Size; i++)
			{
				sum += points[i];
			}
			// A point just inside the face avoids sitting exactly on the other solid's surface.
			return sum / Math.Max(1, points.Size);
		}

		private static List<IwVector3d> OuterPoints(IwPolyFace face)
		{
			List<IwVector3d> points = new List<IwVector3d>();
			foreach (IwPolyEdge edge in face.OuterLoop)
			{
				points.Add(edge.StartPoint);
			}
			return points;
		}

		// Adds a polygon to the result brep (reversed if asked), reusing vertices within tolerance
		// and copying the source face's attributes.
		private static void AddPolygon(List<IwVector3d> points, IwPolyFace source, bool bReverse, VertexPool pool)
		{
			if (points.Count < 3)
			{
				return;
			}
			if (bReverse)
			{
				points = new List<IwVector3d>(points);
				points.Reverse();
			}
			IwTArray<IwVector3d> polygon = new IwTArray<IwVector3d>();
			IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
			foreach (IwVector3d p in points)
			{
				IwPolyVertex vertex = pool.Find(p);
				// Consecutive points that merged into one vertex are dropped.
				if (vertices.Size > 0 && vertex != null && vertices.LastElement == vertex)
				{
					continue;
				}
				polygon.Add(p);
				vertices.Add(vertex);
			}
			if (polygon.Size > 1 && vertices[0] != null && vertices[0] == vertices.LastElement)
			{
				polygon.RemoveLast();
				vertices.RemoveLast();
			}
			if (polygon.Size < 3)
			{
				return;
			}
			IwPolyFace face = pool.Brep.CreateFaceAndGlueEdges(polygon, vertices, out IwTArray<IwPolyEdge> _);
			if (face == null)
			{
				return;
			}
			IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
			source.GetAttributes(attributes);
			for (int i = 0; i < attributes.Size; i++)
			{
				face.AddAttribute(attributes[i].MakeCopy());
			}
			foreach (IwPolyEdge edge in face.GetPolyEdges())
			{
				pool.Add(edge.StartVertex);
			}
		}

		// The result's vertices, found by position within the tolerance (hashed on a grid).
		private sealed class VertexPool
		{
			public readonly IwPolyBrep Brep;
			private readonly double m_dTolerance;
			private readonly double m_dCell;
			private readonly Dictionary<(long, long, long), List<IwPolyVertex>> m_cells = new Dictionary<(long, long, long), List<IwPolyVertex>>();

			public VertexPool(IwPolyBrep pBrep, double dTolerance)
			{
				Brep = pBrep;
				m_dTolerance = Math.Max(dTolerance, 1e-12);
				m_dCell = 2.0 * m_dTolerance;
			}

			private (long, long, long) Cell(IwVector3d p, int dx, int dy, int dz)
			{
				return ((long)Math.Floor(p.x / m_dCell) + dx, (long)Math.Floor(p.y / m_dCell) + dy, (long)Math.Floor(p.z / m_dCell) + dz);
			}

			public IwPolyVertex Find(IwVector3d p)
			{
				for (int dx = -1; dx <= 1; dx++)
				{
					for (int dy = -1; dy <= 1; dy++)
					{
						for (int dz = -1; dz <= 1; dz++)
						{
							if (!m_cells.TryGetValue(Cell(p, dx, dy, dz), out List<IwPolyVertex> list))
							{
								continue;
							}
							foreach (IwPolyVertex vertex in list)
							{
								if (vertex.Point.DistanceBetween(p) <= m_dTolerance)
								{
									return vertex;
								}
							}
						}
					}
				}
				return null;
			}

			public void Add(IwPolyVertex vertex)
			{
				(long, long, long) key = Cell(vertex.Point, 0, 0, 0);
				if (!m_cells.TryGetValue(key, out List<IwPolyVertex> list))
				{
					list = new List<IwPolyVertex>();
					m_cells.Add(key, list);
				}
				if (!list.Contains(vertex))
				{
					list.Add(vertex);
				}
			}
		}

		// Triangles of the face (ear clipping in the face plane; inner loops are joined to the
		// outer loop by a bridge at their closest vertices first).
		private static List<IwVector3d[]> Triangulate(IwPolyFace face)
		{
			IwVector3d normal = face.GetNormal();
			IwTArray<IwPolyLoop> loops = face.GetPolyLoops();
			List<IwVector3d> polygon = new List<IwVector3d>();
			for (int l = 0; l < loops.Size; l++)
			{
				List<IwVector3d> loop = new List<IwVector3d>();
				foreach (IwPolyEdge edge in loops[l])
				{
					loop.Add(edge.StartPoint);
				}
				if (l == 0 || polygon.Count == 0)
				{
					polygon.AddRange(loop);
					continue;
				}
				if (loop.Count == 0)
				{
					continue;
				}
				int bestOuter = 0, bestInner = 0;
				double best = double.MaxValue;
				for (int i = 0; i < polygon.Count; i++)
				{
					for (int j = 0; j < loop.Count; j++)
					{
						double d = polygon[i].DistanceBetween(loop[j]);
						if (d < best)
						{
							best = d;
							bestOuter = i;
							bestInner = j;
						}
					}
				}
				List<IwVector3d> bridged = new List<IwVector3d>();
				bridged.AddRange(polygon.GetRange(0, bestOuter + 1));
				for (int j = 0; j <= loop.Count; j++)
				{
					bridged.Add(loop[(bestInner + j) % loop.Count]);
				}
				bridged.AddRange(polygon.GetRange(bestOuter, polygon.Count - bestOuter));
				polygon = bridged;
			}
			return EarClip(polygon, normal);
		}

		private static List<IwVector3d[]> EarClip(List<IwVector3d> polygon, IwVector3d normal)
		{
			List<IwVector3d[]> triangles = new List<IwVector3d[]>();
			List<IwVector3d> remaining = new List<IwVector3d>(polygon);
			int guard = 0;
			while (remaining.Count > 3 && guard++ < 10 * polygon.Count + 10)
			{
				bool bClipped = false;
				for (int i = 0; i < remaining.Count; i++)
				{
					IwVector3d a = remaining[(i + remaining.Count - 1) % remaining.Count];
					IwVector3d b = remaining[i];
					IwVector3d c = remaining[(i + 1) % remaining.Count];
					if (((b - a) * (c - b)).Dot(normal) <= 0.0)
					{
						continue;
					}
					bool bEmpty = true;
					foreach (IwVector3d p in remaining)
					{
						if (p.DistanceBetween(a) > 0.0 && p.DistanceBetween(b) > 0.0 && p.DistanceBetween(c) > 0.0 && InTriangle(p, a, b, c, normal))
						{
							bEmpty = false;
							break;
						}
					}
					if (!bEmpty)
					{
						continue;
					}
					triangles.Add(new[] { a, b, c });
					remaining.RemoveAt(i);
					bClipped = true;
					break;
				}
				if (!bClipped)
				{
					// A degenerate or self-touching polygon: the rest is fanned.
					break;
				}
			}
			for (int i = 1; i + 1 < remaining.Count; i++)
			{
				triangles.Add(new[] { remaining[0], remaining[i], remaining[i + 1] });
			}
			return triangles;
		}

		private static bool InTriangle(IwVector3d p, IwVector3d a, IwVector3d b, IwVector3d c, IwVector3d normal)
		{
			return ((b - a) * (p - a)).Dot(normal) >= 0.0 && ((c - b) * (p - b)).Dot(normal) >= 0.0 && ((a - c) * (p - c)).Dot(normal) >= 0.0;
		}
	}
}
