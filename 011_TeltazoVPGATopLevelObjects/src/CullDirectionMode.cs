/*
 * Face culling choice: off, or by clockwise or counterclockwise winding.
 */
namespace Teltazo.VPGATopLevelObjects;


[PersistedEnum("psiw.vpgatoplevelobjects.culldirectionmode")]
public enum CullDirectionMode {
   None,
   Clockwise,
   Counterclockwise
}
