/*
 * Walks an assembly instance tree, turns each assembly definition into occurrence nodes in the
 * scene graph, and creates each distinct brep once as a shared body definition, placing one
 * reference object for every time that brep is used. Traverse drives the walk: it picks a parent
 * node, builds the root occurrence, then recurses through BuildInstance and BuildDefinition, which
 * hand each brep to AddBody and, on first sight, to CreateBody. The walk shares brepMap,
 * definitionIds, the cycle-guard set and the caller's body and reference arrays. A traversal runs
 * only once; on failure Traverse removes what it added and restores the active part. An
 * async-local flag, set through a disposable scope, selects a legacy history mode that skips
 * construction planes and the own root container.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using System.IO;
using System.Linq;
using System.Threading;

namespace Teltazo.VPGATopLevelObjects
{
    public class AssemblyTraversal
    {
        readonly IwAssemblyInstance pHead;
        readonly DisplayParameters pTess;
        readonly bool mGammaCorrectMaterialColors;
        readonly double? mDefaultMaterialRoughnessFactor;
        /// <summary>
        /// The caller's arrays, captured by Traverse; CreateBody appends bodies to mEbos and
        /// AddBody appends references to mRefs.
        /// </summary>
        IwTArray<VPGABrepObject> mEbos;
        IwTArray<VPGAReferenceObject> mRefs;
        /// <summary>
        /// One Guid per distinct definition, so every occurrence of the same IwAssembly carries the
        /// same DefinitionId.
        /// </summary>
        readonly Dictionary<IwAssembly, Guid> definitionIds = [];
        /// <summary>
        /// Definitions on the current recursion path only; BuildDefinition adds on entry and
        /// removes in finally, so meeting one again means a cycle.
        /// </summary>
        readonly HashSet<IwAssembly> activeDefinitions = [];
        /// <summary>
        /// Body definition nodes moved under AssemblyDefinitions, kept so a failed Traverse can
        /// detach and dispose them.
        /// </summary>
        readonly List<GraphNode> createdDefinitions = [];
        /// <summary>
        /// Keyed by source brep, so a brep used by several occurrences gets one body and many
        /// references.
        /// </summary>
        public Dictionary<IwBrep, VPGABrepObject> brepMap;
        /// <summary>
        /// Counts references placed so far; CreateBody uses it to pick a fallback palette color.
        /// </summary>
        int brepCount;

        /// <summary>Gets a value indicating whether legacy import history mode is active.</summary>
        public static bool UsesLegacyImportHistory => legacyHistory.Value;

        /// <summary>Enables or disables legacy import history mode for the current async scope.</summary>
        internal static IDisposable ReplayHistory(bool legacy) => new HistoryScope(legacy);

        public VPGAAssemblyObject Root { get; private set; }

        /// <summary>
        /// Fallback palette of eight RGB triples with components in 0..1, indexed by brepCount % 8
        /// when a brep has no color.
        /// </summary>
        readonly IwVector3d[] colors = [new IwVector3d(0.7607843137254902,0.6784313725490196, 0.7764705882352941),
                                      new IwVector3d( 0.7254901960784313, 0.7686274509803922, 0.803921568627451),
                                      new IwVector3d( 0.3333333333333333, 0.37254901960784315, 0.403921568627451),
                                      new IwVector3d( 0.7764705882352941, 0.28627450980392155, 0.1411764705882353),
                                      new IwVector3d( 0.8941176470588236, 0.6784313725490196, 0.050980392156862744),
                                      new IwVector3d( 0.09411764705882353, 0.3333333333333333, 0.596078431372549),
                                      new IwVector3d( 0.5058823529411764, 0.7254901960784313, 0.8470588235294118),
                                      new IwVector3d( 0.5411764705882353, 0.5803921568627451, 0.611764705882353)];

        /// <summary>
        /// Set by Traverse so a second call throws instead of appending to the same state.
        /// </summary>
        private bool used = false;
        /// <summary>
        /// Saves the flag's previous value and restores it on Dispose, so nested scopes unwind in
        /// order; because the flag is AsyncLocal, the change is seen only in the current async
        /// flow.
        /// </summary>
        private sealed class HistoryScope : IDisposable
        {
            private readonly bool previous;
            internal HistoryScope(bool legacy)
            {
                previous = legacyHistory.Value;
                legacyHistory.Value = legacy;
            }
            public void Dispose() => legacyHistory.Value = previous;
        }
        /// <summary>
        /// Defaults to false, so legacy mode is off unless a ReplayHistory scope is active.
        /// </summary>
        private static readonly AsyncLocal<bool> legacyHistory = new();

        /// <summary>
        /// Constructs a traversal of an assembly instance, with display tessellation parameters
        /// </summary>
        /// <param name="head">Assembly instance to traverse</param>
        /// <param name="tess">Display tessellation parameters</param>
        public AssemblyTraversal(IwAssemblyInstance head, DisplayParameters tess) : this(head, tess, false, default) { }

        /// <summary>Constructs a traversal with visual options.</summary>
        public AssemblyTraversal(IwAssemblyInstance head, DisplayParameters tess, bool gammaCorrectMaterialColors) : this(head, tess, gammaCorrectMaterialColors, default) { }
        /// <summary>
        /// A null head throws at once; tess is stored unchecked and passed to AddBrep later.
        /// </summary>
        public AssemblyTraversal(IwAssemblyInstance head, DisplayParameters tess, bool gammaCorrectMaterialColors, double? defaultMaterialRoughnessFactor)
        {
            pHead = head ?? throw new ArgumentNullException(nameof(head));
            pTess = tess;
            mGammaCorrectMaterialColors = gammaCorrectMaterialColors;
            mDefaultMaterialRoughnessFactor = defaultMaterialRoughnessFactor;
            this.brepMap = [];
        }

        /// <summary>
        /// Computes a transform matrix from an axis placement and scale
        /// </summary>
        /// <param name="placement">Axis Placement</param>
        /// <param name="scale">Scaling Factor</param>
        /// <returns>Transform matrix</returns>
        public IwMatrix GetTransformFromPlacementAndScale(IwAxis2Placement placement, IwVector3d scale)
        {
            IwMatrix dest = new(4, 4);
            // The result is the scale matrix multiplied by the placement matrix, written into a
            // fresh 4x4; every local and root transform in this walk comes from this helper.
            IwMatrix.GetScaleMatrix(scale).Multiply(placement.GetIwMatrix(), dest);
            return dest;
        }
        /// <summary>
        /// Traverse the assembly
        /// </summary>
        /// <param name="ebos">Array of VPGABrepObjects</param>
        /// <param name="refs">Array of VPGAReferenceObjects</param>
        /// <param name="unitScale">The multiplier to be used for converting doc units (in or mm) to meters</param>
        /// <param name="keepAssemblyHierarchy">Whether to preserve or flatten the traversal</param>
        public void Traverse(ref IwTArray<VPGABrepObject> ebos, ref IwTArray<VPGAReferenceObject> refs, double unitScale = 1.0, bool keepAssemblyHierarchy = true)
        {
            // Checked before used is set, so a rejected scale leaves the traversal usable; NaN,
            // infinities, zero and negatives all fail here.
            if (double.IsNaN(unitScale) || double.IsInfinity(unitScale) || unitScale <= 0)
                throw new ArgumentOutOfRangeException(nameof(unitScale));
            if (used)
                throw new InvalidOperationException("This assembly traversal has already been used.");
            used = true;
            var context = Global.OpenContext;
            var originalActivePart = context.ActivePart;
            // A separate root container is used only when the hierarchy is kept and legacy history
            // is off.
            bool useOwnRootContainer = keepAssemblyHierarchy && !UsesLegacyImportHistory;
            mEbos = ebos;
            mRefs = refs;
            // Original sizes let the rollback trim only the entries this run appended, leaving the
            // caller's earlier items in place.
            int originalBodyCount = ebos.Size;
            int originalReferenceCount = refs.Size;
            var createdHistoryContainers = new List<PartHistoryContainer>();
            PartHistoryContainer ownedContainer = null;
            PartHistoryContainer selectedContainer = null;
            bool succeeded = false;
            try
            {
                GraphNode parent = context.GraphicObjContainer;
                if (useOwnRootContainer)
                {
                    // Reuses the current active part if there is one; otherwise creates a
                    // container under the graphic container and remembers it as owned so a failure
                    // can dispose it.
                    var container = originalActivePart ?? (ownedContainer = new(context.GraphicObjContainer));
                    parent = container;
                    PlatformContext.CreateInitialConstructionPlanes(parent);
                }
                Root = CreateOccurrence(pHead.GetAssembly(), pHead, parent);
                Root.RootUnitScale = unitScale;
                // Uniform unit-scale matrix used as the top parent transform, so every world
                // transform includes the unit conversion; for example 0.001 maps millimetres to
                // metres.
                var scaleMatrix = GetTransformFromPlacementAndScale(new(false), new(unitScale, unitScale, unitScale));
                BuildInstance(pHead, Root, scaleMatrix);
                var rootMatrix = GetTransformFromPlacementAndScale(Root.SourcePlacement, Root.SourceScale);
                // The root's restore transform combines the head's own placement and scale with
                // the unit scale, unlike child occurrences, whose restore transform holds only
                // their local placement.
                Root.HierarchyRestoreTransform = AssemblyTransforms.Pack(AssemblyTransforms.Multiply(rootMatrix, scaleMatrix));
                Root.ConvertTransformLayout(AssemblyTransformLayout.Hierarchical);
                // Collected after the build and before flattening, since flattening moves these
                // containers out of the root's subtree.
                PartHistoryContainer[] containers = Root.GetChildrenRecursive<PartHistoryContainer>().ToArray();
                if (!UsesLegacyImportHistory)
                    foreach (var container in containers)
                        PlatformContext.CreateInitialConstructionPlanes(container);
                // Flattening pushes transforms down to the leaves, moves every part container
                // under the graphic container and discards the root; moved containers are tracked
                // so a later failure can dispose them.
                if (!keepAssemblyHierarchy)
                {
                    Root.ConvertTransformLayout(AssemblyTransformLayout.FlattenedToLeaves);
                    foreach (var container in containers)
                    {
                        container.Parent.RemoveChild(container);
                        createdHistoryContainers.Add(container);
                        context.GraphicObjContainer.AddChild(container);
                    }
                    Root.Parent.RemoveChild(Root);
                    Root.Dispose();
                    Root = null;
                }
                // Reads the getter of every reference in mRefs, including any the caller passed
                // in, once the final layout is in place; the values are discarded.
                foreach (var reference in mRefs) _ = reference.WorldTransformMatrix;
                // The last part container becomes the active part when no own root container is
                // used.
                selectedContainer = containers.LastOrDefault();
                succeeded = true;
            }
            catch
            {
                // Rollback undoes in reverse: moved containers, the root subtree, appended array
                // entries, body definitions, the brep map, then the owned container; the exception
                // is then rethrown unchanged.
                foreach (var container in createdHistoryContainers)
                {
                    container.Parent?.RemoveChild(container);
                    container.Dispose();
                }
                if (Root is not null)
                {
                    Root.Parent?.RemoveChild(Root);
                    Root.Dispose();
                    Root = null;
                }
                // Trims from the end until the arrays are back to the sizes recorded before the
                // walk.
                while (ebos.Size > originalBodyCount)
                    ebos.RemoveAt(ebos.Size - 1);
                while (refs.Size > originalReferenceCount)
                    refs.RemoveAt(refs.Size - 1);
                foreach (var definition in createdDefinitions)
                {
                    definition.Parent?.RemoveChild(definition);
                    definition.Dispose();
                }
                brepMap.Clear();
                if (ownedContainer is not null)
                {
                    ownedContainer.Parent?.RemoveChild(ownedContainer);
                    ownedContainer.Dispose();
                }
                throw;
            }
            finally
            {
                // Success with an own root selects the original part or the owned container;
                // success without one selects the last part container, else the original; failure
                // always restores the original, since the owned container has been disposed by
                // then.
                context.ActivePart = succeeded
                    ? useOwnRootContainer ? originalActivePart ?? ownedContainer : selectedContainer ?? originalActivePart
                    : originalActivePart;
            }
        }
        private VPGAAssemblyObject CreateOccurrence(IwAssembly definition, IwAssemblyInstance instance, GraphNode parent)
        {
            // Raised for an instance whose GetAssembly returns null as well as for a null nested
            // definition.
            if (definition is null) throw new InvalidDataException("An assembly instance has no definition.");
            if (!definitionIds.TryGetValue(definition, out var definitionId)) definitionIds.Add(definition, definitionId = Guid.NewGuid());
            // Names come from attribute 9501 when present, otherwise GetName; the display name
            // falls back from instance name to definition name to "Assembly".
            string instanceName = NameFrom(instance, instance?.GetName());
            string definitionName = NameFrom(definition, definition.GetName());
            return new(parent)
            {
                Name = !string.IsNullOrWhiteSpace(instanceName) ? instanceName : !string.IsNullOrWhiteSpace(definitionName) ? definitionName : "Assembly",
                DefinitionId = definitionId,
                DefinitionName = definitionName,
                InstanceName = instanceName,
                IsDirectDefinition = instance is null,
                SourcePlacement = instance?.GetPlacement() ?? new(false),
                SourceScale = instance?.GetScale() ?? new(1.0, 1.0, 1.0),
                SourceUnits = definition.Units,
                SourceMirrored = instance?.GetMirrored() ?? false,
                HierarchyRestoreTransform = AssemblyTransforms.Pack(GetTransformFromPlacementAndScale(instance?.GetPlacement() ?? new(false), instance?.GetScale() ?? new(1.0, 1.0, 1.0)))
            };
        }
        /// <summary>
        /// Builds the name from the attribute's character elements and trims trailing NUL
        /// characters; a null source, a missing attribute or zero elements yields the fallback.
        /// </summary>
        private static string NameFrom(IwTopology source, string fallback) =>
            source?.FindAttribute(9501) is IwGenericAttribute attribute && attribute.NumberOfCharacterElements > 0
                ? new string(attribute.CharacterElementsAddress, 0, attribute.NumberOfCharacterElements).TrimEnd('\0')
                : fallback;
        private void BuildInstance(IwAssemblyInstance instance, VPGAAssemblyObject occurrence, IwMatrix parentTransform)
        {
            // Local placement and scale multiplied by the parent's transform, so transforms
            // accumulate down the tree; at the root the parent is the unit-scale matrix.
            var matrix = GetTransformFromPlacementAndScale(instance.GetPlacement(), instance.GetScale());
            var transform = new IwMatrix(4, 4);
            matrix.Multiply(parentTransform, transform);
            BuildDefinition(instance.GetAssembly(), occurrence, transform);
        }
        private void BuildDefinition(IwAssembly definition, VPGAAssemblyObject occurrence, IwMatrix worldTransform)
        {
            // HashSet.Add returns false for a definition already on the path; the same definition
            // used twice side by side is allowed because finally removes it after each visit.
            if (!activeDefinitions.Add(definition)) throw new InvalidDataException("Assembly hierarchy cycle at " + occurrence.Name + ".");
            try
            {
                var components = new IwTArray<IwTopology>();
                definition.GetComponents(components);
                PartHistoryContainer container = null;
                foreach (var component in components)
                {
                    if (component is IwBrep body)
                    {
                        // Created lazily on the first brep, so occurrences with only
                        // sub-assemblies get no part container; at most one is made per
                        // occurrence.
                        container ??= new(occurrence)
                        {
                            Name = occurrence.Name
                        };
                        // AddBody places its reference container under ActivePart, so this routes
                        // the reference into this occurrence's container.
                        Global.OpenContext.ActivePart = container;
                        AddBody(body, worldTransform, occurrence.Name, definition.Units);
                    }
                    else if (component is IwAssemblyInstance child)
                    {
                        var childOccurrence = CreateOccurrence(child.GetAssembly(), child, occurrence);
                        BuildInstance(child, childOccurrence, worldTransform);
                    }
                    else if (component is IwAssembly nested)
                    {
                        // A nested definition has no placement of its own, so it inherits the
                        // current world transform unchanged.
                        var nestedOccurrence = CreateOccurrence(nested, null, occurrence);
                        BuildDefinition(nested, nestedOccurrence, worldTransform);
                    }
                    else throw new InvalidDataException("Unsupported assembly component: " + component?.GetType().Name);
                }
                // Runs after all bodies are added, so the rollback marker is moved to the end of
                // the container's history.
                var marker = container?.RollbackNode;
                if (marker is not null)
                {
                    container.RemoveChild(marker);
                    container.AppendRollbackMarker(marker);
                }
            }
            finally
            {
                activeDefinitions.Remove(definition);
            }
        }
        /// <summary>
        /// Add a body to our collection
        /// </summary>
        /// <param name="brep">The brep to be added</param>
        /// <param name="worldTransform">World transform of the reference</param>
        private void AddBody(IwBrep brep, IwMatrix worldTransform, string name, IwUnits sourceUnits)
        {
            // shared is true when the brep is not yet in brepMap, meaning this is its first use
            // and a body must be created.
            bool shared = !brepMap.TryGetValue(brep, out var body);
            if (shared)
            {
                CreateBody(brep, worldTransform, name);
                body = brepMap[brep];
                body.SourceUnits = sourceUnits;
                // Captured before LocalTransformMatrix is reset to identity, while the body still
                // has the transform CreateBody gave it.
                body.CaptureTessellationReferenceTransform();
                var bodyDefinition = body.Parent;
                // The body's parent node is moved under AssemblyDefinitions, so the geometry is
                // held once and placed only through references.
                bodyDefinition.Parent.RemoveChild(bodyDefinition);
                Global.OpenContext.AssemblyDefinitions.AddChild(bodyDefinition);
                body.LocalTransformMatrix = AssemblyTransforms.Identity;
                createdDefinitions.Add(bodyDefinition);
            }
            // The first reference takes the body's name; later ones get a unique name from
            // GetUniqueName built on "Ref. " plus the trimmed definition or body name.
            string referenceName = shared ? body.Name : Global.OpenContext.GetUniqueName("Ref. " + ((body.Parent?.Name ?? body.Name).Trim()) + " ");
            var refObject = new VPGAReferenceObject(new ReferenceContainerCmd(Global.OpenContext.ActivePart) { Name = shared ? name : referenceName }, body)
            {
                Name = referenceName
            };
            refObject.SetWorldTransformMatrix(worldTransform);
            var pivotPlacement = new IwAxis2Placement(false);
            // Pivot at the centre of the local bounding box, the parameter triple 0.5, 0.5, 0.5.
            pivotPlacement.Translate(refObject.LocalBoundingBox.Evaluate(0.5, 0.5, 0.5));
            refObject.NodePivotPlacement = pivotPlacement;

            this.mRefs.Add(refObject);
            // Incremented per reference, not per distinct body, so the palette index depends on
            // every reference placed so far.
            brepCount++;
        }

        /// <summary>
        /// Adds a BREP to the dictionary for reuse
        /// </summary>
        /// <param name="brep">The BREP to be added</param>
        /// <param name="worldTransform">World transform</param>
        private void CreateBody(IwBrep brep, IwMatrix worldTransform, string name)
        {
            // Color lookup order: the brep's own attribute, then the first face carrying one; the
            // palette is used only when neither exists.
            var brepColor = brep.FindAttribute((int)IwAttributeType.RGBFrontColorAttribute) as IwVector3dAttribute;
            byte r = 255, g = 255, b = 255;
            if (brepColor != null)
            {
                var pColor = brepColor.GetValue();
                // Components in 0..1 scaled to bytes, with the cast truncating; for example 0.5
                // gives 127.
                r = (byte)(((float)pColor.x) * 255);
                g = (byte)(((float)pColor.y) * 255);
                b = (byte)(((float)pColor.z) * 255);
            }
            else
            {
                foreach (IwFace face in brep.GetFaces())
                {
                    brepColor = face.FindAttribute((int)IwAttributeType.RGBFrontColorAttribute) as IwVector3dAttribute;
                    if (brepColor != null)
                        break;
                }
            }
            if (brepColor == null)
            {
                // Picks the palette by brepCount, for example 10 references so far gives index 2,
                // and stores it on the brep so later lookups find it.
                var prototypeAttribute = new IwVector3dAttribute((int)IwAttributeType.RGBFrontColorAttribute, colors[this.brepCount % 8]);
                brep.AddAttribute(prototypeAttribute);
                r = (byte)(255 * prototypeAttribute.GetValue().x);
                g = (byte)(255 * prototypeAttribute.GetValue().y);
                b = (byte)(255 * prototypeAttribute.GetValue().z);
            }
            // The literal "Unknown Name" becomes an empty name.
            if (name == "Unknown Name")
                name = "";				//if that's the default, make it empty
            IwExtent3d boundingBox = new();
            brep.CalculateBoundingBox(ref boundingBox);
            // Tolerance scales with model size: a bounding box diagonal of 2.0 gives 2e-6.
            double tolerance = boundingBox.DiagonalVector.Length() * 0.000001;
            brep.SetTolerance(tolerance);
            var bodyColor = new IwColor(255, r, g, b);
            // The new body goes into both mEbos and brepMap; AddBody reads it back from the map
            // right after this returns.
            var newBody = Global.OpenContext.AddBrep(brep, pTess, worldTransform, name, bodyColor, mGammaCorrectMaterialColors, mDefaultMaterialRoughnessFactor);
            mEbos.Add(newBody);
            this.brepMap.Add(brep, newBody);
        }
    }
}
