namespace Teltazo.VPGATopLevelObjects;

using System;

/// <summary>
/// Defines the different types of UI settings support in the Ribbon.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.ribbonitemdisplaymode")]
[Serializable]
public enum RibbonItemDisplayMode {
   /// <summary>
   /// LargeWithText is 0, so a default ribbon item is large with text.
   /// </summary>
   LargeWithText,
   LargeWithoutText,
   MediumWithText,
   SmallWithoutText,
}
