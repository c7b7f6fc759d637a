/*
 * Gives scene objects a durable identity path and performs structural assembly edits on a
 * document's object tree. AssemblyObjectPath records the UniqueGUID chain from the owning
 * PlatformContext down to a node, prints and parses it as slash-separated 32-digit Guids, and
 * resolves it by matching child identities one level at a time. AssemblyEditing.Execute reduces a
 * selection to its outermost assembly or part branches, validates the destination and the
 * operation, then runs the edit inside context.AssemblyEdits.Execute with a diagnostics
 * observation around it. Moves switch flattened transform layouts back to hierarchical first and
 * then restore each geometric object's world transform. Copies reuse definitions already held in
 * AssemblyDefinitions and clone any other definition once.
 */
using ACadSharp;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Durable path for the rare place where identity alone is not enough.</summary>
[Serializable]
public sealed class AssemblyObjectPath:IEquatable<AssemblyObjectPath> {
    /// <summary>
    /// Document identity comes first and the target object comes last; the array is never exposed
    /// directly, only through a read-only wrapper.
    /// </summary>
    readonly Guid[] steps;
    /// <summary>Ordered document-to-object identities.</summary>
    public IReadOnlyList<Guid> Steps => Array.AsReadOnly(steps);
    private AssemblyObjectPath(Guid[] steps) { this.steps=steps; }
    public static AssemblyObjectPath FromNode(GraphNode node) {
        ArgumentNullException.ThrowIfNull(node);
        // The seen set makes a corrupt parent loop throw instead of walking forever.
        var values=new List<Guid>(); var seen=new HashSet<GraphNode>();
        for(var n=node; n is not null; n=n.Parent) {
            if(!seen.Add(n)) throw new InvalidDataException("Assembly path cycle.");
            values.Add(n.UniqueGUID);
            // Ids are gathered child-first while walking up, so reversing puts the document at
            // index 0, which is the order Resolve expects.
            if(n is PlatformContext) { values.Reverse(); return new(values.ToArray()); }
        }
        // Reached when the parent chain ends without passing through a PlatformContext.
        throw new InvalidOperationException("The object is not owned by a document.");
    }
    public GraphNode? Resolve(PlatformContext? context) {
        // A path built in another document fails here because its first step must equal this
        // context's own id.
        if(context is null||steps.Length==0||context.UniqueGUID!=steps[0]) return null;
        GraphNode node=context;
        foreach(var id in steps.Skip(1)) {
            // At each level the first child with the next id is taken; a missing child yields null
            // despite the null-forgiving operator, and the next line catches it.
            node=node.GetChildren().FirstOrDefault(n=>n.UniqueGUID==id)!;
            if(node is null||node.IsDisposed) return null;
        }
        return node;
    }
    /// <summary>Parses an exact Guid path.</summary>
    public static AssemblyObjectPath Parse(string value) {
        // Each segment must be exactly 32 hex digits with no dashes ("N" format); any bad or
        // all-zero segment becomes Guid.Empty so the next check rejects the whole path.
        var steps=(value?.Split('/')??Array.Empty<string>()).Select(s=>Guid.TryParseExact(s,"N",out var id)&&id!=Guid.Empty?id:Guid.Empty).ToArray();
        // At least two steps are required, the document plus one object, so a path to the document
        // alone does not parse.
        if(steps.Length<2||steps.Any(s=>s==Guid.Empty)) throw new FormatException("Invalid assembly object path.");
        return new(steps);
    }
    /// <summary>
    /// Equality is ordered and element-wise, so two paths with the same ids in a different order
    /// differ.
    /// </summary>
    public bool Equals(AssemblyObjectPath? other) => other!=null&&steps.SequenceEqual(other.steps);
    public override bool Equals(object? other)=>other is AssemblyObjectPath p&&Equals(p);
    /// <summary>
    /// The hash is built in step order, which keeps it consistent with the ordered Equals.
    /// </summary>
    public override int GetHashCode(){var h=new HashCode();foreach(var s in steps)h.Add(s);return h.ToHashCode();}
    /// <summary>
    /// Produces the same slash-separated "N" format that Parse reads back.
    /// </summary>
    public override string ToString()=>string.Join('/',steps.Select(id=>id.ToString("N")));
}

