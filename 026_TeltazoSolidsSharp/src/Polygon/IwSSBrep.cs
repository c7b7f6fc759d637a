using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	/// <summary>
	/// The subdivision-surface topology: regions of shells of IwSSFace polygons whose half-edges
	/// (IwSSEdge) run counter-clockwise round each face and are paired with their mates. Every
	/// element remembers the control-mesh element (IwPolyVertex, IwPolyEdge or IwPolyFace) it
	/// comes from.
	/// </summary>
	public class IwSSBrep : IwTopology
	{
		/// <summary>Face points of the next split, keyed by each face's lower-left edge (set by evaluators).</summary>
		public Dictionary<IwSSEdge, IwVector3d> m_facePoints;
		/// <summary>Edge points of the next split, keyed by one half-edge of each edge (set by evaluators).</summary>
		public Dictionary<IwSSEdge, IwVector3d> m_edgeMidPoints;
		/// <summary>Moved vertex points of the next split (set by evaluators).</summary>
		public Dictionary<IwSSVertex, IwVector3d> m_vertexPoints;
		/// <summary>T-face data of the NURSS evaluation, per face.</summary>
		public Dictionary<IwSSFace, IwTFaceDataNURSS> m_tFaceMap;
		/// <summary>Vertex normals from CalculateVertexNormals, indexed by IwSSVertex.LongValue.</summary>
		public IwTArray<IwVector3d> m_sVertexNormals = new IwTArray<IwVector3d>();

		/// <summary>The vertex normals (m_sVertexNormals) under the name the display code uses.</summary>
		public IwTArray<IwVector3d> m_vertexNormals { get => m_sVertexNormals; set => m_sVertexNormals = value; }

		private double m_dTolerance;
		private int m_lSplitLevel;

		/// <summary>Makes an empty subdivision brep.</summary>
		public IwSSBrep(double dTolerance)
		{
			m_dTolerance = dTolerance;
		}

		/// <summary>The tolerance of the control mesh this brep was made from.</summary>
		public double Tolerance
		{
			get { return m_dTolerance; }
		}

		/// <summary>
		/// Builds the subdivision topology of the given faces of a polybrep (all faces when null):
		/// one SS face per polygon, one half-edge per polygon edge, mates across manifold edges
		/// whose both faces are taken, and one SS vertex per polygon vertex.
		/// </summary>
		public static IwSSBrep CreateFromPolyBrep(IwPolyBrep pPolyBrep, IwTArray<IwPolyFace> aOptFaces)
		{
			IwTArray<IwPolyFace> faces = aOptFaces ?? pPolyBrep.GetPolyFaces();
			IwSSBrep brep = new IwSSBrep(pPolyBrep.Tolerance);
			IwSSShell shell = new IwSSShell(new IwSSRegion(brep));
			Dictionary<IwPolyVertex, IwSSVertex> vertexMap = new Dictionary<IwPolyVertex, IwSSVertex>();
			Dictionary<IwPolyEdge, IwSSEdge> edgeMap = new Dictionary<IwPolyEdge, IwSSEdge>();
			IwTArray<IwPolyLoop> loops = new IwTArray<IwPolyLoop>();
			IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>();
			foreach (IwPolyFace polyFace in faces)
			{
				IwSSFace face = new IwSSFace();
				face.ControlMeshParent = polyFace;
				face.m_SSShell = shell;
				shell.m_faces.Add(face);
				polyFace.GetPolyLoops(loops);
				IwTArray<IwSSEdge> innerLoops = new IwTArray<IwSSEdge>();
				for (int l = 0; l < loops.Size; l++)
				{
					loops[l].GetPolyEdges(loopEdges);
					IwSSEdge first = null;
					IwSSEdge previous = null;
					foreach (IwPolyEdge polyEdge in loopEdges)
					{
						if (!vertexMap.TryGetValue(polyEdge.StartVertex, out IwSSVertex vertex))
						{
							vertex = new IwSSVertex();
							vertex.m_point = polyEdge.StartPoint;
							vertex.ControlMeshParent = polyEdge.StartVertex;
							vertexMap.Add(polyEdge.StartVertex, vertex);
						}
						IwSSEdge edge = NewEdge(vertex, face, polyEdge);
						edgeMap[polyEdge] = edge;
						if (previous != null)
							Link(previous, edge);
						else
							first = edge;
						previous = edge;
					}
					if (first == null)
						continue;
					Link(previous, first);
					if (l == 0)
						face.m_lowerLeftEdge = first;
					else
						innerLoops.Add(first);
				}
				if (innerLoops.Size > 0)
					face.m_pInnerLoops = innerLoops.ToArray();
			}
			foreach (KeyValuePair<IwPolyEdge, IwSSEdge> pair in edgeMap)
			{
				IwPolyEdge radial = pair.Key.Radial;
				// Only a manifold pair (each the other's only radial) becomes a mate pair.
				if (radial != null && radial.Radial == pair.Key && edgeMap.TryGetValue(radial, out IwSSEdge mate))
					pair.Value.m_mateEdge = mate;
			}
			return brep;
		}

		/// <summary>
		/// Makes a polybrep with one polygon per face of ssBrep (its outer loop), vertices shared
		/// and edges glued as in ssBrep, and fills the maps from the SS elements to the polygon
		/// elements made for them. With bSkipComputationOnlyFaces, faces marked computation only
		/// are left out; with bGenerateUniqueIds, the polybrep's id mappers are filled.
		/// </summary>
		public static IwPolyBrep CreatePolyBrepFrom(IwSSBrep ssBrep, IwSubdivisionSurfaceType subdivisionType, double dTolerance,
			bool bSkipComputationOnlyFaces, bool bGenerateUniqueIds, Dictionary<IwSSVertex, IwPolyVertex> vertexMap,
			Dictionary<IwSSEdge, IwPolyEdge> edgeMap, Dictionary<IwSSFace, IwPolyFace> faceMap)
		{
			IwPolyBrep polyBrep = new IwPolyBrep(dTolerance);
			IwTArray<IwSSFace> faces = new IwTArray<IwSSFace>();
			IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();
			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			ssBrep.GetSSFaces(faces, bSkipComputationOnlyFaces);
			foreach (IwSSFace face in faces)
			{
				face.GetSSEdgesInLoop(0, edges);
				if (edges.Size < 3)
					continue;
				IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
				IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
				foreach (IwSSEdge edge in edges)
				{
					points.Add(edge.StartPoint);
					vertexMap.TryGetValue(edge.m_vertex, out IwPolyVertex vertex);
					vertices.Add(vertex);
				}
				IwPolyFace polyFace = polyBrep.CreateFaceAndGlueEdges(points, vertices, out IwTArray<IwPolyEdge> _);
				if (polyFace == null)
					continue;
				faceMap[face] = polyFace;
				polyFace.GetPolyEdges(polyEdges);
				for (int i = 0; i < edges.Size && i < polyEdges.Size; i++)
				{
					edgeMap[edges[i]] = polyEdges[i];
					vertexMap[edges[i].m_vertex] = polyEdges[i].StartVertex;
					polyEdges[i].SetNormal(edges[i].m_vertex.GetNormal());
				}
			}
			if (bGenerateUniqueIds)
				polyBrep.IDMappersGenerateUniqueIDs();
			return polyBrep;
		}

		/// <summary>
		/// A polybrep of triangles only, made from the faces of ssBrep (CreatePolyBrepFrom without
		/// the computation-only faces, then triangulated). Each triangle carries the UniqueId of
		/// the control-mesh face that its face was made from.
		/// </summary>
		public static IwPolyBrep CreateTriangularPolyBrepFrom(IwSSBrep ssBrep, double dTolerance)
		{
			Dictionary<IwSSFace, IwPolyFace> faceMap = new Dictionary<IwSSFace, IwPolyFace>();
			IwPolyBrep polyBrep = CreatePolyBrepFrom(ssBrep, IwSubdivisionSurfaceType.PixarCatmulClark, dTolerance, true, false,
				new Dictionary<IwSSVertex, IwPolyVertex>(), new Dictionary<IwSSEdge, IwPolyEdge>(), faceMap);
			// The triangles split from a polygon inherit its UniqueId.
			foreach (KeyValuePair<IwSSFace, IwPolyFace> pair in faceMap)
				pair.Value.UniqueId = pair.Key.ControlMeshParent?.UniqueId ?? 0;
			polyBrep.FixTriangulation(out int _);
			return polyBrep;
		}

		/// <summary>
		/// Splits every face Catmull-Clark fashion and returns the new brep: each n-sided face
		/// becomes n quads meeting at a new face vertex, each edge is halved at a new edge vertex,
		/// and each old vertex is carried over. New points come from m_facePoints,
		/// m_edgeMidPoints and m_vertexPoints where an evaluator set them, else from the face
		/// centroid, the edge middle and the old point. Face and edge attributes name the
		/// attributes of the vertices and edges made inside them. Only the outer loop of a face
		/// is split. Histories grow by one code per level (see History): 1 for a carried vertex,
		/// 2 for an edge point, 4 for a face point, as IwSubdivisionTweaker reads them; edge
		/// halves get 2 and 3, and the quads and inner edges of a face 4 plus the corner index.
		/// </summary>
		public IwSSBrep SplitTopology(int currentSubdivisionLevel, IwSubdivisionSurfaceType subdivisionType)
		{
			IwSSBrep result = new IwSSBrep(m_dTolerance);
			m_lSplitLevel = currentSubdivisionLevel;
			Dictionary<IwSSVertex, IwSSVertex> oldToNewVertex = new Dictionary<IwSSVertex, IwSSVertex>();
			Dictionary<IwSSEdge, IwSSVertex> edgeVertex = new Dictionary<IwSSEdge, IwSSVertex>();
			Dictionary<IwSSEdge, IwSSEdge> firstHalf = new Dictionary<IwSSEdge, IwSSEdge>();
			Dictionary<IwSSEdge, IwSSEdge> secondHalf = new Dictionary<IwSSEdge, IwSSEdge>();
			IwTArray<IwSSRegion> regions = new IwTArray<IwSSRegion>();
			IwTArray<IwSSShell> shells = new IwTArray<IwSSShell>();
			IwTArray<IwSSFace> faces = new IwTArray<IwSSFace>();
			IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();
			GetListObjects(regions);
			foreach (IwSSRegion region in regions)
			{
				IwSSRegion newRegion = new IwSSRegion(result);
				region.GetSSShells(shells);
				foreach (IwSSShell shell in shells)
				{
					IwSSShell newShell = new IwSSShell(newRegion);
					shell.GetSSFaces(faces);
					foreach (IwSSFace face in faces)
					{
						face.GetSSEdgesInLoop(0, edges);
						int n = edges.Size;
						if (n == 0)
							continue;
						IwSSVertex center = new IwSSVertex();
						center.ControlMeshParent = face.ControlMeshParent;
						center.m_history = History(face.m_history, 4);
						center.m_pAttr = face.m_pAttr?.m_pNewVertexAttr;
						IwVector3d facePoint = IwVector3d.Zero;
						if (m_facePoints == null || !m_facePoints.TryGetValue(face.m_lowerLeftEdge, out facePoint))
						{
							facePoint = IwVector3d.Zero;
							foreach (IwSSEdge edge in edges)
								facePoint += edge.StartPoint;
							facePoint /= n;
						}
						center.m_point = facePoint;
						IwSSEdge[] toCenter = new IwSSEdge[n];
						IwSSEdge[] fromCenter = new IwSSEdge[n];
						for (int i = 0; i < n; i++)
						{
							IwSSEdge edge = edges[i];
							IwSSEdge previousEdge = edges[(i + n - 1) % n];
							IwSSFace quad = new IwSSFace();
							quad.ControlMeshParent = face.ControlMeshParent;
							quad.m_history = History(face.m_history, 4 + i % 6);
							quad.m_pAttr = face.m_pAttr;
							quad.m_SSShell = newShell;
							newShell.m_faces.Add(quad);
							// Corner, first half of this edge, middle of this edge, centre, middle of the previous edge.
							IwSSEdge a = CopyEdge(edge, NewVertexOf(edge.StartVertex, oldToNewVertex), quad, 2);
							IwSSEdge b = NewEdge(EdgeVertexOf(edge, edgeVertex), quad, face.ControlMeshParent);
							IwSSEdge c = NewEdge(center, quad, face.ControlMeshParent);
							IwSSEdge d = CopyEdge(previousEdge, EdgeVertexOf(previousEdge, edgeVertex), quad, 3);
							b.m_attribute = c.m_attribute = face.m_pAttr?.m_pNewEdgeAttr;
							b.m_history = quad.m_history;
							Link(a, b);
							Link(b, c);
							Link(c, d);
							Link(d, a);
							quad.m_lowerLeftEdge = a;
							firstHalf.Add(edge, a);
							secondHalf.Add(previousEdge, d);
							toCenter[i] = b;
							fromCenter[i] = c;
						}
						if (center.m_pOwner == null)
							center.m_pOwner = fromCenter[0];
						// The spoke into the centre of quad i runs back out of it in quad i + 1.
						for (int i = 0; i < n; i++)
						{
							toCenter[i].m_mateEdge = fromCenter[(i + 1) % n];
							fromCenter[(i + 1) % n].m_mateEdge = toCenter[i];
							fromCenter[(i + 1) % n].m_history = toCenter[i].m_history;
						}
					}
				}
			}
			foreach (KeyValuePair<IwSSEdge, IwSSEdge> pair in firstHalf)
			{
				IwSSEdge mate = pair.Key.m_mateEdge;
				if (mate != null && secondHalf.TryGetValue(mate, out IwSSEdge mateHalf))
				{
					pair.Value.m_mateEdge = mateHalf;
					mateHalf.m_mateEdge = pair.Value;
				}
			}
			return result;
		}

		/// <summary>The carried-over copy of an old vertex, made on first use.</summary>
		private IwSSVertex NewVertexOf(IwSSVertex oldVertex, Dictionary<IwSSVertex, IwSSVertex> oldToNewVertex)
		{
			if (oldToNewVertex.TryGetValue(oldVertex, out IwSSVertex vertex))
				return vertex;
			vertex = new IwSSVertex();
			IwVector3d point = oldVertex.m_point;
			if (m_vertexPoints != null && m_vertexPoints.TryGetValue(oldVertex, out IwVector3d movedPoint))
				point = movedPoint;
			vertex.m_point = point;
			vertex.m_pAttr = oldVertex.m_pAttr;
			vertex.ControlMeshParent = oldVertex.ControlMeshParent;
			vertex.m_subDParent = oldVertex.m_subDParent;
			vertex.m_history = History(oldVertex.m_history, 1);
			vertex.sharpness = oldVertex.sharpness;
			oldToNewVertex.Add(oldVertex, vertex);
			return vertex;
		}

		/// <summary>The new vertex in the middle of an old edge, shared with its mate, made on first use.</summary>
		private IwSSVertex EdgeVertexOf(IwSSEdge oldEdge, Dictionary<IwSSEdge, IwSSVertex> edgeVertex)
		{
			if (edgeVertex.TryGetValue(oldEdge, out IwSSVertex vertex))
				return vertex;
			vertex = new IwSSVertex();
			IwSSEdge mate = oldEdge.m_mateEdge;
			IwVector3d point;
			if (m_edgeMidPoints == null || !(m_edgeMidPoints.TryGetValue(oldEdge, out point)
				|| (mate != null && m_edgeMidPoints.TryGetValue(mate, out point))))
			{
				point = oldEdge.MidPoint;
			}
			vertex.m_point = point;
			vertex.m_pAttr = oldEdge.m_attribute?.m_pNewVertexAttr;
			vertex.ControlMeshParent = oldEdge.ControlMeshParent;
			vertex.m_history = History(oldEdge.m_history, 2);
			edgeVertex.Add(oldEdge, vertex);
			if (mate != null)
				edgeVertex[mate] = vertex;
			return vertex;
		}

		/// <summary>A half of an old edge: its attribute, parent and sharpness carried over, its history extended by historyCode.</summary>
		private IwSSEdge CopyEdge(IwSSEdge oldEdge, IwSSVertex start, IwSSFace face, int historyCode)
		{
			IwSSEdge edge = NewEdge(start, face, oldEdge.ControlMeshParent);
			edge.m_attribute = oldEdge.m_attribute;
			edge.m_history = History(oldEdge.m_history, historyCode);
			edge.sharpness = oldEdge.sharpness;
			edge.prevEdgeSharpness = oldEdge.prevEdgeSharpness;
			edge.nextEdgeSharpness = oldEdge.nextEdgeSharpness;
			return edge;
		}

		/// <summary>
		/// The parent history with the code of this split level added: the first level takes the
		/// two lowest digits, the second the next two, and each later level one more digit.
		/// </summary>
		private long History(long parentHistory, int code)
		{
			long multiplier = m_lSplitLevel <= 1 ? 1 : m_lSplitLevel == 2 ? 100 : IwMath.IntPow(10, m_lSplitLevel + 1);
			return parentHistory + code * multiplier;
		}

		private static IwSSEdge NewEdge(IwSSVertex start, IwSSFace face, IIdentifiable parent)
		{
			IwSSEdge edge = new IwSSEdge();
			edge.m_vertex = start;
			edge.m_pFace = face;
			edge.ControlMeshParent = parent;
			if (start.m_pOwner == null)
				start.m_pOwner = edge;
			return edge;
		}

		private static void Link(IwSSEdge edge, IwSSEdge next)
		{
			edge.m_CCWE = next;
			next.m_CWE = edge;
		}

		/// <summary>
		/// Fills faces with the faces of every shell; with bSkipComputationOnlyFaces, faces whose
		/// attribute marks them as computation only are left out.
		/// </summary>
		public void GetSSFaces(IwTArray<IwSSFace> faces, bool bSkipComputationOnlyFaces = false)
		{
			faces.ReSet();
			IwTArray<IwSSRegion> regions = new IwTArray<IwSSRegion>();
			IwTArray<IwSSShell> shells = new IwTArray<IwSSShell>();
			IwTArray<IwSSFace> shellFaces = new IwTArray<IwSSFace>();
			GetListObjects(regions);
			foreach (IwSSRegion region in regions)
			{
				region.GetSSShells(shells);
				foreach (IwSSShell shell in shells)
				{
					shell.GetSSFaces(shellFaces);
					foreach (IwSSFace face in shellFaces)
					{
						if (bSkipComputationOnlyFaces && face.m_pAttr != null
							&& face.m_pAttr.m_eComputationalType == IwSSComputationalType.ComputationOnly)
							continue;
						faces.Add(face);
					}
				}
			}
		}

		/// <summary>
		/// Removes the faces that come from the mirrored copies in mirrorBrep, the control mesh
		/// with its symmetry exploded: ExplodeSymmetry negates the persistent ids of the copied
		/// faces. The half-edges that were mated to removed faces become boundary edges.
		/// </summary>
		public void RemoveFacesNotOnOriginal(IwPolyBrep mirrorBrep)
		{
			IwTArray<IwSSFace> faces = new IwTArray<IwSSFace>();
			IwTArray<IwSSEdge> faceEdges = new IwTArray<IwSSEdge>();
			GetSSFaces(faces);
			foreach (IwSSFace face in faces)
			{
				if (!(face.ControlMeshParent is IwPolyFace controlFace) || controlFace.PolyBrep != mirrorBrep
					|| controlFace.PersistentID >= 0)
				{
					continue;
				}
				face.GetSSEdges(faceEdges);
				foreach (IwSSEdge edge in faceEdges)
				{
					if (edge.m_mateEdge != null)
					{
						edge.m_mateEdge.m_mateEdge = null;
						edge.m_mateEdge = null;
					}
				}
				face.m_SSShell.m_faces.RemoveElement(face);
			}
		}

		/// <summary>
		/// Removes the given faces. The half-edges that were mated to removed faces become boundary
		/// edges.
		/// </summary>
		public void DeleteSSFaces(HashSet<IwSSFace> facesToDelete)
		{
			IwTArray<IwSSEdge> faceEdges = new IwTArray<IwSSEdge>();
			foreach (IwSSFace face in facesToDelete)
			{
				face.GetSSEdges(faceEdges);
				foreach (IwSSEdge edge in faceEdges)
				{
					if (edge.m_mateEdge != null)
					{
						edge.m_mateEdge.m_mateEdge = null;
						edge.m_mateEdge = null;
					}
				}
				face.m_SSShell.m_faces.RemoveElement(face);
			}
		}

		/// <summary>
		/// Re-points the control-mesh parents of faces, edges and vertices that lie in mirrorBrep
		/// (the exploded copy) to the element with the same UniqueId in original. Parents with no
		/// such element in original (the mirrored copies) are left as they are.
		/// </summary>
		public void MoveParentsToOriginal(IwPolyBrep mirrorBrep, IwPolyBrep original)
		{
			Dictionary<int, IIdentifiable> faces = new Dictionary<int, IIdentifiable>();
			Dictionary<int, IIdentifiable> edges = new Dictionary<int, IIdentifiable>();
			Dictionary<int, IIdentifiable> vertices = new Dictionary<int, IIdentifiable>();
			foreach (IwPolyFace face in original.GetPolyFaces()) faces[face.UniqueId] = face;
			foreach (IwPolyEdge edge in original.GetPolyEdges()) edges[edge.UniqueId] = edge;
			foreach (IwPolyVertex vertex in original.GetPolyVertices()) vertices[vertex.UniqueId] = vertex;
			HashSet<IwPolyVertex> mirrorVertices = mirrorBrep.GetPolyVertices().CreateHashSet();
			IIdentifiable Match(IIdentifiable parent)
			{
				Dictionary<int, IIdentifiable> map = parent switch
				{
					IwPolyFace f when f.PolyBrep == mirrorBrep => faces,
					IwPolyEdge e when e.PolyBrep == mirrorBrep => edges,
					IwPolyVertex v when mirrorVertices.Contains(v) => vertices,
					_ => null
				};
				return map != null && map.TryGetValue(parent.UniqueId, out IIdentifiable found) ? found : parent;
			}
			IwTArray<IwSSFace> ssFaces = new IwTArray<IwSSFace>();
			IwTArray<IwSSEdge> ssEdges = new IwTArray<IwSSEdge>();
			GetSSFaces(ssFaces);
			foreach (IwSSFace face in ssFaces)
				face.ControlMeshParent = Match(face.ControlMeshParent);
			GetSSEdges(ssEdges);
			foreach (IwSSEdge edge in ssEdges)
				edge.ControlMeshParent = Match(edge.ControlMeshParent);
			foreach (IwSSVertex vertex in GetSSVertexArray())
				vertex.ControlMeshParent = Match(vertex.ControlMeshParent);
		}

		/// <summary>The faces whose control-mesh parent is one of controlFaces.</summary>
		public IwTArray<IwSSFace> GetPartialSSFaces(HashSet<IwPolyFace> controlFaces)
		{
			IwTArray<IwSSFace> faces = new IwTArray<IwSSFace>();
			IwTArray<IwSSFace> partial = new IwTArray<IwSSFace>();
			GetSSFaces(faces);
			foreach (IwSSFace face in faces)
			{
				if (face.ControlMeshParent is IwPolyFace parent && controlFaces.Contains(parent))
					partial.Add(face);
			}
			return partial;
		}

		/// <summary>Fills edges with every half-edge of every face (inner loops included).</summary>
		public void GetSSEdges(IwTArray<IwSSEdge> edges)
		{
			edges.ReSet();
			IwTArray<IwSSFace> faces = new IwTArray<IwSSFace>();
			IwTArray<IwSSEdge> faceEdges = new IwTArray<IwSSEdge>();
			GetSSFaces(faces);
			foreach (IwSSFace face in faces)
			{
				face.GetSSEdges(faceEdges);
				edges.Append(faceEdges);
			}
		}

		/// <summary>Every vertex once, in the order the faces first reach them.</summary>
		public IwTArray<IwSSVertex> GetSSVertexArray()
		{
			IwTArray<IwSSVertex> vertices = new IwTArray<IwSSVertex>();
			HashSet<IwSSVertex> seen = new HashSet<IwSSVertex>();
			IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();
			GetSSEdges(edges);
			foreach (IwSSEdge edge in edges)
			{
				if (seen.Add(edge.m_vertex))
					vertices.Add(edge.m_vertex);
			}
			return vertices;
		}

		/// <summary>
		/// Numbers the vertices (LongValue) and stores a normal for each in m_sVertexNormals: the
		/// mean of the normals of the faces around it, weighted by face area when bAreaWeighted.
		/// Normals of vertices whose attribute puts them on a symmetry plane (x, y or z = 0, as
		/// set up from sym) are kept in that plane. With optFaces (a partial rebuild) only those
		/// faces are summed and only their vertices' normals are replaced; the others are kept.
		/// </summary>
		public void CalculateVertexNormals(bool bAreaWeighted, SymmetryDescription sym, IwTArray<IwSSFace> optFaces = null)
		{
			IwTArray<IwSSVertex> vertices = GetSSVertexArray();
			Dictionary<IwSSVertex, IwVector3d> sums = new Dictionary<IwSSVertex, IwVector3d>();
			IwTArray<IwSSFace> faces = new IwTArray<IwSSFace>();
			IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();
			// A partial rebuild needs the earlier full list to keep the untouched normals.
			bool partial = optFaces != null && m_sVertexNormals != null && m_sVertexNormals.Size == vertices.Size;
			if (partial)
				faces.Append(optFaces);
			else
				GetSSFaces(faces);
			foreach (IwSSFace face in faces)
			{
				IwVector3d normal = face.CalculateNormal();
				if (bAreaWeighted)
				{
					// Newell's sum has twice the polygon area as its length.
					face.GetSSEdges(edges);
					double nx = 0.0, ny = 0.0, nz = 0.0;
					for (int i = 0; i < edges.Size; i++)
					{
						IwVector3d p1 = edges[i].StartPoint;
						IwVector3d p2 = edges[i].EndPoint;
						nx += (p1.y - p2.y) * (p1.z + p2.z);
						ny += (p1.z - p2.z) * (p1.x + p2.x);
						nz += (p1.x - p2.x) * (p1.y + p2.y);
					}
					normal = new IwVector3d(nx, ny, nz) * 0.5;
				}
				face.GetSSEdges(edges);
				foreach (IwSSEdge edge in edges)
				{
					sums.TryGetValue(edge.m_vertex, out IwVector3d sum);
					sums[edge.m_vertex] = sum + normal;
				}
			}
			IwTArray<IwVector3d> oldNormals = m_sVertexNormals;
			m_sVertexNormals = new IwTArray<IwVector3d>();
			for (int i = 0; i < vertices.Size; i++)
			{
				IwSSVertex vertex = vertices[i];
				vertex.LongValue = i;
				if (partial && !sums.ContainsKey(vertex))
				{
					m_sVertexNormals.Add(oldNormals[i]);
					continue;
				}
				sums.TryGetValue(vertex, out IwVector3d normal);
				if (vertex.m_pAttr != null)
				{
					if (vertex.m_pAttr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneX)) normal.x = 0.0;
					if (vertex.m_pAttr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneY)) normal.y = 0.0;
					if (vertex.m_pAttr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneZ)) normal.z = 0.0;
				}
				if (normal.LengthSquared() > 1.0e-24)
					normal.Unitize();
				m_sVertexNormals.Add(normal);
			}
		}

		/// <summary>
		/// One smoothing pass: every vertex that is not lamina and not in skipVerts moves to the
		/// mean of its neighbours, and the moves are added to the tweak table. rbConverged is
		/// true when no vertex moved more than the tolerance.
		/// </summary>
		public void SmoothSSBrepIntoTweakTable(int subdivisionLevels, HashSet<IwSSVertex> skipVerts, IwSubdivisionTweaker tweakTable,
			out bool rbConverged)
		{
			IwTArray<IwSSVertex> vertices = GetSSVertexArray();
			IwTArray<IwSSVertex> moved = new IwTArray<IwSSVertex>();
			IwTArray<IwVector3d> tweaks = new IwTArray<IwVector3d>();
			IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();
			double maxMove = 0.0;
			foreach (IwSSVertex vertex in vertices)
			{
				if ((skipVerts != null && skipVerts.Contains(vertex)) || vertex.IsLamina())
					continue;
				vertex.GetEdgesStartingHere(edges);
				if (edges.Size == 0)
					continue;
				IwVector3d mean = IwVector3d.Zero;
				foreach (IwSSEdge edge in edges)
					mean += edge.EndPoint;
				mean /= edges.Size;
				IwVector3d tweak = mean - vertex.m_point;
				maxMove = Math.Max(maxMove, tweak.Length());
				moved.Add(vertex);
				tweaks.Add(tweak);
			}
			// Points move only after all means are taken, so the pass does not depend on vertex order.
			for (int i = 0; i < moved.Size; i++)
				moved[i].m_point += tweaks[i];
			tweakTable.AddSSVertexTweaks(moved, tweaks);
			rbConverged = maxMove <= m_dTolerance;
		}

		/// <summary>The box round all vertex points.</summary>
		public void CalculateBoundingBox(out IwExtent3d rBox)
		{
			rBox = new IwExtent3d();
			rBox.Init();
			foreach (IwSSVertex vertex in GetSSVertexArray())
				rBox.AddPoint3d(vertex.m_point);
		}

		/// <summary>Draws every face.</summary>
		public void Draw()
		{
			IwTArray<IwSSFace> faces = new IwTArray<IwSSFace>();
			GetSSFaces(faces);
			foreach (IwSSFace face in faces)
				face.Draw(0);
		}
	}
}
