/*
 * Shifts sketch dimensions by adding a per-Guid vector to each dimension's offset vector.
 * MoveDimensions applies the shifts and, unless undo is disabled, first records each old offset in
 * MoveVerticesUndo. UndoConstraintMovement restores those offsets and clears the record. Update
 * undoes the previous shift before applying the same movements again, so repeated updates do not
 * add up. SwapMoveUndo lets two operations exchange their undo records.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using System.Diagnostics.CodeAnalysis;

namespace Teltazo.SubCommands;

[Serializable]
[SuppressMessage("Style", "IDE1006:Nazewnictwo stylów", Justification = "part of the persistence contract?")]
[PersistedContract("psiw.subcommands.iwmovedimensionssko", 1)]
public class IwMoveDimensionsSKO : IwSketchingOperation
{
    #region Fields

    /// <summary>
    /// Keys are dimension Guids and values are offset deltas; the field is not serialized.
    /// </summary>
    [NonSerialized] public Dictionary<Guid, IwVector3d> m_vertexMovements;
    #endregion

    #region Constructor
    public IwMoveDimensionsSKO()
    {

    }

    public IwMoveDimensionsSKO(Dictionary<Guid, IwVector3d> vertexMovements)
    {
        if (vertexMovements != null)
        {
            // Copied into a new dictionary, so later changes to the caller's dictionary do not
            // affect this operation.
            m_vertexMovements = new Dictionary<Guid, IwVector3d>(vertexMovements);
        }
        else
        {
            // A null argument leaves the map null.
            m_vertexMovements = null!;
        }
    }
    #endregion

    #region Compare
    /// <summary>
    /// Exchanges the undo records of this operation and previous through a temporary; nothing else
    /// in either object changes.
    /// </summary>
    public void SwapMoveUndo(IwMoveDimensionsSKO previous)
    {
        IwTArray<KeyValuePair<Guid, IwVector3d>>? moveTemp = previous.MoveVerticesUndo;
        previous.MoveVerticesUndo = MoveVerticesUndo;
        MoveVerticesUndo = moveTemp;
    }
    #endregion

    #region execute Command

    override protected IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
    {
        MoveDimensions(sketch, m_vertexMovements);

        UpdateAndUndoIfFails(sketch);

        return IwModelerErrorCodes.Success;
    }


    #endregion

    #region Move Vertices

    /// <summary>
    /// move the dimension and if undo is enabled saves the old state
    /// </summary>
    public IwModelerErrorCodes MoveDimensions(IwSketch sketch, Dictionary<Guid, IwVector3d> vertexMovements)
    {
        foreach (KeyValuePair<Guid, IwVector3d> pair in vertexMovements)
        {
            Guid id = pair.Key;
            var dimension = sketch.GetDimensionFromGuid(id);
            // A Guid with no matching dimension is skipped and gets no undo entry.
            if (dimension == null)
                continue;

            if (UndoDisabled == false)
            {
                MoveVerticesUndo.Add(new KeyValuePair<Guid, IwVector3d>(id, dimension.OffsetVector));
            }

            // Example: an offset of (1,0,0) and a movement of (0,2,0) give (1,2,0), and (1,0,0)
            // was recorded for undo.
            dimension.OffsetVector = pair.Value + dimension.OffsetVector;
        }

        return IwModelerErrorCodes.Success;
    }

    public virtual IwModelerErrorCodes UndoConstraintMovement(IwSketch sketch)
    {
        if (MoveVerticesUndo != null)
        {
            // Walks the record backwards, so if one dimension was recorded twice, its earliest
            // saved offset is written last and wins.
            for (int i = MoveVerticesUndo.Size - 1; i >= 0; i--)
            {
                var moveVerticesUndo = MoveVerticesUndo[i];
                Guid id = moveVerticesUndo.Key;
                var dimension = sketch.GetDimensionFromGuid(id);

                if (dimension != null)
                    dimension.OffsetVector = moveVerticesUndo.Value;
            }

            // Clears the record so a second undo does not re-apply the same values.
            MoveVerticesUndo.ReSet();
        }

        return IwModelerErrorCodes.Success;
    }

    #endregion

    #region Update

    public override IwModelerErrorCodes Update(IwSketch sketch)
    {

        // Restoring the old offsets first keeps the movements from being added again on top of the
        // previous result.
        UndoConstraintMovement(sketch);
        MoveDimensions(sketch, m_vertexMovements);

        UpdateAndUndoIfFails(sketch);

        return IwModelerErrorCodes.Success;
    }


    #endregion

    #region Helpers

    /// <summary>
    /// Only refreshes the sketch curves through UpdateCurves.
    /// </summary>
    private void UpdateAndUndoIfFails(IwSketch sketch)
    {
        sketch.UpdateCurves();
    }

    #endregion
}
