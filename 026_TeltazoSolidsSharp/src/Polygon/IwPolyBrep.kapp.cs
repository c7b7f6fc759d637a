using System;
using System.Collections.Generic;
using System.IO;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	public partial class IwPolyBrep
	{
		/// <summary>
		/// Which per-corner data CopyAttributesUsingIDs carries over.
		/// </summary>
		[Flags]
		public enum ReadOnlyCopyOptions
		{
			None = 0,
			Normals = 1,
			Uvs = 2
		}

		/// <summary>
		/// Writes this PolyBrep and its attributes (WriteToTopLevelDB) to a new MemoryStream,
		/// rewound so that ReadPolyBrepFromMemoryStream can read it straight away.
		/// </summary>
		public void WritePolyBrepToMemoryStream(out MemoryStream stream, int databaseVersion)
		{
			stream = new MemoryStream();
			IwDatabaseIO pDB = new IwDatabaseIO(IwIOType.WriteToDatabase, stream);
			WriteToTopLevelDB(pDB, databaseVersion);
			stream.Flush();
			stream.Position = 0;
		}

		/// <summary>
		/// For every edge of destination, finds the edge of this PolyBrep with the same unique id
		/// and copies the chosen corner data (the start vertex normal and/or UV held in the edge's
		/// auxiliary data) onto it. Edges with no counterpart are left as they are.
		/// </summary>
		public void CopyAttributesUsingIDs(IwPolyBrep destination, ReadOnlyCopyOptions eOptions)
		{
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			destination.GetPolyEdges(edges);
			foreach (IwPolyEdge edge in edges)
			{
				IwPolyEdge source = IDMappersGetPolyEdge(edge.UniqueId);
				if (source == null || !(source.AuxillaryEdgeData is IwPolyVertNormal sourceData))
					continue;
				if ((eOptions & ReadOnlyCopyOptions.Normals) != 0)
					edge.SetNormal(sourceData.m_vNormal);
				if ((eOptions & ReadOnlyCopyOptions.Uvs) != 0 && sourceData is IwPolyVertAuxData sourceAux)
				{
					IwPolyVertAuxData aux = edge.AuxillaryEdgeData as IwPolyVertAuxData;
					if (aux == null)
					{
						aux = new IwPolyVertAuxData();
						if (edge.AuxillaryEdgeData is IwPolyVertNormal oldNormal)
							aux.m_vNormal = oldNormal.m_vNormal;
						edge.SetAuxData(aux);
					}
					aux.m_vUV = sourceAux.m_vUV;
					aux.m_UVA = sourceAux.m_UVA;
				}
			}
		}

		/// <summary>
		/// As CanMakeEdgeBetweenVertices, but without the angle test at the vertices, so that it
		/// also works on non-planar faces: true if some face shared by the two vertices has an
		/// edge starting at each of them; rpStartEdge and rpEndEdge are then those edges (else null).
		/// </summary>
		public bool CanMakeEdgeBetweenVerticesNoGeometryCheck(IwPolyVertex pStartVertex, IwPolyVertex pEndVertex, ref IwPolyEdge rpStartEdge, ref IwPolyEdge rpEndEdge)
		{
			IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
			pStartVertex.FindPolyFacesBetween(pEndVertex, faces);
			foreach (IwPolyFace face in faces)
			{
				if (face.CanMakeManifoldEdgeNonPlanar(pStartVertex, pEndVertex, out IwPolyEdge startEdge, out IwPolyEdge endEdge))
				{
					rpStartEdge = startEdge;
					rpEndEdge = endEdge;
					return true;
				}
			}
			rpStartEdge = null;
			rpEndEdge = null;
			return false;
		}

		/// <summary>
		/// Removes the edges between coplanar faces that both belong to optFaces, merging those
		/// faces. With null, works on the whole PolyBrep (RemoveCoPlanarEdges()).
		/// </summary>
		public void RemoveCoPlanarEdges(IwTArray<IwPolyFace> optFaces)
		{
			if (optFaces == null)
			{
				RemoveCoPlanarEdges();
				return;
			}
			HashSet<IwPolyFace> faces = new HashSet<IwPolyFace>(optFaces);
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			foreach (IwPolyFace face in optFaces)
			{
				foreach (IwPolyEdge edge in face.GetPolyEdges())
				{
					IwPolyEdge radial = edge.Radial;
					// Each shared edge once, from its first face.
					if (radial != null && radial.PolyFace != face && faces.Contains(radial.PolyFace) && !edges.Contains(radial))
						edges.Add(edge);
				}
			}
			HashSet<IwPolyEdge> removed = new HashSet<IwPolyEdge>();
			IwTArray<IwPolyEdge> removedNow = new IwTArray<IwPolyEdge>();
			foreach (IwPolyEdge edge in edges)
			{
				// Merges recycle edges; an edge whose faces have left the set is skipped.
				if (removed.Contains(edge) || edge.PolyFace == null || edge.Radial == null ||
					!faces.Contains(edge.PolyFace) || !faces.Contains(edge.Radial.PolyFace) || edge.PolyFace == edge.Radial.PolyFace)
					continue;
				if (RemoveEdgeBetweenCoplanarFaces(edge, false, removedNow))
				{
					foreach (IwPolyEdge removedEdge in removedNow)
						removed.Add(removedEdge);
				}
			}
		}
	}
}
