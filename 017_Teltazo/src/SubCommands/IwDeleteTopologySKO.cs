/*
 * Removes a chosen set of sketch objects in one undoable step. Each typed constructor fills
 * exactly one of six lists from its argument and gives the other five new empty lists.
 * ExecuteCommandInternal first writes the whole sketch to the undo stream, then removes faces
 * through IwSketchFace.DeleteReferenceObjects and disposes the other objects kind by kind. After
 * that it asks the sketch to clean up invalid objects and regenerate unique IDs. The lists are not
 * serialized, so a persisted copy of this operation carries no targets, and Update leaves the
 * sketch untouched.
 */
using System.Diagnostics.CodeAnalysis;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands;

/// <summary>
/// Delete topology operation class
/// </summary>
[Serializable]
[SuppressMessage("Style", "IDE1006:Nazewnictwo stylów", Justification = "part of the persistence contract?")]
[PersistedContract("psiw.subcommands.iwdeletetopologysko", 1)]
public class IwDeleteTopologySKO : IwSketchingOperation
{
    #region fields

    /// <summary>
    /// All six target lists are marked NonSerialized, so they exist only in memory; an instance
    /// built through the parameterless constructor has every list null.
    /// </summary>
    [NonSerialized]
    protected IwTArray<IwSketchFace> m_facesToDelete;
    [NonSerialized]
    protected IwTArray<IwSketchEdge> m_edgesToDelete;
    [NonSerialized]
    protected IwTArray<IwSketchVertex> m_verticesToDelete;
    [NonSerialized]
    protected IwTArray<IwSketchConstraint> m_constraintsToDelete;
    [NonSerialized]
    protected IwTArray<IwSketchDimension> m_dimensionsToDelete;
    [NonSerialized]
    protected IwTArray<IwSketchPrimitive> m_primitivesToDelete;
    #endregion
    #region constructor
    /// <summary>
    /// Leaves all six lists unassigned; ExecuteCommandInternal reads every one of them, so they
    /// must be set before it runs.
    /// </summary>
    public IwDeleteTopologySKO()
    {

    }
    /// <summary>
    /// Constructor of the DeleteTopoloygSKO
    /// </summary>
    public IwDeleteTopologySKO(IwTArray<IwSketchEdge> edgesToDelete)
    {
        m_facesToDelete = new IwTArray<IwSketchFace>();
        // Faces and edges are passed through the IwTArray constructor, while vertices,
        // constraints, dimensions and primitives below are stored as the caller's array object
        // itself.
        m_edgesToDelete = new IwTArray<IwSketchEdge>(edgesToDelete);
        m_verticesToDelete = new IwTArray<IwSketchVertex>();
        m_constraintsToDelete = new IwTArray<IwSketchConstraint>();
        m_dimensionsToDelete = new IwTArray<IwSketchDimension>();
        m_primitivesToDelete = new IwTArray<IwSketchPrimitive>();

    }

    /// <summary>
    /// Constructor of the DeleteTopoloygSKO
    /// </summary>
    public IwDeleteTopologySKO(IwTArray<IwSketchFace> facesToDelete)
    {
        m_facesToDelete = new IwTArray<IwSketchFace>(facesToDelete);
        m_edgesToDelete = new IwTArray<IwSketchEdge>();
        m_verticesToDelete = new IwTArray<IwSketchVertex>();
        m_constraintsToDelete = new IwTArray<IwSketchConstraint>();
        m_dimensionsToDelete = new IwTArray<IwSketchDimension>();
        m_primitivesToDelete = new IwTArray<IwSketchPrimitive>();
    }

    /// <summary>
    /// Constructor of the DeleteTopoloygSKO
    /// </summary>
    public IwDeleteTopologySKO(IwTArray<IwSketchVertex> verticesToDelete)
    {
        m_facesToDelete = new IwTArray<IwSketchFace>();
        m_edgesToDelete = new IwTArray<IwSketchEdge>();
        // The caller's vertex array is assigned directly, so the operation and the caller hold the
        // same array object.
        m_verticesToDelete = verticesToDelete;
        m_constraintsToDelete = new IwTArray<IwSketchConstraint>();
        m_dimensionsToDelete = new IwTArray<IwSketchDimension>();
        m_primitivesToDelete = new IwTArray<IwSketchPrimitive>();
    }

