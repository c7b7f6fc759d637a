namespace Teltazo.VPGATopLevelObjects;
/// <summary>
/// The values are implicit, Create through ParentDeleteConfirmed as 0 to 7. New operations belong at
/// the end so existing numbers stay the same.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.assemblyeditoperation")]
public enum AssemblyEditOperation {
   /// <summary>
   /// Add a new child assembly, or reference or solid to the currently selected assembly.
   /// </summary>
   Create,
   /// <summary>
   /// Reparent a solid, reference geometry or child assembly to a different parent assembly
   /// </summary>
   Reparent,
   /// <summary>
   /// Dissolve one instance's parent assembly, and make the assembly's objects children of
   /// the instance's grandparent.
   /// </summary>
   Dissolve,
   /// <summary>
   /// Create a shared copy of the object in another instance.
   /// </summary>
   CopyInstance,
   /// <summary>
   /// Recursively delete all selected electually.
   /// </summary>
   Delete,
   /// <summary>
   /// Each moved item receive a new full-fledge transformation.
   /// </summary>
   HierarchicalTransforms,
   /// <summary>
   /// Each moved item receive a new leaf relative transformation.
   /// </summary>
   FlattenTransforms,
   /// <summary>
   /// Delete the selected part or assembly rows once the user has confirmed it; unlike Delete,
   /// part containers may be among them.
   /// </summary>
   ParentDeleteConfirmed
}
