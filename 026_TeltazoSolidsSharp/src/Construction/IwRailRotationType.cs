/*
 * Rotation choice along a rail: follow the curve, none, or a given rotation axis.
 */
namespace Teltazo.SolidsSharp.Construction;

[PersistedEnum("psiw.solidsharp.construction.iwrailrotationtype")]
public enum IwRailRotationType
{
    WithCurve,
    NoRotation,
    UseRotationAxis
}
