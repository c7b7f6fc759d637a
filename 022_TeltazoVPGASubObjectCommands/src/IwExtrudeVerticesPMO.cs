/*
 * Extrudes vertices: for each requested vertex it makes a standalone vertex at that vertex's point
 * plus its movement and joins the two with a wire edge. It then records the movement under the new
 * edge in the inherited m_vertexMovements. New vertices are collected in m_newVertices, which is
 * cleared at the start of each execution.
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
	public class IwExtrudeVerticesPMO : IwMoveVerticesPMO
	{
		[NonSerialized]
		protected IEnumerable<IwPolyVertex> m_verticesToExtrude;

		[NonSerialized]
		public IwTArray<IwPolyVertex> m_newVertices = new IwTArray<IwPolyVertex>();

		public IwExtrudeVerticesPMO(IEnumerable<IwPolyVertex> verticesToExtrude,
									Dictionary<IwPolyEdge, IwVector3d> vertexMovements)
			: base(vertexMovements, false)
		{
			this.m_verticesToExtrude = verticesToExtrude;
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			if (this.m_verticesToExtrude != null)
			{
				m_newVertices.ReSet();
				Dictionary<IwPolyVertex, IwVector3d> verticesToClone = new Dictionary<IwPolyVertex, IwVector3d>();
				foreach (KeyValuePair<IwPolyEdge, IwVector3d> edgeMove in this.m_vertexMovements)
				{
					IwPolyVertex vertex = edgeMove.Key.StartVertex;
					verticesToClone.Add(vertex, edgeMove.Value);
				}
				foreach (IwPolyVertex originalVertex in m_verticesToExtrude)
				{
					// Looks up the movement by vertex after re-keying from start vertices; a
					// vertex without an entry makes the indexer throw KeyNotFoundException.
					IwVector3d vertexMovement = verticesToClone[originalVertex];
					IwVector3d newPoint = originalVertex.Point + vertexMovement;
					IwPolyVertex newVertex;
					this.MakeStandaloneVertex(polyBrep, newPoint, out newVertex);
					IwPolyEdge newEdge;
					this.MakeWireEdgeBetweenTwoVertices(polyBrep, originalVertex, newVertex, out newEdge);
					// Adds the new wire edge to the movement map with the same displacement its
					// new vertex received.
					this.m_vertexMovements[newEdge] = vertexMovement;
					this.m_newVertices.Add(newVertex);
				}
			}
			return IwModelerErrorCodes.Success;
		}
	}
}
