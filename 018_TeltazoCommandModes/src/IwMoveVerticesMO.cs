/*
 * Moves mesh vertices and their normals by the given lists of index and vector pairs, applying
 * them on execution. Update reverts to the last saved positions and then applies the same
 * movements again.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.iwmoveverticesmo", 1)]
public class IwMoveVerticesMO: IwMeshOperation
{
    /// <summary>
    /// Not serialized, so an instance restored from persistence has no movement lists until they
    /// are set again.
    /// </summary>
    [NonSerialized]
public IwTArray<KeyValuePair<int, IwVector3d>> m_vertexMovements;

[NonSerialized]
public IwTArray<KeyValuePair<int, IwVector3d>> m_normalMovements;

public IwMoveVerticesMO()
{
 }

/// <summary>
/// Either list may be null; the reference is stored as given.
/// </summary>
public IwMoveVerticesMO(IwTArray<KeyValuePair<int, IwVector3d>> vertexMovements, IwTArray<KeyValuePair<int, IwVector3d>> normalMovements)
{
    if(vertexMovements != null)
     m_vertexMovements = vertexMovements;
    else
     m_vertexMovements = null;

    if(normalMovements != null)
     m_normalMovements = normalMovements;
    else
     m_normalMovements = null;
 }

 protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
{
    MoveVertices(m_vertexMovements, m_normalMovements, mesh );
    return IwModelerErrorCodes.Success;
 }

/// <summary>
/// Reverting first means the movements are applied from the saved positions instead of on top of
/// the previous result.
/// </summary>
public override IwModelerErrorCodes Update(IwMesh mesh)
 {
    UndoVertexMovement(mesh);  // undo to last saved position
    MoveVertices(m_vertexMovements, m_normalMovements, mesh);
    return IwModelerErrorCodes.Success;
}
}

}
