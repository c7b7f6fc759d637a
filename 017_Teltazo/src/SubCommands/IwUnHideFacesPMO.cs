using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Command to unhide a single or a collection of polygon faces
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwunhidefacespmo", 1)]
public class IwUnHideFacesPMO : IwPolyModelingOperation
{
    /// <summary>
    /// Same persisted layout as the hide command, with the opposite visibility effect.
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
    public IwUnHideFacesPMO() { }

    /// <summary>
    /// Creates a command for unhiding faces.
    /// </summary>
    /// <param name="faces">Can belong to more than one brep, but the command will work on all breps the faces are referenced.</param>
    public IwUnHideFacesPMO(IwTArray<IwPolyFace> faces)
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
        // Rebuilt per execute so repeated redo and undo cycles use only the latest state.
        m_undoVertices = new IwTArray<int>();

        if (UndoDisabled == false)
        {
            m_visibilityUndo = new IwTArray<bool>();
            m_visibilityUndo.SetSize(m_faces.Size);
            m_undoFaces.SetSize(m_faces.Size);

            for (int i = 0; i < m_faces.Size; ++i)
            {
                m_visibilityUndo[i] = m_faces[i].IsVisible;
                m_undoFaces[i] = m_faces[i].UniqueId;
            }
        }

        //do the variation
        foreach (IwPolyFace face in m_faces)
        {
            face.IsVisible = true;
        }

        //make visibility of vertex true
        IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
        polyBrep.GetPolyVertices(vertices);
        IwTArray<IwPolyEdge> radialEdges = new IwTArray<IwPolyEdge>();

        foreach (IwPolyVertex vertex in vertices)
        {
            vertex.GetStartingPolyEdges(radialEdges);

            // only update hidden vertices
            if (vertex.IsVisible == false)
            {
                // Here anyVisible is inverted: it starts true and turns false once a visible face
                // or visible wire-to-wire edge is found.
                bool anyVisible = true;
                foreach (IwPolyEdge edge in radialEdges)
                {
                    if ((edge.PolyFace != null && edge.PolyFace.IsVisible) || (edge.IsWire() && edge.Radial != null && edge.Radial.IsWire() && edge.IsVisible))
                    {
                        anyVisible = false;
                        break;
                    }
                }

                // So this branch runs only for hidden vertices that now touch something visible,
                // and the next assignment shows them.
                if ((anyVisible) == false)
                {
                    if (UndoDisabled == false)
                    {
                        // Recorded so Undo can hide exactly the vertices this execute revealed.
                        m_undoVertices.Add(vertex.UniqueId);
                    }
                    vertex.IsVisible = !anyVisible;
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
        for (int i = 0; i < m_visibilityUndo.Size; ++i)
        {
            // Every recorded face gets back the visibility it had before execute.
            polyBrep.IDMappersGetPolyFace(m_undoFaces[i]).IsVisible = m_visibilityUndo[i];
        }

        foreach (int vertex in m_undoVertices)
        {
            polyBrep.IDMappersGetPolyVertex(vertex).IsVisible = false;
        }

        return IwModelerErrorCodes.Success;
    }
}
