namespace Teltazo.VPGATopLevelObjects;

using System;

/// <summary>
/// Values are positional, GlobalContext through Unknown as 0 to 12. Unknown is last rather than 0,
/// so a default value means GlobalContext.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.customizationuicontexttype")]
[Serializable]
public enum CustomizationUIContextType {
   GlobalContext,
   ObjectSelectionContext,
   // Used to determine whether an object is selected or not
   ObjectIsSelectedOrHoveredContext,
   SubDEditing,
   SubDREEditing,
   BrepEditing,
   MeshEditing,
   SketchEditing,
   SubdOfRefMeshEditing,
   MeshFaceGroupEditing,
   LockedMeshEditing,
   SketchWithSectionEditing,
   Unknown,
}
