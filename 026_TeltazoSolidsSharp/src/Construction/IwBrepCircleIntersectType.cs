/*
 * Internal result kinds telling which left and right intersection points exist, if any.
 */
namespace Teltazo.SolidsSharp.Construction;

[PersistedEnum("psiw.solidsharp.construction.iwbrepcircleintersecttype")]
enum IwBrepCircleIntersectType
{
    OnlyLeftPoint,
    OnlyRightPoint,
    LeftRightPoints,
    NoPoint
}
