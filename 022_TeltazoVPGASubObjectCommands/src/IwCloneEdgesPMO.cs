/*
 * Clones or extrudes selected edges by extending the lamina edges on or beside the selection. It
 * then swaps the movement map held by the IwMoveVerticesPMO base class for one that moves the
 * vertices of the newly made edges. Movements arrive keyed by edge, and each entry stands for that
 * edge's start vertex. They are first re-keyed by vertex, then looked up for the neighbours of
 * each new edge and stored again under each new vertex's FirstPolyEdge. IwCloneEdgesPMO and
 * IwExtrudeEdgesPMO run the same steps.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.NurbsSurface;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.CadInterface;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class IwCloneEdgesPMO : IwMoveVerticesPMO
	{
		[NonSerialized]
		protected IwTArray<IwPolyEdge> m_edgesToClone;
		/// <summary>
		/// Cleared at the start of each execution and filled by ExtendAdjacentLaminaEdges, so after
		/// a run it holds only that run's new edges; it is public so callers can read them.
		/// </summary>
		[NonSerialized]
		public IwTArray<IwPolyEdge> m_newEdges = new IwTArray<IwPolyEdge>();
		public IwCloneEdgesPMO(IwTArray<IwPolyEdge> edgesToClone, Dictionary<IwPolyEdge, IwVector3d> vertexMovements)
			: base(vertexMovements, false)
		{
			this.m_edgesToClone = new IwTArray<IwPolyEdge>(edgesToClone);
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			if (this.m_edgesToClone != null)
			{
				m_newEdges.ReSet();
				Dictionary<IwPolyVertex, IwPolyVertex> orginaltoCloneVertices = new Dictionary<IwPolyVertex, IwPolyVertex>();
				IwTArray<IwPolyEdge> adjacentLaminaEdges = new IwTArray<IwPolyEdge>();
				Dictionary<IwPolyEdge, IwVector3d> cloneedgeMovements = new Dictionary<IwPolyEdge, IwVector3d>();
				Dictionary<IwPolyVertex, IwVector3d> vertexMoves = new Dictionary<IwPolyVertex, IwVector3d>();
				// Re-keys the edge-keyed movements by start vertex; Dictionary.Add throws
				// ArgumentException if two entries share a start vertex.
				foreach (KeyValuePair<IwPolyEdge, IwVector3d> edgeMove in this.m_vertexMovements)
				{
					IwPolyVertex vertex = edgeMove.Key.StartVertex;
					vertexMoves.Add(vertex, edgeMove.Value);
				}
				foreach (IwPolyEdge edge in m_edgesToClone)
				{
					// A selected wire edge whose radial partner is lamina is replaced by that
					// partner; any edge that is still not lamina after this is left out.
					IwPolyEdge adjacentEdge = edge;
					if (edge.IsWire() && edge.Radial != null && edge.Radial.IsLamina())
					{
						adjacentEdge = edge.Radial;
					}
					if (adjacentEdge.IsLamina())
						adjacentLaminaEdges.Add(adjacentEdge);

				}
				foreach (KeyValuePair<IwPolyVertex, IwPolyVertex> oldVertexTonewVertex in orginaltoCloneVertices)
				{
					IwVector3d vertexmove = vertexMoves[oldVertexTonewVertex.Key];
					cloneedgeMovements.Add(oldVertexTonewVertex.Value.FirstPolyEdge, vertexmove);
				}
				// The new-edge lookups below run only when at least one lamina edge was found.
				if (adjacentLaminaEdges.Size > 0)
				{

					IwTArray<IwPolyFace> facesToExtend = new IwTArray<IwPolyFace>();
					this.ExtendAdjacentLaminaEdges(polyBrep, adjacentLaminaEdges, vertexMoves, facesToExtend, this.m_newEdges);
					foreach (IwPolyEdge edge in m_newEdges)
					{
						// The new edge's start vertex takes the movement of the start vertex of
						// its CW neighbour edge, and its end vertex takes that of the CCW
						// neighbour's end vertex. For example, if the CW edge starts at a vertex
						// moved by (0,0,2), the start vertex gets (0,0,2). The indexer throws
						// KeyNotFoundException when a neighbour vertex had no movement.
						IwPolyVertex originalvertex = edge.StartVertex;
						IwPolyVertex originalvertexneighbor = edge.CWPolyEdge.StartVertex;
						IwVector3d vertexmove = vertexMoves[originalvertexneighbor];
						// A vertex reached from more than one new edge keeps the first movement
						// stored for it.
						if (!cloneedgeMovements.ContainsKey(originalvertex.FirstPolyEdge))
						{
							cloneedgeMovements.Add(originalvertex.FirstPolyEdge, vertexmove);
						}
						IwPolyVertex newvertex = edge.EndVertex;
						IwPolyVertex newvertexneighbor = edge.CCWPolyEdge.EndVertex;
						IwVector3d newvertexmove = vertexMoves[newvertexneighbor];
						if (!cloneedgeMovements.ContainsKey(newvertex.FirstPolyEdge))
						{
							cloneedgeMovements.Add(newvertex.FirstPolyEdge, newvertexmove);
						}
					}
				}
				// Replaces the inherited map, so from here on it covers only the vertices gathered
				// above and the caller's original entries are gone.
				this.m_vertexMovements = cloneedgeMovements;
			}
			return IwModelerErrorCodes.Success;
		}
	}

	/// <summary>
	/// Runs the same steps as IwCloneEdgesPMO above.
	/// </summary>
	[Serializable]
	public class IwExtrudeEdgesPMO : IwMoveVerticesPMO
	{
		[NonSerialized]
		protected IwTArray<IwPolyEdge> m_edgesToClone;

		[NonSerialized]
		public IwTArray<IwPolyEdge> m_newEdges = new IwTArray<IwPolyEdge>();


		public IwExtrudeEdgesPMO(IwTArray<IwPolyEdge> edgesToClone,
									Dictionary<IwPolyEdge, IwVector3d> vertexMovements)
			: base(vertexMovements, false)
		{
			this.m_edgesToClone = new IwTArray<IwPolyEdge>(edgesToClone);
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			if (this.m_edgesToClone != null)
			{
				m_newEdges.ReSet();
				Dictionary<IwPolyVertex, IwPolyVertex> orginaltoCloneVertices = new Dictionary<IwPolyVertex, IwPolyVertex>();
				IwTArray<IwPolyEdge> adjacentLaminaEdges = new IwTArray<IwPolyEdge>();
				Dictionary<IwPolyEdge, IwVector3d> cloneedgeMovements = new Dictionary<IwPolyEdge, IwVector3d>();
				Dictionary<IwPolyVertex, IwVector3d> vertexMoves = new Dictionary<IwPolyVertex, IwVector3d>();
				foreach (KeyValuePair<IwPolyEdge, IwVector3d> edgeMove in this.m_vertexMovements)
				{
					IwPolyVertex vertex = edgeMove.Key.StartVertex;
					vertexMoves.Add(vertex, edgeMove.Value);
				}
				foreach (IwPolyEdge edge in m_edgesToClone)
				{
					IwPolyEdge adjacentEdge = edge;
					if (edge.IsWire() && edge.Radial != null && edge.Radial.IsLamina())
					{
						adjacentEdge = edge.Radial;
					}
					if (adjacentEdge.IsLamina())
						adjacentLaminaEdges.Add(adjacentEdge);

				}
				foreach (KeyValuePair<IwPolyVertex, IwPolyVertex> oldVertexTonewVertex in orginaltoCloneVertices)
				{
					IwVector3d vertexmove = vertexMoves[oldVertexTonewVertex.Key];
					cloneedgeMovements.Add(oldVertexTonewVertex.Value.FirstPolyEdge, vertexmove);
				}
				if (adjacentLaminaEdges.Size > 0)
				{

					IwTArray<IwPolyFace> facesToExtend = new IwTArray<IwPolyFace>();
					this.ExtendAdjacentLaminaEdges(polyBrep, adjacentLaminaEdges, vertexMoves, facesToExtend, this.m_newEdges);
					foreach (IwPolyEdge edge in m_newEdges)
					{
						IwPolyVertex originalvertex = edge.StartVertex;
						IwPolyVertex originalvertexneighbor = edge.CWPolyEdge.StartVertex;
						IwVector3d vertexmove = vertexMoves[originalvertexneighbor];
						if (!cloneedgeMovements.ContainsKey(originalvertex.FirstPolyEdge))
						{
							cloneedgeMovements.Add(originalvertex.FirstPolyEdge, vertexmove);
						}
						IwPolyVertex newvertex = edge.EndVertex;
						IwPolyVertex newvertexneighbor = edge.CCWPolyEdge.EndVertex;
						IwVector3d newvertexmove = vertexMoves[newvertexneighbor];
						if (!cloneedgeMovements.ContainsKey(newvertex.FirstPolyEdge))
						{
							cloneedgeMovements.Add(newvertex.FirstPolyEdge, newvertexmove);
						}
					}
				}
				this.m_vertexMovements = cloneedgeMovements;
			}
			return IwModelerErrorCodes.Success;
		}
	}
}
