/*
 * Replaces a set of faces with a new quad paving laid over a reference surface. The whole brep is
 * first written to the undo stream, and incremental undo is turned off. RemoveInteriorEdges merges
 * the faces, and the result is copied into a scratch brep and paved with quads sized from the
 * average edge length. Unless SkipMoveVerticesBack is set, vertices that survive the paving take
 * back the positions of their mapped partners. The originals are then deleted and the quads copied
 * back and collected in m_resultingFaces. Finally normals are recomputed, the brep is sewn and new
 * IDs are assigned. Undo reloads the stream, and Update reports UnknownError.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class IwRequadizePMO : IwPolyModelingOperation
	{
		[NonSerialized] protected IwTArray<IwPolyFace> m_interiorFaces;
		[NonSerialized] public IwTArray<IwPolyFace> m_resultingFaces;
		/// <summary>
		/// The surface the quad tessellator paves onto; the constructor requires it to be non-null.
		/// </summary>
		[NonSerialized] protected IwSurface m_surface;
		
		// set this to true when tweaking the interior polygon seams using the mouse in SetNGoPickerState
		[NonSerialized] public bool SkipMoveVerticesBack;
		public IwRequadizePMO(IwTArray<IwPolyFace> interiorFaces, IwSurface referenceGeometry)
		{
			if (interiorFaces == null) throw new ArgumentNullException("loop");
			if (referenceGeometry == null) throw new ArgumentNullException("referenceGeometry");
			m_interiorFaces = interiorFaces;
			m_surface = referenceGeometry;
		}
		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			if (m_interiorFaces != null)
			{
				// The snapshot is written before any change, and UndoDisabled then stops per-step
				// recording, because Undo restores everything from this stream.
				WritePolyBrepToUndoStream(polyBrep);
				UndoDisabled = true;

				// The faces returned here are the ones that will be copied, paved and later
				// deleted from polyBrep.
				IwTArray<IwPolyFace> polyFacesToBeAdded = polyBrep.RemoveInteriorEdges(m_interiorFaces);
				
				var origVertsAndCopied = new Dictionary<object, object>();
				// CopyFacesFrom fills both maps; the face map is later indexed by a source face to
				// get its copy.
				var origFacesAndCopied = new Dictionary<object, object>();

				var polyBrepFacesToBeAdded = new IwPolyBrep(polyBrep.Tolerance);
				polyBrepFacesToBeAdded.CopyFacesFrom(polyBrep, polyFacesToBeAdded, false, true, origVertsAndCopied, origFacesAndCopied, false, false);

				var vertPairs = new Dictionary<int, IwPolyEdge>();
				foreach (KeyValuePair<object, object> kvp in origVertsAndCopied)
				{
					var newVert = kvp.Key as IwPolyEdge;
					if (newVert != null)
					{
						var oldVert = kvp.Value as IwPolyEdge;
						newVert.UniqueId = oldVert.UniqueId;
						if (!oldVert.IsLamina())
						{
							vertPairs.Add(oldVert.UniqueId, oldVert.Radial);
						}
					}
				}

				
				IwTArray<IwPolyFace> facesToBeRequadized = new IwTArray<IwPolyFace>();
				
				//Find avg size of quads.
				double avgLength = 0;
				int edgeCount = 0;
				foreach (var face in polyFacesToBeAdded )
				{
					IwPolyFace nFace = origFacesAndCopied[face] as IwPolyFace;
					facesToBeRequadized.Add(nFace);
					foreach (IwPolyEdge edg in nFace.GetPolyEdges())
					{
						avgLength += edg.Length();
						edgeCount += 1;
					}
				}

				IwQuadTessellator quadTes = new IwQuadTessellator(avgLength/edgeCount * 1.3,180);
				
				quadTes.Pave3DFacesWithQuads(facesToBeRequadized, QuadSizes.EdgeAverage, m_surface);

				// we skip the move vertices back process if we are tweaking polygon seams using the mouse in SetNGoPickerState
				if (!SkipMoveVerticesBack)
				{
					// Pairs in which the paving has disposed either vertex are skipped; each
					// surviving key vertex takes the point of its value vertex.
					foreach (KeyValuePair<object, object> kvp in origVertsAndCopied)
					{
						IwPolyVertex v1 = kvp.Key as IwPolyVertex;
						if (v1 != null && !((IwAObject)v1).IsDisposed)
						{
							IwPolyVertex v2 = kvp.Value as IwPolyVertex;
							if (v2 != null && !((IwAObject)v2).IsDisposed)
								v1.Point = v2.Point;
						}
					}
				}

				// Here we create a new PolyBrep containing the newly quadrangulated faces
				// and move it back onto the origional polybrep. 
				polyBrepFacesToBeAdded.IDMappersClear();

				// The scratch faces are captured before copying, so they can index the face map
				// afterwards.
				var quadrangulatedFaces = polyBrepFacesToBeAdded.GetPolyFaces();

				// remove the original polyfaces from polyBrep
				polyBrep.DeletePolyFaces(polyFacesToBeAdded, false, true, true);

				// The same maps are refilled, so origFacesAndCopied then maps each scratch face to
				// its copy in polyBrep.
				polyBrep.CopyFacesFrom(polyBrepFacesToBeAdded, quadrangulatedFaces, false, true,
					origVertsAndCopied, origFacesAndCopied, false, false);
				// The list is reused across executions: it is reset rather than reallocated.
				if (m_resultingFaces == null)
					m_resultingFaces = new IwTArray<IwPolyFace>();
				else
					m_resultingFaces.ReSet();
				foreach (var face in quadrangulatedFaces)
				{
					var newFace = origFacesAndCopied[face] as IwPolyFace;
					if (newFace != null)
						m_resultingFaces.Add(newFace);
				}

				// GetNormal(true) is called on every face in the brep, not only on the new ones.
				foreach (IwPolyFace face in polyBrep.GetPolyFaces())
				{
					face.GetNormal(true);
				}

				double tolerance = polyBrep.Tolerance;
				int r;
				int attempts;
				// Sews at the brep's own tolerance; the two counts it returns are not used.
				polyBrep.Sew(tolerance, true, false, false, out r, out attempts, false, false, null, true);
						// IDs are assigned only after sewing, once the final topology exists.
						polyBrep.IDMappersAssignIDsToNewTopology();

			}
			return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
		{

			return UpdatePolyBrepFromUndoStream(polyBrep); 
		}
		
		public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
		{
			return IwModelerErrorCodes.UnknownError;
		}
	}
}
