namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Compact is 0 and is the default density.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.ribbonuserinterfacedensity")]
public enum RibbonUserInterfaceDensity {
   Compact,
   Normal,
   Spacious
}
