/*
 * Wraps a boundary-representation solid as a scene object that holds its tessellation,
 * curve-display and material settings and turns its faces, edges and vertices into display meshes:
 * shaded faces, edge lines, vertex points, cross hatch, silhouettes, control polygons and surface
 * normals. UpdateMeshes checks each validation flag and calls CreateMesh for every mesh kind that
 * is out of date. The static builders called from CreateMesh read this object's settings and
 * divide their tolerances by the world scale from RefreshTessellationWorldScale, and
 * SetAllMeshesAttributes then pushes selection, hover and edit state into the built caches. Face,
 * edge and vertex material ids are indices into the MaterialInstances children, with index 0 as
 * the default, and each assignment path compacts unused instances and forces a graphics rebuild.
 * Fence selection, ray picking, selection groups and command lookup all work on the brep topology
 * by unique id.
 */
using Avalonia.Media;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Teltazo.VPGATopLevelObjects
{
    [PersistedContract("psiw.vpgatoplevelobjects.vpgabrepobject", 3)]
    [Serializable]
    public partial class VPGABrepObject : AbsGeometricObject
    {
        /// <summary>
        /// Packed world transform taken by CaptureTessellationReferenceTransform. While it is set,
        /// TessellationReferenceSize measures the local box under this fixed transform instead of
        /// the live world box, so moving or scaling the object later does not change the size that
        /// chord heights are derived from. Null means nothing was captured.
        /// </summary>
        [PersistedField(1)]
        private IwTArray<double>? m_tessellationReferenceTransform;

        internal void CaptureTessellationReferenceTransform()
        {
            // Snapshots the current authored world matrix in packed form; calling it again
            // replaces the earlier snapshot.
            m_tessellationReferenceTransform = new IwTArray<double>(AssemblyTransforms.Pack(AuthoredWorldTransformMatrix));
        }
        /// <summary>
        /// Bounding-box diagonal that CreateMeshesOfBrep multiplies by ChordHeightPercent to get
        /// the face chord height before dividing by the world scale.
        /// </summary>
        public double TessellationReferenceSize
        {
            get
            {
                // With a captured transform, the local box is pushed through the unpacked snapshot
                // and its diagonal measured; without one, the current world-space box diagonal is
                // returned.
                if (m_tessellationReferenceTransform is not null)
                    return AssemblyTransforms.TransformBounds(LocalBoundingBox, AssemblyTransforms.Unpack(m_tessellationReferenceTransform.ToArray())).DiagonalVector.Length();
                return WorldSpaceBoundingBox.DiagonalVector.Length();
            }
        }

        /// <summary>
        /// Stored as the enum value plus one, so the default 0, which older files without this
        /// field also load as, means no units were recorded and the getter looks elsewhere.
        /// </summary>
        [PersistedField(27, "0", SinceVersion = 2)]
        private int m_sourceUnitCode;

        /// <summary>
        /// Resolution order: the stored code, then the owning assembly's units, then the first
        /// output reference whose parent assembly reports units, then the model units of the
        /// nearest PlatformContext ancestor, and finally millimeters.
        /// </summary>
        public IwUnits SourceUnits
        {
            get
            {
                // Undoes the plus-one encoding. Example: a stored code of 3 gives enum value 2,
                // while a stored 0 falls through to the lookups below.
                if (m_sourceUnitCode > 0)
                    return (IwUnits)(m_sourceUnitCode - 1);
                VPGAAssemblyObject? owningAssembly = AssemblyTransforms.ParentAssembly(this);
                if (owningAssembly is not null)
                    return owningAssembly.SourceUnits;
                // References without a parent assembly, or whose assembly gives null, are passed
                // over by the HasValue test, so the first reference that actually has units
                // decides.
                IwUnits? sceneSourceUnits = GetOutputs().OfType<VPGAReferenceObject>()
                    .Select(reference => AssemblyTransforms.ParentAssembly(reference)?.SourceUnits)
                    .FirstOrDefault(units => units.HasValue);
                return sceneSourceUnits ?? FindTessellationContext()?.ModelUnits ?? IwUnits.Millimeters;
            }
            // Adding one keeps every real enum value, including the one numbered 0, distinct from
            // the unset marker 0.
            internal set => m_sourceUnitCode = (int)value + 1;
        }

        /// <summary>
        /// Walks up the parent chain and returns the first PlatformContext found, or null at the
        /// top of the chain.
        /// </summary>
        private PlatformContext? FindTessellationContext()
        {
            for (GraphNode? current = Parent; current is not null; current = current.Parent)
                if (current is PlatformContext context)
                    return context;
            return null;
        }

        /// <summary>
        /// True when the node or any ancestor is a GraphicObjContainer; this is how the scale logic
        /// below tells a placed occurrence in the scene from an object kept outside it.
        /// </summary>
        private static bool IsSceneOccurrence(GraphNode? node)
        {
            while (node is not null)
            {
                if (node is GraphicObjContainer)
                    return true;
                node = node.Parent;
            }

            return false;
        }

        /// <summary>
        /// Scale that every tessellation tolerance is divided by: the largest length scale among
        /// this object, when it sits under the scene container, and each live reference to it that
        /// also sits in the scene. The largest is taken so the most enlarged occurrence gets enough
        /// detail.
        /// </summary>
        public double TessellationWorldScale
        {
            get
            {
                // Outside the scene container the object's own transform is not counted at first,
                // so only its placed references decide the scale.
                double scale = IsSceneOccurrence(this)
                    ? AssemblyTransforms.MaximumLengthScale(WorldTransformMatrix)
                    : 0;
                foreach (VPGAReferenceObject reference in GetOutputs().OfType<VPGAReferenceObject>())
                {
                    // Disposed references, references that now point at another object, and
                    // references outside the scene are skipped.
                    if (!reference.IsDisposed && ReferenceEquals(reference.ObjectBeingReferenced, this)
                        && IsSceneOccurrence(reference))
                    {
                        scale = Math.Max(scale, AssemblyTransforms.MaximumLengthScale(reference.WorldTransformMatrix));
                    }
                }
                // Example: an object outside the scene with no placed references still has 0 here,
                // so its own transform's scale is used after all.
                if (scale == 0)
                    scale = AssemblyTransforms.MaximumLengthScale(WorldTransformMatrix);

                // A zero or negative result becomes 1, so callers can divide by the returned
                // value.
                return scale > 0 ? scale : 1;
            }
        }

        /// <summary>
        /// Last scale seen by RefreshTessellationWorldScale. It is not saved, so it starts at 0 and
        /// the first refresh after construction or load always counts as a change.
        /// </summary>
        [NonSerialized]
        private double m_lastTessellationWorldScale;

        private double RefreshTessellationWorldScale()
        {
            double scale = TessellationWorldScale;
            // The change test is relative to the new scale: for scale 2 the threshold is 2e-12. A
            // real change stores the scale and invalidates every mesh kind whose tolerances are
            // divided by it, so the next update rebuilds them at the new density.
            if (Math.Abs(scale - m_lastTessellationWorldScale) > 1e-12 * scale)
            {
                m_lastTessellationWorldScale = scale;
                Invalidate(ValidationTypes.AllGraphics | ValidationTypes.MeshGraphics | ValidationTypes.CrosshatchGraphics | ValidationTypes.SilhouetteCurvesGraphics);
            }
            return scale;
        }

        /// <summary>
        /// Refreshing the scale first lets a scale change mark meshes invalid before the base
        /// update runs, so the rebuild in that same update uses the new scale.
        /// </summary>
        public override void UpdateGraphicCache()
        {
            RefreshTessellationWorldScale();
            base.UpdateGraphicCache();
        }

        /// <summary>
        /// Per-face tessellation and hatch caches shared by the shaded, hatch and polygon-preview
        /// builders; created on first use by BrepGraphicsCacheContainer and disposed in Dispose.
        /// </summary>
        [PersistedField(4)]
        private IwBrepGraphicsCacheContainer m_brepGraphicsCacheContainer = null;

        /// <summary>
        /// Faces that failed in the last CreateMeshesOfBrep run; that run replaces the whole list,
        /// and OnGraphicCacheUpdateFailed appends to it.
        /// </summary>
        [NonSerialized]
        private IReadOnlyList<BrepFaceTessellationFailure> m_tessellationFailures = Array.Empty<BrepFaceTessellationFailure>();

        /// <summary>
        /// Returns an empty list rather than null if the field is ever null.
        /// </summary>
        public IReadOnlyList<BrepFaceTessellationFailure> TessellationFailures => m_tessellationFailures ?? Array.Empty<BrepFaceTessellationFailure>();
        /// <summary>
        /// Used only to label the tessellation warning in CreateMeshesOfBrep; not saved.
        /// </summary>
        [field: NonSerialized]
        public int TessellationImportOrdinal { get; internal set; }

        /// <summary>
        /// Records a failure of the whole graphic-cache update as an entry with face number 0 and
        /// face id 0, after any per-face failures already listed. The list is copied first because
        /// the stored one is read-only.
        /// </summary>
        protected override void OnGraphicCacheUpdateFailed(Exception error)
        {
            // Copying into a fresh list keeps the earlier entries and leaves the previous
            // read-only list untouched.
            var failures = TessellationFailures.ToList();
            failures.Add(new BrepFaceTessellationFailure(0, 0,
                $"{nameof(UpdateGraphicCache)}: {error.GetBaseException().Message}"));
            m_tessellationFailures = failures.AsReadOnly();

        }
        /// <summary>
        /// Scale used by view-based tessellation; changing it only invalidates graphics while
        /// UsingViewBasedTessellation is on.
        /// </summary>
        [PersistedField(2)]
        private double m_viewBasedTessellationChordHeightToleranceScale = 0.1;

        /// <summary>
        /// Hook for subclasses to supply another tessellator; CreateMeshesOfBrep passes in the
        /// curve and surface drivers it built from this object's tolerances.
        /// </summary>
        protected virtual IwTess CreateBrepTessellator(IwCurveTessDriver curveDriver, IwSurfaceTessDriver surfaceDriver)
        {
            return new IwTess(curveDriver, surfaceDriver);
        }

        /// <summary>
        /// Kept as a bit in the node's second flag set rather than in a field. Its setter follows
        /// the pattern used by the settings below: return when unchanged, open a diagnostic
        /// mutation recording the new value, store it, notify, invalidate, then mark the mutation
        /// complete; the using statement disposes the mutation when the setter exits.
        /// </summary>
        public bool UsingViewBasedTessellation
        {
            get => TestFlag2(ListNodeBitFlags2.UsingViewBasedTessellation);
            set
            {
                bool currentValue = UsingViewBasedTessellation;
                // An unchanged value returns before the diagnostic mutation is opened, so no
                // record is made.
                if (value == currentValue) return;
                using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticSessionRecorder.Setting(this, nameof(UsingViewBasedTessellation), value ? 1 : 0);
                SetFlag2(ListNodeBitFlags2.UsingViewBasedTessellation, value);
                NotifyPropertyChanged(nameof(UsingViewBasedTessellation));
                Invalidate(ValidationTypes.AllGraphics);
                Invalidate(ValidationTypes.AllGraphics | ValidationTypes.MeshGraphics);
                diagnosticMutation?.Complete();
            }
        }

        /// <summary>
        /// Only rebuilds meshes when view-based tessellation is on; with the flag off the new value
        /// is stored and announced without a rebuild.
        /// </summary>
        public double ViewBasedTessellationChordHeightToleranceScale
        {
            get => m_viewBasedTessellationChordHeightToleranceScale;
            set
            {
                double currentValue = ViewBasedTessellationChordHeightToleranceScale;
                if (value == currentValue) return;
                using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticSessionRecorder.Setting(this, nameof(ViewBasedTessellationChordHeightToleranceScale), value);
                m_viewBasedTessellationChordHeightToleranceScale = value;
                NotifyPropertyChanged(nameof(ViewBasedTessellationChordHeightToleranceScale));
                // The check reads the flag after the new value is stored, so turning the flag on
                // later still picks up this value through that setter's own invalidation.
                if (UsingViewBasedTessellation)
                    Invalidate(ValidationTypes.AllGraphics | ValidationTypes.MeshGraphics);
                diagnosticMutation?.Complete();
            }
        }

        /// <summary>
        /// Micro-fillet size, default 1; changing it only invalidates graphics while
        /// CreateMicroFillets is on.
        /// </summary>
        [PersistedField(3)]
        private double m_microFilletSize = 1;

        /// <summary>
        /// Kept as a bit in the second flag set; the setter follows the same record, store, notify,
        /// invalidate sequence as UsingViewBasedTessellation.
        /// </summary>
        public bool CreateMicroFillets
        {
            get => TestFlag2(ListNodeBitFlags2.CreateMicroFillets);
            set
            {
                bool currentValue = CreateMicroFillets;
                if (value == currentValue) return;
                using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticSessionRecorder.Setting(this, nameof(CreateMicroFillets), value ? 1 : 0);
                SetFlag2(ListNodeBitFlags2.CreateMicroFillets, value);
                NotifyPropertyChanged(nameof(CreateMicroFillets));
                Invalidate(ValidationTypes.AllGraphics);
                Invalidate(ValidationTypes.AllGraphics | ValidationTypes.MeshGraphics);
                diagnosticMutation?.Complete();
            }
        }

        /// <summary>
        /// Stored and announced on every change, but meshes are rebuilt only when micro fillets are
        /// switched on.
        /// </summary>
        public double MicroFilletSize
        {
            get => m_microFilletSize;
            set
            {
                double currentValue = MicroFilletSize;
                if (value == currentValue) return;
                using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticSessionRecorder.Setting(this, nameof(MicroFilletSize), value);
                m_microFilletSize = value;
                NotifyPropertyChanged(nameof(MicroFilletSize));
                if (CreateMicroFillets)
                {
                    Invalidate(ValidationTypes.AllGraphics);
                    Invalidate(ValidationTypes.AllGraphics | ValidationTypes.MeshGraphics);
                }
                diagnosticMutation?.Complete();
            }
        }

        /// <summary>
        /// Null when the executive attached to this object is not a BrepExecutive; Brep and most
        /// members below dereference it without a null check, so they require a brep executive.
        /// </summary>
        public BrepExecutive? BrepExec => AbsExecutive as BrepExecutive;

        public override string GetTypeName() => "Brep";

        /// <summary>
        /// Splits the placement's scale off and passes it separately to the brep transform, with
        /// the placement's own scale set to one, then recomputes the local bounding box from the
        /// transformed brep and invalidates geometry and graphics.
        /// </summary>
        public override void TransformGeometry(IwAxis2Placement placement)
        {
            IwVector3d scale = placement.Scale;
            placement.Scale = new IwVector3d(1, 1, 1);
            Brep.Transform(placement, scale);
            IwExtent3d boundingBox = default;
            // The box starts from its default value and is filled from the transformed brep before
            // being stored.
            Brep.CalculateBoundingBox(ref boundingBox);
            LocalBoundingBox = boundingBox;
            Invalidate(ValidationTypes.Geometry);
            Invalidate(ValidationTypes.AllGraphics);
        }

        /// <summary>
        /// The box is stored on the executive, not on this object.
        /// </summary>
        public override IwExtent3d LocalBoundingBox
        {
            get => AbsExecutive.LocalBoundingBox;
            set
            {
                AbsExecutive.LocalBoundingBox = value;
                // Reassigning the same offset runs the ObjectOffset setter again, now with the new
                // box in place.
                ObjectOffsetType offset = ObjectOffset;
                ObjectOffset = offset;
            }
        }

        /// <summary>
        /// Created on first access, so callers never see null; after Dispose clears the field, the
        /// next access creates a new container.
        /// </summary>
        public IwBrepGraphicsCacheContainer BrepGraphicsCacheContainer
        {
            get
            {
                if (m_brepGraphicsCacheContainer == null)
                    m_brepGraphicsCacheContainer = new IwBrepGraphicsCacheContainer();
                return m_brepGraphicsCacheContainer;
            }
        }

        /// <summary>
        /// Rejects testNode as an input when it is this object, one of its children, one of its
        /// outputs, or anything those nodes reject in turn, so an accepted node never closes a
        /// dependency cycle through this object.
        /// </summary>
        public override bool CanAddAsInputDependancyCheck(GraphNode testNode)
        {
            if (ReferenceEquals(this, testNode))
                return false;

            foreach (GraphNode child in GetChildren())
            {
                if (ReferenceEquals(child, testNode))
                    return false;
                // Child top-level commands are compared directly but their own dependencies are
                // not searched.
                if (child is not AbstractTopLevelCommand && !child.CanAddAsInputDependancyCheck(testNode))
                    return false;
            }

            foreach (GraphNode output in GetOutputs())
            {
                if (ReferenceEquals(output, testNode))
                    return false;
                // Outputs are searched recursively, so a node anywhere downstream is rejected.
                if (!output.CanAddAsInputDependancyCheck(testNode))
                    return false;
            }

            return true;
        }

        public void OnBrepGraphicsCacheContainerUpdated()
        {
        }

        /// <summary>
        /// Chains to the owner constructor with no owner, then sets the colours and depth mode
        /// again.
        /// </summary>
        public VPGABrepObject() : this(null)
        {
            ObjectColor = Global.PlatformSettings.BrepDefaultColor;
            ObjectColorBackFaces = Global.PlatformSettings.BrepDefaultBackFaceColor;
            EdgeColor = Global.PlatformSettings.EdgeStandardColor;
            VertexColor = Global.PlatformSettings.VertexStandardColor;
            ZBufferEnabled = true;
            this.DepthMode = DepthMode.SomeDepthOffset;
        }
        /// <summary>
        /// Sets tessellation and curve-display defaults, names the object, records source units and
        /// attaches a new BrepExecutive holding an empty brep.
        /// </summary>
        public VPGABrepObject(GraphNode? owner) : base(owner)
        {
            SilhouettePointOrVector = new IwVector3d(0, 0, 1);

            ObjectColor = Global.PlatformSettings.BrepDefaultColor;
            ObjectColorBackFaces = Global.PlatformSettings.BrepDefaultBackFaceColor;
            EdgeColor = Global.PlatformSettings.EdgeStandardColor;
            VertexColor = Global.PlatformSettings.VertexStandardColor;
            ZBufferEnabled = true;
            this.DepthMode = DepthMode.SomeDepthOffset;
            // Defaults: 10-degree face angle tolerance, 0.3 percent chord height, and 0 for the
            // maximum edge length.
            m_angleToleranceDeg = 10.0;
            m_chordHeightPercent = 0.3;
            m_maxEdgeLengthAbsolute = 0;
            m_SurfaceDisplayType = SurfaceDisplayType.EdgesOnly;
            // Hatch-line counts and hatch distance feed the cross-hatch builder through
            // CreateMesh.
            m_UHatchLines = 5; // 5 lines in each U srf parametric direction
            m_VHatchLines = 5; // 5 lines in each V srf parametric direction
            m_hatchDistance = 5;  // 5 percent hatch distance relative to CreationSize
            // Curve tolerances feed the edge, silhouette and hatch builders, each divided by the
            // world scale there.
            m_curveAngleToleranceDeg = 5.0;
            m_curveChordHeightPercent = 0.1; // 0.1 percent of the size of the object
            // The real-brep and mesh-face-group subclasses keep whatever name they set themselves;
            // every other object gets a unique name built from the prefix "Brep ".
            if (this is not VPGARealBrepObject && this is not VPGAMeshFaceGroupObject)
                Name = Global.OpenContext.GetUniqueName("Brep ");
            ZBufferEnabled = true;
            this.DepthMode = DepthMode.SomeDepthOffset;
            // Skipped while GlobalCore reports a database operation; otherwise units come from the
            // owning assembly, then the open context's model units, then millimeters.
            if (!GlobalCore.InsideDBOperation)
            {
                VPGAAssemblyObject? owningAssembly = AssemblyTransforms.ParentAssembly(this);
                SourceUnits = owningAssembly?.SourceUnits ?? Global.OpenContext?.ModelUnits ?? IwUnits.Millimeters;
            }
            // The executive is not kept in a local afterwards; BrepExec and Brep reach it through
            // AbsExecutive, so its constructor is expected to attach it to this object.
            BrepExecutive be = new BrepExecutive(this, new IwBrep());
            // Object and executive both start fully valid, so nothing is rebuilt until a later
            // change invalidates a flag.
            Validate(ValidationTypes.All);
            be.Validate(ValidationTypes.All);
        }
        /// <summary>Copy constructor.</summary>
        public VPGABrepObject(VPGABrepObject source, CopyConstructorFlags flags) : base(source, flags)
        {
            ObjectColor = Global.PlatformSettings.BrepDefaultColor;
            ObjectColorBackFaces = Global.PlatformSettings.BrepDefaultBackFaceColor;
            EdgeColor = Global.PlatformSettings.EdgeStandardColor;
            VertexColor = Global.PlatformSettings.VertexStandardColor;
            ZBufferEnabled = true;
            this.DepthMode = DepthMode.SomeDepthOffset;
            // The new executive is given the source's brep object; CopyAttributesTo then brings
            // over tessellation, display and visibility settings from the source.
            new BrepExecutive(this, source.Brep);
            source.CopyAttributesTo(this);
        }
        /// <summary>
        /// Builds on the owner constructor, installs the given brep when one is passed, then
        /// applies stored dialog defaults when they exist.
        /// </summary>
        public VPGABrepObject(GraphNode? owner, IwBrep brep) : this(owner)
        {
            ObjectColor = Global.PlatformSettings.BrepDefaultColor;
            ObjectColorBackFaces = Global.PlatformSettings.BrepDefaultBackFaceColor;
            EdgeColor = Global.PlatformSettings.EdgeStandardColor;
            VertexColor = Global.PlatformSettings.VertexStandardColor;
            ZBufferEnabled = true;
            this.DepthMode = DepthMode.SomeDepthOffset;
            if (brep != null)
            {
                // New topology gets its ids before the brep is installed; the Brep setter then
                // rebuilds materials from the brep's colour attributes.
                brep.IDMappersAssignIDsToNewTopology();
                Brep = brep;
            }

            // Apply the stored default tessellation settings
            try
            {
                string key = "VPGABrepObject.AngleToleranceDeg";
                // The other defaults are read only when the angle default exists as a double. Each
                // later cast unboxes the stored object, so a missing key or a value of another
                // type throws, the empty catch swallows it, and settings already applied before
                // that key stay in place.
                if (GlobalCore.GetCommandDialogDefaultValue(key) is double p1Val)
                {
                    AngleToleranceDeg = (double)p1Val;

                    key = "VPGABrepObject.ChordHeightPercent";
                    ChordHeightPercent = (double)GlobalCore.GetCommandDialogDefaultValue(key)!;
                    key = "VPGABrepObject.MaxEdgeLengthAbsolute";
                    MaxEdgeLengthAbsolute = (double)GlobalCore.GetCommandDialogDefaultValue(key)!;

                    key = "VPGABrepObject.TessellationPerformance";
                    TessellationPerformance = (IwTessPerformanceType)GlobalCore.GetCommandDialogDefaultValue(key)!;
                    key = "VPGABrepObject.PolygonCreationType";
                    PolygonCreationType = (IwPolygonCreationType)GlobalCore.GetCommandDialogDefaultValue(key)!;
                    key = "VPGABrepObject.BrepDisplayType";
                    BrepDisplayType = (SurfaceDisplayType)GlobalCore.GetCommandDialogDefaultValue(key)!;
                    key = "VPGABrepObject.ViewBasedTessellationChordHeightToleranceScale";
                    ViewBasedTessellationChordHeightToleranceScale = (double)GlobalCore.GetCommandDialogDefaultValue(key)!;
                    key = "VPGABrepObject.MicroFilletSize";
                    MicroFilletSize = (double)GlobalCore.GetCommandDialogDefaultValue(key)!;
                }
            }
            catch { }
        }
        public VPGABrepObject(GraphNode? owner, IwBrep brep, string? name)
        : this(owner, brep)
        {
            ObjectColor = Global.PlatformSettings.BrepDefaultColor;
            ObjectColorBackFaces = Global.PlatformSettings.BrepDefaultBackFaceColor;
            EdgeColor = Global.PlatformSettings.EdgeStandardColor;
            VertexColor = Global.PlatformSettings.VertexStandardColor;
            ZBufferEnabled = true;
            this.DepthMode = DepthMode.SomeDepthOffset;
            SetupMaterials(1, null);
        }

        /// <summary>
        /// The destination must be a VPGABrepObject, since each cast is null-forgiven. Colours,
        /// tessellation, display and silhouette settings are copied, some through property setters
        /// that notify and invalidate on the destination, the rest straight into its fields.
        /// </summary>
        public override void MoveAttributesTo(AbsGeometricObject destination)
        {
            base.MoveAttributesTo(destination);
            (destination as VPGABrepObject)!.ObjectColor = ObjectColor;
            (destination as VPGABrepObject)!.ObjectColorBackFaces = ObjectColorBackFaces;
            (destination as VPGABrepObject)!.EdgeColor = EdgeColor;
            (destination as VPGABrepObject)!.VertexColor = VertexColor;
            (destination as VPGABrepObject)!.AngleToleranceDeg = AngleToleranceDeg;
            (destination as VPGABrepObject)!.ChordHeightPercent = ChordHeightPercent;
            (destination as VPGABrepObject)!.MaxEdgeLengthAbsolute = MaxEdgeLengthAbsolute;
            (destination as VPGABrepObject)!.m_SurfaceDisplayType = m_SurfaceDisplayType;
            (destination as VPGABrepObject)!.UHatchLines = UHatchLines;
            (destination as VPGABrepObject)!.VHatchLines = VHatchLines;
            (destination as VPGABrepObject)!.HatchDistance = HatchDistance;
            (destination as VPGABrepObject)!.CurveAngleToleranceDeg = CurveAngleToleranceDeg;
            (destination as VPGABrepObject)!.CurveChordHeightPercent = CurveChordHeightPercent;
            (destination as VPGABrepObject)!.BrepDisplayType = BrepDisplayType;
            (destination as VPGABrepObject)!.UsingViewBasedTessellation = UsingViewBasedTessellation;
            (destination as VPGABrepObject)!.ViewBasedTessellationChordHeightToleranceScale = ViewBasedTessellationChordHeightToleranceScale;
            (destination as VPGABrepObject)!.CreateMicroFillets = CreateMicroFillets;
            (destination as VPGABrepObject)!.MicroFilletSize = MicroFilletSize;
            (destination as VPGABrepObject)!.DrawBrepCurves = DrawBrepCurves;
            (destination as VPGABrepObject)!.SilhouetteIsPerspective = SilhouetteIsPerspective;
            (destination as VPGABrepObject)!.SilhouettePointOrVector = SilhouettePointOrVector;
            (destination as VPGABrepObject)!.DrawBrepSilhouetteCurves = DrawBrepSilhouetteCurves;
            (destination as VPGABrepObject)!.HatchDistance = HatchDistance;
            (destination as VPGABrepObject)!.m_displayNormals = m_displayNormals;
            (destination as VPGABrepObject)!.m_draftAngleDisplayInfo = m_draftAngleDisplayInfo;
            (destination as VPGABrepObject)!.m_normalsBetweenKnots = m_normalsBetweenKnots;
            (destination as VPGABrepObject)!.m_polygonCreationType = m_polygonCreationType;
            (destination as VPGABrepObject)!.m_smoothingPasses = m_smoothingPasses;
            (destination as VPGABrepObject)!.m_tessellationPerformance = m_tessellationPerformance;
        }
        /// <summary>
        /// Runs once: on explicit disposal the cache container is disposed and its field cleared,
        /// then the base class disposes whatever the flag says.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_brepGraphicsCacheContainer != null)
                    {
                        m_brepGraphicsCacheContainer.Dispose();
                        m_brepGraphicsCacheContainer = null;
                    }
                }
                base.Dispose(disposing);
            }
        }

        public override Type GetSubObjectCommandModeType() => typeof(VPGABrepSubObjectSelectionCmdMode);

        /// <summary>
        /// Fires a ray from a screen point through the brep in this node's own space and, on a hit,
        /// stores a SelectionHit carrying a placement at the hit face, edge or vertex. Returns
        /// false when the ray hits nothing; the finally block restores the current world transform
        /// on every exit, including exceptions.
        /// </summary>
        public virtual bool PickPrecisePoint(int screenX, int screenY)
        {
            try
            {
                // The ray is produced in node space, so the brep is tested without transforming
                // its geometry.
                Global.ActiveViewport.CreateNodeSpaceRay(
                    screenX, screenY, 
                    this, 
                    out IwVector3d nodeSpaceRayPoint, 
                    out IwVector3d nodeSpaceRayVector
                    );

                IwRegion pRegion = new IwRegion();

                IwPointClass pPointClass = new IwPointClass();
                nodeSpaceRayVector.Unitize();

                Brep.EditingEnabled = false;
                Brep.RayFire(nodeSpaceRayPoint, nodeSpaceRayVector, out pRegion, ref pPointClass);

                // An Unknown classification means the ray met no face, edge or vertex.
                if (pPointClass.PointClass == IwPointClassType.Unknown)
                {
                    return false;
                }
                SelectionHit ighHit = new SelectionHit();

                // Screen Space Data
                ighHit.rayStart = PointInWorldSpace(nodeSpaceRayPoint);
                ighHit.rayVector = VectorInWorldSpace(nodeSpaceRayVector);

                // For a face hit the placement sits on the surface point, with z along the surface
                // normal and x taken from the u derivative.
                if (pPointClass.ObjectUsed is IwFace pFace)
                {

                    var srf = pFace.Surface;

                    srf.Evaluate1stDerivatives(
                        pPointClass.SurfUVParameter, true, true,
                        out var point,
                        out var du,
                        out var dv
                    );

                    srf.EvaluateNormal(pPointClass.SurfUVParameter, true, true, out var normal);

                    // A face whose own shell bounds a finite region while the opposite faceuse's
                    // shell is the infinite region has its evaluated normal reversed before the
                    // frame is built.
                    if (!ReferenceEquals(pFace.UpwardFaceuse.Shell.Region, Brep.InfiniteRegion) &&
                        ReferenceEquals(pFace.UpwardFaceuse.OtherFaceuse.Shell.Region, Brep.InfiniteRegion))
                    {
                        normal = -normal;
                    }

                    // Builds orthonormal axes from the normal as z and the u derivative as the x
                    // hint.
                    normal.MakeUnitOrthoVectorsFromZ(
                        du,
                        out var x,
                        out var y,
                        out var z
                    );

                    IwAxis2Placement ax2p = new IwAxis2Placement(point, x, y);

                    ighHit.placement = ax2p;
                    ighHit.hitSubObject = pFace;
                }

                // Edge and vertex hits get a placement at the hit point with the fixed world x and
                // y axes; only the position varies.
                if (pPointClass.ObjectUsed is IwEdge pEdge)
                {
                    pEdge.Curve.Evaluate1st(
                        pPointClass.CrvParameter, true,
                        out var point, out var dt);

                    IwAxis2Placement ax2p = new IwAxis2Placement(
                        point,
                        IwVector3d.UnitX,
                        IwVector3d.UnitY);

                    ighHit.placement = ax2p;
                    ighHit.hitSubObject = pEdge;
                }

                if (pPointClass.ObjectUsed is IwVertex pVertex)
                {
                    IwAxis2Placement ax2p = new IwAxis2Placement(
                        pVertex.Point,
                        IwVector3d.UnitX,
                        IwVector3d.UnitY);

                    ighHit.placement = ax2p;
                    ighHit.hitSubObject = pVertex;
                }

                // Draws the brep and the hit placement through Gfx before the hit is stored.
                Gfx.Erase();
                Gfx.Black();
                Brep.Draw();
                Gfx.Red();
                Gfx.Cyan();

                ighHit.placement.Draw(10);
                Gfx.Show(false);
                // The deviation reported by the ray fire becomes the hit's screen distance,
                // multiplied by the ray vector length whenever that vector is not of unit length.
                ighHit.ScreenSpaceDistance = pPointClass.Deviation;

                double rayVectorLength = nodeSpaceRayVector.Length();
                if (Math.Abs(rayVectorLength - 1.0) > IwMath.tolerance)
                {
                    nodeSpaceRayVector.Unitize();
                    ighHit.ScreenSpaceDistance *= rayVectorLength;
                }

                // The hit is tagged with this node before being added to the global hit list.
                ighHit.hitNode = this;
                Global.AddSelectionHit(ighHit);

                return true;
            }
            finally
            {
                Global.ReSetCurrentWorldTransform();
            }
        }

        /// <summary>
        /// Visibility is the inverse of the NotVisible bit, so a cleared bit means visible.
        /// </summary>
        public override bool IsVisible
        {
            get
            {
                return !TestFlag(ListNodeBitFlags.NotVisibleBitFlag);
            }
            set
            {
                SetFlag(ListNodeBitFlags.NotVisibleBitFlag, !value);
            }
        }

        public override Uri GetURI() => new Uri("avares://PowerSurfacingStudio/Resources/S_Boolean_32.png");

        /// <summary>
        /// Builds a new brep from this one, keeps its existing unique ids so display mappings line
        /// up, adds it to the open context with a fixed set of display parameters, then copies this
        /// object's attributes onto the new object.
        /// </summary>
        public override AbsGeometricObject Copy()
        {
            // Copy Brep
            IwBrep aBrep = new IwBrep(Brep);

            // maintain same ids for display.
            aBrep.IDMappersGenerateUsingExistingUniqueIDs();

            // Copy The Scheme
            DisplayParameters disp = new DisplayParameters();
            disp.m_angleTolDeg = 5.0;
            disp.m_chordHeightPercent = 0.005;
            disp.m_curveChordHeight = 0.0;

            VPGABrepObject brep_object = Global.OpenContext.AddBrep(aBrep, disp);

            CopyAttributesTo(brep_object);

            return brep_object;
        }

        /// <summary>
        /// Copies settings straight into the destination's fields where possible, so most of these
        /// lines neither notify nor invalidate; the flag-backed settings further down go through
        /// setters that do.
        /// </summary>
        public void CopyAttributesTo(VPGABrepObject destination)
        {
            base.CopyAttributesTo(destination);
            // A new array is built from the captured transform rather than handing over the same
            // instance, and a missing capture stays null.
            destination.m_tessellationReferenceTransform = m_tessellationReferenceTransform is null
                ? null
                : new IwTArray<double>(m_tessellationReferenceTransform);
            // Reading SourceUnits resolves every fallback, so the destination stores an explicit
            // unit code even when this object had none recorded.
            destination.SourceUnits = SourceUnits;
            destination.m_angleToleranceDeg = m_angleToleranceDeg;
            destination.m_chordHeightPercent = m_chordHeightPercent;
            destination.m_maxEdgeLengthAbsolute = m_maxEdgeLengthAbsolute;
            destination.m_SurfaceDisplayType = m_SurfaceDisplayType;
            destination.m_UHatchLines = m_UHatchLines;
            destination.m_VHatchLines = m_VHatchLines;
            destination.m_hatchDistance = m_hatchDistance;
            destination.m_curveAngleToleranceDeg = m_curveAngleToleranceDeg;
            destination.m_curveChordHeightPercent = m_curveChordHeightPercent;
            // These four go through setters, which skip unchanged values and otherwise record a
            // diagnostic mutation and invalidate the destination's graphics.
            destination.UsingViewBasedTessellation = UsingViewBasedTessellation;
            destination.ViewBasedTessellationChordHeightToleranceScale = ViewBasedTessellationChordHeightToleranceScale;
            destination.CreateMicroFillets = CreateMicroFillets;
            destination.MicroFilletSize = MicroFilletSize;
            destination.HideEdges = HideEdges;
            destination.HideVertices = HideVertices;
            destination.HideFaces = HideFaces;
            destination.HideTriangles = HideTriangles;
        }

        /// <summary>
        /// Takes appearance from an occurrence and builds a fresh material container. Instances
        /// come from the occurrence's brep definition when it has any, otherwise from the
        /// occurrence itself, and slot 0 is taken from the occurrence whenever the occurrence has
        /// materials. Example: a definition with 3 and an occurrence with 1 give occurrence[0],
        /// definition[1], definition[2].
        /// </summary>
        public void CopyBooleanAppearanceFrom(AbsGeometricObject occurrence)
        {
            // Copying from null or from itself does nothing; an occurrence without a brep
            // definition also returns before any appearance is copied.
            if (occurrence is null || ReferenceEquals(occurrence, this))
                return;
            VPGABrepObject? sourceBrep = AssemblyTransforms.BrepDefinition(occurrence);
            if (sourceBrep is null)
                return;

            occurrence.CopyAppearanceTo(this);
            using IwTArray<IwMaterialInstance> sourceMaterials = sourceBrep.MaterialInstances?.GetChildren<IwMaterialInstance>()!;
            using IwTArray<IwMaterialInstance> occurrenceMaterials = occurrence.MaterialInstances?.GetChildren<IwMaterialInstance>()!;
            // An empty or missing definition list falls back to the occurrence's own list.
            IwTArray<IwMaterialInstance>? source = sourceMaterials?.Size > 0 ? sourceMaterials : occurrenceMaterials;
            // The container is built without an owner and assigned at the end, replacing this
            // object's current materials.
            IwMaterialInstanceContainer container = new IwMaterialInstanceContainer(null);
            if (source is not null)
                for (int index = 0; index < source.Size; ++index)
                {
                    IwMaterialInstance material = index == 0 && occurrenceMaterials?.Size > 0
                        ? occurrenceMaterials[0]
                        : source[index];
                    _ = new IwMaterialInstance(container, material);
                }
            MaterialInstances = container;
        }
        /// <summary>
        /// Rebuilds materials from colour attributes: current instances are disposed, a default
        /// instance is created at index 0 and coloured from the brep's front-colour attribute if it
        /// has one, and each face with its own colour attribute is pointed at an instance of that
        /// colour, found or newly appended.
        /// </summary>
        private void UpdateMaterialsFromBrepAttributes()
        {
            if (MaterialInstances is not null && MaterialInstances.Children is not null)
            {
                foreach (GraphNode node in MaterialInstances.Children)
                    node.Dispose();
            }
            var iRGBAttr = (IwVector3dAttribute?)Brep.FindAttribute((int)IwAttributeType.RGBFrontColorAttribute);
            // The following line reads MaterialInstances, so the container constructor given this
            // object as owner is expected to attach itself here.
            if (MaterialInstances == null) new IwMaterialInstanceContainer(this);
            var myNewMat = new IwMaterialInstance(MaterialInstances, Global.OpenContext.MaterialContainer, "Brep Default");
            if (iRGBAttr != null)
            {
                myNewMat.Name = "Brep Color";
                var color = iRGBAttr.GetValue();

                // Parent must be set at this point; its name seeds the generated material name.
                myNewMat.BaseMaterial = GetOrCreateAttributeMaterial(Parent!.Name, color);
            }

            IwTArray<IwFace> faces = Brep.GetFaces();
            DisplayMaterials = true;
            foreach (IwFace faceAG in faces)
            {
                // Faces without their own colour attribute stay on the default index 0.
                faceAG.MaterialID = 0; // set default to default, only override if desired
                var iRGBAttr2 =
                    faceAG.FindAttribute((int)IwAttributeType.RGBFrontColorAttribute) as IwVector3dAttribute;

                if (iRGBAttr2 != null)
                {
                    var color = iRGBAttr2.GetValue();
                    var attributes = MaterialInstances.GetChildren<IwMaterialInstance>();

                    int childCounter = 0;
                    bool posFound = false;
                    foreach (var materialInstance in attributes)
                    {
                        IwMaterial? material = materialInstance.BaseMaterial;
                        if (material != null && material.MaterialDef.DiffuseColor.HasValue)
                        {
                            // Colours closer than 1e-12 count as the same, so faces sharing an
                            // attribute colour share one instance.
                            if (material.MaterialDef.DiffuseColor.Value.DistanceBetween(color) < 1e-12)
                            {
                                faceAG.MaterialID = childCounter;
                                posFound = true;
                                break;
                            }
                        }

                        childCounter++;
                    }

                    if (!posFound)
                    {
                        // The new instance's index equals the child count before the add. Example:
                        // with 2 instances the face gets id 2 and the new instance lands at index
                        // 2.
                        faceAG.MaterialID = MaterialInstances.Children.Size;
                        var newMaterial = new IwMaterialInstance(MaterialInstances, Global.OpenContext.MaterialContainer, $"a{faceAG.MaterialID}");
                        newMaterial.BaseMaterial = GetOrCreateAttributeMaterial(Parent!.Name, color);
                        newMaterial.Name = newMaterial.BaseMaterial.Name;
                    }
                }
            }
        }

        /// <summary>
        /// Names the material after the given name with a "_Mat" suffix made unique, or a unique
        /// "UserMaterial" name when the name is null, and asks the context's material container for
        /// a material with that name and colour.
        /// </summary>
        private static IwMaterial GetOrCreateAttributeMaterial(string name, IwVector3d color)
        {
            StringBuilder sb = new StringBuilder();
            if (name != null)
            {
                sb.Append(Global.OpenContext.GetUniqueName($"{name}_Mat"));
            }
            else
            {
                sb.AppendFormat($"{Global.OpenContext.GetUniqueName($"UserMaterial")}");
            }
            IwMaterialTemplateContainer mtc = Global.OpenContext.MaterialTemlateContainer;
            return Global.OpenContext.MaterialContainer.GetOrCreateMaterial(mtc, sb.ToString(), color);
        }

        /// <summary>
        /// Returns the unique ids of the vertices, edges or faces the fence box selects, by
        /// currentSelectionType; any type other than Vertex or Edge is handled as faces. Vertex
        /// classifications are computed once and reused by the edge and face tests.
        /// firstObjectFound is always false and firstObjectTransform a default placement.
        /// </summary>
        public override IwTArray<int> FenceSelection(TopologyType currentSelectionType,
                                                     IwPseudoBox pseudoBox,
                                                     bool mustBeCompletelyInsideBox,
                                                     bool frontFacingOnly,
                                                     IwVector3d viewVector,
                                                     out bool firstObjectFound,
                                                     out IwAxis2Placement firstObjectTransform)
        {
            firstObjectFound = false;
            firstObjectTransform = new IwAxis2Placement(false);

            var selectBrep = BrepExec;
            IwTArray<int> selectedObjectIds = new IwTArray<int>();

            var sVertices = new IwTArray<IwVertex>();
            selectBrep.Brep.GetVertices(sVertices);

            // Vertices are selected by containment alone, using each vertex's own tolerance;
            // mustBeCompletelyInsideBox and frontFacingOnly play no part here.
            if (currentSelectionType == TopologyType.Vertex)
            {
                foreach (var v in sVertices)
                {
                    if (pseudoBox.ContainsPoint3d(v.Point, v.Tolerance) == true)
                    {
                        selectedObjectIds.Add(v.UniqueId);
                    }
                }
                return selectedObjectIds;
            }

            IwTArray<IwVector3d> pntArray = new IwTArray<IwVector3d>();
            Dictionary<IwVertex, IwPseudoBoxClassificationFlags> vertexClassificationMap =
                new Dictionary<IwVertex, IwPseudoBoxClassificationFlags>();

            // A classification of NoBits means the point lies inside the box; other bits mark the
            // sides it lies beyond, which the face test combines.
            foreach (var sVertex in sVertices)
            {
                vertexClassificationMap.Add(sVertex, pseudoBox.ClassifyPoint3d(sVertex.Point, sVertex.Tolerance));
            }

            if (currentSelectionType == TopologyType.Edge)
            {
                var sEdges = new IwTArray<IwEdge>();
                selectBrep.Brep.GetEdges(sEdges);

                foreach (var sEdge in sEdges)
                {
                    IwExtent3d bb = new IwExtent3d();
                    sEdge.Curve.CalculateBoundingBox(sEdge.Interval, ref bb);
                    bb.ComputeSphereBound(out var sphereOrigin, out var sphereRadius);
                    // Cheap rejection: an edge whose bounding sphere is farther from the box than
                    // the sphere's radius cannot touch the box and is skipped before tessellating.
                    if (pseudoBox.DistanceToPoint(sphereOrigin, out var vec) > sphereRadius)
                        continue;

                    // tessellate edge in model space
                    sEdge.Curve.Tessellate(sEdge.Interval, 0, IwMath.RadiansPerDegree * 15.0, 100, null, pntArray);

                    // Endpoint flags come from the map built above, so each edge's start and end
                    // vertex must be one of the brep's vertices.
                    var startPntFlags = vertexClassificationMap[sEdge.StartVertex];
                    var endPntFlags = vertexClassificationMap[sEdge.EndVertex];

                    bool objectSelected = false;
                    // Fully-inside mode: both endpoints must be inside before the tessellated
                    // points are checked, and a single point outside the box rejects the edge.
                    if (mustBeCompletelyInsideBox == true)
                    {
                        // lets try to do a quick selection here first
                        if (startPntFlags == IwPseudoBoxClassificationFlags.NoBits &&
                            endPntFlags == IwPseudoBoxClassificationFlags.NoBits)
                        {
                            objectSelected = true;

                            // quick selection passed, lets check every point on tessellated edge
                            foreach (var pnt in pntArray)
                            {
                                if (pseudoBox.ClassifyPoint3d(pnt, selectBrep.Brep.Tolerance) !=
                                    IwPseudoBoxClassificationFlags.NoBits)
                                {
                                    objectSelected = false;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Touching mode: one endpoint inside is enough; otherwise each consecutive
                        // pair of tessellated points is tested as a segment, so an edge that
                        // crosses the box with both ends outside is still selected.
                        if (startPntFlags ==
                            IwPseudoBoxClassificationFlags.NoBits ||
                            endPntFlags == IwPseudoBoxClassificationFlags.NoBits)
                        {
                            objectSelected = true;
                        }
                        else
                        {
                            for (int i = 1; i < pntArray.Size; ++i)
                            {
                                var pnt0 = pntArray[i - 1];
                                var pnt1 = pntArray[i];

                                if (pseudoBox.IntersectsSegment(pnt0, pnt1))
                                {
                                    objectSelected = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (objectSelected == true)
                    {
                        // add runtime edge id to array
                        selectedObjectIds.Add(sEdge.UniqueId);
                    }
                }
            }
            else
            {
                IwTArray<IwVertex> faceVertices =
                    new IwTArray<IwVertex>();

                IwTArray<IwEdge> faceEdges =
                    new IwTArray<IwEdge>();

                IwTArray<IwFace> sfaces = new IwTArray<IwFace>();
                selectBrep.Brep.GetFaces(sfaces);

                foreach (var sFace in sfaces)
                {
                    // init classification flags
                    IwPseudoBoxClassificationFlags classFlagsANDed = 0;

                    sFace.GetVertices(faceVertices);
                    if (mustBeCompletelyInsideBox == true)
                    {
                        foreach (var faceVertice in faceVertices)
                        {
                            // Despite the variable's name the flags are OR-combined here, so the
                            // result stays NoBits only when every vertex of the face is inside the
                            // box.
                            classFlagsANDed |= vertexClassificationMap[faceVertice];
                        }


                        // pick all faces that has all their vertices inside the box + if front facing is
                        // flagged we also check against the face normal in comparison to the view direction
                        if (classFlagsANDed == IwPseudoBoxClassificationFlags.NoBits)
                        {
                            // A face whose normal has a zero or negative dot product with
                            // viewVector is treated as back-facing and skipped.
                            if (frontFacingOnly == true)
                            {
                                // omit back faces
                                if (sFace.GetNormal().Dot(viewVector) <= 0)
                                {
                                    continue;
                                }
                            }
                            selectedObjectIds.Add(sFace.UniqueId);
                        }
                    }
                    else
                    {
                        // init classification flags with the first vertex classification
                        var firstVertexPseudoBoxFlags = vertexClassificationMap[faceVertices[0]];

                        // for loop through remaining vertices
                        bool allVerticesInside = false;
                        bool needEdgeFenceTest = false;
                        // Starts from the first vertex's flags; any later vertex inside the box
                        // selects the face at once. Otherwise the flags are AND-ed, and a bit that
                        // survives means every vertex lies beyond that same side of the box, so
                        // the face is rejected without an edge test.
                        for (int i = 1; i < faceVertices.Size; ++i)
                        {
                            var pseudoBoxFlags = vertexClassificationMap[faceVertices[i]];
                            if (pseudoBoxFlags == 0)
                            {
                                // one of the vertices is inside the box
                                allVerticesInside = true;
                                break;
                            }
                            // use bitwise operation to determine whether all face tri vertices are outside box from either side
                            firstVertexPseudoBoxFlags &= pseudoBoxFlags;
                        }

                        bool addFace = false;
                        if (allVerticesInside)
                        {
                            addFace = true;
                        }
                        else if (firstVertexPseudoBoxFlags == IwPseudoBoxClassificationFlags.NoBits)
                        {
                            // vertices are not all outside on the same side, need to do an edge test
                            needEdgeFenceTest = true;
                        }

                        // Vertices beyond different sides may still surround part of the box, so
                        // each face edge is tested as a straight segment between its end vertices,
                        // not along its curve.
                        if (needEdgeFenceTest == true)
                        {
                            sFace.GetEdges(faceEdges);
                            int size = faceEdges.Size;
                            for (int i = 0; i < size; ++i)
                            {
                                // edge classification

                                var iSliceEdgeP0 = faceEdges[i].StartVertex.Point;
                                var iSliceEdgeP1 = faceEdges[i].EndVertex.Point;

                                if (pseudoBox.IntersectsSegment(iSliceEdgeP0, iSliceEdgeP1))
                                {
                                    addFace = true;
                                    break;
                                }
                            }
                        }

                        if (addFace == true)
                        {
                            // if front facing is flagged we also check against the face normal
                            // in comparison to the view direction
                            if (frontFacingOnly == true)
                            {
                                // omit back faces
                                if (sFace.GetNormal().Dot(viewVector) <= 0)
                                {
                                    continue;
                                }
                            }
                            selectedObjectIds.Add(sFace.UniqueId);
                        }
                    }
                }
            }
            return selectedObjectIds;
        }

        /// <summary>
        /// Maps the shader display style to a built-in effect applied to every face before the base
        /// render. Default, VertexNormalLines and the OrenNayer occlusion style all use the
        /// OrenNayer effect; styles not listed leave face materials unchanged.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (ShaderDisplay == ShaderDisplayStyle.Default || ShaderDisplay == ShaderDisplayStyle.VertexNormalLines)
                this.SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
            if (ShaderDisplay == ShaderDisplayStyle.HDRI)
                this.SetAllFacesToMaterial(BuiltInVulkanEffects.HDRI);
            if (ShaderDisplay == ShaderDisplayStyle.Phong)
                this.SetAllFacesToMaterial(BuiltInVulkanEffects.Phong);
            if(ShaderDisplay == ShaderDisplayStyle.Normal)
                this.SetAllFacesToMaterial(BuiltInVulkanEffects.Normal);
            if(ShaderDisplay == ShaderDisplayStyle.Cavity)
                this.SetAllFacesToMaterial(BuiltInVulkanEffects.Cavity);
            if(ShaderDisplay == ShaderDisplayStyle.Occlusion)
                this.SetAllFacesToMaterial(BuiltInVulkanEffects.Occlusion);
            if(ShaderDisplay == ShaderDisplayStyle.OrenNayerOcclusionShader)
                this.SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
            if(ShaderDisplay == ShaderDisplayStyle.OrenNayerMaterials)
                this.SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayerMaterials);

            base.Render(viewport);
        }

        public void Draw(int lMode)
        {
            if (BrepExec.Brep != null)
                BrepExec.Brep!.Draw(lMode);
        }
        public override string ToString()
        {
            return $"VPGABrepObject: {UniqueGUID} {Name}";
        }

        /// <summary>
        /// Assigns the material to the selected faces or to every face. With no faces to assign,
        /// the selected-faces case returns false, while the all-faces case falls back to replacing
        /// the default material.
        /// </summary>
        public bool AssignMaterialToFaces(IwMaterial material, bool selectedFacesOnly)
        {
            if (material is null || Brep is null)
                return false;

            using IwTArray<IwFace>? faces = selectedFacesOnly ? BrepExec?.GetSelectedFaces() : Brep.GetFaces();
            if (faces is null || faces.Size == 0)
                return !selectedFacesOnly && AssignDefaultMaterial(material);

            using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticMaterialAssignment.Begin(this, material, "Face",
                faces.Where(face => face != null).Select(face => face.UniqueId));
            // Face assignment searches from index 0, so assigning the default's own base material
            // reuses slot 0 instead of adding an instance.
            int materialIndex = FindOrAddAssignedMaterial(material, false);
            foreach (IwFace face in faces)
            {
                if (face != null)
                    face.MaterialID = materialIndex;
            }
            // Compaction drops instances that no face, edge or vertex uses any more and renumbers
            // the rest; the refresh then rebuilds the shaded mesh against the new ids.
            CompactUnusedMaterialInstances();
            RefreshAssignedMaterialGraphics();
            diagnosticMutation?.Complete();
            return true;
        }

        /// <summary>
        /// Assigns the material to the given faces only (a material dropped on one face passes a
        /// one-element array); the other faces keep theirs. An empty or null array changes nothing.
        /// </summary>
        public bool AssignMaterialToFaces(IwMaterial material, IwTArray<IwFace>? faces)
        {
            if (material is null || Brep is null || faces is null || faces.Size == 0)
                return false;

            using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticMaterialAssignment.Begin(this, material, "Face",
                faces.Where(face => face != null).Select(face => face.UniqueId));
            int materialIndex = FindOrAddAssignedMaterial(material, false);
            bool assigned = false;
            foreach (IwFace face in faces)
            {
                if (face != null)
                {
                    face.MaterialID = materialIndex;
                    assigned = true;
                }
            }
            // Compaction and refresh run only when at least one non-null face was given; the
            // mutation is completed either way.
            if (assigned)
            {
                CompactUnusedMaterialInstances();
                RefreshAssignedMaterialGraphics();
            }
            diagnosticMutation?.Complete();
            return assigned;
        }

        /// <summary>
        /// Changes slot 0 in place rather than retargeting faces, so every face, edge or vertex
        /// still on index 0 takes the new material. An empty container gets the material as its
        /// first instance.
        /// </summary>
        public bool AssignDefaultMaterial(IwMaterial material)
        {
            if (material is null || Brep is null)
                return false;

            using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticMaterialAssignment.Begin(this, material, "Default", null);
            if (MaterialInstances is null)
                new IwMaterialInstanceContainer(this);

            using IwTArray<IwMaterialInstance> instances = MaterialInstances!.GetChildren<IwMaterialInstance>();
            if (instances.Size == 0)
            {
                _ = new IwMaterialInstance(MaterialInstances, material);
            }
            else
            {
                instances[0].BaseMaterial = material;
                // The instance name follows the material definition's name, or the material's own
                // name when the definition or its name is null.
                instances[0].Name = material.MaterialDef?.MaterialName ?? material.Name;
            }
            RefreshAssignedMaterialGraphics();
            diagnosticMutation?.Complete();
            return true;
        }

        /// <summary>
        /// Edge assignment uses the topology-override search, which never matches slot 0, so an
        /// edge's material stays separate from the face default even if the same material is the
        /// default.
        /// </summary>
        public bool AssignMaterialToEdges(IwMaterial material, IwTArray<IwEdge> edges)
        {
            if (material is null || Brep is null || edges is null || edges.Size == 0)
                return false;

            using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticMaterialAssignment.Begin(this, material, "Edge",
                edges.Where(edge => edge != null).Select(edge => edge.UniqueId));
            int materialIndex = FindOrAddAssignedMaterial(material, true);
            bool assigned = false;
            foreach (IwEdge edge in edges)
            {
                if (edge != null)
                {
                    edge.MaterialID = materialIndex;
                    assigned = true;
                }
            }
            // Every given edge was null: the mutation is completed and nothing is compacted or
            // rebuilt.
            if (!assigned)
            {
                diagnosticMutation?.Complete();
                return false;
            }
            CompactUnusedMaterialInstances();
            RefreshAssignedMaterialGraphics();
            diagnosticMutation?.Complete();
            return true;
        }

        /// <summary>
        /// Same flow as edge assignment, applied to vertex material ids and also using the
        /// topology-override search.
        /// </summary>
        public bool AssignMaterialToVertices(IwMaterial material, IwTArray<IwVertex> vertices)
        {
            if (material is null || Brep is null || vertices is null || vertices.Size == 0)
                return false;

            using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticMaterialAssignment.Begin(this, material, "Vertex",
                vertices.Where(vertex => vertex != null).Select(vertex => vertex.UniqueId));
            int materialIndex = FindOrAddAssignedMaterial(material, true);
            bool assigned = false;
            foreach (IwVertex vertex in vertices)
            {
                if (vertex != null)
                {
                    vertex.MaterialID = materialIndex;
                    assigned = true;
                }
            }
            if (!assigned)
            {
                diagnosticMutation?.Complete();
                return false;
            }
            CompactUnusedMaterialInstances();
            RefreshAssignedMaterialGraphics();
            diagnosticMutation?.Complete();
            return true;
        }

        /// <summary>
        /// Returns the index of the instance whose base material is this exact object, appending a
        /// new instance when none matches. With topologyOverride the search starts at 1, and an
        /// empty container first receives the material as slot 0. Example: an empty container with
        /// topologyOverride ends as [m, m] and the method returns 1.
        /// </summary>
        private int FindOrAddAssignedMaterial(IwMaterial material, bool topologyOverride = false)
        {
            if (MaterialInstances is null)
                new IwMaterialInstanceContainer(this);

            using IwTArray<IwMaterialInstance> instances = MaterialInstances!.GetChildren<IwMaterialInstance>();
            // topology overrides keep index 0 as the default material
            if (topologyOverride && instances.Size == 0)
                instances.Add(new IwMaterialInstance(MaterialInstances, material));

            // Matching is by reference, so two distinct material objects with identical settings
            // get separate instances.
            for (int index = topologyOverride ? 1 : 0; index < instances.Size; ++index)
            {
                if (ReferenceEquals(instances[index]?.BaseMaterial, material))
                    return index;
            }

            _ = new IwMaterialInstance(MaterialInstances, material);
            // The new instance is the last child, so its index is the child count minus one.
            return MaterialInstances.Children.Size - 1;
        }

        /// <summary>
        /// Keeps slot 0 and each instance that some face, edge or vertex points at, renumbers ids
        /// onto the survivors in their old order and removes the rest. Example: 4 instances with
        /// only ids 0 and 2 in use remap 2 to 1 and remove instances 3 and 1. Returns whether any
        /// id or instance changed; a missing or empty container returns false.
        /// </summary>
        public bool CompactUnusedMaterialInstances()
        {
            IwTArray<IwMaterialInstance>? instances = MaterialInstances?.GetChildren<IwMaterialInstance>();
            if (instances is null || instances.Size == 0)
                return false;

            int count = instances.Size;
            bool[] used = new bool[count];
            int[] remap = new int[count];
            for (int index = 0; index < remap.Length; ++index)
                remap[index] = -1;
            // Slot 0 is the default and is kept even when nothing uses it.
            used[0] = true;

            IwTArray<IwFace>? faces = Brep?.GetFaces();
            IwTArray<IwEdge>? edges = Brep?.GetEdges();
            IwTArray<IwVertex>? vertices = Brep?.GetVertices();

            if (faces is not null)
            {
                foreach (IwFace face in faces)
                {
                    // Ids outside 0 to count minus one mark nothing as used.
                    int materialId = face?.MaterialID ?? -1;
                    if (materialId >= 0 && materialId < count)
                        used[materialId] = true;
                }
            }
            if (edges is not null)
            {
                foreach (IwEdge edge in edges)
                {
                    int materialId = edge?.MaterialID ?? -1;
                    if (materialId >= 0 && materialId < count)
                        used[materialId] = true;
                }
            }
            if (vertices is not null)
            {
                foreach (IwVertex vertex in vertices)
                {
                    int materialId = vertex?.MaterialID ?? -1;
                    if (materialId >= 0 && materialId < count)
                        used[materialId] = true;
                }
            }

            // Survivors get consecutive new indices; unused entries keep -1.
            int nextIndex = 0;
            for (int index = 0; index < count; ++index)
            {
                if (used[index])
                    remap[index] = nextIndex++;
            }

            bool changed = false;
            if (faces is not null)
            {
                foreach (IwFace face in faces)
                {
                    if (face is null)
                        continue;
                    int materialId = face.MaterialID;
                    // An out-of-range id, or one whose instance is being dropped, falls back to 0,
                    // the default.
                    int newId = materialId >= 0 && materialId < count ? remap[materialId] : -1;
                    if (newId < 0)
                        newId = 0;
                    if (face.MaterialID != newId)
                    {
                        face.MaterialID = newId;
                        changed = true;
                    }
                }
            }
            if (edges is not null)
            {
                foreach (IwEdge edge in edges)
                {
                    if (edge is null)
                        continue;
                    int materialId = edge.MaterialID;
                    int newId = materialId >= 0 && materialId < count ? remap[materialId] : -1;
                    if (newId < 0)
                        newId = 0;
                    if (edge.MaterialID != newId)
                    {
                        edge.MaterialID = newId;
                        changed = true;
                    }
                }
            }
            if (vertices is not null)
            {
                foreach (IwVertex vertex in vertices)
                {
                    if (vertex is null)
                        continue;
                    int materialId = vertex.MaterialID;
                    int newId = materialId >= 0 && materialId < count ? remap[materialId] : -1;
                    if (newId < 0)
                        newId = 0;
                    if (vertex.MaterialID != newId)
                    {
                        vertex.MaterialID = newId;
                        changed = true;
                    }
                }
            }

            // Runs from the highest index down to 1, so slot 0 is never removed and earlier
            // entries of the local array still line up with the container's children.
            for (int index = count - 1; index > 0; --index)
            {
                if (used[index])
                    continue;
                IwMaterialInstance instance = instances[index];
                if (instance is not null)
                {
                    MaterialInstances!.RemoveChild(instance);
                    instance.Dispose();
                }
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Removes a non-default instance: ids pointing at it go to 0, higher ids shift down by
        /// one, then the instance is removed and disposed and the rest compacted. Returns false for
        /// null, for a container with at most one instance, for slot 0 and for an instance not in
        /// the container.
        /// </summary>
        public bool RemoveMaterialInstance(IwMaterialInstance materialInstance)
        {
            IwTArray<IwMaterialInstance>? instances = MaterialInstances?.GetChildren<IwMaterialInstance>();
            if (materialInstance is null || instances is null || instances.Size <= 1)
                return false;

            int removedIndex = -1;
            for (int index = 0; index < instances.Size; ++index)
            {
                if (ReferenceEquals(instances[index], materialInstance))
                {
                    removedIndex = index;
                    break;
                }
            }
            if (removedIndex <= 0)
                return false;

            // The count is taken before removal so the remap's range check uses the old numbering.
            int originalCount = instances.Size;
            IwTArray<IwFace>? faces = Brep?.GetFaces();
            IwTArray<IwEdge>? edges = Brep?.GetEdges();
            IwTArray<IwVertex>? vertices = Brep?.GetVertices();

            if (faces is not null)
            {
                foreach (IwFace face in faces)
                {
                    if (face != null)
                        face.MaterialID = RemapMaterialIdAfterRemoval(face.MaterialID, removedIndex, originalCount);
                }
            }
            if (edges is not null)
            {
                foreach (IwEdge edge in edges)
                {
                    if (edge != null)
                        edge.MaterialID = RemapMaterialIdAfterRemoval(edge.MaterialID, removedIndex, originalCount);
                }
            }
            if (vertices is not null)
            {
                foreach (IwVertex vertex in vertices)
                {
                    if (vertex != null)
                        vertex.MaterialID = RemapMaterialIdAfterRemoval(vertex.MaterialID, removedIndex, originalCount);
                }
            }

            MaterialInstances!.RemoveChild(materialInstance);
            materialInstance.Dispose();
            CompactUnusedMaterialInstances();
            RefreshAssignedMaterialGraphics();
            return true;
        }

        /// <summary>
        /// Example: removing index 2 of 5 maps 2 to 0, 3 to 2, 4 to 3 and 1 to itself, while -1 or
        /// 7 become 0.
        /// </summary>
        private static int RemapMaterialIdAfterRemoval(int currentMaterialId, int removedMaterialId, int originalCount)
        {
            if (currentMaterialId == removedMaterialId || currentMaterialId < 0 || currentMaterialId >= originalCount)
                return 0;
            if (currentMaterialId <= removedMaterialId)
                return currentMaterialId;
            return currentMaterialId - 1;
        }

        /// <summary>
        /// Turns material display on, invalidates shaded, shader and mesh graphics, and rebuilds at
        /// once rather than waiting for the next update.
        /// </summary>
        private void RefreshAssignedMaterialGraphics()
        {
            DisplayMaterials = true;
            Invalidate(ValidationTypes.AllGraphics);
            Invalidate(ValidationTypes.Shader);
            Invalidate(ValidationTypes.MeshGraphics);
            UpdateGraphicCache();
        }

        /// <summary>
        /// Adds one selection group per kind for which the executive returns a non-null array, each
        /// tagged with this object's GUID, refreshing command selection lists and invalidating
        /// everything after each added group.
        /// </summary>
        public override void AddCurrentSelectedToExternalSelection(ExternalSelectionsList externalSelection)
        {
            IwTArray<IwFace> selectedFaces = BrepExec.GetSelectedFaces();
            if (selectedFaces != null)
            {
                IwSelectionGroup faceGroup = new IwSelectionGroup(UniqueGUID);
                Brep.AddFacesToSelectionGroup(faceGroup, selectedFaces, null);
                externalSelection.SelectionGroups.Add(faceGroup);
                UpdateAllCommandSelectionLists();
                Invalidate(ValidationTypes.All);
            }

            IwTArray<IwEdge> selectedEdges = BrepExec.GetSelectedEdges();
            if (selectedEdges != null)
            {
                IwSelectionGroup edgeGroup = new IwSelectionGroup(UniqueGUID);
                Brep.AddEdgesToSelectionGroup(edgeGroup, selectedEdges, null);
                externalSelection.SelectionGroups.Add(edgeGroup);
                UpdateAllCommandSelectionLists();
                Invalidate(ValidationTypes.All);
            }

            IwTArray<IwVertex> selectedVertices = BrepExec.GetSelectedVertices();
            if (selectedVertices != null)
            {
                IwSelectionGroup vertexGroup = new IwSelectionGroup(UniqueGUID);
                Brep.AddVerticesToSelectionGroup(vertexGroup, selectedVertices);
                externalSelection.SelectionGroups.Add(vertexGroup);
                UpdateAllCommandSelectionLists();
                Invalidate(ValidationTypes.All);
            }
        }

        /// <summary>
        /// The optional point is passed on for edges and faces but not used for vertices.
        /// </summary>
        public IwSelectionGroup CreateSelectionGroupFromEdge(IwEdge edge, IwVector3d? point)
        {
            IwSelectionGroup group = new IwSelectionGroup(UniqueGUID);
            Brep.AddEdgeToSelectionGroup(group, edge, point);
            return group;
        }

        public IwSelectionGroup CreateSelectionGroupFromVertex(IwVertex vertex, IwVector3d? point)
        {
            IwSelectionGroup group = new IwSelectionGroup(UniqueGUID);
            Brep.AddVertexToSelectionGroup(group, vertex);
            return group;
        }

        public IwSelectionGroup CreateSelectionGroupFromFace(IwFace face, IwVector3d? point)
        {
            IwSelectionGroup group = new IwSelectionGroup(UniqueGUID);
            Brep.AddFaceToSelectionGroup(group, face, point);
            return group;
        }

        /// <summary>
        /// Only the first non-empty kind goes into the group, in the order faces, edges, vertices;
        /// with nothing selected the whole object is added instead.
        /// </summary>
        public override IwSelectionGroup CreateSelectionGroupFromSubObjectSelection()
        {
            IwSelectionGroup group = new IwSelectionGroup(UniqueGUID);

            IwTArray<IwFace> selectedFaces = BrepExec.GetSelectedFaces();
            if (selectedFaces != null && selectedFaces.Size > 0)
            {
                Brep.AddFacesToSelectionGroup(group, selectedFaces, null);
                return group;
            }

            IwTArray<IwEdge> selectedEdges = BrepExec.GetSelectedEdges();
            if (selectedEdges != null && selectedEdges.Size > 0)
            {
                Brep.AddEdgesToSelectionGroup(group, selectedEdges, null);
                return group;
            }

            IwTArray<IwVertex> selectedVertices = BrepExec.GetSelectedVertices();
            if (selectedVertices != null && selectedVertices.Size > 0)
            {
                Brep.AddVerticesToSelectionGroup(group, selectedVertices);
                return group;
            }

            AddTopLevelObjectToSelectionGroup(group);
            return group;
        }

        /// <summary>
        /// Rebuilds the executive's selection from a group, trying faces, then edges, then
        /// vertices; the first kind for which the brep returns a non-null list becomes the current
        /// selection and the method returns.
        /// </summary>
        public override void SelectSubObjectsUsingSelectionGroup(IwSelectionGroup selGroup)
        {
            BrepExec.ClearSelection();

            IwTArray<Tuple<IwFace, IwSelectionTag>> faces = Brep.GetFacesInSelectionGroup(selGroup);
            if (faces != null)
            {
                FaceSelection faceSelection = new FaceSelection(BrepExec);
                foreach (Tuple<IwFace, IwSelectionTag> entry in faces)
                    faceSelection.Add(entry.Item1.UniqueId, null);
                BrepExec.CurrentSelection = faceSelection;
                return;
            }

            IwTArray<Tuple<IwEdge, IwSelectionTag>> edges = Brep.GetEdgesInSelectionGroup(selGroup);
            if (edges != null)
            {
                EdgeSelection edgeSelection = new EdgeSelection(BrepExec);
                foreach (Tuple<IwEdge, IwSelectionTag> entry in edges)
                    edgeSelection.Add(entry.Item1.UniqueId, null);
                BrepExec.CurrentSelection = edgeSelection;
                return;
            }

            IwTArray<Tuple<IwVertex, IwSelectionTag>> vertices = Brep.GetVerticesInSelectionGroup(selGroup);
            if (vertices != null)
            {
                VertexSelection vertexSelection = new VertexSelection(BrepExec);
                foreach (Tuple<IwVertex, IwSelectionTag> entry in vertices)
                    vertexSelection.Add(entry.Item1.UniqueId, null);
                BrepExec.CurrentSelection = vertexSelection;
                return;
            }

            // A group holding no sub-objects but whose first tag marks the entire object selects
            // this object, clearing the selection list first.
            if (selGroup.SelectionTags.Size > 0 && selGroup.SelectionTags.FirstElement.SelectionTagType == IwSelectionTagType.EntireObject)
            {
                Global.OpenContext.ObjectExec.Select(this, SelectAction.ClearSelectionListFirst);
            }
        }

        /// <summary>
        /// Reports the sub-object selection only while this object is being edited and its current
        /// selection is not empty; otherwise the bounding-box summary.
        /// </summary>
        public override string GetObjectStatusString()
        {
            if (ReferenceEquals(Global.CurrentEditingObject, this) &&
                BrepExec.GetSelectionCount() > 0 &&
                BrepExec.CurrentSelection.GetSelectionCount() > 0)
            {
                return BrepExec.GetStatusString();
            }
            return GetBoundingBoxStatusString(null);
        }

        [PersistedField(5)]
        public IwTessPerformanceType m_PreviousTessellationPerformance;

        [PersistedField(6)]
        public IwPolygonCreationType m_PreviousPolygonCreationType;

        [PersistedField(7)]
        public double m_PreviousAngleTolDeg = 0;

        [PersistedField(8)]
        public double m_PreviousFaceChordAbsolute = 0;

        [PersistedField(9)]
        public double m_PreviousEdgeLengthAbsolute = 0;

        /// <summary>
        /// Fields 28 to 31 exist since contract version 3, so files of earlier versions load them
        /// with the given default strings; field 27 likewise since version 2.
        /// </summary>
        [PersistedField(28, "false", SinceVersion = 3)]
        public bool m_PreviousUsingViewBasedTessellation = false;

        [PersistedField(29, "0", SinceVersion = 3)]
        public double m_PreviousViewBasedTessellationChordHeightToleranceScale = 0;

        [PersistedField(30, "false", SinceVersion = 3)]
        public bool m_PreviousCreateMicroFillets = false;

        [PersistedField(31, "0", SinceVersion = 3)]
        public double m_PreviousMicroFilletSize = 0;

        [PersistedField(10)]
        public int m_smoothingPasses = 0;

        [PersistedField(11)]
        private bool m_polygonPreviewOn = false;

        [PersistedField(12)]
        private bool m_drawBrepCurves = false;

        /// <summary>
        /// Silhouette camera state is not saved; UpdateMeshes compares it with the active camera to
        /// decide whether silhouettes must be rebuilt.
        /// </summary>
        [NonSerialized]
        public bool SilhouetteIsPerspective = false;
        [NonSerialized]
        public IwVector3d SilhouettePointOrVector = new IwVector3d(0, 0, 1);

        [PersistedField(13)]
        private bool m_drawBrepSilhouetteCurves = false;

        /// <summary>
        /// Face tessellation tolerances, set by the owner constructor and optionally overridden
        /// from stored dialog defaults.
        /// </summary>
        [PersistedField(14)]
        private double m_angleToleranceDeg;

        [PersistedField(15)]
        private double m_chordHeightPercent;

        [PersistedField(16)]
        private double m_maxEdgeLengthAbsolute;

        [PersistedField(17)]
        private IwPolygonCreationType m_polygonCreationType;

        [PersistedField(18)]
        private IwTessPerformanceType m_tessellationPerformance;

        [PersistedField(19)]
        private bool m_displayNormals = false;

        /// <summary>
        /// Shared by SurfaceInfoDisplay and BrepDisplayType; both properties read and write this
        /// one field but invalidate different graphics.
        /// </summary>
        [PersistedField(20)]
        private SurfaceDisplayType m_SurfaceDisplayType;

        [PersistedField(21)]
        private int m_UHatchLines;

        [PersistedField(22)]
        private int m_VHatchLines;

        [PersistedField(23)]
        private double m_hatchDistance;

        [PersistedField(24)]
        private double m_curveAngleToleranceDeg;

        [PersistedField(25)]
        private double m_curveChordHeightPercent;

        [PersistedField(26)]
        private int m_normalsBetweenKnots;
      
        public override bool IsValid(ValidationTypes flagsToTest)
        {
            return base.IsValid(flagsToTest);
        }

        public override void Invalidate(ValidationTypes flagsToInvalidate)
        {
            base.Invalidate(flagsToInvalidate);
        }

        public override void Validate(ValidationTypes flagsToValidate)
        {
            base.Validate(flagsToValidate);
        }


        #region Create/Delete Meshes

        /// <summary>
        /// Meshes are only built while this node, and its parent when it has one, is visible.
        /// </summary>
        protected virtual bool ShouldUpdateMeshes => IsNodeVisible && (Parent == null || Parent.IsNodeVisible);

        /// <summary>
        /// Rebuilds each mesh kind whose validation flag is cleared, in a fixed order: static
        /// shaded, edge and vertex meshes first, then hatch, polygon preview, brep curves,
        /// silhouettes, control polygon and normals. A static rebuild clears WireGraphics so that
        /// SetAllMeshesAttributes at the end reapplies selection and highlight state to the new
        /// caches.
        /// </summary>
        public override void UpdateMeshes()
        {
            bool staticMeshModified = false;

            if (!ShouldUpdateMeshes)
            {
                return;
            }

            // Either flag being cleared forces the full static rebuild.
            if (!IsValid(ValidationTypes.MeshGraphics) || !IsValid(ValidationTypes.AllGraphics))
            {
                CreateMesh(MeshTypes.StaticNURBSBrepMesh);
                staticMeshModified = true;

                Validate(ValidationTypes.MeshGraphics);
                Validate(ValidationTypes.AllGraphics);
                // Clearing WireGraphics is what lets SetAllMeshesAttributes run past its early
                // return.
                Invalidate(ValidationTypes.WireGraphics);
            }

            if (!IsValid(ValidationTypes.CrosshatchGraphics))
            {
                // Hatch is built for knots, parameter-space curves or cross hatch and removed for
                // none or edges-only; for any other display type the flag stays cleared.
                if (SurfaceInfoDisplay == SurfaceDisplayType.SurfaceKnots || SurfaceInfoDisplay == SurfaceDisplayType.ParameterSpaceCurves || SurfaceInfoDisplay == SurfaceDisplayType.SurfaceCrossHatch)
                {
                    CreateMesh(MeshTypes.BrepCrossHatchMesh);
                    Validate(ValidationTypes.CrosshatchGraphics);
                }

                if (SurfaceInfoDisplay == SurfaceDisplayType.None || SurfaceInfoDisplay == SurfaceDisplayType.EdgesOnly)
                {
                    DeleteMesh(MeshTypes.BrepCrossHatchMesh);
                    Validate(ValidationTypes.CrosshatchGraphics);
                }
            }

            // A static rebuild also refreshes the polygon preview, since the preview outlines the
            // face caches the static build just replaced.
            if (!IsValid(ValidationTypes.MeshGraphics) || staticMeshModified)
            {
                if (PolygonPreviewOn == true)
                {
                    CreateMesh(MeshTypes.BrepPolygonEdges);
                    Validate(ValidationTypes.MeshGraphics);
                }
                else
                {
                    // With the preview off, all primitives on the graphic cache are cleared.
                    GraphicCache.ClearPrimitives(true);
                    Validate(ValidationTypes.MeshGraphics);
                }
            }


            if (!IsValid(ValidationTypes.BrepCurveGraphics))
            {
                if (DrawBrepCurves == true)
                {
                    CreateMesh(MeshTypes.BrepCurves);
                    Validate(ValidationTypes.BrepCurveGraphics);
                }
                else
                {
                    Validate(ValidationTypes.BrepCurveGraphics);
                }
            }

            // compute orientation information to ensure only one calc
            if (BrepDisplayType == SurfaceDisplayType.SilhouetteEdges)
                DrawBrepSilhouetteCurves = true;
            else
                DrawBrepSilhouetteCurves = false;

            // Perspective views are keyed by eye position and orthographic views by viewing
            // direction; a projection switch or any difference above 1e-12 marks silhouettes
            // invalid and stores the new camera state.
            if (DrawBrepSilhouetteCurves == true)
            {
                bool isPerspective = Global.ActiveViewport.Camera.IsPerspectiveProjection;
                IwVector3d[] point_or_vector = new IwVector3d[2];
                if (isPerspective)
                {
                    IwVector3d point = Global.ActiveViewport.Camera.EyePoint;
                    point_or_vector[0] = point;
                }
                else
                {
                    IwVector3d dir = Global.ActiveViewport.Camera.LookAtPoint - Global.ActiveViewport.Camera.EyePoint;
                    point_or_vector[0] = dir;
                }

                // check for different camera angle or perspective/orthographic change/.
                if (isPerspective != SilhouetteIsPerspective || SilhouettePointOrVector.DistanceBetween(point_or_vector[0]) > 1e-12)
                {
                    Invalidate(ValidationTypes.SilhouetteCurvesGraphics);

                    SilhouetteIsPerspective = isPerspective;
                    SilhouettePointOrVector = point_or_vector[0];
                }
            }

            if (!IsValid(ValidationTypes.SilhouetteCurvesGraphics))
            {
                if (DrawBrepSilhouetteCurves == true)
                {
                    CreateMesh(MeshTypes.SilhouetteCurvesMesh);
                    Validate(ValidationTypes.SilhouetteCurvesGraphics);
                }
                else
                {
                    Validate(ValidationTypes.SilhouetteCurvesGraphics);
                }
            }

            if (!IsValid(ValidationTypes.BrepControlPolygonsGraphics))
            {
                // Control polygons are built only in control-polygon display; any other display
                // type deletes them and marks the flag valid.
                if (BrepDisplayType == SurfaceDisplayType.ControlPolygon)
                {
                    CreateMesh(MeshTypes.ControlPolygonMesh);
                }
                else
                {
                    DeleteMesh(MeshTypes.ControlPolygonMesh);
                    Validate(ValidationTypes.BrepControlPolygonsGraphics);
                }
            }

            if (!IsValid(ValidationTypes.NormalsGraphics))
            {
                // Normals are built for knots display or when normal display is on, and deleted
                // for none or edges-only; for other cases the flag stays cleared.
                if (m_SurfaceDisplayType == SurfaceDisplayType.SurfaceKnots || m_displayNormals)
                {
                    CreateMesh(MeshTypes.NormalsOfBrepMesh);
                }
                else
                if (m_SurfaceDisplayType == SurfaceDisplayType.None || m_SurfaceDisplayType == SurfaceDisplayType.EdgesOnly)
                {
                    DeleteMesh(MeshTypes.NormalsOfBrepMesh);
                    Validate(ValidationTypes.NormalsGraphics);
                }
            }

            // Selection and highlight state are pushed into the caches only after a static
            // rebuild.
            if (staticMeshModified)
            {
                SetAllMeshesAttributes(true);
            }
        }

        public override void Draw()
        {
            if (BrepExec.Brep != null)
            {
                DisplayParameters p = new DisplayParameters
                {
                    m_curveDisplay = (CurveDisplayType)SurfaceInfoDisplay
                };
                double diagonal = LocalBoundingBox.DiagonalVector.Length();
                p.m_hatchDistance = HatchDistance * diagonal / 100.0;
                p.m_UHatchLines = UHatchLines;
                p.m_VHatchLines = VHatchLines;
                p.m_curveChordHeight = CurveChordHeightPercent * diagonal / 100.0;
                p.m_curveAngleTolDeg = CurveAngleToleranceDeg;
            }
        }


        /// <summary>
        /// Clears the selection and pushes a command mode that edits this object.
        /// </summary>
        public override void Edit(EditOptionsFlags options = 0)
        {
            SelectionOff();
            VPGACommandModeDistributor tcmd = new VPGACommandModeDistributor(this);
            Global.CommandModeController.PushCommandMode(tcmd);
        }

        #endregion

        private static Dictionary<VPGAMeshObject, double>? SavedMeshTransparency { get; set; }
        private static Dictionary<VPGAMeshObject, bool>? SavedMeshUsingTransparency { get; set; }
        /// <summary>
        /// The getter assumes a brep executive holding a brep. The setter rebuilds materials from
        /// the new brep's colour attributes, replacing current assignments;
        /// SetBrepPreservingMaterials swaps the brep without touching materials.
        /// </summary>
        public IwBrep Brep
        {
            get { return BrepExec.Brep!; }
            set
            {
                BrepExec.Brep = value;
                if (BrepExec.Brep != null)
                    UpdateMaterialsFromBrepAttributes();
                Invalidate(ValidationTypes.AllGraphics);
                Invalidate(ValidationTypes.BrepCurveGraphics);
            }
        }

        /// <summary>
        /// Only geometry is invalidated here, unlike the Brep setter, which invalidates graphics
        /// and curves.
        /// </summary>
        public void SetBrepPreservingMaterials(IwBrep brep)
        {
            BrepExec.Brep = brep;
            Invalidate(ValidationTypes.Geometry);
        }

        /// <summary>True is polygons will be displayed, false if preview off</summary>
        [Category("Tessellation"), Param(Title = "Polygon Preview On"), Description("Polygon Preview On or Off")]
        public bool PolygonPreviewOn
        {
            get { return m_polygonPreviewOn; }
            set
            {
                if (m_polygonPreviewOn != value)
                {
                    m_polygonPreviewOn = value;
                    NotifyPropertyChanged(nameof(PolygonPreviewOn));
                    Invalidate(ValidationTypes.Geometry);
                    // Turning the preview on also hides shaded triangles; turning it off does not
                    // show them again.
                    if (m_polygonPreviewOn)
                        HideTriangles = true;
                }
            }
        }

        [Category("Tessellation"), Param(Title = "Draw Brep GraphicCurves"), Description("Draw Brep GraphicCurves On or Off")]
        public bool DrawBrepCurves
        {
            get { return m_drawBrepCurves; }
            set
            {
                // Notification and invalidation happen only for a real change, and the value is
                // stored in both cases.
                if (value != m_drawBrepCurves)
                {
                    NotifyPropertyChanged(nameof(DrawBrepCurves));
                    Invalidate(ValidationTypes.BrepCurveGraphics);
                }
                m_drawBrepCurves = value;
            }
        }

        [Category("Tessellation"),
         Param(Title = "Draw Brep Silhouette Curves"),
         Description("Draw Brep Silhouette Curves On or Off")]
        public bool DrawBrepSilhouetteCurves
        {
            get { return m_drawBrepSilhouetteCurves; }
            set
            {
                if (value != m_drawBrepSilhouetteCurves)
                {
                    NotifyPropertyChanged(nameof(DrawBrepSilhouetteCurves));
                    Invalidate(ValidationTypes.SilhouetteCurvesGraphics);
                }
                m_drawBrepSilhouetteCurves = value;
            }
        }

        /// <summary>Determines how tolerant we are between 2 tessellated brep faces</summary>
        [Category("Tessellation"), Param(Title = "Angle Tolerance", Min = 0, Max = 360),
         Description("Angle Tolerance - Range 0.0 to 360.0")]
        public double AngleToleranceDeg
        {
            get { return m_angleToleranceDeg; }
            set
            {
                // Each tessellation setter below opens a diagnostic mutation only for a real
                // change and invalidates all graphics.
                if (m_angleToleranceDeg != value)
                {
                    using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticSessionRecorder.Setting(this, nameof(AngleToleranceDeg), value);
                    m_angleToleranceDeg = value;
                    NotifyPropertyChanged(nameof(AngleToleranceDeg));
                    Invalidate(ValidationTypes.AllGraphics);
                    diagnosticMutation?.Complete();
                }
            }
        }

        /// <summary>Determines how tolerant we are of displaying individual brep faces</summary>
        [
        Category("Tessellation"),
        Param(Title = "Chord Height Percent", Min = 0, Max = 100, Inc = 0.1),
        Description("Chord Height Tolerance - Range 0.0 to 100.0")
        ]
        public double ChordHeightPercent
        {
            get { return m_chordHeightPercent; }
            set
            {
                if (value != m_chordHeightPercent)
                {
                    using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticSessionRecorder.Setting(this, nameof(ChordHeightPercent), value);
                    // Values under 0.002 are stored as 0; the diagnostic mutation was opened with
                    // the value as given.
                    if (value < 0.002)
                        value = 0.0;
                    m_chordHeightPercent = value;
                    NotifyPropertyChanged(nameof(ChordHeightPercent));
                    Invalidate(ValidationTypes.AllGraphics);
                    diagnosticMutation?.Complete();
                }
            }
        }

        public double ChordHeightAbsolute
        {
            get
            {
                return WorldSpaceBoundingBox.DiagonalVector.Length() * ChordHeightPercent;
            }
        }

        [
        Category("Tessellation"),
        Param(Title = "Max Edge Length", Min = 0, Max = 100),
        Description("Maximum Edge Length Percentage - Range 0.0 to 100.0")
        ]
        public double MaxEdgeLengthAbsolute
        {
            get { return m_maxEdgeLengthAbsolute; }
            set
            {
                if (value != m_maxEdgeLengthAbsolute)
                {
                    using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticSessionRecorder.Setting(this, nameof(MaxEdgeLengthAbsolute), value);
                    m_maxEdgeLengthAbsolute = value;
                    NotifyPropertyChanged("MaxEdgeLengthPercent");
                    Invalidate(ValidationTypes.AllGraphics);
                    diagnosticMutation?.Complete();
                }
            }
        }

        [Category("Tessellation"), Param(Title = "Polygon Output Type"), Description("Polygon Output Option")]
        public IwPolygonCreationType PolygonCreationType
        {
            get { return m_polygonCreationType; }
            set
            {
                if (value != m_polygonCreationType)
                {
                    using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticSessionRecorder.Setting(this, nameof(PolygonCreationType), (int)(value));
                    m_polygonCreationType = value;
                    NotifyPropertyChanged(nameof(PolygonCreationType));
                    Invalidate(ValidationTypes.AllGraphics);
                    diagnosticMutation?.Complete();
                }
            }
        }

        [
        Category("Tessellation"),
        Param(Title = "Tessellation Performance"),
        Description("Tessellation Performance Option")
        ]
        public IwTessPerformanceType TessellationPerformance
        {
            get
            {
                return m_tessellationPerformance;
            }
            set
            {
                if (value != m_tessellationPerformance)
                {
                    using DiagnosticSessionRecorder.Mutation diagnosticMutation = DiagnosticSessionRecorder.Setting(this, nameof(TessellationPerformance), (int)(value));
                    m_tessellationPerformance = value;
                    NotifyPropertyChanged(nameof(TessellationPerformance));
                    Invalidate(ValidationTypes.AllGraphics);
                    diagnosticMutation?.Complete();
                }
            }
        }

        public SurfaceDisplayType SurfaceInfoDisplay
        {
            get
            {
                return m_SurfaceDisplayType;
            }
            // Switching to or from None invalidates all graphics; any change invalidates hatch and
            // normals. Normal display, once on, stays on for knots or cross hatch, but only knots
            // display turns it on.
            set
            {
                if (m_SurfaceDisplayType != SurfaceDisplayType.None && value == SurfaceDisplayType.None)
                    Invalidate(ValidationTypes.AllGraphics);
                if (m_SurfaceDisplayType == SurfaceDisplayType.None && value != SurfaceDisplayType.None)
                    Invalidate(ValidationTypes.AllGraphics);

                m_SurfaceDisplayType = value;
                NotifyPropertyChanged(nameof(SurfaceDisplayType));
                Invalidate(ValidationTypes.CrosshatchGraphics);
                Invalidate(ValidationTypes.NormalsGraphics);

                if (m_displayNormals)
                    m_displayNormals = m_SurfaceDisplayType == SurfaceDisplayType.SurfaceKnots || m_SurfaceDisplayType == SurfaceDisplayType.SurfaceCrossHatch;
                else
                    m_displayNormals = m_SurfaceDisplayType == SurfaceDisplayType.SurfaceKnots;
            }
        }

        /// <summary>Returns the current surface edge display option</summary>
        [Category("Curve Display"), Param(Title = "Display Type"), Description("Type of Curve Display")]
        public SurfaceDisplayType BrepDisplayType
        {
            get { return m_SurfaceDisplayType; }
            // Same field as SurfaceInfoDisplay, but transitions to or from None invalidate mesh
            // graphics, and switching into ControlPolygon invalidates the control-polygon mesh.
            set
            {
                if (m_SurfaceDisplayType != SurfaceDisplayType.None && value == SurfaceDisplayType.None)
                    Invalidate(ValidationTypes.MeshGraphics);
                if (m_SurfaceDisplayType == SurfaceDisplayType.None && value != SurfaceDisplayType.None)
                    Invalidate(ValidationTypes.MeshGraphics);
                if (m_SurfaceDisplayType != SurfaceDisplayType.ControlPolygon && value == SurfaceDisplayType.ControlPolygon)
                    Invalidate(ValidationTypes.BrepControlPolygonsGraphics);

                m_SurfaceDisplayType = value;
                NotifyPropertyChanged(nameof(SurfaceDisplayType));
                Invalidate(ValidationTypes.CrosshatchGraphics);
                Invalidate(ValidationTypes.NormalsGraphics);

                if (m_displayNormals)
                    m_displayNormals = m_SurfaceDisplayType == SurfaceDisplayType.SurfaceKnots || m_SurfaceDisplayType == SurfaceDisplayType.SurfaceCrossHatch;
                else
                    m_displayNormals = m_SurfaceDisplayType == SurfaceDisplayType.SurfaceKnots;
            }
        }

        /// <summary>Returns the number of lines that a cross hatch surface displays in u</summary>
        [Category("Curve Display"), Description("Number of Surface Cross Hatch LinePrimitives in U Direction - Range 0.0 to 100.0")]
        public int UHatchLines
        {
            get { return m_UHatchLines; }
            set
            {
                m_UHatchLines = value;
                NotifyPropertyChanged(nameof(UHatchLines));
                Invalidate(ValidationTypes.CrosshatchGraphics);
            }
        }

        /// <summary>Returns the number of lines that a cross hatch surface displays in v</summary>
        [Category("Curve Display"), Description("Number of Surface Cross Hatch LinePrimitives in V Direction - Range 0.0 to 100.0")]
        public int VHatchLines
        {
            get { return m_VHatchLines; }
            set
            {
                m_VHatchLines = value;
                NotifyPropertyChanged(nameof(VHatchLines));
                Invalidate(ValidationTypes.CrosshatchGraphics);
            }
        }


        /// <summary>Returns the distance between Hatch Lines when hatching in Distance Mode</summary>
        [
        Category("Curve Display"),
        Description("Distance Between Hatch LinePrimitives for Distance Hatching - Range 0.0% to 100.0% of Brep ScreenSizeInPixels"),
        ]
        public double HatchDistance
        {
            get { return m_hatchDistance; }
            set
            {
                m_hatchDistance = value;
                NotifyPropertyChanged(nameof(HatchDistance));
                Invalidate(ValidationTypes.CrosshatchGraphics);
            }
        }


        /// <summary>Returns the angle tolerance for curve display</summary>
        [
        Category("Curve Display"),
        Description("Angle Tolerance For Curve Display - Range 0.0 to 360.0 Degrees"),
        ]
        public double CurveAngleToleranceDeg
        {
            get { return m_curveAngleToleranceDeg; }
            set
            {
                m_curveAngleToleranceDeg = value;
                NotifyPropertyChanged(nameof(CurveAngleToleranceDeg));
                Invalidate(ValidationTypes.CrosshatchGraphics);
            }
        }

        /// <summary>Returns the Chord Height Percent Tolerance for curve display</summary>
        [
        Category("Curve Display"),
        Description("Curve Chord Height Percent Tolerance For Curve Display - Range 0.0% to 100.0% Percent"),
        ]
        public double CurveChordHeightPercent
        {
            get { return m_curveChordHeightPercent; }
            set
            {
                m_curveChordHeightPercent = value;
                NotifyPropertyChanged(nameof(CurveChordHeightPercent));
                Invalidate(ValidationTypes.CrosshatchGraphics);
            }
        }

        [Category("Curve Display"), Description("Number of normals to evaluate between each knot.")]
        public int NormalsPerSpan
        {
            get { return m_normalsBetweenKnots; }
            set
            {
                // Zero or negative values are ignored, yet the notification and invalidation still
                // run.
                if (value > 0) m_normalsBetweenKnots = value;
                NotifyPropertyChanged(nameof(NormalsPerSpan));
                Invalidate(ValidationTypes.NormalsGraphics);
            }
        }

        /// <summary>Set the Fixed Size Edge Mesh Render Attributes</summary>
        public override void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshType)
        {
            // Decides selected and highlighted state for the screen-space edge overlay and passes
            // it with selected and hovered edge ids. The brep is passed only while editing in
            // place, which the overlay uses for sub-object highlights.
            MeshCollection meshPair = GetMeshCollection(meshType);
            if (meshPair == null)
                return;
            ScreenSpaceEdgeGCM fixedSizeGCM = meshPair.ScreenMeshEdgeGCM;
            if (fixedSizeGCM == null)
                return;

            bool isSelected = false;
            bool isHighLit = false;

            TopologyType currentSelectionType = Global.OpenContext.ObjectExec.ActiveSelectionFilter;

            // Under the object filter a selected object counts as selected unless it is the object
            // being edited in place.
            if (currentSelectionType == TopologyType.Object)
            {
                if (Global.OpenContext.ObjectExec.IsObjectSelected(this) &&
                     !ReferenceEquals(this, Global.OpenContext.GraphicObjContainer.EditObject))
                {
                    isSelected = true;
                }
                if (Global.IsObjectOrAncestorUnderMouse(this) && !Global.OpenContext.ObjectExec.IsObjectSelected(this))
                {
                    isHighLit = true;
                }
            }
            // Hovering highlights the object under any filter as long as it is not already
            // selected.
            if (Global.IsObjectOrAncestorUnderMouse(this) && !Global.OpenContext.ObjectExec.IsObjectSelected(this))
            {
                isHighLit = true;
            }


            // check to see if we are in sub command mode and some part of this object is highlighted
            EdgeSelection? edgeSelect = BrepExec.CurrentSelection as EdgeSelection;
            HashSet<int>? selectedIndices = null;
            if (edgeSelect != null)
            {
                // Edge ids count as selected only while the current selection is an edge
                // selection.
                selectedIndices = [.. edgeSelect.GetSelectedIds()];
            }
            HashSet<int> subObjectUnderMouseIndices = this.GetSubObjectIdsUnderCursor<IwEdge>();
            // Edges under the cursor turn the whole-object highlight off so only those edges are
            // marked.
            if (subObjectUnderMouseIndices.Count > 0)
                isHighLit = false;

            bool bEditInPlace = ReferenceEquals(Global.OpenContext.GraphicObjContainer.EditObject, this);

            fixedSizeGCM.DisableZBuffer = !ZBufferEnabled;
            // With faces hidden and not editing in place, edges take the object colour; in the
            // light theme a colour with all channels above 0.8 is halved, so 0.9, 0.9, 0.9 becomes
            // 0.45 each.
            if (this.HideFaces && !bEditInPlace)
            {
                IwVector3d edgeColor = ObjectColor.ToVector3d();
                if (Global.PlatformSettings.ApplicationColorTheme == UIColorThemeType.Light)
                {
                    if (edgeColor.x > 0.8 && edgeColor.y > 0.8 && edgeColor.z > 0.8)
                        edgeColor = edgeColor / 2.0;
                }
                IwColor iwCol = IwColor.FromIwVector3dNormalized(edgeColor);
                fixedSizeGCM.BaseColor = iwCol;
            }
            else
            {
                fixedSizeGCM.BaseColor = EdgeColor;
            }

            // Screen Space Settings
            // rather than depending on solids sharp to clean up the conditions we have to use this
            // redundant filter of conditions to ensure we don't see any selection highlights
            // where we are not currently in this command mode...
            IwBrep subObjBrep = null;
            if (bEditInPlace == true)
            {
                subObjBrep = Brep;
            }
            // Outside edit mode, a non-object filter cancels selection and highlight, while
            // hovering this object or its viewer node highlights it whole and drops per-edge
            // hover.
            if (Global.OpenContext.GraphicObjContainer.EditObject is null)
            {
                if (currentSelectionType != TopologyType.Object)
                {
                    isHighLit = false;
                    isSelected = false;
                }
                if (Global.IsObjectViewerNodeOrAncestorUnderMouse(this) ||
                    (ReferenceEquals(Global.ObjectUnderMouse, this) && currentSelectionType == TopologyType.Object))
                {
                    isHighLit = true;
                    subObjectUnderMouseIndices = null;
                }
            }

            // item under mouse at top level is not this object
            if (ReferenceEquals(Global.ObjectUnderMouse, this))
            {
                // A hit on this object with no sub-object means the whole object is hovered.
                if (Global.HitUnderMouse != null)
                {
                    if (Global.HitUnderMouse.Value.hitSubObject == null)
                    {
                        isHighLit = true;
                        subObjectUnderMouseIndices = null;
                    }
                        
                }
            }
            fixedSizeGCM.SetAttributes(subObjBrep, // if in edit in place pased associated brep to highlight subobjects in 3d
                                       selectedIndices,
                                       subObjectUnderMouseIndices,
                                       isSelected,
                                       isHighLit,
                                       bEditInPlace,
                                       !HideSpecialColors);
        }

        /// <summary>Sets the Vertex Mesh Render Attributes</summary>
        public override void SetScreenSpaceVertexMeshAttributes(MeshTypes meshType)
        {
            // Same decision as for edges but with vertex ids; here the brep is always passed and
            // the edit-in-place argument is always false.
            MeshCollection meshPair = GetMeshCollection(meshType);
            if (meshPair == null)
                return;
            ScreenSpacePointGCM fixedSizeGCM = meshPair.ScreenMeshPointGCM;
            if (fixedSizeGCM == null)
                return;

            fixedSizeGCM.BaseColor = VertexColor;

            // Screen Space Settings
            var subObjectUnderMouseIndices = this.GetSubObjectIdsUnderCursor<IwVertex>();

            var currentSelection = BrepExec.CurrentSelection;
            HashSet<int>? selectedIndices = null;
            if (currentSelection is VertexSelection)
            {
                selectedIndices = [.. currentSelection.GetSelectedIds()];
            }

            bool isHighLit = false;
            bool isSelected = false;

            TopologyType currentSelectionType = Global.OpenContext.ObjectExec.ActiveSelectionFilter;

            if (currentSelectionType == TopologyType.Object)
            {
                if (Global.OpenContext.ObjectExec.IsObjectSelected(this) &&
                    !ReferenceEquals(this, Global.OpenContext.GraphicObjContainer.EditObject))
                {
                    isSelected = true;
                }
            }

            IwBrep subObjBrep = Brep;
            if (Global.OpenContext.GraphicObjContainer.EditObject is null)
            {
                if (currentSelectionType != TopologyType.Object)
                {
                    isHighLit = false;
                    isSelected = false;
                }
                if (Global.IsObjectViewerNodeOrAncestorUnderMouse(this) ||
                    (ReferenceEquals(Global.ObjectUnderMouse, this) && currentSelectionType == TopologyType.Object))
                {
                    isHighLit = true;
                    subObjectUnderMouseIndices = null;
                }
            }
            // item under mouse at top level is not this object
            if (ReferenceEquals(Global.ObjectUnderMouse, this))
            {
                if (Global.HitUnderMouse != null)
                {
                    if (Global.HitUnderMouse.Value.hitSubObject == null)
                    {
                        isHighLit = true;
                        subObjectUnderMouseIndices = null;
                    }

                }
            }
            fixedSizeGCM.SetAttributes(subObjBrep,
                                       selectedIndices,
                                       subObjectUnderMouseIndices,
                                       isSelected,
                                       isHighLit,
                                       false,
                                       !HideSpecialColors);
        }

        /// <summary>
        /// Collects the commands whose GUIDs sit in the brep tags of hovered sub-objects. Faces are
        /// looked at first, and once a face set exists the method returns even if it found no
        /// command; edges likewise take precedence over vertices.
        /// </summary>
        public HashSet<AbstractTopLevelCommand> GetHoveredCommands()
        {
            HashSet<AbstractTopLevelCommand> ret = new HashSet<AbstractTopLevelCommand>();
            if (!ReferenceEquals(Global.ObjectUnderMouse, this))
                return ret;

            var preHoveredFaces = Global.ObjectUnderMouse.GetSubObjectsUnderCursor<IwFace>();
            if (preHoveredFaces != null)
            {
                foreach (var face in preHoveredFaces)
                {
                    if (face == null)
                        continue;

                    var topTag = face.FindAttribute((int)IwAttributeType.BrepTag) as IwTagAttribute;
                    if (topTag != null)
                    {
                        if (topTag.FirstGUID != Guid.Empty)
                        {
                            if (Global.OpenContext.GraphicObjContainer.GetChildByGuid(topTag.FirstGUID) is AbstractTopLevelCommand abTopLevelCmd)
                            {
                                ret.Add(abTopLevelCmd);
                            }

                        }
                    }
                }
                return ret;
            }

            var preHoveredEdges = Global.ObjectUnderMouse.GetSubObjectsUnderCursor<IwEdge>();
            if (preHoveredEdges != null)
            {
                foreach (var edge in preHoveredEdges)
                {
                    if (edge == null)
                        continue;

                    var curEdge = edge;
                    var topTag = curEdge.FindAttribute((int)IwAttributeType.BrepTag) as IwTagAttribute;
                    // An edge with no usable tag falls back to the tags of the faces around it.
                    if (topTag != null && topTag.FirstGUID != Guid.Empty)
                    {
                        if (Global.OpenContext.GraphicObjContainer.GetChildByGuid(topTag.FirstGUID) is AbstractTopLevelCommand abTopLevelCmd)
                        {
                            ret.Add(abTopLevelCmd);
                        }
                    }
                    else
                    {
                        // we need to break down the precircle edge type into its actual faces
                        var faces = new IwTArray<IwFace>();
                        curEdge.GetFaces(faces);
                        foreach (var face in faces)
                        {
                            var cTag = face.FindAttribute((int)IwAttributeType.BrepTag) as IwTagAttribute;
                            if (cTag != null)
                            {
                                if (cTag.FirstGUID != Guid.Empty)
                                {
                                    if (Global.OpenContext.GraphicObjContainer.GetChildByGuid(cTag.FirstGUID) is AbstractTopLevelCommand abTopLevelCmd)
                                    {
                                        ret.Add(abTopLevelCmd);
                                    }
                                }
                            }
                        }
                    }
                }
                return ret;
            }

            // Vertices follow the same rule as edges, falling back to their surrounding faces when
            // untagged.
            var preHoveredVerts = Global.ObjectUnderMouse.GetSubObjectsUnderCursor<IwVertex>();
            if (preHoveredVerts != null)
            {
                foreach (var vert in preHoveredVerts)
                {
                    if (vert == null)
                        continue;

                    var curVert = vert;
                    var topTag = curVert.FindAttribute((int)IwAttributeType.BrepTag) as IwTagAttribute;
                    if (topTag != null && topTag.FirstGUID != Guid.Empty)
                    {
                        if (Global.OpenContext.GraphicObjContainer.GetChildByGuid(topTag.FirstGUID) is AbstractTopLevelCommand abTopLevelCmd)
                        {
                            ret.Add(abTopLevelCmd);
                        }
                    }
                    else
                    {
                        // we need to breakdown the precircle vertex type into its actual faces
                        var faces = new IwTArray<IwFace>();
                        curVert.GetFaces(faces);
                        foreach (var face in faces)
                        {
                            var cTag = face.FindAttribute((int)IwAttributeType.BrepTag) as IwTagAttribute;
                            if (cTag != null)
                            {
                                if (cTag.FirstGUID != Guid.Empty)
                                {
                                    if (Global.OpenContext.GraphicObjContainer.GetChildByGuid(cTag.FirstGUID) is AbstractTopLevelCommand abTopLevelCmd)
                                    {
                                        ret.Add(abTopLevelCmd);
                                    }
                                }
                            }
                        }
                    }
                }
                return ret;

            }
            return ret;
        }

        /// <summary>
        /// Returns a command only when exactly one is found: selected sub-objects first, hovered
        /// ones when nothing selected maps to a command.
        /// </summary>
        public AbstractTopLevelCommand? GetSubObjectSelectedOrHoveredCommand()
        {
            var commands = GetGeneratingCommandsOfSelectedSubobjects();
            if(commands.Count == 0)
            {
                var hoveredCmmands = GetHoveredCommands();
                if (hoveredCmmands.Count == 1)
                {
                    foreach (var v in hoveredCmmands)
                    {
                        if (v != null)return v;
                    }
                }
            }
            if (commands.Count == 1)
            {
                foreach (var v in commands)
                {
                    if (v != null) return v;
                }
            }
            return null;
        }
        /// <summary>
        /// With a face selection each face's tag maps to a command. With an edge selection a tagged
        /// edge maps to its command, and when the tag's GUID names no command the edge's faces are
        /// tried; edges with no tag add nothing.
        /// </summary>
        public HashSet<AbstractTopLevelCommand> GetGeneratingCommandsOfSelectedSubobjects()
        {
            HashSet<AbstractTopLevelCommand> ret = new HashSet<AbstractTopLevelCommand>();
            if (BrepExec == null || BrepExec.GetSelectionCount() == 0)
                return ret;

            var selFaces = BrepExec.CurrentSelection as FaceSelection;
            if (selFaces != null)
            {
                var faces = selFaces.GetSelectedFaces();
                foreach (var face in faces)
                {
                    var topTag = face.FindAttribute((int)IwAttributeType.BrepTag) as IwTagAttribute;
                    if (topTag != null)
                    {
                        if (topTag.FirstGUID != Guid.Empty)
                        {
                            if (Global.OpenContext.GraphicObjContainer.GetChildByGuid(topTag.FirstGUID) is AbstractTopLevelCommand abTopLevelCmd)
                            {
                                ret.Add(abTopLevelCmd);
                            }
 
                        }
                    }
                }
            }
            else
            {
                // Otherwise an edge selection maps its edges, or their faces, to commands.
                var selEdge = BrepExec.CurrentSelection as EdgeSelection;
                if(selEdge != null)
                {
                    var edges = selEdge.GetEdgesOfSelection();
                    foreach(var edge in edges)
                    {
                        var topTag = edge.FindAttribute((int)IwAttributeType.BrepTag) as IwTagAttribute;
                        if (topTag != null)
                        {
                            if (topTag.FirstGUID != Guid.Empty)
                            {
                                if (Global.OpenContext.GraphicObjContainer.GetChildByGuid(topTag.FirstGUID) is AbstractTopLevelCommand abTopLevelCmd)
                                {
                                        ret.Add(abTopLevelCmd);
                                }
                                else
                                {
                                    // we need to break down the precircle edge type into its actual faces
                                    IwTArray<IwFace> edgeFaces = new IwTArray<IwFace>();
                                    edge.GetFaces(edgeFaces);
                                    foreach (var face in edgeFaces)
                                    {
                                        var cTag = face.FindAttribute((int)IwAttributeType.BrepTag) as IwTagAttribute;
                                        if (cTag != null)
                                        {
                                            if (cTag.FirstGUID != Guid.Empty)
                                            {
                                                if (Global.OpenContext.GraphicObjContainer.GetChildByGuid(cTag.FirstGUID) is AbstractTopLevelCommand faceTopLevelCmd)
                                                {
                                                    ret.Add(faceTopLevelCmd);
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Highlights hatch lines by face: selected ids come from a face selection, and hovered
        /// face ids are used only under a sub-object filter.
        /// </summary>
        public virtual void SetCrossHatchMeshAttributes(MeshTypes meshType)
        {
            // Set Mesh In Position to Get/Set the Attributes
            MeshCollection meshPair = GetMeshCollection(meshType);
            if (meshPair == null)
            {
                return;
            }


            TopologyType currentSelectionType = Global.OpenContext.ObjectExec.ActiveSelectionFilter;

            bool isHighLit = false;
            bool isSelected = false;

            AbstractTopologySelection curSel = BrepExec.CurrentSelection;

            FaceSelection? faceSel = curSel as FaceSelection;
            HashSet<int>? selectedIndices = null;
            if (faceSel != null)
            {
                selectedIndices = faceSel.Selection;
            }

            // A selected object counts as whole-selected only under the object filter and when it
            // is not being edited in place.
            if (Global.OpenContext.ObjectExec.IsObjectSelected(this))
            {
                if (!ReferenceEquals(this, Global.OpenContext.GraphicObjContainer.EditObject))
                {
                    if (currentSelectionType == TopologyType.Object)
                        isSelected = true;
                }
            }

            HashSet<IwFace>? facesHighlighted = this.GetSubObjectsUnderCursor<IwFace>();
            HashSet<int>? subObjectUnderMouseIndices = null;
            if (facesHighlighted != null && currentSelectionType != TopologyType.Object)
            {
                subObjectUnderMouseIndices = new HashSet<int>();
                foreach (var face in facesHighlighted)
                {
                    if (face != null)
                        subObjectUnderMouseIndices.Add(face.UniqueId);
                }
            }

            if (Global.OpenContext.GraphicObjContainer.EditObject is null)
            {
                if (currentSelectionType != TopologyType.Object)
                {
                    isHighLit = false;
                    isSelected = false;
                }
                if (Global.IsObjectViewerNodeOrAncestorUnderMouse(this) ||
                    (ReferenceEquals(Global.ObjectUnderMouse, this) && currentSelectionType == TopologyType.Object))
                    isHighLit = true;
            }

            // object being highlighted
            bool bEditInPlace = false;
            if (ReferenceEquals(this, Global.OpenContext.GraphicObjContainer.EditObject))
                bEditInPlace = true;

            // item under mouse at top level is not this object
            if (ReferenceEquals(Global.ObjectUnderMouse, this))
            {
                // Hovering this object outside edit-in-place highlights all hatch lines and drops
                // per-face hover.
                if (Global.HitUnderMouse != null && !bEditInPlace)
                {
                    isHighLit = true;
                    subObjectUnderMouseIndices = null;
                }
            }
            if (meshPair.ScreenMeshEdgeGCM != null)
            {
                meshPair.ScreenMeshEdgeGCM.SetAttributes(Brep,
                                          selectedIndices,
                                          subObjectUnderMouseIndices,
                                          isSelected,
                                          isHighLit,
                                          false,
                                          !HideSpecialColors);
            }
        }

        /// <summary>
        /// Works out whole-object selection, face hover and highlight for the shaded mesh and
        /// passes them with the material instances and the current sub-object selection.
        /// </summary>
        public virtual void SetShadedMeshAttributes(MeshTypes meshType)
        {
            // Set Mesh In Position to Get/Set the MiI_Attributes
            MeshCollection meshPair = GetMeshCollection(meshType);
            if (meshPair == null)
            {
                return;
            }

            TopologyType currentSelectionType = Global.OpenContext.ObjectExec.ActiveSelectionFilter;

            bool isHighLit = false;
            bool isSelected = false;

            AbstractTopologySelection curSel = BrepExec.CurrentSelection;
            bool subObjectSelected = false;
            FaceSelection? faceSel = curSel as FaceSelection;
            if (faceSel != null)
            {
                if (faceSel.GetSelectionCount() > 0)
                    subObjectSelected = true;
            }
            else
            {
                EdgeSelection? edgeSel = curSel as EdgeSelection;
                if (edgeSel != null && edgeSel.GetSelectionCount() > 0)
                    subObjectSelected = true;
                else
                {
                    VertexSelection? vertSel = curSel as VertexSelection;
                    if (vertSel != null && vertSel.GetSelectionCount() > 0)
                        subObjectSelected = true;

                }

            }

            // A selected object counts as whole-selected under the object filter, or under any
            // filter when no sub-object is selected.
            if (Global.OpenContext.ObjectExec.IsObjectSelected(this))
            {
                if (currentSelectionType == TopologyType.Object)
                    isSelected = true;

                if (subObjectSelected == false)
                    isSelected = true;
            }

            // check to see if we are in sub command mode and some part of this object is highlighted
            HashSet<IwFace>? facesHighlighted = this.GetSubObjectsUnderCursor<IwFace>();
            IwTArray<int>? subObjectUnderMouseIndices = null;

            if (facesHighlighted != null && currentSelectionType != TopologyType.Object)
            {
                subObjectUnderMouseIndices = new IwTArray<int>();
                foreach (var face in facesHighlighted)
                {
                    if (face != null)
                        subObjectUnderMouseIndices.Add(face.UniqueId);
                }
            }

            if (Global.OpenContext.GraphicObjContainer.EditObject is null)
            {
                if (Global.IsObjectViewerNodeOrAncestorUnderMouse(this) ||
                    (ReferenceEquals(Global.ObjectUnderMouse, this) && currentSelectionType == TopologyType.Object))
                    isHighLit = true;
            }

            // item under mouse at top level is not this object
            if (ReferenceEquals(Global.ObjectUnderMouse, this))
            {
                if (Global.HitUnderMouse != null)
                {
                    if (Global.HitUnderMouse.Value.hitSubObject == null)
                    {
                        isHighLit = true;
                        subObjectUnderMouseIndices = null;
                    }

                }
            }

            bool bEditInPlace = false;
            if (ReferenceEquals(this, Global.OpenContext.GraphicObjContainer.EditObject))
                bEditInPlace = true;

            if (meshPair.ShadedMeshGCM != null)
            {
                IwTArray<IwMaterialInstance> instances = null;
                if (MaterialInstances is not null)
                {
                    instances = MaterialInstances.GetChildren<IwMaterialInstance>();
                }
                // A non-empty face selection turns whole-object selection off for the shaded mesh.
                if (((faceSel is not null && faceSel.GetSelectionCount() > 0)))
                    isSelected = false;

                meshPair.ShadedMeshGCM.DisableZBuffer = !ZBufferEnabled;
                meshPair.ShadedMeshGCM.SetAttributes(this,
                                            BrepExec.Brep,
                                            instances,
                                            curSel,
                                            isSelected,
                                            subObjectUnderMouseIndices,
                                            isHighLit,
                                            false,
                                            bEditInPlace, // in edit in place
                                            null,
                                            null  // not in cross section mode
                                            );
            }
        }

        /// <summary>
        /// Array indexed by face unique id, sized by the highest id plus one, holding each face's
        /// material id modulo numMaterials. Example: numMaterials 3 and MaterialID 4 store 1.
        /// </summary>
        public override IwTArray<int> GetUniqueIDToMaterialIndexMap(int numMaterials)
        {
            IwTArray<int> images = new IwTArray<int>();
            IwBrep brep_2 = Brep;
            IwTArray<IwFace> faces = brep_2.GetFaces();
            images.SetSize(brep_2.FaceIdMapper.GetMaxUniqueID() + 1);

            int[] sAttr = images.DataArray;

            for (int index = 0; index < faces.Size; index++)
            {
                IwFace face = faces[index];
                if (face != null)
                {
                    sAttr[face.UniqueId] =
                        (face.MaterialID) % numMaterials;
                }
            }
            return images;
        }

        /// <summary>Recreate Of Render Meshes With The Current Attributes</summary>
        public override void SetAllMeshesAttributes(bool staticMeshModified = true)
        {
            // Skipped during dynamic viewing; a valid WireGraphics flag means attributes were
            // already applied, and the method sets it again at its end.
            if (Global.DynamicViewingModeActive) return;

            if (IsValid(ValidationTypes.WireGraphics)) return;

            SetScreenSpaceEdgeMeshAttributes(MeshTypes.StaticNURBSBrepMesh);
            SetScreenSpaceVertexMeshAttributes(MeshTypes.StaticNURBSBrepMesh);
            SetShadedMeshAttributes(MeshTypes.StaticNURBSBrepMesh);
            SetCrossHatchMeshAttributes(MeshTypes.BrepCrossHatchMesh);
            Validate(ValidationTypes.WireGraphics);
        }

        public override bool GetCachesToPick(out ScreenSpaceEdgeGCM staticEdgeGCM, out ScreenSpacePointGCM staticPointGCM,
            out ShadedGraphicsCacheMesh staticGcmToPick, out ScreenSpaceEdgeGCM dynamicEdgeGCM,
            out ScreenSpacePointGCM dynamicPointGCM, out ShadedGraphicsCacheMesh dynamicGcmToPick)
        {
            // A missing static mesh triggers one UpdateMeshes; if it is still missing the method
            // throws.
            MeshCollection pair = GetMeshCollection(MeshTypes.StaticNURBSBrepMesh);
            if (pair == null)
            {
                UpdateMeshes();
                pair = GetMeshCollection(MeshTypes.StaticNURBSBrepMesh);
                if (pair == null)
                {
                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                }
            }
            staticEdgeGCM = pair.ScreenMeshEdgeGCM;
            staticPointGCM = pair.ScreenMeshPointGCM;
            staticGcmToPick = pair.ShadedMeshGCM;

            dynamicEdgeGCM = null;
            dynamicPointGCM = null;
            dynamicGcmToPick = null;

            // Indicates that object is a moveable graphic containing the current moveable node (see MoveObject::move)
            return false;
        }

        public override bool GetCrossHatchCachesToPick(out ScreenSpaceEdgeGCM staticEdgeGCM, out ScreenSpacePointGCM staticPointGCM,
            out ShadedGraphicsCacheMesh staticGcmToPick, out ScreenSpaceEdgeGCM dynamicEdgeGCM,
            out ScreenSpacePointGCM dynamicPointGCM, out ShadedGraphicsCacheMesh dynamicGcmToPick)
        {
            staticEdgeGCM = null;
            staticPointGCM = null;
            staticGcmToPick = null;

            dynamicEdgeGCM = null;
            dynamicPointGCM = null;
            dynamicGcmToPick = null;

            // Unlike the static version, a hatch mesh still missing after the rebuild returns
            // false with every output null.
            MeshCollection pair = GetMeshCollection(MeshTypes.BrepCrossHatchMesh);
            if (pair == null)
            {
                UpdateMeshes();
                pair = GetMeshCollection(MeshTypes.BrepCrossHatchMesh);
                if (pair == null)
                {
                    return false;
                }
            }

            staticEdgeGCM = pair.ScreenMeshEdgeGCM;
            staticPointGCM = pair.ScreenMeshPointGCM;
            staticGcmToPick = pair.ShadedMeshGCM;

            // Indicates that object is a moveable graphic containing the current moveable node (see MoveObject::move)
            return false;
        }

        public override bool HideIfNotTopLevel()
        {
            return false;
        }

        /// <summary>
        /// When geometry is invalid, inputs with invalid geometry are updated first, then this
        /// object is marked valid and downstream nodes invalidated, before the base evaluation
        /// runs.
        /// </summary>
        public override void Evaluate()
        {
            if (BrepExec == null)
                return;

            if (IsValid(ValidationTypes.Geometry) == false)
            {
                foreach (var inputNode in GetInputs())
                {
                    if (!inputNode.IsValid(ValidationTypes.Geometry))
                        inputNode.UpdateNode();
                }
                Validate(ValidationTypes.Geometry);
                InvalidateForward(ValidationTypes.Geometry);
            }
            base.Evaluate();
        }

        /// <summary>
        /// Colours each shaded-mesh vertex by its signed distance to the nearest mesh locked for
        /// reverse engineering; the colours are written into the vertex normal array in place of
        /// normals.
        /// </summary>
        public void CalculateDeviationColorsForBrepMeshVertices(ShadedGraphicsCacheMesh shadedGCM)
        {
            if (GetMeshCollection(MeshTypes.StaticNURBSBrepMesh) == null)
            {
                IwAssert.Fails();
                return;
            }
            IwTArray<VPGAMeshObject> childMeshObjects = Global.OpenContext.GraphicObjContainer
                            .GetChildrenRecursive<VPGAMeshObject>();

            IwTArray<IwMesh> meshes = [];
            IwTArray<IwAxis2Placement> transforms = [];
            foreach (VPGAMeshObject mo in childMeshObjects)
            {
                // Each locked mesh is kept with the inverse of its placement, which brings points
                // into that mesh's own space.
                if (mo.LockedDownForReverseEngineering)
                {
                    meshes.Add(mo.Mesh);
                    transforms.Add(mo.NodePlacement.Invert());
                }
            }

            if (meshes.Size == 0)
            {
                IwAssert.Fails();
            }

            IwAxis2Placement transform = NodePlacement;

            ShaderVBMesh shaderMesh2 = shadedGCM.Mesh.VBMesh;

            IwTArray<IwVector3f> vertices = shaderMesh2.Vertices;
            IwTArray<IwVector3f> normals = shaderMesh2.Normals;

            if (vertices.Size != normals.Size) IwAssert.Fails();

            var outsideRed = Global.PlatformSettings.OutsideRed.DistanceInUnits;
            var outInterval = Global.PlatformSettings.OutsideGreenDeviation.DistanceInUnits;
            var insideInterval = Global.PlatformSettings.InsideGreenDeviation.DistanceInUnits;
            var insideBlue = Global.PlatformSettings.InsideBlue.DistanceInUnits;

            for (int vIndex = 0; vIndex < vertices.Size; ++vIndex)
            {
                IwVector3f vertex_as_f3 = vertices[vIndex];

                // with each brep vertex, find the closest point from the artister meshes

                IwVector3d vtx3d = new IwVector3d(vertex_as_f3);
                // Vertices are in node space; this object's placement takes them to world space
                // before each mesh's inverse placement is applied.
                IwVector3d pt = transform.TransformPoint(vtx3d);

                bool foundPt = false;
                double lastDev = double.MaxValue;
                double deviation = 0.0;
                for (int mIndex = 0; mIndex < meshes.Size; ++mIndex)
                {
                    Teltazo.SolidsSharp.Mesh.IwMesh mesh = meshes[mIndex];
                    var t = transforms[mIndex];
                    IwVector3d cpt = t.TransformPoint(pt);

                    bool foundClosepoint;
                    IwVector3d closestPoint;
                    double devTerm;
                    int faceIndex;
                    IwVector3d normal;
                    mesh.ClosestPointFindFaceNormal(cpt, mesh.Tolerance, null, out foundClosepoint, out closestPoint, out devTerm,
                        out faceIndex, out normal);
                    if (foundClosepoint)
                    {
                        foundPt = true;
                        vtx3d = cpt - closestPoint;
                        // The distance turns negative when the point lies behind the normal of the
                        // closest face.
                        if (vtx3d.Dot(normal) < 0) devTerm = -devTerm;

                        // The closest mesh wins by absolute distance and keeps its sign. Example:
                        // -0.2 beats 0.5.
                        if (Math.Abs(devTerm) < lastDev)
                        {
                            lastDev = Math.Abs(devTerm);
                            deviation = devTerm;
                        }
                    }
                }
                // No mesh found a closest point: the vertex is coloured black.
                if (!foundPt)
                {
                    IwVector3f blk = new IwVector3f(0, 0, 0);
                    normals[vIndex] = blk;
                    continue;
                }

                // convert deviation name to rgb
                IwVector3d rgb = HSLColor.ConvertDeviationToColor(deviation, outsideRed, outInterval, insideInterval, insideBlue);

                normals[vIndex] = new IwVector3f(rgb);
            }
            shaderMesh2.Normals = normals;
            // The vertices are flagged as changed after the normal array is replaced.
            shaderMesh2.VerticesHaveChanged = true;
        }

        /// <summary>Creates the shaded and edge meshes of a brep object</summary>
        public static void CreateMeshesOfBrep(VPGABrepObject brepObject, bool bOutputEdges,
            out ShadedGraphicsCacheMesh shadedGCM, out ScreenSpaceEdgeGCM edgeGCM)
        {
            // Forwards to the full overload with the object's name and import ordinal as the
            // labels.
            CreateMeshesOfBrep(brepObject, brepObject.Name, brepObject.TessellationImportOrdinal, bOutputEdges,
                out shadedGCM, out edgeGCM);
        }

        /// <summary>
        /// Tessellates every face of the brep into the object's face caches and merges them into
        /// the shaded mesh (and the edge mesh when asked). Chord height and edge length are world
        /// sizes divided by the world scale. A face that fails is left out of the mesh and kept in
        /// TessellationFailures; the name and import ordinal label the warning.
        /// </summary>
        public static void CreateMeshesOfBrep(VPGABrepObject brepObject, string name, int importOrdinal, bool bOutputEdges,
            out ShadedGraphicsCacheMesh shadedGCM, out ScreenSpaceEdgeGCM edgeGCM)
        {
            IwBrep brep = brepObject.Brep;
            double worldScale = brepObject.RefreshTessellationWorldScale();
            // Example: reference size 200, chord height 0.3 percent and world scale 2 give 200 ×
            // 0.3 / 100 / 2 = 0.3 in local units.
            double chordHeight = brepObject.TessellationReferenceSize * brepObject.ChordHeightPercent / 100.0 / worldScale;
            // A zero maximum edge length stays zero after the division.
            double maxEdgeLength = brepObject.MaxEdgeLengthAbsolute / worldScale;
            IwTess tess = brepObject.CreateBrepTessellator(
                new IwCurveTessDriver(0, chordHeight, brepObject.AngleToleranceDeg, maxEdgeLength, .0001, false),
                new IwSurfaceTessDriver(chordHeight, brepObject.AngleToleranceDeg, maxEdgeLength, 0.0, .001, 0.0));
            tess.TessellationPerformance = brepObject.TessellationPerformance;

            IwBrepGraphicsCacheContainer container = brepObject.BrepGraphicsCacheContainer;
            // Clearing first means caches from the previous tessellation are gone even for faces
            // that fail this time.
            container.Clear();
            IwTArray<IwMaterialInstance> materials = brepObject.MaterialInstances?.GetChildren<IwMaterialInstance>();
            // Each face is output as a mesh, which the output keeps as that face's cache in the
            // container; the shaded mesh below is built from those caches.
            var output = new IwShadedOpenGLPolygonOutput(container, brep, materials) { m_eOutputType = IwPolygonOutputType.TriangleMesh };

            // With parallel processing off everything runs on one thread; otherwise the limit is
            // one more than the tessellator's thread count.
            var options = new ParallelOptions { MaxDegreeOfParallelism = Global.PlatformSettings.ParallelProcessingOn ? tess.NumberThreads + 1 : 1 };
            // Phase 1 prepares the whole brep once; phases 2 and 3 then run per face in parallel.
            tess.Phase1SetupBrepMT(brep, options, out _, null);
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            brep.GetFaces(faces);
            var failures = new System.Collections.Concurrent.ConcurrentBag<BrepFaceTessellationFailure>();
            Parallel.For(0, faces.Size, options, index =>
            {
                IwFace face = faces[index];
                bool success = tess.Phase2CreateFacePolygons(face) == IwStatus.Success
                    && tess.OutputFacePolygons(face, output) == IwStatus.Success;
                // Phase 3 runs whether or not the face succeeded, so each face's polygons are
                // released.
                tess.Phase3DeleteFacePolygons(face);
                if (!success)
                    failures.Add(new BrepFaceTessellationFailure(index + 1, face.UniqueId, "The face could not be tessellated."));
            });
            // Failures are sorted by 1-based face number because parallel completion order varies;
            // the stored list replaces any earlier one, including entries from
            // OnGraphicCacheUpdateFailed.
            brepObject.m_tessellationFailures = failures.OrderBy(failure => failure.FaceNumber).ToList().AsReadOnly();
            if (!failures.IsEmpty)
                IwAssert.Warning($"{failures.Count} face(s) of {name} (import {importOrdinal}) could not be tessellated.");

            // The shaded mesh, and the edge mesh when asked for, are merged from the face caches
            // only after every face has finished.
            IwMultiMeshOpenGLPolygonOutput.GenerateMeshsFromFGC(brepObject, container.m_faceCaches, bOutputEdges, out shadedGCM, out edgeGCM);
            brepObject.OnBrepGraphicsCacheContainerUpdated();
        }

        /// <summary>Creates the control polygon mesh of a brep</summary>
        public static void CreateControlPolygonMeshOfBrep(VPGABrepObject brepObject, IwBrep? brep,
            out ScreenSpaceEdgeGCM edges, out ScreenSpacePointGCM vertices)
        {
            // Gathers control-polygon edge vertices from each B-spline surface; other surface
            // kinds add nothing.
            IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
            brep.GetSurfaces(surfaces);

            int nSurf = surfaces.Size;

            IwTArray<IwVector3d> edgeVertices = new IwTArray<IwVector3d>();

            for (int i = 0; i < nSurf; ++i)
            {
                if (surfaces[i] is IwBSplineSurface bs)
                {
                    bs.GetEdgeVerticesFromControlPolySurface(edgeVertices);
                }
            }
            edges = ScreenSpaceEdgeGCM.CreateInFactory(
                IwColor.FromScRgb(1.0f, 0.8f, 0.5097585f, 0.31164333f), GraphicsCacheObjType.CrossHatch, false);
            edges.SizeInPixelUnitsScaleFactor = 0.5;
            vertices = ScreenSpacePointGCM.CreateInFactory(
                IwColor.FromScRgb(1.0f, 0.8f, 0.7097585f, 0.8116433f), GraphicsCacheObjType.CrossHatch);
            vertices.SizeInPixelUnits *= 0.8;

            int size = edgeVertices.Size;
            var unique_pnts = new HashSet<IwVector3d>();
            for (int j = 0; j < size; ++j)
            {
                IwVector3d pnt = edgeVertices[j];
                // Every point feeds the line mesh, which reads them as pairs; only first
                // occurrences feed the point mesh, judged by IwVector3d equality in the HashSet.
                edges.Mesh.VBMesh.Vertices.Add((IwVector3f)pnt);
                if (!unique_pnts.Contains(pnt))
                {
                    vertices.Mesh.VBMesh.Vertices.Add((IwVector3f)pnt);
                    unique_pnts.Add(pnt);
                }
            }

            edges.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
            vertices.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
        }

        /// <summary>Creates the vertex point mesh of a brep</summary>
        public static void CreateVertexMeshOfBrep(VPGABrepObject brepObject, out ScreenSpacePointGCM graphicsCacheMesh)
        {
            // First collects each vertex's point and id, then looks each vertex up again by id to
            // decide whether it gets a point; point indices run consecutively over the kept
            // vertices only.
            IwTArray<int> vertexIds = new IwTArray<int>();
            IwTArray<IwVector3f> vertexPoints = new IwTArray<IwVector3f>();

            IwTArray<IwVertex> brepVertices = new IwTArray<IwVertex>();
            brepObject.Brep.GetVertices(brepVertices);
            foreach (IwVertex vertex in brepVertices)
            {
                vertexPoints.Add((IwVector3f)vertex.Point);
                vertexIds.Add(vertex.UniqueId);
            }
            brepObject.OnBrepGraphicsCacheContainerUpdated();

            ScreenSpacePointGCM pointGCM = ScreenSpacePointGCM.CreateInFactory(ConvertColors.IwColorFromWMColor(Colors.Black), GraphicsCacheObjType.Points);
            pointGCM.UseBrepSizeSettings = true;
            pointGCM.ApplyConfiguredSizeInPixelUnits();

            IwBrep brep = brepObject.Brep;
            IwTArray<IwEdge> vertexEdges = new IwTArray<IwEdge>();
            int pointIndex = 0;
            for (int index = 0; index < vertexIds.Size; ++index)
            {
                int vertexId = vertexIds[index];
                IwVertex vertex = brep.GetVertexFromID(vertexId);
                if (vertex == null)
                    continue;

                vertex.GetEdges(vertexEdges);
                // A vertex is drawn when it touches no seam edge, or when it has more than two
                // regular edges. Example: one seam and two regular edges is skipped; one seam and
                // three regular edges is kept.
                int regularEdges = 0;
                int seamEdges = 0;
                foreach (IwEdge edge in vertexEdges)
                {
                    if (edge.IsSeamEdge())
                        seamEdges++;
                    else
                        regularEdges++;
                }

                // skip vertices that only lie on seams
                if (seamEdges <= 0 || regularEdges > 2)
                {
                    pointGCM.Mesh.VBMesh.Vertices.Add(vertexPoints[index]);
                    pointGCM.Mapper.AddMapping(vertexId, pointIndex++);
                }
            }

            pointGCM.CacheType = GraphicsCacheObjType.Points;
            pointGCM.GenerateMesh(BuiltInVulkanEffects.FlatPoint);
            graphicsCacheMesh = pointGCM;
        }

        /// <summary>Creates the edge curve mesh of a brep</summary>
        public static void CreateCurveMeshOfBrep(VPGABrepObject brepObject, SurfaceDisplayType SurfaceDisplayType, out ScreenSpaceEdgeGCM graphicsCacheMesh)
        {
            // Tessellates each visible non-seam edge into a polyline and turns it into line
            // segments mapped back to the edge id, with the edge's topology type stored per
            // segment.
            IwTArray<int> edgeIds = new IwTArray<int>();
            IwTArray<int> pointCounts = new IwTArray<int>();
            IwTArray<IwVector3f> points = new IwTArray<IwVector3f>();
            IwTArray<IwEdgeType> edgeTypes = new IwTArray<IwEdgeType>();

            double scale = brepObject.RefreshTessellationWorldScale();
            // Chord height is the curve chord value divided by the world scale, and the
            // edge-length limit is divided the same way.
            double chordHeight = brepObject.CurveChordHeightPercent / scale;
            double angleToleranceDeg = brepObject.CurveAngleToleranceDeg;
            double maxEdgeLength = brepObject.MaxEdgeLengthAbsolute / scale;

            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            brepObject.Brep.GetEdges(edges);
            int edgeCount = edges.Size;
            IwTArray<IwVector3d> tessPoints = new IwTArray<IwVector3d>();

            for (int index = 0; index < edgeCount; ++index)
            {
                IwEdge edge = edges[index];
                if (!edge.IsVisible || edge.IsSeamEdge())
                    continue;

                IwCurve curve = edge.Curve;
                IwExtent1d interval = edge.Interval;
                IwExtent1d naturalInterval = curve.NaturalInterval;
                // clamp the edge interval to the curve's natural interval
                if (interval.Min < naturalInterval.Min)
                {
                    // Clamping writes the narrowed interval back onto the edge, so the brep itself
                    // changes.
                    interval.Min = naturalInterval.Min;
                    edge.Interval = interval;
                }
                if (interval.Max > naturalInterval.Max)
                {
                    interval.Max = naturalInterval.Max;
                    edge.Interval = interval;
                }

                curve.TessellateByBisection(interval, null, IwSrfParamType.U, 0, chordHeight, angleToleranceDeg, maxEdgeLength, false, null, tessPoints);

                // Manifold is tested first, then lamina, then wire; anything else is non-manifold.
                if (edge.IsManifold())
                    edgeTypes.Add(IwEdgeType.Manifold);
                else if (edge.IsLamina())
                    edgeTypes.Add(IwEdgeType.Lamina);
                else if (edge.IsWire())
                    edgeTypes.Add(IwEdgeType.Wire);
                else
                    edgeTypes.Add(IwEdgeType.NonManifold);

                edgeIds.Add(edge.UniqueId);
                pointCounts.Add(tessPoints.Size);
                for (int pointIndex = 0; pointIndex < tessPoints.Size; ++pointIndex)
                    points.Add((IwVector3f)tessPoints[pointIndex]);
            }

            edgeIds.SetSizeExact(edgeIds.Size);
            pointCounts.SetSizeExact(pointCounts.Size);
            points.SetSizeExact(points.Size);

            ScreenSpaceEdgeGCM edgeGCM = ScreenSpaceEdgeGCM.CreateInFactory(brepObject.EdgeColor, GraphicsCacheObjType.Edges, false);
            edgeGCM.UseBrepSizeSettings = true;
            edgeGCM.ApplyConfiguredSizeInPixelUnits();
            edgeGCM.SizeInPixelUnitsScaleFactor = 1.0;

            int segmentIndex = 0;
            int offset = 0;
            // An edge with n points gives n minus 1 segments of two vertices each. Example: 4
            // points at offset 10 produce pairs (10,11), (11,12), (12,13) and three mappings to
            // the edge id, then the offset moves to 14.
            for (int index = 0; index < edgeIds.Size; ++index)
            {
                int count = pointCounts[index];
                for (int pointIndex = 1; pointIndex < count; ++pointIndex)
                {
                    edgeGCM.Mesh.VBMesh.Vertices.Add(points[offset + pointIndex - 1]);
                    edgeGCM.Mesh.VBMesh.Vertices.Add(points[offset + pointIndex]);
                    edgeGCM.Mapper.AddMapping(edgeIds[index], segmentIndex++);
                    edgeGCM.EdgeTypes.Add(edgeTypes[index]);
                }
                offset += count;
            }

            edgeGCM.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
            graphicsCacheMesh = edgeGCM;
        }

        /// <summary>Creates the silhouette curve mesh of a brep for the active camera</summary>
        public static void CreateSilhouetteCurveMeshOfBrep(VPGABrepObject brepObject, out ScreenSpaceEdgeGCM graphicsCacheMesh)
        {
            // Returns a null mesh without work when silhouettes are already valid.
            graphicsCacheMesh = null;
            if (brepObject.IsValid(ValidationTypes.SilhouetteCurvesGraphics))
                return;

            double scale = brepObject.RefreshTessellationWorldScale();
            double chordHeight = brepObject.CurveChordHeightPercent / scale;
            double angleToleranceDeg = brepObject.CurveAngleToleranceDeg;
            double maxEdgeLength = brepObject.MaxEdgeLengthAbsolute / scale;

            IwTArray<IwFace> faces = brepObject.Brep.GetFaces();

            bool isPerspective = Global.ActiveViewport.Camera.IsPerspectiveProjection;
            IwVector3d[] point_or_vector = new IwVector3d[2];
            if (isPerspective)
            {
                IwVector3d point = Global.ActiveViewport.Camera.EyePoint;
                point_or_vector[0] = point;
            }
            else
            {
                IwVector3d dir = Global.ActiveViewport.Camera.LookAtPoint - Global.ActiveViewport.Camera.EyePoint;
                point_or_vector[0] = dir;
            }

            IwTArray<IwVector3d> tessPoints = new IwTArray<IwVector3d>();
            IwTArray<IwCurve> silhouetteCurves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> otherCurves = new IwTArray<IwCurve>();
            int curveIndex = 0;

            ScreenSpaceEdgeGCM edgeGCM = ScreenSpaceEdgeGCM.CreateInFactory(brepObject.EdgeColor, GraphicsCacheObjType.Edges, false);
            edgeGCM.IsSilhouetteCurve = true;
            edgeGCM.UseBrepSizeSettings = true;
            edgeGCM.ApplyConfiguredSizeInPixelUnits();
            edgeGCM.SizeInPixelUnitsScaleFactor = 1.0;

            int segmentIndex = 0;
            foreach (IwFace face in faces)
            {
                // Each face yields silhouette curves and other curves for the camera; only
                // silhouette curves are drawn, and both lists are disposed before the next face.
                face.ComputeSilhouettesOfFace(point_or_vector, isPerspective, brepObject.Brep.Tolerance, silhouetteCurves, otherCurves);
                foreach (IwCurve curve in silhouetteCurves)
                {
                    IwExtent1d interval = curve.NaturalInterval;
                    curve.TessellateByBisection(interval, null, IwSrfParamType.U, 0, chordHeight, angleToleranceDeg, maxEdgeLength, false, null, tessPoints);
                    // The index is incremented before mapping, so the first curve's segments map
                    // to 1.
                    curveIndex++;
                    for (int pointIndex = 1; pointIndex < tessPoints.Size; ++pointIndex)
                    {
                        edgeGCM.Mesh.VBMesh.Vertices.Add((IwVector3f)tessPoints[pointIndex - 1]);
                        edgeGCM.Mesh.VBMesh.Vertices.Add((IwVector3f)tessPoints[pointIndex]);
                        edgeGCM.Mapper.AddMapping(curveIndex, segmentIndex++);
                        edgeGCM.EdgeTypes.Add(IwEdgeType.Manifold);
                    }
                }
                silhouetteCurves.DisposeContents<IwCurve>();
                otherCurves.DisposeContents<IwCurve>();
            }

            edgeGCM.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
            graphicsCacheMesh = edgeGCM;
        }

        /// <summary>Creates the cross hatch mesh of a brep</summary>
        public static void CreateCrossHatchMeshOfBrep(VPGABrepObject brepObject, IwBrep brep, SurfaceDisplayType SurfaceDisplayType,
            double chordHeightTolerance, double angleToleranceDeg, double hatchDistance, out ScreenSpaceEdgeGCM graphicsCacheMesh)
        {
            // Two passes: hatch polylines are computed per face in parallel and stored on each
            // face's cache, then one serial pass joins them into a single line mesh.
            graphicsCacheMesh = null;
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            brep.GetFaces(faces);

            int maxConcurrency = Global.PlatformSettings.ParallelProcessingOn
                ? IwParallelWorkBudget.AvailableThreads
                : 1;
            ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = maxConcurrency };

            DisplayParameters displayParam = new DisplayParameters();
            displayParam.m_curveAngleTolDeg = angleToleranceDeg;
            displayParam.m_curveChordHeight = chordHeightTolerance;
            displayParam.m_curveDisplay = (CurveDisplayType)SurfaceDisplayType;
            displayParam.m_hatchDistance = hatchDistance;

            brep.EditingEnabled = false;
            int faceCount = faces.Size;
            IwParallelWorkBudget.For(0, faceCount, options, index =>
            {
                IwFace face = faces[index];
                IwTArray<int> hatchPointCounts = new IwTArray<int>();
                IwTArray<IwVector3d> hatchPoints = new IwTArray<IwVector3d>();
                face.CreateXHatch(displayParam, hatchPointCounts, hatchPoints);
                IwFaceGraphicsCacheAttribute cache = brepObject.BrepGraphicsCacheContainer.GetCacheFromFaceID(face.UniqueId);
                // Faces without a cache get a new one attached to the container.
                if (cache == null)
                    cache = new IwFaceGraphicsCacheAttribute(brepObject.BrepGraphicsCacheContainer, face.UniqueId);
                cache.UpdateHatch(hatchPointCounts, hatchPoints);
            });

            ScreenSpaceEdgeGCM edgeGCM = null;
            MeshMapper mapper = new MeshMapper();
            // The segment index runs across all faces, so mapping indices are global to the
            // shared mapper.
            int segmentIndex = 0;
            for (int faceIndex = 0; faceIndex < faceCount; ++faceIndex)
            {
                if (edgeGCM == null)
                {
                    edgeGCM = ScreenSpaceEdgeGCM.CreateInFactory(Global.PlatformSettings.BrepCrossHatchColor, GraphicsCacheObjType.CrossHatch, false);
                    edgeGCM.SizeInPixelUnits = Global.PlatformSettings.BrepEdgeSize / 2.0;
                }

                int faceId = faces[faceIndex].UniqueId;
                IwFaceGraphicsCacheAttribute cache = brepObject.BrepGraphicsCacheContainer.GetCacheFromFaceID(faceId);
                if (cache == null)
                    continue;

                // For a polyline of count points this emits the first point, each point before the
                // last twice, then the last point. Example with p0, p1, p2: pairs (p0,p0),
                // (p0,p1), (p1,p2) and three mappings to the face id.
                int offset = 0;
                foreach (int count in cache.m_hatchCurvePointCounts)
                {
                    edgeGCM.Mesh.VBMesh.Vertices.Add(cache.m_hatchPoints[offset]);
                    for (int pointIndex = 0; pointIndex < count - 1; ++pointIndex)
                    {
                        IwVector3f point = cache.m_hatchPoints[pointIndex + offset];
                        edgeGCM.Mesh.VBMesh.Vertices.Add(point);
                        mapper.AddMapping(faceId, segmentIndex++);
                        edgeGCM.Mesh.VBMesh.Vertices.Add(point);
                    }
                    edgeGCM.Mesh.VBMesh.Vertices.Add(cache.m_hatchPoints[offset + count - 1]);
                    mapper.AddMapping(faceId, segmentIndex++);
                    offset += count;
                }
            }

            // With no faces no mesh is created and the output stays null.
            if (edgeGCM != null)
            {
                edgeGCM.Mapper = mapper;
                edgeGCM.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
                graphicsCacheMesh = edgeGCM;
            }
            brepObject.OnBrepGraphicsCacheContainerUpdated();
        }

        /// <summary>Creates the polygon outline primitives of the tessellated brep faces</summary>
        public static void CreatePolygonEdgeMeshOfBrep(VPGABrepObject brepObject, IwBrep brep, out GraphicsCachePrimitiveList edges)
        {
            // Outlines every polygon of each visible face cache as a closed black polyline that
            // cannot be picked.
            GraphicsCachePrimitiveList primitives = GraphicsCachePrimitiveList.CreateInFactory();
            primitives.ZBufferEnabled = true;
            primitives.NotPickable = true;

            IwTArray<IwFaceGraphicsCacheAttribute> faceCaches = brepObject.BrepGraphicsCacheContainer.m_faceCaches;
            IwTArray<IwVector3d> polyline = new IwTArray<IwVector3d>();
            foreach (IwFaceGraphicsCacheAttribute cache in faceCaches)
            {
                if (cache == null || cache.m_hidden)
                    continue;

                int polygonCount = cache.m_vertexCounts.Size;
                int start = 0;
                for (int polygonIndex = 0; polygonIndex < polygonCount; ++polygonIndex)
                {
                    int count = cache.m_vertexCounts[polygonIndex];
                    int last = start + count - 1;

                    // close the polygon by starting at its last vertex
                    polyline.ReSet();
                    // Example: vertex indices a, b, c give the polyline c, a, b, c.
                    polyline.Add(cache.m_3DPoints[cache.m_vertexIndices[last]]);
                    for (int vertexIndex = start; vertexIndex < start + count; ++vertexIndex)
                        polyline.Add(cache.m_3DPoints[cache.m_vertexIndices[vertexIndex]]);

                    primitives.AddPolyLine(polyline, 1.0, System.Drawing.Color.Black, false, false);
                    start += count;
                }
            }
            edges = primitives;
        }

        /// <summary>Creates the surface normal lines along the knot lines of the brep surfaces</summary>
        public static void CreateNormalsOfBrepMesh(VPGABrepObject brepObject, IwBrep brep, out ScreenSpaceEdgeGCM edges)
        {
            IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
            brep.GetSurfaces(surfaces);

            ScreenSpaceEdgeGCM edgeGCM = ScreenSpaceEdgeGCM.CreateInFactory(
                IwColor.FromScRgb(1.0f, 0.3f, 0.5097585f, 0.8116433f), GraphicsCacheObjType.CrossHatch, false);
            edgeGCM.SizeInPixelUnitsScaleFactor = 0.5;

            // Each knot span is sampled that many times from its start; the span end is the next
            // span's first sample.
            int samplesPerSpan = brepObject.NormalsPerSpan + 1;
            IwTArray<double> uKnots = new IwTArray<double>();
            IwTArray<double> vKnots = new IwTArray<double>();

            for (int surfaceIndex = 0; surfaceIndex < surfaces.Size; ++surfaceIndex)
            {
                if (surfaces[surfaceIndex] is not IwBSplineSurface surface)
                    continue;

                uKnots.ReSet();
                vKnots.ReSet();
                surface.GetKnots(IwSrfParamType.U, uKnots);
                surface.GetKnots(IwSrfParamType.V, vKnots);
                IwExtent1d uRange = new IwExtent1d(uKnots[0], uKnots.LastElement);
                IwExtent1d vRange = new IwExtent1d(vKnots[0], vKnots.LastElement);

                // normal length from the average knot span
                double normalLength = 0.0;
                int uCount = uKnots.Size;
                int vCount = vKnots.Size;
                for (int index = 0; index < uCount - 1; ++index)
                    normalLength += Math.Abs(uKnots[index + 1] - uKnots[index]);
                for (int index = 0; index < vCount - 1; ++index)
                    normalLength += Math.Abs(vKnots[index + 1] - vKnots[index]);
                // Length is ten times the knot-difference sum over the total knot count. Example:
                // u and v knots both 0, 0, 1, 1 give (1 + 1) / 8 × 10 = 2.5. A zero result becomes
                // 1.
                normalLength /= uCount + (double)vCount;
                normalLength *= 10.0;
                if (IwMath.IsZero(normalLength))
                    normalLength = 1.0;

                for (int span = 0; span < uCount - 1; ++span)
                {
                    for (int sample = 0; sample < samplesPerSpan; ++sample)
                    {
                        double u = uKnots[span] + sample * (uKnots[span + 1] - uKnots[span]) / samplesPerSpan;
                        // U samples are drawn along v = 0 and along the last v knot; the V samples
                        // below run along u = 0 and the last u knot.
                        IwVector2d uv = new IwVector2d(u, 0);
                        IwVector3d normal = new IwVector3d(0, 0, 0);
                        surface.EvaluateNormal(uv, true, true, out normal);
                        IwVector3d point = new IwVector3d(0, 0, 0);
                        surface.EvaluatePoint(uv, out point);
                        edgeGCM.Mesh.VBMesh.Vertices.Add((IwVector3f)point);
                        edgeGCM.Mesh.VBMesh.Vertices.Add((IwVector3f)(point + normal * normalLength));

                        uv = new IwVector2d(u, vRange.Max);
                        surface.EvaluateNormal(uv, true, true, out normal);
                        surface.EvaluatePoint(uv, out point);
                        edgeGCM.Mesh.VBMesh.Vertices.Add((IwVector3f)point);
                        edgeGCM.Mesh.VBMesh.Vertices.Add((IwVector3f)(point + normal * normalLength));
                    }
                }

                for (int span = 0; span < vCount - 1; ++span)
                {
                    for (int sample = 0; sample < samplesPerSpan; ++sample)
                    {
                        double v = vKnots[span] + sample * (vKnots[span + 1] - vKnots[span]) / samplesPerSpan;
                        IwVector2d uv = new IwVector2d(0, v);
                        IwVector3d normal = new IwVector3d(0, 0, 0);
                        surface.EvaluateNormal(uv, true, true, out normal);
                        IwVector3d point = new IwVector3d(0, 0, 0);
                        surface.EvaluatePoint(uv, out point);
                        edgeGCM.Mesh.VBMesh.Vertices.Add((IwVector3f)point);
                        edgeGCM.Mesh.VBMesh.Vertices.Add((IwVector3f)(point + normal * normalLength));

                        uv = new IwVector2d(uRange.Max, v);
                        surface.EvaluateNormal(uv, true, true, out normal);
                        surface.EvaluatePoint(uv, out point);
                        edgeGCM.Mesh.VBMesh.Vertices.Add((IwVector3f)point);
                        edgeGCM.Mesh.VBMesh.Vertices.Add((IwVector3f)(point + normal * normalLength));
                    }
                }
            }

            edgeGCM.GenerateMesh(BuiltInVulkanEffects.RoundedLine);
            edges = edgeGCM;
        }

        /// <summary>
        /// Builds one mesh kind into up to three caches (shaded, edge, point), attaches materials
        /// to the shaded cache, adds cross-section caches while sectioning is on, and hands them
        /// all to AssignMeshCollection for that kind. Does nothing without a brep.
        /// </summary>
        public void CreateMesh(MeshTypes hMeshToCreate)
        {
            VPGABrepObject brep_object = this;

            if (brep_object.Brep == null) return;

            ShadedGraphicsCacheMesh? sGCM = null;
            ScreenSpaceEdgeGCM? edgeGCM = null;
            ScreenSpacePointGCM? sPGCM = null;

            if (hMeshToCreate == MeshTypes.SilhouetteCurvesMesh)
            {
                CreateSilhouetteCurveMeshOfBrep(brep_object, out edgeGCM);
            }

            if (hMeshToCreate == MeshTypes.StaticNURBSBrepMesh)
            {
                // Unique ids are regenerated before the static build, since the shaded, curve and
                // vertex meshes all map by id.
                brep_object.Brep.IDMappersGenerateUniqueIDs();

                // With faces hidden no shaded mesh is built, so the shaded cache stays null.
                if (brep_object.HideFaces == false)
                {
                    CreateMeshesOfBrep(brep_object, brep_object.Name, brep_object.TessellationImportOrdinal, false, out sGCM, out _);
                }

                CreateCurveMeshOfBrep(brep_object, brep_object.SurfaceInfoDisplay, out edgeGCM);

                CreateVertexMeshOfBrep(brep_object, out sPGCM);
            }

            // The polygon preview lives in the graphic cache's primitive list, so the collection
            // assigned below gets nulls for this kind.
            if (hMeshToCreate == MeshTypes.BrepPolygonEdges && brep_object.PolygonPreviewOn == true)
            {
                CreatePolygonEdgeMeshOfBrep(brep_object, brep_object.Brep, out var energies);

                brep_object.GraphicCache.ClearPrimitives(true);
                brep_object.GraphicCache.AddPrimitiveList(energies);
            }

            if (hMeshToCreate == MeshTypes.BrepCrossHatchMesh)
            {
                if (brep_object.SurfaceInfoDisplay == SurfaceDisplayType.SurfaceKnots ||
                    brep_object.SurfaceInfoDisplay == SurfaceDisplayType.ParameterSpaceCurves ||
                    brep_object.SurfaceInfoDisplay == SurfaceDisplayType.SurfaceCrossHatch
                )
                {

                    double scale = brep_object.RefreshTessellationWorldScale();
                    // Example: a curve chord of 0.1 percent at world scale 1 passes 0.001, and a
                    // hatch distance of 5 passes 0.05.
                    CreateCrossHatchMeshOfBrep(brep_object, brep_object.Brep, brep_object.SurfaceInfoDisplay,
                        brep_object.CurveChordHeightPercent / (100.0 * scale),
                        brep_object.CurveAngleToleranceDeg,
                        brep_object.HatchDistance / (100.0 * scale),
                        out edgeGCM);
                }
            }

            if (hMeshToCreate == MeshTypes.ControlPolygonMesh)
            {
                CreateControlPolygonMeshOfBrep(brep_object, brep_object.Brep, out edgeGCM, out sPGCM);
            }

            if (hMeshToCreate == MeshTypes.NormalsOfBrepMesh)
            {
                CreateNormalsOfBrepMesh(brep_object, brep_object.Brep, out edgeGCM);
            }

            // The shaded cache gets the current instance list so face material ids resolve against
            // it.
            if (sGCM != null && brep_object.MaterialInstances is not null)
            {
                sGCM.Materials = brep_object.MaterialInstances.GetChildren<IwMaterialInstance>();
            }

            ShadedGraphicsCacheMesh? crossSectionSurfaceGCM = null;
            ScreenSpaceEdgeGCM? crossSectionScreenSpaceGCM = null;
            if (Global.OpenContext.GraphicObjContainer.SectioningActive)
            {
                crossSectionScreenSpaceGCM = GraphicObjContainer.CreateCrossSectionMesh(
                    sGCM,
                    edgeGCM!,
                    sPGCM!,
                    true,
                    out crossSectionSurfaceGCM,
                    brep_object);
            }
            brep_object.AssignMeshCollection(hMeshToCreate, sGCM, edgeGCM, sPGCM, crossSectionScreenSpaceGCM,
                crossSectionSurfaceGCM);
        }

        public void DeleteMesh(MeshTypes hMeshToDelete)
        {
            ClearMeshCollection(hMeshToDelete);
        }
    }
}
