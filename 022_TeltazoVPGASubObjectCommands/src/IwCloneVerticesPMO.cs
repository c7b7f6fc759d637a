/*
 * Makes a standalone vertex for each requested vertex, placed at that vertex's point plus its
 * movement, and collects the new vertices in m_newVertices, which is cleared at the start of each
 * execution. The edge-keyed movements given to the constructor are first re-keyed by each edge's
 * start vertex.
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
	public class IwCloneVerticesPMO : IwMoveVerticesPMO
	{
		[NonSerialized]
		protected IEnumerable<IwPolyVertex> m_verticesToClone;
		[NonSerialized]
		public IwTArray<IwPolyVertex> m_newVertices = new IwTArray<IwPolyVertex>();

		public IwCloneVerticesPMO(IEnumerable<IwPolyVertex> verticesToClone, Dictionary<IwPolyEdge, IwVector3d> vertexMovements)
			: base(vertexMovements, false)
		{
			// The enumerable is kept as given and is only enumerated when the operation executes.
			this.m_verticesToClone = verticesToClone;
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			if (this.m_verticesToClone != null)
			{
				m_newVertices.ReSet();
				Dictionary<IwPolyVertex, IwVector3d> verticesToClone = new Dictionary<IwPolyVertex, IwVector3d>();
				foreach (KeyValuePair<IwPolyEdge, IwVector3d> edgeMove in this.m_vertexMovements)
				{
					IwPolyVertex vertex = edgeMove.Key.StartVertex;
					verticesToClone.Add(vertex, edgeMove.Value);
				}
				foreach (IwPolyVertex originalVertex in m_verticesToClone)
				{
					// Every vertex to clone needs a movement entry, or the indexer throws
					// KeyNotFoundException; a point (1,2,3) moved by (0,0,2) gives a new vertex at
					// (1,2,5).
					IwVector3d vertexMovement = verticesToClone[originalVertex];
					IwVector3d newPoint = originalVertex.Point + vertexMovement;
					IwPolyVertex newVertex;
					this.MakeStandaloneVertex(polyBrep, newPoint, out newVertex);
					m_newVertices.Add(newVertex);
				}
			}
			return IwModelerErrorCodes.Success;
		}
	}
}
