/*
 * Moves sketch vertices by a per-Guid vector using the inherited MoveVertices, with the undo state
 * held as a whole-sketch snapshot in MemStream. The first execution writes the snapshot before
 * moving anything. Update reloads the sketch from that snapshot and then applies the same
 * movements, so the result does not depend on how often Update runs.
 */
using System.Diagnostics.CodeAnalysis;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands;

[Serializable]
[SuppressMessage("Style", "IDE1006:Nazewnictwo stylów", Justification = "part of the persistence contract?")]
[PersistedContract("psiw.subcommands.iwmoveverticessko", 1)]
public class IwMoveVerticesSKO : IwSketchingOperation
{
    #region Fields 

    /// <summary>
    /// Keys are vertex Guids and values are movement vectors; the field is not serialized.
    /// </summary>
    [NonSerialized] public Dictionary<Guid, IwVector3d> m_vertexMovements;

    #endregion

    #region Constructor
    public IwMoveVerticesSKO()
    {
    }

    public IwMoveVerticesSKO(Dictionary<Guid, IwVector3d> vertexMovements)
    {
        if (vertexMovements != null)
        {
            // Copied, so later changes to the caller's dictionary do not reach this operation.
            m_vertexMovements = new Dictionary<Guid, IwVector3d>(vertexMovements);
        }
        else
        {
            m_vertexMovements = null!;
        }
    }
    #endregion



    #region execute Command
    override protected IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
    {
        // The snapshot is written only once; a repeated execution keeps the state from before the
        // very first move.
        if (MemStream == null)
        {

            WriteSketchToUndoStream(sketch);
        }

        MoveVertices(sketch, m_vertexMovements);

        return IwModelerErrorCodes.Success;
    }

    #endregion

    #region Update

    public override IwModelerErrorCodes Update(IwSketch sketch)
    {
        if (MemStream != null)
        {
            // Rewinding is needed because the stream was last left at its end after writing.
            MemStream.Position = 0; // This is a IwMemoryStream
            IwSketch.ReadIntoSketchFromMemoryStream(sketch, MemStream);
            // The stream is kept, so a later Update also starts from the pre-move points.
        }

        MoveVertices(sketch, m_vertexMovements);

        return IwModelerErrorCodes.Success;
    }
    #endregion
}