/// <summary>Durable object-tree operations. Geometry, identity, definitions, and scene order commit together.</summary>
public static class AssemblyEditing {
    /// <summary>Selects minimal outer branches so ancestors and descendants are never double-counted.</summary>
    public static GraphNode[] Branches(IEnumerable<GraphNode> selected, PlatformContext context) {
        var result=new HashSet<GraphNode>();
        // Each selected node climbs to its nearest assembly or part container, itself included, so
        // selecting a sub-object acts on its owning part; disposed nodes and nodes outside the
        // scene container are dropped.
        foreach(var raw in selected) { GraphNode? n=raw; while(n is not null and not VPGAAssemblyObject and not PartHistoryContainer) n=n.Parent; if(n is not null&&!n.IsDisposed&&InScene(n,context)) result.Add(n); }
        // Keeps only nodes with no selected ancestor: selecting assembly A and part P inside A
        // yields just A.
        return result.Where(node=>!Ancestors(node).Any(result.Contains)).ToArray();
    }
    static IEnumerable<GraphNode> Ancestors(GraphNode node) {
        var visited=new HashSet<GraphNode>();
        // Yields parents lazily from nearest to root and throws on a repeated parent, so a cyclic
        // hierarchy cannot loop forever.
        for(var parent=node.Parent;parent is not null;parent=parent.Parent) { if(!visited.Add(parent)) throw new InvalidDataException("Assembly hierarchy cycle."); yield return parent; }
    }
    /// <summary>
    /// The check is strict, so GraphicObjContainer itself is not counted as in the scene.
    /// </summary>
    static bool InScene(GraphNode node,PlatformContext context)=>Ancestors(node).Contains(context.GraphicObjContainer);
    /// <summary>
    /// The node itself is included when it is geometric, followed by every geometric descendant.
    /// </summary>
    static AbsGeometricObject[] Geometry(GraphNode node)=>(node is AbsGeometricObject g?[g]:Array.Empty<AbsGeometricObject>()).Concat(node.GetChildrenRecursive<AbsGeometricObject>()).ToArray();
    static void Embed(GraphNode node) {
        var root=AssemblyTransforms.RootAssembly(node);
        // Structural edits assume hierarchical transforms, so a root stored flattened to leaves is
        // converted before its tree changes.
        if(root is not null&&root.TransformLayout==AssemblyTransformLayout.FlattenedToLeaves) root.ConvertTransformLayout(AssemblyTransformLayout.Hierarchical);
    }
    static void Move(GraphNode node, GraphNode parent, int? index=null) {
        // Moving a node under itself or under one of its descendants would create a cycle.
        if(ReferenceEquals(node,parent)||Ancestors(parent).Contains(node)) throw new InvalidOperationException("An assembly cannot be moved below itself.");
        Embed(node); Embed(parent);
        var world=Geometry(node).ToDictionary(g=>g,g=>g.AuthoredWorldTransformMatrix);
        node.Parent?.RemoveChild(node);
        if(index is null) parent.AddChild(node); else parent.InsertChild(node,index.Value);
        foreach(var item in world) item.Key.SetWorldTransformMatrix(item.Value);
    }

