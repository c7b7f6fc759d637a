/*
 * Makes every hidden face and vertex of a brep visible, recording what it changed so that Undo can
 * hide them again. ExecuteCommandInternal walks all faces and then all vertices, and turns on
 * visibility only for those that were hidden. It stores face ids at the face's index in an array
 * sized to the face count, and appends vertex ids to a list. Undo maps each recorded id back
 * through the brep's id mappers and hides that element. Only the vertex id list is marked for
 * persistence, while the face id list is not serialized.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Command to unhide all polygon faces and vertices of a brep
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwunhideallfacespmo", 1)]
public class IwUnHideAllFacesPMO : IwPolyModelingOperation
{
    [NonSerialized]
    private IwTArray<int> m_undoFaces;
    [PersistedField(1)]
    private IwTArray<int> m_undoVertices;

    //needed for persistence
    public IwUnHideAllFacesPMO() { }

    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
        polyBrep.GetPolyFaces(faces);
        m_undoFaces = new IwTArray<int>();
        m_undoVertices = new IwTArray<int>();
        // The array is sized to the brep's face count so that a hidden face's id lands at the same
        // index as the face. No entry is written for a face that was already visible.
        m_undoFaces.SetSize(faces.Size);

        for (int i = 0; i < faces.Size; ++i)
        {
            if (faces[i].IsVisible == false)
            {
                faces[i].IsVisible = true;
                m_undoFaces[i] = faces[i].UniqueId;
            }
        }

        // make visibility of vertex true
        IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
        polyBrep.GetPolyVertices(vertices);
        foreach (IwPolyVertex vertex in vertices)
        {
            if (!vertex.IsVisible)
            {
                vertex.IsVisible = true;
                m_undoVertices.Add(vertex.UniqueId);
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
        // Undo acts only after ExecuteCommandInternal has built the face array. Otherwise it
        // returns success with nothing changed, and any id the mapper cannot resolve is skipped.
        if (m_undoFaces != null)
        {
            for (int i = 0; i < m_undoFaces.Size; ++i)
            {
                IwPolyFace face = polyBrep.IDMappersGetPolyFace(m_undoFaces[i]);
                if (face != null)
                {
                    face.IsVisible = false;
                }
            }

            foreach (int vertex in m_undoVertices)
            {
                IwPolyVertex polyvertex = polyBrep.IDMappersGetPolyVertex(vertex);
                if (polyvertex != null)
                {
                    polyvertex.IsVisible = false;
                }
            }
        }

        return IwModelerErrorCodes.Success;
    }
}
