/*
 * Persisted enum choosing which positive or negative world axis points up.
 */
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.worldupaxis")]
public enum WorldUpAxis
{
    X,
    Y,
    Z,
    NegativeX,
    NegativeY,
    NegativeZ
}
