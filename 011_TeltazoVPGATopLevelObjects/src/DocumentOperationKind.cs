namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Identifies the document operation direction for persistence progress.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.documentoperationkind")]
public enum DocumentOperationKind {
   /// <summary>
   /// Save is 0, so a default-initialized kind reads as Save.
   /// </summary>
   Save,
   Load
}
