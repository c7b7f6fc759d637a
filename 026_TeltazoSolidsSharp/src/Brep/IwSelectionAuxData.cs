using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
  /// <summary>
  /// Stores optional auxillary data for IwSelection.
  /// A mask specifies which fields are set.
  /// </summary>
  public class IwSelectionAuxData
  {
    /// Used for mask (see IwSelection).
    public long m_lQualifier;

    /// User data.
    public long m_lUserLong1;

    /// <summary> User data </summary>
    public long m_lUserLong2;

    /// <summary> User data </summary>
    public double m_dUserDouble1;

    /// <summary> User data </summary>
    public double m_dUserDouble2;

    /// <summary> Closest point on accurate copy </summary>
    public IwVector3d m_vPoint;
  }
}
