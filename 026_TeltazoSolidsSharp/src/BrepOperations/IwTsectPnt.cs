using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
  public class IwTsectPnt : IwTListNode
  {
    /// <summary>
    /// Maximum amount of user double values to store in IwTsectpnt data structure.
    /// </summary>
    public static int IW_MAX_USER_DOUBLES = 4;

    /// <summary>
    /// Parameter value of this intersection point on the first curve
    /// </summary>
    public double m_dCurveParameter;

    /// <summary>
    /// Angle made by surface normals from both intersecting surfaces in the intersection plane
    /// normal to the intersecting curve.
    /// </summary>
    public double m_dTangentPlaneAngleRad;

    /// <summary>
    /// Distance between two curves at the intersection.
    /// </summary>
    public double m_dDeviation;

    /// <summary>
    /// Type of this intersection point
    /// </summary>
    public IwIntersectionPointType m_ePointType;

    /// <summary>
    /// 3D points on each curve at the intersection
    /// </summary>
    public IwVector3d[] m_v3DCurvePV = new IwVector3d[2];

    /// <summary>
    /// 2 Points within a face, associated with the first and second curve
    /// </summary>
    public IwVector2d[,] m_vUVCurvePV = new IwVector2d[2, 2];

    /// <summary>
    /// 3x3 surface neighborhoods at the intersection, for each curve
    /// </summary>
    public IwVector3d[][,] m_vSurfacePV = new IwVector3d[][,]
                                          {
                                            new IwVector3d[3, 3],
                                            new IwVector3d[3, 3]
                                          };

    /// <summary>
    /// User defined doubles.  Will be initialized to zero.
    /// </summary>
    public double[] m_adUserDoubles = new double[IW_MAX_USER_DOUBLES];

    /// <summary>
    /// User Pointer for each associated curve.  This is useful when this intersection
    /// data is later used to trim the associated curves and the program wants to save
    /// a pointer of some other data structure.  Only used for INP partial edge intersections.
    /// </summary>
    public Object[] m_apUserPointer = new object[2];

    /// <summary>
    /// Construct a blank IwTsectPnt of intersection type UNDEFINED.
    /// </summary>
    public IwTsectPnt()
    {
      // New arrays already hold null and zero, so these resets only make the blank state explicit.
      m_apUserPointer[0] = m_apUserPointer[1] = null;

      for (int i = 0; i < IW_MAX_USER_DOUBLES; i++)
        m_adUserDoubles[i] = 0.0;

      for (int i = 0; i < 2; i++)
      {
        m_v3DCurvePV[i].x = m_v3DCurvePV[i].y = m_v3DCurvePV[i].z = 0.0;
        for (int j = 0; j < 2; j++)
          m_vUVCurvePV[i, j].x = m_vUVCurvePV[i, j].y = 0.0;
        for (int j = 0; j < 3; j++)
        {
          for (int k = 0; k < 3; k++)
          {
            m_vSurfacePV[i][j, k].x = 0.0;
            m_vSurfacePV[i][j, k].y = 0.0;
            m_vSurfacePV[i][j, k].z = 0.0;
          }
        }
      }
    }

    /// <summary>
    /// Copy constructor.
    /// </summary>
    public IwTsectPnt(IwTsectPnt source)
    {
      // Only the references are copied, so both records share the same caller objects.
      m_apUserPointer[0] = source.m_apUserPointer[0];
      m_apUserPointer[1] = source.m_apUserPointer[1];

      // The field arrays are sized from IW_MAX_USER_DOUBLES when each instance is built, but this
      // loop reads its current value. Changing the value after instances exist can overrun the
      // source or target array.
      for (int i = 0; i < IW_MAX_USER_DOUBLES; i++)
        m_adUserDoubles[i] = source.m_adUserDoubles[i];

      // Index i selects the curve: slot 0 is the first curve and slot 1 is the second, in every
      // per-curve array.
      for (int i = 0; i < 2; i++)
      {
        m_v3DCurvePV[i] = source.m_v3DCurvePV[i];
        for (int j = 0; j < 2; j++)
          m_vUVCurvePV[i, j] = source.m_vUVCurvePV[i, j];
        for (int j = 0; j < 3; j++)
        {
          for (int k = 0; k < 3; k++)
          {
            // Each curve has its own 3x3 grid, so the grids are copied element by element rather
            // than by sharing the inner array.
            m_vSurfacePV[i][j, k] = source.m_vSurfacePV[i][j, k];
          }
        }
      }
      // The point type and the scalar fields are set last; they take no part in the array copies
      // above.
      m_ePointType = source.m_ePointType;
      m_dCurveParameter = source.m_dCurveParameter;
      m_dTangentPlaneAngleRad = source.m_dTangentPlaneAngleRad;
      m_dDeviation = source.m_dDeviation;
    }
  }
}
