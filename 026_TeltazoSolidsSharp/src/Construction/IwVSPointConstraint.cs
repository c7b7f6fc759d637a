/*
 * Stores one constraint at a single uv point: a 3D vector, its weight and a constraint type.
 * Neither constructor sets constraintAccuracy, so it stays 0.0 until a caller assigns it.
 */
namespace Teltazo.SolidsSharp.Construction
{
  /// <summary>
  /// This class defines the point construction data at a single uv in
  /// an IwVertexSetConstructor.
  /// </summary>
  public class IwVSPointConstraint
  {
    public IwPointConstraintType constraintType;
    public Core.IwVector2d pointUV;

    public Core.IwVector3d constraint;
    public double constraintWeight;
    public double constraintAccuracy;

    public IwVSPointConstraint(Core.IwVector2d uvPoint, Core.IwVector3d point3D, double pointWeight)
    {
      // The three-argument form always treats the given vector as a 3D position.
      constraintType = IwPointConstraintType.PositionIn3D;
      pointUV = uvPoint;
      constraint = point3D;
      constraintWeight = pointWeight;
    }
    public IwVSPointConstraint(Core.IwVector2d uvPoint, IwPointConstraintType constraintTypeArg,
          Core.IwVector3d constraintArg, double constraintWeightArg)
    {
      // Here the caller chooses the type, so other constraint kinds can be built.
      constraintType = constraintTypeArg;
      pointUV = uvPoint;
      constraint = constraintArg;
      constraintWeight = constraintWeightArg;
    }
  }
}
