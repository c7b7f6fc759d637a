/*
 * Groups several faces that lie on one shared surface into a single composite face, which owns
 * that surface while it has members. Its UV domain is the union of the members' domains and its
 * tolerance is the largest member tolerance, and both are kept current by AddFace and RemoveFace.
 * Vertex and edge queries walk every member and merge the results without duplicates, while
 * loopuse queries concatenate them. When removal leaves one face, the surface goes back to that
 * face and its brep deletes the composite. Setting Surface pushes the new surface to every member.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
    public class IwCFace : IwFace
    {
        /// <summary>
        /// The member faces, all of which share m_pSurface.
        /// </summary>
        IwTArray<IwFace> m_pFaces;
        public IwCFace(IwFace pFace1, IwFace pFace2)
        {
            IwAssert.IsTrue(pFace1 != null && pFace2 != null);
            IwAssert.IsTrue(pFace1.Surface == pFace2.Surface);
            IwBrep pBrep1;
            pBrep1 = pFace1.Brep;

            m_pFaces = new IwTArray<IwFace>();
            m_pFaces.Add(pFace1);
            m_pFaces.Add(pFace2);

            m_pSurface = pFace1.Surface;
            // The composite owns the surface until RemoveFace hands it back to the last remaining
            // face.
            m_pSurface.SetOwner(this);
            
            // The union of both member domains is stored in m_vUVDomain.
            pFace1.m_vUVDomain.Union(pFace2.m_vUVDomain, ref m_vUVDomain);
            m_dTol = Math.Max(pFace1.m_dTol, pFace2.m_dTol);
        }
        /** Add a face to a CFace. */
        public void AddFace(IwFace pFaceToAdd)
        {
            // Every member must lie on the composite's surface.
            if(pFaceToAdd.Surface != m_pSurface)
            {
                IwAssert.Fails();
            }
            int i;
            // A reference scan, so adding the same face object twice trips the assert.
            for( i=0; i<m_pFaces.Size; ++i)
            {
                if(pFaceToAdd == m_pFaces[i])
                {
                    IwAssert.Fails();
                }
            }
            m_pFaces.Add(pFaceToAdd);
            m_vUVDomain.Union(pFaceToAdd.m_vUVDomain, ref m_vUVDomain);
            m_dTol = Math.Max(pFaceToAdd.m_dTol, m_dTol);
        }

        public override IwBrep Brep
        {
            get
            {
                // Unlike IwCEdge, an empty composite face also fails the assert before returning
                // null.
                if (m_pFaces.Size == 0)
                {
                    IwAssert.Message("No faces in CFace");
                    IwAssert.Fails();
                    return null;
                }
                return m_pFaces.LastElement.Brep;
            }
        }

        public override void GetVertices(IwTArray<IwVertex> rVertices)
        {
            rVertices.ReSet();
            // A scratch buffer that each member fills in turn before its vertices are merged.
            IwTArray<IwVertex> pVertices = new IwTArray<IwVertex>(64);
            int i, j;
            for(i=0; i<m_pFaces.Size; ++i)
            {
                m_pFaces[i].GetVertices(pVertices);
                for(j=0; j<pVertices.Size; ++j)
                {
                    IwVertex pVertex = pVertices[j];
                    // AddUnique keeps a vertex shared by two members only once; two quads sharing
                    // an edge give 4+4 vertices but 6 distinct ones.
                    bool bAdded = rVertices.AddUnique(pVertex);
                }
            }
        }

        public override void GetEdges(IwTArray<IwEdge> rEdges)
        {
            rEdges.ReSet();
            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>(64);
            int i, j;
            for(i=0; i<m_pFaces.Size; ++i)
            {
                // The same merge applies to edges, so an edge on the border between two members is
                // listed once.
                m_pFaces[i].GetEdges(pEdges);
                for(j=0; j<pEdges.Size; ++j)
                {
                    IwEdge pEdge = pEdges[j];
                    bool bAdded = rEdges.AddUnique(pEdge);
                }
            }
        }
        /** Get the faces of a CFace. */
        public void GetFaces(IwTArray<IwFace> rFaces)
        {
            rFaces.ReSet();
            int n = rFaces.Append(m_pFaces);
        }
        /** Get the number of faces in a CFace. */
        public int GetNumberOfFaces()
        {
            return m_pFaces.Size;
        }
        /** Get all the loopuses in the upward topological path from a face. */
        public override void GetUpwardLoopuses(IwTArray<IwLoopuse> rLoopuses)
        {
            // Loopuses are appended with no duplicate check, in member order.
            rLoopuses.ReSet();
            IwTArray<IwLoopuse> pLoopuses = new IwTArray<IwLoopuse>(16);
            int i;
            for(i=0; i<m_pFaces.Size; ++i)
            {
                m_pFaces[i].UpwardFaceuse.GetLoopuses(pLoopuses);
                int n = rLoopuses.Append(pLoopuses);
            }
        }
        /** Remove a face from a CFace. Removing the last face results in deleting the CFace. */
        public void RemoveFace(IwFace pFaceToRemove)
        {
            int i;
            for( i=0; i<m_pFaces.Size; ++i)
            {
                if(m_pFaces[i] == pFaceToRemove)
                {
                    m_pFaces.RemoveAt(i, 1);
                    IwFace pFace;
                    // With one face left, the composite is deleted through that face's brep.
                    if(m_pFaces.Size == 1)
                    {
                        pFace = m_pFaces.LastElement;
                        m_pSurface.SetOwner(pFace);
                        pFace.Brep.DeleteCFace(this);
                    }
                    else
                    {
                        pFace = m_pFaces[0];
                        // The domain and tolerance are rebuilt from the remaining faces, because a
                        // union cannot be undone.
                        m_vUVDomain = pFace.m_vUVDomain;
                        m_dTol = pFace.m_dTol;
                        int n;
                        for(n=1; n<m_pFaces.Size; ++n)
                        {
                            pFace = m_pFaces[n];
                            m_vUVDomain.Union(pFace.m_vUVDomain, ref m_vUVDomain);
                            m_dTol = Math.Max(m_dTol, pFace.m_dTol);
                        }
                    }
                    return;
                }
            }
            /* Didn't find it. */
            IwAssert.Message("Face not found in CFace owner");
            IwAssert.Fails();
            return;
        }

        /** Change the surface of a CFace. This should only be used when the underlying
        component faces have been transformed. */
        public override IwSurface Surface
        {
            /** Change the surface of a face and its component faces. */
            set
            {
                // Every member is given the same surface, keeping the invariant that AddFace
                // checks.
                m_pSurface = value;
                int i;
                for (i = 0; i < m_pFaces.Size; ++i)
                {
                    m_pFaces[i].Surface = value;
                }
            }
        }
        public override void Draw( )
        {
            int i;
            for( i=0; i<m_pFaces.Size; ++i)
            {
                IwFace f = m_pFaces[i];
                // The color is changed before each member is drawn, so each one is drawn in a
                // newly set color.
                Gfx.ChangeCurrentColor( );
                f.Draw();
            }
        }
    }
}
