/*
 * Holds two brep operations that change visibility. IwHideFacesNMO hides the given faces and then
 * walks every visible vertex of the brep. It hides each of that vertex's edges that has no visible
 * face, and hides the vertex when none of its edges touches a visible face. IwUnHideAllFacesNMO
 * sets every face, edge and vertex of the brep back to visible.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SubCommands
{
    [Serializable()]
    [PersistedValueContract("psiw.subcommands.iwhidefacesnmo", 1)]
    public class IwHideFacesNMO : IwNurbsModelerOperation
    {
        [NonSerialized()]
        IwTArray<IwFace> m_faces;
        public IwHideFacesNMO()
        {

        }

        public IwHideFacesNMO(IwTArray<IwFace> faces)
        {
            m_faces = new IwTArray<IwFace>();
            m_faces.Append(faces);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep)
        {
            foreach (IwFace face in m_faces)
            {
                // Faces are hidden first, so the edge and vertex checks below already see them as
                // invisible.
                face.IsVisible = false;
            }

            IwTArray<IwVertex> verts = new IwTArray<IwVertex>();
            brep.GetVertices(verts);

            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            foreach (IwVertex vert in verts)
            {
                vert.GetEdges(edges);
                bool vertexVisible = vert.IsVisible;
                // Vertices that are already hidden are skipped, so their edges are reached only
                // through other vertices that are still visible.
                if (vertexVisible)
                { 
                    
                    // hides every edge that has no visible adjacent face
                    // but if the vertex still has an edge with a visible face it stays visible
                    
                    
                    bool hangingVisibleEdge = false;
                   
                    foreach(IwEdge edge in edges)
                    {
                        // An edge whose face list is empty also counts as having no visible face
                        // and gets hidden.
                        edge.GetFaces(faces);
                        bool noVisibleFace = true;
                        
                        foreach(IwFace face in faces)
                        {
                            if (face.IsVisible)
                            {
                                // A single edge with a visible face is enough to keep the vertex
                                // visible.
                                hangingVisibleEdge = true;
                                noVisibleFace = false;
                            }

                        }

                        if (noVisibleFace)
                        {
                            edge.IsVisible = false;
                        }
                        
                    }

                    if (!hangingVisibleEdge)
                    {
                        // At this point hangingVisibleEdge is false, so this assignment hides the
                        // vertex.
                        vert.IsVisible = hangingVisibleEdge;
                    }
                    
                }
            }

            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
    }

    [Serializable()]
    [PersistedValueContract("psiw.subcommands.iwunhideallfacesnmo", 1)]
    public class IwUnHideAllFacesNMO : IwNurbsModelerOperation
    {
        public IwUnHideAllFacesNMO()
        {

        }

        /// <summary>
        /// Each of the three loops changes only elements that are hidden, so afterwards every face,
        /// edge and vertex returned by the brep is visible.
        /// </summary>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep polyBrep)
        {
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            polyBrep.GetFaces(faces);

            for (int i = 0; i < faces.Size; i++)
            {
                if (!faces[i].IsVisible)
                {
                    faces[i].IsVisible = true;
                }
            }

            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            polyBrep.GetEdges(edges);

            foreach (IwEdge edge in edges)
            {
                if (!edge.IsVisible)
                {
                    edge.IsVisible = true;
                }
            }

            IwTArray<IwVertex> verts = new IwTArray<IwVertex>();
            polyBrep.GetVertices(verts);
            foreach (IwVertex vert in verts)
            {
                if (!vert.IsVisible)
                {
                    vert.IsVisible = true;
                }
            }

            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
  
}
