/*
 * Persisted enumeration of twelve members with implicit values 0 to 11 in declaration order, so
 * inserting or reordering members shifts every later value.
 */
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Enumeration of 12 different corners
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.boxcorner")]
enum BoxCorner
{
    XPlusYPlusZ,
    XPlusYMinusZ,
    XMinusYPlusZ,
    XMinusYMinusZ,
    XPlusYZPlus,
    XPlusYZMinus,
    XMinusYZPlus,
    XMinusYZMinus,
    XYPlusZPlus,
    XYPlusZMinus,
    XYMinusZPlus,
    XYMinusZMinus
};
