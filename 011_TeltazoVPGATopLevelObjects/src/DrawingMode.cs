/*
 * Shaded or wireframe drawing; Shaded is the zero default.
 */
namespace Teltazo.VPGATopLevelObjects;


[PersistedEnum("psiw.vpgatoplevelobjects.drawingmode")]
public enum DrawingMode {
   Shaded,
   Wireframe,
}
