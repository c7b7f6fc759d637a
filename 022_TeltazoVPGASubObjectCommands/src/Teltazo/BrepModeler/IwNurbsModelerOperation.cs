/*
 * Base for brep operations that keep their own undo data: a subclass implements
 * ExecuteCommandInternal and Update, and may override Undo. Undo data takes two forms. One is a
 * whole-brep snapshot that WriteBrepToUndoStream serializes with BinaryFormatter into a private
 * memory stream and ReadBrepFromUndoStream reads back. The other is a set of per-edit lists (ID
 * pairs, positions, attributes, copied breps) that start null and are released by Dispose. A
 * snapshot must be written before it can be read, and each snapshot serves a single read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.BrepModeler
{
    /// <summary>
    /// [Experimental]
    /// Represents the base class for all NURBS Modeler Opertations (NMOs).
    /// NMOs enable application developers to build an undo/redo interface on top of the basic operations exposed by the NURBS Modeler
    /// </summary>
    [Serializable]
    public abstract class IwNurbsModelerOperation : IDisposable
    {
        /// <summary>
        /// Memory stream to manage brep undo
        /// </summary>
        private MemoryStream BrepInStream;

        /// <summary>
        /// When true, WriteBrepToUndoStream returns Success without touching the stream, so any
        /// earlier snapshot stays and no new one is made.
        /// </summary>
        public bool UndoDisabled { get; set; }

        /// <summary>
        /// These undo lists start null and are filled only by subclasses through the protected
        /// setters; which ones get used depends on the subclass.
        /// </summary>
        public IwTArray<KeyValuePair<int, int>> MakeLaminaEdgesUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, int>> SplitVerticesUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, IwVector3d>> MoveVerticesUndo { get; protected set; }
        public IwTArray<int> MakeFacesUndo { get; protected set; }
        public IwTArray<int> MakeFacesUndoFirst { get; protected set; } //set to first entry in MakeFacesUndo before storing first entry in undo - needed at redo
        public IwTArray<int> MakeVerticesUndo { get; protected set; }
        public IwTArray<int> MakeVertexSplitPolyEdgeUndo { get; protected set; }
        public IwTArray<int> MakeSingleVertexLoopInFaceUndo { get; protected set; }
        public IwTArray<int> MakeEdgeSplitFaceUndo { get; protected set; }
        /// <summary>
        /// This field is null until DeleteFacesUndo is first read or something is added through it.
        /// </summary>
        protected internal IwTArray<IwBrep> m_deleteFacesUndo;

        /// <summary>
        /// The getter creates an empty array on first read and never returns null, so callers can
        /// Add to it at once, as IwRemoveTopologyNMO does with its copied faces and edges.
        /// </summary>
        protected internal IwTArray<IwBrep> DeleteFacesUndo 
        {
            get
            {
                if (m_deleteFacesUndo == null)
                {
                    m_deleteFacesUndo = new IwTArray<IwBrep>();
                }
                return m_deleteFacesUndo;
            }
            private set
            {
                m_deleteFacesUndo = value;
            }
        }
        public IwTArray<int> MakeFaceFromWiresUndo { get; protected set; }
        public IwTArray<int> MakeWireEdgeUndo { get; protected set; }
        public IwTArray<int> RemoveWiresFromLaminasUndo { get; protected set; }
        public IwTArray<int> NewWireEdgeHalfsUndo { get; protected set; } //these must be deletedr - not just undone

        public IwTArray<KeyValuePair<int, IwAttribute>> RemoveFaceAttributesUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, int>> AddFaceAttributesUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, IwAttribute>> RemoveEdgeAttributesUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, int>> AddEdgeAttributesUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, IwVector3d>> RemoveVertexUndo { get; protected set; }

        /// <summary>
        /// All undo state starts empty. Assigning null through DeleteFacesUndo's private setter
        /// clears the backing field, and the next read creates a fresh array.
        /// </summary>
        protected IwNurbsModelerOperation()
        {
            BrepInStream = null;

            MakeLaminaEdgesUndo = null;
            SplitVerticesUndo = null;
            MoveVerticesUndo = null;
            MakeFacesUndo = null;
            MakeFacesUndoFirst = null;
            MakeVerticesUndo = null;
            MakeVertexSplitPolyEdgeUndo = null;
            MakeSingleVertexLoopInFaceUndo = null;
            MakeEdgeSplitFaceUndo = null;

            DeleteFacesUndo = null;
            MakeFaceFromWiresUndo = null;
            MakeWireEdgeUndo = null;
            RemoveWiresFromLaminasUndo = null;
            NewWireEdgeHalfsUndo = null;

            RemoveFaceAttributesUndo = null;
            AddFaceAttributesUndo = null;
            RemoveEdgeAttributesUndo = null;
            AddEdgeAttributesUndo = null;
            RemoveVertexUndo = null;
        }

        /// <summary>
        /// Standard dispose pattern: release the undo data, then tell the garbage collector that no
        /// finalization is needed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the disposing path does any work. The stream is disposed and cleared, and each undo
        /// list that is set is disposed but stays referenced. Because DeleteFacesUndo's getter
        /// creates an array on read, its check always finds one.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (BrepInStream != null)
                {
                    BrepInStream.Dispose();
                    BrepInStream = null;
                }

                if (AddEdgeAttributesUndo != null)
                    AddEdgeAttributesUndo.Dispose();
                if (AddFaceAttributesUndo != null)
                    AddFaceAttributesUndo.Dispose();
                if (DeleteFacesUndo != null)
                    DeleteFacesUndo.Dispose();
                if (MakeEdgeSplitFaceUndo != null)
                    MakeEdgeSplitFaceUndo.Dispose();
                if (MakeFaceFromWiresUndo != null)
                    MakeFaceFromWiresUndo.Dispose();
                if (MakeFacesUndo != null)
                    MakeFacesUndo.Dispose();
                if (MakeFacesUndoFirst != null)
                    MakeFacesUndoFirst.Dispose();
                if (MakeLaminaEdgesUndo != null)
                    MakeLaminaEdgesUndo.Dispose();
                if (MakeSingleVertexLoopInFaceUndo != null)
                    MakeSingleVertexLoopInFaceUndo.Dispose();
                if (MakeVertexSplitPolyEdgeUndo != null)
                    MakeVertexSplitPolyEdgeUndo.Dispose();
                if (MakeVerticesUndo != null)
                    MakeVerticesUndo.Dispose();
                if (MakeWireEdgeUndo != null)
                    MakeWireEdgeUndo.Dispose();
                if (MoveVerticesUndo != null)
                    MoveVerticesUndo.Dispose();
                if (NewWireEdgeHalfsUndo != null)
                    NewWireEdgeHalfsUndo.Dispose();
                if (RemoveEdgeAttributesUndo != null)
                    RemoveEdgeAttributesUndo.Dispose();
                if (RemoveFaceAttributesUndo != null)
                    RemoveFaceAttributesUndo.Dispose();
                if (RemoveVertexUndo != null)
                    RemoveVertexUndo.Dispose();
                if (RemoveWiresFromLaminasUndo != null)
                    RemoveWiresFromLaminasUndo.Dispose();
                if (SplitVerticesUndo != null)
                    SplitVerticesUndo.Dispose();
            }
        }


        /// <summary>
        /// Executes the operation on the given brep
        /// </summary>
        /// <param name="brep">the brep to modify</param>
        /// <returns></returns>
        public IwModelerErrorCodes ExecuteCommand(IwBrep brep)
        {
            // Only IwException is mapped to UnknownError. Any other exception reaches the caller,
            // and error codes returned by the subclass pass through unchanged.
            try
            {
                return ExecuteCommandInternal(brep);
            }
            catch (IwException)
            {
                return IwModelerErrorCodes.UnknownError;
            }
        }

        protected abstract IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep);

        /// <summary>
        /// After the brep has been modified by this nurbs modeler command, the client may call this method to 
        /// update loops, faces, cages, other topology that is a function of the brep's geometry
        /// </summary>
        /// <param name="brep">the brep being modified</param>
        /// <returns></returns>
        public abstract IwModelerErrorCodes Update(IwBrep brep);

        /// <summary>
        /// Writes a copy of the brep to the undo stream, unless undo is disabled
        /// </summary>
        /// <param name="brep">Brep that is being modified.</param>
        /// <returns></returns>
        public IwModelerErrorCodes WriteBrepToUndoStream(IwBrep brep)
        {
            if (UndoDisabled)
                return IwModelerErrorCodes.Success;

            // Only one snapshot is kept: a new write disposes the previous stream first.
            if (BrepInStream != null)
            {
                BrepInStream.Dispose();
                BrepInStream = null;
            }

            BrepInStream = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();

            try
            {
                bf.Serialize(BrepInStream, brep);
                BrepInStream.Flush();
                // Rewinding to the start lets the later read deserialize from the first byte.
                BrepInStream.Position = 0;
            }
            catch
            {
                IwAssert.Message("Unable to make undo backup for Brep");
                BrepInStream.Dispose();
                BrepInStream = null;
            }

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Reads the brep back from the undo stream.
        /// </summary>
        /// <returns></returns>
        public IwModelerErrorCodes ReadBrepFromUndoStream(out IwBrep brep)
        {
            brep = null;

            // The stream can be missing because it was never written, was skipped by UndoDisabled,
            // was lost to a failed write or was already read. In each case brep stays null and
            // UnknownError is returned after the assert.
            if (BrepInStream == null)
            {
                IwAssert.Fails();
                return IwModelerErrorCodes.UnknownError;
            }

            BinaryFormatter bf = new BinaryFormatter();
            // A MemoryStream reports CanRead false once it is closed. In that case its buffer is
            // wrapped in a new stream, which is read from position 0.
            if (BrepInStream.CanRead == false)
            {
                MemoryStream ms = new MemoryStream(BrepInStream.GetBuffer());
                ms.Position = 0;
                brep = (IwBrep)bf.Deserialize(ms);
            }
            else
            {
                BrepInStream.Position = 0;
                brep = (IwBrep)bf.Deserialize(BrepInStream);
            }

            //Release the stream memory
            BrepInStream.Dispose();
            BrepInStream = null;

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// [Experimental] Undoes this command
        /// </summary>
        /// <param name="brep"></param>
        /// <returns></returns>
        public virtual IwModelerErrorCodes Undo(out IwBrep brep)
        {
            // The base keeps no undo of its own: brep comes back null with Success, so a caller
            // has to check the brep and not just the returned code.
            brep = null;
            return IwModelerErrorCodes.Success;
        }

    }
}