    /// <summary>
    /// Same pattern as the other constructors, with constraints as the only non-empty list.
    /// </summary>
    public IwDeleteTopologySKO(IwTArray<IwSketchConstraint> constraintsToDelete)
    {
        m_facesToDelete = new IwTArray<IwSketchFace>();
        m_edgesToDelete = new IwTArray<IwSketchEdge>();
        m_verticesToDelete = new IwTArray<IwSketchVertex>();
        m_constraintsToDelete = constraintsToDelete;
        m_dimensionsToDelete = new IwTArray<IwSketchDimension>();
        m_primitivesToDelete = new IwTArray<IwSketchPrimitive>();
    }

    /// <summary>
    /// Constructor of the DeleteTopoloygSKO
    /// </summary>
    public IwDeleteTopologySKO(IwTArray<IwSketchDimension> dimensionsToDelete)
    {
        m_facesToDelete = new IwTArray<IwSketchFace>();
        m_edgesToDelete = new IwTArray<IwSketchEdge>();
        m_verticesToDelete = new IwTArray<IwSketchVertex>();
        m_constraintsToDelete = new IwTArray<IwSketchConstraint>();
        m_dimensionsToDelete = dimensionsToDelete;
        m_primitivesToDelete = new IwTArray<IwSketchPrimitive>();
    }

    public IwDeleteTopologySKO(IwTArray<IwSketchPrimitive> primitivesToDelete)
    {
        m_facesToDelete = new IwTArray<IwSketchFace>();
        m_edgesToDelete = new IwTArray<IwSketchEdge>();
        m_verticesToDelete = new IwTArray<IwSketchVertex>();
        m_constraintsToDelete = new IwTArray<IwSketchConstraint>();
        m_dimensionsToDelete = new IwTArray<IwSketchDimension>();
        m_primitivesToDelete = primitivesToDelete;
    }

    /// <summary>
    /// execute command
    /// </summary>
    override protected IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
    {
        // The snapshot is taken before anything is removed, so undo can rebuild the full sketch as
        // it was.
        WriteSketchToUndoStream(sketch);

        // Faces are not disposed one by one like the other kinds; the whole face list goes to a
        // static helper that also receives the sketch. An empty list skips the call.
        if (m_facesToDelete.Size > 0)
        {
            IwSketchFace.DeleteReferenceObjects(sketch, m_facesToDelete);
        }

        // Disposal order is primitives, dimensions, constraints, edges, then vertices; changing it
        // changes which objects still exist when each Dispose runs.
        foreach (IwSketchPrimitive primitive in m_primitivesToDelete)
        {
            primitive.Dispose();
        }

        foreach (IwSketchDimension dimension in m_dimensionsToDelete)
        {
            dimension.Dispose();
        }

        foreach (IwSketchConstraint constraint in m_constraintsToDelete)
        {
            constraint.Dispose();
        }

        foreach (IwSketchEdge curve in m_edgesToDelete)
        {
            curve.Dispose();
        }

        foreach (IwSketchVertex vertex in m_verticesToDelete)
        {
            vertex.Dispose();
        }

        // Cleanup runs after all disposals, and ID regeneration runs last so it sees only the
        // objects that remain.
        sketch.CleanupInvalidObjects();
        sketch.IDMappersGenerateUniqueIDs();
        // Returns Success whatever the deletions did; no step above reports a failure.
        return IwModelerErrorCodes.Success;
    }
    #endregion

    #region Update
    /// <summary>
    /// Update does nothing for this operation
    /// </summary>
    /// <param name="sketch">sketch</param>
    /// <returns>error code</returns>
    public override IwModelerErrorCodes Update(IwSketch sketch)
    {
        // Deletion happens only in ExecuteCommandInternal; calling Update does not repeat it.
        return IwModelerErrorCodes.Success;
    }
    #endregion
}
