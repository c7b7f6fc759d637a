/*
 * Segment of a cell from StartValues to m_end, with the half spaces whose planes meet along it;
 * disposing it disposes them too.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SubCommands
{
  public class IwVoEdge : IwAObject
  {
    public IwVector3d StartValues;
    public IwVector3d m_end;
    public IwTArray<IwVoHalfSpace> m_halfSpaces = new IwTArray<IwVoHalfSpace>();      // Use to be IwTPointerList

    ////////////////////////////////////////////////////////////////////////////////
    // Destructors
    ////////////////////////////////////////////////////////////////////////////////
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Each slot is cleared after its half space is disposed, so later passes over the list
        // skip it.
        for (int i = 0; i < m_halfSpaces.Size; i++)
        {
          if (m_halfSpaces[i] != null)
          {
            m_halfSpaces[i].Dispose();
            m_halfSpaces[i] = null;
          }
        }
      }

      base.Dispose(disposing);
    }

  }
}
