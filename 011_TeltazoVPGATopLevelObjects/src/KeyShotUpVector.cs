/*
 * Up axis choice of X, Y or Z; X is the zero default.
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.keyshotupvector")]
public enum KeyShotUpVector {
   X,
   Y,
   Z
}
