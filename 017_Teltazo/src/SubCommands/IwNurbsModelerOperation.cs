/*
 * Base for brep modelling operations that can run, snapshot and restore a brep. Callers run a
 * derived operation through ExecuteCommand, which calls ExecuteCommandInternal and turns an
 * IwException into UnknownError. Before a change, WriteBrepToUndoStream serialises the brep into a
 * private memory stream. ReadBrepFromUndoStream rebuilds a brep from that stream once and then
 * discards it, so each read needs its own earlier write. The many undo record arrays start null,
 * are filled by derived classes and are released by Dispose; IwVertexMovementDescription holds the
 * parameters of one vertex movement, with defaults and a partial copy constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using static Teltazo.SolidsSharp.Core.IwModelerErrorCodes;

namespace Teltazo.SubCommands
{
    [Serializable]
    public abstract class IwNurbsModelerOperation : IDisposable
    {

        /// <summary>
        /// When true, WriteBrepToUndoStream returns Success at once without touching the stream, so
        /// an earlier snapshot, if any, stays; with none, a later ReadBrepFromUndoStream returns
        /// UnknownError.
        /// </summary>
        public bool UndoDisabled { get; set; }

        /// <summary>
        /// Undo record arrays: the constructor sets each to null, only derived classes can assign
        /// them, and Dispose releases each one that is not null.
        /// </summary>
        public IwTArray<KeyValuePair<int, int>> MakeLaminaEdgesUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, int>> SplitVerticesUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, IwVector3d>> MoveVerticesUndo { get; protected set; }
        public IwTArray<int> MakeFacesUndo { get; protected set; }
        public IwTArray<int> MakeFacesUndoFirst { get; protected set; }
        public IwTArray<int> MakeVerticesUndo { get; protected set; }
        public IwTArray<int> MakeVertexSplitPolyEdgeUndo { get; protected set; }
        public IwTArray<int> MakeSingleVertexLoopInFaceUndo { get; protected set; }
        public IwTArray<int> MakeEdgeSplitFaceUndo { get; protected set; }

        /// <summary>
        /// Created lazily: the getter never returns null and makes an empty array on first read.
        /// The constructor's null assignment only clears the backing field.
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

        /// <summary>
        /// Backing field of DeleteFacesUndo; reading it directly can give null, unlike reading the
        /// property.
        /// </summary>
        protected internal IwTArray<IwBrep> m_deleteFacesUndo;
        public IwTArray<int> MakeFaceFromWiresUndo { get; protected set; }
        public IwTArray<int> MakeWireEdgeUndo { get; protected set; }
        public IwTArray<int> RemoveWiresFromLaminasUndo { get; protected set; }
        public IwTArray<int> NewWireEdgeHalfsUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, IwAttribute>> RemoveFaceAttributesUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, int>> AddFaceAttributesUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, IwAttribute>> RemoveEdgeAttributesUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, int>> AddEdgeAttributesUndo { get; protected set; }
        public IwTArray<KeyValuePair<int, IwVector3d>> RemoveVertexUndo { get; protected set; }



        /// <summary>
        /// Does the operation's actual work on the brep; callers go through ExecuteCommand, which
        /// adds the exception handling.
        /// </summary>
        protected abstract IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep);

        protected IwNurbsModelerOperation()
        {
            // Starts with no snapshot, so ReadBrepFromUndoStream fails until WriteBrepToUndoStream
            // has run.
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

        public abstract IwModelerErrorCodes Update(IwBrep brep);

        /// <summary>
        /// Public entry of the dispose pattern; SuppressFinalize runs after the managed resources
        /// are released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// With disposing false nothing is released. The stream is nulled after disposal, so a
        /// later read reports UnknownError instead of using a disposed stream; the undo arrays are
        /// disposed but keep their references.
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
                {
                    AddEdgeAttributesUndo.Dispose();
                }

                if (AddFaceAttributesUndo != null)
                {
                    AddFaceAttributesUndo.Dispose();
                }

                // This reads through the lazy getter, so the check is always true: when no array
                // exists yet, an empty one is created here and then disposed.
                if (DeleteFacesUndo != null)
                {
                    DeleteFacesUndo.Dispose();
                }

                if (MakeEdgeSplitFaceUndo != null)
                {
                    MakeEdgeSplitFaceUndo.Dispose();
                }

                if (MakeFaceFromWiresUndo != null)
                {
                    MakeFaceFromWiresUndo.Dispose();
                }

                if (MakeFacesUndo != null)
                {
                    MakeFacesUndo.Dispose();
                }

                if (MakeFacesUndoFirst != null)
                {
                    MakeFacesUndoFirst.Dispose();
                }

                if (MakeLaminaEdgesUndo != null)
                {
                    MakeLaminaEdgesUndo.Dispose();
                }

                if (MakeSingleVertexLoopInFaceUndo != null)
                {
                    MakeSingleVertexLoopInFaceUndo.Dispose();
                }

                if (MakeVertexSplitPolyEdgeUndo != null)
                {
                    MakeVertexSplitPolyEdgeUndo.Dispose();
                }

                if (MakeVerticesUndo != null)
                {
                    MakeVerticesUndo.Dispose();
                }

                if (MakeWireEdgeUndo != null)
                {
                    MakeWireEdgeUndo.Dispose();
                }

                if (MoveVerticesUndo != null)
                {
                    MoveVerticesUndo.Dispose();
                }

                if (NewWireEdgeHalfsUndo != null)
                {
                    NewWireEdgeHalfsUndo.Dispose();
                }

                if (RemoveEdgeAttributesUndo != null)
                {
                    RemoveEdgeAttributesUndo.Dispose();
                }

                if (RemoveFaceAttributesUndo != null)
                {
                    RemoveFaceAttributesUndo.Dispose();
                }

                if (RemoveVertexUndo != null)
                {
                    RemoveVertexUndo.Dispose();
                }

                if (RemoveWiresFromLaminasUndo != null)
                {
                    RemoveWiresFromLaminasUndo.Dispose();
                }
                if (SplitVerticesUndo != null)
                {
                    SplitVerticesUndo.Dispose();
                }
            }
        }

        // The Stream to the brep we are going to undo

        System.IO.MemoryStream? BrepInStream = null;

        /// <summary>
        /// Only IwException is turned into UnknownError; any other exception propagates to the
        /// caller, and codes returned by ExecuteCommandInternal pass through unchanged.
        /// </summary>
        public IwModelerErrorCodes ExecuteCommand(IwBrep brep)
        {
            try
            {
                return ExecuteCommandInternal(brep);
            }
            catch (IwException)
            {
                return IwModelerErrorCodes.UnknownError;
            }
        }

        /// <summary>
        /// At most one snapshot is kept, because the previous stream is disposed before the new
        /// write. A failed write only raises an assertion message and leaves no stream, yet Success
        /// is still returned; the missing snapshot shows up later as UnknownError from
        /// ReadBrepFromUndoStream.
        /// </summary>
        public IwModelerErrorCodes WriteBrepToUndoStream(IwBrep brep)
        {
            if (UndoDisabled)
            {
                return IwModelerErrorCodes.Success;
            }

            if (BrepInStream != null)
            {
                BrepInStream.Dispose();
                BrepInStream = null;
            }

            try
            {
                // WriteToMemoryStream assigns a new stream to BrepInStream through its out
                // parameter.
                brep.WriteToMemoryStream(out BrepInStream);
                BrepInStream.Flush();
                // Rewinds so that reading starts at the first byte written and not at the end.
                BrepInStream.Position = 0;
            }
            catch
            {
                IwAssert.Message("Unable to make undo backup for Brep");

                // The null-conditional call is needed because the failure may come from the write
                // call before any stream was assigned.
                BrepInStream?.Dispose();
                BrepInStream = null;
            }

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Single use: when no snapshot exists, brep is null and UnknownError is returned.
        /// Otherwise the brep is rebuilt from the start of the stream, which is then disposed and
        /// cleared, so a second call without a new write fails.
        /// </summary>
        public IwModelerErrorCodes ReadBrepFromUndoStream(out IwBrep? brep)
        {
            brep = null;
            if (BrepInStream == null)
            {
                IwAssert.Fails();
                return IwModelerErrorCodes.UnknownError;
            }
            BrepInStream.Position = 0;

            // A readable stream goes to the memory-stream reader; otherwise it is wrapped in an
            // IwDatabaseIO and read through the database path.
            if (BrepInStream.CanRead)
            {
                IwBrep.ReadFromMemoryStream(BrepInStream, out brep);
            }
            else
            {
                IwDatabaseIO dbIO = new(IwIOType.ReadFromDatabase, BrepInStream);
                brep = IwBrep.ReadFromDB(dbIO);
            }
            BrepInStream.Dispose();
            BrepInStream = null;
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// The base version yields no brep and returns Success; derived classes may override it to
        /// supply a restored brep.
        /// </summary>
        public virtual IwModelerErrorCodes Undo(out IwBrep? brep)
        {
            brep = null;
            return IwModelerErrorCodes.Success;
        }
    };

    /// <summary>
    /// Unless set, the magnitude type is Absolute, the first distance is 100.0 and the scale is
    /// 1.0; every other field starts at its type's default value.
    /// </summary>
    public class IwVertexMovementDescription
    {
        // Descriptive information.

        IwMovementType m_movementType;
        IwNormalComputationType m_normalType;
        IwMagnitudeType m_magnitudeType = IwMagnitudeType.Absolute;
        double m_firstMovementDistance = 100.0;
        double m_optionalSecondMovementDistance;
        double m_rotationAngle;
        double m_scale = 1.0;
        bool m_edgeLengthProportionalInsetAngle;
        IwAxis2Placement m_transformation;

        //These are needed when vertices are mirrored, transformation edges become reversed when this occurs. The transformation will not run and return an error, thus the mirror transformation is used to get around this issue.
        IwAxis2Placement m_mirrorTransformation;



        // When this is true, the normal transformations should use the previous movements as the transformations. This allows the
        // second move to be applied to the pre transformation brep, even though its actual offset is still in progress.
        public bool UsePreviousMovements { get; set; }
        /// <summary>
        /// A plain stored value with no link to FirstMovementDistance; nothing in this class fills
        /// it in.
        /// </summary>
        public double PreviousFirstMovement { get; set; }
        public double PreviousSecondMovement { get; set; }
        /// <summary>
        /// SymmetryCrossing is the only auto-property that the copy constructor carries over.
        /// </summary>
        public bool SymmetryCrossing { get; set; }

        /// <summary>
        /// Sets only the movement type; every other value keeps its field default, including both
        /// transformations.
        /// </summary>
        public IwVertexMovementDescription(IwMovementType typeOfMovementToDescribe)
        {
            m_movementType = typeOfMovementToDescribe;
        }

        /// <summary>
        /// Copies the descriptive values and SymmetryCrossing from source. UsePreviousMovements,
        /// the previous movement distances and the mirror transformation are not copied and keep
        /// their defaults, and the transformation is a new IwAxis2Placement(false) instead of the
        /// one from source.
        /// </summary>
        public IwVertexMovementDescription(IwVertexMovementDescription source)
        {
            m_movementType = source.m_movementType;
            m_normalType = source.m_normalType;
            m_magnitudeType = source.m_magnitudeType;
            m_firstMovementDistance = source.m_firstMovementDistance;
            m_optionalSecondMovementDistance = source.m_optionalSecondMovementDistance;
            m_rotationAngle = source.m_rotationAngle;
            m_scale = source.m_scale;
            m_edgeLengthProportionalInsetAngle = source.m_edgeLengthProportionalInsetAngle;
            SymmetryCrossing = source.SymmetryCrossing;
            m_transformation = new IwAxis2Placement(false);
        }

        public IwMovementType MovementType
        {
            get
            {
                return m_movementType;
            }

            set
            {
                m_movementType = value;
            }
        }

        public IwNormalComputationType NormalType
        {
            get
            {
                return m_normalType;
            }

            set
            {
                m_normalType = value;
            }
        }

        public IwMagnitudeType MagnitudeType
        {
            get
            {
                return m_magnitudeType;
            }

            set
            {
                m_magnitudeType = value;
            }
        }

        /// <summary>
        /// Read and written as is, with no range check, so zero or negative distances are stored
        /// unchanged.
        /// </summary>
        public double FirstMovementDistance
        {
            get
            {
                return m_firstMovementDistance;
            }

            set
            {
                m_firstMovementDistance = value;
            }
        }

        public double OptionalSecondMovementDistance
        {
            get
            {
                return m_optionalSecondMovementDistance;
            }

            set
            {
                m_optionalSecondMovementDistance = value;
            }
        }

        public double RotationAngle
        {
            get
            {
                return m_rotationAngle;
            }

            set
            {
                m_rotationAngle = value;
            }
        }

        public double Scale
        {
            get
            {
                return m_scale;
            }

            set
            {
                m_scale = value;
            }
        }

        public bool EdgeLengthProportionalInsetAngle
        {
            get
            {
                return m_edgeLengthProportionalInsetAngle;
            }

            set
            {
                m_edgeLengthProportionalInsetAngle = value;
            }
        }

        public IwAxis2Placement Transformation
        {
            get
            {
                return m_transformation;
            }

            set
            {
                m_transformation = value;
            }
        }

        /// <summary>
        /// Kept separately from Transformation; neither property reads or changes the other.
        /// </summary>
        public IwAxis2Placement MirrorTransformation
        {
            get
            {
                return m_mirrorTransformation;
            }
            set
            {
                m_mirrorTransformation = value;
            }
        }
     };
}
