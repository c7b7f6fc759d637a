/*
 * Four analytic surface kinds: plane, cylinder, cone and sphere.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.implicitanalytictype")]
public enum ImplicitAnalyticType
{
    Plane,
    Cylinder,
    Cone,
    Sphere
}
