/*
 * Standard named views, six axis-aligned views plus Iso; Top is zero.
 */
namespace Teltazo.VPGATopLevelObjects;


[PersistedEnum("psiw.vpgatoplevelobjects.predefinedviews")]
public enum PredefinedViews {
   Top,
   Bottom,
   Right,
   Left,
   Front,
   Back,
   Iso
}
