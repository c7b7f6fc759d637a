using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	public partial class IwPolyBrep
	{
		#region Topology access

		/// <summary>
		/// The nominal tolerance of the polybrep.
		/// </summary>
		public double Tolerance
		{
			get { return m_dTolerance; }
		}

		/// <summary>
		/// Fills rPolyRegions with the regions of the polybrep.
		/// </summary>
		public void GetPolyRegions(IwTArray<IwPolyRegion> rPolyRegions)
		{
			GetListObjects(rPolyRegions);
		}

		/// <summary>
		/// Fills rPolyShells with the shells of every region.
		/// </summary>
		public void GetPolyShells(IwTArray<IwPolyShell> rPolyShells)
		{
			rPolyShells.ReSet();
			for (IwListNode pRegion = ListHead; pRegion != null; pRegion = NextOrNull(pRegion, ListHead))
			{
				for (IwListNode pShell = ((IwPolyRegion)pRegion).ListHead; pShell != null; pShell = NextOrNull(pShell, ((IwPolyRegion)pRegion).ListHead))
					rPolyShells.Add((IwPolyShell)pShell);
			}
		}

		public IwTArray<IwPolyShell> GetPolyShells()
		{
			IwTArray<IwPolyShell> shells = new IwTArray<IwPolyShell>();
			GetPolyShells(shells);
			return shells;
		}

		/// <summary>
		/// Fills rPolyFaces with the faces of every shell, region by region.
		/// </summary>
		public void GetPolyFaces(IwTArray<IwPolyFace> rPolyFaces)
		{
			rPolyFaces.ReSet();
			foreach (IwPolyShell pShell in GetPolyShells())
			{
				for (IwListNode pFace = pShell.ListHead; pFace != null; pFace = NextOrNull(pFace, pShell.ListHead))
					rPolyFaces.Add((IwPolyFace)pFace);
			}
		}

		public IwTArray<IwPolyFace> GetPolyFaces()
		{
			IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
			GetPolyFaces(faces);
			return faces;
		}

		public int GetNumberPolyFaces()
		{
			int count = 0;
			foreach (IwPolyShell pShell in GetPolyShells())
				count += pShell.GetNumberPolyFaces();
			return count;
		}

		/// <summary>
		/// The first face of the first shell, or null for a polybrep without faces.
		/// </summary>
		public IwPolyFace GetFirstPolyFace()
		{
			foreach (IwPolyShell pShell in GetPolyShells())
			{
				if (pShell.ListHead != null)
					return (IwPolyFace)pShell.ListHead;
			}
			return null;
		}

		/// <summary>
		/// Fills rPolyVertices with every vertex of the polybrep, standalone ones included.
		/// </summary>
		public void GetPolyVertices(IwTArray<IwPolyVertex> rPolyVertices)
		{
			m_pVertexListHead.GetListObjects(rPolyVertices);
		}

		/// <summary>
		/// Fills rCPolyFaces with the boundary-curve faces of the polybrep.
		/// </summary>
		public void GetCPolyFaces(IwTArray<IwCPolyFace> rCPolyFaces)
		{
			m_pCFaceListHead.GetListObjects(rCPolyFaces);
		}

		/// <summary>
		/// Fills rAuxData with the vertex auxiliary data of the edges, each shared entry once.
		/// </summary>
		public void GetAuxDataList(IwTArray<IwPolyVertAuxData> rAuxData)
		{
			rAuxData.ReSet();
			HashSet<IwPolyVertAuxData> seen = new HashSet<IwPolyVertAuxData>();
			foreach (IwPolyEdge edge in GetPolyEdges())
			{
				if (edge.AuxillaryEdgeData is IwPolyVertAuxData auxData && seen.Add(auxData))
					rAuxData.Add(auxData);
			}
		}

		public IwTArray<IwPolyVertex> GetPolyVertices()
		{
			IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
			GetPolyVertices(vertices);
			return vertices;
		}

		/// <summary>
		/// The vertices of the given faces, each once, in the order they are first met.
		/// </summary>
		public IwTArray<IwPolyVertex> GetPolyVerticesOfPolyFaces(IEnumerable<IwPolyFace> faces)
		{
			IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
			HashSet<IwPolyVertex> seen = new HashSet<IwPolyVertex>();
			IwTArray<IwPolyVertex> faceVertices = new IwTArray<IwPolyVertex>();
			foreach (IwPolyFace face in faces)
			{
				face.GetPolyVertices(faceVertices);
				foreach (IwPolyVertex vertex in faceVertices)
				{
					if (seen.Add(vertex))
						vertices.Add(vertex);
				}
			}
			return vertices;
		}

		/// <summary>
		/// Fills rPolyEdges with the edges of every face loop, then the wire edges.
		/// </summary>
		public void GetPolyEdges(IwTArray<IwPolyEdge> rPolyEdges)
		{
			rPolyEdges.ReSet();
			IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
			foreach (IwPolyFace face in GetPolyFaces())
			{
				face.GetPolyEdges(faceEdges);
				rPolyEdges.Append(faceEdges);
			}
			GetWirePolyEdges(faceEdges);
			rPolyEdges.Append(faceEdges);
		}

		public IwTArray<IwPolyEdge> GetPolyEdges()
		{
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			GetPolyEdges(edges);
			return edges;
		}

		/// <summary>
		/// Fills rWireEdges with the wire edges (edges with no face) of the polybrep.
		/// </summary>
		public void GetWirePolyEdges(IwTArray<IwPolyEdge> rWireEdges)
		{
			m_pWireEdgesListHead.GetListObjects(rWireEdges);
		}

		/// <summary>
		/// Fills rLaminaEdges with the face edges that have no radial partner.
		/// </summary>
		public void GetLaminaEdges(IwTArray<IwPolyEdge> rLaminaEdges)
		{
			rLaminaEdges.ReSet();
			foreach (IwPolyEdge edge in GetPolyEdges())
			{
				if (edge.IsLamina())
					rLaminaEdges.Add(edge);
			}
		}

		public IwTArray<IwPolyEdge> GetLaminaEdges()
		{
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			GetLaminaEdges(edges);
			return edges;
		}

		public int GetNumberLaminaEdges()
		{
			return GetLaminaEdges().Size;
		}

		/// <summary>
		/// The face edges shared by three or more faces.
		/// </summary>
		public IwTArray<IwPolyEdge> GetNonManifoldEdges()
		{
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			foreach (IwPolyEdge edge in GetPolyEdges())
			{
				if (edge.IsNonManifold())
					edges.Add(edge);
			}
			return edges;
		}

		/// <summary>
		/// Fills rUniqueEdges with one face edge of each radial ring, so that an edge shared by
		/// several faces is listed once.
		/// </summary>
		public void GetUniquePolyEdges(IwTArray<IwPolyEdge> rUniqueEdges)
		{
			rUniqueEdges.ReSet();
			HashSet<IwPolyEdge> seen = new HashSet<IwPolyEdge>();
			foreach (IwPolyEdge edge in GetPolyEdges())
			{
				if (seen.Contains(edge))
					continue;
				rUniqueEdges.Add(edge);
				IwPolyEdge radial = edge;
				do
				{
					seen.Add(radial);
					radial = radial.m_pNextRadialE;
				} while (radial != null && radial != edge);
			}
		}

		public IwTArray<IwPolyEdge> GetUniquePolyEdges()
		{
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			GetUniquePolyEdges(edges);
			return edges;
		}

		/// <summary>
		/// The mean length of the unique edges; 0 for a polybrep without edges.
		/// </summary>
		public double GetAverageEdgeLength()
		{
			IwTArray<IwPolyEdge> edges = GetUniquePolyEdges();
			if (edges.Size == 0)
				return 0.0;
			double total = 0.0;
			foreach (IwPolyEdge edge in edges)
				total += edge.Length();
			return total / edges.Size;
		}

		/// <summary>
		/// The sets of faces connected to each other across edges, one set per connected piece.
		/// </summary>
		public IwTArray<IwTArray<IwPolyFace>> GetConnectedFaceSets()
		{
			IwTArray<IwTArray<IwPolyFace>> sets = new IwTArray<IwTArray<IwPolyFace>>();
			HashSet<IwPolyFace> visited = new HashSet<IwPolyFace>();
			IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> radials = new IwTArray<IwPolyEdge>();
			foreach (IwPolyFace seed in GetPolyFaces())
			{
				if (!visited.Add(seed))
					continue;
				IwTArray<IwPolyFace> set = new IwTArray<IwPolyFace>();
				Stack<IwPolyFace> stack = new Stack<IwPolyFace>();
				stack.Push(seed);
				while (stack.Count > 0)
				{
					IwPolyFace face = stack.Pop();
					set.Add(face);
					face.GetPolyEdges(faceEdges);
					foreach (IwPolyEdge edge in faceEdges)
					{
						edge.GetAllRadials(radials);
						foreach (IwPolyEdge radial in radials)
						{
							IwPolyFace other = radial.PolyFace;
							if (other != null && visited.Add(other))
								stack.Push(other);
						}
					}
				}
				sets.Add(set);
			}
			return sets;
		}

		/// <summary>
		/// Fills a four-sided face with a structured grid of quads. The face's boundary, read
		/// counter-clockwise from cornerVertex, must have sideSizes.Item1 edges on the first and
		/// third sides and sideSizes.Item2 on the second and fourth; inner grid points are placed
		/// by bilinear (Coons) blending of the sides. Returns false, leaving the face as it is,
		/// when the boundary does not fit; false after a partial change when an edge cannot be made.
		/// </summary>
		public bool TryMakeStructuredQuadMeshFromFace(IwPolyFace face, IwPolyVertex cornerVertex, Tuple<int, int> sideSizes)
		{
			int a = sideSizes.Item1;
			int b = sideSizes.Item2;
			IwTArray<IwPolyEdge> edges = face.GetPolyEdges();
			if (a < 1 || b < 1 || edges.Size != 2 * (a + b))
				return false;
			int start = -1;
			for (int k = 0; k < edges.Size; k++)
			{
				if (edges[k].StartVertex == cornerVertex)
					start = k;
			}
			if (start < 0)
				return false;
			IwPolyEdge edge = edges[start];
			IwPolyVertex[] boundary = new IwPolyVertex[edges.Size];
			for (int k = 0; k < edges.Size; k++)
			{
				boundary[k] = edge.StartVertex;
				edge = edge.CCWPolyEdge;
			}
			IwPolyVertex[,] grid = new IwPolyVertex[a + 1, b + 1];
			for (int i = 0; i <= a; i++)
			{
				grid[i, 0] = boundary[i];
				grid[i, b] = boundary[(2 * a + b - i) % edges.Size];
			}
			for (int j = 0; j <= b; j++)
			{
				grid[a, j] = boundary[a + j];
				grid[0, j] = boundary[(2 * a + 2 * b - j) % edges.Size];
			}
			IwVector3d p00 = grid[0, 0].Point, pa0 = grid[a, 0].Point, p0b = grid[0, b].Point, pab = grid[a, b].Point;
			IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
			// Rows: an edge across the face for each inner row, split at the row's inner points.
			for (int j = 1; j < b; j++)
			{
				double v = (double)j / b;
				grid[0, j].FindPolyFacesBetween(grid[a, j], faces);
				if (faces.Size == 0)
					return false;
				MakeEdgeInFace(faces[0], grid[0, j], grid[a, j], faces[0].Tolerance, out IwPolyEdge rowEdge, out IwPolyLoop _, out IwPolyFace _, true);
				if (rowEdge == null)
					return false;
				for (int i = 1; i < a; i++)
				{
					double u = (double)i / a;
					IwVector3d point = grid[0, j].Point * (1 - u) + grid[a, j].Point * u
						+ grid[i, 0].Point * (1 - v) + grid[i, b].Point * v
						- (p00 * ((1 - u) * (1 - v)) + pa0 * (u * (1 - v)) + p0b * ((1 - u) * v) + pab * (u * v));
					MakeVertexSplitPolyEdge(rowEdge, point, out IwPolyEdge rest, out IwPolyVertex splitVertex);
					grid[i, j] = splitVertex;
					rowEdge = rest;
				}
			}
			// Columns: in each strip between two rows, an edge for each inner column.
			for (int j = 0; j < b; j++)
			{
				for (int i = 1; i < a; i++)
				{
					grid[i, j].FindPolyFacesBetween(grid[i, j + 1], faces);
					if (faces.Size == 0)
						return false;
					MakeEdgeInFace(faces[0], grid[i, j], grid[i, j + 1], faces[0].Tolerance, out IwPolyEdge columnEdge, out IwPolyLoop _, out IwPolyFace _, true);
					if (columnEdge == null)
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Writes the polybrep's topology to a file in the layout ReadFromFile reads back
		/// (IwPolyBrepData, without attributes).
		/// </summary>
		public void WriteToFile(string sOutputFileName, IwFileType eType, bool createNewFile, int versionNumber = -1)
		{
			IwPolyBrepData data = new IwPolyBrepData();
			data.FromPolyBrep(this, new IwTArray<IwAttribute>());
			data.WriteToFile(sOutputFileName, eType, createNewFile, versionNumber < 0 ? IwPolyBrepData.CurrentVersion : versionNumber);
		}

		/// <summary>
		/// The faces next to the given ones: across an edge, or, with includeCornerFaces, also
		/// those touching them only at a vertex. The given faces are not in the result.
		/// </summary>
		private static IwTArray<IwPolyFace> GetNeighborFaces(IEnumerable<IwPolyFace> faces, HashSet<IwPolyFace> excluded, bool includeCornerFaces)
		{
			IwTArray<IwPolyFace> neighbors = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> radials = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyFace> vertexFaces = new IwTArray<IwPolyFace>();
			HashSet<IwPolyFace> added = new HashSet<IwPolyFace>();
			foreach (IwPolyFace face in faces)
			{
				face.GetPolyEdges(faceEdges);
				foreach (IwPolyEdge edge in faceEdges)
				{
					edge.GetAllRadials(radials);
					foreach (IwPolyEdge radial in radials)
					{
						IwPolyFace other = radial.PolyFace;
						if (other != null && !excluded.Contains(other) && added.Add(other))
							neighbors.Add(other);
					}
					if (includeCornerFaces)
					{
						edge.StartVertex.GetPolyFaces(vertexFaces);
						foreach (IwPolyFace other in vertexFaces)
						{
							if (other != null && !excluded.Contains(other) && added.Add(other))
								neighbors.Add(other);
						}
					}
				}
			}
			return neighbors;
		}

		/// <summary>
		/// Grows a group of faces ring by ring and returns the faces added (not the seed faces).
		/// At least numberOfRings rings are added; with faceNumberGoal, growing goes on until the
		/// group (seeds included) holds that many faces. Growing stops when a ring adds nothing.
		/// With includeCornerFaces, a ring also takes the faces that touch the group only at a
		/// vertex; otherwise only those across an edge.
		/// </summary>
		public static IwTArray<IwPolyFace> RingExpandFaceGroup(IwPolyBrep brep, IwTArray<IwPolyFace> seedFaces, int numberOfRings,
			int? faceNumberGoal = null, bool includeCornerFaces = true)
		{
			IwTArray<IwPolyFace> result = new IwTArray<IwPolyFace>();
			HashSet<IwPolyFace> group = new HashSet<IwPolyFace>(seedFaces);
			IEnumerable<IwPolyFace> front = seedFaces;
			for (int ring = 0; ring < numberOfRings || (faceNumberGoal.HasValue && group.Count < faceNumberGoal.Value); ring++)
			{
				IwTArray<IwPolyFace> newRing = GetNeighborFaces(front, group, includeCornerFaces);
				if (newRing.Size == 0)
					break;
				foreach (IwPolyFace face in newRing)
				{
					group.Add(face);
					result.Add(face);
				}
				front = newRing;
			}
			return result;
		}

		/// <summary>
		/// All faces reachable from the given faces across edges (with includeCornerFaces, also
		/// across vertices), the given faces included.
		/// </summary>
		public static IwTArray<IwPolyFace> GetAllConnectedFaces(IEnumerable<IwPolyFace> seedFaces, bool includeCornerFaces)
		{
			IwTArray<IwPolyFace> result = new IwTArray<IwPolyFace>();
			HashSet<IwPolyFace> group = new HashSet<IwPolyFace>();
			foreach (IwPolyFace face in seedFaces)
			{
				if (group.Add(face))
					result.Add(face);
			}
			IwTArray<IwPolyFace> front = new IwTArray<IwPolyFace>(result);
			while (front.Size > 0)
			{
				front = GetNeighborFaces(front, group, includeCornerFaces);
				foreach (IwPolyFace face in front)
				{
					group.Add(face);
					result.Add(face);
				}
			}
			return result;
		}

		/// <summary>
		/// True if some face shared by the two vertices can take a manifold edge between them;
		/// rpStartEdge and rpEndEdge are then that face's edges starting at the two vertices.
		/// </summary>
		public bool CanMakeEdgeBetweenVertices(IwPolyVertex pStartVertex, IwPolyVertex pEndVertex, out IwPolyEdge rpStartEdge, out IwPolyEdge rpEndEdge)
		{
			rpStartEdge = null;
			rpEndEdge = null;
			IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
			pStartVertex.FindPolyFacesBetween(pEndVertex, faces);
			foreach (IwPolyFace face in faces)
			{
				if (face.CanMakeManifoldEdge(pStartVertex, pEndVertex, out rpStartEdge, out rpEndEdge))
					return true;
			}
			rpStartEdge = null;
			rpEndEdge = null;
			return false;
		}

		/// <summary>
		/// Moves the given vertices onto the mesh. With projectAlongNormal, each vertex goes to
		/// where its normal line meets the mesh (within twice the average edge length), else, or
		/// when that misses, to the closest mesh point. Vertices that find no mesh point stay.
		/// </summary>
		public void DropVertexPointsToMesh(Mesh.IwMesh mesh, IEnumerable<IwPolyVertex> vertices, bool projectAlongNormal)
		{
			double maxDistance = 2.0 * GetAverageEdgeLength();
			foreach (IwPolyVertex vertex in vertices)
			{
				if (projectAlongNormal
					&& mesh.CanProjectPointWithNormalUpDown(vertex.Point, vertex.ComputeAverageNormal(false), maxDistance, out IwVector3d hit))
				{
					vertex.Point = hit;
					continue;
				}
				mesh.ClosestPoint(vertex.Point, vertex.Tolerance, out bool found, out IwVector3d closest);
				if (found)
					vertex.Point = closest;
			}
		}

		/// <summary>
		/// SmoothVertices one pass at a time; after each pass, with optMesh, every non-lamina
		/// vertex is moved to where its normal line meets the mesh (or to the closest mesh point).
		/// </summary>
		public void SmoothVerticesWithIntersection(IwTArray<IwPolyVertex> vertices, Surface.IwSurface optSurface, int smoothingPasses,
			double stepSize = 1.0, Mesh.IwMesh optMesh = null)
		{
			IwTArray<IwPolyVertex> interior = new IwTArray<IwPolyVertex>();
			foreach (IwPolyVertex vertex in vertices)
			{
				if (!vertex.IsLaminaVertex())
					interior.Add(vertex);
			}
			for (int pass = 0; pass < smoothingPasses; pass++)
			{
				SmoothVertices(vertices, optSurface, 1, stepSize);
				if (optMesh != null)
					DropVertexPointsToMesh(optMesh, interior, true);
			}
		}

		private static IwListNode NextOrNull(IwListNode node, IwListNode head)
		{
			IwListNode next = node.NextListNode;
			return next == head ? null : next;
		}

		#endregion

		#region Making vertices and splitting edges

		/// <summary>
		/// Makes a vertex that belongs to no edge and lists it in the polybrep.
		/// </summary>
		public void MakeStandalonePolyVertex(IwVector3d crPoint, double dTolerance, out IwPolyVertex rpNewVertex)
		{
			rpNewVertex = IwPolyVertex.Recycle(crPoint, dTolerance);
			m_pVertexListHead.PostInsert(rpNewVertex);
			rpNewVertex.Notify(IwNotifyOperation.ConstructionNotification, this, null);
		}

		public void MakeVertexSplitPolyEdge(IwPolyEdge pEdgeToSplit, IwVector3d crSplitPoint, out IwPolyEdge rpNewEdge, out IwPolyVertex rpNewVertex)
		{
			MakeVertexSplitPolyEdge(pEdgeToSplit, crSplitPoint, null, out rpNewEdge, out rpNewVertex);
		}

		/// <summary>
		/// Splits an edge, and every edge of its radial ring, at a vertex placed at crSplitPoint.
		/// Each ring edge keeps its start vertex and gets a new edge after it that starts at the
		/// split vertex. Afterwards pEdgeToSplit runs from its start to the split vertex and
		/// rpNewEdge from the split vertex to the old end.
		/// </summary>
		/// <param name="pEdgeToSplit">The edge to split.</param>
		/// <param name="crSplitPoint">Where the split vertex goes.</param>
		/// <param name="pOptSplitVertex">A standalone vertex of this polybrep to split at, or null to make one at crSplitPoint.</param>
		/// <param name="rpNewEdge">The new edge following pEdgeToSplit.</param>
		/// <param name="rpNewVertex">The split vertex.</param>
		public void MakeVertexSplitPolyEdge(IwPolyEdge pEdgeToSplit, IwVector3d crSplitPoint, IwPolyVertex pOptSplitVertex, out IwPolyEdge rpNewEdge, out IwPolyVertex rpNewVertex)
		{
			IwPolyVertex pStart = pEdgeToSplit.StartVertex;
			rpNewVertex = pOptSplitVertex;
			if (rpNewVertex == null)
				MakeStandalonePolyVertex(crSplitPoint, pEdgeToSplit.Tolerance, out rpNewVertex);

			List<IwPolyEdge> ring = new List<IwPolyEdge>();
			IwPolyEdge pRadial = pEdgeToSplit;
			do
			{
				ring.Add(pRadial);
				pRadial = pRadial.m_pNextRadialE;
			} while (pRadial != pEdgeToSplit);

			// Ring A runs between the old start and the split vertex, ring B between the split
			// vertex and the old end.
			List<IwPolyEdge> ringA = new List<IwPolyEdge>();
			List<IwPolyEdge> ringB = new List<IwPolyEdge>();
			rpNewEdge = null;
			foreach (IwPolyEdge pOld in ring)
			{
				IwPolyEdge pNew = IwPolyEdge.Recycle(pOld.Tolerance);
				IwPolyLoop pLoop = pOld.PolyLoop;
				if (pLoop != null)
					pLoop.InsertAfter(pNew, pOld);
				else
					m_pWireEdgesListHead.PostInsert(pNew);
				rpNewVertex.AddPolyEdge(pNew);
				pOld.Notify(IwNotifyOperation.SplitNotification, pOld, pNew);
				if (newEdgesLog != null)
					newEdgesLog.Add(pNew);
				if (pOld.StartVertex == pStart)
				{
					ringA.Add(pOld);
					ringB.Add(pNew);
				}
				else
				{
					ringA.Add(pNew);
					ringB.Add(pOld);
				}
				if (pOld == pEdgeToSplit)
					rpNewEdge = pNew;
			}
			LinkRadialRing(ringA);
			LinkRadialRing(ringB);
		}

		private static void LinkRadialRing(List<IwPolyEdge> ring)
		{
			for (int i = 0; i < ring.Count; i++)
			{
				IwPolyEdge pNext = ring[(i + 1) % ring.Count];
				ring[i].m_pNextRadialE = pNext;
				pNext.m_pLastRadialE = ring[i];
			}
		}

		/// <summary>
		/// The mean distance from the vertex to the planes of the given faces: how far those
		/// faces would bend if the vertex were moved onto them.
		/// </summary>
		private static double AverageDistanceToFacePlanes(IwPolyVertex pVertex, IwTArray<IwPolyFace> faces)
		{
			if (faces.Size == 0)
				return 0.0;
			double total = 0.0;
			foreach (IwPolyFace face in faces)
				total += Math.Abs((pVertex.Point - face.GetPoint()).Dot(face.GetNormal()));
			return total / faces.Size;
		}

		#endregion

		#region Drawing

		public void Draw()
		{
			foreach (IwPolyFace face in GetPolyFaces())
				face.Draw();
		}

		public void Draw(int mode)
		{
			foreach (IwPolyFace face in GetPolyFaces())
				face.Draw(mode);
		}

		public void DrawEdges()
		{
			foreach (IwPolyEdge edge in GetPolyEdges())
				edge.Draw();
			IwTArray<IwPolyEdge> wireEdges = new IwTArray<IwPolyEdge>();
			GetWirePolyEdges(wireEdges);
			foreach (IwPolyEdge edge in wireEdges)
				edge.Draw();
		}

		public void DrawAndShow()
		{
			Gfx.Cyan();
			Draw();
			Gfx.Show(false);
		}

		#endregion
	}
}
