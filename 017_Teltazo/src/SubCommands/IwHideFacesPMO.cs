using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Command to hide a single or a collection of polygon faces
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwhidefacespmo", 1)]
public class IwHideFacesPMO : IwPolyModelingOperation
{
    /// <summary>
    /// Only the face ids, visibility snapshot and hidden vertex ids are persisted; the face objects
    /// are not, so Undo works from ids alone.
    /// </summary>
    [NonSerialized]
    private IwTArray<IwPolyFace> m_faces;
    [PersistedField(1)]
    private IwTArray<int> m_undoFaces;
    [PersistedField(2)]
    private IwTArray<bool> m_visibilityUndo;
    [PersistedField(3)]
    private IwTArray<int> m_undoVertices;

    //needed for persistence
    public IwHideFacesPMO() { }

    /// <summary>
    /// Creates a command for hiding faces.
    /// </summary>
    /// <param name="faces">Can belong to more than one brep, but the command will work on all breps the faces are referenced.</param>
    public IwHideFacesPMO(IwTArray<IwPolyFace> faces)
    {
        m_faces = new IwTArray<IwPolyFace>();
        m_faces.Append(faces);
    }

    /// <summary>
    /// Executes this command after taking a copy of the current visibly state for its internal undo data.
    /// </summary>
    /// <param name="polyBrep"></param>
    /// <returns>IWMDLR_E_NONE</returns>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        //create a undo everytime the command is executed
        //since it can be undone multiple times.
        m_undoFaces = new IwTArray<int>();
        // Both id arrays are rebuilt on every execute, so a redo after an undo records fresh state
        // instead of adding to the old lists.
        m_undoVertices = new IwTArray<int>();

        // With undo disabled m_visibilityUndo stays unset and m_undoFaces stays empty.
        if (UndoDisabled == false)
        {
            m_visibilityUndo = new IwTArray<bool>();
            m_visibilityUndo.SetSize(m_faces.Size);
            m_undoFaces.SetSize(m_faces.Size);
            for (int i = 0; i < m_faces.Size; ++i)
            {
                m_visibilityUndo[i] = m_faces[i].IsVisible;
                // Ids are stored rather than faces so Undo can look the faces up through the
                // brep's id mapper.
                m_undoFaces[i] = m_faces[i].UniqueId;
            }
        }

        //do the variation
        foreach (IwPolyFace face in m_faces)
        {
            face.IsVisible = false;
        }

        //make visibility of lonely vertex false
        IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
        // Every vertex of the brep is scanned, not just those on the hidden faces, so vertices
        // already isolated elsewhere may also be hidden.
        polyBrep.GetPolyVertices(vertices);
        IwTArray<IwPolyEdge> radialEdges = new IwTArray<IwPolyEdge>();

        foreach (IwPolyVertex vertex in vertices)
        {
            // radialEdges is reused and refilled per vertex.
            vertex.GetStartingPolyEdges(radialEdges);

            // only update visible vertices
            if (vertex.IsVisible)
            {
                bool anyVisible = false;
                foreach (IwPolyEdge edge in radialEdges)
                {
                    // A vertex stays visible if any starting edge borders a visible face, or is a
                    // visible wire edge whose radial partner is also a wire.
                    if ((edge.PolyFace != null  && edge.PolyFace.IsVisible) || (edge.IsWire() && edge.Radial != null && edge.Radial.IsWire() && edge.IsVisible))
                    {
                        anyVisible = true;
                        break;
                    }
                }

                if ((anyVisible) == false)
                {
                    if (UndoDisabled == false)
                    {
                        // Only vertices this call hides are recorded, so Undo re-shows just those.
                        m_undoVertices.Add(vertex.UniqueId);
                    }
                    vertex.IsVisible = anyVisible;
                }
            }
        }

        return IwModelerErrorCodes.Success;
    }

    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// causes the visibility of the faces to be restored to the state saved
    /// by the execute.
    /// </summary>
    /// <param name="polyBrep"></param>
    /// <returns>IwModelerErrorCodes.Success</returns>
    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
        for (int i=0; i<m_visibilityUndo.Size; ++i)
        {
            // Every recorded face is restored to its saved visibility.
            polyBrep.IDMappersGetPolyFace(m_undoFaces[i]).IsVisible = m_visibilityUndo[i];
        }

        foreach (int vertex in m_undoVertices)
        {
            polyBrep.IDMappersGetPolyVertex(vertex).IsVisible = true;
        }

        return IwModelerErrorCodes.Success;
    }
}
