/*
 * Printer presets: two generic choices first, then named machine presets, each numbered by its
 * position in the list.
 */
namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Different 3D Printer support in InterCAD.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.printerpresetstype")]
public enum PrinterPresetsType {
   /// <summary>
   /// UserDefined is zero and so the default, ahead of every named preset.
   /// </summary>
   UserDefined,
   SelectedObjects,
   Airwolf3D,
   Airwolf3DHDR,
   BEETHEFIRST,
   B9Creator30MicronV12,
   B9Creator50MicronV12,
   B9Creator70MicronV12,
   B9Creator50MicronV11,
   B9Creator75MicronV11,
   B9Creator100MicronV11,
   CubifyCubePro,
   CubifyCube,
   CubifyEKOCYCLE,
   CubifyCubeProDuo,
   CubifyCubeProTrio,
   CubifyProJet1200,
   CubeXDuo,
   Dremel3DIdeaBuilder,
   FlashForge3dPinterCreatorPro,
   FlashForgeDreamerDualExtrusion,
   Form1Plus,
   HICTOPPrusaI3,
   Kossel,
   LulzbotTaz4,
   MakerGearM2,
   MakerBotReplicatorMini,
   MakerBotReplicator2X,
   MakerBotReplicator,
   MakerBotReplicatorZ18,
   Mendel90,
   PrintrbotSimpleMetal,
   RostockMAX,
   ROBO3DR1Plus,
   Solidoodle3,
   Ultimaker2,
   UPmini,
   UPPlus2,
   Witbox,
   XYZprintingDaVinciV10,
   ZortraxM200,
   /// <summary>
   /// These two follow the first long run of presets, out of version order, because each value
   /// comes from its position.
   /// </summary>
   B9Creator75MicronV10,
   B9Creator50MicronV10,
   ZYZIXXBOTBITQUICKPLUS,
   FlashforgeCreatorDuoPlus,
   Adafruit_LRD3,
   /// <summary>
   /// This run repeats earlier micron and version pairs with the parts named in a different order;
   /// each copy still gets its own number.
   /// </summary>
   B9CreatorV12_30Micron,
   B9CreatorV12_50Micron,
   B9CreatorV12_70Micron,
   B9CreatorV11_50Micron,
   B9CreatorV11_75Micron,
   B9CreatorV11_100Micron,
}
