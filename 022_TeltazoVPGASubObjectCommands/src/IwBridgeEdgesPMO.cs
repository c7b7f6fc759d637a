/*
 * Builds faces that bridge two groups of edges in a poly brep. ExecuteCommandInternal clears each
 * edge's lamina wire and the reference constraint on its end vertices, saving ids for undo. It
 * then orders both groups into loops, reversing the first, and passes them to
 * BridgeNonSynchronizedEdges. That call fills m_newFaces and writes back the segment count and
 * both normals. Undo runs the base undo and then restores the reference constraints it recorded.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Intersection;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Tessellation;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class IwBridgeEdgesPMO : IwPolyModelingOperation
	{
		/// <summary>
		/// Groups 0 and 1 hold the two edge sets; any other group count makes execution a no-op.
		/// </summary>
		[NonSerialized] protected IwTGroups<IwPolyEdge> m_edgesToBridge;
		
		protected int m_rotation1;
		protected int m_rotation2;
		/// <summary>
		/// Passed by ref to the bridging call, so Segments reports the count actually used once the
		/// command has run.
		/// </summary>
		protected int m_numSegments;
		protected double m_weight1;
		protected double m_weight2;

		[NonSerialized]
		public IwTArray<IwPolyFace> m_newFaces;

		
		/// <summary>
		/// Starts as the zero vector unless a normal is given to the constructor, and is
		/// overwritten by the bridging call's out parameter.
		/// </summary>
		public IwVector3d m_normal1;
		public IwVector3d m_normal2;
		
		
		/// <summary>
		/// Holds vertex ids rather than vertices, so Undo can look them up through the brep's ID
		/// mappers; stays null until a constrained vertex is found.
		/// </summary>
		private IwTArray<int> m_undoRemoveReferenceVertices;

		public IwVector3d Normal1
		{
			get { return m_normal1; }
		}

		public IwVector3d Normal2
		{
			get { return m_normal2; }
		}

		public int Segments
		{
			get { return m_numSegments; }
		}

		public IwBridgeEdgesPMO(IwTGroups<IwPolyEdge> edgesToBridge, int rotation1, int rotation2, int numSegments, double weight1, double weight2, IwVector3d? faceGroup1Normal, IwVector3d? faceGroup2Normal)
		{
			m_rotation1 = rotation1;
			m_rotation2 = rotation2;
			m_numSegments = numSegments;
			m_weight1 = weight1;
			m_weight2 = weight2;
			m_edgesToBridge = new IwTGroups<IwPolyEdge>(edgesToBridge);
			m_newFaces = new IwTArray<IwPolyFace>();
			
			// A null nullable normal leaves its field at the zero vector.
			m_normal1 =  m_normal2 = new IwVector3d(0, 0, 0);
			if (faceGroup1Normal != null)
				m_normal1 = (IwVector3d)faceGroup1Normal;
			if (faceGroup2Normal != null)
				m_normal2 = (IwVector3d)faceGroup2Normal;
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			// With a null field or a group count other than two, nothing changes but Success is
			// still returned.
			if (m_edgesToBridge != null && m_edgesToBridge.Size == 2)
			{
				IwTArray<IwPolyEdge> edgeLoop1 = new IwTArray<IwPolyEdge>();
				m_edgesToBridge.GetObjectsInGroup(0, edgeLoop1);
				IwTArray<IwPolyEdge> edgeLoop2 = new IwTArray<IwPolyEdge>();
				m_edgesToBridge.GetObjectsInGroup(1, edgeLoop2);

				// Both loops are merged only for the cleanup pass; edgeLoop1 and edgeLoop2 are
				// kept separate for sorting and bridging.
				IwTArray<IwPolyEdge> edgeGroup = new IwTArray<IwPolyEdge>(edgeLoop1);
				edgeGroup.Append(edgeLoop2);

				foreach (IwPolyEdge edge in edgeGroup)
				{
					// The lamina and radial ids are recorded before the wire is removed, so base
					// Undo can rebuild it.
					if (edge.IsLamina() && edge.Radial != null)
					{
						RemoveWiresFromLaminasUndoGet.Add(new KeyValuePair<int, int>(edge.UniqueId, edge.Radial.UniqueId));
						polyBrep.RemoveAnyWireFromLamina(edge);
					}
					// A vertex shared by two edges is added once per edge; during undo, setting
					// the flag true again has no further effect.
					if (edge.StartVertex.IsConstrainedToReference)
					{
						IwPolyVertex vertex = edge.StartVertex;
						if (m_undoRemoveReferenceVertices == null)
							m_undoRemoveReferenceVertices = new IwTArray<int>();
						m_undoRemoveReferenceVertices.Add(vertex.UniqueId);
						vertex.IsConstrainedToReference = false;
					}
					if (edge.EndVertex.IsConstrainedToReference)
					{
						IwPolyVertex vertex = edge.EndVertex;
						if (m_undoRemoveReferenceVertices == null)
							m_undoRemoveReferenceVertices = new IwTArray<int>();
						m_undoRemoveReferenceVertices.Add(vertex.UniqueId);
						vertex.IsConstrainedToReference = false;
					}

				}
				this.SortEdgesIntoLoop(edgeLoop1);

				// Only the first loop is reversed after sorting, so the two loops reach the bridge
				// in opposite traversal order.
				edgeLoop1.ReverseArray();

				this.SortEdgesIntoLoop(edgeLoop2);


				this.BridgeNonSynchronizedEdges(polyBrep, edgeLoop1, edgeLoop2, this.m_rotation1, this.m_rotation2, ref this.m_numSegments, this.m_weight1, this.m_weight2, m_newFaces, out m_normal1, out m_normal2);
			}
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
		{
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
		{
			// Base Undo runs first; the vertices are then found by UniqueId in the brep as it
			// stands after that undo.
			base.Undo(polyBrep);
			if(m_undoRemoveReferenceVertices != null)
			{
				foreach (int vertexID in m_undoRemoveReferenceVertices)
				{
					IwPolyVertex v = polyBrep.IDMappersGetPolyVertex(vertexID);
					v.IsConstrainedToReference = true;
				}
				// The id list is disposed and cleared, so a second Undo without a new execute
				// restores no constraints.
				m_undoRemoveReferenceVertices.Dispose();
				m_undoRemoveReferenceVertices = null;
			}
			return IwModelerErrorCodes.Success;
		}
	}

}
