using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	/// <summary>
	/// A boundary loop of a polygon face. The loop owns its polygon edges in its list, in
	/// counter-clockwise order (each edge runs from its start vertex to the start vertex of the
	/// next), and is owned by its face. A loop of a single edge whose start is also its end is a
	/// vertex loop.
	/// </summary>
	[Serializable]
	public class IwPolyLoop : IwListOwner
	{
		//------------------------------------------------------------------------------------------------------
		#region mandatory nested RecycleBin technology
		[ThreadStatic] static IwTArrayRecycleBin<IwPolyLoop> bin;

		/// <summary>A thread-specific data repository where there is one instance per thread that accesses IwPolyLoop.</summary>
		public static IwTArrayRecycleBin<IwPolyLoop> Bin
		{
			get
			{
				if (bin == null)
				{ bin = new IwTArrayRecycleBin<IwPolyLoop>(); }
				return bin;
			}
		}
		/// <summary>
		/// Takes an empty loop array from the thread's bin; give it back with Bin.RecycleArray.
		/// </summary>
		/// <returns>An empty array.</returns>
		public static IwTArray<IwPolyLoop> CreateArray()
		{
			return Bin.RecycleArray();
		}
		#endregion mandatory nested RecycleBin technology

		#region Fields
		/// <summary>Same for an outer loop, opposite for an inner one.</summary>
		internal IwOrientationType m_eOrientation = IwOrientationType.SameOrientation;
		/// <summary>True when the edges close up into a ring.</summary>
		internal bool m_bClosed = true;
		#endregion Fields

		/// <summary>
		/// Constructs a loop and appends it to the given face (none if null).
		/// </summary>
		/// <param name="pOptPolyFace">The face owning the new loop, or null.</param>
		public IwPolyLoop(IwPolyFace pOptPolyFace)
		{
			if (pOptPolyFace != null)
			{
				pOptPolyFace.PostInsert(this);
			}
		}

		#region Properties
		/// <summary>The face owning this loop.</summary>
		public IwPolyFace PolyFace
		{
			get { return ListOwner as IwPolyFace; }
		}
		/// <summary>The polygon brep of the face owning this loop, or null.</summary>
		public IwPolyBrep PolyBrep
		{
			get
			{
				IwPolyShell pShell = PolyFace?.PolyShell;
				return pShell?.PolyBrep;
			}
		}
		/// <summary>The first edge of the loop.</summary>
		public IwPolyEdge FirstPolyEdge
		{
			get { return ListHead as IwPolyEdge; }
		}
		/// <summary>Same for an outer loop, opposite for an inner one.</summary>
		public IwOrientationType Orientation
		{
			get { return m_eOrientation; }
			set { m_eOrientation = value; }
		}
		/// <summary>Sets the orientation of the loop.</summary>
		/// <param name="eOrientation">The new orientation.</param>
		public void SetOrientation(IwOrientationType eOrientation)
		{
			m_eOrientation = eOrientation;
		}
		#endregion Properties

		#region Edges
		/// <summary>Copies the edges of the loop, in order, into rEdges.</summary>
		/// <param name="rEdges">Receives the edges.</param>
		public void GetPolyEdges(IwTArray<IwPolyEdge> rEdges)
		{
			GetListObjects<IwPolyEdge>(rEdges);
		}
		/// <summary>The number of edges of the loop.</summary>
		public int GetNumberOfPolyEdges()
		{
			return ListCount;
		}
		/// <summary>True if the loop is a single vertex: one edge that starts and ends there.</summary>
		public bool IsVertexLoop()
		{
			IwPolyEdge pEdge = FirstPolyEdge;
			return pEdge != null && pEdge.NextListNode == pEdge;
		}
		/// <summary>The vertex of a vertex loop, or null for any other loop.</summary>
		public IwPolyVertex GetSingleLoopVertex()
		{
			if (!IsVertexLoop())
			{
				return null;
			}
			return FirstPolyEdge.StartVertex;
		}
		/// <summary>
		/// Appends an edge from crStart to crEnd to the loop (a loop started by
		/// IwPolyFace.StartEdgeLoop and closed by <see cref="FinishEdgeLoop"/>). An edge only
		/// holds its start vertex, its end being the start of the next edge in the ring: the start
		/// vertex is pOptStartVertex, else prLastVertex (where the previous edge ended), else a
		/// new vertex at crStart, listed in pPolyBrep when one is given.
		/// </summary>
		/// <param name="dTolerance">Tolerance of the new edge and vertex.</param>
		/// <param name="crStart">Start point.</param>
		/// <param name="crEnd">End point.</param>
		/// <param name="pOptStartVertex">Existing start vertex, or null.</param>
		/// <param name="pOptEndVertex">Existing end vertex, or null.</param>
		/// <param name="pPolyBrep">The brep listing new vertices, or null.</param>
		/// <param name="rpNewEdge">The new edge.</param>
		/// <param name="rvLastPoint">Set to crEnd, so it moves along the loop one edge at a time.</param>
		/// <param name="prLastVertex">The vertex the previous edge ended at, or null.</param>
		/// <param name="prPolyVertex">The vertex this edge ends at (pOptEndVertex), or null.</param>
		public void AddEdge(double dTolerance, IwVector3d crStart, IwVector3d crEnd, IwPolyVertex pOptStartVertex,
			IwPolyVertex pOptEndVertex, IwPolyBrep pPolyBrep, out IwPolyEdge rpNewEdge, ref IwVector3d rvLastPoint,
			IwPolyVertex prLastVertex, out IwPolyVertex prPolyVertex)
		{
			IwPolyVertex pStartVertex = pOptStartVertex ?? prLastVertex;
			if (pStartVertex == null)
			{
				pStartVertex = IwPolyVertex.Recycle(crStart, dTolerance);
				if (pPolyBrep != null)
				{
					pPolyBrep.VertexListHead.PostInsert(pStartVertex);
				}
				pStartVertex.Notify(IwNotifyOperation.ConstructionNotification, pPolyBrep, null);
			}
			IwPolyEdge pEdge = IwPolyEdge.Recycle(dTolerance);
			pStartVertex.AddPolyEdge(pEdge);
			PostInsert(pEdge);
			m_bClosed = false;
			pEdge.Notify(IwNotifyOperation.ConstructionNotification, null, null);
			rpNewEdge = pEdge;
			rvLastPoint = crEnd;
			prPolyVertex = pOptEndVertex;
		}
		/// <summary>
		/// Closes a loop built with <see cref="AddEdge"/>: its last edge ends where the first
		/// starts, at crClosingPoint.
		/// </summary>
		/// <param name="pPolyBrep">The brep of the loop (may be null).</param>
		/// <param name="crClosingPoint">The point the loop closes at.</param>
		public void FinishEdgeLoop(IwPolyBrep pPolyBrep, IwVector3d crClosingPoint)
		{
			m_bClosed = true;
		}
		#endregion Edges

		/// <summary>Draws the edges of the loop.</summary>
		public void Draw()
		{
			foreach (IwPolyEdge pEdge in this)
			{
				pEdge.Draw();
			}
		}

		#region Geometry
		/// <summary>
		/// Computes the area the loop encloses, seen along crNormal, and its orientation:
		/// counter-clockwise about crNormal (positive area) is Same, clockwise is Opposite.
		/// </summary>
		/// <param name="crNormal">The direction the loop is viewed along.</param>
		/// <param name="reOrientation">The orientation found.</param>
		/// <param name="rdArea">The signed area (zero for a degenerate loop).</param>
		public void ComputeLoopOrientation(IwVector3d crNormal, out IwOrientationType reOrientation, out double rdArea)
		{
			// Sum of the cross products of consecutive vertex positions (Newell): twice the
			// vector area of the polygon.
			IwVector3d vSum = new IwVector3d();
			IwPolyEdge pFirst = FirstPolyEdge;
			if (pFirst != null)
			{
				IwPolyEdge pEdge = pFirst;
				do
				{
					IwPolyEdge pNext = pEdge.NextListNode as IwPolyEdge;
					pEdge.StartVertex.Point.CrossProduct(pNext.StartVertex.Point, out IwVector3d vCross);
					vSum = vSum + vCross;
					pEdge = pNext;
				} while (pEdge != pFirst);
			}
			rdArea = 0.5 * vSum.Dot(crNormal);
			reOrientation = rdArea < 0.0 ? IwOrientationType.OppositeOrientation : IwOrientationType.SameOrientation;
		}
		#endregion Geometry
	}
}
