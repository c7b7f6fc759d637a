/*
 * Bounding plane of a cell, with the objects on its inside and outside and the edges lying in it;
 * disposing it disposes those edges.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SubCommands
{
  // VoVertex are sometimes called edges
  public class IwVoHalfSpace : IwAObject
  {
    public IwVector3d m_planeNormal;
    public IwVector3d m_planeOrigin;
    public double m_dD;
    public object m_insideNode;
    public object m_outsideNode;
    public IwTArray<IwVoEdge> m_edges = new IwTArray<IwVoEdge>();       // Use to be IwTPointerList



    ////////////////////////////////////////////////////////////////////////////////
    // Destructors
    ////////////////////////////////////////////////////////////////////////////////
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        for (int i = 0; i < m_edges.Size; i++)
        {
          if (m_edges[i] != null)
          {
            IwVoEdge edge = m_edges[i];
            // The slot is cleared before the edge is disposed, so if that Dispose reaches back
            // here the entry is already null and is skipped.
            m_edges[i] = null;
            edge.Dispose();
          }
        }
      }

      base.Dispose(disposing);
    }

  }
}