    public static VPGAAssemblyObject? Execute(PlatformContext context,AssemblyEditOperation operation,IEnumerable<GraphNode> selected,GraphNode? destination=null,string name="Assembly") {
        var branches=Branches(selected,context);
        destination??=context.GraphicObjContainer;
        // The destination is either the scene container or an assembly inside this document's
        // scene.
        if(!ReferenceEquals(destination,context.GraphicObjContainer)&&(destination is not VPGAAssemblyObject||!InScene(destination,context))) throw new InvalidOperationException("Choose an assembly in this document as the destination.");
        if(operation!=AssemblyEditOperation.Create&&branches.Length==0) throw new InvalidOperationException("Select an assembly or part first.");
        // Blocks moving, grouping or copying a branch into itself or into one of its descendants.
        if(operation is (AssemblyEditOperation.Reparent or AssemblyEditOperation.Create or AssemblyEditOperation.CopyInstance)&&branches.Any(n=>ReferenceEquals(n,destination)||Ancestors(destination).Contains(n))) throw new InvalidOperationException("The destination is inside the selection.");
        // ParentDeleteConfirmed is not in this list, so it may also remove part containers.
        if(operation is (AssemblyEditOperation.Dissolve or AssemblyEditOperation.Delete or AssemblyEditOperation.HierarchicalTransforms or AssemblyEditOperation.FlattenTransforms or AssemblyEditOperation.CopyInstance)&&branches.Any(n=>n is not VPGAAssemblyObject)) throw new InvalidOperationException("Select assembly rows for this operation.");
        // Dissolving is refused while any animation object track lists a selected assembly's id.
        if(operation==AssemblyEditOperation.Dissolve&&context.AnimationContainer.Animations.SelectMany(a=>a.ObjectTracks).Any(t=>branches.Any(b=>t.ObjectIds.Contains(b.UniqueGUID)))) throw new InvalidOperationException("Remove the assembly's animation track membership before dissolving it.");
        VPGAAssemblyObject? created=null;
        // The observation is completed only after the edit succeeds and is disposed either way.
        var observation=Diagnostics.DiagnosticObjectOperations.Begin(context,operation.ToString(),branches,destination,name);
        try {
            context.AssemblyEdits.Execute(() => {
                switch(operation) {
                case AssemblyEditOperation.Create:
                    // Checked inside the edit callback, so a blank name throws after Begin and
                    // leaves the observation uncompleted.
                    if(string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Enter an assembly name.");
                    Embed(destination);
                    // The new assembly gets a fresh definition id and hierarchical layout, and the
                    // selected branches are then moved into it.
                    created=new(destination){Name=name.Trim(),DefinitionId=Guid.NewGuid(),DefinitionName=name.Trim(),StoredTransformLayout=AssemblyTransformLayout.Hierarchical};
                    foreach(var n in branches) Move(n,created);
                    break;
                case AssemblyEditOperation.Reparent:
                    foreach(var n in branches) Move(n,destination);
                    break;
                case AssemblyEditOperation.Dissolve:
                    foreach(var parent in branches.Cast<VPGAAssemblyObject>()) {
                        // The slot records the dissolved assembly's position so its children can
                        // take its place in the owner's order.
                        Embed(parent); var owner=parent.Parent;int slot=owner.GetChildren().ToList().IndexOf(parent);
                        // Incrementing the slot keeps child order: with owner [X,A,Y] and A
                        // holding [p,q], p goes in at 1 and q at 2, giving [X,p,q,A,Y]; only child
                        // assemblies and parts are moved out.
                        foreach(var child in parent.GetChildren().Where(n=>n is VPGAAssemblyObject or PartHistoryContainer).ToArray()) Move(child,owner,slot++);
                        // Removing the emptied assembly leaves [X,p,q,Y]; any children of other
                        // kinds are removed with it.
                        owner.RemoveChild(parent);
                    }
                    break;
                case AssemblyEditOperation.Delete:
                case AssemblyEditOperation.ParentDeleteConfirmed:
                    foreach(var n in branches) n.Parent!.RemoveChild(n);
                    break;
                case AssemblyEditOperation.CopyInstance:
                    Embed(destination);
                    // Each source gets its own definition map, and only the last copy is returned.
                    foreach(var source in branches.Cast<VPGAAssemblyObject>()) created=Copy(source,destination,context,new());
                    break;
                case AssemblyEditOperation.HierarchicalTransforms:
                case AssemblyEditOperation.FlattenTransforms:
                    // Distinct makes several selected branches under one root convert that root
                    // once.
                    foreach(var root in branches.Select(AssemblyTransforms.RootAssembly).Distinct())
                        root.ConvertTransformLayout(operation==AssemblyEditOperation.FlattenTransforms?AssemblyTransformLayout.FlattenedToLeaves:AssemblyTransformLayout.Hierarchical);
                    break;
                }
            });
            observation?.Complete();
            return created;
        } finally { observation?.Dispose(); }
    }

    /// <summary>
    /// The definitions map is shared through the recursion, so a definition used by many instances
    /// in one source is cloned once.
    /// </summary>
    static VPGAAssemblyObject Copy(VPGAAssemblyObject source,GraphNode parent,PlatformContext context,Dictionary<AbsGeometricObject,AbsGeometricObject> definitions) {
        // Definition metadata is carried over as is; HierarchyRestoreTransform is copied into a
        // new array so the copy does not share the source's.
        var copy=new VPGAAssemblyObject(parent){Name=source.Name+" copy",DefinitionId=source.DefinitionId,DefinitionName=source.DefinitionName,InstanceName=source.InstanceName,SourcePlacement=source.SourcePlacement,SourceScale=source.SourceScale,SourceUnits=source.SourceUnits,SourceMirrored=source.SourceMirrored,RootUnitScale=source.RootUnitScale,IsDirectDefinition=source.IsDirectDefinition,StoredTransformLayout=AssemblyTransformLayout.Hierarchical,HierarchyRestoreTransform=source.HierarchyRestoreTransform?.ToArray()};
        copy.SetWorldTransformMatrix(source.AuthoredWorldTransformMatrix);copy.IsNodeVisible=source.IsNodeVisible;
        foreach(var child in source.GetChildren()) {
            if(child is VPGAAssemblyObject a) Copy(a,copy,context,definitions);
            else if(child is PartHistoryContainer h) {
                var part=new PartHistoryContainer(copy){Name=h.Name,IsNodeVisible=h.IsNodeVisible};
                foreach(var command in h.GetOrderedCommandsAboveRollback()) {
                    var geometry=command.GeometryObject;if(geometry is null) continue;
                    // A reference object points to its definition; any other geometry serves as
                    // its own definition.
                    var definition=geometry as VPGAReferenceObject is {} reference?reference.ObjectBeingReferenced:geometry;
                    if(definition is null||definition.IsDisposed) throw new InvalidOperationException("An instance has no geometry definition.");
                    // Definitions already under AssemblyDefinitions are shared, not cloned.
                    if(!Ancestors(definition).Contains(context.AssemblyDefinitions)) {
                        if(!definitions.TryGetValue(definition,out var copiedDefinition)) {
                            copiedDefinition=definition.Copy() ?? throw new InvalidOperationException("This object does not support copying.");
                            var old=copiedDefinition.Parent;
                            // When the clone's parent is a top-level command, that whole command
                            // moves under AssemblyDefinitions; otherwise the clone is wrapped in a
                            // new ReferenceContainerCmd there.
                            if(old is AbstractTopLevelCommand) {old.Parent?.RemoveChild(old);context.AssemblyDefinitions.AddChild(old);}else {old?.RemoveChild(copiedDefinition);new ReferenceContainerCmd(context.AssemblyDefinitions).AddChild(copiedDefinition);}
                            // The stored definition gets an identity local transform because each
                            // instance's placement comes from its own world transform.
                            copiedDefinition.LocalTransformMatrix=AssemblyTransforms.Identity;definitions.Add(definition,copiedDefinition);
                        }
                        definition=copiedDefinition;
                    }
                    // Each copied command becomes a reference to the definition inside its own
                    // ReferenceContainerCmd, keeping the command and geometry names.
                    var copiedCommand=new VPGAReferenceObject(new ReferenceContainerCmd(part){Name=command.Name},definition){Name=geometry.Name};
                    geometry.CopyAttributesTo(copiedCommand);copiedCommand.SetWorldTransformMatrix(geometry.AuthoredWorldTransformMatrix);
                }
                // The rollback node is removed and appended again after the copied commands have
                // been added.
                var rollback=part.RollbackNode;if(rollback is not null){part.RemoveChild(rollback);part.AppendRollbackMarker(rollback);}
            }
        }
        return copy;
    }
}
