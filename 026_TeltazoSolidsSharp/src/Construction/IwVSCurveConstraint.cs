using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
  /// <summary>
  /// 	<para>
  /// 	This class defines an curve constraint at a single uv in an IwVertexSetConstructor.
  /// 	There are four types of curve constraint: 
  /// 	</para>
  /// 	<para> 
  /// 	SF_IW_CONSTRUCT_CURVE_POSITION only constrains the position (or the parameterization) of the curve.
  /// 	SF_IW_CONSTRUCT_SURFACE_NORMAL constrains the surface normal component in addition to the position.
  /// 	SF_IW_CONSTRUCT_SURFACE_TANGENCY constrains the entire surface tangency vector
  ///   field in addition to the position.  Note that the surface normal is a slice
  ///   of the surface tangency normal vector.
  /// 	SF_IW_CONSTRUCT_SURFACE_TANGENCY_AND_CURVATURE constrains the surface tangency
  /// 	and the normal curvature in addition to the position. This last option is mainly for
  /// 	create blend surfaces.
  /// 	</para>
  /// </summary>
  public class IwVSCurveConstraint
  {
    public IwCurveConstraintType constraintType;
    public Teltazo.SolidsSharp.Curve.IwCurve uvCurve;
    public Teltazo.SolidsSharp.Curve.IwCurve positionCurve;
    
    public IwSurface vectorField;
    // for vectorField, store a uv curve
    public Teltazo.SolidsSharp.Curve.IwCurve vectorFieldUVCurve;
    // for vectorField, also store which iso-curve corresponds to the curve it came from.
    public IwSrfParamType vectorFieldIsoParameter;
    public Teltazo.SolidsSharp.Core.IwContinuityType vectorFieldContinuity;
    // if this is true, the topology is closed, and hence we store the height curve.
    // if this is false, then we compute the normal to the curve, and the vectorFieldUVCurve is
    // not a normal field, but a tangent field.
    public bool vectorFieldIsNormalSection;
    
    public double positionWeight;
    public double vectorFieldWeight;
    public double positionAccuracy;
    public double vectorFieldAccuracy;

    public IwBlendSection blendSection;
    private Core.IwExtent1d vectorFieldInterval;

    public IwVSCurveConstraint(IwBlendSection blendSectionArg, Teltazo.SolidsSharp.Curve.IwCurve uvCurveArg,
        double positionCurveWeightArg, Teltazo.SolidsSharp.Core.IwContinuityType continuity, double vectorFieldWeightArg)
    {
      this.blendSection = blendSectionArg;
      constraintType = IwCurveConstraintType.CurvePosition;
      // Continuity bits are OR-ed onto CurvePosition, so position is always constrained; any other
      // continuity leaves a position-only constraint.
      if (continuity == Teltazo.SolidsSharp.Core.IwContinuityType.MathContinuity1)
      {
        constraintType |= IwCurveConstraintType.SurfaceTangencyField;
      }
      else if (continuity == Teltazo.SolidsSharp.Core.IwContinuityType.MathContinuity1And2)
      {
        constraintType |= IwCurveConstraintType.SurfaceTangencyAndCurvatureField;
      }
      this.uvCurve = uvCurveArg;
      // blendSection must be non-null: the surface, uv curve and 3D curve are all taken from it.
      this.vectorField = blendSection.Surface;
      this.positionWeight = positionCurveWeightArg;
      this.vectorFieldWeight = vectorFieldWeightArg;
      this.vectorFieldUVCurve = blendSection.GetUVAsCurve();
      this.positionCurve = blendSection.Curve3D;
      // This overload takes the interval from the uv curve, while the others take it from the
      // position curve.
      VectorFieldInterval = uvCurveArg.NaturalInterval;
    }


    /// <summary>
    /// Constraint that just constraints the position of the curve.
    /// </summary>
    public IwVSCurveConstraint(Teltazo.SolidsSharp.Curve.IwCurve uvCurveArg,
          Teltazo.SolidsSharp.Curve.IwCurve positionCurveArg, double weight)
    {
      // No vector field is set, so vectorField stays null and the weight for it stays zero.
      constraintType = IwCurveConstraintType.CurvePosition;
      this.uvCurve = uvCurveArg;
      this.positionCurve = positionCurveArg;
      positionWeight = weight;
      VectorFieldInterval = positionCurveArg.NaturalInterval;
    }
    public IwVSCurveConstraint(Teltazo.SolidsSharp.Curve.IwCurve uvCurveArg,
          Teltazo.SolidsSharp.Curve.IwCurve positionCurveArg, double positionCurveWeight,
          IwSurface vectorFieldArg, Teltazo.SolidsSharp.Curve.IwCurve vectorFieldUVCurveArg,
          IwSrfParamType vectorFieldIsoParam,
          Teltazo.SolidsSharp.Core.IwContinuityType vectorFieldContinuityType,
          bool vectorFieldIsNormalSectionArg,
          double vectorFieldWeightArg)
    {
      // A null field drops the normal bit, so callers can pass null to get a position-only
      // constraint with the same overload.
      if(vectorFieldArg != null)
      {
        constraintType = IwCurveConstraintType.CurvePosition | IwCurveConstraintType.SurfaceNormal;
      }
      else
      {
        constraintType = IwCurveConstraintType.CurvePosition;
      }

      this.uvCurve = uvCurveArg;
      this.positionCurve = positionCurveArg;
      this.positionWeight = positionCurveWeight;
      this.vectorField = vectorFieldArg;
      this.vectorFieldWeight = vectorFieldWeightArg;
      this.vectorFieldIsNormalSection = vectorFieldIsNormalSectionArg;
      this.vectorFieldUVCurve = vectorFieldUVCurveArg;
      this.vectorFieldIsoParameter = vectorFieldIsoParam;
      this.vectorFieldContinuity = vectorFieldContinuityType;
      // positionCurve must be non-null here, since its natural interval is read even when no
      // vector field is given.
      VectorFieldInterval = positionCurve.NaturalInterval;
    }
    public IwVSCurveConstraint(
        Teltazo.SolidsSharp.Curve.IwCurve uvCurveArg,
        Teltazo.SolidsSharp.Curve.IwCurve positionCurveArg,
        double positionCurveWeight,
        IwSurface normalVectorField,
        double normalWeight)
    {
      // Same rule as the longer overload: the normal bit is set only when a field surface is
      // supplied.
      if (normalVectorField != null)
      {
        constraintType = IwCurveConstraintType.CurvePosition | IwCurveConstraintType.SurfaceNormal;
      }
      else
      {
        constraintType = IwCurveConstraintType.CurvePosition;
      }
      this.uvCurve = uvCurveArg;
      this.positionCurve = positionCurveArg;
      this.positionWeight = positionCurveWeight;
      this.vectorField = normalVectorField;
      this.vectorFieldWeight = normalWeight;
      // This overload always treats the field as a normal section and leaves vectorFieldUVCurve
      // null.
      this.vectorFieldIsNormalSection = true;
      VectorFieldInterval = positionCurve.NaturalInterval;
    }


    public Core.IwExtent1d VectorFieldInterval
    {
      get { return vectorFieldInterval; }
      set { vectorFieldInterval = value; }
    }
  }
}
