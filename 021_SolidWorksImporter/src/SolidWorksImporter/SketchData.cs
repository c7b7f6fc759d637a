/*
 * Holds a brep paired with an offset vector, both assigned once by the constructor and publicly
 * exposed.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace SolidWorksImporter
{
  public class SketchData
  {
    public IwVector3d m_OffsetVector;
    public IwBrep m_brep;

    public SketchData(IwBrep brep, IwVector3d inOffsetVector)
    {
      m_brep = brep;
      m_OffsetVector = inOffsetVector;
    }
  }
}
