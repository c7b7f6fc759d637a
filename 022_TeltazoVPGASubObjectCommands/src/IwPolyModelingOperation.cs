/*
 * Defines the abstract base for mesh edits on an IwPolyBrep that can be rolled back. Subclasses
 * implement ExecuteCommandInternal and Update and do their work through the helpers here. Unless
 * UndoDisabled is set, those helpers change the mesh and also append what they did to lazily
 * created undo lists, keyed by element UniqueId rather than by object reference. Undo resolves
 * those ids through the brep's ID mappers and replays the lists in a fixed order, clearing most of
 * them as it goes; ExecuteCommand calls it when an IwException escapes. Beside the lists sit a
 * whole-brep binary snapshot and serialized copies of faces moved out by ExtractFaces, which the
 * extract, reattach and undo-extract methods build on. The remaining helpers build geometry:
 * bridging strips between edge loops, quad grids, face and edge splits, and extrusion of lamina
 * edges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Graphics;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// The class is binary-serializable, so the undo lists travel with it, while the
	/// [NonSerialized] pair arrays below come back null after deserialization.
	/// </summary>
	[Serializable]
	public abstract class IwPolyModelingOperation : IDisposable
	{
		#region Class Data
		/// <summary>
		/// Pair arrays of vertices, edges and faces kept on the operation for subclasses; as
		/// [NonSerialized] fields they are skipped by the formatter and are null after
		/// deserialization.
		/// </summary>
		[NonSerialized]
		public IwTArray<Tuple<IwPolyVertex, IwPolyVertex>> CopiedVertices;
		[NonSerialized]
		public IwTArray<Tuple<IwPolyVertex, IwPolyVertex>> SplitVertices;
		[NonSerialized]
		public IwTArray<Tuple<IwPolyEdge, IwPolyEdge>> CopiedEdges;
		[NonSerialized]
		public IwTArray<Tuple<IwPolyEdge, IwPolyEdge>> SplitEdges;
		[NonSerialized]
		public IwTArray<Tuple<IwPolyFace, IwPolyFace>> CopiedFaces;
		/// <summary>
		/// Whole-brep snapshot written by WritePolyBrepToUndoStream and consumed by
		/// UpdatePolyBrepFromUndoStream, which disposes it; null means no snapshot is held.
		/// </summary>
		private MemoryStream PolyBrepInStream;

		/// <summary>
		/// Undo lists store UniqueIds rather than object references, so entries can be resolved
		/// again through the brep's ID mappers after topology has changed. Each list starts null
		/// and is created by its matching Get property on first record, and Undo skips a null list.
		/// This one holds (edge id, radial id) pairs of edges made lamina by SplitMeshAtEdges,
		/// which are glued back together on undo.
		/// </summary>
		private IwTArray<KeyValuePair<int, int>> MakeLaminaEdgesUndo { get; set; }
		/// <summary>
		/// (new vertex id, original vertex id) pairs from SplitMeshAtEdges; on undo the new vertex
		/// is glued onto the original one.
		/// </summary>
		private IwTArray<KeyValuePair<int, int>> SplitVerticesUndo { get; set; }
		/// <summary>
		/// (vertex id, position before the move) pairs, replayed from the end, so a vertex moved
		/// twice ends at its earliest recorded position.
		/// </summary>
		private IwTArray<KeyValuePair<int, IwVector3d>> MoveVerticesUndo { get; set; }
		/// <summary>
		/// Ids of faces created by the operation; Undo deletes them only after split vertices have
		/// been glued back.
		/// </summary>
		private IwTArray<int> MakeFacesUndo { get; set; }
		/// <summary>
		/// Ids of faces that Undo deletes early, before any faces removed by the operation are
		/// restored.
		/// </summary>
		private IwTArray<int> MakeFacesUndoFirst { get; set; }
		private IwTArray<int> MakeVerticesUndo { get; set; }
		/// <summary>
		/// Ids of the new edges produced by vertex splits; undo removes the inserted vertex through
		/// each of them.
		/// </summary>
		private IwTArray<int> MakeVertexSplitPolyEdgeUndo { get; set; }
		private IwTArray<int> MakeSingleVertexLoopInFaceUndo { get; set; }
		private IwTArray<int> MakeEdgeSplitFaceUndo { get; set; }
		/// <summary>
		/// Detached breps whose faces Undo moves back into the mesh, newest first.
		/// </summary>
		private IwTArray<IwPolyBrep> DeleteFacesUndo { get; set; }
		/// <summary>
		/// Serialized detached breps recorded by ExtractFaces; Undo rebuilds a brep from each
		/// stream and moves its faces back.
		/// </summary>
		private IwTArray<MemoryStream> DeleteFacesUndoStreams;
		private IwTArray<int> MakeFaceFromWiresUndo { get; set; }
		private IwTArray<int> MakeWireEdgeUndo { get; set; }
		/// <summary>
		/// (lamina edge id, removed wire id) pairs, so that undo can recreate each wire under its
		/// original id.
		/// </summary>
		private IwTArray<KeyValuePair<int, int>> RemoveWiresFromLaminasUndo { get; set; }
		/// <summary>
		/// Ids of wire edges placed on lamina edges; undo strips the wire from the lamina edge that
		/// is each wire's radial.
		/// </summary>
		private IwTArray<int> NewWireEdgeHalfsUndo { get; set; }
		private IwTArray<KeyValuePair<int, IwAttribute>> RemoveFaceAttributesUndo { get; set; }
		private IwTArray<KeyValuePair<int, int>> AddFaceAttributesUndo { get; set; }
		/// <summary>
		/// (face id, material before the change) pairs recorded by SetMatieralOnFaces.
		/// </summary>
		private IwTArray<KeyValuePair<int, int>> SetFaceMaterialUndo { get; set; }
		private IwTArray<KeyValuePair<int, IwAttribute>> RemoveEdgeAttributesUndo { get; set; }
		private IwTArray<KeyValuePair<int, IwAttribute>> RemoveVertexAttributesUndo { get; set; }
		private IwTArray<KeyValuePair<int, int>> AddEdgeAttributesUndo { get; set; }
		private IwTArray<KeyValuePair<int, int>> AddVertexAttributesUndo { get; set; }
		/// <summary>
		/// (edge id, point) pairs; undo inserts a vertex back at the point by splitting that edge.
		/// </summary>
		private IwTArray<KeyValuePair<int, IwVector3d>> RemoveVertexUndo { get; set; }

		/// <summary>
		/// Called by the formatter before this object's fields are read back.
		/// </summary>
		[OnDeserializing]
		public void OnDeseralizingPMO(StreamingContext sc)
		{
			this.DeleteFacesUndoStreams = null;
		}
		#endregion
		/// <summary>
		/// Lazy accessor used by the recording helpers: the list is created empty on first use.
		/// Readers in this class check the backing property for null instead, so reading never
		/// allocates.
		/// </summary>
		protected internal IwTArray<KeyValuePair<int, int>> MakeLaminaEdgesUndoGet
		{
			get
			{
				if (this.MakeLaminaEdgesUndo == null)
				{
					this.MakeLaminaEdgesUndo = new IwTArray<KeyValuePair<int, int>>();
				}
				return this.MakeLaminaEdgesUndo;
			}
		}

		protected internal IwTArray<KeyValuePair<int, int>> SplitVerticesUndoGet
		{
			get
			{
				if (this.SplitVerticesUndo == null)
				{
					this.SplitVerticesUndo = new IwTArray<KeyValuePair<int, int>>();
				}
				return this.SplitVerticesUndo;
			}
		}

		protected internal IwTArray<KeyValuePair<int, IwVector3d>> MoveVerticesUndoGet
		{
			get
			{
				if (this.MoveVerticesUndo == null)
				{
					this.MoveVerticesUndo = new IwTArray<KeyValuePair<int, IwVector3d>>();
				}
				return this.MoveVerticesUndo;
			}
		}

		protected internal IwTArray<int> MakeFacesUndoGet
		{
			get
			{
				if (this.MakeFacesUndo == null)
				{
					this.MakeFacesUndo = new IwTArray<int>();
				}
				return this.MakeFacesUndo;
			}
		}

		protected internal IwTArray<int> MakeFacesUndoFirstGet
		{
			get
			{
				if (this.MakeFacesUndoFirst == null)
				{
					this.MakeFacesUndoFirst = new IwTArray<int>();
				}
				return this.MakeFacesUndoFirst;
			}
		}

		protected internal IwTArray<int> MakeVerticesUndoGet
		{
			get
			{
				if (this.MakeVerticesUndo == null)
				{
					this.MakeVerticesUndo = new IwTArray<int>();
				}
				return this.MakeVerticesUndo;
			}
		}

		protected internal IwTArray<int> MakeVertexSplitPolyEdgeUndoGet
		{
			get
			{
				if (this.MakeVertexSplitPolyEdgeUndo == null)
				{
					this.MakeVertexSplitPolyEdgeUndo = new IwTArray<int>();
				}
				return this.MakeVertexSplitPolyEdgeUndo;
			}
		}

		protected internal IwTArray<int> MakeSingleVertexLoopInFaceUndoGet
		{
			get
			{
				if (this.MakeSingleVertexLoopInFaceUndo == null)
				{
					this.MakeSingleVertexLoopInFaceUndo = new IwTArray<int>();
				}
				return this.MakeSingleVertexLoopInFaceUndo;
			}
		}

		protected internal IwTArray<int> MakeEdgeSplitFaceUndoGet
		{
			get
			{
				if (this.MakeEdgeSplitFaceUndo == null)
				{
					this.MakeEdgeSplitFaceUndo = new IwTArray<int>();
				}
				return this.MakeEdgeSplitFaceUndo;
			}
		}

		/// <summary>
		/// Serializes the brep into a new memory stream through WritePolyBrepToMemoryStream and
		/// appends the stream. Undo and UndoExtractedBrepOperation read the streams back newest
		/// first, and Dispose releases them.
		/// </summary>
		protected internal void DeleteFacesUndoStreamsAddBrep(IwPolyBrep polyBrep)
		{
			MemoryStream ms;
			polyBrep.WritePolyBrepToMemoryStream(out ms);
			if (this.DeleteFacesUndoStreams == null)
			{
				this.DeleteFacesUndoStreams = new IwTArray<MemoryStream>();
			}
			this.DeleteFacesUndoStreams.Add(ms);
		}

		protected internal IwTArray<int> MakeFaceFromWiresUndoGet
		{
			get
			{
				if (this.MakeFaceFromWiresUndo == null)
				{
					this.MakeFaceFromWiresUndo = new IwTArray<int>();
				}
				return this.MakeFaceFromWiresUndo;
			}
		}

		protected internal IwTArray<int> MakeWireEdgeUndoGet
		{
			get
			{
				if (this.MakeWireEdgeUndo == null)
				{
					this.MakeWireEdgeUndo = new IwTArray<int>();
				}
				return this.MakeWireEdgeUndo;
			}
		}

		protected internal IwTArray<KeyValuePair<int, int>> RemoveWiresFromLaminasUndoGet
		{
			get
			{
				if (this.RemoveWiresFromLaminasUndo == null)
				{
					this.RemoveWiresFromLaminasUndo = new IwTArray<KeyValuePair<int, int>>();
				}
				return this.RemoveWiresFromLaminasUndo;
			}
		}

		protected internal IwTArray<int> NewWireEdgeHalfsUndoGet
		{
			get
			{
				if (this.NewWireEdgeHalfsUndo == null)
				{
					this.NewWireEdgeHalfsUndo = new IwTArray<int>();
				}
				return this.NewWireEdgeHalfsUndo;
			}
		}

		protected internal IwTArray<KeyValuePair<int, IwAttribute>> RemoveFaceAttributesUndoGet
		{
			get
			{
				if (this.RemoveFaceAttributesUndo == null)
				{
					this.RemoveFaceAttributesUndo = new IwTArray<KeyValuePair<int, IwAttribute>>();
				}
				return this.RemoveFaceAttributesUndo;
			}
		}

		protected internal IwTArray<KeyValuePair<int, int>> AddFaceAttributesUndoGet
		{
			get
			{
				if (this.AddFaceAttributesUndo == null)
				{
					this.AddFaceAttributesUndo = new IwTArray<KeyValuePair<int, int>>();
				}
				return this.AddFaceAttributesUndo;
			}
		}

		protected internal IwTArray<KeyValuePair<int, int>> SetFaceMaterialUndoGet
		{
			get
			{
				if (this.SetFaceMaterialUndo == null)
				{
					this.SetFaceMaterialUndo = new IwTArray<KeyValuePair<int, int>>();
				}
				return this.SetFaceMaterialUndo;
			}
		}

		protected internal IwTArray<KeyValuePair<int, IwAttribute>> RemoveEdgeAttributesUndoGet
		{
			get
			{
				if (this.RemoveEdgeAttributesUndo == null)
				{
					this.RemoveEdgeAttributesUndo = new IwTArray<KeyValuePair<int, IwAttribute>>();
				}
				return this.RemoveEdgeAttributesUndo;
			}
		}

		protected internal IwTArray<KeyValuePair<int, IwAttribute>> RemoveVertexAttributesUndoGet
		{
			get
			{
				if (this.RemoveVertexAttributesUndo == null)
				{
					this.RemoveVertexAttributesUndo = new IwTArray<KeyValuePair<int, IwAttribute>>();
				}
				return this.RemoveVertexAttributesUndo;
			}
		}

		protected internal IwTArray<KeyValuePair<int, int>> AddEdgeAttributesUndoGet
		{
			get
			{
				if (this.AddEdgeAttributesUndo == null)
				{
					this.AddEdgeAttributesUndo = new IwTArray<KeyValuePair<int, int>>();
				}
				return this.AddEdgeAttributesUndo;
			}
		}

		protected internal IwTArray<KeyValuePair<int, int>> AddVertexAttributesUndoGet
		{
			get
			{
				if (this.AddVertexAttributesUndo == null)
				{
					this.AddVertexAttributesUndo = new IwTArray<KeyValuePair<int, int>>();
				}
				return this.AddVertexAttributesUndo;
			}
		}

		protected internal IwTArray<KeyValuePair<int, IwVector3d>> RemoveVertexUndoGet
		{
			get
			{
				if (this.RemoveVertexUndo == null)
				{
					this.RemoveVertexUndo = new IwTArray<KeyValuePair<int, IwVector3d>>();
				}
				return this.RemoveVertexUndo;
			}
		}

		/// <summary>
		/// All undo state starts null; lists are created only when something is recorded, so an
		/// operation that records nothing allocates none.
		/// </summary>
		protected IwPolyModelingOperation()
		{
			this.PolyBrepInStream = null;
			this.MakeLaminaEdgesUndo = null;
			this.SplitVerticesUndo = null;
			this.MoveVerticesUndo = null;
			this.MakeFacesUndo = null;
			this.MakeFacesUndoFirst = null;
			this.MakeVerticesUndo = null;
			this.MakeVertexSplitPolyEdgeUndo = null;
			this.MakeSingleVertexLoopInFaceUndo = null;
			this.MakeEdgeSplitFaceUndo = null;
			this.MakeFaceFromWiresUndo = null;
			this.MakeWireEdgeUndo = null;
			this.RemoveWiresFromLaminasUndo = null;
			this.NewWireEdgeHalfsUndo = null;
			this.RemoveFaceAttributesUndo = null;
			this.AddFaceAttributesUndo = null;
			this.SetFaceMaterialUndo = null;
			this.RemoveEdgeAttributesUndo = null;
			this.RemoveVertexAttributesUndo = null;
			this.AddEdgeAttributesUndo = null;
			this.AddVertexAttributesUndo = null;
			this.RemoveVertexUndo = null;
			this.DeleteFacesUndoStreams = null;
		}

		/// <summary>
		/// Runs the managed cleanup, then SuppressFinalize stops any finalizer from running for
		/// this object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);		
		}

		/// <summary>
		/// With disposing true, releases the snapshot stream, the id-based undo lists and the
		/// serialized face streams. The lists are disposed, but their references are left in place.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Nulled so that a second Dispose call skips it.
				if (this.PolyBrepInStream != null)
				{
					this.PolyBrepInStream.Dispose();
					this.PolyBrepInStream = null;
				}

				if (this.AddEdgeAttributesUndo != null)
				{
					this.AddEdgeAttributesUndo.Dispose();
				}

				if (this.AddVertexAttributesUndo != null)
				{
					this.AddVertexAttributesUndo.Dispose();
				}

				if (this.AddFaceAttributesUndo != null)
				{
					this.AddFaceAttributesUndo.Dispose();
				}

				if (this.MakeEdgeSplitFaceUndo != null)
				{
					this.MakeEdgeSplitFaceUndo.Dispose();
				}

				if (this.MakeFaceFromWiresUndo != null)
				{
					this.MakeFaceFromWiresUndo.Dispose();
				}

				if (this.MakeFacesUndo != null)
				{
					this.MakeFacesUndo.Dispose();
				}

				if (this.MakeFacesUndoFirst != null)
				{
					this.MakeFacesUndoFirst.Dispose();
				}

				if (this.MakeLaminaEdgesUndo != null)
				{
					this.MakeLaminaEdgesUndo.Dispose();
				}

				if (this.MakeSingleVertexLoopInFaceUndo != null)
				{
					this.MakeSingleVertexLoopInFaceUndo.Dispose();
				}

				if (this.MakeVertexSplitPolyEdgeUndo != null)
				{
					this.MakeVertexSplitPolyEdgeUndo.Dispose();
				}

				if (this.MakeVerticesUndo != null)
				{
					this.MakeVerticesUndo.Dispose();
				}

				if (this.MakeWireEdgeUndo != null)
				{
					this.MakeWireEdgeUndo.Dispose();
				}

				if (this.MoveVerticesUndo != null)
				{
					this.MoveVerticesUndo.Dispose();
				}

				if (this.NewWireEdgeHalfsUndo != null)
				{
					this.NewWireEdgeHalfsUndo.Dispose();
				}

				if (this.RemoveEdgeAttributesUndo != null)
				{
					this.RemoveEdgeAttributesUndo.Dispose();
				}

				if (this.RemoveVertexAttributesUndo != null)
				{
					this.RemoveVertexAttributesUndo.Dispose();
				}

				if (this.RemoveFaceAttributesUndo != null)
				{
					this.RemoveFaceAttributesUndo.Dispose();
				}

				if (this.SetFaceMaterialUndo != null)
				{
					this.SetFaceMaterialUndo.Dispose();
				}

				if (this.RemoveVertexUndo != null)
				{
					this.RemoveVertexUndo.Dispose();
				}

				if (this.RemoveWiresFromLaminasUndo != null)
				{
					this.RemoveWiresFromLaminasUndo.Dispose();
				}

				if (this.SplitVerticesUndo != null)
				{
					this.SplitVerticesUndo.Dispose();
				}
				
				// DisposeContents releases each stored MemoryStream before the array itself is
				// disposed.
				if (this.DeleteFacesUndoStreams != null)
				{
					this.DeleteFacesUndoStreams.DisposeContents();
					this.DeleteFacesUndoStreams.Dispose();
				}		
			}
		}

		#region Public Methods

		/// <summary>    
		/// Executes the operation on the given poly brep. If the operation throws, 
		/// the recorded changes are undone and an error code is returned.
		/// </summary>     
		public IwModelerErrorCodes ExecuteCommand(IwPolyBrep polyBrep)
		{
			// Only IwException triggers the rollback, and Undo then replays whatever the lists
			// hold at the moment of the throw. Any other exception type propagates and leaves the
			// mesh as it was when it was thrown.
			try
			{
				return this.ExecuteCommandInternal(polyBrep);
			}
			catch (IwException)
			{
				this.Undo(polyBrep);
				return IwModelerErrorCodes.UnknownError;
			}
		}

		/// <summary>
		/// Performs the actual edit; implementations change the mesh through the recording helpers
		/// below so that ExecuteCommand's rollback can reverse them.
		/// </summary>
		protected abstract IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep);

		public abstract IwModelerErrorCodes Update(IwPolyBrep polyBrep);

		/// <summary>
		/// When true, most recording helpers skip appending to the undo lists, and
		/// WritePolyBrepToUndoStream returns without taking a snapshot.
		/// </summary>
		public bool UndoDisabled
		{
			get;
			set;
		}

		/// <summary>
		/// Exchanges the move-undo lists of two operations by reference; either side may be null,
		/// and no entries are copied.
		/// </summary>
		public void SwapMoveUndo(IwPolyModelingOperation previous)
		{
			IwTArray<KeyValuePair<int, IwVector3d>> moveUndo = previous.MoveVerticesUndo;
			previous.MoveVerticesUndo = this.MoveVerticesUndo;
			this.MoveVerticesUndo = moveUndo;
		}

		/// <summary>
		/// Scans every edge once. The starting minimum is a tenth of double.MaxValue and stays
		/// there if the brep has no edges, in which case the average is 0.0 divided by zero, which
		/// is NaN. Example: lengths 1, 2 and 3 give a minEdgeSize of 1 and an averageEdgeSize of 2.
		/// </summary>
		public static void ComputeMinAndAverageEdgeSize(IwPolyBrep polyBrep, out double averageEdgeSize, out double minEdgeSize)
		{
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			polyBrep.GetPolyEdges(edges);
			minEdgeSize = 1.7976931348623158e+307;
			double total = 0.0;
			foreach (IwPolyEdge edge in edges)
			{
				double length = edge.Length();
				if (length < minEdgeSize)
				{
					minEdgeSize = length;
				}
				total += length;
			}
			averageEdgeSize = total / edges.Size;
		}

		/// <summary>
		/// Resolves the recorded ids against the current brep, so edges that no longer exist are
		/// skipped. Face-split edges come first, then wire edges, each in recording order.
		/// </summary>
		public IwModelerErrorCodes GetNewEdgesCreatedByOperation(IwPolyBrep polyBrep, IwTArray<IwPolyEdge> newEdges)
		{
			newEdges.ReSet();
			if (this.MakeEdgeSplitFaceUndo != null)
			{
				foreach (int id in this.MakeEdgeSplitFaceUndo)
				{
					IwPolyEdge edge = polyBrep.IDMappersGetPolyEdge(id);
					if (edge != null)
					{
						newEdges.Add(edge);
					}
				}
			}
			if (this.MakeWireEdgeUndo != null)
			{
				foreach (int id in this.MakeWireEdgeUndo)
				{
					IwPolyEdge edge = polyBrep.IDMappersGetPolyEdge(id);
					if (edge != null)
					{
						newEdges.Add(edge);
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Faces from MakeFacesUndo are added without a null check; for each face-split edge, the
		/// face on its radial half is reported.
		/// </summary>
		public IwModelerErrorCodes GetNewFacesCreatedByOperation(IwPolyBrep polyBrep, IwTArray<IwPolyFace> newFaces)
		{
			newFaces.ReSet();
			if (this.MakeFacesUndo != null)
			{
				foreach (int id in this.MakeFacesUndo)
				{
					newFaces.Add(polyBrep.IDMappersGetPolyFace(id));
				}
			}
			if (this.MakeEdgeSplitFaceUndo != null)
			{
				foreach (int id in this.MakeEdgeSplitFaceUndo)
				{
					IwPolyEdge edge = polyBrep.IDMappersGetPolyEdge(id);
					if (edge != null)
					{
						newFaces.Add(edge.Radial.PolyFace);
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Only ever sets the flag; vertices whose ids are absent keep their current IsSubDCorner
		/// value.
		/// </summary>
		public static void SetVertexCornerFlags(
			IwPolyBrep destination,
			HashSet<int> cornerIds)
		{
			IwTArray<IwPolyVertex> destVertices = new IwTArray<IwPolyVertex>();
			destination.GetPolyVertices(destVertices);
			foreach (var destVtx in destVertices)
			{
				if (cornerIds.Contains(destVtx.UniqueId))
				{
					destVtx.IsSubDCorner = true;
				}
			}
		}

		/// <summary>
		/// Restores positions without notifying the faces, unlike the move step inside Undo. The
		/// list is cleared afterwards so the same positions cannot be replayed twice.
		/// </summary>
		public virtual IwModelerErrorCodes UndoVertexMovement(IwPolyBrep polyBrep)
		{
			if (this.MoveVerticesUndo != null)
			{
				for (int i = MoveVerticesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, IwVector3d> idLocPair = this.MoveVerticesUndo[i];
					IwPolyVertex vert = polyBrep.IDMappersGetPolyVertex(idLocPair.Key);
					if (vert != null)
					{
						vert.Point = idLocPair.Value;
					}
				}
				this.MoveVerticesUndo.ReSet();
			}

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Replaces any earlier snapshot. If serialization fails, it asserts and keeps no snapshot
		/// but still returns Success; the failure only shows later, when
		/// UpdatePolyBrepFromUndoStream finds the stream null.
		/// </summary>
		public IwModelerErrorCodes WritePolyBrepToUndoStream(IwPolyBrep polyBrep)
		{
			if (this.UndoDisabled)
			{
				return IwModelerErrorCodes.Success;
			}
			if (this.PolyBrepInStream != null)
			{
				this.PolyBrepInStream.Dispose();
				this.PolyBrepInStream = null;
			}

			this.PolyBrepInStream = new MemoryStream();
			BinaryFormatter bf = new BinaryFormatter();
			try
			{
				bf.Serialize(this.PolyBrepInStream, polyBrep);
				PolyBrepInStream.Flush();
				// Rewound so that the restore can deserialize from the start.
				PolyBrepInStream.Position = 0;
			}
			catch
			{
				IwAssert.Message("Unable to make undo backup for Brep");
				this.PolyBrepInStream.Dispose();
				this.PolyBrepInStream = null;
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Restores the snapshot into the given brep object by deserializing a copy and moving its
		/// contents across, so references to polyBrep held elsewhere stay valid. The snapshot is
		/// consumed: it is disposed and nulled, so a second call asserts and returns UnknownError.
		/// </summary>
		public IwModelerErrorCodes UpdatePolyBrepFromUndoStream(IwPolyBrep polyBrep)
		{
			if (this.PolyBrepInStream == null)
			{
				IwAssert.Fails();
				return IwModelerErrorCodes.UnknownError;
			}
			BinaryFormatter bf = new BinaryFormatter();

			// A stream that can no longer be read is bypassed by wrapping its underlying buffer in
			// a new stream.
			if (this.PolyBrepInStream.CanRead == false)
			{
				MemoryStream copiedTempStream = new MemoryStream(this.PolyBrepInStream.GetBuffer());
				copiedTempStream.Position = 0;
				IwPolyBrep readPolyBrep = (IwPolyBrep)bf.Deserialize(copiedTempStream);
				readPolyBrep.MoveContentsTo(polyBrep);
				readPolyBrep.Dispose();
			}
			else
			{
				this.PolyBrepInStream.Position = 0;
				IwPolyBrep readPolyBrep = (IwPolyBrep)bf.Deserialize(this.PolyBrepInStream);
				readPolyBrep.MoveContentsTo(polyBrep);
				readPolyBrep.Dispose();
			}
			this.PolyBrepInStream.Dispose();
			this.PolyBrepInStream = null;

			return IwModelerErrorCodes.Success;
		}
		#region Poly Brep Extraction and Reattachment

		/// <summary>
		/// Extracts the faces given and maintains the center lamina edge connection.
		/// The extracted brep can be inserted back into the base brep with all 
		/// history for undo and redo going backwards through time from its extraction.
		/// </summary>
		/// <params name="polyBrep"> The polybrep to extract a small subset brep from. </params>
		/// <params name="faces"> The faces to extract. They must make up a brep themselves. </params>
		/// <params name="extractedBrep"> The extracted brep for return. </params>
		public IwModelerErrorCodes CreateExtractedBrep(
			IwPolyBrep polyBrep, 
			IwTArray<IwPolyFace> faces, 
			out IwPolyBrep extractedBrep)
		{
			// Splits the mesh along the boundary of the given faces so that they hold their own
			// vertices, cleans up what the split left behind, and then moves the faces into a
			// detached brep through ExtractFaces. The split records its lamina-edge and
			// split-vertex pairs, which ReattachExtractedBrep and UndoExtractedBrepOperation later
			// use to glue the seam back.
			IwTArray<IwPolyEdge> edgesOnFaces = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> newWireEdges = new IwTArray<IwPolyEdge>();
			IwPolyModelerFunctions.GetEdgesSurroundingFaces(faces, edgesOnFaces);

			Dictionary<IwPolyVertex, IwPolyVertex> oldVertexToNewVertexMap = new Dictionary<IwPolyVertex, IwPolyVertex>();
			Dictionary<IwPolyVertex, IwPolyVertex> newVertexToOldVertexMap = new Dictionary<IwPolyVertex, IwPolyVertex>();
			// Endpoints are collected before splitting, because the split swaps new vertices into
			// the boundary edges.
			IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
			foreach (IwPolyEdge edge in edgesOnFaces)
			{
				vertices.AddUnique(edge.StartVertex);
				vertices.AddUnique(edge.EndVertex);
			}

			// With splitForExtractMerge true, boundary edges that are already lamina or wire are
			// not split and their slot in newWireEdges stays unset, hence the null check below.
			SplitMeshAtEdges(edgesOnFaces, faces, false, true, newWireEdges, null, oldVertexToNewVertexMap, newVertexToOldVertexMap);

			foreach (IwPolyEdge edge in newWireEdges)
			{
				if (edge != null)
				{
					vertices.AddUnique(edge.StartVertex);
					vertices.AddUnique(edge.EndVertex);
					if(edge.IsWire())
					{
						// Wire halves left on the outer side of the seam are deleted so the
						// remaining mesh carries no dangling wires.
						polyBrep.DeleteWireEdge(edge);
					}
				}
			}

			//delete the floating vertices.
			foreach (IwPolyVertex vertex in vertices)
			{
				// Only vertices that lost every edge are deleted; vertices still shared with other
				// faces stay.
				if (vertex.IsStandaloneVertex())
				{
					polyBrep.DeleteStandalonePolyVertex(vertex);
				}
			}

			// ExtractFaces also stores a serialized copy for undo unless UndoDisabled is set.
			this.ExtractFaces(faces, out extractedBrep);
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Moves the faces of a brep made by CreateExtractedBrep back into polyBrep with their ids
		/// kept, then undoes the seam split and puts wires on any lamina edge that is still open.
		/// </summary>
		public IwModelerErrorCodes ReattachExtractedBrep(
			IwPolyBrep polyBrep, 
			IwPolyBrep extractedBrep)
		{
			IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
			extractedBrep.GetPolyFaces(newFaces);
			extractedBrep.MoveDetachedFacesAndMaintainID(newFaces, polyBrep);
			foreach (IwPolyFace face in newFaces)
			{ 
				// Recorded in the early list, so Undo deletes these faces before restoring
				// anything that was removed.
				this.MakeFacesUndoFirstGet.Add(face.UniqueId);
			}
			// After the move the extracted brep no longer holds these faces, and it is disposed
			// here, so the caller must not use it afterwards.
			extractedBrep.Dispose();
			// The faces must be back in polyBrep first, since the glue steps resolve the recorded
			// ids through polyBrep's ID mappers.
			this.UndoSplitMeshUsingUndoInformation(polyBrep);
			this.CreateWiresOnLaminasOfFaces(polyBrep, newFaces);
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Reverses an extract and reattach cycle. It deletes the reattached faces, restores the
		/// faces removed by ExtractFaces, strips the seam wires, and glues split vertices and
		/// lamina edges back. It then puts wires on open laminas and finally merges duplicate
		/// vertices across every radial pair. Each list it replays is cleared.
		/// </summary>
		public IwModelerErrorCodes UndoExtractedBrepOperation(IwPolyBrep polyBrep)
		{
			IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
			if (this.MakeFacesUndoFirst != null)
			{
				foreach (int pfaceId in this.MakeFacesUndoFirst)
				{
					IwPolyFace polyFace = polyBrep.IDMappersGetPolyFace(pfaceId);
					if (polyFace != null)
					{
						polyBrep.DeletePolyFace(polyFace, false, true, true);
					}
				}
				this.MakeFacesUndoFirst.ReSet();
			}

			if (this.DeleteFacesUndo != null)
			{
				// Newest first, the reverse of the order in which the breps were recorded.
				for (int i = this.DeleteFacesUndo.Size - 1; i >= 0; i--)
				{
					IwPolyBrep disconnectedBrep = this.DeleteFacesUndo[i];
					disconnectedBrep.GetPolyFaces(polyFaces);
					disconnectedBrep.MoveDetachedFacesAndMaintainID(polyFaces, polyBrep);
				}
				this.DeleteFacesUndo.ReSet();
			}

			if (this.DeleteFacesUndoStreams != null)
			{
				for (int i = this.DeleteFacesUndoStreams.Size - 1; i >= 0; i--)
				{
					MemoryStream ms = this.DeleteFacesUndoStreams[i];
					IwPolyBrep disconnectedBrep = new IwPolyBrep(polyBrep.Tolerance);
					disconnectedBrep.ReadPolyBrepFromMemoryStream(ms);
					disconnectedBrep.GetPolyFaces(polyFaces);
					disconnectedBrep.MoveDetachedFacesAndMaintainID(polyFaces, polyBrep);
				}
				this.DeleteFacesUndoStreams.ReSet();
			}

			if (this.NewWireEdgeHalfsUndo != null)
			{
				for (int i = this.NewWireEdgeHalfsUndo.Size - 1; i >= 0; i--)
				{
					int tempEdgeId = this.NewWireEdgeHalfsUndo[i];
					IwPolyEdge tempEdge = polyBrep.IDMappersGetPolyEdge(tempEdgeId);
					if (tempEdge != null)
					{
						if(tempEdge.IsWire() == false)
						{
							IwAssert.Fails();
						}
						// A recorded wire's radial is the lamina edge it was placed on, and only
						// that lamina's wire is removed.
						IwPolyEdge tempEdge2 = tempEdge.Radial;
						if (tempEdge2.IsLamina())
						{
							polyBrep.RemoveAnyWireFromLamina(tempEdge2);
						}
					}
				}
				this.NewWireEdgeHalfsUndo.ReSet();
			}


			if (this.SplitVerticesUndo != null)
			{
				for (int i = this.SplitVerticesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, int> idpair = this.SplitVerticesUndo[i];
					IwPolyVertex vert0 = polyBrep.IDMappersGetPolyVertex(idpair.Key);
					IwPolyVertex vert1 = polyBrep.IDMappersGetPolyVertex(idpair.Value);
					if (vert0 != null && vert1 != null)
					{
						// Glues the new vertex (Key) onto the original one (Value).
						polyBrep.GlueVertices(vert1, vert0, null, null);
					}
				}
				this.SplitVerticesUndo.ReSet();
			}

			if (this.MakeLaminaEdgesUndo != null)
			{
				for (int i = this.MakeLaminaEdgesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, int> idpair = this.MakeLaminaEdgesUndo[i];
					IwPolyEdge edge0 = polyBrep.IDMappersGetPolyEdge(idpair.Key);
					IwPolyEdge edge1 = polyBrep.IDMappersGetPolyEdge(idpair.Value);
					if (edge0 != null && edge1 != null)
					{
						polyBrep.GlueSimple(edge0, edge1);
					}
				}
				this.MakeLaminaEdgesUndo.ReSet();
			}

			// polyFaces holds whatever GetPolyFaces last filled it with during the restore steps
			// above.
			this.CreateWiresOnLaminasOfFaces(polyBrep, polyFaces);
			IwTArray<IwPolyEdge> allEdges = new IwTArray<IwPolyEdge>();
			polyBrep.GetPolyEdges(allEdges);
			// The two halves of a radial pair run in opposite directions, so an edge's start
			// should be its radial's end; where two distinct vertices sit there, they are merged.
			foreach(IwPolyEdge edge in allEdges)
			{
				IwPolyEdge radial = edge.Radial;
				if(radial != null)
				{
					if(edge.StartVertex != radial.EndVertex)//find dupes.
					{
						polyBrep.GlueVertices(edge.StartVertex, radial.EndVertex, null, null);
					}
					if(edge.EndVertex != radial.StartVertex)//find dupes.
					{
						polyBrep.GlueVertices(edge.EndVertex, radial.StartVertex, null, null);
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}


		/// <summary>
		/// Repairs the seam like the tail of UndoExtractedBrepOperation, but it leaves the lists
		/// intact so a later Undo can still replay them. It also merges both endpoint pairs before
		/// each GlueSimple so the two halves share their vertices.
		/// </summary>
		public IwModelerErrorCodes UndoSplitMeshUsingUndoInformation(IwPolyBrep polyBrep)
		{
			if (this.NewWireEdgeHalfsUndo != null)
			{
				for (int i = this.NewWireEdgeHalfsUndo.Size - 1; i >= 0; i--)
				{
					int tempEdgeId = this.NewWireEdgeHalfsUndo[i];
					IwPolyEdge tempEdge = polyBrep.IDMappersGetPolyEdge(tempEdgeId);
					if (tempEdge != null)
					{
						if (tempEdge.IsWire() == false)
						{
							IwAssert.Fails();
						}
						IwPolyEdge tempEdge2 = tempEdge.Radial;
						if (tempEdge2.IsLamina())
						{
							polyBrep.RemoveAnyWireFromLamina(tempEdge2);
						}

					}
				}
			}


			if (this.SplitVerticesUndo != null)
			{
				for (int i = this.SplitVerticesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, int> idpair = this.SplitVerticesUndo[i];
					IwPolyVertex vert0 = polyBrep.IDMappersGetPolyVertex(idpair.Key);
					IwPolyVertex vert1 = polyBrep.IDMappersGetPolyVertex(idpair.Value);
					if (vert0 != null && vert1 != null)
					{
						polyBrep.GlueVertices(vert1, vert0, null, null);
					}
				}
			}

			if (this.MakeLaminaEdgesUndo != null)
			{
				for (int i = this.MakeLaminaEdgesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, int> idpair = this.MakeLaminaEdgesUndo[i];
					IwPolyEdge edge0 = polyBrep.IDMappersGetPolyEdge(idpair.Key);
					IwPolyEdge edge1 = polyBrep.IDMappersGetPolyEdge(idpair.Value);
					if (edge0 != null && edge1 != null)
					{
						// Example: edge0 runs from A to B, so edge1 must run from B to A; if edge1
						// runs from B' to A, then B and B' are merged first.
						if(edge0.StartVertex != edge1.EndVertex)
						{
							polyBrep.GlueVertices(edge0.StartVertex, edge1.EndVertex, null, null);
						}
						if(edge0.EndVertex != edge1.StartVertex)
						{
							polyBrep.GlueVertices(edge0.EndVertex, edge1.StartVertex, null, null);
						}
						polyBrep.GlueSimple(edge0, edge1);
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}

		#endregion

		/// <summary>
		/// Replays recorded changes in a fixed order: attribute additions, attribute removals and
		/// materials, vertex removals, early-created faces, deleted faces, face splits, vertex
		/// moves, seam wires, split vertices, created faces, lamina edges, wire faces, wire edges,
		/// vertex splits, standalone vertices and removed wires. Within most lists it goes newest
		/// first, and most sections skip entries whose ids no longer resolve. Most lists are
		/// cleared after replay, so a second call does not repeat them.
		/// </summary>
		public virtual IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
		{
			if (this.AddFaceAttributesUndo != null)
			{
				for (int i = this.AddFaceAttributesUndo.Size - 1; i >= 0; i--) 
				{
					KeyValuePair<int, int> pair = this.AddFaceAttributesUndo[i];
					IwPolyFace polyFace = polyBrep.IDMappersGetPolyFace(pair.Key);
					if (polyFace != null)
					{
						// Only the attribute id was recorded, so the attribute instance is looked
						// up again on the face.
						IwAttribute attrib = polyFace.FindAttribute(pair.Value);
						if (attrib != null)
						{
							polyFace.RemoveAttribute(attrib);
						}
					}
				}
				this.AddFaceAttributesUndo.ReSet();
			}
			if (this.AddEdgeAttributesUndo != null)
			{
				for (int i = this.AddEdgeAttributesUndo.Size - 1; i >= 0; i--) 
				{
					KeyValuePair<int, int> pair = this.AddEdgeAttributesUndo[i];
					IwPolyEdge polyEdge = polyBrep.IDMappersGetPolyEdge(pair.Key);
					if (polyEdge != null)
					{
						IwAttribute attrib = polyEdge.FindAttribute(pair.Value);
						if (attrib != null)
						{
							polyEdge.RemoveAttribute(attrib);
						}
						// The attribute is also removed from the radial half when there is one.
						if (polyEdge.Radial != null)
						{
							attrib = polyEdge.Radial.FindAttribute(pair.Value);
							if (attrib != null)
							{
								polyEdge.Radial.RemoveAttribute(attrib);
							}
						}
					}
				}
				this.AddEdgeAttributesUndo.ReSet();
			}

			if (this.AddVertexAttributesUndo != null)
			{
				for (int i = this.AddVertexAttributesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, int> pair = this.AddVertexAttributesUndo[i];
					IwPolyVertex polyVertex = polyBrep.IDMappersGetPolyVertex(pair.Key);
					if (polyVertex != null)
					{
						IwAttribute attrib = polyVertex.FindAttribute(pair.Value);
						if (attrib != null)
						{
							polyVertex.RemoveAttribute(attrib);
						}
					}
				}
				this.AddVertexAttributesUndo.ReSet();
			}

			if (this.RemoveEdgeAttributesUndo != null)
			{
				for (int i = this.RemoveEdgeAttributesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, IwAttribute> pair = this.RemoveEdgeAttributesUndo[i];
					IwPolyEdge polyEdge = polyBrep.IDMappersGetPolyEdge(pair.Key);
					if (polyEdge != null)
					{
						// Re-adds the same attribute instance that was removed.
						polyEdge.AddAttribute(pair.Value);
					}
				}
				this.RemoveEdgeAttributesUndo.ReSet();
			}
			if (this.RemoveVertexAttributesUndo != null)
			{
				for (int i = this.RemoveVertexAttributesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, IwAttribute> pair = this.RemoveVertexAttributesUndo[i];
					IwPolyVertex polyVertex = polyBrep.IDMappersGetPolyVertex(pair.Key);
					if (polyVertex != null)
					{
						polyVertex.AddAttribute(pair.Value);
					}
				}
				this.RemoveVertexAttributesUndo.ReSet();
			}

			if (this.SetFaceMaterialUndo != null)
			{
				for (int i = this.SetFaceMaterialUndo.Size - 1; i >= 0; i--)
				{
					// Newest first, so the earliest recorded material wins: a face set from 2 to 5
					// and then from 5 to 9 records (id, 2) and (id, 5), and it ends at 2.
					KeyValuePair<int, int> pair = this.SetFaceMaterialUndo[i];
					IwPolyFace polyFace = polyBrep.IDMappersGetPolyFace(pair.Key);
					if (polyFace != null)
					{
						polyFace.MaterialID = pair.Value;
					}
				}
			}

			if (this.RemoveFaceAttributesUndo != null)
			{
				for (int i = this.RemoveFaceAttributesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, IwAttribute> pair = this.RemoveFaceAttributesUndo[i];
					IwPolyFace polyFace = polyBrep.IDMappersGetPolyFace(pair.Key);
					if (polyFace != null)
					{
						polyFace.AddAttribute(pair.Value);
					}
				}
				this.RemoveFaceAttributesUndo.ReSet();
			}

			// The key is an edge id, and a vertex is put back by splitting that edge at the stored
			// point.
			if (this.RemoveVertexUndo != null)
			{
				for (int i = this.RemoveVertexUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, IwVector3d> pair = this.RemoveVertexUndo[i];
					IwPolyEdge edge = polyBrep.IDMappersGetPolyEdge(pair.Key);
					IwPolyVertex newVert;
					IwPolyEdge newEdge;
					polyBrep.MakeVertexSplitPolyEdge(edge, pair.Value, out newEdge, out newVert);
				}
				this.RemoveVertexUndo.ReSet();
			}

			// Early-created faces are deleted before the deleted faces are restored.
			if (this.MakeFacesUndoFirst != null)
			{
				foreach (int pfaceId in this.MakeFacesUndoFirst)
				{
					IwPolyFace polyFace = polyBrep.IDMappersGetPolyFace(pfaceId);
					if (polyFace != null)
					{
						polyBrep.DeletePolyFace(polyFace, false, true, true);
					}
				}
				this.MakeFacesUndoFirst.ReSet();
			}

			if (this.DeleteFacesUndo != null)
			{
				// The same scratch face list is refilled from each restored brep before that
				// brep's faces are moved.
				IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
				for (int i = this.DeleteFacesUndo.Size - 1; i >= 0; i--)
				{
					IwPolyBrep disconnectedBrep = this.DeleteFacesUndo[i];
					disconnectedBrep.GetPolyFaces(polyFaces);
					disconnectedBrep.MoveDetachedFacesAndMaintainID(polyFaces, polyBrep);
				}
				this.DeleteFacesUndo.ReSet();
			}

			if (this.DeleteFacesUndoStreams != null)
			{
				IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
				for (int i = this.DeleteFacesUndoStreams.Size - 1; i >= 0; i--)
				{
					MemoryStream ms = this.DeleteFacesUndoStreams[i];
					IwPolyBrep disconnectedBrep = new IwPolyBrep(polyBrep.Tolerance);
					disconnectedBrep.ReadPolyBrepFromMemoryStream(ms);
					disconnectedBrep.GetPolyFaces(polyFaces);
					disconnectedBrep.MoveDetachedFacesAndMaintainID(polyFaces, polyBrep);
				}
				this.DeleteFacesUndoStreams.ReSet();
			}

			// Each recorded split edge is handed to
			// RemoveEdgeBetweenCoplanarFacesAndDeletePolyEdgesFace through its radial half. The
			// face-based MakeEdgeSplitFace overload records at the front of this list, while the
			// edge-based one appends.
			if (this.MakeEdgeSplitFaceUndo != null)
			{
				for (int i = this.MakeEdgeSplitFaceUndo.Size - 1; i >= 0; i--)
				{
					IwPolyEdge edge = polyBrep.IDMappersGetPolyEdge(this.MakeEdgeSplitFaceUndo[i]);
					if (edge != null)
					{
						polyBrep.RemoveEdgeBetweenCoplanarFacesAndDeletePolyEdgesFace(edge.Radial, true, null);
					}
				}
				this.MakeEdgeSplitFaceUndo.ReSet();
			}

			// Unlike UndoVertexMovement, each restored vertex notifies its faces with Update so
			// that dependent data is refreshed.
			if (this.MoveVerticesUndo != null)
			{
				for (int i = this.MoveVerticesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, IwVector3d> idLocPair = this.MoveVerticesUndo[i];
					IwPolyVertex vert = polyBrep.IDMappersGetPolyVertex(idLocPair.Key);
					if (vert != null)
					{
						vert.Point = idLocPair.Value;
						IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
						vert.GetPolyFaces(polyFaces);
						foreach (IwPolyFace face in polyFaces)
						{
							face.Notify(IwNotifyOperation.Update);
						}
					}
				}
				this.MoveVerticesUndo.ReSet();
			}

			if (this.NewWireEdgeHalfsUndo != null)
			{
				for (int i = this.NewWireEdgeHalfsUndo.Size - 1; i >= 0; i--)
				{
					int tempEdgeId = this.NewWireEdgeHalfsUndo[i];
					IwPolyEdge tempEdge = polyBrep.IDMappersGetPolyEdge(tempEdgeId);
					if (tempEdge != null)
					{
						if(tempEdge.IsWire() == false)
						{
							IwAssert.Fails();
						}
						IwPolyEdge tempEdge2 = tempEdge.Radial;
						// Here the radial is checked for null before it is used.
						if (tempEdge2 != null && tempEdge2.IsLamina())
						{
							polyBrep.RemoveAnyWireFromLamina(tempEdge2);
						}

					}
				}
				this.NewWireEdgeHalfsUndo.ReSet();
			}


			if (this.SplitVerticesUndo != null)
			{
				for (int i = this.SplitVerticesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, int> idpair = this.SplitVerticesUndo[i];
					IwPolyVertex vert0 = polyBrep.IDMappersGetPolyVertex(idpair.Key);
					IwPolyVertex vert1 = polyBrep.IDMappersGetPolyVertex(idpair.Value);
					if (vert0 != null && vert1 != null)
					{
						polyBrep.GlueVertices(vert1, vert0, null, null);
					}
				}
				this.SplitVerticesUndo.ReSet();
			}

			// Created faces are deleted only after split vertices have been glued back.
			if (this.MakeFacesUndo != null)
			{
				foreach (int pfaceId in this.MakeFacesUndo)
				{
					IwPolyFace polyFace = polyBrep.IDMappersGetPolyFace(pfaceId);
					if (polyFace != null)
					{
						polyBrep.DeletePolyFace(polyFace, false, true, true);
					}
				}
				this.MakeFacesUndo.ReSet();
			}

			if (this.MakeLaminaEdgesUndo != null)
			{
				for (int i = this.MakeLaminaEdgesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, int> idpair = this.MakeLaminaEdgesUndo[i];
					IwPolyEdge edge0 = polyBrep.IDMappersGetPolyEdge(idpair.Key);
					IwPolyEdge edge1 = polyBrep.IDMappersGetPolyEdge(idpair.Value);
					if (edge0 != null && edge1 != null)
					{
						polyBrep.GlueSimple(edge0, edge1);
					}
				}
				this.MakeLaminaEdgesUndo.ReSet();
			}


			if (this.MakeFaceFromWiresUndo != null)
			{
				foreach (int pfaceId in this.MakeFaceFromWiresUndo)
				{
					IwPolyFace polyFace = polyBrep.IDMappersGetPolyFace(pfaceId);
					if (polyFace != null)
					{
						// Faces made from wires are deleted with the first flag set to true,
						// unlike the other face deletions in this method.
						polyBrep.DeletePolyFace(polyFace, true, true, true);
					}
				}
				this.MakeFaceFromWiresUndo.ReSet();
			}

			if (this.MakeWireEdgeUndo != null)
			{
				for (int i = this.MakeWireEdgeUndo.Size - 1; i >= 0; i--)
				{
					IwPolyEdge edge = polyBrep.IDMappersGetPolyEdge(this.MakeWireEdgeUndo[i]);
					if (edge != null)
					{
						polyBrep.DeleteWireEdge(edge);
					}
				}
				this.MakeWireEdgeUndo.ReSet();
			}

			if (this.MakeVertexSplitPolyEdgeUndo != null)
			{
				for (int i = this.MakeVertexSplitPolyEdgeUndo.Size - 1; i >= 0; i--)
				{
					IwPolyEdge edge = polyBrep.IDMappersGetPolyEdge(this.MakeVertexSplitPolyEdgeUndo[i]);
					IwPolyEdge edge_out;
					// The recorded id is that of the new edge returned by the split.
					polyBrep.RemoveVertexUnSplitPolyEdge(edge, out edge_out);
				}
				this.MakeVertexSplitPolyEdgeUndo.ReSet();
			}

			if (this.MakeVerticesUndo != null)
			{
				for (int i = this.MakeVerticesUndo.Size - 1; i >= 0; i--)
				{
					// Vertex ids are resolved and passed straight through without a null check.
					polyBrep.DeleteStandalonePolyVertex(polyBrep.IDMappersGetPolyVertex(this.MakeVerticesUndo[i]));
				}
				this.MakeVerticesUndo.ReSet();
			}
			if (this.RemoveWiresFromLaminasUndo != null)
			{
				IwPolyEdge edge;
				IwPolyEdge newWireEdge = null;
				for (int i = this.RemoveWiresFromLaminasUndo.Size - 1; i >= 0; i--)
				{
					// Only edges that are still lamina get their wire back.
					edge = polyBrep.IDMappersGetPolyEdge(this.RemoveWiresFromLaminasUndo[i].Key);
					if (edge != null && edge.IsLamina())
					{
						// The wire is recreated under its recorded id, so other recorded ids that
						// name it still resolve.
						polyBrep.CreateWireEdgeOnLaminaWithID(edge, this.RemoveWiresFromLaminasUndo[i].Value, ref newWireEdge);
					}
				}
				this.RemoveWiresFromLaminasUndo.ReSet();
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Records the removed attribute instance so that undo re-adds the same object, and asserts
		/// if the face still reports the attribute after removal.
		/// </summary>
		public IwModelerErrorCodes RemoveAttributeFromFaces(IwTArray<IwPolyFace> faces, int attributeId)
		{
			foreach (IwPolyFace face in faces)
			{
				IwAttribute attrib = face.FindAttribute(attributeId);
				if (attrib != null)
				{
					face.RemoveAttribute(attrib);
					if (face.FindAttribute(attributeId) != null)
					{
						IwAssert.Fails();
					}
					if (!this.UndoDisabled)
					{
						this.RemoveFaceAttributesUndoGet.Add(new KeyValuePair<int, IwAttribute>(face.UniqueId, attrib));
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Gives each lamina edge of the faces that has no radial a wire half, recording each
		/// wire's id so that Undo can strip it again.
		/// </summary>
		public IwModelerErrorCodes CreateWiresOnLaminasOfFaces(
			IwPolyBrep polyBrep, IwTArray<IwPolyFace> faces)
		{
			IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
			IwPolyEdge wireEdge;
			wireEdge = null;
			foreach (IwPolyFace polyFace in faces)
			{
				polyFace.GetPolyEdges(edgeList);
				foreach (IwPolyEdge edge in edgeList)
				{
					if (edge.IsLamina() && edge.Radial == null)
					{
						// wireEdge is passed by ref and reused across iterations.
						polyBrep.CreateWireEdgeOnLamina(edge, ref wireEdge);
						if(wireEdge != null)
						{
							if (this.UndoDisabled == false)
							{
								this.NewWireEdgeHalfsUndoGet.Add(wireEdge.UniqueId);
							}
						}
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}
		#region mesh modeling operations

		/// <summary>
		/// Measures how far a quad twists between its lamina edge and the opposite edge. The lamina
		/// edge is the first edge or its CCW neighbour; if neither is lamina, 0 is returned. The
		/// opposite edge is two CCW steps on. Both edge directions are projected onto the plane
		/// normal to the line joining the edge midpoints, and the angle between them is returned in
		/// degrees. Degenerate cases with squared lengths below 1e-24, i.e. lengths below 1e-12,
		/// return 0.
		/// </summary>
		protected double ComputeQuadFaceLaminaTwistAngle(IwPolyFace f)
		{
			IwPolyEdge pe = f.GetFirstPolyEdge();
			if (!pe.IsLamina())
			{
				pe = pe.CCWPolyEdge;
			}
			if (!pe.IsLamina())
			{
				return 0.0;
			}
			IwPolyEdge oppPe = pe.CCWPolyEdge.CCWPolyEdge;
			IwVector3d p0 = pe.Evaluate(0.5);
			IwVector3d vec = oppPe.Evaluate(0.5) - p0;
			if (vec.LengthSquared() < 1e-24)
			{
				return 0.0;
			}
			vec.Unitize();
			IwVector3d edgeVec = pe.CCWVector;
			IwVector3d oppEdgeVec = oppPe.CWVector;
			edgeVec = edgeVec.ProjectToPlane(vec);
			oppEdgeVec = oppEdgeVec.ProjectToPlane(vec);
			if (edgeVec.LengthSquared() < 1e-24 || oppEdgeVec.LengthSquared() < 1e-24)
			{
				return 0.0;
			}
			double ang = edgeVec.AngleBetweenInDegrees(oppEdgeVec);
			return ang;
		}

		/// <summary>
		/// Builds a scratch brep holding standalone copies of the vertices along both edge lists.
		/// Each copy carries its source vertex's UniqueId, and that brep is later copied back into
		/// the real mesh. Each list gives one vertex per edge plus a closing entry. For a closed
		/// list the first vertex is repeated, so four closed edges give five entries with entry 4
		/// equal to entry 0; an open list gets a separate final vertex.
		/// </summary>
		protected IwPolyBrep MakeTempBrepVertsFromEdgeLists(
			double tol,
			IwTArray<IwPolyEdge> edgeList1, bool reversed1,
			IwTArray<IwPolyEdge> edgeList2, bool reversed2,
			IwTArray<IwPolyVertex> verts1, IwTArray<IwPolyVertex> verts2, out IwPolyShell pNewShell)
		{
			IwPolyVertex newVert;
			verts1.ReSet();
			verts2.ReSet();
			IwPolyBrep pTempBrep;
			pTempBrep = new IwPolyBrep(tol); // Make a temporary polybrep object.
			IwPolyRegion pRegion = new IwPolyRegion(pTempBrep);
			pNewShell = new IwPolyShell(pRegion);
			foreach (IwPolyEdge edge in edgeList1)
			{
				IwPolyVertex v = edge.StartVertex;
				// With reversed set, each edge runs against the list order, so its end vertex
				// comes first.
				if (reversed1)
				{
					v = edge.EndVertex;
				}
				pTempBrep.MakeStandalonePolyVertex(v.Point, tol, out newVert);
				newVert.UniqueId = v.UniqueId;
				verts1.Add(newVert);
			}
			if(reversed1)
			{
				if(edgeList1[0].EndVertex == edgeList1.LastElement.StartVertex)
				{
					verts1.Add(verts1[0]);
				}
				else
				{
					pTempBrep.MakeStandalonePolyVertex(edgeList1.LastElement.StartPoint, tol, out newVert);
					newVert.UniqueId = edgeList1.LastElement.StartVertex.UniqueId;
					verts1.Add(newVert);
				}
			}
			else
			{
				if(edgeList1[0].StartVertex == edgeList1.LastElement.EndVertex)
				{
					verts1.Add(verts1[0]);
				}
				else
				{
					pTempBrep.MakeStandalonePolyVertex(edgeList1.LastElement.EndPoint, tol, out newVert);
					newVert.UniqueId = edgeList1.LastElement.EndVertex.UniqueId;
					verts1.Add(newVert);
				}
			}

			foreach (IwPolyEdge edge in edgeList2)
			{
				IwPolyVertex v = edge.StartVertex;
				if (reversed2)
				{
					v = edge.EndVertex;
				}
				pTempBrep.MakeStandalonePolyVertex(v.Point, tol, out newVert);
				newVert.UniqueId = v.UniqueId;
				verts2.Add(newVert);
			}
			if(reversed2)
			{
				if(edgeList2[0].EndVertex == edgeList2.LastElement.StartVertex)
				{
					verts2.Add(verts2[0]);
				}
				else
				{
					pTempBrep.MakeStandalonePolyVertex(edgeList2.LastElement.StartPoint, tol, out newVert);
					newVert.UniqueId = edgeList2.LastElement.StartVertex.UniqueId;
					verts2.Add(newVert);
				}
			}
			else
			{
				if(edgeList2[0].StartVertex == edgeList2.LastElement.EndVertex)
				{
					verts2.Add(verts2[0]);
				}
				else
				{
					pTempBrep.MakeStandalonePolyVertex(edgeList2.LastElement.EndPoint, tol, out newVert);
					newVert.UniqueId = edgeList2.LastElement.EndVertex.UniqueId;
					verts2.Add(newVert);
				}
			}

			// After these flips the second row is reversed relative to the first whenever both
			// lists carry the same reversed flag.
			if(reversed1)
			{
				verts1.ReverseArray();
			}
			if(!reversed2)
			{
				verts2.ReverseArray();
			}
			return pTempBrep;
		}

		/// <summary>
		/// Bridges the space between two edges 
		/// Edges are assumed to be sorted in loop order.
		/// They may have a start vertex and an end vertex.
		/// 
		/// </summary>
		/// <param name="edgeList1">
		/// The first wire edges. Needs to be equal to length edgeList2.
		/// </param>
		/// <param name="edgeList2">
		/// The second wire edges. Needs to be equal to length edgeList1.
		/// </param>
		/// <param name="weight1">
		/// eg. 100 sets tangency to be twice as big as the edge length
		/// eg. 0 sets tangency to be 0. (flat curve)
		/// The weight is a percentage of the normal of edge 1
		/// </param>
		/// <param name="weight2">
		/// eg. 100 sets tangency to be twice as big as the edge length
		/// eg. 0 sets tangency to be 0. (flat curve)
		/// The weight is a percentage of the normal of edgelist 2
		/// </param>
		/// <returns>
		/// Error codes describing bridge.
		/// </returns>
		public IwModelerErrorCodes BridgeSynchronizedEdges(
			IwPolyBrep polyBrep,
			IwTArray<IwPolyEdge> edgeList1,
			bool reversed1,
			IwTArray<IwPolyEdge> edgeList2,
			bool reversed2,
			bool openEdges,
			ref int numSegments,
			double weight1, double weight2,
			IwVector3d norm1, IwVector3d norm2,
			IwTArray<IwPolyFace> newFaces)
		{
			// The output list is cleared. The strip is built and shaped in a scratch brep, and its
			// faces are copied into polyBrep only at the end.
			newFaces.ReSet();
			double tol = polyBrep.Tolerance;
			//Test normal directions and try to flip if reversed normals.
			IwVector3d dir = edgeList2[0].StartPoint - edgeList1[0].StartPoint;
			// Both normals are flipped where needed so that they point from the first list's start
			// toward the second list's start.
			if (dir.Dot(norm1) < 0.0)
			{
				norm1 = -norm1;
			}
			if (dir.Dot(norm2) < 0.0)
			{
				norm2 = -norm2;
			}

			if (norm1.LengthSquared() > IwTolerance.MagTolSquared && norm2.LengthSquared() > IwTolerance.MagTolSquared)
			{
				// Nearly opposite normals on a closed bridge force at least two segments.
				if (norm1.AngleBetweenInDegrees(norm2) > 175.0 && openEdges == false)
				{
					numSegments = Math.Max(2, numSegments);//need more than one inner segment to create doubling backing.
				}
			}
			bool addSubdbridgeAttributes = false;
			// Shape rows are later joined around the full loop only when both lists are closed
			// loops of more than one edge.
			if (edgeList1.Size > 1 &&
				edgeList1.FirstElement.StartVertex == edgeList1.LastElement.EndVertex &&
				edgeList2.FirstElement.StartVertex == edgeList2.LastElement.EndVertex)
			{
				addSubdbridgeAttributes = true;
			}

			IwTArray<IwPolyVertex> cpVerts1 = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyVertex> cpVerts2 = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyEdge> tempPolyEdges = new IwTArray<IwPolyEdge>();
			IwPolyShell tempCPolyShell;
			// Make a temporary polybrep object to create the
			// sequence of faces needed then copy them back into
			// the existing polybrep.
			IwPolyBrep tempPolyBrep = null;
			// Both original lists are passed to the quad conversions as boundary edges; the list
			// is rebuilt afterwards.
			IwTArray<IwPolyEdge> boundaryEdges = new IwTArray<IwPolyEdge>();
			boundaryEdges.Append(edgeList1);
			boundaryEdges.Append(edgeList2);

			IwTArray<IwPolyVertex> newVerts = null;
			IwTArray<IwPolyVertex> modifiedVerts = null;
			IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
			IwTArray<bool> newEdgeFlags = new IwTArray<bool>();
			// For closed lists of equal length, every rotation of the first row is tried in its
			// own scratch brep, and the quad strip with the smallest summed twist angle is kept
			// while the others are disposed. Example: four edges give offsets 0 to 3.
			if (!openEdges && edgeList1.Size == edgeList2.Size)
			{
				IwPolyBrep bestBrep = null;
				double bestVal = Double.MaxValue;
				for (int startOffset = 0; startOffset < edgeList1.Size; startOffset++)
				{
					IwPolyBrep tempBrep = this.MakeTempBrepVertsFromEdgeLists(
						tol, edgeList1, reversed1, edgeList2, reversed2,
						cpVerts1, cpVerts2, out tempCPolyShell);
					IwTArray<IwPolyFace> tempNewFaces = new IwTArray<IwPolyFace>();
					if (startOffset > 0)
					{
						// The closing duplicate is dropped before rotating and re-added
						// afterwards, so the rotated row stays closed.
						cpVerts1.RemoveLast();
						cpVerts1.RotateArray(startOffset);
						cpVerts1.Add(cpVerts1.FirstElement);
					}
					tempBrep.CreateQuadStripWithVertices(
						tempCPolyShell, cpVerts1, cpVerts2, tempNewFaces);

					double val = 0.0;
					foreach (IwPolyFace f in tempNewFaces)
					{
						val += this.ComputeQuadFaceLaminaTwistAngle(f);
					}
					if (val < bestVal)
					{
						bestVal = val;
						if (bestBrep != null)
						{
							bestBrep.Dispose();
						}
						bestBrep = tempBrep;
						// Copies without the closing duplicate, used below to tell which strip
						// edges cross between the rows.
						newVerts = new IwTArray<IwPolyVertex>(cpVerts1);
						newVerts.RemoveLast();
						modifiedVerts = new IwTArray<IwPolyVertex>(cpVerts2);
						modifiedVerts.RemoveLast();
					}
					else
					{
						tempBrep.Dispose();
					}
				}
				if (bestBrep != null)
				{
					tempPolyBrep = bestBrep;
					foreach (IwPolyVertex v in newVerts)
					{
						v.GetStartingPolyEdges(tempPolyEdges);
						foreach (IwPolyEdge e in tempPolyEdges)
						{
							if (e.IsManifold())
							{
								newEdges.Add(e);
								newEdgeFlags.Add(false);
							}
						}
					}
				}
			}
			// Open lists, or closed lists of unequal length, get a triangle strip that is then
			// converted to quads.
			if (tempPolyBrep == null)
			{
				tempPolyBrep = this.MakeTempBrepVertsFromEdgeLists(
					tol, edgeList1, reversed1, edgeList2, reversed2,
					cpVerts1, cpVerts2, out tempCPolyShell);
				newVerts = new IwTArray<IwPolyVertex>(cpVerts1);
				modifiedVerts = new IwTArray<IwPolyVertex>(cpVerts2);
				IwTArray<IwPolyEdge> edgePairs = new IwTArray<IwPolyEdge>();
				if (openEdges && cpVerts1.Size == cpVerts2.Size)
				{
					tempPolyBrep.CreateTriangleStripWithMatchingVertices(
						tempCPolyShell, cpVerts1, cpVerts2, null, null, edgePairs);

					IwTArray<IwPolyEdge> freeEnds = new IwTArray<IwPolyEdge>();
					// The first and last rung edges are passed as free ends when there is more
					// than one rung.
					if (edgePairs.Size > 1)
					{
						freeEnds.Add(edgePairs[0]);
						freeEnds.Add(edgePairs.LastElement);
					}
					tempPolyBrep.ConvertTrianglesToQuadsNonOptimal(edgePairs, freeEnds, boundaryEdges);
				}
				else
				{
					tempPolyBrep.CreateTriangleStripWithVertices(
						tempCPolyShell, cpVerts1, cpVerts2, null, null, edgePairs);
					IwTArray<IwPolyEdge> freeEnds = new IwTArray<IwPolyEdge>();
					if (edgePairs.Size > 1)
					{
						freeEnds.Add(edgePairs[0]);
						freeEnds.Add(edgePairs.LastElement);
					}
					tempPolyBrep.ConvertTrianglesToQuadsOptimally(
						edgePairs, 180.0, 75.0, freeEnds, boundaryEdges);
				}
			}

			// Rebuilds boundaryEdges as the rungs crossing between the rows. An edge from a
			// row-one vertex to a row-two vertex is flagged false. A lamina edge going the other
			// way is flagged true to mark that it runs reversed.
			boundaryEdges.ReSet();
			newEdgeFlags.ReSet();
			foreach (IwPolyEdge e in tempPolyBrep.GetPolyEdges())
			{
				IwPolyVertex startV = e.StartVertex;
				IwPolyVertex endV = e.EndVertex;
				if (newVerts.Contains(startV) && modifiedVerts.Contains(endV))
				{
					boundaryEdges.Add(e);
					newEdgeFlags.Add(false);
				}
				if (modifiedVerts.Contains(startV) && newVerts.Contains(endV) && e.IsLamina())
				{
					boundaryEdges.Add(e);
					newEdgeFlags.Add(true);
				}
			}

			// Orders the rungs into one chain. Starting from the last rung found, it steps across
			// each quad to the next rung, either directly or through its radial. When the tail
			// cannot grow, it grows the head through the first rung's radial, and it stops when
			// neither end grows.
			IwTArray<IwPolyEdge> extendedLaminaEdges = new IwTArray<IwPolyEdge>();
			IwTArray<bool> extendedLaminaEdgeNewFlags = new IwTArray<bool>();
			extendedLaminaEdges.Add(boundaryEdges.LastElement);
			boundaryEdges.RemoveLast();
			extendedLaminaEdgeNewFlags.Add(newEdgeFlags.LastElement);
			newEdgeFlags.RemoveLast();
			bool done = false;
			while (!done)
			{
				// Two CCW steps from a rung reach the opposite edge of its quad.
				IwPolyEdge cwParallelPolyEdge = extendedLaminaEdges.LastElement.CCWPolyEdge.CCWPolyEdge;
				int idx;
				if (boundaryEdges.FindElement(cwParallelPolyEdge, out idx))
				{
					extendedLaminaEdges.Add(cwParallelPolyEdge);
					extendedLaminaEdgeNewFlags.Add(newEdgeFlags[idx]);
					boundaryEdges.RemoveAt(idx);
					newEdgeFlags.RemoveAt(idx);
				}
				else
				{
					IwPolyEdge radial = cwParallelPolyEdge.Radial;
					if (radial != null && boundaryEdges.FindElement(radial, out idx))
					{
						extendedLaminaEdges.Add(radial);
						extendedLaminaEdgeNewFlags.Add(newEdgeFlags[idx]);
						boundaryEdges.RemoveAt(idx);
						newEdgeFlags.RemoveAt(idx);
					}
					else
					{
						IwPolyEdge radial0 = extendedLaminaEdges.FirstElement.Radial;
						if (radial0 != null)
						{
							IwPolyEdge ccwParallelPolyEdge = radial0.CCWPolyEdge.CCWPolyEdge;
							if (boundaryEdges.FindElement(ccwParallelPolyEdge, out idx))
							{
								extendedLaminaEdges.InsertAt(0, ccwParallelPolyEdge);
								extendedLaminaEdgeNewFlags.InsertAt(0, newEdgeFlags[idx]);
								boundaryEdges.RemoveAt(idx);
								newEdgeFlags.RemoveAt(idx);
							}
							else
							{
								IwPolyEdge ccwRadial = ccwParallelPolyEdge.Radial;
								if (ccwRadial != null && boundaryEdges.FindElement(ccwRadial, out idx))
								{
									extendedLaminaEdges.InsertAt(0, ccwRadial);
									extendedLaminaEdgeNewFlags.InsertAt(0, newEdgeFlags[idx]);
									boundaryEdges.RemoveAt(idx);
									newEdgeFlags.RemoveAt(idx);
								}
								else
								{
									done = true;
								}
							}
						}
						else
						{
							done = true;
						}
					}
				}
			}
			boundaryEdges.ReSet();
			newEdgeFlags.ReSet();
			boundaryEdges.Append(extendedLaminaEdges);
			newEdgeFlags.Append(extendedLaminaEdgeNewFlags);

			//*** ADD EXTRA SHAPE TO SYNCHRONIZED EDGES

			if (numSegments > 1)
			{
				// Each rung is reshaped with numSegments - 1 interior points on a curve from its
				// row-one end p0 to its row-two end p1. The curve is a straight line when both
				// weights are near zero; otherwise it is a cubic Hermite curve whose end tangents
				// are weight percent of the rung length times the normals. Example: numSegments 3
				// evaluates at u = 1/3 and 2/3, and a weight1 of 100 on a rung of length 2 gives a
				// start tangent of 2 * norm1.
				IwTArray<IwVector3d> newPoints = new IwTArray<IwVector3d>();
				IwTArray<IwTArray<IwPolyVertex>> estimatedEdgesOfVertices = new IwTArray<IwTArray<IwPolyVertex>>();
				for (int i = 0; i < boundaryEdges.Size; i++)
				{
					IwPolyEdge e = boundaryEdges[i];
					bool flipped = newEdgeFlags[i];

					double len = e.Length();
					double w1 = (weight1 * len) / 100.0;
					double w2 = (weight2 * len) / 100.0;
					IwVector3d p0 = e.StartPoint;
					IwVector3d p1 = e.EndPoint;
					if (flipped)
					{
						p0 = e.EndPoint;
						p1 = e.StartPoint;
					}

					IwCurve curve = null;
					// Both weights near zero give a straight degree-3 segment instead of a Hermite
					// curve.
					if (weight1 <= 0.01 && weight2 < 0.01)
					{
						IwBSplineCurve bsplineCurve = null;
						IwBSplineCurve.CreateLineSegment(3, p0, p1, ref bsplineCurve);
						curve = bsplineCurve;
					}
					else
					{
						curve = new IwHermiteCurve(p0, w1 * norm1, p1, w2 * norm2, 3);
					}
					newPoints.ReSet();
					for (int j = 1; j < numSegments; j++)
					{
						double u = (1.0 * j) / (numSegments * 1.0);
						IwVector3d pTemp = new IwVector3d();
						curve.EvaluatePointNormalized(u, ref pTemp);
						newPoints.Add(pTemp);
					}
					IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();					
					estimatedEdgesOfVertices.Add(verts);
					if (flipped)
					{
						newPoints.ReverseArray();
					}
					// Whichever way the rung is flagged, points are split into e starting from the
					// one nearest its end vertex and moving toward its start. Both cases leave
					// verts ordered from the row-two end toward the row-one end, so index j means
					// the same height on every rung.
					while (newPoints.Size > 0)
					{
						IwPolyEdge newE;
						IwPolyVertex newV;
						tempPolyBrep.MakeVertexSplitPolyEdge(e, newPoints.LastElement, out newE, out newV);
						verts.Add(newV);
						newPoints.RemoveLast();
					}
					if (flipped)
					{
						verts.ReverseArray();
					}
				}

				// Connects vertex j of each rung to vertex j of the previous rung with a new edge
				// in their shared face, adding the interior rows. Rung 0 wraps around to the last
				// rung only when both lists were closed loops, and it is skipped otherwise.
				// Mismatched counts assert and return UnknownError.
				for (int i = 0; i < estimatedEdgesOfVertices.Size; i++)
				{
					if (addSubdbridgeAttributes == false && i == 0)
					{
						continue;//skip weird geometry closure tube. Only need on open edges.
					}
					IwTArray<IwPolyVertex> verts = estimatedEdgesOfVertices[i];
					IwTArray<IwPolyVertex> nextverts = null;
					if (i == 0)
					{
						nextverts = estimatedEdgesOfVertices.LastElement;
					}
					else
					{
						nextverts = estimatedEdgesOfVertices[i - 1];
					}
					if (nextverts.Size != verts.Size)
					{
						IwAssert.Fails();
						return IwModelerErrorCodes.UnknownError;
					}
					for (int j = 0; j < verts.Size; j++)
					{
						IwPolyVertex v = verts[j];
						IwPolyVertex nextv = nextverts[j];
						IwPolyEdge extraedge = null, extraedge2 = null;
						if (tempPolyBrep.CanMakeEdgeBetweenVerticesNoGeometryCheck(v, nextv, ref extraedge, ref extraedge2))
						{
							IwPolyLoop loop;
							IwPolyFace face;
							IwPolyEdge newEdge;

							extraedge.PolyFace.MakeManifoldEdge(extraedge, extraedge2, false, out newEdge, out loop, out face, false);
						}
					}
				}
			}
			
			//*** CREATE FACE STUFF
			IwTArray<IwPolyFace> tempBrepFaces = new IwTArray<IwPolyFace>();
			// Copies the scratch faces into polyBrep, passing the ordered rung chain along; each
			// resulting face id is recorded for undo, and the scratch brep is then disposed.
			tempPolyBrep.GetPolyFaces(tempBrepFaces);
			polyBrep.CopyFacesFromWithVertexIDHelp(tempPolyBrep, tempBrepFaces, boundaryEdges, newFaces);
			foreach (IwPolyFace f in newFaces)
			{
				if (this.UndoDisabled == false)
				{
					this.MakeFacesUndoGet.Add(f.UniqueId);
				}
			}
			tempPolyBrep.Dispose();
			return IwModelerErrorCodes.Success;

		}

		/// <summary>
		/// Rotates a closed loop to the starting edge.
		/// Minimum Y. Minimum Z
		/// </summary>
		public static void RotateClosedEdgeArrayToMinimum(IwTArray<IwPolyEdge> edges,
			bool reversed,
			IwVector3d yAxis, IwVector3d zAxis)
		{
			// Picks the start edge from the edge midpoints. For each edge after the first, the two
			// values LineClosestPoint returns for its midpoint, against lines through the first
			// midpoint along yAxis and zAxis, are combined as 10 * y + z. The lowest combined
			// value wins, but it must be below zero, because the first edge stands at zero.
			// Example: values -1, 3 and -4 for edges 1 to 3 rotate edge 3 to the front.
			double bestVal = 0.0; int startIdx = 0;
			IwVector3d p0 = edges[0].Evaluate(0.5);
			for (int i = 1; i < edges.Size; i++)
			{
				double ylen, zlen;
				IwVector3d p1 = edges[i].Evaluate(0.5);
				IwGeometryUtilities.LineClosestPoint(p0, yAxis, p1, out ylen);
				IwGeometryUtilities.LineClosestPoint(p0, zAxis, p1, out zlen);
				if (ylen * 10.0 + zlen < bestVal)
				{
					bestVal = ylen * 10.0 + zlen; startIdx = i;
				}
			}
			if (startIdx > 0)
			{
				edges.RotateArray(startIdx);
			}
		}

		/// <summary>
		/// Rotates the closed edge array by a certain number of steps.
		/// </summary>
		/// <params name="edges"> Closed loop of edges to move. </params>
		/// <params name="rotation"> 
		/// Rotation count index that will move the loop by. Number goes
		/// to right for positive and the number goes to the left for
		/// negative.
		/// </params>
		public static void RotateClosedEdgeArrayByIndex(IwTArray<IwPolyEdge> edges, int rotation)
		{
			// Zero leaves the array as it is, and a negative rotation becomes the equivalent
			// positive one: with six edges, -2 becomes 4. The magnitude is expected not to exceed
			// the edge count.
			if(rotation == 0 )
			{
				return;
			}
			int newRotation = 0;
			if(rotation < 0 )
			{
				int posRotation = Math.Abs(rotation);
				newRotation = edges.Size - posRotation;
			}
			else
			{
				newRotation = Math.Abs(rotation);
			}
			edges.RotateArray(newRotation);
		}

		/// <summary>
		/// Requires at least one edge. When several remaining edges fit an end, the last one in the
		/// list is taken. Each step scans all remaining edges, so the sort is quadratic in the edge
		/// count.
		/// </summary>
		public void SortEdgesIntoLoop(IwTArray<IwPolyEdge> edgeList)
		{
			IwTArray<IwPolyEdge> copyList = new IwTArray<IwPolyEdge>(edgeList);
			edgeList.ReSet();
			// The chain is built from the first edge, adding at the tail when an edge starts where
			// the chain ends and at the head when an edge ends where it starts. When no edge fits
			// either end, the sort asserts and stops.
			edgeList.Add(copyList[0]);
			copyList[0] = null;
			copyList.RemoveFirst();
			while (copyList.Size > 0)
			{
				IwPolyVertex vtx = edgeList.LastElement.EndVertex;
				int idx = -1;
				for (int i = 0; i < copyList.Size; i++)
				{
					if (copyList[i].StartVertex == vtx)
					{
						idx = i;
					}
				}
				if (idx != -1)
				{
					edgeList.Add(copyList[idx]);
					copyList.RemoveAt(idx);
				}
				else
				{
					IwPolyVertex vtx2 = edgeList[0].StartVertex;
					idx = -1;
					for (int i = 0; i < copyList.Size; i++)
					{
						if (copyList[i].EndVertex == vtx2)
						{
							idx = i;
						}
					}
					if (idx != -1)
					{
						edgeList.InsertAt(0, copyList[idx]);
						copyList.RemoveAt(idx);
					}
					else
					{
						IwAssert.Fails();
						break;
					}
				}
			}
		}

		/// <summary>
		/// Classifies the chain. A forward closed loop, where each end meets the next start
		/// including the wrap, gives closed true and reversed false. Otherwise the backward test
		/// runs: each start meeting the next end around the wrap gives closed and reversed both
		/// true. A backward chain that breaks only at the wrap gives closed false and reversed
		/// true, and any other break gives both false. Example: B to A, C to B, A to C is closed
		/// and reversed; A to B, B to C gives both false; a single edge counts as open and
		/// reversed.
		/// </summary>
		private void GetEdgeListInfo(IwTArray<IwPolyEdge> edges, out bool closed, out bool reversed)
		{
			closed = true; reversed = false;
			int max = edges.Size;
			bool failNormal = false;
			for (int i = 0; i < max; i++)
			{
				if (edges[i].EndVertex != edges[(i + 1) % max].StartVertex)
				{
					closed = false;
					failNormal = true;
					break;
				}
			}
			if (failNormal)
			{
				closed = true;
				reversed = true;
				for (int i = 0; i < max; i++)
				{
					if (edges[i].StartVertex != edges[(i + 1) % max].EndVertex)
					{
						closed = false;
						if (i + 1 == max)
						{
							break;
						}
						reversed = false;
						return;
					}
				}
			}
		}

		public IwModelerErrorCodes BridgeNonSynchronizedEdges(
			IwPolyBrep polyBrep,
			IwTArray<IwPolyEdge> edgeList1,
			IwTArray<IwPolyEdge> edgeList2,
			int edgeList1Rotation,
			int edgeList2Rotation,
			ref int numSegments,
			double weight1, double weight2,
			IwTArray<IwPolyFace> newFaces,
			out IwVector3d normal1, out IwVector3d normal2)
		{
			// Prepares two arbitrary edge lists for BridgeSynchronizedEdges. It classifies each
			// list, aligns the start of any closed loop, and derives a normal for each side from
			// the edge binormals. The pair is bridged as open only if both lists are open.
			newFaces.ReSet();
			bool closed0, reversed0;
			GetEdgeListInfo(edgeList1, out closed0, out reversed0);
			bool closed1, reversed1;
			GetEdgeListInfo(edgeList2, out closed1, out reversed1);
			if ((closed0 || closed1) == true)
			{
				// For closed input, a frame is built from the vector between the centroids of the
				// two lists' edge midpoints. Its y and z axes pick each closed loop's start edge,
				// and the caller's rotation is then applied on top.
				IwVector3d c0 = new IwVector3d(0.0, 0.0, 0.0);
				IwVector3d c1 = new IwVector3d(0.0, 0.0, 0.0);
				foreach (IwPolyEdge edge in edgeList1)
				{
					c0 += edge.Evaluate(0.5);
				}
				c0 /= edgeList1.Size;

				foreach (IwPolyEdge edge in edgeList2)
				{
					c1 += edge.Evaluate(0.5);
				}
				c1 /= edgeList2.Size;
				IwVector3d vect = c1 - c0;
				IwVector3d yaxis = new IwVector3d();
				IwVector3d zaxis = new IwVector3d();
				IwVector3d xaxis = new IwVector3d();
				vect.MakeUnitOrthoVectors(null, ref xaxis, ref yaxis, ref zaxis);

				if (closed0 == true)
				{
					RotateClosedEdgeArrayToMinimum(edgeList1, reversed0, yaxis, zaxis);
					RotateClosedEdgeArrayByIndex(edgeList1, edgeList1Rotation);
				}
				if (closed1 == true)
				{
					RotateClosedEdgeArrayToMinimum(edgeList2, reversed1, yaxis, zaxis);
					RotateClosedEdgeArrayByIndex(edgeList2, edgeList2Rotation);
				}
			}

			// The first list's binormals are negated and the second's are not before averaging;
			// each sum is unitized only when it is nonzero, and both results are also returned to
			// the caller.
			IwVector3d v0 = new IwVector3d(0.0, 0.0, 0.0);
			for (int j = 0; j < edgeList1.Size; j++)
			{ 
				IwVector3d normalB0 = -edgeList1[j].ComputeBinormal();
				v0 += normalB0;

			}
			v0.UnitizeIfNonZero();
			IwVector3d v1 = new IwVector3d(0.0, 0.0, 0.0);
			for (int j = 0; j < edgeList2.Size; j++)
			{ 
				IwVector3d normalB1 = (edgeList2[j].ComputeBinormal());
				v1 += normalB1;
			}
			v1.UnitizeIfNonZero();
			normal1 = v0;
			normal2 = v1;
			return this.BridgeSynchronizedEdges(
				polyBrep, edgeList1, reversed0, edgeList2, reversed1, 
				(closed0 == false && closed1 == false),
				ref numSegments, weight1, weight2, v0, v1, newFaces);
		}

		/// <summary>
		/// Replaces any attribute with the same id. Undo later removes the new one by id and
		/// re-adds the replaced instance.
		/// </summary>
		public IwModelerErrorCodes AddAttributeToFaces(IwTArray<IwPolyFace> faces, IwAttribute attribute)
		{
			foreach (IwPolyFace face in faces)
			{
				IwAttribute attrib = face.FindAttribute(attribute.AttributeId);
				if (attrib != null)
				{
					face.RemoveAttribute(attrib);
					this.RemoveFaceAttributesUndoGet.Add(new KeyValuePair<int, IwAttribute>(face.UniqueId, attrib));
				}
				face.AddAttribute(attribute);
				if (this.UndoDisabled == false)
				{
					this.AddFaceAttributesUndoGet.Add(new KeyValuePair<int, int>(face.UniqueId, attribute.AttributeId));
				}
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Records each face's previous material before overwriting it.
		/// </summary>
		public IwModelerErrorCodes SetMatieralOnFaces(IwTArray<IwPolyFace> faces, int materialID)
		{
			foreach (IwPolyFace face in faces)
			{
				if (this.UndoDisabled == false)
				{
					this.SetFaceMaterialUndoGet.Add(new KeyValuePair<int, int>(face.UniqueId, face.MaterialID));
				}
				face.MaterialID = materialID;
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Follows the same pattern as RemoveAttributeFromFaces, for edges: the removed instance is
		/// recorded, and a leftover attribute with the same id asserts.
		/// </summary>
		public IwModelerErrorCodes RemoveAttributeFromEdges(IwTArray<IwPolyEdge> edges, int attributeId)
		{
			foreach (IwPolyEdge edge in edges)
			{
				IwAttribute attrib = edge.FindAttribute(attributeId);
				if (attrib != null)
				{
					edge.RemoveAttribute(attrib);
					if (edge.FindAttribute(attributeId) != null)
					{
						IwAssert.Fails();
					}
					if (this.UndoDisabled == false)
					{
						this.RemoveEdgeAttributesUndoGet.Add(new KeyValuePair<int, IwAttribute>(edge.UniqueId, attrib));
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Removes an attribute from the given edges and their vertices. This works especially well wen removing constraints.
		/// </summary>
		public IwModelerErrorCodes RemoveAttributeFromEdgesAndTheirVertices(IwTArray<IwPolyEdge> edges, int attributeId)
		{
			// By collecting the vertices, we only have to make each vertex attribute hash lookup once, in the next step.

			// If we started with all vertices, we would exclude dangling edges without a start and end vertex so instead start with the edges.
			IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();

			// An edge without the attribute still contributes its endpoints. Each vertex is
			// collected once, and RemoveAttributeFromVertices records its own removals.
			foreach (IwPolyEdge edge in edges)
			{
				IwAttribute attrib = edge.FindAttribute(attributeId);
				if (attrib != null)
				{
					edge.RemoveAttribute(attrib);
					if (this.UndoDisabled == false)
					{
						this.RemoveEdgeAttributesUndoGet.Add(new KeyValuePair<int, IwAttribute>(edge.UniqueId, attrib));
					}
				}
				vertices.AddUnique(edge.StartVertex);
				vertices.AddUnique(edge.EndVertex);
			}

			this.RemoveAttributeFromVertices(vertices, attributeId);

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes RemoveAttributeFromVertices(IwTArray<IwPolyVertex> verts, int attributeId)
		{
			foreach (IwPolyVertex vertex in verts)
			{
				IwAttribute attrib = vertex.FindAttribute(attributeId);
				if (attrib != null)
				{
					vertex.RemoveAttribute(attrib);
					if (vertex.FindAttribute(attributeId) != null)
					{
						IwAssert.Fails();
					}
					if (this.UndoDisabled == false)
					{
						this.RemoveVertexAttributesUndoGet.Add(new KeyValuePair<int, IwAttribute>(vertex.UniqueId, attrib));
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Replaces an edge attribute with the same id. While forceOverride is false, a constraint
		/// never replaces an existing constraint to a curve with a surface-only constraint.
		/// Example: an old CurveEdgeID of 12 and a new CurveEdgeID of 0 with SurfaceFaceID 5 leave
		/// the edge untouched. A non-constraint replacing a constraint, and every other pair, goes
		/// through.
		/// </summary>
		public IwModelerErrorCodes AddAttributeToEdges(
			IwTArray<IwPolyEdge> edges, IwAttribute attribute, bool forceOverride = false)
		{
			foreach (IwPolyEdge edge in edges)
			{
				IwAttribute oldAttrib = edge.FindAttribute(attribute.AttributeId);

				if (oldAttrib != null)
				{
					if (oldAttrib is BrepConstraintAttribute)
					{
						var newConstraintAttrib = attribute as BrepConstraintAttribute;

						// Constraints do not override other constraints unless
						// specified as forceOverride = true
						var oldConstraintAttrib
							= oldAttrib as BrepConstraintAttribute;
						// An edge constraint to a curve is not replaced by a surface constraint.
						// Only this edge is skipped.
						if (newConstraintAttrib != null && forceOverride == false &&
							oldConstraintAttrib.CurveEdgeID != 0 &&
							newConstraintAttrib.CurveEdgeID == 0 &&
							newConstraintAttrib.SurfaceFaceID != 0)
						{
							continue;
						}
					}
					edge.RemoveAttribute(oldAttrib);
					this.RemoveEdgeAttributesUndoGet.Add(new KeyValuePair<int, IwAttribute>(edge.UniqueId, oldAttrib));
				}
				
				edge.AddAttribute(attribute);
				if (this.UndoDisabled == false)
				{
					this.AddEdgeAttributesUndoGet.Add(new KeyValuePair<int, int>(edge.UniqueId, attribute.AttributeId));
				}
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Applies the same replacement rule to vertices, with two protected cases while
		/// forceOverride is false. An old point constraint is kept against any new constraint
		/// without a point. An old curve constraint is kept against a new surface-only constraint.
		/// </summary>
		public IwModelerErrorCodes AddAttributeToVertices(
			IwTArray<IwPolyVertex> vertices, IwAttribute attribute, bool forceOverride = false)
		{
			foreach (IwPolyVertex vertex in vertices)
			{
				IwAttribute oldAttrib = vertex.FindAttribute(attribute.AttributeId);

				if (oldAttrib != null)
				{
					if (oldAttrib is BrepConstraintAttribute)
					{
						var newConstraintAttrib = attribute as BrepConstraintAttribute;

						// Constraints do not override other constraints unless
						// specified as forceOverride = true
						var old = oldAttrib as BrepConstraintAttribute;
						if (newConstraintAttrib != null && forceOverride == false &&
							//vertex is being constrained to a point
							((old.PointVertexID != 0 && newConstraintAttrib.PointVertexID == 0)
							||
							//vertex is being constrained to a curve
							(old.CurveEdgeID != 0 &&
							newConstraintAttrib.PointVertexID == 0 &&
							newConstraintAttrib.CurveEdgeID == 0 && 
							newConstraintAttrib.SurfaceFaceID != 0)))

						{
							continue;
						}
					}
					vertex.RemoveAttribute(oldAttrib);
					this.RemoveVertexAttributesUndoGet.Add(new KeyValuePair<int, IwAttribute>(vertex.UniqueId, oldAttrib));
				}
								
				vertex.AddAttribute(attribute);
				if (this.UndoDisabled == false)
				{
					this.AddVertexAttributesUndoGet.Add(new KeyValuePair<int, int>(vertex.UniqueId, attribute.AttributeId));
				}
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// This method tries to create a connected shape from all faces in the 
		/// list that do not use a face group. The vertices actually moved may be in a 
		/// disconnected shape but this does not move them. Only vertices on the given
		/// faces are actually moved. Only edges on the given faces are moved too.
		/// </summary>
		public IwModelerErrorCodes MoveVertices(
			Dictionary<IwPolyEdge, IwVector3d> vertexMovements,
			IwTArray<IwPolyFace> optFacesToMove,
			bool constrainedMove = false)
		{
			// Keys are edges standing for their start vertices, and values are offsets. Each
			// vertex moves at most once, by the first entry that reaches it, and only if the key
			// edge is not disposed and its face is in optFacesToMove when a list is given. Old
			// positions are recorded for undo, and the faces around each moved vertex are
			// notified.
			IwTArray<IwPolyFace> connectedFaces = new IwTArray<IwPolyFace>();
			HashSet<IwPolyVertex> movedVertexMap = new HashSet<IwPolyVertex>();
			var actualVertexMovement = vertexMovements;
			// remap moves to be constrained to the edges that were originally clicked.
			if (constrainedMove == true)
			{
				// A constrained move slides the vertex along whichever of its starting edges has
				// the nearest interior projection of the target, with 0 < t < 1. Example: a vertex
				// at the origin with offset (1,1,0) and an edge to (2,0,0) projects at t = 0.5, so
				// the offset becomes (1,0,0). An entry with no interior projection is dropped, and
				// that vertex stays.
				IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();
				actualVertexMovement = new Dictionary<IwPolyEdge, IwVector3d>();
				foreach (var edgeMove in vertexMovements)
				{
					var svert = edgeMove.Key.StartVertex;
					var p = edgeMove.Value + svert.Point;
					var best = p;
					double bestdist = 1.7976931348623158e+307;
					svert.GetStartingPolyEdges(tempEdges);
					foreach (var edge in tempEdges)
					{
						double t, dist;
						edge.DropPoint(p, out t, out dist);
						if (t > 0.0 && t < 1.0 && dist < bestdist)
						{
							best = edge.Evaluate(t);
							bestdist = dist;
						}
					}
					if (bestdist < 1.7976931348623158e+307)
					{
						actualVertexMovement.Add(edgeMove.Key, (best - svert.Point));
					}
				}
			}
				
			if (actualVertexMovement != null)
			{
				foreach (var edgeMovement in actualVertexMovement)
				{
					IwPolyFace face = edgeMovement.Key.PolyFace;
					// With optFacesToMove null, every entry qualifies.
					if (optFacesToMove == null || optFacesToMove.DoesContainElement(face) == true)
					{
						if (edgeMovement.Key.IsDisposed == false)
						{
							IwPolyVertex vertex = edgeMovement.Key.StartVertex;
							if (vertex != null && movedVertexMap.Contains(vertex) == false)
							{
								if (this.UndoDisabled == false)
								{
									this.MoveVerticesUndoGet.Add(new KeyValuePair<int, IwVector3d>(vertex.UniqueId, vertex.Point));
								}
								movedVertexMap.Add(vertex);
								vertex.Point = edgeMovement.Value + vertex.Point;
								vertex.GetPolyFaces(connectedFaces);
								foreach (IwPolyFace connectedFace in connectedFaces) 
								{
									connectedFace.Notify(IwNotifyOperation.Update);
								}
							}
						}
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes CreateFacesFromPointGrid(
			IwPolyShell polyShell,
			int numberOfPointsPerRow, int numberOfPointsPerColumn,
			IwVector3d[,] gridOfPoints,
			IwTArray<IwPolyEdge> optRadialBottomRowEdges,
			IwTArray<IwPolyEdge> optRadialTopRowEdges,
			IwTArray<IwPolyEdge> optRadialLeftColumnEdges,
			IwTArray<IwPolyEdge> optRadialRightColumnEdges,
			IwTArray<IwPolyEdge> optNewBottomRowEdges,
			IwTArray<IwPolyEdge> optNewTopRowEdges,
			IwTArray<IwPolyEdge> optNewLeftColumnEdges,
			IwTArray<IwPolyEdge> optNewRightColumnEdges)
		{
			// Builds a grid of quads from the points, indexed [row i, column j], with
			// numberOfPointsPerColumn rows. Existing edges passed as radials supply the border
			// vertices and are glued to the new border edges. The new border edges of each side
			// are returned in the optNew lists.
			if (optNewBottomRowEdges != null)
			{
				optNewBottomRowEdges.ReSet();
			}
			if (optNewTopRowEdges != null)
			{
				optNewTopRowEdges.ReSet();
			}
			if (optNewLeftColumnEdges != null)
			{
				optNewLeftColumnEdges.ReSet();
			}
			if (optNewRightColumnEdges != null)
			{
				optNewRightColumnEdges.ReSet();
			}
			// The bottom and right radial lists are reversed in place, so the caller's arrays
			// change order.
			if (optRadialBottomRowEdges != null)
			{
				optRadialBottomRowEdges.ReverseArray();
			}
			if (optRadialRightColumnEdges != null)
			{
				optRadialRightColumnEdges.ReverseArray();
			}
			IwPolyBrep polyBrep = polyShell.PolyBrep;
			IwPolyVertex[,] polyVertices =
				new IwPolyVertex[numberOfPointsPerColumn,numberOfPointsPerRow];
			for (int i = 0; i < numberOfPointsPerColumn; i++)
			{
				for (int j = 0; j < numberOfPointsPerRow; j++)
				{
					IwPolyVertex v = null;
					// Bottom row: the first vertex is the end of edge 0, and vertex j is the start
					// of edge j - 1 of the reversed list. Top row: the last vertex is the end of
					// edge j - 1, and the others are the start of edge j. The left and right
					// columns only fill vertices the rows left unset.
					if (i == 0 && optRadialBottomRowEdges != null)
					{
						if (j == 0)
						{
							if (optRadialBottomRowEdges[0] != null)
							{
								v = optRadialBottomRowEdges[0].EndVertex;
							}
						}
						else
						{
							if (optRadialBottomRowEdges[j - 1] != null)
							{
								v = optRadialBottomRowEdges[j - 1].StartVertex;
							}
						}
					}
					if (i == numberOfPointsPerColumn - 1 &&
						optRadialTopRowEdges != null)
					{
						if (j == numberOfPointsPerRow - 1)
						{
							if (optRadialTopRowEdges[j - 1] != null)
							{
								v = optRadialTopRowEdges[j - 1].EndVertex;
							}
						}
						else
						{
							if (optRadialTopRowEdges[j] != null)
							{
								v = optRadialTopRowEdges[j].StartVertex;
							}
						}
					}
					if (v == null)
					{
						if (j == 0 && optRadialLeftColumnEdges != null)
						{
							if (i == numberOfPointsPerColumn - 1)
							{
								if (optRadialLeftColumnEdges[i - 1] != null)
								{
									v = optRadialLeftColumnEdges[i - 1].EndVertex;
								}
							}
							else
							{
								if (optRadialLeftColumnEdges[i] != null)
								{
									v = optRadialLeftColumnEdges[i].StartVertex;
								}
							}
						}
						if (j == numberOfPointsPerRow - 1 &&
							optRadialRightColumnEdges != null)
						{
							if (i == 0)
							{
								if (optRadialRightColumnEdges[0] != null)
								{
									v = optRadialRightColumnEdges[0].EndVertex;
								}
							}
							else
							{
								if (optRadialRightColumnEdges[i - 1] != null)
								{
									v = optRadialRightColumnEdges[i - 1].StartVertex;
								}
							}
						}
					}

					if (v == null)
					{
						var desiredPoint = gridOfPoints[i, j];
						polyBrep.MakeStandalonePolyVertex(desiredPoint, polyBrep.Tolerance, out v);
					}
					else
					{
						// A reused vertex must sit within DefaultTolerance of its grid point;
						// otherwise it asserts, and the existing vertex is kept.
						if (v.Point.DistanceBetween(gridOfPoints[i, j]) > IwTolerance.DefaultTolerance)
						{
							IwAssert.Fails();
						}
					}
					polyVertices[i, j] = v;
				}
			}
			// Each cell from (i-1, j-1) to (i, j) becomes a quad. Its left edge is glued to the
			// previous cell's right edge in the same row. Its bottom edge is glued to the top edge
			// that the row below stored for that column. Example: a 3 × 3 point grid yields four
			// quads and two column slots.
			IwTArray<IwPolyEdge> radialColumns = new IwTArray<IwPolyEdge>();
			radialColumns.SetSize(numberOfPointsPerRow - 1);
			for (int i = 1; i < numberOfPointsPerColumn; i++)
			{
				IwPolyEdge radialRow = null;
				for (int j = 1; j < numberOfPointsPerRow; j++)
				{
					IwPolyEdge newBottom = null, newRowRadial = null, newColRadial = null, newTop = null;
					polyBrep.CreateQuadPolyFromVertices(polyShell,
						polyVertices[i - 1, j - 1], polyVertices[i - 1, j],
						polyVertices[i, j], polyVertices[i, j - 1],
						ref newBottom, ref newRowRadial, ref newTop, ref newColRadial);
					if (radialRow != null)
					{
						polyBrep.GlueSimple(radialRow, newColRadial);
					}
					radialRow = newRowRadial;
					if (radialColumns[j - 1] != null)
					{
						polyBrep.GlueSimple(newBottom, radialColumns[j - 1]);
					}
					radialColumns[j - 1] = newTop;
					if (i == 1)
					{
						if (optRadialBottomRowEdges != null &&
							optRadialBottomRowEdges[j - 1] != null)
						{
							polyBrep.GlueSimple(newBottom, optRadialBottomRowEdges[j - 1]);
						}
						if (optNewBottomRowEdges != null)
						{
							optNewBottomRowEdges.Add(newBottom);
						}
					}
					if (j == 1)
					{
						if (optRadialLeftColumnEdges != null &&
							optRadialLeftColumnEdges[i - 1] != null)
						{
							polyBrep.GlueSimple(newColRadial, optRadialLeftColumnEdges[i - 1]);
						}
						if (optNewLeftColumnEdges != null)
						{
							optNewLeftColumnEdges.Add(newColRadial);
						}
					}
					if (i == numberOfPointsPerColumn - 1)
					{
						if (optRadialTopRowEdges != null &&
							optRadialTopRowEdges[j - 1] != null)
						{
							polyBrep.GlueSimple(newTop, optRadialTopRowEdges[j - 1]);
						}
						if (optNewTopRowEdges != null)
						{
							optNewTopRowEdges.Add(newTop);
						}
					}
					if (j == numberOfPointsPerRow - 1)
					{
						if (optRadialRightColumnEdges != null &&
							optRadialRightColumnEdges[i - 1] != null)
						{
							polyBrep.GlueSimple(newRowRadial, optRadialRightColumnEdges[i - 1]);
						}
						if (optNewRightColumnEdges != null)
						{
							optNewRightColumnEdges.Add(newRowRadial);
						}
					}
				}
			}
			// After these reversals the border lists run bottom left to right, right side upward,
			// top right to left and left side downward.
			if (optNewLeftColumnEdges != null)
			{
				optNewLeftColumnEdges.ReverseArray();
			}
			if (optNewTopRowEdges != null)
			{
				optNewTopRowEdges.ReverseArray();
			}
			return IwModelerErrorCodes.Success;
		}
		
		/// <summary>
		/// Follows the same quad construction as CreateFacesFromPointGrid, but every vertex is new
		/// and no existing edges are glued; the points are first drawn in cyan through Gfx.
		/// </summary>
		public IwModelerErrorCodes CreateFacesFromCircularPointGrid(
			IwPolyShell polyShell,
			int numberOfPointsPerRow, int numberOfPointsPerColumn,
			IwVector3d[,] gridOfPoints,
			IwTArray<IwPolyEdge> optNewBottomRowEdges,
			IwTArray<IwPolyEdge> optNewTopRowEdges,
			IwTArray<IwPolyEdge> optNewLeftColumnEdges,
			IwTArray<IwPolyEdge> optNewRightColumnEdges)
		{
			if (optNewBottomRowEdges != null)
			{
				optNewBottomRowEdges.ReSet();
			}
			if (optNewTopRowEdges != null)
			{
				optNewTopRowEdges.ReSet();
			}
			if (optNewLeftColumnEdges != null)
			{
				optNewLeftColumnEdges.ReSet();
			}
			if (optNewRightColumnEdges != null)
			{
				optNewRightColumnEdges.ReSet();
			}

			Gfx.Cyan();
			for (int i = 0; i < numberOfPointsPerColumn; i++)
			{
				for (int j = 0; j < numberOfPointsPerRow; j++)
				{
					gridOfPoints[i, j].Draw();
				}
			}
			Gfx.Show(false);

			IwPolyBrep polyBrep = polyShell.PolyBrep;
			IwPolyVertex[,] polyVertices = new IwPolyVertex[numberOfPointsPerColumn, numberOfPointsPerRow];
			for (int i = 0; i < numberOfPointsPerColumn; i++)
			{
				for (int j = 0; j < numberOfPointsPerRow; j++)
				{
					// v starts null here, so every grid point gets a new standalone vertex.
					IwPolyVertex v = null;
					if (v == null)
					{
						var desiredPoint = gridOfPoints[i, j];
						polyBrep.MakeStandalonePolyVertex(desiredPoint, polyBrep.Tolerance, out v);
					}
					else
					{
						if (v.Point.DistanceBetween(gridOfPoints[i, j]) > IwTolerance.DefaultTolerance)
						{
							IwAssert.Fails();
						}
					}
					polyVertices[i, j] = v;
				}
			}
			IwTArray<IwPolyEdge> radialColumns = new IwTArray<IwPolyEdge>();
			radialColumns.SetSize(numberOfPointsPerRow - 1);
			for (int i = 1; i < numberOfPointsPerColumn; i++)
			{
				IwPolyEdge radialRow = null;
				for (int j = 1; j < numberOfPointsPerRow; j++)
				{
					IwPolyEdge newBottom = null, newRowRadial = null, newColRadial = null, newTop = null;
					polyBrep.CreateQuadPolyFromVertices(polyShell,
						polyVertices[i - 1, j - 1], polyVertices[i - 1, j],
						polyVertices[i, j], polyVertices[i, j - 1],
						ref newBottom, ref newRowRadial, ref newTop, ref newColRadial);
					if (radialRow != null)
					{
						polyBrep.GlueSimple(radialRow, newColRadial);
					}
					radialRow = newRowRadial;
					if (radialColumns[j - 1] != null)
					{
						polyBrep.GlueSimple(newBottom, radialColumns[j - 1]);
					}
					radialColumns[j - 1] = newTop;
					if (i == 1)
					{
						if (optNewBottomRowEdges != null)
						{
							optNewBottomRowEdges.Add(newBottom);
						}
					}
					if (j == 1)
					{
						if (optNewLeftColumnEdges != null)
						{
							optNewLeftColumnEdges.Add(newColRadial);
						}
					}
					if (i == numberOfPointsPerColumn - 1)
					{
						if (optNewTopRowEdges != null)
						{
							optNewTopRowEdges.Add(newTop);
						}
					}
					if (j == numberOfPointsPerRow - 1)
					{
						if (optNewRightColumnEdges != null)
						{
							optNewRightColumnEdges.Add(newRowRadial);
						}
					}
				}
			}
			if (optNewLeftColumnEdges != null)
			{
				optNewLeftColumnEdges.ReverseArray();
			}
			if (optNewTopRowEdges != null)
			{
				optNewTopRowEdges.ReverseArray();
			}
			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes MakeImplicitQuadFillFaces(
			IwPolyBrep polyBrep, 
			IwVector3d referenceNormal, 
			IwPolyEdge newWireEdge,
			bool propagateImplicitQuadCreation, 
			double implicitQuadAngleToleranceDeg)
		{
			// Searches from the new wire, and then from its radial, for loops that one extra edge
			// would close into a quad. For each loop found it adds that edge and fills faces
			// around it, and if propagating, repeats from that edge. Recursion ends when the
			// search finds no loops.
			IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
			IwTGroups<IwPolyEdge> edgeLoops =  new IwTGroups<IwPolyEdge>();
			IwTArray<ImpliedEdgePosition> impliedTypes = new IwTArray<ImpliedEdgePosition>();

			IwPolyModelerFunctions.FindImpliedQuadFillingEdgeLoop(
				newWireEdge.StartVertex, newWireEdge.EndVertex,
				newWireEdge.StartPoint, newWireEdge.EndPoint,
				newWireEdge, implicitQuadAngleToleranceDeg,
				edgeLoops, impliedTypes);
			//[Note] This code is needed so implicit quad creation can be performed on both edges pointing a 
			// first wire edge down toward the end. We can also pop down and up or the mesh wherever we want.

			for (int i = 0; i < edgeLoops.Size; i++)
			{
				IwTArray<IwPolyEdge> loop = new IwTArray<IwPolyEdge>();
				edgeLoops.GetObjectsInGroup(i, loop);
				// OnStartVertex closes from the loop's last end to the wire's start,
				// BeforeEndVertex from the loop's first start to the wire's end, and any other
				// type joins the first loop edge's start to the second edge's end.
				if (impliedTypes[i] == ImpliedEdgePosition.OnStartVertex)
				{
					IwPolyEdge toEnd;
					this.MakeWireEdgeBetweenTwoVertices(polyBrep,
						loop.LastElement.EndVertex, newWireEdge.StartVertex, out toEnd);
					this.MakeAutoFillFaces(polyBrep, referenceNormal, false, toEnd, newFaces);
					if (propagateImplicitQuadCreation)
					{
						this.MakeImplicitQuadFillFaces(polyBrep, referenceNormal, toEnd, 
							propagateImplicitQuadCreation, implicitQuadAngleToleranceDeg);
					}
				}
				else if (impliedTypes[i] == ImpliedEdgePosition.BeforeEndVertex)
				{
					IwPolyEdge toEnd;
					this.MakeWireEdgeBetweenTwoVertices(polyBrep,
						loop[0].StartVertex, newWireEdge.EndVertex, out toEnd);
					this.MakeAutoFillFaces(polyBrep, referenceNormal, false, toEnd, newFaces);
					if (propagateImplicitQuadCreation)
					{
						this.MakeImplicitQuadFillFaces(polyBrep, referenceNormal, toEnd,
							propagateImplicitQuadCreation, implicitQuadAngleToleranceDeg);
					}
				}
				else
				{
					IwPolyEdge toEnd;
					this.MakeWireEdgeBetweenTwoVertices(polyBrep,
						loop[0].StartVertex, loop[1].EndVertex, out toEnd);
					this.MakeAutoFillFaces(polyBrep, referenceNormal, false, toEnd, newFaces);
					if (propagateImplicitQuadCreation)
					{
						this.MakeImplicitQuadFillFaces(polyBrep, referenceNormal, toEnd, 
							propagateImplicitQuadCreation, implicitQuadAngleToleranceDeg);
					}
				}
			}
			// The radial half is searched in the same way for loops on the other side.
			IwPolyEdge radial = newWireEdge.Radial;
			IwPolyModelerFunctions.FindImpliedQuadFillingEdgeLoop(
				radial.StartVertex, radial.EndVertex,
				radial.StartPoint, radial.EndPoint, radial,
				implicitQuadAngleToleranceDeg,
				edgeLoops, impliedTypes);
			for (int i = 0; i < edgeLoops.Size; i++)
			{
				IwTArray<IwPolyEdge> loop = new IwTArray<IwPolyEdge>();
				edgeLoops.GetObjectsInGroup(i, loop);
				if (impliedTypes[i] == ImpliedEdgePosition.OnStartVertex)
				{
					IwPolyEdge toEnd;
					this.MakeWireEdgeBetweenTwoVertices(polyBrep,
						loop.LastElement.EndVertex, radial.StartVertex, out toEnd);
					this.MakeAutoFillFaces(polyBrep, referenceNormal, false, toEnd, newFaces);
					if (propagateImplicitQuadCreation)
					{
						this.MakeImplicitQuadFillFaces(polyBrep, referenceNormal, toEnd,
							propagateImplicitQuadCreation, implicitQuadAngleToleranceDeg);
					}
				}
				else if (impliedTypes[i] == ImpliedEdgePosition.BeforeEndVertex)
				{
					IwPolyEdge toEnd;
					this.MakeWireEdgeBetweenTwoVertices(polyBrep,
						loop[0].StartVertex, radial.EndVertex, out toEnd);
					this.MakeAutoFillFaces(polyBrep, referenceNormal, false, toEnd, newFaces);
					if (propagateImplicitQuadCreation)
					{
						this.MakeImplicitQuadFillFaces(polyBrep, referenceNormal, toEnd,
							propagateImplicitQuadCreation, implicitQuadAngleToleranceDeg);
					}
				}
				else
				{
					IwPolyEdge toEnd;
					this.MakeWireEdgeBetweenTwoVertices(polyBrep,
						loop[0].StartVertex, loop[1].EndVertex, out toEnd);
					this.MakeAutoFillFaces(polyBrep, referenceNormal, false, toEnd, newFaces);
					if (propagateImplicitQuadCreation)
					{
						this.MakeImplicitQuadFillFaces(polyBrep, referenceNormal, toEnd,
							propagateImplicitQuadCreation, implicitQuadAngleToleranceDeg);
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes MakePolyFaceFromWireEdges(
			IwPolyBrep polyBrep, IwTArray<IwPolyEdge> wireEdges, out IwPolyFace newFace)
		{
			// Uses the first shell of the first region when the brep has one, otherwise null for
			// both.
			newFace = null;
			IwPolyShell shell = null;
			IwPolyRegion region = null;
			IwTArray<IwPolyRegion> regions = new IwTArray<IwPolyRegion>();
			polyBrep.GetPolyRegions(regions);
			if (regions.Size > 0)
			{
				region = regions[0];
				IwTArray<IwPolyShell> shells = new IwTArray<IwPolyShell>();
				region.GetPolyShells(shells);
				if (shells.Size > 0)
				{
					shell = shells[0];
				}
			}
			polyBrep.MakePolyFaceFromWireEdges(wireEdges, region, shell, ref newFace);
			if (this.UndoDisabled == false && newFace != null)
			{
				this.MakeFaceFromWiresUndoGet.Add(newFace.UniqueId); //	This has to be after the add face to brep level call
			}

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes MakeAutoFillFaces(
			IwPolyBrep polyBrep,
			IwVector3d referenceNormal,
			bool allowNSidedFaces,
			IwPolyEdge newWireEdge, 
			IwTArray<IwPolyFace> newFaces)
		{
			// Fills each loop found around the new wire. A four-edge loop made only of wires is
			// skipped when the summed products of consecutive edge vectors point against
			// referenceNormal. Loops of 3 to 5 edges are filled, and other sizes only with
			// allowNSidedFaces, so a six-edge loop is skipped by default.
			newFaces.ReSet();
			IwTGroups<IwPolyEdge> loops = new IwTGroups<IwPolyEdge>();
			IwPolyModelerFunctions.FindQuadTriFillingEdgeLoop(newWireEdge, allowNSidedFaces, loops);
			IwTArray<IwPolyEdge> loop = new IwTArray<IwPolyEdge>();
			for (int j = 0; j < loops.Size; j++)
			{
				loops.GetObjectsInGroup(j, loop);
				bool allwires = true;
				foreach (IwPolyEdge edge in loop)
				{
					if (edge.IsWire() == false)
					{
						allwires = false;
					}
					IwPolyEdge radial = edge.Radial;
					if (radial == null)
					{
						allwires = false;
					}
					else if (radial.IsWire() == false)
					{
						allwires = false;
					}
				}
				if (allwires == true && loop.Size == 4)
				{
					IwVector3d a, b, c, d;
					a = loop[0].CCWVector;
					b = loop[1].CCWVector;
					c = loop[2].CCWVector;
					d = loop[3].CCWVector;
					IwVector3d cross = a * b + b * c + c * d + d * a;
					if (cross.Dot(referenceNormal) < 0.0)//check for 4 sided subd quad flips.
					{
						continue;
					}
				}
				if ((loop.Size >= 3 && loop.Size <= 5) || allowNSidedFaces)
				{
					IwPolyFace newFace;
					this.MakePolyFaceFromWireEdges(polyBrep, loop, out newFace);
					if (newFace != null)
					{

						newFaces.Add(newFace);
					}
				}
			}
			
			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes MakeVertexSplitEdge(
			IwPolyBrep polyBrep, IwPolyEdge edgeToCut, double cutParameter,
			out IwPolyEdge newEdge, out IwPolyVertex newVertex, bool useCurvature = false)
		{
			// Splits the edge at the point for the parameter, or at a curvature-based point when
			// asked. It copies the edge's constraint and tangency attributes onto the new vertex
			// and records the new edge for undo.
			IwVector3d point = new IwVector3d();
			edgeToCut.EvaluatePoint(cutParameter, ref point);
			if(useCurvature)
			{
				IwVector3d curvePoint;
				IwPolyModelerFunctions.ComputeCurvaturePointOnEdge(edgeToCut, cutParameter, out curvePoint);
				point = curvePoint;
			}
			polyBrep.MakeVertexSplitPolyEdge(edgeToCut, point, out newEdge, out newVertex);
			if (newVertex != null) 
			{
				this.MoveEdgeAttributesToVertex(edgeToCut, newVertex);
			}
			if (this.UndoDisabled == false)
			{
				this.MakeVertexSplitPolyEdgeUndoGet.Add(newEdge.UniqueId);
			}
			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes MakeEdgeSplitFace(IwPolyFace faceToMakeEdgeIn,
			IwPolyVertex startVertex, IwPolyVertex endVertex, out IwPolyEdge newEdge, out IwPolyFace newFace)
		{
			IwPolyLoop polyLoop;
			// Splits the face with an edge between the two vertices and passes the face's
			// constraint and tangency attributes to that edge. It records the edge at the front of
			// the list, whereas the edge-based overload appends.
			faceToMakeEdgeIn.PolyBrep.MakeEdgeInFace(
				faceToMakeEdgeIn, startVertex, endVertex, faceToMakeEdgeIn.Tolerance, out newEdge, out polyLoop, out newFace, false, false);

			if (newEdge != null)
			{
				this.MoveFaceAttributesToEdge(faceToMakeEdgeIn, newEdge);
			}
			if (this.UndoDisabled == false) 
			{
				this.MakeEdgeSplitFaceUndoGet.InsertAt(0, newEdge.UniqueId);
			}
			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes MakeEdgeSplitFace(
			IwPolyEdge startVertexEdge, IwPolyEdge endVertexEdge, out IwPolyEdge newEdge)
		{
			IwPolyLoop polyLoop;
			IwPolyFace newFace;
			startVertexEdge.PolyFace.MakeManifoldEdge(startVertexEdge, endVertexEdge, false, out newEdge, out polyLoop, out newFace, false);
			if (newEdge != null)
			{
				this.MoveFaceAttributesToEdge(startVertexEdge.PolyFace, newEdge);
			}
			if (this.UndoDisabled == false)
			{
				this.MakeEdgeSplitFaceUndoGet.Add(newEdge.UniqueId);
			}
			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes MakeSingleVertexLoopInFace(
			IwPolyFace face, IwVector3d point, out IwPolyVertex newVertex)
		{
			// The new vertex is marked constrained only when every existing vertex of the face is;
			// a face with no vertices counts as all constrained.
			IwTArray<IwPolyVertex> verts = face.GetPolyVertices();
			bool areVertsConstrained = true;
			foreach (IwPolyVertex vert in verts)
			{
				if(vert.IsConstrainedToReference == false)
				{
					areVertsConstrained = false;
				}
			}
			IwPolyEdge newEdge;
			IwPolyLoop newLoop;
			face.MakeSingleVertexLoop(point, face.Tolerance, out newVertex, out newEdge, out newLoop);
			if(areVertsConstrained)
			{
				newVertex.IsConstrainedToReference = true;
			}
			if (this.UndoDisabled == false) 
			{
				this.MakeSingleVertexLoopInFaceUndoGet.Add(newVertex.UniqueId);
			}
			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes MakeStandaloneVertex(
			IwPolyBrep polyBrep, IwVector3d vertexPoint, out IwPolyVertex newVertex)
		{
			// Records the vertex id so that Undo deletes it.
			polyBrep.MakeStandalonePolyVertex(vertexPoint, polyBrep.Tolerance, out newVertex);
			this.MakeVerticesUndoGet.Add(newVertex.UniqueId);
			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes MakeWireEdgeBetweenTwoVertices(
			IwPolyBrep polyBrep, 
			IwPolyVertex startVertex, IwPolyVertex endVertex,
			out IwPolyEdge newEdge)
		{
			// Only the first half of the new wire pair is recorded; Undo deletes the wire through
			// it.
			IwPolyEdge newEdge2;
			polyBrep.CreateWireEdge(startVertex.Point, endVertex.Point, startVertex, endVertex, out newEdge, out newEdge2);
			if (this.UndoDisabled == false) 
			{
				this.MakeWireEdgeUndoGet.Add(newEdge.UniqueId);
			}
			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes MergeLineSegmentIntoFace(
			IwPolyFace face,
			IwVector3d startPoint, IwVector3d endPoint)
		{
			// One-segment wrapper: points that miss the face are forced into it, and the list of
			// new edges is discarded.
			IwTArray<IwVector3d> startPoints = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> endPoints = new IwTArray<IwVector3d>();

			startPoints.Add(startPoint);
			endPoints.Add(endPoint);

			IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
			return MergeLineSegmentsIntoFace(face, startPoints, endPoints, newEdges, true);
		}

		/// <summary>
		/// Inserts a vertex at edgeParam. For a cosmetic edge, vertexMovements is required and is
		/// rekeyed by start vertex, so two keys sharing a start vertex make Dictionary.Add throw.
		/// From the rekeyed moves a control polygon is built. If the curvature rule applies, knot
		/// insertion yields three control points that are written back into vertexMovements below.
		/// </summary>
		public void InsertPointIntoEdge(IwPolyBrep polyBrep, IwPolyEdge edge,
			double edgeParam, bool cosmeticEdge, Dictionary<IwPolyEdge, IwVector3d> vertexMovements, out IwPolyVertex newVertex)
		{
			newVertex = null;
			IwPolyEdge newEdge = null;
			bool curvatureRuleUsed = false;
			IwPolyEdge prevEdge = null;
			IwVector3d[] newControlPolyPoints = new IwVector3d[3];//for cosmetic merging. Good effect
			IwVector3d[] controlPolyPoints = new IwVector3d[4];
			double[] knotVector = new double[5];

			if (cosmeticEdge == true)
			{
				Dictionary<IwPolyVertex, IwVector3d> newvertexMovements = new Dictionary<IwPolyVertex, IwVector3d>();
				foreach (var a in vertexMovements)
				{
					newvertexMovements.Add(a.Key.StartVertex, a.Value);
				}
				IwPolyModelerFunctions.GetControlPolygonFromEdge(
					edge, newvertexMovements, controlPolyPoints, knotVector,
					out curvatureRuleUsed, out prevEdge);
				double knotInsertParam;
				if (curvatureRuleUsed)
				{
					IwPolyModelerFunctions.ComputeNURBKnotInsertion(
						edgeParam, knotVector, controlPolyPoints, newControlPolyPoints, out knotInsertParam);
				}
			}

			this.MakeVertexSplitEdge(polyBrep, edge, edgeParam, out newEdge, out newVertex);

			IwPolyEdge oldEdgeA = edge;
			IwPolyEdge oldEdgeB = newEdge;
			//cosmetic segments swapping
			if (prevEdge != null)
			{
				// When prevEdge exists, A and B are reassigned so that the pair consists of
				// prevEdge and the adjoining half of the split edge, in chain order; if neither
				// touches prevEdge, it asserts.
				if (oldEdgeA.StartVertex == prevEdge.EndVertex)
				{
					oldEdgeB = oldEdgeA;
					oldEdgeA = prevEdge;
				}
				else if (oldEdgeB.EndVertex == prevEdge.StartVertex)
				{
					oldEdgeA = oldEdgeB;
					oldEdgeB = prevEdge;
				}
				else
				{
					IwAssert.Fails();
				}
			}
			// Each movement is keyed by its vertex's first edge and replaces any earlier entry:
			// control point 0 moves A's start, point 2 moves B's end and point 1 moves A's end.
			if (curvatureRuleUsed)
			{
				if (!vertexMovements.ContainsKey(oldEdgeA.StartVertex.FirstPolyEdge))
				{
					vertexMovements.Add(
						oldEdgeA.StartVertex.FirstPolyEdge, newControlPolyPoints[0] - oldEdgeA.StartPoint);
				}
				else
				{
					vertexMovements.Remove(oldEdgeA.StartVertex.FirstPolyEdge);
					vertexMovements.Add(
						oldEdgeA.StartVertex.FirstPolyEdge, newControlPolyPoints[0] - oldEdgeA.StartPoint);
				}
				if (!vertexMovements.ContainsKey(oldEdgeB.EndVertex.FirstPolyEdge))
				{
					vertexMovements.Add(
						oldEdgeB.EndVertex.FirstPolyEdge, newControlPolyPoints[2] - oldEdgeB.EndPoint);
				}
				else
				{
					vertexMovements.Remove(oldEdgeB.EndVertex.FirstPolyEdge);
					vertexMovements.Add(
						oldEdgeB.EndVertex.FirstPolyEdge, newControlPolyPoints[2] - oldEdgeB.EndPoint);
				}

				if(!vertexMovements.ContainsKey(oldEdgeA.EndVertex.FirstPolyEdge))
				{
					vertexMovements.Add(
						oldEdgeA.EndVertex.FirstPolyEdge, newControlPolyPoints[1] - oldEdgeA.EndPoint);
				}
				else
				{
					vertexMovements.Remove(oldEdgeA.EndVertex.FirstPolyEdge);
					vertexMovements.Add(
						oldEdgeA.EndVertex.FirstPolyEdge, newControlPolyPoints[1] - oldEdgeA.EndPoint);
				}
			}
		}

		/// <summary>
		/// Creates un-fillable faces out of the given points if possible. Will make line segments
		/// and possibly non planar polygons. Make sure planarity is satisifed first!!!
		/// </summary>
		public IwModelerErrorCodes MergeLineSegmentsIntoFace(
			IwPolyFace face,
			IwTArray<IwVector3d> startPoints, IwTArray<IwVector3d> endPoints,
			IwTArray<IwPolyEdge> newEdges, bool forceAllPointsToMerge = true, bool knotInsertion = false, 
			Dictionary<IwPolyEdge, IwVector3d> vertexMovements = null)
		{
			// Throws when the point lists differ in length. Each segment is classified against the
			// face and must come back as a single piece; otherwise it asserts and is skipped. Each
			// end becomes a vertex: an existing vertex is reused, an edge is split, and a point
			// inside a face gets a single-vertex loop. Anything else gets a loop in the given face
			// when forceAllPointsToMerge is set.
			newEdges.ReSet();
			if (startPoints.Size != endPoints.Size)
			{
				IwAssert.Throw(IwThrowExceptions.ValueOutOfRange);
			}
			IwPolyBrep polyBrep = face.PolyBrep;

			IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyVertex> startVertices = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyVertex> endVertices = new IwTArray<IwPolyVertex>();

			for (int i = 0; i < startPoints.Size; i++)
			{
				// Check where the segment intersects.
				IwLineSegClass lineSeg = new IwLineSegClass(3, startPoints[i], endPoints[i] - startPoints[i], face.Tolerance);

				// Classification yields the start and end point classes used below.
				face.LineSegOnClassify(true, lineSeg);
				if (lineSeg.Size != 1)
				{
					IwAssert.Fails();
					continue;
				}
				IwPolyPointClass pointClass = lineSeg[0].m_vStart;

				//Create start point.
				if (pointClass.PointClass == IwPolyPointClassType.OnPolyVertex)
				{
					startVertices.Add(pointClass.ObjectUsed as IwPolyVertex);
				}
				else if (pointClass.PointClass == IwPolyPointClassType.OnPolyEdge)
				{
					IwPolyEdge edge = pointClass.ObjectUsed as IwPolyEdge;
					double tStart = pointClass.TParam;
					IwPolyVertex newVert = null;
					this.InsertPointIntoEdge(polyBrep, edge, tStart, knotInsertion, vertexMovements, out newVert);
					if (newVert != null)
					{
						startVertices.Add(newVert);
					}
				}
				else if (pointClass.PointClass == IwPolyPointClassType.OnPolyFace)
				{
					IwPolyVertex newVertex;
					this.MakeSingleVertexLoopInFace(pointClass.ObjectUsed as IwPolyFace, startPoints[i], out newVertex);
					startVertices.Add(newVertex);
				}
				else
				{
					if (forceAllPointsToMerge == true)
					{
						// Make a standalone vertex
						IwPolyVertex newVertex;
						this.MakeSingleVertexLoopInFace(face, startPoints[i], out newVertex);
						startVertices.Add(newVertex);
					}
					else
					{
						IwAssert.Fails();
					}
				}

				// Create end point.
				pointClass = lineSeg[0].m_vEnd;
				if (pointClass.PointClass == IwPolyPointClassType.OnPolyVertex)
				{
					endVertices.Add(pointClass.ObjectUsed as IwPolyVertex);
				}
				else if (pointClass.PointClass == IwPolyPointClassType.OnPolyEdge)
				{
					IwPolyEdge edge = pointClass.ObjectUsed as IwPolyEdge;
					double tEnd = pointClass.TParam;
					IwPolyVertex newVert = null;
					this.InsertPointIntoEdge(polyBrep, edge, tEnd, knotInsertion, vertexMovements, out newVert);
					endVertices.Add(newVert);
				}
				else if (pointClass.PointClass == IwPolyPointClassType.OnPolyFace)
				{
					IwPolyVertex newVertex;
					this.MakeSingleVertexLoopInFace(pointClass.ObjectUsed as IwPolyFace, endPoints[i], out newVertex);
					endVertices.Add(newVertex);
				}
				else
				{
					if (forceAllPointsToMerge == true)
					{
						// Make a standalone vertex
						IwPolyVertex newVertex;
						this.MakeSingleVertexLoopInFace(face, endPoints[i], out newVertex);
						endVertices.Add(newVertex);
					}
					else
					{
						IwAssert.Fails();
					}
				}
			}

			// Add new edges.
			faces.ReSet();
			// Only the original face and faces created by splits in this call may be split
			// further, so segments never cut faces outside this region. Start and end vertices are
			// paired by index.
			faces.Add(face);
			for (int i = 0; i < startVertices.Size; i++)
			{
				IwPolyVertex startV = startVertices[i];
				IwPolyVertex endV = endVertices[i];

				IwPolyEdge edge = null;
				IwPolyFace pFace = null;
				
				startV.FindPolyEdgeOrFaceBetween(endV, ref edge, ref pFace, false);
				if (pFace != null && faces.DoesContainElement(pFace))
				{
					IwPolyEdge polyEdge;
					IwPolyFace newFace;
					this.MakeEdgeSplitFace(pFace, startV, endV, out polyEdge, out newFace);
					if (newFace != null)
					{
						faces.Add(newFace);
					}
					if (polyEdge != null)
					{
						newEdges.Add(polyEdge);
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Copies the edge's constraint and tangency attributes onto the vertex, keeping any the
		/// vertex already has; these additions are not recorded for undo.
		/// </summary>
		public void MoveEdgeAttributesToVertex(IwPolyEdge edge, IwPolyVertex vert)
		{
			BrepConstraintAttribute constraintAttrib =
				edge.FindAttribute(BrepConstraintAttribute.AttributeId)
				as BrepConstraintAttribute;

			if (constraintAttrib != null)
			{
				if ((vert.FindAttribute(
					BrepConstraintAttribute.AttributeId) as BrepConstraintAttribute) == null)
				{
					vert.AddAttribute(constraintAttrib);
				}
			}
			BrepTangencyOverrideAttribute tangencyAttrib =
				edge.FindAttribute(BrepTangencyOverrideAttribute.AttributeId)
				as BrepTangencyOverrideAttribute;

			if (tangencyAttrib != null)
			{
				if ((vert.FindAttribute(
					BrepTangencyOverrideAttribute.AttributeId) as BrepTangencyOverrideAttribute) == null)
				{
					vert.AddAttribute(tangencyAttrib);
				}
			}
		}

		/// <summary>
		/// Applies the same rule from a face to an edge.
		/// </summary>
		public void MoveFaceAttributesToEdge(IwPolyFace face, IwPolyEdge edge)
		{
			BrepConstraintAttribute constraintAttrib =
				face.FindAttribute(BrepConstraintAttribute.AttributeId)
				as BrepConstraintAttribute;

			if (constraintAttrib != null)
			{
				if ((edge.FindAttribute(
					BrepConstraintAttribute.AttributeId) as BrepConstraintAttribute) == null)
				{
					edge.AddAttribute(constraintAttrib);
				}
			}
			BrepTangencyOverrideAttribute tangencyAttrib =
				face.FindAttribute(BrepTangencyOverrideAttribute.AttributeId)
				as BrepTangencyOverrideAttribute;

			if (tangencyAttrib != null)
			{
				if ((edge.FindAttribute(
					BrepTangencyOverrideAttribute.AttributeId) as BrepTangencyOverrideAttribute) == null)
				{
					edge.AddAttribute(tangencyAttrib);
				}
			}
		}

		public IwModelerErrorCodes SplitEdgesAndSplitFaces(
			IwPolyBrep polyBrep,
			IwTArray<IwPolyEdge> cutEdges, IwTArray<double> cutParameters)
		{
			// cutEdges come in pairs; both edges of a pair are split at their parameters and then
			// joined by a new edge across their face. The map stores each split edge under its
			// radial, so when that radial appears in a later pair, the existing split is reused
			// instead of splitting again. Example: the pairs (e1, e2) and then (radial of e2, e3)
			// split e2 only once.
			IwAssert.IsTrue(cutEdges.Size % 2 == 0);

			Dictionary<IwPolyEdge, IwPolyEdge> laminaEdgeCutEdgeMap = new Dictionary<IwPolyEdge,IwPolyEdge>();
			for (int i = 0; i < cutEdges.Size; i += 2)
			{
				IwPolyEdge aWireCutEdge = null;
				IwPolyEdge bWireCutEdge = null;
				IwPolyVertex aWireNewVert = null;
				IwPolyVertex bWireNewVert = null;

				IwPolyEdge existingAWireEdge = cutEdges[i];
				IwPolyEdge existingBWireEdge = cutEdges[i + 1];
				IwPolyEdge existingALaminarEdge = null;
				if (laminaEdgeCutEdgeMap.ContainsKey(existingAWireEdge))
				{
					existingALaminarEdge = laminaEdgeCutEdgeMap[existingAWireEdge];
				}
				IwPolyEdge existingBLaminarEdge = null;
				if (laminaEdgeCutEdgeMap.ContainsKey(existingBWireEdge))
				{
					existingBLaminarEdge = laminaEdgeCutEdgeMap[existingBWireEdge];
				}

				if (existingALaminarEdge == null)
				{
					if (existingAWireEdge.Radial != null)
					{
						laminaEdgeCutEdgeMap.Add(existingAWireEdge.Radial, existingAWireEdge);
					}
					// Stored under the radial before the split, so a later pair naming that radial
					// is recognized.
					this.MakeVertexSplitEdge(polyBrep, existingAWireEdge, cutParameters[i],
						out aWireCutEdge, out aWireNewVert);
				}
				else
				{
					aWireCutEdge = existingALaminarEdge.Radial;
				}

				if (existingBLaminarEdge == null)
				{
					if (existingBWireEdge.Radial != null)
					{
						laminaEdgeCutEdgeMap.Add(existingBWireEdge.Radial, existingBWireEdge);
					}
					this.MakeVertexSplitEdge(polyBrep, existingBWireEdge, cutParameters[i + 1],
						out bWireCutEdge, out bWireNewVert);
				}
				else
				{
					bWireCutEdge = existingBLaminarEdge.Radial;
				}

				IwPolyEdge edge;
				this.MakeEdgeSplitFace(aWireCutEdge, bWireCutEdge, out edge);
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Extracts the faces and puts them into a new brep
		/// </summary>
		/// <params name="facesToExtract"> The faces to extract. </params>
		/// <params name="extractedBrep"> Detached brep to return. </params>
		public IwModelerErrorCodes ExtractFaces(
			IwTArray<IwPolyFace> facesToExtract, out IwPolyBrep extractedBrep)
		{
			// Empty input returns UnknownError with a null brep. Otherwise the faces move into a
			// fresh brep with their ids kept, a serialized copy is stored for undo, and the new
			// brep's ID mappers are regenerated. The caller owns the returned brep.
			extractedBrep = null;
			if (facesToExtract.Size == 0)
			{
				return IwModelerErrorCodes.UnknownError;
			}
			IwPolyBrep polyBrep = facesToExtract[0].PolyBrep;

			//move to new poly brep to detach faces. This stops propagation of faces that are not
			// connected when they are deleted.
			IwPolyBrep newPolyBrep = new IwPolyBrep(polyBrep.Tolerance);

			polyBrep.MoveDetachedFacesAndMaintainID(facesToExtract, newPolyBrep);

			if (this.UndoDisabled == false)
			{
				this.DeleteFacesUndoStreamsAddBrep(newPolyBrep);
			}

			extractedBrep = newPolyBrep;
			extractedBrep.IDMappersRegenerate();

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Faces will be deleted from the mesh, and a wire edge is made 
		/// on each resulting lamina edge after deletion to complete the shape.
		/// </summary>
		/// <params name="facesToDelete"> The faces to delete. </params>
		public IwModelerErrorCodes DeleteFaces(IwTArray<IwPolyFace> facesToDelete)
		{
			// After deletion, every lamina edge in the brep that has no radial gets a wire, not
			// only those left by these faces. Nothing here is recorded for undo.
			if (facesToDelete.Size == 0)
			{
				return IwModelerErrorCodes.Success;
			}
			IwPolyBrep polyBrep = facesToDelete[0].PolyBrep;

			polyBrep.DeletePolyFaces(facesToDelete, false, true, true);

			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			polyBrep.GetLaminaEdges(edges);
			IwPolyEdge wireEdge = null;
			foreach (IwPolyEdge laminaedge in edges)
			{
				if (laminaedge.Radial == null)
				{
					polyBrep.CreateWireEdgeOnLamina(laminaedge, ref wireEdge);
				}
			}

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Edges will be deleted from the mesh together with the faces 
		/// surrounding them. Wire edges are made on the resulting lamina edges,
		/// and leftover wire edges and standalone vertices are removed.
		/// </summary>
		/// <params name="edgesToDelete"> The edges to delete. </params>
		public IwModelerErrorCodes DeleteEdges(IwTArray<IwPolyEdge> edgesToDelete)
		{
			// First queues wires and vertices for cleanup: the radial of each edge whose radial is
			// not also being deleted, and each wire edge not already queued, together with their
			// endpoints. Then the faces around the edges are deleted and lamina edges get wires.
			// Finally, queued wires and standalone vertices that survived are removed.
			if (edgesToDelete.Size == 0)
			{
				return IwModelerErrorCodes.Success;
			}
			IwTArray<IwPolyEdge> wireEdgesToRemove = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyVertex> vertsToDelete = new IwTArray<IwPolyVertex>();

			//make hashset for speed. 
			HashSet<IwPolyEdge> toDeleteMap = edgesToDelete.CreateHashSet();
			foreach (IwPolyEdge edge in edgesToDelete)
			{
				if (edge.Radial != null && toDeleteMap.Contains(edge.Radial) == false)
				{
					wireEdgesToRemove.Add(edge.Radial);
					vertsToDelete.AddUnique(edge.StartVertex);
					vertsToDelete.AddUnique(edge.EndVertex);
				}
				if (edge.IsWire())
				{
					if (wireEdgesToRemove.DoesContainElement(edge) == false)
					{
						IwPolyEdge radial = edge.Radial;
						if (radial == null || wireEdgesToRemove.DoesContainElement(radial) == false)
						{
							if (edge.IsWire())
							{
								wireEdgesToRemove.Add(edge);
							}
							vertsToDelete.AddUnique(edge.StartVertex);
							vertsToDelete.AddUnique(edge.EndVertex);
						}
					}
				}
			}
			IwPolyBrep polyBrep = edgesToDelete[0].PolyBrep;
			IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
			IwPolyModelerFunctions.GetFacesSurroundingEdges(edgesToDelete, faces);
			if (faces.Size > 0)
			{
				polyBrep.DeletePolyFaces(faces, false, true, true);
				IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
				polyBrep.GetLaminaEdges(edges);
				IwPolyEdge wireEdge = null;
				foreach (IwPolyEdge laminaedge in edges)
				{
					if (laminaedge.Radial == null)
					{
						polyBrep.CreateWireEdgeOnLamina(laminaedge, ref wireEdge);
					}
				}
			}
			// The disposed checks cover queued items that the face deletion has already removed.
			foreach (IwPolyEdge edge in wireEdgesToRemove)
			{
				if (edge.IsDisposed == false && edge.IsWire() && edge.StartVertex != null)
				{
					polyBrep.DeleteWireEdge(edge);
				}
			}
			foreach (IwPolyVertex vertex in vertsToDelete)
			{
				if (vertex.IsDisposed == false && vertex.IsStandaloneVertex() && vertex.ListOwner != null)
				{
					polyBrep.DeleteStandalonePolyVertex(vertex);
				}
			}
			return IwModelerErrorCodes.Success;
		}

		#region move Points


		public IwModelerErrorCodes SplitMeshAtEdges(
			IwTArray<IwPolyEdge> splitEdges,
			IwTArray<IwPolyFace> splitFaces, 
			bool leaveWireEdgesOnLaminas,
			bool splitForExtractMerge,
			IwTArray<IwPolyEdge> adjacentEdges, 
			Dictionary<IwPolyEdge, IwVector3d> optVertexMovements,
			Dictionary<IwPolyVertex, IwPolyVertex> oldToNewVertexMap,
			Dictionary<IwPolyVertex, IwPolyVertex> newToOldVertexMap)
		{
			// Detaches the mesh along splitEdges. Each edge is made lamina, and its former radial
			// is recorded in adjacentEdges at the same index. Each endpoint is split among the
			// faces in splitFaces, and old and new vertices are mapped both ways. Only
			// oldToNewVertexMap is cleared here, so newToOldVertexMap keeps entries from earlier
			// calls.
			oldToNewVertexMap.Clear();
			IwTArray<IwPolyVertex> newVertices = new IwTArray<IwPolyVertex>();

			// Outside extract mode, every split edge first gets a radial, so each one has a
			// partner to record.
			if(splitForExtractMerge == false)//does not apply here
			{
				IwPolyEdge newWireEdge = null;
				foreach (IwPolyEdge splitEdge in splitEdges)
				{
					if (splitEdge.Radial == null)//this can happen if it was already made lamina. Does not break.
					{
						splitEdge.PolyBrep.CreateWireEdgeOnLamina(splitEdge, ref newWireEdge);
					}
				}
			}
			adjacentEdges.SetSize(splitEdges.Size);

			IwPolyEdge newLeaveEdge = null;

			for (int i = 0; i < splitEdges.Size; i++)
			{
				IwVector3d mov1 = new IwVector3d(0.0, 0.0, 0.0);
				IwVector3d mov2 = new IwVector3d(0.0, 0.0, 0.0);
				IwPolyEdge edgeToBreak = splitEdges[i];
				// Movements are keyed by the edge for its start vertex and by its CCW edge for its
				// end vertex, and both keys must be present. If both moves are below tolerance,
				// the edge is left whole.
				if (optVertexMovements != null)
				{
					mov1 = optVertexMovements[edgeToBreak];
					mov2 = optVertexMovements[edgeToBreak.CCWPolyEdge];
					if (mov1.Length() < edgeToBreak.Tolerance && mov2.Length() < edgeToBreak.Tolerance)
					{
						adjacentEdges[i] = edgeToBreak.Radial;
						continue;//both sides are already make.
					}
				}
				bool connectedToWireEdge = edgeToBreak.IsLamina() || edgeToBreak.IsWire();

				// In extract mode, edges that are already lamina or wire are left as they are, and
				// their adjacent slot stays unset.
				if (splitForExtractMerge == false || connectedToWireEdge == false)
				{
					if (edgeToBreak.Radial != null)
					{
						adjacentEdges[i] = edgeToBreak.Radial;
						if (this.UndoDisabled == false)
						{
							this.MakeLaminaEdgesUndoGet.Add(
								new KeyValuePair<int, int>(edgeToBreak.UniqueId, adjacentEdges[i].UniqueId));
						}
					}
					else
					{
						IwAssert.Fails();
					}
					edgeToBreak.MakeLamina(leaveWireEdgesOnLaminas, ref newLeaveEdge);
					if (newLeaveEdge != null && this.UndoDisabled == false)
					{
						this.NewWireEdgeHalfsUndoGet.Add(newLeaveEdge.UniqueId);
					}
				}
			}

			HashSet<IwPolyFace> splitFaceMap = new HashSet<IwPolyFace>();
			foreach (var splitFace in splitFaces)
			{
				splitFaceMap.Add(splitFace);
			}

			for (int i = 0; i < splitEdges.Size; i++)
			{
				IwVector3d mov1 = new IwVector3d(0.0, 0.0, 0.0);
				IwVector3d mov2 = new IwVector3d(0.0, 0.0, 0.0);
				IwPolyEdge edgeToBreak = splitEdges[i];
				if (optVertexMovements != null)
				{
					mov1 = optVertexMovements[edgeToBreak];
					mov2 = optVertexMovements[edgeToBreak.CCWPolyEdge];
				}

				//VERTEXA BROKEN
				if (optVertexMovements == null || mov1.Length() > edgeToBreak.Tolerance)
				{
					// The start vertex is split only when no movements are given or it moves by
					// more than the tolerance. Example: a zero mov1 and a mov2 of (0,0,1) make the
					// edge lamina but split only its end vertex.
					IwPolyVertex vert1 = edgeToBreak.StartVertex;

					vert1.MakeLamanaSplitByFaces(splitFaceMap, newVertices);

					if (newVertices.Size > 1)
					{
						//find all coincident vertices.
						if (splitForExtractMerge == true)
						{
							// In extract mode all pieces are glued back into one, so the faces
							// leave with a single copy of the vertex.
							while (newVertices.Size > 1)
							{
								edgeToBreak.PolyBrep.GlueVertices(newVertices[0], newVertices.LastElement, null, null);
								newVertices.RemoveLast();
							}
						}
						IwAssert.Message("Possible Issue in Split Edges");
					}
					foreach (IwPolyVertex newVertex in newVertices)
					{
						// Only the first split of a given old vertex is mapped, and the new vertex
						// takes the old one's place on this edge while the edge still starts at
						// it.
						if (oldToNewVertexMap.ContainsKey(vert1) == false)//now remap at bridge
						{
							if (edgeToBreak.StartVertex == vert1)
							{
								vert1.SwapVertexEdges(newVertex);
							}
							oldToNewVertexMap.Add(vert1, newVertex);
							newToOldVertexMap.Add(newVertex, vert1);
							if (this.UndoDisabled == false)
							{
								this.SplitVerticesUndoGet.Add(new KeyValuePair<int, int>(
									newVertex.UniqueId, vert1.UniqueId));
							}
						}
					}
				}

				//VERTEXB BROKEN
				if (optVertexMovements == null || mov2.Length() > edgeToBreak.Tolerance)
				{
					IwPolyVertex vert2 = edgeToBreak.EndVertex;
					vert2.MakeLamanaSplitByFaces(splitFaceMap, newVertices);
					if (newVertices.Size > 1)
					{
						//find all coincident vertices.
						if (splitForExtractMerge == true)
						{
							while (newVertices.Size > 1)
							{
								edgeToBreak.PolyBrep.GlueVertices(
									newVertices[0], newVertices.LastElement, null, null);
								newVertices.RemoveLast();
							}
						}
						IwAssert.Message("Possible Issue in Split Edges");
					}
					foreach (IwPolyVertex newVertex in newVertices)
					{
						if (oldToNewVertexMap.ContainsKey(vert2) == false)
						{
							if (edgeToBreak.EndVertex == vert2)
							{
								vert2.SwapVertexEdges(newVertex);
							}
							// The end vertex is mapped only if the new vertex has no mapping yet.
							if (oldToNewVertexMap.ContainsKey(vert2) == false &&
								newToOldVertexMap.ContainsKey(newVertex) == false)//dont map last one since all the edges are not remapped yet.
							{
								oldToNewVertexMap.Add(vert2, newVertex);
								newToOldVertexMap.Add(newVertex, vert2);//correct, do not swap.
							}
							if (this.UndoDisabled == false)
							{
								this.SplitVerticesUndoGet.Add(new KeyValuePair<int, int>(
									newVertex.UniqueId, vert2.UniqueId));
							}
						}
					}
				}
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Builds a face from lamina and wire edges and records it in MakeFacesUndo.
		/// </summary>
		public IwModelerErrorCodes MakeFaceWithEdges(IwPolyBrep polyBrep,
			IwPolyShell shell, IwTArray<IwPolyEdge> edgeLoop)
		{
			IwPolyFace pface;
			polyBrep.MakePolyFaceFromLaminaAndWireEdges(shell, edgeLoop, out pface);
			if (this.UndoDisabled == false && pface != null)
			{
				this.MakeFacesUndoGet.Add(pface.UniqueId); //	This has to be after the add face to brep level call
			}

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Works only on a vertex with exactly two starting edges; otherwise it asserts and still
		/// returns Success. Nothing is recorded for undo.
		/// </summary>
		public static IwModelerErrorCodes RemoveVertexUnsplitPolyEdge(IwPolyBrep polyBrep, IwPolyVertex vertex)
		{
			IwTArray<IwPolyEdge> edgeA = new IwTArray<IwPolyEdge>();
			vertex.GetStartingPolyEdges(edgeA);

			if (edgeA.Size == 2)
			{
				IwPolyEdge out_edge;
				polyBrep.RemoveVertexUnSplitPolyEdge(edgeA[0], out out_edge);
			}
			else
			{
				IwAssert.Fails();
			}

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Same as MakeFaceWithEdges, but the face is recorded in the early list, so Undo deletes
		/// it before deleted faces are restored.
		/// </summary>
		public IwModelerErrorCodes MakeFaceWithEdgesFirst(IwPolyBrep polyBrep,
			IwPolyShell shell, IwTArray<IwPolyEdge> edgeLoop)
		{
			IwPolyFace pface;
			polyBrep.MakePolyFaceFromLaminaAndWireEdges(shell, edgeLoop, out pface);
			if (this.UndoDisabled == false && pface != null)
			{
				this.MakeFacesUndoFirstGet.Add(pface.UniqueId); //	This has to be after the add face to brep level call
			}

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Generates quad faces that bridge the split edges to their adjacent edges.
		/// </summary>
		public IwModelerErrorCodes BridgeEdges(
			IwPolyBrep polyBrep,
			IwTArray<IwPolyEdge> splitEdges,
			IwTArray<IwPolyEdge> adjacentEdges,
			bool symmetryCrossing,
			Dictionary<IwPolyVertex, IwPolyVertex> newToOldVertexMap)
		{
			// For each split edge, builds a quad from the original vertices to the split edge's
			// vertices. The originals come from newToOldVertexMap, or are the vertex itself when
			// it is not mapped. The quad is glued to the split edge and to the adjacent edge, and
			// crease and constraint attributes are carried across. The collected seams are sewn
			// topologically at the end.
			IwTArray<IwPolyEdge> edgesToWeld = new IwTArray<IwPolyEdge>();
			bool b;
			int u, v;

			for (v = 0; v < splitEdges.Size; v++)
			{
				//remove wire from new edge
				IwPolyEdge edgeA = splitEdges[v];
				if(symmetryCrossing)
				{
					// With symmetry crossing, an edge lying on a symmetry plane is not bridged: if
					// its adjacent edge is a wire, both wires are removed; otherwise the edge is
					// skipped.
					if((edgeA.StartVertex.IsOnSymmetryZPlane && edgeA.EndVertex.IsOnSymmetryZPlane) ||
						(edgeA.StartVertex.IsOnSymmetryXPlane && edgeA.EndVertex.IsOnSymmetryXPlane) ||
						(edgeA.StartVertex.IsOnSymmetryYPlane && edgeA.EndVertex.IsOnSymmetryYPlane)
						)
					{
						IwPolyEdge radA = adjacentEdges[v];
						if(!radA.IsWire())
						{
							continue; //both sides must be wire to trim off edges.
						}
						// need to repair symmetry along cut lines.
						if(edgeA.IsWire())
						{
							polyBrep.DeleteWireEdge(edgeA);
						}
						else
						{
							polyBrep.RemoveAnyWireFromLamina(edgeA);
						}
						polyBrep.DeleteWireEdge(radA);
						continue;
					}
				}

				polyBrep.RemoveAnyWireFromLamina(edgeA);

				IwPolyVertex vert0 = edgeA.StartVertex;
				IwPolyVertex vert1 = edgeA.EndVertex;
				IwPolyVertex aold, bold;
				if(newToOldVertexMap.TryGetValue(vert0, out aold) == false) //rotated correctly
				{
					aold = vert0;
				}
				if (newToOldVertexMap.TryGetValue(vert1, out bold) == false) //rotated correctly
				{
					bold = vert1;
				}

				IwPolyEdge abwire = null, abwire2 = null;
				IwPolyEdge newqEdge0 = null, newqEdge1 = null;

				//get wire from adjacent edge
				IwPolyEdge adj = adjacentEdges[v];
				if (adj != null)
				{
					polyBrep.RemoveAnyWireFromLamina(adj);

					// No quad is made when the adjacent edge is still the split edge's radial.
					if (edgeA.Radial != adj)
					{
						polyBrep.CreateQuadPolyFromVertices(edgeA.PolyFace.PolyShell,
							aold, bold, vert1,
							vert0,
							ref newqEdge0, ref newqEdge1,
							ref abwire, ref abwire2);
						if (newqEdge0 != null && newqEdge0.PolyFace != null)
						{
							this.MakeFacesUndoGet.Add(newqEdge0.PolyFace.UniqueId);
						}
						if (abwire != null && edgeA != null)
						{
							polyBrep.GlueSimple(abwire, edgeA);
							if (polyBrep.FreezePersistentID)
							{
								abwire.PolyFace.PersistentID = edgeA.PolyFace.PersistentID;
							}
							// The crease attribute of the edge after edgeA is copied onto the edge
							// before abwire and onto that edge's radial.
							EdgeSubDAttr cattrib = edgeA.CCWPolyEdge.GetSubDAttribute();
							if (cattrib != null)
							{
								abwire.CWPolyEdge.AddSubDAttribute(cattrib);
								if (abwire.CWPolyEdge.Radial != null)
								{
									abwire.CWPolyEdge.Radial.AddSubDAttribute(cattrib);
								}
							}

							var cspAttr = edgeA.FindAttribute(BrepConstraintAttribute.AttributeId) as BrepConstraintAttribute;
							if (cspAttr != null)
							{
								abwire.AddAttribute(cspAttr);
							}
						}

						if (adj != null && newqEdge0 != null)
						{
							var cspAttr = adj.FindAttribute(BrepConstraintAttribute.AttributeId) as BrepConstraintAttribute;
							if (cspAttr != null)
							{
								newqEdge0.AddAttribute(cspAttr);
							}
							// A wire adjacent edge is replaced by the quad's edge, which is queued
							// for sewing and stored back into adjacentEdges; a non-wire adjacent
							// edge is glued directly.
							if (adj.IsWire())
							{
								polyBrep.DeleteWireEdge(adj);
								edgesToWeld.Add(newqEdge0);
								adjacentEdges[v] = newqEdge0;
							}
							else
							{
								polyBrep.GlueSimple(adj, newqEdge0);
							}
						}
						if (abwire2 != null)
						{
							edgesToWeld.Add(abwire2);
						}
						if (newqEdge1 != null)
						{
							edgesToWeld.Add(newqEdge1);
						}

					}
				}
			}
			// Sews the collected edges by topology only, closing the seams between neighbouring
			// quads.
			polyBrep.SewWithTopologyOnly(edgesToWeld, polyBrep.Tolerance, true, false, 0.0, out b, out u);
			return IwModelerErrorCodes.Success;
		}


		#endregion

		public static GeomCommandExecutionResult ExecuteSquareOffCorners(
			IwPolyBrep controlMesh,
			IwTArray<IwPolyVertex> cornersToSquare,
			double edgeStepbackForRounderCorners,
			IwTArray<IwCreatePolyEdgePMO> edgeOperations,
			IwTArray<IwRemoveEdgesPMO> removeOperations)
		{
			// Do the edge creations/additions.
			IwTArray<IwPolyEdge> cornerEdges = new IwTArray<IwPolyEdge>();
			// Squares off each corner vertex. For every starting crease edge whose CW neighbour
			// and whose radial's CCW neighbour are not creases, two new edges are made through
			// IwCreatePolyEdgePMO. Then the corner's non-crease starting edges are removed through
			// IwRemoveEdgesPMO. Each operation is executed at once and appended to the output
			// lists.
			foreach (IwPolyVertex cornerVtx in cornersToSquare)
			{
				cornerVtx.GetStartingPolyEdges(cornerEdges);
				foreach (var edge in cornerEdges)
				{
					double creaseAngle = 0.0F;
					if (edge.IsSubDCrease(ref creaseAngle))
					{
						var cw = edge.CWPolyEdge;
						if (cw != null && !cw.IsSubDCrease(ref creaseAngle))
						{
							var dupe = edge.Radial;
							if (dupe != null)
							{
								var ccw = dupe.CCWPolyEdge;
								if (ccw != null && !ccw.IsSubDCrease(ref creaseAngle))
								{
									// Found a half edge start crease for a corner.
									var avgLen = (ccw.Length() + cw.Length()) / 2.0;
									double t0, dist0, t1, dist1;
									edge.DropPoint(cw.StartPoint, out t0, out dist0);
									edge.DropPoint(ccw.EndPoint, out t1, out dist1);
									var p0 = edge.Evaluate(t0);
									var p1 = edge.Evaluate(t1);
									double d0 = p0.DistanceBetween(cornerVtx.Point);
									double d1 = p1.DistanceBetween(cornerVtx.Point);

									IwVector3d start;
									// The new vertex goes at the middle of the two projections
									// when their distances from the corner differ by less than a
									// third of the neighbours' average length, and otherwise at
									// the farther projection. Example: distances 1.0 and 0.8 with
									// an average length of 0.9 differ by 0.2 < 0.3, so the
									// midpoint parameter is used.
									if (Math.Abs(d0 - d1) < avgLen / 3.0)
									{
										start = edge.Evaluate((t0 + t1) / 2.0);
									}
									else
									{
										if (d0 > d1)
										{
											start = p0;
										}
										else
										{
											start = p1;
										}
									}

									IwCreatePolyEdgePMO pmo = new IwCreatePolyEdgePMO(
										start, cw.StartPoint, null,
										cw.StartVertex, edge, null,
										null, null, false, false, false, 0.0, false, new IwVector3d(0.0, 0.0, 0.0));
									pmo.ExecuteCommand(controlMesh);
									edgeOperations.Add(pmo);
									// The second edge runs from the far end of the CCW neighbour
									// to the vertex the first operation created.
									pmo = new IwCreatePolyEdgePMO(
										ccw.EndPoint, pmo.startVertex.Point, ccw.EndVertex,
										pmo.startVertex, null, null,
										null, null, false, false, false, 0.0, false, new IwVector3d(0.0, 0.0, 0.0));
									pmo.ExecuteCommand(controlMesh);
									edgeOperations.Add(pmo);
								}
							}
						}
					}
				}

				// Remove un-creased edges.
				IwTArray<IwPolyEdge> creasedEdges = new IwTArray<IwPolyEdge>();
				// The list collects the corner's starting edges that are not creases, and these
				// are the edges removed.
				cornerVtx.GetStartingPolyEdges(cornerEdges);
				double ignored = 0.0;
				foreach (var edge in cornerEdges)
				{
					if (!edge.IsSubDCrease(ref ignored))
					{
						creasedEdges.Add(edge);
					}
				}
				IwRemoveEdgesPMO removeOp = new IwRemoveEdgesPMO(creasedEdges, true);
				removeOp.ExecuteCommand(controlMesh);
				removeOperations.Add(removeOp);
			}
			return new GeomCommandExecutionResult(GeomOperationTypes.All);
		}

		public static GeomCommandExecutionResult ExecuteInsetExtrudeBevel(IwPolyBrep controlMesh,
			AbstractExecutive absExecutive,
			IwTArray<IwPolyFace> selectedPolyFaces,
			IwPolyFaceGroupingType myGroupingType,
			IwMovementType movementType,
			int numberSections,
			double extrudeDistDelta,
			double bevelDistDelta,
			double rotationAngleDelta,
			double finalScale,
			IwNormalComputationType normalComputationType,
			IwMagnitudeType magnitudeType,
			IwTArray<IwSplitMoveBridgePMO> operations,
			IwTGroups<IwPolyFace> faceGroups,
			out double extrudeDistance)
		{
			// Groups the faces, then for each section computes vertex moves, executes an
			// IwSplitMoveBridgePMO, snaps vertices when the executive is a SubDExecutive, and
			// appends the operation. If a section yields no moves it returns None, and earlier
			// sections stay executed and listed.
			extrudeDistance = 0.0;
			int sc = numberSections;
			IwPolyModelerFunctions.GetAdjacentFaceGroups(
				selectedPolyFaces, myGroupingType, faceGroups);
			IwVertexMovementDescription vertexMovementDescription
				= new IwVertexMovementDescription(movementType);
			bool isSymmetric = false;
			if (myGroupingType == IwPolyFaceGroupingType.MirrorCrossing)
			{
				isSymmetric = true;
			}
			for (int i = 0; i < numberSections; i++)
			{
				Dictionary<IwPolyEdge, IwVector3d> vertexMoves = new Dictionary<IwPolyEdge, IwVector3d>();
				vertexMovementDescription.NormalType = normalComputationType;
				vertexMovementDescription.MagnitudeType = magnitudeType;
				vertexMovementDescription.FirstMovementDistance = extrudeDistDelta;
				vertexMovementDescription.OptionalSecondMovementDistance = bevelDistDelta;
				vertexMovementDescription.EdgeLengthProportionalInsetAngle = false;
				vertexMovementDescription.RotationAngle = rotationAngleDelta;
				// The scale is spread so that the sections multiply to finalScale. Example: 1.21
				// over two sections gives 1.105 first, then 1.21 / 1.105 ≈ 1.095, and 1.105 *
				// 1.095 ≈ 1.21.
				double espilon = (finalScale - 1.0) / sc;
				sc -= 1;
				vertexMovementDescription.Scale = 1.0 + espilon;
				finalScale /= vertexMovementDescription.Scale;

				vertexMovementDescription.SymmetryCrossing = isSymmetric;
				IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(
					faceGroups, vertexMovementDescription, vertexMoves, absExecutive);

				// After the first section, movements build on the previous ones, and
				// extrudeDistance accumulates each section's first movement.
				vertexMovementDescription.UsePreviousMovements = true;
				extrudeDistance = IwMath.CleanUpNoise(extrudeDistance + vertexMovementDescription.PreviousFirstMovement);

				if (vertexMoves.Count == 0)
				{
					return new GeomCommandExecutionResult(GeomOperationTypes.None);
				}

				IwSplitMoveBridgePMO pmo = new IwSplitMoveBridgePMO(
					faceGroups, vertexMoves, isSymmetric);
				pmo.ExecuteCommand(controlMesh);
				SubDExecutive subdExec = absExecutive as SubDExecutive;
				if (subdExec != null)
				{
					subdExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMoves);
				} 
				operations.Add(pmo);
			}

			return new GeomCommandExecutionResult(GeomOperationTypes.All);
		}

		public IwModelerErrorCodes ExtendAdjacentLaminaEdges(
			IwPolyBrep polyBrep,
			IwTArray<IwPolyEdge> laminaEdges,
			Dictionary<IwPolyVertex, IwVector3d> extensionDirections,
			IwTArray<IwPolyFace> newFaces,
			IwTArray<IwPolyEdge> newBottomEdges)
		{
			// Grows a strip of quads outward from each lamina edge. Existing wires on the edges
			// are removed and recorded. Each endpoint gets one new vertex offset by its
			// extensionDirections entry, which must exist for every endpoint; the new vertex is
			// shared with neighbouring edges through the map. A quad joins the old and new
			// vertices, the new borders get wires, and the side edges are sewn.
			newFaces.ReSet();
			newBottomEdges.ReSet();
			Dictionary<IwPolyVertex, IwPolyVertex> oldToNewVertMap = new Dictionary<IwPolyVertex, IwPolyVertex>();
			IwTArray<IwPolyEdge> newEdgesToWeld = new IwTArray<IwPolyEdge>();
			foreach (IwPolyEdge edge in laminaEdges)
			{
				if (edge.IsLamina() && edge.Radial != null)
				{
					IwPolyEdge oldWire = edge.Radial;
					IwAssert.IsTrue(oldWire.IsWire());
					if (this.UndoDisabled == false)
					{
						this.RemoveWiresFromLaminasUndoGet.Add(new KeyValuePair<int, int>(
							edge.UniqueId, oldWire.UniqueId));
					}
					polyBrep.RemoveAnyWireFromLamina(edge);
				}
			}

			IwPolyEdge newWireEdge = null;
			IwTArray<IwPolyVertex> newSubDVertices = new IwTArray<IwPolyVertex>();
			foreach (IwPolyEdge edge in laminaEdges)
			{
				IwPolyVertex edgeStartVert = edge.StartVertex;
				IwPolyVertex edgeEndVert = edge.EndVertex;
				IwPolyVertex newStartVert;
				IwPolyVertex newEndVert;
				oldToNewVertMap.TryGetValue(edgeStartVert, out newStartVert);
				oldToNewVertMap.TryGetValue(edgeEndVert, out newEndVert);
				if (newStartVert == null)
				{
					IwVector3d newStartVertPoint = edgeStartVert.Point + extensionDirections[edgeStartVert];
					polyBrep.MakeStandalonePolyVertex(newStartVertPoint, polyBrep.Tolerance, out newStartVert);
					oldToNewVertMap.Add(edgeStartVert, newStartVert);
					double s = 0;
					// A crease vertex passes a copy of its subdivision attribute to its new
					// vertex.
					if (edgeStartVert.IsSubDCrease(ref s))
					{
						if (!newSubDVertices.Contains(edgeStartVert))
						{
							newSubDVertices.Add(edgeStartVert);
							//origin vertex id is the vert on the base mesh.
							VertexSubDAttr attr = new VertexSubDAttr(edgeStartVert.GetSubDAttribute());
							newStartVert.AddAttribute(attr);
						}
					}
				}
				if (newEndVert == null)
				{
					IwVector3d newEndVertPoint = edgeEndVert.Point + extensionDirections[edgeEndVert];
					polyBrep.MakeStandalonePolyVertex(newEndVertPoint, polyBrep.Tolerance, out newEndVert);
					oldToNewVertMap.Add(edgeEndVert, newEndVert);
					double s = 0;
					if (edgeEndVert.IsSubDCrease(ref s))
					{
						if (!newSubDVertices.Contains(edgeEndVert))
						{
							newSubDVertices.AddUnique(edgeEndVert);
							VertexSubDAttr attr = new VertexSubDAttr(edgeEndVert.GetSubDAttribute());
							newEndVert.AddAttribute(attr);
						}
					}
				}

				// Symmetry-plane flags carry over to the new vertices.
				if (edgeStartVert.IsOnSymmetryZPlane)
				{
					newStartVert.IsOnSymmetryZPlane = true;
				}
				if (edgeEndVert.IsOnSymmetryZPlane)
				{
					newEndVert.IsOnSymmetryZPlane = true;
				}
				if (edgeStartVert.IsOnSymmetryYPlane)
				{
					newStartVert.IsOnSymmetryYPlane = true;
				}
				if (edgeEndVert.IsOnSymmetryYPlane)
				{
					newEndVert.IsOnSymmetryYPlane = true;
				}
				if (edgeStartVert.IsOnSymmetryXPlane)
				{
					newStartVert.IsOnSymmetryXPlane = true;
				}
				if (edgeEndVert.IsOnSymmetryXPlane)
				{
					newEndVert.IsOnSymmetryXPlane = true;
				}

				IwPolyEdge newBottom = null, newRad0 = null, newTop = null, newRad1 = null;
				polyBrep.CreateQuadPolyFromVertices(edge.PolyFace.PolyShell,
					newStartVert, newEndVert, edgeEndVert, edgeStartVert,
					ref newBottom, ref newRad0, ref newTop, ref newRad1);
				if (newBottom != null)
				{
					newBottomEdges.Add(newBottom);
					newFaces.Add(newBottom.PolyFace);
					if (this.UndoDisabled == false)
					{
						this.MakeFacesUndoGet.Add(newBottom.PolyFace.UniqueId);
					}
					// The quad's top edge is glued to the original lamina edge, and a crease with
					// positive strength is copied onto it.
					polyBrep.GlueSimple(newTop, edge);

					EdgeSubDAttr cattr = edge.GetSubDAttribute();
					if (cattr != null && cattr.CreaseStrength > 0)
					{
						newTop.AddAttribute(cattr);
					}


					// All three open sides of the new quad get wires, and each wire is recorded.
					polyBrep.CreateWireEdgeOnLamina(newBottom, ref newWireEdge);
					if (this.UndoDisabled == false)
					{
						this.NewWireEdgeHalfsUndoGet.Add(newWireEdge.UniqueId);
					}
					polyBrep.CreateWireEdgeOnLamina(newRad1, ref newWireEdge);
					if (this.UndoDisabled == false)
					{
						this.NewWireEdgeHalfsUndoGet.Add(newWireEdge.UniqueId);
					}
					polyBrep.CreateWireEdgeOnLamina(newRad0, ref newWireEdge);
					if (this.UndoDisabled == false)
					{
						this.NewWireEdgeHalfsUndoGet.Add(newWireEdge.UniqueId);
					}
					//For cleaned non-distorted subdivision.
					newEdgesToWeld.Add(newRad1);
					newEdgesToWeld.Add(newRad0);
				}
			}
			//remove stale usage of vertIDAtLastEdit
			//this is the only level that uses this, so dont need to remove generically.
			if (newSubDVertices.Size > 0)
			{
				// newSubDVertices holds the original crease vertices, whose subdivision attribute
				// is removed here with undo recording.
				this.RemoveAttributeFromVertices(newSubDVertices, VertexSubDAttr.AttributeId);
			}

			//Generic function to make sure UV map is still welded together. May help subd counts.
			bool a;
			int b;
			// Sews the side edges by topology only.
			polyBrep.SewWithTopologyOnly(newEdgesToWeld, polyBrep.Tolerance, true, false, 0.0, out a, out b);
			return IwModelerErrorCodes.Success;
		}

		#endregion

		#endregion
	}
}
