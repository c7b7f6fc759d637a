/*
 * Names constraint kinds as implicitly numbered values, so each member's number is its position
 * from zero.
 */
namespace Teltazo.SketchingKernel
{
    public enum IwConstraintType
    {
        AngleConstraint,
        CirclesDistance,
        Diameter,
        Equal,
        EqualValue,
        HorizontalConstraint,
        VerticalConstraint,
        Length,
        LineCircleDistance,
        Parallel,
        Perpendicular,
        PointCircleDistance,
        PointLineDistance,
        PointOn,
        PointsCoincident,
        PointsDistance,
        Tangent,
        /// <summary>
        /// FixPoint and the later members come after Tangent, so inserting a member above them
        /// renumbers them.
        /// </summary>
        FixPoint,
        HorizontalOffset,
        VerticalOffset,
    }
}
