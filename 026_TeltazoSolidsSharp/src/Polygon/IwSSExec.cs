/*
 * Subdivides a polygon control mesh and derives data from the result. An IwSSExec owns one
 * subdivision brep and an evaluator chosen from the surface type. Subdivide applies any tweak
 * table, then for each level splits the topology into a new brep, smooths it and makes it the
 * current brep. The static SubdivideControlMesh variants build an IwSSBrep from the control mesh,
 * exploding symmetry into a copy when asked, run one exec and detach the result before disposing
 * the exec. The tweak-table builders run per-level loops that tweak vertices in parallel, drop
 * them to the limit surface and measure error until it converges. Other helpers collect constraint
 * parents, trace edge chains for curvature blends and assign material IDs to control faces; small
 * nested context classes carry state into the parallel workers.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Polygon
{
	public partial class IwSSExec : IDisposable
	{
		[PersistedEnum("psiw.solidsharp.polygon.iwssexec.subdconversiontype")]
		public enum SubDConversionType
		{
			Normal,
			OneToOnePlanar,
			OneToOneNurbs,
			PreciseConversion,
			Proxy
		}

		[PersistedEnum("psiw.solidsharp.polygon.iwssexec.subdquality")]
		public enum SubDQuality
		{
			Coarse,
			Medium,
			Fine,
			VeryFine,
			Manual
		}

		public static double CreaseSubdivisionInterval = 20.0;

		/// <summary>
		/// Factor on the mesh tolerance giving the search radius when a faired vertex is pulled
		/// onto the tessellated surface.
		/// </summary>
		public static double fAbs_Tolerance = 10.0;

		/// <summary>
		/// A surface point farther from the vertex than this many times the fairing move is
		/// rejected and the plain faired point is used.
		/// </summary>
		public static double AbsFairingRadiusFactor = 3.0;

		/// <summary>
		/// Set only through AddEvaluator, which also stores this exec in the evaluator's
		/// m_pGeomExecutive. Dispose disposes the evaluator and sets the field to null, so a second
		/// Dispose skips it.
		/// </summary>
		private IwSSEvaluator m_evaluator;

		/// <summary>
		/// The brep being subdivided. Subdivide replaces it with each newly split level, so
		/// afterwards it holds the finest level. Dispose disposes whatever it holds, so callers
		/// that keep the result call ClearSSBreps before Dispose.
		/// </summary>
		protected IwSSBrep m_sSSBrep;

		protected int m_lMaxLevelsToSubdivide;

		protected int m_lNumSmoothingsPerLevel;

		protected bool m_bAddaptiveSubdivision;

		/// <summary>
		/// Level of the most recent split, counted from 1. Subdivide sets it to i + 1 before each
		/// split and leaves it at maxLevels. With maxLevels 0 it keeps its earlier value, which is
		/// 0 for a new exec.
		/// </summary>
		public int m_currentSubdivisionLevel;

		protected double m_dAngleToleranceDeg = 10.0;

		protected double m_dChordHeightTolerance = 1.0;

		private SymmetryDescription m_symmetryDescription;

		/// <summary>
		/// Static, so every exec and every thread shares it. When it is non-null,
		/// TraceBackWithSameParent and TraceForwardWithSameParent compare edges through it with the
		/// dictionary indexer. Each ControlMeshParent met on a traced chain must therefore be a
		/// key, or the indexer throws KeyNotFoundException.
		/// </summary>
		private static Dictionary<IIdentifiable, IIdentifiable> ms_finerTopologyMap;

		private IwSubdivisionSurfaceType m_subdivisionType;

		/// <summary>
		/// When it holds entries, Subdivide applies it to the starting brep's vertices before any
		/// split. The static helpers set it in object initializers and set it back to null before
		/// Dispose.
		/// </summary>
		public IwSubdivisionTweaker m_tweakTableForSubdivision;

		public SymmetryDescription SymmetryDescription
		{
			get
			{
				return m_symmetryDescription;
			}
			set
			{
				m_symmetryDescription = value;
			}
		}

		public static Dictionary<IIdentifiable, IIdentifiable> FinerTopologyMap
		{
			get
			{
				return ms_finerTopologyMap;
			}
			set
			{
				ms_finerTopologyMap = value;
			}
		}

		private IwSubdivisionSurfaceType SubdivisionType
		{
			get
			{
				return m_subdivisionType;
			}
			set
			{
				m_subdivisionType = value;
			}
		}

		public IwSSEvaluator Evaluator
		{
			get
			{
				return m_evaluator;
			}
			set
			{
				m_evaluator = value;
			}
		}

		/// <summary>
		/// Takes ownership of pInitialBrep: Dispose disposes it unless ClearSSBreps ran first.
		/// Starts with no symmetry and picks the evaluator by surface type. PixarCatmulClark and
		/// any type not listed both get the Catmull-Clark evaluator.
		/// </summary>
		public IwSSExec(IwSSBrep pInitialBrep, IwSubdivisionSurfaceType subdivisionType)
		{
			m_sSSBrep = pInitialBrep;
			SubdivisionType = subdivisionType;
			SymmetryDescription = new SymmetryDescription(IwSymmetryType.NoSymmetry);
			IwSSEvaluator pSSEvaluator = null;
			switch (subdivisionType)
			{
			case IwSubdivisionSurfaceType.PixarCatmulClark:
				pSSEvaluator = new IwSSPIXARCatmulClarkLoopEvaluator();
				break;
			case IwSubdivisionSurfaceType.WrappedQuadTriMesh:
				pSSEvaluator = new IwSSWrapMeshEvaluator();
				break;
			case IwSubdivisionSurfaceType.DyadicTMesh:
				pSSEvaluator = new IwSSTMeshEvaluator();
				break;
			case IwSubdivisionSurfaceType.None:
				pSSEvaluator = new IwSSNoneEvaluator();
				break;
			default:
				pSSEvaluator = new IwSSPIXARCatmulClarkLoopEvaluator();
				break;
			}
			// Must come after the switch so the chosen evaluator gets its back-reference to this
			// exec.
			AddEvaluator(pSSEvaluator);
		}

		public void Dispose()
		{
			GC.SuppressFinalize(this);
			Dispose(disposing: true);
		}

		/// <summary>
		/// Does nothing when disposing is false. The evaluator is set to null after disposal, but
		/// m_sSSBrep is left set, so a caller that hands the brep out must clear it first.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposing)
			{
				return;
			}
			if (m_evaluator != null)
			{
				m_evaluator.Dispose();
				m_evaluator = null;
			}
			if (m_sSSBrep != null)
			{
				m_sSSBrep.Dispose();
			}
		}

		/// <summary>
		/// Replaces the evaluator without disposing the previous one, and points the new evaluator
		/// back at this exec.
		/// </summary>
		public void AddEvaluator(IwSSEvaluator pSSEvaluator)
		{
			Evaluator = pSSEvaluator;
			pSSEvaluator.m_pGeomExecutive = this;
		}

		/// <summary>
		/// Moves every vertex of ssBrep to its limit position for subdLevel. The evaluator first
		/// precomputes special points for the level. EvaluateLimitPoints then fills LimitPoints in
		/// parallel, one index range per call, reading the shared VertexArray. The results are
		/// written back only after all ranges finish, so each evaluation reads the mesh before any
		/// vertex has moved.
		/// </summary>
		public void DropVerticesToLimitSurface(IwSSBrep ssBrep, int subdLevel)
		{
			VertexDropContext context = new VertexDropContext();
			context.Exec = this;
			IwTArray<IwSSVertex> sSVertexArray = ssBrep.GetSSVertexArray();
			context.LimitPoints = new IwTArray<IwVector3d>();
			// Pre-sized to the vertex count so workers can assign by index and the array never has
			// to grow during the parallel pass.
			context.LimitPoints.SetSize(sSVertexArray.Size);
			Evaluator.ComputeSpecialPointsOnLimitSurface(subdLevel);
			int size = sSVertexArray.Size;
			context.VertexArray = sSVertexArray.DataArray;
			int processorCount = Environment.ProcessorCount;
			// Range size is size / processorCount, capped at 1000 and kept at least 1. For
			// example, 10,000 vertices on 8 cores give ranges of 1000, 100 vertices give 12, and 3
			// vertices give ranges of 1.
			Parallel.ForEach(Partitioner.Create(0, size, Math.Max(1, Math.Min(1000, size / processorCount))), new Action<Tuple<int, int>>(context.EvaluateLimitPoints));
			// Written back in a separate sequential loop, after the parallel pass has finished.
			for (int i = 0; i < sSVertexArray.Size; i++)
			{
				sSVertexArray[i].m_point = context.LimitPoints[i];
			}
		}

		/// <summary>
		/// Computes a control vertex's limit position directly from its neighbours. SubD corners
		/// keep their point. Lamina or crease vertices, and vertices with exactly two fully sharp
		/// outgoing creases, use a curve rule, with a mirrored neighbour standing in at symmetry
		/// planes. Every other case falls through to a weighted average over the non-wire edges
		/// that start at the vertex.
		/// </summary>
		public static IwVector3d EvaluatePointOnLimit(IwPolyVertex vertex, SymmetryDescription sym)
		{
			if (vertex.IsSubDCorner)
			{
				return vertex.Point;
			}
			IwVector3d result = IwVector3d.Zero;
			IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
			vertex.GetPolyEdges(vertexEdges);
			int sharpCreaseCount = 0;
			// Counts only edges that start at this vertex and have crease sharpness of at least
			// 100, so each edge is counted once from this side.
			foreach (IwPolyEdge polyEdge in vertexEdges)
			{
				if (polyEdge.StartVertex == vertex && polyEdge.IsSubDCrease(out var sharpness) && sharpness >= 100.0)
				{
					sharpCreaseCount++;
				}
			}
			double cenit = 0.0;
			if (vertex.IsLaminaVertex() || vertex.IsSubDCrease(out cenit) || sharpCreaseCount == 2)
			{
				// Starts the curve rule with weight 4 on the vertex. Each curve neighbour adds
				// weight 1, and with exactly two neighbours the sum is divided by 6.
				result = 4.0 * vertex.Point;
				int curveNeighbourCount = 0;
				int sharpLeavingCount = 0;
				foreach (IwPolyEdge curveEdge in vertexEdges)
				{
					// Reset for each edge. When the edge is lamina, IsSubDCrease is
					// short-circuited and does not write cenit, and without the reset the test
					// below would read the previous edge's sharpness.
					cenit = 0.0;
					// An interior edge with sharpness exactly 100 counts only when it leaves the
					// vertex. Such edges arriving at the vertex are skipped entirely.
					if (!curveEdge.IsLamina() && curveEdge.IsSubDCrease(out cenit) && cenit == 100.0)
					{
						if (curveEdge.StartVertex != vertex)
						{
							continue;
						}
						sharpLeavingCount++;
					}
					if (curveEdge.IsLamina() || cenit == 100.0)
					{
						curveNeighbourCount++;
						if (curveEdge.StartVertex == vertex)
						{
							result += curveEdge.EndPoint;
						}
						else
						{
							result += curveEdge.StartPoint;
						}
					}
				}
				// Exactly one fully sharp interior edge leaves the vertex, so the vertex keeps its
				// current position.
				if (sharpLeavingCount == 1)
				{
					return vertex.Point;
				}
				// Fewer than two curve neighbours skips this block and falls through to the
				// interior rule below. More than two keeps the vertex's point.
				if (curveNeighbourCount > 1)
				{
					if (curveNeighbourCount == 2)
					{
						// A vertex on a symmetry plane with only two edges has just one real
						// neighbour off the plane. That neighbour's mirror image across the plane
						// stands in for the missing one, giving (4·P + N + mirror(N)) / 6.
						if (vertex.IsOnAnySymmetryPlane)
						{
							if (vertexEdges.Size == 2)
							{
								IwPolyVertex offPlaneNeighbour = null;
								IwPolyVertex onPlaneNeighbour = null;
								foreach (IwPolyEdge neighbourEdge in vertexEdges)
								{
									IwPolyVertex endVertex = neighbourEdge.EndVertex;
									if (endVertex == vertex)
									{
										endVertex = neighbourEdge.StartVertex;
									}
									if (!endVertex.IsOnAnySymmetryPlane)
									{
										offPlaneNeighbour = endVertex;
									}
									else if (onPlaneNeighbour == null)
									{
										onPlaneNeighbour = endVertex;
									}
								}
								// If either the on-plane or the off-plane neighbour was not found,
								// the mirror rule cannot be built and the vertex stays where it
								// is.
								if (offPlaneNeighbour == null || onPlaneNeighbour == null)
								{
									return vertex.Point;
								}
								if (onPlaneNeighbour != null && offPlaneNeighbour != null)
								{
									if (vertex.IsOnSymmetryZPlane)
									{
										IwAxis2Placement symmetryPlane = sym.SymmetryPlane;
										// A scale of (1, 1, −1) flips the Z axis of
										// sym.SymmetryPlane, so MirrorPoint reflects the neighbour
										// across that plane. The X and Y branches below flip their
										// own axis in the same way.
										symmetryPlane.Scale = new IwVector3d(1.0, 1.0, -1.0);
										IwVector3d mirroredZ = symmetryPlane.MirrorPoint(offPlaneNeighbour.Point);
										return (vertex.Point * 4.0 + mirroredZ + offPlaneNeighbour.Point) / 6.0;
									}
									if (vertex.IsOnSymmetryXPlane)
									{
										IwAxis2Placement symmetryPlane2 = sym.SymmetryPlane;
										symmetryPlane2.Scale = new IwVector3d(-1.0, 1.0, 1.0);
										IwVector3d mirroredX = symmetryPlane2.MirrorPoint(offPlaneNeighbour.Point);
										return (vertex.Point * 4.0 + mirroredX + offPlaneNeighbour.Point) / 6.0;
									}
									if (vertex.IsOnSymmetryYPlane)
									{
										IwAxis2Placement symmetryPlane3 = sym.SymmetryPlane;
										symmetryPlane3.Scale = new IwVector3d(1.0, -1.0, 1.0);
										IwVector3d mirroredY = symmetryPlane3.MirrorPoint(offPlaneNeighbour.Point);
										return (vertex.Point * 4.0 + mirroredY + offPlaneNeighbour.Point) / 6.0;
									}
								}
							}
						}
						// Example: a vertex at (0,0,0) with curve neighbours at (6,0,0) and
						// (0,6,0) gives (0 + 6 + 0, 0 + 0 + 6, 0) / 6 = (1,1,0).
						result /= 6.0;
						return result;
					}
					return vertex.Point;
				}
			}
			// Interior rule. Refills vertexEdges with only the edges that start at the vertex,
			// replacing the earlier full list.
			vertex.GetStartingPolyEdges(vertexEdges);
			// n, the number of non-wire outgoing edges. It is used below as the weight on the
			// vertex itself in every face term.
			double nonWireCount = 0.0;
			foreach (IwPolyEdge startingEdge in vertexEdges)
			{
				if (!startingEdge.IsWire())
				{
					nonWireCount += 1.0;
				}
			}
			result = IwVector3d.Zero;
			int summedCount = 0;
			foreach (IwPolyEdge outEdge in vertexEdges)
			{
				if (!outEdge.IsWire())
				{
					summedCount++;
					// For a quad, the next edge's end point is the corner diagonal to the vertex.
					// For a five-sided face whose next edge touches a valence-3 vertex, the start
					// of the edge two steps clockwise is used instead.
					IwPolyEdge cCWPolyEdge = outEdge.CCWPolyEdge;
					IwVector3d endPoint = cCWPolyEdge.EndPoint;
					if (outEdge.PolyFace.GetNumberOfPolyEdges() == 5 && (cCWPolyEdge.StartVertex.ComputeValence() == 3 || cCWPolyEdge.EndVertex.ComputeValence() == 3))
					{
						endPoint = outEdge.CWPolyEdge.CWPolyEdge.StartPoint;
					}
					// Each face adds n·P, 4 × the edge neighbour and 1 × the diagonal point. Over
					// n faces the weights are n² on P, 4n on edge neighbours and n on diagonals,
					// n(n + 5) in total. For valence 4 that is 16/36 on the vertex, 16/36 on edge
					// neighbours and 4/36 on diagonals.
					result += nonWireCount * outEdge.StartPoint + 4.0 * outEdge.EndPoint + endPoint;
				}
			}
			// The denominator uses summedCount, the count of edges actually summed, and summedCount always
			// equals nonWireCount. Only vertices with at least one non-wire starting edge can reach this
			// line without dividing by zero.
			result /= summedCount * (summedCount + 5);
			return result;
		}

		/// <summary>
		/// Clears rEdges, then adds each edge touching verts whose two endpoints are both in
		/// selectedVertHash. An edge reached from both of its endpoints is kept once through
		/// addedEdges, so the output follows the order of first discovery.
		/// </summary>
		public static void GetEdgesFromVrticesWithSelectedVertices(IwTArray<IwPolyVertex> verts, HashSet<IwPolyVertex> selectedVertHash, IwTArray<IwPolyEdge> rEdges)
		{
			rEdges.ReSet();
			IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
			HashSet<IwPolyEdge> addedEdges = new HashSet<IwPolyEdge>();
			int size = verts.Size;
			for (int i = 0; i < size; i++)
			{
				verts[i].GetPolyEdges(vertexEdges);
				int edgeCount = vertexEdges.Size;
				for (int j = 0; j < edgeCount; j++)
				{
					IwPolyEdge edge = vertexEdges[j];
					if (addedEdges.Contains(edge))
					{
						continue;
					}
					IwPolyVertex startVertex = edge.StartVertex;
					IwPolyVertex endVertex = edge.EndVertex;
					if (startVertex != null && endVertex != null && selectedVertHash.Contains(startVertex) && selectedVertHash.Contains(endVertex))
					{
						addedEdges.Add(edge);
						rEdges.Add(edge);
					}
				}
			}
		}

		/// <summary>
		/// Clears rFaces, then adds each face around verts whose every vertex is in
		/// selectedVertHash. Each face is kept once, in the order it is first met.
		/// </summary>
		public static void GetFacesFromVerticesWithSelectedVertices(IwTArray<IwPolyVertex> verts, HashSet<IwPolyVertex> selectedVertHash, IwTArray<IwPolyFace> rFaces)
		{
			rFaces.ReSet();
			int size = verts.Size;
			IwTArray<IwPolyFace> vertexFaces = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyVertex> faceVertices = new IwTArray<IwPolyVertex>();
			HashSet<IwPolyFace> addedFaces = new HashSet<IwPolyFace>();
			for (int i = 0; i < size; i++)
			{
				verts[i].GetPolyFaces(vertexFaces);
				int faceCount = vertexFaces.Size;
				for (int j = 0; j < faceCount; j++)
				{
					IwPolyFace face = vertexFaces[j];
					if (addedFaces.Contains(face))
					{
						continue;
					}
					face.GetPolyVertices(faceVertices);
					bool allSelected = true;
					for (int k = 0; k < faceVertices.Size; k++)
					{
						if (!selectedVertHash.Contains(faceVertices[k]))
						{
							allSelected = false;
							break;
						}
					}
					if (allSelected)
					{
						addedFaces.Add(face);
						rFaces.Add(face);
					}
				}
			}
		}

		/// <summary>
		/// Clears the set, then adds every reference-constrained vertex that starts at most one
		/// fully sharp crease and has no BrepConstraintAttribute under attribute id 325. It then
		/// adds the edges and faces lying entirely among those vertices. Anything the caller had in
		/// the set is lost.
		/// </summary>
		public static void GetParentsWithConstraintFlagsFromVertices(IwTArray<IwPolyVertex> verts, ref HashSet<IIdentifiable> referenceConstraintParentsHash)
		{
			referenceConstraintParentsHash.Clear();
			HashSet<IwPolyVertex> selectedVertHash = new HashSet<IwPolyVertex>();
			IwTArray<IwPolyVertex> selectedVerts = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
			int size = verts.Size;
			for (int i = 0; i < size; i++)
			{
				IwPolyVertex vertex = verts[i];
				if (!vertex.IsConstrainedToReference)
				{
					continue;
				}
				vertex.GetStartingPolyEdges(startingEdges);
				int creaseCount = 0;
				foreach (IwPolyEdge edge in startingEdges)
				{
					if (edge.IsSubDCrease(out var sharpness) && sharpness >= 100.0)
					{
						creaseCount++;
					}
				}
				// A vertex where two or more sharp creases (sharpness ≥ 100) start is left out, as
				// is a vertex that carries a brep constraint.
				if (creaseCount <= 1 && !(vertex.FindAttribute(325) is BrepConstraintAttribute))
				{
					referenceConstraintParentsHash.Add(vertex);
					selectedVertHash.Add(vertex);
					selectedVerts.Add(vertex);
				}
			}
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			GetEdgesFromVrticesWithSelectedVertices(selectedVerts, selectedVertHash, edges);
			int edgeCount = edges.Size;
			for (int j = 0; j < edgeCount; j++)
			{
				referenceConstraintParentsHash.Add(edges[j]);
			}
			IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
			GetFacesFromVerticesWithSelectedVertices(selectedVerts, selectedVertHash, faces);
			int faceCount = faces.Size;
			for (int k = 0; k < faceCount; k++)
			{
				referenceConstraintParentsHash.Add(faces[k]);
			}
		}

		/// <summary>
		/// Applies the vertex-based collection to every vertex of the control brep.
		/// </summary>
		public static void GetParentsWithConstraintFlags(IwPolyBrep pControlBrep, ref HashSet<IIdentifiable> referenceConstraintParentsHash)
		{
			GetParentsWithConstraintFlagsFromVertices(pControlBrep.GetPolyVertices(), ref referenceConstraintParentsHash);
		}

		/// <summary>
		/// Unlike GetParentsWithConstraintFlags, it does not clear the set. It adds vertices
		/// flagged IsConstraintToOpenMeshEdge and edges whose two endpoints are both flagged, but
		/// no faces.
		/// </summary>
		public static void GetParentsWithMeshOpenEdgeConstraintFlags(IwPolyBrep pControlBrep, ref HashSet<IIdentifiable> MeshOpenEdgeConstraintParentHash)
		{
			IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
			pControlBrep.GetPolyVertices(vertices);
			int size = vertices.Size;
			for (int i = 0; i < size; i++)
			{
				IwPolyVertex vertex = vertices[i];
				if (vertex.IsConstraintToOpenMeshEdge)
				{
					MeshOpenEdgeConstraintParentHash.Add(vertex);
				}
			}
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			pControlBrep.GetPolyEdges(edges);
			int edgeCount = edges.Size;
			for (int j = 0; j < edgeCount; j++)
			{
				IwPolyEdge edge = edges[j];
				IwPolyVertex startVertex = edge.StartVertex;
				IwPolyVertex endVertex = edge.EndVertex;
				if (startVertex != null && endVertex != null && startVertex.IsConstraintToOpenMeshEdge && endVertex.IsConstraintToOpenMeshEdge)
				{
					MeshOpenEdgeConstraintParentHash.Add(edge);
				}
			}
		}

		/// <summary>
		/// Subdivides an existing IwSSBrep level times with one smoothing pass per level and
		/// returns the finest brep. The exec takes origSubdivisionMesh as its starting brep.
		/// ClearSSBreps runs before Dispose so the returned brep is not disposed with the exec.
		/// </summary>
		public static IwSSBrep SubdivideSubdivisionMesh(int level, IwSubdivisionSurfaceType subdivisionType, IwSSBrep origSubdivisionMesh, bool useLimitPoints, IwTArray<IwPolyFace> aOptSplitFaces = null, IwTArray<IwPolyFace> aOptComputationalFaces = null)
		{
			IwSSExec iwSSExec = new IwSSExec(origSubdivisionMesh, subdivisionType);
			iwSSExec.Subdivide(level, 1, useLimitPoints);
			IwSSBrep result = iwSSExec.GetSSBrep();
			iwSSExec.ClearSSBreps();
			iwSSExec.m_tweakTableForSubdivision = null;
			iwSSExec.Dispose();
			return result;
		}

		/// <summary>
		/// Minimizes the distance from point to polyBrep, asking for a single solution. Entries 3
		/// to 5 of the solution's start vector are read as the closest point, and its solution
		/// value as the distance. Returns Error unless exactly one solution came back.
		/// </summary>
		private static IwStatus FindClosestPointOnPolyBrep(double tolerance, IwVector3d point, IwPolyBrep polyBrep, out IwVector3d closestPoint, out double distance)
		{
			IwSolutionArray iwSolutionArray = new IwSolutionArray(1);
			// The large value passed as the limit is about a tenth of double.MaxValue, so the
			// search distance is effectively unbounded.
			IwPolySolver.PolyBrepPointSolve(polyBrep, point, IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, tolerance, 1.7976931348623158E+307, null, iwSolutionArray);
			IwSolution iwSolution = iwSolutionArray[0];
			closestPoint = new IwVector3d(iwSolution.m_vStart[3], iwSolution.m_vStart[4], iwSolution.m_vStart[5]);
			distance = iwSolution.m_vStart.m_dSolutionValue;
			if (iwSolutionArray.Size != 1)
			{
				return IwStatus.Error;
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// Tessellates ssBrep into a temporary Catmull-Clark poly brep, which the using block
		/// disposes. For each point it stores the closest point on that brep at the same index.
		/// Empty input returns Success with an empty output; the status of each search is not
		/// checked.
		/// </summary>
		private static IwStatus ProjectPointsToSSBrep(double tolerance, IwSSBrep ssBrep, IwTArray<IwVector3d> points, IwTArray<IwVector3d> projectedPoints)
		{
			projectedPoints.ReSet();
			int size = points.Size;
			if (size <= 0)
			{
				return IwStatus.Success;
			}
			projectedPoints.SetSize(size);
			Dictionary<IwSSVertex, IwPolyVertex> vertexMap = new Dictionary<IwSSVertex, IwPolyVertex>();
			Dictionary<IwSSEdge, IwPolyEdge> edgeMap = new Dictionary<IwSSEdge, IwPolyEdge>();
			Dictionary<IwSSFace, IwPolyFace> faceMap = new Dictionary<IwSSFace, IwPolyFace>();
			using (IwPolyBrep polyBrep = IwSSBrep.CreatePolyBrepFrom(ssBrep, IwSubdivisionSurfaceType.PixarCatmulClark, tolerance, true, true, vertexMap, edgeMap, faceMap))
			{
				for (int i = 0; i < size; i++)
				{
					FindClosestPointOnPolyBrep(polyBrep.Tolerance, points[i], polyBrep, out var closestPoint, out var _);
					projectedPoints[i] = closestPoint;
				}
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// Looks up each poly vertex's subdivision vertex in vertexMap and copies its point to the
		/// same index. Returns Error at the first vertex that has no entry, and the later entries
		/// stay unset.
		/// </summary>
		private static IwStatus GetSSVertexPoints(IwTArray<IwPolyVertex> polyVertices, Dictionary<IwPolyVertex, IwSSVertex> vertexMap, IwTArray<IwVector3d> points)
		{
			points.ReSet();
			int size = polyVertices.Size;
			points.SetSize(size);
			for (int i = 0; i < size; i++)
			{
				IwPolyVertex key = polyVertices[i];
				if (!vertexMap.ContainsKey(key))
				{
					return IwStatus.Error;
				}
				points[i] = vertexMap[key].m_point;
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// Gives the largest distance between points at the same index. Lists of different sizes
		/// return Error. Empty lists return Success and leave maxDistance at the large negative
		/// starting value.
		/// </summary>
		private static IwStatus ComputeMaxDistance(IwTArray<IwVector3d> firstPoints, IwTArray<IwVector3d> secondPoints, out double maxDistance)
		{
			maxDistance = -1.7976931348623158E+307;
			int size = firstPoints.Size;
			if (secondPoints.Size != size)
			{
				return IwStatus.Error;
			}
			for (int i = 0; i < size; i++)
			{
				double distance = firstPoints[i].DistanceBetween(secondPoints[i]);
				if (distance > maxDistance)
				{
					maxDistance = distance;
				}
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// Requires Vertices, TargetPoints and ResultPoints to have equal sizes and returns Error
		/// before any work otherwise. Then it runs SolveVertex once for each index in parallel.
		/// </summary>
		private static IwStatus UpdateVertexPoints(IwTArray<IwPolyVertex> vertices, IwTArray<IwVector3d> targetPoints, IwTArray<IwVector3d> resultPoints)
		{
			VertexSolveContext context = new VertexSolveContext();
			context.Vertices = vertices;
			context.TargetPoints = targetPoints;
			context.ResultPoints = resultPoints;
			if (context.Vertices.Size != context.TargetPoints.Size || context.Vertices.Size != context.ResultPoints.Size)
			{
				return IwStatus.Error;
			}
			int size = context.Vertices.Size;
			Parallel.For(0, size, new Action<int>(context.SolveVertex));
			return IwStatus.Success;
		}

		/// <summary>
		/// Builds a frame at pt from the normal of the plane given by refVec * axleVec. It rotates
		/// axleVec, expressed in that frame, about the local z axis by the angle between axleVec
		/// and refVec, and maps the result back to world coordinates.
		/// </summary>
		public static void GetSameAngleVector(IwVector3d pt, IwVector3d axleVec, IwVector3d refVec, out IwVector3d resultVec)
		{
			resultVec = default(IwVector3d);
			IwVector3d planeNormal = refVec * axleVec;
			// Near-parallel vectors give a near-zero normal, which is left as it is rather than
			// divided by its tiny length.
			if (planeNormal.Length() > 1E-12)
			{
				planeNormal.Unitize();
			}
			planeNormal.MakeUnitOrthoVectors(null, out var uVector, out var vVector, out var nVector);
			IwAxis2Placement localFrame = default(IwAxis2Placement);
			localFrame.SetCanonical(pt, vVector, nVector);
			IwAxis2Placement toLocal = localFrame.Invert();
			IwVector3d localAxle = toLocal.TransformVector(axleVec);
			IwVector3d localRef = toLocal.TransformVector(refVec);
			double angle = localAxle.AngleBetweenInRadians(localRef);
			// The three rows form the usual rotation about z by angle. For example, an angle of
			// π/2 turns (1,0,0) into (0,1,0).
			IwVector3d row_vector = new IwVector3d(Math.Cos(angle), -1.0 * Math.Sin(angle), 0.0);
			IwVector3d row_vector2 = new IwVector3d(Math.Sin(angle), Math.Cos(angle), 0.0);
			IwVector3d row_vector3 = new IwVector3d(0.0, 0.0, 1.0);
			IwMatrix rotation = new IwMatrix(row_vector, row_vector2, row_vector3);
			IwTArray<double> axleCoords = new IwTArray<double>();
			IwTArray<double> rotatedCoords = new IwTArray<double>();
			axleCoords.Add(localAxle.x);
			axleCoords.Add(localAxle.y);
			axleCoords.Add(localAxle.z);
			rotation.MultiplyVector(axleCoords, rotatedCoords);
			IwVector3d vec = new IwVector3d(rotatedCoords[0], rotatedCoords[1], rotatedCoords[2]);
			resultVec = localFrame.TransformVector(vec);
		}

		/// <summary>
		/// Handles each vertex of originalVertices that is not itself in cornerPoints. It finds a
		/// neighbouring corner through the control parent, then that corner's second lamina corner,
		/// and builds a line from the corner point. The vector stored for the vertex runs from its
		/// parent's point to the nearest point on that line. startVertices and vectors stay
		/// index-aligned. A vertex is left out when it has no corner neighbour, or when a zero
		/// offset cannot be replaced by a surface normal.
		/// </summary>
		private static void GetEdgePairForSameAngle(Dictionary<IwSSVertex, IwVector3d> cornerPoints, IwTArray<IwSSVertex> originalVertices, IwTArray<IwSSVertex> startVertices, IwTArray<IwVector3d> vectors)
		{
			startVertices.ReSet();
			vectors.ReSet();
			// Keyed by control parent so neighbours can be found by walking poly edges.
			// Dictionary.Add throws ArgumentException if two corner vertices share one parent.
			Dictionary<IwPolyVertex, IwVector3d> parentCornerOffsets = new Dictionary<IwPolyVertex, IwVector3d>();
			int size = originalVertices.Size;
			for (int i = 0; i < size; i++)
			{
				IwSSVertex cornerSSVertex = originalVertices[i];
				if (cornerPoints.ContainsKey(cornerSSVertex))
				{
					IwPolyVertex key = cornerSSVertex.ControlMeshParent as IwPolyVertex;
					IwVector3d value = cornerPoints[cornerSSVertex];
					parentCornerOffsets.Add(key, value);
				}
			}
			IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
			for (int j = 0; j < size; j++)
			{
				IwSSVertex ssVertex = originalVertices[j];
				if (cornerPoints.ContainsKey(ssVertex))
				{
					continue;
				}
				IwPolyVertex parentVertex = ssVertex.ControlMeshParent as IwPolyVertex;
				IwPolyVertex cornerVertex = null;
				parentVertex.GetPolyEdges(vertexEdges);
				int edgeCount = vertexEdges.Size;
				for (int k = 0; k < edgeCount; k++)
				{
					IwPolyVertex otherVertex = vertexEdges[k].GetOtherVertex(parentVertex);
					if (parentCornerOffsets.ContainsKey(otherVertex))
					{
						cornerVertex = otherVertex;
						break;
					}
				}
				if (cornerVertex != null)
				{
					// The second corner is the first corner's other lamina neighbour, the one
					// making the widest angle with the direction back to the current vertex. Its
					// offset is looked up in parentCornerOffsets just like the first corner's.
					IwPolyVertex nextCornerVertex = GetAnotherAnotherVertex(cornerVertex, parentVertex);
					IwVector3d cornerOffset = parentCornerOffsets[cornerVertex];
					IwVector3d nextCornerOffset = parentCornerOffsets[nextCornerVertex];
					IwVector3d cornerPoint = cornerVertex.Point + cornerOffset;
					IwVector3d nextCornerPoint = nextCornerVertex.Point + nextCornerOffset;
					// The reversed corner offset serves as the axle direction. When the offset is
					// zero, the reversed surface normal at the corner's projection onto its
					// constraint surface is used instead.
					IwVector3d refVec = -1.0 * cornerOffset;
					if (refVec.Length() < 1E-12)
					{
						BrepConstraintAttribute brepConstraintAttributeFromIwObject = GetBrepConstraintAttributeFromIwObject(cornerVertex);
						if (brepConstraintAttributeFromIwObject == null)
						{
							continue;
						}
						IwVector3d cloestPntiOnBrep2;
						IwSurface geomSurface;
						IwVector2d cParamUV;
						if (!brepConstraintAttributeFromIwObject.CanProjectPointToGetUV(cornerVertex.Point, null, out cloestPntiOnBrep2, out geomSurface, out cParamUV) || geomSurface == null)
						{
							continue;
						}
						geomSurface.EvaluateNormal(cParamUV, true, true, out var pNormal);
						refVec = -1.0 * pNormal;
					}
					IwVector3d refVec2 = nextCornerPoint - cornerPoint;
					GetSameAngleVector(cornerPoint, refVec, refVec2, out var resultVec);
					// IwGeometryUtilities.LineClosestPoint gives the nearest point on the line
					// through cornerPoint along resultVec. Subtracting the parent point yields the
					// move that would bring the parent onto that line.
					IwVector3d vector3d_ = IwGeometryUtilities.LineClosestPoint(cornerPoint, resultVec, parentVertex.Point) - parentVertex.Point;
					startVertices.Add(ssVertex);
					vectors.Add(vector3d_);
				}
			}
		}

		/// <summary>
		/// Returns the first attribute of the node that is a BrepConstraintAttribute, or null when
		/// the node has none.
		/// </summary>
		public static BrepConstraintAttribute GetBrepConstraintAttributeFromIwObject(IwListNode node)
		{
			BrepConstraintAttribute result = null;
			IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
			node.GetAttributes(attributes);
			int size = attributes.Size;
			for (int i = 0; i < size; i++)
			{
				BrepConstraintAttribute brepConstraintAttribute = attributes[i] as BrepConstraintAttribute;
				if (brepConstraintAttribute != null)
				{
					result = brepConstraintAttribute;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Considers the lamina edges at anotherVertex and picks the far vertex, other than vert0,
		/// whose direction makes the largest angle with the direction to vert0. Only angles above
		/// 0° are taken, so with no other lamina neighbour it returns null. For example, with
		/// neighbours at 90° and 180° from vert0, the 180° one wins.
		/// </summary>
		private static IwPolyVertex GetAnotherAnotherVertex(IwPolyVertex anotherVertex, IwPolyVertex vert0)
		{
			IwPolyVertex result = null;
			IwVector3d rVector2d = vert0.Point - anotherVertex.Point;
			IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
			anotherVertex.GetPolyEdges(vertexEdges);
			int size = vertexEdges.Size;
			double maxAngle = 0.0;
			for (int i = 0; i < size; i++)
			{
				IwPolyEdge polyEdge = vertexEdges[i];
				if (!polyEdge.IsLamina())
				{
					continue;
				}
				IwPolyVertex otherVertex = polyEdge.GetOtherVertex(anotherVertex);
				if (otherVertex != vert0)
				{
					IwVector3d rVector2d2 = otherVertex.Point - anotherVertex.Point;
					double angleDeg = rVector2d2.AngleBetweenInDegrees(rVector2d);
					if (angleDeg > maxAngle)
					{
						maxAngle = angleDeg;
						result = otherVertex;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Finds the nearest point on originalBrep, then asks which region a line segment from that
		/// point to the query enters. Any region other than the infinite one counts as inside.
		/// Returns false when no solution is found, with the outputs still at zero.
		/// </summary>
		public static bool CanGetDistanceToOriginalBrep(IwBrep originalBrep, IwVector3d pointToTest, out double distance, out IwVector3d pntOnBrep, out bool insideBrep)
		{
			distance = 0.0;
			pntOnBrep = IwVector3d.Zero;
			insideBrep = false;
			IwSolutionArray iwSolutionArray = new IwSolutionArray(2);
			IwTopologySolver.BrepPointSolve(originalBrep, pointToTest, IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, originalBrep.Tolerance, 1.7976931348623158E+307, null, iwSolutionArray);
			if (iwSolutionArray.Size == 0)
			{
				return false;
			}
			distance = iwSolutionArray.FirstElement.m_vStart.m_dSolutionValue;
			IwSolution iwSolution = iwSolutionArray[0];
			pntOnBrep = iwSolution.EvaluateStart();
			IwPointClass pointClassOfStart = iwSolution.GetPointClassOfStart();
			IwBSplineCurve.CreateLineSegment(3, pntOnBrep, pointToTest, out IwBSplineCurve curve);
			originalBrep.LocalCurveSector(curve, curve.NaturalInterval, IwOrientationType.SameOrientation, ref pointClassOfStart, out IwRegion sectorState);
			if (sectorState != originalBrep.InfiniteRegion)
			{
				insideBrep = true;
			}
			return true;
		}

		/// <summary>
		/// Does the same on a mesh: it finds the closest point and its triangle, then classifies
		/// the offset from that point to the query by sector, and a sector of −1 counts as inside.
		/// distance and pntOnBrep are assigned before the false return when nothing was found.
		/// </summary>
		public static bool CanGetDistanceToTessellatedMesh(IwMesh originalMesh, IwVector3d pointToTest, out double distance, out IwVector3d pntOnBrep, out bool insideBrep)
		{
			distance = 0.0;
			pntOnBrep = IwVector3d.Zero;
			insideBrep = false;
			originalMesh.ClosestPointFindFaceNormal(pointToTest, originalMesh.Tolerance, null, out bool found, out IwVector3d closestPoint, out double closestDistance, out int triIndex, out IwVector3d _);
			distance = closestDistance;
			pntOnBrep = closestPoint;
			if (!found)
			{
				return false;
			}
			originalMesh.ClassifyUsingSectorWithTriangleFace(triIndex, closestPoint, pointToTest - closestPoint, out int sector);
			if (sector == -1)
			{
				insideBrep = true;
			}
			return true;
		}

		/// <summary>
		/// Builds tweaks that move the subdivided surface toward an offset of the original shape,
		/// level by level from 0 to lTweakTableLevels. Each level subdivides the control mesh with
		/// the tweaks built so far. It then repeats passes: ComputeOffsets updates Tweaks in
		/// parallel, vertices are dropped to the limit surface, and MeasureDistances adds up the
		/// error. Level 0 results move the control vertices themselves, while higher levels are
		/// stored in the returned table.
		/// </summary>
		public static IwSubdivisionTweaker UpdateOffsetTweakTableFromStartLevel(double dDistTolerance, int lTweakTableLevels, int lSubDLevel, int lMaxIterate, IwPolyBrep pControlMesh, IwSubdivisionSurfaceType subdivisionType, double offsetDistance, double additionalClearencePush, bool openShell, IwBrep originalBrep, IwMesh tessellatedMesh)
		{
			TweakInput input = new TweakInput();
			input.TessellatedMesh = tessellatedMesh;
			input.OffsetDistance = offsetDistance;
			input.OriginalBrep = originalBrep;
			input.ClearancePush = additionalClearencePush;
			input.OpenShell = openShell;
			input.AverageEdgeLength = pControlMesh.GetAverageEdgeLength();
			IwSubdivisionTweaker builtTable = new IwSubdivisionTweakerVersion2();
			// Done once before any level runs. The brep's editing is then switched off, and one
			// closest-point query at the origin is run with its results thrown away.
			input.TessellatedMesh.CreateEdgeTopology();
			input.OriginalBrep.EditingEnabled = false;
			CanGetDistanceToOriginalBrep(input.OriginalBrep, IwVector3d.Zero, out var _, out var _, out var _);
			SymmetryDescription sym = new SymmetryDescription(IwSymmetryType.NoSymmetry);
			TweakLevelState levelState = new TweakLevelState();
			levelState.Context = input;
			// Level 0 moves the control mesh itself, so every later level subdivides the already
			// moved mesh.
			for (levelState.Level = 0; levelState.Level <= lTweakTableLevels; levelState.Level++)
			{
				TweakLevelContext levelContext = new TweakLevelContext();
				levelContext.LevelState = levelState;
				int ii = 0;
				IwTArray<IwSubdivisionTweaker> tablesToCombine = new IwTArray<IwSubdivisionTweaker>();
				tablesToCombine.Add(builtTable);
				levelContext.Level = levelContext.LevelState.Level;
				// Combines only builtTable, so each level sees the tweaks from all earlier levels
				// but none from the caller.
				IwSubdivisionTweaker tweakTable = IwSubdivisionTweaker.CombineTweakTables(tablesToCombine);
				// Two subdivisions per level. The exec's brep is the one that is tweaked and
				// dropped. SubdividedBrep is a separate subdivision built without a tweak table,
				// with vertex normals, and the finally block disposes it.
				using (IwSSExec iwSSExec = SubdivideControlMeshReturnExec(levelContext.Level, subdivisionType, pControlMesh, false, null, null, tweakTable))
				{
					IwSSBrep sSBrep = iwSSExec.GetSSBrep();
					SubdivisionPass pass = new SubdivisionPass();
					pass.LevelContext = levelContext;
					pass.SubdividedBrep = SubdivideControlMesh(pass.LevelContext.Level, subdivisionType, pControlMesh, sym, false);
					try
					{
						ConvergenceState state = new ConvergenceState();
						state.Outer = pass;
						state.Outer.SubdividedBrep.CalculateVertexNormals(false, sym);
						state.SSVertices = sSBrep.GetSSVertexArray();
						int size = state.SSVertices.Size;
						state.RestPoints = new IwTArray<IwVector3d>();
						state.Tweaks = new IwTArray<IwVector3d>();
						// RestPoints keep the positions from before the passes, and Tweaks start
						// at zero. Both stay index-aligned with SSVertices.
						foreach (IwSSVertex ssVertex in state.SSVertices)
						{
							state.RestPoints.Add(ssVertex.m_point);
							state.Tweaks.Add(IwVector3d.Zero);
						}
						while (true)
						{
							IterationState iteration = new IterationState();
							iteration.Parent = state;
							iteration.DistanceSum = 0.0;
							iteration.Count = 0;
							// ii is tested before it is incremented, which allows lMaxIterate + 1
							// passes; for example, lMaxIterate 5 gives at most 6.
							if (ii > lMaxIterate)
							{
								break;
							}
							ii++;
							int processorCount = Environment.ProcessorCount;
							OrderablePartitioner<Tuple<int, int>> orderablePartitioner = Partitioner.Create(0, size, Math.Max(1, size / processorCount));
							// The delegate is created on the first pass and cached on the
							// ConvergenceState, so later passes reuse it.
							Parallel.ForEach(orderablePartitioner, iteration.Parent.Handler ?? (iteration.Parent.Handler = new Action<Tuple<int, int>>(iteration.Parent.ComputeOffsets)));
							iwSSExec.DropVerticesToLimitSurface(sSBrep, levelContext.Level);
							// Starts just below zero so the first measured distance replaces it.
							iteration.MaxDistance = -1E-12;
							Parallel.ForEach(orderablePartitioner, new Action<Tuple<int, int>>(iteration.MeasureDistances));
							// With no measured vertices the level ends here, before the average
							// below would divide by zero.
							if (iteration.Count == 0)
							{
								break;
							}
							double averageDistance = iteration.DistanceSum / iteration.Count;
							Console.WriteLine(MessageCatalog.StringTable.GetString(15467), levelState.Level, ii, iteration.MaxDistance, averageDistance);
							// Stops only after at least 4 passes at level 0, or 3 at higher
							// levels. It then stops when the largest error is within
							// dDistTolerance or 50 × the mean error is below it. For example,
							// tolerance 0.01 with a mean of 0.0001 stops even when the largest
							// error is 0.05.
							if (((levelState.Level == 0 && ii > 3) || (levelState.Level > 0 && ii > 2)) && (iteration.MaxDistance <= dDistTolerance || averageDistance * 50.0 < dDistTolerance))
							{
								break;
							}
						}
						if (levelState.Level == 0)
						{
							for (int j = 0; j < size; j++)
							{
								IwPolyVertex parentVertex = state.SSVertices[j].ControlMeshParent as IwPolyVertex;
								IwVector3d vertexTweak = state.Tweaks[j];
								// Tweaks shorter than 1e-12 (squared length at most 1e-24) are
								// skipped, so tiny values do not move control vertices.
								if (vertexTweak.LengthSquared() > 1E-24)
								{
									parentVertex.Point += vertexTweak;
								}
							}
						}
						else
						{
							// Above level 0, the tweaks are stored per subdivision vertex in the
							// table that is returned, and the control mesh is left unchanged.
							builtTable.AddSSVertexTweaks(state.SSVertices, state.Tweaks);
						}
					}
					finally
					{
						if (pass.SubdividedBrep != null)
						{
							pass.SubdividedBrep.Dispose();
						}
					}
				}
			}
			return builtTable;
		}

		/// <summary>
		/// Uses the same pass loop as the offset builder, but driven by precise converge points and
		/// optional reference constraints. It runs from startSubDLevel and combines the caller's
		/// tweakTable with the tweaks built so far. Every level's tweaks, level 0 included, go into
		/// the returned table, and the control mesh is not moved. When only reference-mesh tweaks
		/// are updated, each level is also smoothed into the table.
		/// </summary>
		public static IwSubdivisionTweaker UpdateTweakTableFromStartLevel(double dDistTolerance, int startSubDLevel, int lTweakTableLevels, int lSubDLevel, bool updateOnlyRefMeshConstraintTweaker, int lMaxIterate, IwPolyBrep pControlMesh, IwSubdivisionSurfaceType subdivisionType, IwTArray<IwPolyFace> aOptSplitFaces, IwTArray<IwPolyFace> aOptComputationalFaces, IwSubdivisionTweaker tweakTable, Dictionary<IwPolyVertex, IwVector3d> preciseConvergePoints, HashSet<IIdentifiable> optReferenceConstraintParentHash = null, IwReferenceGeometryContainer optRefGeometryContainer = null, HashSet<IIdentifiable> optMeshOpenEdgeConstraintParentHash = null)
		{
			TweakTableInput input = new TweakTableInput();
			input.PreciseConvergePoints = preciseConvergePoints;
			input.MeshOpenEdgeConstraintParents = optMeshOpenEdgeConstraintParentHash;
			input.RefGeometryContainer = optRefGeometryContainer;
			input.ReferenceConstraintParents = optReferenceConstraintParentHash;
			input.UpdateOnlyRefMesh = updateOnlyRefMeshConstraintTweaker;
			HiPerfTimer timer = new HiPerfTimer();
			timer.Start();
			input.AverageEdgeLength = pControlMesh.GetAverageEdgeLength();
			input.HasPreciseInput = true;
			input.UseReferenceConstraints = false;
			// Reference constraints are used only when a container and at least one parent set are
			// given and UpdateOnlyRefMesh is true. When UpdateOnlyRefMesh is false the flag is
			// forced off, whatever sets were passed.
			if (input.RefGeometryContainer != null && (input.ReferenceConstraintParents != null || input.MeshOpenEdgeConstraintParents != null))
			{
				input.UseReferenceConstraints = true;
			}
			if (!input.UpdateOnlyRefMesh)
			{
				input.UseReferenceConstraints = false;
			}
			IwSubdivisionTweaker builtTable = new IwSubdivisionTweakerVersion2();
			input.LevelNamesToCounts = new Dictionary<string, int>();
			input.TweakNamesToPoints = new Dictionary<string, IwVector3d>();
			SymmetryDescription sym = new SymmetryDescription(IwSymmetryType.NoSymmetry);
			TableLevelState levelState = new TableLevelState();
			levelState.Context = input;
			for (levelState.Level = startSubDLevel; levelState.Level <= lTweakTableLevels; levelState.Level++)
			{
				int ii = 0;
				IwTArray<IwSubdivisionTweaker> tablesToCombine = new IwTArray<IwSubdivisionTweaker>();
				// The caller's table, when given, comes first in the list handed to
				// CombineTweakTables, ahead of the tweaks built in this call.
				if (tweakTable != null)
				{
					tablesToCombine.Add(tweakTable);
				}
				tablesToCombine.Add(builtTable);
				int level = levelState.Level;
				IwSubdivisionTweaker combinedTable = IwSubdivisionTweaker.CombineTweakTables(tablesToCombine);
				using (IwSSExec iwSSExec = SubdivideControlMeshReturnExec(level, subdivisionType, pControlMesh, false, aOptSplitFaces, aOptComputationalFaces, combinedTable))
				{
					IwSSBrep sSBrep = iwSSExec.GetSSBrep();
					LevelBrepContext levelBrep = new LevelBrepContext();
					levelBrep.LevelState = levelState;
					levelBrep.Brep = SubdivideControlMesh(level, subdivisionType, pControlMesh, sym, false);
					try
					{
						NormalsState state = new NormalsState();
						state.Outer = levelBrep;
						state.Outer.Brep.CalculateVertexNormals(false, sym);
						state.SSVertices = sSBrep.GetSSVertexArray();
						int size = state.SSVertices.Size;
						state.RestPoints = new IwTArray<IwVector3d>();
						state.Tweaks = new IwTArray<IwVector3d>();
						foreach (IwSSVertex ssVertex in state.SSVertices)
						{
							state.RestPoints.Add(ssVertex.m_point);
							state.Tweaks.Add(IwVector3d.Zero);
						}
						while (true)
						{
							ConvergenceMetrics metrics = new ConvergenceMetrics();
							metrics.Parent = state;
							metrics.DistanceSum = 0.0;
							metrics.Count = 0;
							if (ii > lMaxIterate)
							{
								break;
							}
							ii++;
							int processorCount = Environment.ProcessorCount;
							OrderablePartitioner<Tuple<int, int>> orderablePartitioner = Partitioner.Create(0, size, Math.Max(1, size / processorCount));
							Parallel.ForEach(orderablePartitioner, metrics.Parent.Handler ?? (metrics.Parent.Handler = new Action<Tuple<int, int>>(metrics.Parent.ComputeTweaks)));
							// Average edge length of the tweaked brep, measured before the drop to
							// the limit surface. It is stored for MeasureDistances on this pass.
							IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();
							sSBrep.GetSSEdges(edges);
							double edgeLengthSum = 0.0;
							foreach (IwSSEdge edge in edges)
							{
								edgeLengthSum += edge.StartPoint.DistanceBetween(edge.EndPoint);
							}
							metrics.AverageEdge = edgeLengthSum / edges.Size;
							iwSSExec.DropVerticesToLimitSurface(sSBrep, level);
							metrics.MaxDistance = -1E-12;
							Parallel.ForEach(orderablePartitioner, new Action<Tuple<int, int>>(metrics.MeasureDistances));
							double averageDistance = metrics.DistanceSum / metrics.Count;
							Console.WriteLine(MessageCatalog.StringTable.GetString(15467), levelState.Level, ii, metrics.MaxDistance, averageDistance);
							if (((levelState.Level == 0 && ii > 3) || (levelState.Level > 0 && ii > 2)) && (metrics.MaxDistance <= dDistTolerance || averageDistance * 50.0 < dDistTolerance))
							{
								break;
							}
						}
						// Each level's tweaks go into builtTable, so the next level's combined
						// table includes them.
						builtTable.AddSSVertexTweaks(state.SSVertices, state.Tweaks);
						if (input.UpdateOnlyRefMesh)
						{
							HashSet<IwSSVertex> skipVerts = new HashSet<IwSSVertex>();
							// skipVerts is empty, so no vertex is excluded from smoothing. The
							// converged flag is discarded.
							sSBrep.SmoothSSBrepIntoTweakTable(level, skipVerts, builtTable, out bool _);
						}
					}
					finally
					{
						if (levelBrep.Brep != null)
						{
							levelBrep.Brep.Dispose();
						}
					}
				}
			}
			// Shows the elapsed time for the whole build, labelled by a catalog string, and
			// restarts the timer.
			timer.ShowAndReStart(MessageCatalog.StringTable.GetString(15560));
			return builtTable;
		}

		/// <summary>
		/// Turns the relative precision into an absolute tolerance using the control mesh's
		/// bounding-box diagonal, then builds the table from level 0. For example, a diagonal of
		/// 200 and precision 0.0005 give 0.1.
		/// </summary>
		public static IwSubdivisionTweaker CreatePreciseBrepConstraintTweakTables(int tweakLevel, int subDLevel, double precision, bool updateOnlyRefMeshConstraintTweaker, IwSubdivisionTweaker existingTweaks, int MaxIterationTimes, IwPolyBrep controlMesh, IwSubdivisionSurfaceType ssType, Dictionary<IwPolyVertex, IwVector3d> preciseConvergePoints, IwTArray<IwPolyFace> optSplitFaces = null, IwTArray<IwPolyFace> optComputationalFaces = null, HashSet<IIdentifiable> optReferenceConstraintParentHash = null, IwReferenceGeometryContainer optRefGeometryContainer = null, HashSet<IIdentifiable> optMeshOpenEdgeConstraintParentHash = null)
		{
			IwPolyBrep mesh = controlMesh;
			IwExtent3d extent = default(IwExtent3d);
			mesh.CalculateBoundingBox(ref extent);
			double distTolerance = extent.DiagonalVector.Length() * precision;
			int startLevel = 0;
			return UpdateTweakTableFromStartLevel(distTolerance, startLevel, tweakLevel, subDLevel, updateOnlyRefMeshConstraintTweaker, MaxIterationTimes, mesh, ssType, optSplitFaces, optComputationalFaces, existingTweaks, preciseConvergePoints, optReferenceConstraintParentHash, optRefGeometryContainer, optMeshOpenEdgeConstraintParentHash);
		}

		/// <summary>
		/// With ignoreBrepConstraints false, maps each vertex carrying a BrepConstraintAttribute
		/// (attribute id 325) to its point projected onto that constraint. With it true, brep
		/// constraints are ignored and each reference-constrained vertex maps to its own current
		/// point.
		/// </summary>
		public static Dictionary<IwPolyVertex, IwVector3d> GetPreciseConvergePoints(IwPolyBrep controlPolygon, bool ignoreBrepConstraints)
		{
			Dictionary<IwPolyVertex, IwVector3d> result = new Dictionary<IwPolyVertex, IwVector3d>();
			IwTArray<IwPolyVertex> polyVertices = controlPolygon.GetPolyVertices();
			if (!ignoreBrepConstraints)
			{
				foreach (IwPolyVertex vertex in polyVertices)
				{
					BrepConstraintAttribute constraint = vertex.FindAttribute(325) as BrepConstraintAttribute;
					if (constraint != null)
					{
						IwVector3d projected = constraint.ProjectPoint(vertex.Point, vertex);
						result.Add(vertex, projected);
					}
				}
			}
			else
			{
				foreach (IwPolyVertex pinnedVertex in polyVertices)
				{
					if (pinnedVertex.IsConstrainedToReference)
					{
						if (result.ContainsKey(pinnedVertex))
						{
							result.Remove(pinnedVertex);
						}
						result.Add(pinnedVertex, pinnedVertex.Point);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Builds an IwSSBrep from the control mesh, restricted to the split and computational
		/// faces when given, sets default attributes, subdivides, and returns the exec still
		/// holding its brep. The caller owns the exec, and disposing it disposes the subdivided
		/// brep as well. Returns null when the brep cannot be created.
		/// </summary>
		public static IwSSExec SubdivideControlMeshReturnExec(int level, IwSubdivisionSurfaceType subdivisionType, IwPolyBrep pControlMesh, bool useLimitPoints, IwTArray<IwPolyFace> aOptSplitFaces = null, IwTArray<IwPolyFace> aOptComputationalFaces = null, IwSubdivisionTweaker tweakTable = null)
		{
			IwTArray<IwPolyFace> faces = null;
			bool hasSplitFaces = false;
			if (aOptSplitFaces != null)
			{
				hasSplitFaces = true;
			}
			// Split faces and computational faces must be given together; either one alone
			// triggers IwAssert.Fails.
			if (hasSplitFaces)
			{
				if (aOptComputationalFaces == null)
				{
					IwAssert.Fails();
				}
				// Split faces come first, then computational faces.
				faces = new IwTArray<IwPolyFace>();
				faces.Append(aOptSplitFaces);
				faces.Append(aOptComputationalFaces);
			}
			else if (aOptComputationalFaces != null)
			{
				IwAssert.Fails();
			}
			IwSSBrep ssBrep = IwSSBrep.CreateFromPolyBrep(pControlMesh, faces);
			if (ssBrep != null)
			{
				IwSSExec iwSSExec = new IwSSExec(ssBrep, subdivisionType)
				{
					m_tweakTableForSubdivision = tweakTable
				};
				IwTArray<IwSSFace> ssFaces = new IwTArray<IwSSFace>();
				ssBrep.GetSSFaces(ssFaces, false);
				// Attributes are set up against the full control mesh, even when the brep covers
				// only some of its faces.
				iwSSExec.Evaluator.SetupDefaultAttributes(ssBrep, ssFaces, pControlMesh, aOptComputationalFaces);
				iwSSExec.Subdivide(level, 1, useLimitPoints);
				return iwSSExec;
			}
			return null;
		}

		/// <summary>
		/// Subdivides with the symmetry expanded. When symmetry is on and an exploded brep exists,
		/// it removes the subdivided faces that do not come from the original half. mirrorBrep goes
		/// to the caller, who must dispose it.
		/// </summary>
		public static IwSSBrep SubdivideControlMeshRemoveMirrors(int level, IwSubdivisionSurfaceType subdivisionType, IwPolyBrep pControlMesh, SymmetryDescription sym, bool useLimitPoints, out IwPolyBrep mirrorBrep, IwTArray<IwPolyFace> aOptSplitFaces = null, IwTArray<IwPolyFace> aOptComputationalFaces = null, IwSubdivisionTweaker tweakTable = null)
		{
			IwSSBrep ssBrep = SubdivideControlMeshReturnMirrorBrep(level, subdivisionType, pControlMesh, sym, useLimitPoints, out mirrorBrep, aOptSplitFaces, aOptComputationalFaces, tweakTable);
			if (sym.SymmetryType != IwSymmetryType.NoSymmetry && mirrorBrep != null)
			{
				ssBrep.RemoveFacesNotOnOriginal(mirrorBrep);
			}
			return ssBrep;
		}

		/// <summary>
		/// Same as the mirror variant, but the exploded brep is disposed here, so only the
		/// subdivided brep comes back.
		/// </summary>
		public static IwSSBrep SubdivideControlMesh(int level, IwSubdivisionSurfaceType subdivisionType, IwPolyBrep pControlMesh, SymmetryDescription sym, bool useLimitPoints, IwTArray<IwPolyFace> aOptSplitFaces = null, IwTArray<IwPolyFace> aOptComputationalFaces = null, IwSubdivisionTweaker tweakTable = null)
		{
			IwSSBrep ssBrep = SubdivideControlMeshReturnMirrorBrep(level, subdivisionType, pControlMesh, sym, useLimitPoints, out IwPolyBrep mirrorBrep, aOptSplitFaces, aOptComputationalFaces, tweakTable);
			if (mirrorBrep != null)
			{
				mirrorBrep.Dispose();
			}
			return ssBrep;
		}

		/// <summary>
		/// Unlike SubdivideControlMeshReturnMirrorBrep, it does not explode the control mesh. sym
		/// is only stored in the exec's SymmetryDescription before subdividing.
		/// </summary>
		public static IwSSBrep SubdivideControlMeshPartialSymmetry(int level, IwSubdivisionSurfaceType subdivisionType, IwPolyBrep pControlMesh, SymmetryDescription sym, bool useLimitPoints, IwTArray<IwPolyFace> aOptSplitFaces = null, IwTArray<IwPolyFace> aOptComputationalFaces = null, IwSubdivisionTweaker tweakTable = null)
		{
			IwTArray<IwPolyFace> faces = null;
			bool hasSplitFaces = false;
			if (aOptSplitFaces != null)
			{
				hasSplitFaces = true;
			}
			if (hasSplitFaces)
			{
				if (aOptComputationalFaces == null)
				{
					IwAssert.Fails();
				}
				faces = new IwTArray<IwPolyFace>();
				faces.Append(aOptSplitFaces);
				faces.Append(aOptComputationalFaces);
			}
			else if (aOptComputationalFaces != null)
			{
				IwAssert.Fails();
			}
			IwSSBrep ssBrep = IwSSBrep.CreateFromPolyBrep(pControlMesh, faces);
			if (ssBrep != null)
			{
				IwSSExec iwSSExec = new IwSSExec(ssBrep, subdivisionType)
				{
					m_tweakTableForSubdivision = tweakTable,
					SymmetryDescription = sym
				};
				IwTArray<IwSSFace> ssFaces = new IwTArray<IwSSFace>();
				ssBrep.GetSSFaces(ssFaces, false);
				iwSSExec.Evaluator.SetupDefaultAttributes(ssBrep, ssFaces, pControlMesh, aOptComputationalFaces);
				iwSSExec.Subdivide(level, 1, useLimitPoints);
				IwSSBrep result = iwSSExec.GetSSBrep();
				// Detaches the result before Dispose so it is not disposed together with the exec.
				iwSSExec.ClearSSBreps();
				iwSSExec.m_tweakTableForSubdivision = null;
				iwSSExec.Dispose();
				return result;
			}
			return null;
		}

		/// <summary>
		/// The same with an optional progress tracker, which is told the subdivision task and
		/// stepped to its end.
		/// </summary>
		public static IwSSBrep SubdivideControlMeshReturnMirrorBrep(IwProgressTracker optTracker, int level, IwSubdivisionSurfaceType subdivisionType, IwPolyBrep pControlMesh, SymmetryDescription sym, bool useLimitPoints, out IwPolyBrep mirroredBrep, IwTArray<IwPolyFace> aOptSplitFaces = null, IwTArray<IwPolyFace> aOptComputationalFaces = null, IwSubdivisionTweaker tweakTable = null, bool setMirroredFlags = false)
		{
			optTracker?.SetCurrentTask("Subdivide", 0.0, 100.0);
			IwSSBrep result = SubdivideControlMeshReturnMirrorBrep(level, subdivisionType, pControlMesh, sym, useLimitPoints, out mirroredBrep, aOptSplitFaces, aOptComputationalFaces, tweakTable, setMirroredFlags);
			optTracker?.ItterateToTaskEnd();
			return result;
		}

		/// <summary>
		/// setMirroredFlags sets the mirrored flags of the exploded copy (ExplodeSymmetry) before
		/// the symmetry is expanded; by default they are left as they are.
		/// </summary>
		public static IwSSBrep SubdivideControlMeshReturnMirrorBrep(int level, IwSubdivisionSurfaceType subdivisionType, IwPolyBrep pControlMesh, SymmetryDescription sym, bool useLimitPoints, out IwPolyBrep mirroredBrep, IwTArray<IwPolyFace> aOptSplitFaces = null, IwTArray<IwPolyFace> aOptComputationalFaces = null, IwSubdivisionTweaker tweakTable = null, bool setMirroredFlags = false)
		{
			// Stays null when there is no symmetry. With symmetry it is assigned in the finally
			// block, so the caller receives the exploded copy even if ExplodeSymmetry or
			// CreateFromPolyBrep throws.
			mirroredBrep = null;
			IwTArray<IwPolyFace> faces = null;
			bool hasSplitFaces = false;
			if (aOptSplitFaces != null)
			{
				hasSplitFaces = true;
			}
			if (hasSplitFaces)
			{
				if (aOptComputationalFaces == null)
				{
					IwAssert.Fails();
				}
				faces = new IwTArray<IwPolyFace>();
				faces.Append(aOptSplitFaces);
				faces.Append(aOptComputationalFaces);
			}
			else if (aOptComputationalFaces != null)
			{
				IwAssert.Fails();
			}
			IwSSBrep ssBrep = null;
			if (sym.SymmetryType == IwSymmetryType.NoSymmetry)
			{
				ssBrep = IwSSBrep.CreateFromPolyBrep(pControlMesh, faces);
			}
			else
			{
				IwPolyBrep explodedBrep = null;
				try
				{
					// With split faces, only the split and computational faces are copied into a
					// new brep. Otherwise the whole control mesh is copied by stream, so
					// pControlMesh is never exploded in place.
					if (aOptSplitFaces != null)
					{
						explodedBrep = new IwPolyBrep(pControlMesh.Tolerance);
						explodedBrep.CopyFacesFrom(pControlMesh, faces, true, true, null, null, false, false);
					}
					else
					{
						explodedBrep = pControlMesh.CopyWithStream();
					}
					IwSubdivisionTweaker.ExplodeSymmetry(explodedBrep, sym, null, tweakTable, setMirroredFlags);
					// Passes a null face list because the exploded copy already holds only the
					// wanted faces.
					ssBrep = IwSSBrep.CreateFromPolyBrep(explodedBrep, null);
				}
				finally
				{
					mirroredBrep = explodedBrep;
				}
			}
			if (ssBrep != null)
			{
				IwSSExec iwSSExec = new IwSSExec(ssBrep, subdivisionType)
				{
					m_tweakTableForSubdivision = tweakTable,
					SymmetryDescription = sym
				};
				IwTArray<IwSSFace> ssFaces = new IwTArray<IwSSFace>();
				ssBrep.GetSSFaces(ssFaces, false);
				// Default attributes come from pControlMesh, not from the exploded copy.
				iwSSExec.Evaluator.SetupDefaultAttributes(ssBrep, ssFaces, pControlMesh, aOptComputationalFaces);
				iwSSExec.Subdivide(level, 1, useLimitPoints);
				IwSSBrep result = iwSSExec.GetSSBrep();
				iwSSExec.ClearSSBreps();
				iwSSExec.m_tweakTableForSubdivision = null;
				iwSSExec.Dispose();
				return result;
			}
			return null;
		}

		/// <summary>
		/// Derives material IDs for control faces from the subdivided surface. It resets every ID
		/// to 0, subdivides at least one level with refMeshTweak, applies curvature blends and,
		/// when asked, smooths into the table. A parallel pass gives each subdivided vertex a
		/// material index, which raises the IDs of the control faces it came from. The IDs are then
		/// spread around triangles and pentagons, grown outward, used to promote faces surrounded
		/// by a higher ID, and finally grouped into 3- and 5-sided regions.
		/// </summary>
		public static void SetupMaterialIDAndRemoveTweaks(IwPolyBrep controlMesh, IwSubdivisionTweaker refMeshTweak, IwSubdivisionSurfaceType subdivSurfaceType, int subdivisionLevels, bool autoSmooth, bool curvatureGrouping)
		{
			MaterialSetupState setup = new MaterialSetupState();
			setup.SubdivisionLevels = subdivisionLevels;
			setup.CurvatureGrouping = curvatureGrouping;
			IwTArray<IwPolyFace> polyFaces = controlMesh.GetPolyFaces();
			foreach (IwPolyFace face in polyFaces)
			{
				face.MaterialID = 0;
			}
			// At least one level is subdivided; for example, 0 requested levels becomes 1. The
			// smoothing below still uses the raw SubdivisionLevels.
			setup.Levels = Math.Max(1, setup.SubdivisionLevels);
			SymmetryDescription sym = new SymmetryDescription(IwSymmetryType.NoSymmetry);
			setup.Brep = SubdivideControlMesh(setup.Levels, subdivSurfaceType, controlMesh, sym, false, null, null, refMeshTweak);
			bool preciseConversion = true;
			// With preciseConversion true, the blend step leaves constrained vertices at their
			// positions instead of snapping them to their projections.
			ApplyCurvatureBlendsToSubD(setup.Brep, preciseConversion);
			setup.SkipVerts = new HashSet<IwSSVertex>();
			if (autoSmooth)
			{
				// Up to 10 smoothing rounds into refMeshTweak, stopping early once a round reports
				// convergence.
				for (int i = 0; i < 10; i++)
				{
					setup.Brep.SmoothSSBrepIntoTweakTable(setup.SubdivisionLevels, setup.SkipVerts, refMeshTweak, out bool converged);
					if (converged)
					{
						break;
					}
				}
			}
			if (setup.Levels > 0)
			{
				MaterialAssignState assign = new MaterialAssignState();
				assign.Context = setup;
				assign.Context.Brep.CalculateVertexNormals(true, sym);
				IwTArray<IwSSVertex> sSVertexArray = assign.Context.Brep.GetSSVertexArray();
				int size = sSVertexArray.Size;
				assign.SSVertices = sSVertexArray.DataArray;
				assign.Weights = new IwTArray<double>();
				assign.Weights.SetSize(size);
				assign.MaterialIndices = new IwTArray<int>();
				assign.MaterialIndices.SetSize(size);
				Parallel.For(0, size, new Action<int>(assign.ComputeMaterialIndex));
				IwTArray<IwPolyFace> vertexFaces = new IwTArray<IwPolyFace>();
				for (int r = 0; r < size; r++)
				{
					IwSSVertex ssVertex = assign.SSVertices[r];
					IwPolyFace parentFace = ssVertex.ControlMeshParent as IwPolyFace;
					IwPolyEdge parentEdge = ssVertex.ControlMeshParent as IwPolyEdge;
					IwPolyVertex parentVertex = ssVertex.ControlMeshParent as IwPolyVertex;
					int materialIndex = assign.MaterialIndices[r];
					// An index below 1 leaves the faces unchanged.
					if (materialIndex < 1)
					{
						continue;
					}
					// A face-born vertex raises its face, an edge-born vertex raises the faces on
					// both sides of the edge, and a vertex-born one raises every face around it.
					// Math.Max means IDs only ever go up.
					if (parentFace != null)
					{
						parentFace.MaterialID = Math.Max(materialIndex, parentFace.MaterialID);
					}
					else if (parentEdge != null)
					{
						parentEdge.PolyFace.MaterialID = Math.Max(materialIndex, parentEdge.PolyFace.MaterialID);
						if (parentEdge.Radial != null && parentEdge.Radial.PolyFace != null)
						{
							parentEdge.Radial.PolyFace.MaterialID = Math.Max(materialIndex, parentEdge.Radial.PolyFace.MaterialID);
						}
					}
					else if (parentVertex != null)
					{
						parentVertex.GetPolyFaces(vertexFaces);
						foreach (IwPolyFace vertexFace in vertexFaces)
						{
							vertexFace.MaterialID = Math.Max(materialIndex, vertexFace.MaterialID);
						}
					}
				}
				IwTArray<IwPolyFace> adjacentFaces = new IwTArray<IwPolyFace>();
				// A triangle shares its highest ID with all adjacent faces. A pentagon shares it
				// only with the faces across its T-vertex edge and that edge's clockwise
				// neighbour. The face and those neighbours all end up with the maximum.
				foreach (IwPolyFace face2 in polyFaces)
				{
					int materialID = face2.MaterialID;
					int edgeCount = face2.GetNumberOfPolyEdges();
					if (edgeCount != 3 && edgeCount != 5)
					{
						continue;
					}
					if (edgeCount == 3)
					{
						face2.GetAdjacentPolyFaces(true, 0.0, adjacentFaces, null);
					}
					if (edgeCount == 5)
					{
						adjacentFaces.ReSet();
						IwPolyEdge tVertexEdge = ExtensionMethodsForSubDModeling.FindTVertexEdgeOfFace(face2);
						if (tVertexEdge != null)
						{
							if (tVertexEdge.Radial != null && tVertexEdge.Radial.PolyFace != null)
							{
								adjacentFaces.Add(tVertexEdge.Radial.PolyFace);
							}
							if (tVertexEdge.CWPolyEdge.Radial != null && tVertexEdge.CWPolyEdge.Radial.PolyFace != null)
							{
								adjacentFaces.Add(tVertexEdge.CWPolyEdge.Radial.PolyFace);
							}
						}
					}
					foreach (IwPolyFace adjacentFace in adjacentFaces)
					{
						materialID = Math.Max(materialID, adjacentFace.MaterialID);
					}
					face2.MaterialID = materialID;
					foreach (IwPolyFace adjacentFace2 in adjacentFaces)
					{
						adjacentFace2.MaterialID = materialID;
					}
				}
				// Tweaks are removed by material ID only for non-Pixar surface types with
				// curvature grouping on.
				if (refMeshTweak != null && subdivSurfaceType != IwSubdivisionSurfaceType.PixarCatmulClark && assign.Context.CurvatureGrouping)
				{
					refMeshTweak.RemoveTweaksUsingMaterialID(controlMesh);
				}
				// For each level from 1 to 4, faces next to a face at exactly that level and below
				// it are collected first and raised after the scan. So each level grows by one
				// ring of faces, not by a flood fill.
				for (int level = 1; level < 5; level++)
				{
					HashSet<IwPolyFace> facesToRaise = new HashSet<IwPolyFace>();
					foreach (IwPolyFace face3 in controlMesh.GetPolyFaces())
					{
						if (face3.MaterialID != level)
						{
							continue;
						}
						face3.GetAdjacentPolyFaces(true, 0.0, adjacentFaces, null);
						foreach (IwPolyFace adjacentFace3 in adjacentFaces)
						{
							if (adjacentFace3.MaterialID < level)
							{
								facesToRaise.Add(adjacentFace3);
							}
						}
					}
					foreach (IwPolyFace faceToRaise in facesToRaise)
					{
						faceToRaise.MaterialID = level;
					}
				}
				// Repeats the triangle and pentagon spreading, because the ring growth may have
				// raised their neighbours.
				foreach (IwPolyFace face4 in polyFaces)
				{
					int materialID2 = face4.MaterialID;
					int edgeCount2 = face4.GetNumberOfPolyEdges();
					if (edgeCount2 != 5 && edgeCount2 != 3)
					{
						continue;
					}
					if (edgeCount2 == 3)
					{
						face4.GetAdjacentPolyFaces(true, 0.0, adjacentFaces, null);
						foreach (IwPolyFace adjacentFace4 in adjacentFaces)
						{
							materialID2 = Math.Max(materialID2, adjacentFace4.MaterialID);
						}
					}
					if (edgeCount2 == 5)
					{
						adjacentFaces.ReSet();
						IwPolyEdge tVertexEdge2 = ExtensionMethodsForSubDModeling.FindTVertexEdgeOfFace(face4);
						if (tVertexEdge2 != null)
						{
							if (tVertexEdge2.Radial != null && tVertexEdge2.Radial.PolyFace != null)
							{
								adjacentFaces.Add(tVertexEdge2.Radial.PolyFace);
							}
							if (tVertexEdge2.CWPolyEdge.Radial != null && tVertexEdge2.CWPolyEdge.Radial.PolyFace != null)
							{
								adjacentFaces.Add(tVertexEdge2.CWPolyEdge.Radial.PolyFace);
							}
						}
					}
					foreach (IwPolyFace adjacentFace5 in adjacentFaces)
					{
						materialID2 = Math.Max(materialID2, adjacentFace5.MaterialID);
					}
					face4.MaterialID = materialID2;
					foreach (IwPolyFace adjacentFace6 in adjacentFaces)
					{
						adjacentFace6.MaterialID = materialID2;
					}
				}
				// Repeats until a full sweep changes nothing. A triangle or quad takes a higher
				// neighbour ID when at least edgeCount − 1 neighbours share the first higher ID
				// found. For example, a quad at 1 with neighbours at 2, 2, 2 and 0 becomes 2. IDs
				// only rise to values already present, so the loop ends.
				bool done = false;
				while (!done)
				{
					done = true;
					foreach (IwPolyFace face5 in polyFaces)
					{
						int materialID3 = face5.MaterialID;
						int higherID = 0;
						int edgeCount3 = face5.GetNumberOfPolyEdges();
						if (edgeCount3 != 4 && edgeCount3 != 3)
						{
							continue;
						}
						face5.GetAdjacentPolyFaces(false, 0.0, adjacentFaces, null);
						int matchCount = 0;
						foreach (IwPolyFace adjacentFace7 in adjacentFaces)
						{
							if (adjacentFace7.MaterialID > materialID3)
							{
								if (higherID != 0)
								{
									if (adjacentFace7.MaterialID == higherID)
									{
										matchCount++;
									}
								}
								else
								{
									higherID = adjacentFace7.MaterialID;
									matchCount++;
								}
							}
						}
						if (matchCount >= edgeCount3 - 1)
						{
							face5.MaterialID = higherID;
							done = false;
						}
					}
				}
			}
			SetupMaterialIDFor3And5SidedPolygons(controlMesh);
			// Forces a full garbage collection before returning.
			GC.Collect();
		}

		/// <summary>
		/// Encodes groups in material IDs and keeps the level in the last two digits. A triangle
		/// surrounded by ungrouped quads with valence-4 outer vertices gets an offset of 10,000,000
		/// plus 100 per group. The offset is added to its own ID, and the new ID is added to each
		/// neighbour's. A qualifying pentagon gets an offset of 10,000 plus 100 per group, and the
		/// faces around its T-vertex take its new ID. Each group's level is then raised along
		/// strips of quads.
		/// </summary>
		public static void SetupMaterialIDFor3And5SidedPolygons(IwPolyBrep controlMesh)
		{
			IwTArray<IwPolyFace> polyFaces = controlMesh.GetPolyFaces();
			IwTArray<IwPolyFace> adjacentFaces = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyVertex> faceVertices = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyVertex> triangleVertices = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> groupEdges = new IwTArray<IwPolyEdge>();
			int pentagonGroupID = 10000;
			int triangleGroupID = 10000000;
			foreach (IwPolyFace face in polyFaces)
			{
				int edgeCount = face.GetNumberOfPolyEdges();
				if (edgeCount == 3)
				{
					face.GetAdjacentPolyFaces(true, 0.0, adjacentFaces, null);
					face.GetPolyVertices(triangleVertices);
					bool isRegular = true;
					foreach (IwPolyFace adjacentFace in adjacentFaces)
					{
						if (adjacentFace.GetNumberOfPolyEdges() != 4)
						{
							isRegular = false;
							break;
						}
						// A neighbour whose ID is already above 1000 has been grouped, so the
						// triangle is not grouped again.
						if (adjacentFace.MaterialID > 1000)
						{
							isRegular = false;
						}
					}
					foreach (IwPolyFace adjacentFace2 in adjacentFaces)
					{
						adjacentFace2.GetPolyVertices(faceVertices);
						foreach (IwPolyVertex faceVertex in faceVertices)
						{
							// Vertices of the neighbouring quads that are not on the triangle must
							// have valence 4.
							if (!triangleVertices.DoesContainElement(faceVertex) && faceVertex.ComputeValence() != 4)
							{
								isRegular = false;
								break;
							}
						}
					}
					if (isRegular)
					{
						triangleGroupID += 100;
						// Example: the first triangle group with ID 2 becomes 10,000,100 + 2 =
						// 10,000,102, and a neighbour at 1 becomes 1 + 10,000,102.
						face.MaterialID += triangleGroupID;
						foreach (IwPolyFace adjacentFace3 in adjacentFaces)
						{
							adjacentFace3.MaterialID += face.MaterialID;
						}
					}
				}
				else
				{
					if (edgeCount != 5)
					{
						continue;
					}
					face.GetPolyEdges(faceEdges);
					int valence3Count = 0;
					IwPolyEdge tEdge = null;
					bool hasLamina = false;
					foreach (IwPolyEdge edge in faceEdges)
					{
						if (edge.IsLamina())
						{
							hasLamina = true;
						}
						IwPolyVertex startVertex = edge.StartVertex;
						if (startVertex.IsLaminaVertex())
						{
							hasLamina = true;
						}
						// Among valence-3 vertices, tEdge is the edge that starts at the one with
						// the largest positive counter-clockwise angle.
						int valence = startVertex.ComputeValence();
						if (valence == 3)
						{
							valence3Count++;
							if (valence3Count == 1)
							{
								tEdge = edge;
							}
							else
							{
								double angle = tEdge.CalculatePositiveCCWAngleDeg();
								if (edge.CalculatePositiveCCWAngleDeg() > angle)
								{
									tEdge = edge;
								}
							}
						}
					}
					bool isGroup = false;
					// Grouping needs a valence-3 corner, no lamina edge or vertex, and only quads
					// (apart from the pentagon) around that corner. adjacentFaces then holds those
					// faces, which receive the group ID below.
					if (valence3Count > 0 && !hasLamina)
					{
						isGroup = true;
						tEdge.StartVertex.GetPolyFaces(adjacentFaces);
						foreach (IwPolyFace adjacentFace4 in adjacentFaces)
						{
							if (adjacentFace4 != face && adjacentFace4.GetNumberOfPolyEdges() != 4)
							{
								isGroup = false;
							}
						}
					}
					if (isGroup && tEdge != null)
					{
						// Any crease around the T-junction cancels the group. The exception is a
						// crease on nextEdge, which is accepted when acrossEdge is creased too,
						// and that pairing also skips the remaining checks.
						if (ExtensionMethodsForSubDModeling.IsSubDCrease(tEdge, out double sharpness) || ExtensionMethodsForSubDModeling.IsSubDCrease(tEdge.CWPolyEdge, out sharpness))
						{
							isGroup = false;
						}
						IwPolyEdge oppositeEdge = tEdge.Radial.CCWPolyEdge;
						if (ExtensionMethodsForSubDModeling.IsSubDCrease(oppositeEdge, out sharpness))
						{
							isGroup = false;
						}
						IwPolyEdge nextEdge = oppositeEdge.CCWPolyEdge;
						IwPolyEdge acrossEdge = oppositeEdge.Radial.CWPolyEdge;
						if (ExtensionMethodsForSubDModeling.IsSubDCrease(nextEdge, out sharpness))
						{
							if (!ExtensionMethodsForSubDModeling.IsSubDCrease(acrossEdge, out sharpness))
							{
								isGroup = false;
							}
						}
						else if (ExtensionMethodsForSubDModeling.IsSubDCrease(acrossEdge, out sharpness))
						{
							isGroup = false;
						}
						else if (ExtensionMethodsForSubDModeling.IsSubDCrease(nextEdge.CCWPolyEdge, out sharpness))
						{
							isGroup = false;
						}
						else if (ExtensionMethodsForSubDModeling.IsSubDCrease(acrossEdge.CWPolyEdge, out sharpness))
						{
							isGroup = false;
						}
						else if (ExtensionMethodsForSubDModeling.IsSubDCrease(tEdge.CCWPolyEdge, out sharpness))
						{
							isGroup = false;
						}
						else if (ExtensionMethodsForSubDModeling.IsSubDCrease(tEdge.CWPolyEdge.CWPolyEdge, out sharpness))
						{
							isGroup = false;
						}
						if (isGroup)
						{
							// The far end of the opposite edge must have valence 4, or valence 3
							// when it is a lamina vertex.
							IwPolyVertex endVertex = oppositeEdge.EndVertex;
							int endValence = endVertex.ComputeValence();
							if (!endVertex.IsLaminaVertex())
							{
								if (endValence != 4)
								{
									isGroup = false;
								}
							}
							else if (endValence != 3)
							{
								isGroup = false;
							}
						}
					}
					if (isGroup)
					{
						groupEdges.Add(tEdge);
						pentagonGroupID += 100;
						// Example: the first pentagon group with ID 3 becomes 10,100 + 3 = 10,103,
						// and 10,103 % 100 still gives level 3.
						face.MaterialID += pentagonGroupID;
						foreach (IwPolyFace adjacentFace5 in adjacentFaces)
						{
							adjacentFace5.MaterialID = face.MaterialID;
						}
					}
				}
			}
			IwTArray<IwPolyFace> groupFaces = new IwTArray<IwPolyFace>();
			// For each grouped pentagon, walks strips off three sides of the group and collects
			// the highest level (ID % 100) among the faces that join. If that changes the level,
			// the whole connected group is relabelled with the same group digits and the new
			// level. For example, 10,103 with a strip face at level 4 gives 10,104.
			foreach (IwPolyEdge groupEdge in groupEdges)
			{
				IwPolyFace polyFace = groupEdge.PolyFace;
				int maxLevel = polyFace.MaterialID % 100;
				IwPolyEdge farEdge = groupEdge.CCWPolyEdge.CCWPolyEdge;
				ExpandSideOfMaterialGroup(farEdge, ref maxLevel);
				if (groupEdge.Radial != null)
				{
					ExpandSideOfMaterialGroup(groupEdge.Radial.CWPolyEdge, ref maxLevel);
				}
				// When the face across the far edge already belongs to this group, the walk steps
				// across it before expanding the last side.
				if (farEdge.Radial != null && farEdge.Radial.PolyFace != null && farEdge.Radial.PolyFace.MaterialID == polyFace.MaterialID)
				{
					farEdge = farEdge.Radial.CCWPolyEdge.CCWPolyEdge;
				}
				ExpandSideOfMaterialGroup(farEdge.CCWPolyEdge, ref maxLevel);
				int newMaterialID = polyFace.MaterialID / 100 * 100 + maxLevel;
				if (newMaterialID != polyFace.MaterialID)
				{
					GetAdjacentFacesOfSameMaterialID(polyFace, groupFaces);
					foreach (IwPolyFace groupFace in groupFaces)
					{
						groupFace.MaterialID = newMaterialID;
					}
				}
			}
		}

		/// <summary>
		/// Depth-first flood fill through GetAdjacentPolyFaces, starting at faceInGroup, that
		/// collects every connected face with the same ID, the start face included.
		/// DoesContainElement on the output keeps each face once, at linear cost per check.
		/// </summary>
		public static void GetAdjacentFacesOfSameMaterialID(IwPolyFace faceInGroup, IwTArray<IwPolyFace> adjFaces)
		{
			adjFaces.ReSet();
			IwTArray<IwPolyFace> pending = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyFace> neighbours = new IwTArray<IwPolyFace>();
			pending.Add(faceInGroup);
			adjFaces.Add(faceInGroup);
			while (pending.Size > 0)
			{
				IwPolyFace current = pending.LastElement;
				pending.RemoveLast();
				current.GetAdjacentPolyFaces(true, 0.0, neighbours, null);
				foreach (IwPolyFace neighbour in neighbours)
				{
					if (neighbour.MaterialID == faceInGroup.MaterialID && !adjFaces.DoesContainElement(neighbour))
					{
						pending.Add(neighbour);
						adjFaces.Add(neighbour);
					}
				}
			}
		}

		/// <summary>
		/// Walks a strip of quads away from a group's edge. Each step crosses to the radial quad,
		/// records its opposite edge, and moves on while the next face still has the start face's
		/// ID. The strip is accepted only if no step met a crease, a vertex not of valence 4, an
		/// open edge, a non-quad, a face with ID above 100, or a lamina opposite edge. Accepted
		/// faces take the group's ID, and maxLevel rises to their highest level. A lamina vertex on
		/// the walking edge returns with no change.
		/// </summary>
		public static void ExpandSideOfMaterialGroup(IwPolyEdge startEdgeInGroup, ref int maxLevel)
		{
			IwTArray<IwPolyEdge> sideEdges = new IwTArray<IwPolyEdge>();
			IwPolyEdge edge = startEdgeInGroup;
			bool canExpand = true;
			while (edge != null)
			{
				if (edge.StartVertex.IsLaminaVertex() || edge.EndVertex.IsLaminaVertex())
				{
					return;
				}
				if (ExtensionMethodsForSubDModeling.IsSubDCrease(edge, out double _))
				{
					canExpand = false;
					break;
				}
				if (edge.StartVertex.ComputeValence() != 4 || edge.EndVertex.ComputeValence() != 4)
				{
					canExpand = false;
					break;
				}
				if (edge.Radial == null || edge.Radial.PolyFace == null)
				{
					canExpand = false;
					break;
				}
				IwPolyFace radialFace = edge.Radial.PolyFace;
				if (radialFace.GetNumberOfPolyEdges() != 4 || radialFace.MaterialID > 100)
				{
					canExpand = false;
					break;
				}
				IwPolyEdge oppositeEdge = edge.Radial.CCWPolyEdge.CCWPolyEdge;
				if (oppositeEdge.StartVertex.IsLaminaVertex() || oppositeEdge.EndVertex.IsLaminaVertex())
				{
					canExpand = false;
					break;
				}
				// Meeting an opposite edge a second time means the walk has looped. It asserts and
				// rejects the strip.
				if (sideEdges.DoesContainElement(oppositeEdge))
				{
					IwAssert.Message(MessageCatalog.StringTable.GetString(15621));
					canExpand = false;
					break;
				}
				sideEdges.Add(oppositeEdge);
				// An open or non-manifold side ends the walk, but the edges collected so far are
				// still checked and may be accepted.
				if (edge.CCWPolyEdge.Radial == null)
				{
					break;
				}
				if (!edge.CCWPolyEdge.IsManifold())
				{
					break;
				}
				IwPolyEdge nextEdge = edge.CCWPolyEdge.Radial.CCWPolyEdge;
				if (nextEdge.PolyFace.MaterialID != startEdgeInGroup.PolyFace.MaterialID)
				{
					break;
				}
				edge = nextEdge;
			}
			// From index 1 on, each opposite edge's start vertex must have valence 4; the first
			// opposite edge is exempt.
			for (int i = 1; i < sideEdges.Size; i++)
			{
				if (sideEdges[i].StartVertex.ComputeValence() != 4)
				{
					canExpand = false;
				}
			}
			if (canExpand)
			{
				foreach (IwPolyEdge sideEdge in sideEdges)
				{
					maxLevel = Math.Max(maxLevel, sideEdge.PolyFace.MaterialID % 100);
					sideEdge.PolyFace.MaterialID = startEdgeInGroup.PolyFace.MaterialID;
				}
			}
		}

		/// <summary>
		/// Subdivides through a temporary exec that starts from ssBrep. ClearSSBreps runs before
		/// Dispose, so neither the caller's brep nor the finer brep is disposed, and the finer brep
		/// is not returned.
		/// </summary>
		public static void SubdivideSSBrep(IwSSBrep ssBrep, int level, IwSubdivisionSurfaceType subdivisionType, bool useLimitPoints, IwTArray<IwPolyFace> aOptSplitFaces = null, IwTArray<IwPolyFace> aOptComputationalFaces = null, IwSubdivisionTweaker tweakTable = null)
		{
			IwSSExec iwSSExec = new IwSSExec(ssBrep, subdivisionType)
			{
				m_tweakTableForSubdivision = tweakTable
			};
			iwSSExec.Subdivide(level, 1, useLimitPoints);
			iwSSExec.ClearSSBreps();
			iwSSExec.m_tweakTableForSubdivision = null;
			iwSSExec.Dispose();
		}

		/// <summary>
		/// Looks for subdivision vertices whose control parent, a vertex or edge rather than a
		/// face, has a BrepConstraintAttribute with CurveEdgeID ≤ 0 and an effective type of
		/// MakeTangentG2; a tangency override wins when present. From each such vertex it traces
		/// chains of edges that share one control parent, backward and forward, and pairs every
		/// chain longer than one edge with the constraint. It then blends all chains in parallel.
		/// </summary>
		public static void ApplyCurvatureBlendsToSubD(IwSSBrep ssBrep, bool preciseConversion)
		{
			CurvatureBlendState state = new CurvatureBlendState();
			state.Constraints = new IwTArray<BrepConstraintAttribute>();
			state.EdgeChains = new IwTArray<IwTArray<IwSSEdge>>();
			IwTArray<IwSSEdge> forwardEdges = new IwTArray<IwSSEdge>();
			IwTArray<IwSSEdge> backEdges = new IwTArray<IwSSEdge>();
			IwTArray<IwSSVertex> sSVertexArray = ssBrep.GetSSVertexArray();
			IwSSVertex[] dataArray = sSVertexArray.DataArray;
			int size = sSVertexArray.Size;
			IwTArray<IwSSEdge> startingEdges = new IwTArray<IwSSEdge>();
			for (int i = 0; i < size; i++)
			{
				IwSSVertex vertex = dataArray[i];
				if (vertex.ControlMeshParent is IwPolyFace)
				{
					continue;
				}
				IwAObject parent = vertex.ControlMeshParent as IwAObject;
				BrepConstraintAttribute constraint = parent.FindAttribute(325) as BrepConstraintAttribute;
				if (constraint == null || constraint.CurveEdgeID > 0)
				{
					continue;
				}
				BrepTangencyOverrideAttribute tangencyOverride = parent.FindAttribute(329) as BrepTangencyOverrideAttribute;
				OneOffConstraintType constraintType = constraint.TypeOfOneOffConstraint;
				if (tangencyOverride != null)
				{
					constraintType = tangencyOverride.TypeOfOneOffConstraint;
				}
				if (constraintType != OneOffConstraintType.MakeTangentG2)
				{
					continue;
				}
				IwVector3d projected = constraint.ProjectPoint(vertex.m_point, parent);
				// Without precise conversion, the vertex is snapped to its projection; with it,
				// the vertex keeps its position.
				if (!preciseConversion)
				{
					vertex.m_point = projected;
				}
				vertex.GetEdgesStartingHere(startingEdges);
				foreach (IwSSEdge edge in startingEdges)
				{
					IwAObject edgeParent = edge.ControlMeshParent as IwAObject;
					backEdges.ReSet();
					// Traces backward only when the previous edge has no mate and its control
					// parent carries no brep constraint.
					if (edge.CWE.Mate == null && !((edge.CWE.ControlMeshParent as IwAObject).FindAttribute(325) is BrepConstraintAttribute))
					{
						TraceBackWithSameParent(edge.CWE, backEdges);
					}
					if (backEdges.Size > 1)
					{
						IwAObject backParent = backEdges[0].ControlMeshParent as IwAObject;
						OneOffConstraintType backType = OneOffConstraintType.Nothing;
						if (backParent != null)
						{
							BrepTangencyOverrideAttribute backOverride = backParent.FindAttribute(329) as BrepTangencyOverrideAttribute;
							if (backOverride != null)
							{
								backType = backOverride.TypeOfOneOffConstraint;
							}
							if ((constraintType == OneOffConstraintType.MakeTangentG2 || backType == OneOffConstraintType.MakeTangentG2) && !(backParent.FindAttribute(325) is BrepConstraintAttribute))
							{
								// Chains are copied because backEdges and forwardEdges are reused
								// by the next edge and vertex.
								state.EdgeChains.Add(new IwTArray<IwSSEdge>(backEdges));
								state.Constraints.Add(constraint);
							}
						}
					}
					if (!(edgeParent.FindAttribute(325) is BrepConstraintAttribute))
					{
						BrepTangencyOverrideAttribute edgeOverride = edgeParent.FindAttribute(329) as BrepTangencyOverrideAttribute;
						OneOffConstraintType edgeType = OneOffConstraintType.Nothing;
						if (edgeOverride != null)
						{
							edgeType = edgeOverride.TypeOfOneOffConstraint;
						}
						TraceForwardWithSameParent(edge, forwardEdges);
						if ((constraintType == OneOffConstraintType.MakeTangentG2 || edgeType == OneOffConstraintType.MakeTangentG2) && forwardEdges.Size > 1)
						{
							state.EdgeChains.Add(new IwTArray<IwSSEdge>(forwardEdges));
							state.Constraints.Add(constraint);
						}
					}
				}
			}
			if (state.EdgeChains.Size > 0)
			{
				int processorCount = Environment.ProcessorCount;
				// Chains are split into ranges of about EdgeChains.Size / processorCount, at least
				// 1, and BlendEdgeChains handles each range.
				Parallel.ForEach(Partitioner.Create(0, state.EdgeChains.Size, Math.Max(1, state.EdgeChains.Size / processorCount)), new Action<Tuple<int, int>>(state.BlendEdgeChains));
			}
		}

		/// <summary>
		/// Applies any tweak table to the current brep's vertices in parallel. Then, for each
		/// level, it sets the level, prepares the evaluator, splits the topology into a new brep,
		/// completes the evaluator setup, smooths smoothingsPerLevel times, adjusts vertices and
		/// makes the new brep current. The previous brep is not disposed here. With maxLevels 0,
		/// only the pre-split setup runs at the current level.
		/// </summary>
		public void Subdivide(int maxLevels, int smoothingsPerLevel, bool adaptiveSubdivision = false)
		{
			if (m_tweakTableForSubdivision != null && m_tweakTableForSubdivision.Count > 0)
			{
				SmoothingContext context = new SmoothingContext();
				context.Exec = this;
				IwTArray<IwSSVertex> sSVertexArray = m_sSSBrep.GetSSVertexArray();
				context.SSVertices = sSVertexArray.DataArray;
				int size = sSVertexArray.Size;
				if (size > 0)
				{
					Parallel.ForEach(Partitioner.Create(0, size, Math.Max(1, size / Environment.ProcessorCount)), new Action<Tuple<int, int>>(context.ApplyTweaks));
				}
			}
			// No split at zero levels. The tweaks above have still been applied, and the evaluator
			// is prepared at the level already stored.
			if (maxLevels == 0)
			{
				Evaluator.SetupForSmoothingBeforeSplit(m_sSSBrep, m_currentSubdivisionLevel, false);
				return;
			}
			for (int i = 0; i < maxLevels; i++)
			{
				SplitEdgeState splitState = new SplitEdgeState();
				IwSSBrep currentBrep = m_sSSBrep;
				m_currentSubdivisionLevel = i + 1;
				Evaluator.SetupForSmoothingBeforeSplit(currentBrep, m_currentSubdivisionLevel, false);
				IwSSBrep iwSSBrep = currentBrep.SplitTopology(m_currentSubdivisionLevel, SubdivisionType);
				// The after-split setup is given the coarse brep, while smoothing and adjustment
				// below work on the newly split iwSSBrep.
				Evaluator.SetupForSmoothingAfterSplit(currentBrep, m_currentSubdivisionLevel, false);
				for (int j = 0; j < smoothingsPerLevel; j++)
				{
					SmoothVertices(iwSSBrep, m_currentSubdivisionLevel);
				}
				splitState.EdgeList = new IwTArray<IwSSEdge>();
				// A fixed 64-slot edge buffer, shared through one state object for the whole
				// level.
				splitState.Edges = new IwSSEdge[64];
				IwTArray<IwSSVertex> sSVertexArray2 = iwSSBrep.GetSSVertexArray();
				splitState.SSVertices = sSVertexArray2.DataArray;
				int size2 = sSVertexArray2.Size;
				// With threadCount 1 the range size equals the vertex count, so AdjustVertices
				// runs over all vertices as one range and the shared Edges buffer is never used by
				// two workers at once.
				int threadCount = 1;
				Parallel.ForEach(Partitioner.Create(0, size2, Math.Max(1, size2 / threadCount)), new Action<Tuple<int, int>>(splitState.AdjustVertices));
				m_sSSBrep = iwSSBrep;
			}
		}

		/// <summary>
		/// Drops refPoint onto refCurve with no distance limit and returns entries 1 to 3 of
		/// Evaluate's output at that parameter. If the point cannot be dropped, it asserts and
		/// returns zero vectors.
		/// </summary>
		private static void ComputeBoundaryKnotSpacing(IwBSplineCurve refCurve, IwVector3d refPoint, out IwVector3d cPSecond, out IwVector3d cPThird, out IwVector3d cPFourth)
		{
			bool found;
			double outParam;
			double outDistance;
			refCurve.DropPoint(refPoint, 1.7976931348623158E+307, out found, out outParam, out outDistance);
			if (found)
			{
				IwVector3d[] derivs = new IwVector3d[4];
				refCurve.Evaluate(outParam, 3, derivs);
				cPSecond = derivs[1];
				cPThird = derivs[2];
				cPFourth = derivs[3];
			}
			else
			{
				IwAssert.Fails();
				cPSecond = (cPThird = (cPFourth = IwVector3d.Zero));
			}
		}

		/// <summary>
		/// Fits an end-to-end curve for an edge chain that matches end points, tangents and second
		/// derivatives. It first interpolates a cubic through the chain's points to read
		/// derivatives at the ends. Tangents are scaled so their mean equals the chain length, and
		/// second derivatives by the square of each tangent's scale. At constrained ends, the point
		/// and derivatives come from the constraint surface instead.
		/// </summary>
		private static IwBSplineCurve FitCurveToEdgeChain(double tolerance, IwTArray<IwSSEdge> edgeChain)
		{
			IwSSEdge firstEdge = edgeChain[0];
			IwVector3d startPoint = firstEdge.StartPoint;
			IwSurface geomSurface;
			IwVector2d paramUV;
			IwSSEdge lastEdge = edgeChain.LastElement;
			IwVector3d startTangent = firstEdge.EndPoint - firstEdge.StartPoint;
			IwVector3d endPoint = lastEdge.EndPoint;
			IwVector3d endTangent = lastEdge.EndPoint - lastEdge.StartPoint;
			double chainLength = 0.0;
			IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
			foreach (IwSSEdge edge in edgeChain)
			{
				points.Add(edge.StartPoint);
			}
			points.Add(edgeChain.LastElement.EndPoint);
			IwSSEdge chainStart = edgeChain.FirstElement;
			IwSSEdge startMate = chainStart.CWE.Mate;
			IwPolyVertex startParent = chainStart.StartVertex.ControlMeshParent as IwPolyVertex;
			// The fit is extended across mated edges only when the end's control parent is not an
			// irregular vertex, meaning valence 4 and not lamina, or not a vertex at all. Up to
			// two extra points are added at each end.
			bool startIrregular = false;
			if (startParent != null && (startParent.ComputeValence() != 4 || startParent.IsLaminaVertex()))
			{
				startIrregular = true;
			}
			int startExtension = 0;
			if (startMate != null && !startIrregular)
			{
				IwSSEdge previousEdge = startMate.CWE;
				startExtension = 1;
				points.InsertAt(0, previousEdge.StartPoint);
				IwSSEdge previousMate = previousEdge.CWE.Mate;
				if (previousMate != null)
				{
					startExtension = 2;
					points.InsertAt(0, previousMate.CWE.StartPoint);
				}
			}
			int endExtension = 0;
			IwSSEdge chainEnd = edgeChain.LastElement;
			IwSSEdge endMate = chainEnd.CCWE.Mate;
			IwPolyVertex endParent = chainEnd.EndVertex.ControlMeshParent as IwPolyVertex;
			bool endIrregular = false;
			if (endParent != null && (endParent.ComputeValence() != 4 || endParent.IsLaminaVertex()))
			{
				endIrregular = true;
			}
			if (endMate != null && !endIrregular)
			{
				IwSSEdge nextEdge = endMate.CCWE;
				endExtension = 1;
				points.Add(nextEdge.EndPoint);
				IwSSEdge nextMate = nextEdge.CCWE.Mate;
				if (nextMate != null)
				{
					endExtension = 2;
					points.Add(nextMate.CCWE.EndPoint);
				}
			}
			IwBSplineCurve.InterpolatePoints(points, null, 3, null, null, false, IwCurveParameterizationType.Uniform, out IwBSplineCurve fitCurve);
			ComputeBoundaryKnotSpacing(fitCurve, edgeChain.FirstElement.StartPoint, out IwVector3d startDeriv1, out IwVector3d startDeriv2, out IwVector3d startDeriv3);
			ComputeBoundaryKnotSpacing(fitCurve, edgeChain.LastElement.EndPoint, out IwVector3d endDeriv1, out IwVector3d endDeriv2, out IwVector3d endDeriv3);
			// Only when two extension points exist is the start tangent's direction taken from the
			// fitted cubic, keeping the edge's length. Otherwise the raw first-edge vector is
			// kept.
			if (startExtension == 2)
			{
				startTangent = startDeriv1 * startTangent.Length() / startDeriv1.Length();
			}
			if (endExtension == 2)
			{
				endTangent = endDeriv1 * endTangent.Length() / endDeriv1.Length();
			}
			foreach (IwSSEdge chainEdge in edgeChain)
			{
				chainLength += chainEdge.StartPoint.DistanceBetween(chainEdge.EndPoint);
			}
			// Example: a chain of length 10 with end tangents of length 2 and 3 has mean 2.5, so
			// both are scaled by 4, to 8 and 12.
			double averageTangentLength = (startTangent.Length() + endTangent.Length()) / 2.0;
			startTangent *= chainLength / averageTangentLength;
			endTangent *= chainLength / averageTangentLength;
			IwVector3d startDerivative = startTangent;
			// Second derivatives are scaled by the square of each tangent's scale; for example, a
			// tangent scale of 2 multiplies the second derivative by 4.
			double startScale = startDerivative.Length() / startDeriv1.Length();
			startDeriv2 = startDeriv2 * startScale * startScale;
			IwVector3d endDerivative = endTangent;
			double endScale = endDerivative.Length() / endDeriv1.Length();
			endDeriv2 = endDeriv2 * endScale * endScale;
			IwAObject startObject = firstEdge.StartVertex.ControlMeshParent as IwAObject;
			BrepConstraintAttribute startConstraint = startObject.FindAttribute(325) as BrepConstraintAttribute;
			if (startConstraint != null)
			{
				// The projected point from this call is overwritten by ProjectPoint on the next
				// line. The surface and UV it returns are kept for the derivative steps.
				startConstraint.CanProjectPointToGetUV(firstEdge.StartPoint, startTangent, out startPoint, out geomSurface, out paramUV);
				startPoint = startConstraint.ProjectPoint(firstEdge.StartPoint, startObject);
				geomSurface.DropVector(paramUV, true, true, startTangent, out IwVector2d startUV);
				geomSurface.LiftVector(paramUV, true, true, startUV, out startDerivative);
				geomSurface.ComputeHigherOrderDerivs(paramUV, startUV, out startDeriv2, out startDeriv3);
			}
			IwAObject endObject = lastEdge.EndVertex.ControlMeshParent as IwAObject;
			BrepConstraintAttribute endConstraint = endObject.FindAttribute(325) as BrepConstraintAttribute;
			if (endConstraint != null)
			{
				endConstraint.CanProjectPointToGetUV(lastEdge.EndPoint, endTangent, out endPoint, out geomSurface, out paramUV);
				endPoint = endConstraint.ProjectPoint(lastEdge.EndPoint, endObject);
				geomSurface.DropVector(paramUV, true, true, endTangent, out IwVector2d endUV);
				geomSurface.LiftVector(paramUV, true, true, endUV, out endDerivative);
				geomSurface.ComputeHigherOrderDerivs(paramUV, endUV, out endDeriv2, out endDeriv3);
			}
			IwTArray<IwVector3d> cpData = new IwTArray<IwVector3d>();
			cpData.Add(startPoint);
			cpData.Add(endPoint);
			IwTArray<IwVector3d> derivsData = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> secondDerivsData = new IwTArray<IwVector3d>();
			derivsData.Add(startDerivative);
			derivsData.Add(endDerivative);
			secondDerivsData.Add(startDeriv2);
			secondDerivsData.Add(endDeriv2);
			IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 5, cpData, derivsData, secondDerivsData, false, out IwBSplineCurve interpCurve);
			return interpCurve;
		}

		/// <summary>
		/// Walks backward from end: across the previous edge's mate, then to the edge before it,
		/// inserting each edge at the front. traced therefore reads in forward order and finishes
		/// with end. Stops at a missing link, on coming back to end, or when the control parent
		/// differs from end's, compared through FinerTopologyMap when it is set.
		/// </summary>
		public static void TraceBackWithSameParent(IwSSEdge end, IwTArray<IwSSEdge> traced)
		{
			traced.ReSet();
			IwSSEdge iwSSEdge = end;
			while (iwSSEdge != null)
			{
				traced.InsertAt(0, iwSSEdge);
				IwSSEdge cWE = iwSSEdge.m_CWE;
				if (cWE == null)
				{
					break;
				}
				IwSSEdge mateEdge = cWE.m_mateEdge;
				// The assignment inside the condition moves to the next candidate. Coming back to
				// end means the chain is a closed ring, and the walk stops there.
				if (mateEdge == null || ((iwSSEdge = mateEdge.m_CWE) != null && iwSSEdge == end))
				{
					break;
				}
				if (iwSSEdge == null)
				{
					break;
				}
				if (FinerTopologyMap == null)
				{
					if (iwSSEdge.ControlMeshParent != end.ControlMeshParent)
					{
						break;
					}
				}
				else if (FinerTopologyMap[iwSSEdge.ControlMeshParent] != FinerTopologyMap[end.ControlMeshParent])
				{
					break;
				}
			}
		}

		/// <summary>
		/// Mirror of TraceBackWithSameParent. It walks through counter-clockwise neighbours and
		/// their mates, appending, so traced starts with start.
		/// </summary>
		public static void TraceForwardWithSameParent(IwSSEdge start, IwTArray<IwSSEdge> traced)
		{
			traced.ReSet();
			IwSSEdge iwSSEdge = start;
			while (iwSSEdge != null)
			{
				traced.Add(iwSSEdge);
				IwSSEdge cCWE = iwSSEdge.m_CCWE;
				if (cCWE == null)
				{
					break;
				}
				IwSSEdge mateEdge = cCWE.m_mateEdge;
				if (mateEdge == null || ((iwSSEdge = mateEdge.m_CCWE) != null && iwSSEdge == start))
				{
					break;
				}
				if (iwSSEdge == null)
				{
					break;
				}
				if (FinerTopologyMap == null)
				{
					if (iwSSEdge.ControlMeshParent != start.ControlMeshParent)
					{
						break;
					}
				}
				else if (FinerTopologyMap[iwSSEdge.ControlMeshParent] != FinerTopologyMap[start.ControlMeshParent])
				{
					break;
				}
			}
		}

		/// <summary>
		/// Picks a level from 3 down to −4 from the mean face-difference angle over manifold edges,
		/// one step lower for each roughly halved threshold below 45°. Fewer than 101 samples gives
		/// 3. For example, a mean of 15° gives 1, and 2° gives −2.
		/// </summary>
		public static int DetermineSubdivisionLevelByEdgeAngles(IwPolyBrep mesh)
		{
			IwTArray<IwPolyEdge> meshEdges = new IwTArray<IwPolyEdge>();
			mesh.GetPolyEdges(meshEdges);
			int result = 0;
			int size = meshEdges.Size;
			int sampleCount = 0;
			double angleSum = 0.0;
			for (int i = 0; i < size; i++)
			{
				if (meshEdges[i].IsManifold())
				{
					angleSum += meshEdges[i].CalculateFaceDifferenceRadialAngleInDegrees();
					sampleCount++;
				}
				// Large meshes are sampled. Above 100k, 1M and 10M edges the index jumps 10, 90
				// and 1000 extra per step; for example, 200k edges are read every 11th edge, about
				// 18,000 samples.
				if (size > 10000000)
				{
					i += 1000;
				}
				else if (size > 1000000)
				{
					i += 90;
				}
				else if (size > 100000)
				{
					i += 10;
				}
			}
			double meanAngle = 0.0;
			if (sampleCount > 100)
			{
				meanAngle = angleSum / sampleCount;
				if (meanAngle > 45.0)
				{
					result = 3;
				}
				else if (meanAngle > 22.5)
				{
					result = 2;
				}
				else if (meanAngle > 11.25)
				{
					result = 1;
				}
				else if (meanAngle > 6.0)
				{
					result = 0;
				}
				else if (meanAngle > 3.0)
				{
					result = -1;
				}
				else if (meanAngle > 1.5)
				{
					result = -2;
				}
				else if (meanAngle > 0.75)
				{
					result = -3;
				}
				else
				{
					result = -4;
				}
			}
			else
			{
				result = 3;
			}
			return result;
		}

		/// <summary>
		/// ComputeNewPoints fills a separate buffer in parallel, after which Relation is read. For
		/// each first vertex in Relation, the mean offset from its related vertices is stored,
		/// using positions from before the write-back. After the new points are written,
		/// SmoothRelatedVertices runs in parallel over the first vertices, unless there are none or
		/// the evaluator is IwSSNoneEvaluator.
		/// </summary>
		public void SmoothVertices(IwSSBrep brep, int currentSubdivisionLevel, HashSet<IwSSVertex> skipVerts = null)
		{
			SmoothingState state = new SmoothingState();
			state.SkipVerts = skipVerts;
			state.Exec = this;
			int processorCount = Environment.ProcessorCount;
			state.Relation = new IwRelation<IwSSVertex, IwSSVertex>(IwRelationCardinalityType.ManyToMany);
			IwTArray<IwSSVertex> sSVertexArray = brep.GetSSVertexArray();
			int size = sSVertexArray.Size;
			// An empty brep returns before any buffer is allocated.
			if (size == 0)
			{
				return;
			}
			IwTArray<IwVector3d> newPoints = new IwTArray<IwVector3d>();
			newPoints.SetSize(sSVertexArray.Size);
			state.SSVertices = sSVertexArray.DataArray;
			state.NewPoints = newPoints.DataArray;
			OrderablePartitioner<Tuple<int, int>> rangePartitioner = Partitioner.Create(0, size, Math.Max(1, size / processorCount));
			Parallel.ForEach(rangePartitioner, new Action<Tuple<int, int>>(state.ComputeNewPoints));
			state.Offsets = new Dictionary<IwSSVertex, IwVector3d>();
			state.FirstVertices = new IwTArray<IwSSVertex>();
			state.Relation.GetAllFirsts(state.FirstVertices);
			IwTArray<IwSSVertex> relatedVertices = new IwTArray<IwSSVertex>();
			foreach (IwSSVertex firstVertex in state.FirstVertices)
			{
				state.Relation.GetSeconds(firstVertex, relatedVertices);
				IwVector3d offsetSum = new IwVector3d(0.0, 0.0, 0.0);
				foreach (IwSSVertex secondVertex in relatedVertices)
				{
					IwVector3d difference = firstVertex.m_point - secondVertex.m_point;
					offsetSum += difference;
				}
				// Example: a first vertex at (2,0,0) with related vertices at (0,0,0) and (1,0,0)
				// has differences (2,0,0) and (1,0,0), so its mean offset is (1.5,0,0).
				state.Offsets.Add(firstVertex, offsetSum / relatedVertices.Size);
			}
			// New points are written back only after all were computed, so each one was computed
			// from the unmoved positions.
			for (int i = 0; i < size; i++)
			{
				state.SSVertices[i].m_point = state.NewPoints[i];
			}
			int firstCount = state.FirstVertices.Size;
			if (firstCount <= 0 || Evaluator is IwSSNoneEvaluator)
			{
				return;
			}
			OrderablePartitioner<Tuple<int, int>> rangePartitioner2 = Partitioner.Create(0, firstCount, Math.Max(1, firstCount / processorCount));
			Parallel.ForEach(rangePartitioner2, new Action<Tuple<int, int>, ParallelLoopState>(state.SmoothRelatedVertices));
		}

		/// <summary>
		/// After Subdivide this is the finest brep built; before it, the brep passed to the
		/// constructor.
		/// </summary>
		public IwSSBrep GetSSBrep()
		{
			return m_sSSBrep;
		}

		/// <summary>
		/// Detaches the brep without disposing it, so a following Dispose leaves it alive for
		/// whoever holds it.
		/// </summary>
		public void ClearSSBreps()
		{
			m_sSSBrep = null;
		}

		private sealed partial class VertexDropContext
		{
			/// <summary>
			/// Read by all ranges of the parallel drop; LimitPoints is pre-sized to the vertex
			/// count and written by index.
			/// </summary>
			public IwSSVertex[] VertexArray;

			public IwSSExec Exec;

			public IwTArray<IwVector3d> LimitPoints;
		}

		private sealed partial class VertexSolveContext
		{
			/// <summary>
			/// UpdateVertexPoints checks that all three lists have the same size before any worker
			/// starts.
			/// </summary>
			public IwTArray<IwPolyVertex> Vertices;

			public IwTArray<IwVector3d> TargetPoints;

			public IwTArray<IwVector3d> ResultPoints;
		}

		private sealed partial class TweakInput
		{
			/// <summary>
			/// Inputs shared by every level and pass of the offset tweak builder.
			/// </summary>
			public IwMesh TessellatedMesh;

			public double OffsetDistance;

			public IwBrep OriginalBrep;

			public double ClearancePush;

			public bool OpenShell;

			public double AverageEdgeLength;
		}

		private sealed partial class TweakLevelState
		{
			/// <summary>
			/// Also serves as the level loop's counter in UpdateOffsetTweakTableFromStartLevel.
			/// </summary>
			public int Level;

			public TweakInput Context;
		}

		private sealed partial class TweakLevelContext
		{
			public int Level;

			public TweakLevelState LevelState;
		}

		private sealed partial class SubdivisionPass
		{
			public IwSSBrep SubdividedBrep;

			public TweakLevelContext LevelContext;
		}

		private sealed partial class ConvergenceState
		{
			/// <summary>
			/// Per-level lists kept index-aligned with SSVertices: rest positions and accumulated
			/// tweaks.
			/// </summary>
			public IwTArray<IwSSVertex> SSVertices;

			public IwTArray<IwVector3d> RestPoints;

			public IwTArray<IwVector3d> Tweaks;

			public SubdivisionPass Outer;

			/// <summary>
			/// Created on the first pass and cached, so every pass of a level uses the same
			/// delegate.
			/// </summary>
			public Action<Tuple<int, int>> Handler;
		}

		private sealed partial class IterationState
		{
			/// <summary>
			/// A new instance is made for every pass, so the sums and the count restart each time.
			/// </summary>
			public double MaxDistance;

			public double DistanceSum;

			public int Count;

			public ConvergenceState Parent;
		}

		private sealed partial class TweakTableInput
		{
			/// <summary>
			/// Both dictionaries start empty for each call of UpdateTweakTableFromStartLevel.
			/// </summary>
			public Dictionary<string, IwVector3d> TweakNamesToPoints;

			public Dictionary<IwPolyVertex, IwVector3d> PreciseConvergePoints;

			public bool UseReferenceConstraints;

			public HashSet<IIdentifiable> MeshOpenEdgeConstraintParents;

			public IwReferenceGeometryContainer RefGeometryContainer;

			public HashSet<IIdentifiable> ReferenceConstraintParents;

			public bool HasPreciseInput;

			public bool UpdateOnlyRefMesh;

			public double AverageEdgeLength;

			public Dictionary<string, int> LevelNamesToCounts;
		}

		private sealed partial class TableLevelState
		{
			public int Level;

			public TweakTableInput Context;
		}

		private sealed partial class LevelBrepContext
		{
			public IwSSBrep Brep;

			public TableLevelState LevelState;
		}

		private sealed partial class NormalsState
		{
			/// <summary>
			/// Per-level state of UpdateTweakTableFromStartLevel, with lists index-aligned to
			/// SSVertices.
			/// </summary>
			public IwTArray<IwSSVertex> SSVertices;

			public IwTArray<IwVector3d> RestPoints;

			public IwTArray<IwVector3d> Tweaks;

			public LevelBrepContext Outer;

			public Action<Tuple<int, int>> Handler;
		}

		private sealed partial class ConvergenceMetrics
		{
			/// <summary>
			/// Set on every pass, before the drop to the limit surface and before MeasureDistances.
			/// </summary>
			public double AverageEdge;

			public double MaxDistance;

			public double DistanceSum;

			public int Count;

			public NormalsState Parent;
		}

		private sealed partial class MaterialSetupState
		{
			public HashSet<IwSSVertex> SkipVerts;

			public int SubdivisionLevels;

			public IwSSBrep Brep;

			/// <summary>
			/// At least 1, while SubdivisionLevels keeps the caller's value, which may be 0.
			/// </summary>
			public int Levels;

			public bool CurvatureGrouping;
		}

		private sealed partial class MaterialAssignState
		{
			public IwSSVertex[] SSVertices;

			/// <summary>
			/// Filled by the parallel pass, one entry per subdivided vertex; values below 1 leave
			/// faces unchanged.
			/// </summary>
			public IwTArray<int> MaterialIndices;

			public IwTArray<double> Weights;

			public MaterialSetupState Context;
		}

		private sealed partial class CurvatureBlendState
		{
			/// <summary>
			/// EdgeChains[i] is paired with Constraints[i], and one constraint may appear for
			/// several chains.
			/// </summary>
			public IwTArray<IwTArray<IwSSEdge>> EdgeChains;

			public IwTArray<BrepConstraintAttribute> Constraints;
		}

		private sealed partial class SmoothingContext
		{
			public IwSSVertex[] SSVertices;

			public IwSSExec Exec;
		}

		private sealed partial class SplitEdgeState
		{
			public IwSSVertex[] SSVertices;

			/// <summary>
			/// The 64-slot buffer shared by the single AdjustVertices range.
			/// </summary>
			public IwSSEdge[] Edges;

			public IwTArray<IwSSEdge> EdgeList;
		}

		private sealed partial class SmoothingState
		{
			public IwSSVertex[] SSVertices;

			public HashSet<IwSSVertex> SkipVerts;

			/// <summary>
			/// Many-to-many pairs of vertices. SmoothVertices reads its firsts and seconds after
			/// ComputeNewPoints has run.
			/// </summary>
			public IwRelation<IwSSVertex, IwSSVertex> Relation;

			public IwSSExec Exec;

			public IwVector3d[] NewPoints;

			public IwTArray<IwSSVertex> FirstVertices;

			/// <summary>
			/// Mean offset of each first vertex from its related vertices, taken before new points
			/// are written.
			/// </summary>
			public Dictionary<IwSSVertex, IwVector3d> Offsets;
		}
	}
}
