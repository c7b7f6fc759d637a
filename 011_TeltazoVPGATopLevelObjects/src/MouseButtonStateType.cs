/*
 * Mouse button state: Pressed (0) or Released (1).
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.mousebuttonstatetype")]
public enum MouseButtonStateType {
   Pressed,
   Released,
}
