/*
 * Moves the vertices of the current mesh selection by a scale and placement transform, and keeps
 * the resulting vertex-move operation so it can be undone or recomputed. Execution takes the
 * weighted selected vertices, computes vertex and normal movements from Scale, Transform and
 * NodeTransformWithScale, then applies them through an IwMoveVerticesMO. In-place updates reverse
 * that operation's vertex movement, recompute both movement arrays from the current properties and
 * reapply them. Consecutive commands of exactly this type can be merged by composing their
 * placements.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContract("psiw.commandmodes.transformselectedmeshcmd", version: 1)]
public class TransformSelectedMeshCmd : InteractiveSubDCommand
{
    #region command virtual methods

    public override string GetName()
    {
        return "Transform Mesh Faces";
    }

    public override bool IsGeometricOnly => true;
    #endregion

    [field: PersistedField(1)]
    public bool SoftSelectionEnabled { get; set; }

    [field: PersistedField(2)]
    public double SoftSelectionRings { get; set; }

    [field: PersistedField(3)]
    public IwAxis2Placement NodeTransformWithScale { get; set; }

    [field: PersistedField(4)]
    public IwAxis2Placement Transform { get; set; }

    [field: PersistedField(5)]
    public IwAxis2Placement InstanceOrMirrorTransform { get; set; }

    [field: PersistedField(6)]
    public IwVector3d Scale { get; set; }

    [field: PersistedField(7)]
    public bool ConstrainedMove { get; set; }

    [field: PersistedField(8)]
    public bool CopyMode { get; set; }

    [field: PersistedField(9)]
    public bool ScaleByGroups { get; set; }

    /// <summary>
    /// This command owns the move operation. It is created on each execution, reused by
    /// UpdateInPlace and undo, and disposed with the command.
    /// </summary>
    [field: PersistedField(10)]
    protected IwMoveVerticesMO MeshMoveOperation { get; set; }

    [field: PersistedField(11)]
    public bool HaveScale { get; set; }

    public TransformSelectedMeshCmd(AbstractExecutive executive)
        : base(executive)
    {
    }

    /// <summary>
    /// The IsDisposed check makes a repeated call do nothing. The move operation is released only
    /// on the disposing path.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing && MeshMoveOperation is not null)
                MeshMoveOperation.Dispose();
            base.Dispose(disposing);
        }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        if (MeshExec is not null)
        {
            // This requires the current selection to be an AbstractMeshSelection; any other
            // selection type makes the cast throw.
            var avert = ((AbstractMeshSelection)MeshExec.CurrentSelection).GetWeightedMeshVertices();

            IwTArray<KeyValuePair<int, IwVector3d>> vertexMovements = null!;
            IwTArray<KeyValuePair<int, IwVector3d>> normalMovements = null!;

            // A scale whose squared length is below 1e-12, such as (0, 0, 0), is replaced by unit
            // scale (1, 1, 1). This leaves only the placement transform to move the vertices.
            if (Scale.LengthSquared() < 1.0e-12)
                Scale = new IwVector3d(1.0, 1.0, 1.0);
            vertexMovements = IwMeshOperation.ComputeWeightedVertexMovementsFromScaleTransform(avert,
                                                 Scale,
                                                 Transform,
                                                 NodeTransformWithScale);

            normalMovements = IwMeshOperation.ComputeNormalMovementsFromScaleTransform(avert,
                                                                                       MeshExec.Mesh,
                                                                                       Scale,
                                                                                       Transform,
                                                                                       NodeTransformWithScale);
            // The operation is kept after it is applied so that UndoInternal and UpdateInPlace can
            // act on the same recorded movements.
            MeshMoveOperation = new IwMoveVerticesMO(vertexMovements, normalMovements);
            _ = MeshMoveOperation.ExecuteCommand(MeshExec.Mesh);
        }


        // The executive is invalidated even when there was no mesh to move.
        AbsExec!.Invalidate(ValidationTypes.None);
        return new GeomCommandExecutionResult(GeomOperationTypes.All);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        if (MeshMoveOperation is not null)
        {
            // Undo acts only when an operation was recorded; if execution skipped the move,
            // nothing is reverted.
            _ = MeshMoveOperation.Undo(MeshExec!.Mesh);
        }
        return GeomOperationTypes.All;
    }

    protected override GeomOperationTypes UpdateInPlace()
    {
        if (MeshMoveOperation is not null)
        {
            // The previous vertex movement is reverted first, so the recomputed movements are
            // applied to the mesh as it was before this command moved it rather than stacking on
            // the last update.
            MeshMoveOperation.UndoVertexMovement(MeshExec!.Mesh);

            var avert = ((AbstractMeshSelection)MeshExec.CurrentSelection).GetWeightedMeshVertices();

            MeshMoveOperation.m_vertexMovements =
                IwMeshOperation.ComputeWeightedVertexMovementsFromScaleTransform(avert,
                                                                Scale,
                                                                Transform,
                                                                NodeTransformWithScale);
            MeshMoveOperation.m_normalMovements = IwMeshOperation.
                ComputeNormalMovementsFromScaleTransform(avert, MeshExec.Mesh, Scale, Transform, NodeTransformWithScale);

            MeshMoveOperation.Update(MeshExec.Mesh);
        }
        return GeomOperationTypes.All;
    }

    /// <summary>
    /// This always returns true, so UpdateInPlace is available for every parameter change.
    /// </summary>
    protected override bool CanUpdateInPlace()
    {
        return true;
    }

    public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
    {
        // Merging requires the same command type and a type name equal to "TransformSelectedMeshCmd".
        // A merge is refused whenever either command has a nonzero scale.
        if (previousCmd.GetType() != GetType())
            return false;
        // Matching runtime types alone would let two instances of a derived type merge; this name
        // check limits merging to this exact class.
        if (GetType().Name != "TransformSelectedMeshCmd")
            return false;

        // The type check above guarantees this cast succeeds.
        var prevTLC = previousCmd as TransformSelectedMeshCmd;

        if (prevTLC.Scale.Length() > 0.0 || Scale.Length() > 0.0)
        {
            return false;
        }
        return true;
    }

    public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
    {
        // Reaching this with a command of another type trips the assertion.
        TransformSelectedMeshCmd prevTLC = previousCmd as TransformSelectedMeshCmd;
        if (prevTLC is null)
            IwAssert.Fails();

        // When both scales are nonzero, only the scales are combined and the placements are left
        // unchanged.
        if (Scale.Length() > 0.0 && prevTLC.Scale.Length() > 0.0)
        {
            Scale = Scale.Multiply(prevTLC.Scale);
            return;
        }

        // The previous command's placement transforms this one's, so the merged Transform stands
        // for both moves in sequence.
        var ipacement = prevTLC.Transform.TransformAxis2Placement(Transform);
        Transform = ipacement;
        // The move operation is reconciled with the previous command's operation through
        // SwapMoveUndo. Having no operation of its own means this command never executed, which
        // trips the assertion.
        if (MeshMoveOperation is not null)
            MeshMoveOperation.SwapMoveUndo(prevTLC.MeshMoveOperation);
        else
            IwAssert.Fails();
    }
}
