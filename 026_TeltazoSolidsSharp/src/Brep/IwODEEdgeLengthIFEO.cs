/*
 * Supplies the integrand for an ODE integration along a curve parameter, so that integrating from
 * start to end yields arc length, plus surface and volume of a circular tube swept along the curve
 * with their first and second moments about a chosen origin. Each call fills one derivative
 * vector; rYValues is ignored.
 */
namespace Teltazo.SolidsSharp.Brep
{
  using System;
  using Teltazo.SolidsSharp.Curve;
  using Teltazo.SolidsSharp.Core;
  using Teltazo.SolidsSharp.Performance;
  
  public class IwODEEdgeLengthIFEO : IwODEIntegFuncEvalObj
  {
    public IwODEEdgeLengthIFEO(IwCurve crCurve,IwVector3d crOriginOfComputation,double dCrossSectionRadius)
    {
      _dCrossSectionRadius = dCrossSectionRadius;
      _vOrigin = crOriginOfComputation;
      _curve = crCurve;
    }

    /// <summary>
    /// Needs rDyDxValues to have at least 28 entries; slot 0 stays zero after the clearing loop.
    /// </summary>
    public override void Evaluate(double dT,IwTArray<double> rYValues,IwTArray<double> rDyDxValues)
    {
      int i;
      for (i = 0; i < rDyDxValues.Size; i++)
          rDyDxValues[i] = 0.0;

      IwVector3d[] vPos = new IwVector3d[2];
      // vPos[0] is used as the position and vPos[1] as the parametric derivative, whose length is
      // the speed.
      _curve.Evaluate(dT , 1, true , vPos);

      IwVector3d vTmp = vPos[0] - _vOrigin;
      IwVector3d vPoint = vTmp;

      rDyDxValues[1] = 0.0;
      if (vPos[1].Length() > 0.0)
        rDyDxValues[1] = (vPos[1].Length());

      // Tube surface per unit parameter is 2πr times speed; with r = 1 and speed 2 this gives 4π.
      double dElement = 2.0 * Math.PI * _dCrossSectionRadius * vPos[1].Length();
      rDyDxValues[2] = dElement;
      rDyDxValues[4] = vPoint.x * dElement;
      rDyDxValues[5] = vPoint.y * dElement;
      rDyDxValues[6] = vPoint.z * dElement;

      rDyDxValues[7] = vPoint.x * vPoint.x * dElement;
      rDyDxValues[8] = vPoint.y * vPoint.y * dElement;
      rDyDxValues[9] = vPoint.z * vPoint.z * dElement;

      rDyDxValues[10] = vPoint.y * vPoint.z * dElement;
      rDyDxValues[11] = vPoint.x * vPoint.z * dElement;
      rDyDxValues[12] = vPoint.x * vPoint.y * dElement;

      // Weights by squared distance to the x, y and z axes through the origin, giving axial
      // moments of inertia.
      rDyDxValues[13] = (vPoint.y * vPoint.y + vPoint.z * vPoint.z) * dElement;
      rDyDxValues[14] = (vPoint.x * vPoint.x + vPoint.z * vPoint.z) * dElement;
      rDyDxValues[15] = (vPoint.x * vPoint.x + vPoint.y * vPoint.y) * dElement;

      // Tube volume per unit parameter: πr² times speed, e.g. 2π for r = 1, speed 2.
      double dArea = Math.PI * _dCrossSectionRadius * _dCrossSectionRadius * vPos[1].Length();
      rDyDxValues[3] = dArea;
      rDyDxValues[16] = vPoint.x * dArea;
      rDyDxValues[17] = vPoint.y * dArea;
      rDyDxValues[18] = vPoint.z * dArea;

      rDyDxValues[19] = vPoint.x * vPoint.x * dArea;
      rDyDxValues[20] = vPoint.y * vPoint.y * dArea;
      rDyDxValues[21] = vPoint.z * vPoint.z * dArea;

      rDyDxValues[22] = vPoint.y * vPoint.z * dArea;
      rDyDxValues[23] = vPoint.x * vPoint.z * dArea;
      rDyDxValues[24] = vPoint.x * vPoint.y * dArea;

      rDyDxValues[25] = (vPoint.y * vPoint.y + vPoint.z * vPoint.z) * dArea;
      rDyDxValues[26] = (vPoint.x * vPoint.x + vPoint.z * vPoint.z) * dArea;
      rDyDxValues[27] = (vPoint.x * vPoint.x + vPoint.y * vPoint.y) * dArea;
    }

    private double _dCrossSectionRadius;
    private IwVector3d _vOrigin;
    
    private IwCurve _curve;
  }
}
