namespace Teltazo.VPGATopLevelObjects;

using System;

/// <summary>
/// MeshHit is 0 and is the default hit type.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.selectionhittype")]
[Serializable]
public enum SelectionHitType {
   MeshHit,
   BrepHit,
   WireframeHit
}
