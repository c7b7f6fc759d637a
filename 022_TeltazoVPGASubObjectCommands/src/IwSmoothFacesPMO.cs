/*
 * Smooths poly brep vertices along one of two paths. When facesToSmooth is set, SmoothPolygons
 * returns a displacement per vertex and a held IwMoveVerticesPMO applies them; a repeat execution
 * first undoes the held move and adds the new displacements onto the held ones. Otherwise the
 * vertices come from m_verticesToSmooth or from the face groups, their ids and points are recorded
 * in MoveVerticesUndoGet, and a quad tessellator smooths them. Undo reverts whichever path ran.
 */
using System;
using System.Xml.Serialization;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.NurbsSurface;
using System.Collections.Generic;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class IwSmoothFacesPMO : IwPolyModelingOperation
	{
		/// <summary>
		/// Serialized with the operation, unlike the selection fields; it is created on the first
		/// face-path execution, and whether it is set decides which Undo path runs.
		/// </summary>
		private IwMoveVerticesPMO m_moveVertices;
		[NonSerialized]
		protected IwTArray<IwPolyVertex> m_verticesToSmooth;
		[NonSerialized]
		protected IwTGroups<IwPolyFace> m_faceGroups;
		[NonSerialized]
		protected IwReferenceGeometryContainer m_referenceGeometry;
		/// <summary>
		/// No constructor sets this; a caller assigns it to choose the face path, and it must then
		/// hold at least one face.
		/// </summary>
		[NonSerialized]
		public IwTArray<IwPolyFace> facesToSmooth;
		public double radius;
		public double strength;

		public IwSmoothFacesPMO(IwTGroups<IwPolyFace> faceGroups, IwReferenceGeometryContainer referenceGeometry)
		{
			this.m_referenceGeometry = referenceGeometry;
			this.m_faceGroups = new IwTGroups<IwPolyFace>(faceGroups);
		}
		public IwSmoothFacesPMO(IwReferenceGeometryContainer referenceGeometry = null)
		{
			this.m_referenceGeometry = referenceGeometry;
		}

		public IwSmoothFacesPMO(IwTArray<IwPolyVertex> vertices, IwReferenceGeometryContainer referenceGeometry)
		{
			this.m_referenceGeometry = referenceGeometry;
			this.m_verticesToSmooth = new IwTArray<IwPolyVertex>(vertices);
		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			if (facesToSmooth != null)
			{
				Dictionary<IwPolyVertex, IwVector3d> verticesandmovements = new Dictionary<IwPolyVertex, IwVector3d>();
				// The brep smoothed is the one reached through the first face's first edge, not
				// the polyBrep argument.
				verticesandmovements = facesToSmooth[0].GetFirstPolyEdge().PolyBrep.SmoothPolygons(facesToSmooth, 5, strength, m_referenceGeometry, true, false);
				if (m_moveVertices == null)
				{
					// Every vertex of the brep gets an entry, which is zero when SmoothPolygons
					// did not move it.
					foreach (IwPolyVertex vertex in polyBrep.GetPolyVertices())
					{
						if (!verticesandmovements.ContainsKey(vertex))
						{
							verticesandmovements.Add(vertex, new IwVector3d());
						}
					}
					m_moveVertices = new IwMoveVerticesPMO(verticesandmovements, false);
				}
				else
				{
					// Reverting first makes the summed movements apply from the original points: a
					// vertex moved (0,0,1) on the first run and given (0,0,0.5) now is restored,
					// then moved by (0,0,1.5).
					Undo(polyBrep);
					foreach (IwPolyVertex vertex in verticesandmovements.Keys)
					{
						// The held map is keyed by each vertex's FirstPolyEdge.
						if (m_moveVertices.m_vertexMovements.ContainsKey(vertex.FirstPolyEdge))
						{
							m_moveVertices.m_vertexMovements[vertex.FirstPolyEdge] += verticesandmovements[vertex];
						}
						else
						{
							m_moveVertices.m_vertexMovements.Add(vertex.FirstPolyEdge, verticesandmovements[vertex]);
						}
					}
				}
				this.m_moveVertices.ExecuteCommand(polyBrep);

				return IwModelerErrorCodes.Success;
			}
			else
				IwAssert.Message("Unexpected code hit.  I didn't know how to catch this so let QZP know.");

			IwTArray<IwPolyVertex> vertexList = new IwTArray<IwPolyVertex>();
			if (this.m_verticesToSmooth != null)
			{
				IwTArray<IwPolyEdge> polyEdgeList = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyVertex> laminaVertexList = new IwTArray<IwPolyVertex>();

				// Only vertices that are neither lamina, wire nor standalone go into vertexList.
				foreach (IwPolyVertex vertex in m_verticesToSmooth)
				{
					if (vertex.IsLaminaVertex())
					{
						vertex.GetStartingPolyEdges(polyEdgeList);
						if (polyEdgeList.Size > 2)
						{
							laminaVertexList.Add(vertex);
						}
					}
					else if (!vertex.IsWireVertex() && !vertex.IsStandaloneVertex())
						vertexList.Add(vertex);
				}
			}
			else if (this.m_faceGroups != null)
			{
				IwTArray<IwPolyVertex> tempVertList = new IwTArray<IwPolyVertex>();
				IwTArray<IwPolyFace> facesInGroup = new IwTArray<IwPolyFace>();
				IwTArray<IwPolyFace> surroundingFaces = new IwTArray<IwPolyFace>();
				for (int groupIndex = 0; groupIndex < this.m_faceGroups.Size; ++groupIndex)
				{
					this.m_faceGroups.GetObjectsInGroup(groupIndex, facesInGroup);
					Dictionary<IwPolyFace, IwPolyFace> facesToConsider = new Dictionary<IwPolyFace, IwPolyFace>();
					Dictionary<IwPolyVertex, IwPolyVertex> considered = new Dictionary<IwPolyVertex, IwPolyVertex>();
					foreach (IwPolyFace face in facesInGroup)
					{
						facesToConsider.Add(face, face);
					}
					foreach (IwPolyFace face in facesInGroup)
					{
						face.GetPolyVertices(tempVertList);
						foreach (IwPolyVertex vertex in tempVertList)
						{
							// Within a group, a non-lamina vertex is smoothed only when every face
							// around it lies in that group; a vertex touching four faces, three of
							// them in the group, is skipped.
							if (!vertex.IsLaminaVertex() && !considered.ContainsKey(vertex))
							{
								considered.Add(vertex, vertex);
								vertex.GetPolyFaces(surroundingFaces);
								bool fullyEnclosed = true;
								foreach (IwPolyFace sfc in surroundingFaces)
								{
									if (!facesToConsider.ContainsKey(sfc))
									{
										fullyEnclosed = false;
										break;
									}
								}
								if (fullyEnclosed)
									vertexList.Add(vertex);
							}
						}
					}
				}
			}
			else
				Teltazo.SolidsSharp.Core.IwAssert.Fails();

			foreach (IwPolyVertex vert in vertexList)
			{
				// Records each vertex's id and point before smoothing; Undo reads these back.
				MoveVerticesUndoGet.Add(new KeyValuePair<int, IwVector3d>(vert.UniqueId, vert.Point));
			}
			IwQuadTessellatorCommon tesselator = new IwQuadTessellator(1, 180);
			// The tolerance passed is a hundred times the brep's, for example 0.1 for a brep
			// tolerance of 0.001.
			tesselator.SmoothInteriorVertices(vertexList, polyBrep.Tolerance * 100, m_referenceGeometry);
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
		{
			// Without m_moveVertices the stored old positions are restored instead.
			if (m_moveVertices == null)
			{
				// Only the first point stored for an id is kept, so a vertex recorded twice
				// returns to its earliest recorded point.
				Dictionary<int, IwVector3d> oldPoints = new Dictionary<int, IwVector3d>();
				foreach (KeyValuePair<int, IwVector3d> entry in MoveVerticesUndoGet)
				{
					if (!oldPoints.ContainsKey(entry.Key))
						oldPoints.Add(entry.Key, entry.Value);
				}
				Dictionary<IwPolyVertex, IwVector3d> movements = new Dictionary<IwPolyVertex, IwVector3d>();
				foreach (IwPolyVertex vertex in polyBrep.GetPolyVertices())
				{
					IwVector3d oldPoint;
					// Vertices with no recorded id are left out; one recorded at (1,1,1) and now
					// at (1,1,2) gets movement (0,0,-1).
					if (oldPoints.TryGetValue(vertex.UniqueId, out oldPoint))
					{
						IwVector3d currentPoint = vertex.Point;
						movements.Add(vertex, oldPoint - currentPoint);
					}
				}
				new IwMoveVerticesPMO(movements, false).ExecuteCommand(polyBrep);
				return IwModelerErrorCodes.Success;
			}
			m_moveVertices.Undo(polyBrep);
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
		{
			return IwModelerErrorCodes.Success;
		}
	}

}
