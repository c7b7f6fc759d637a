/*
 * Builds or updates a texture-coordinate mapping on material instances from persisted command
 * parameters. The origin, Z axis, X seed and per-axis sizes are turned into a scaled orthonormal
 * placement by GetMappingToOutputPlacement. The inverse of that placement becomes the mapping's
 * transform, and InitializeFromTarget reverses the process from an existing mapping or from the
 * owner's bounds. Execution writes the mapping into every material-instance input and invalidates
 * shader graphics on the owning objects. During editing, a dictionary records each instance's
 * mapping and a copy before its first change; CancelEditing restores from it, and AcceptEditing
 * and Dispose release the copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.texturemappingcmd", 1)]
    public class TextureMappingCmd : AbstractInteractiveBrepCommand
    {
        /// <summary>
        /// Keyed by instance. beforeEdit is the mapping object the instance held when first
        /// recorded, or null if it had none; clone is a separate copy of its values. The field is
        /// not serialized and is null outside an editing session, which makes SaveMappingBeforeEdit
        /// do nothing.
        /// </summary>
        [NonSerialized]
        private Dictionary<IwMaterialInstance, (TextureMapping beforeEdit, TextureMapping clone)> m_mappingsBeforeEdit;

        /// <summary>
        /// The target is only the first material-instance input, but execution and invalidation
        /// loop over all of them, so extra inputs receive the mapping too.
        /// </summary>
        public IwMaterialInstance TargetMaterialInstance
        {
            get => GetInputs<IwMaterialInstance>().FirstOrDefault();
            set
            {
                // Assigning the same reference returns early, so the input is not removed and
                // added again.
                var previous = TargetMaterialInstance;
                if (ReferenceEquals(previous, value))
                    return;

                if (previous != null)
                    RemoveInput(previous);
                if (value != null)
                    AddInput(value);
            }
        }

        [Param(Title = "Projection", Default = TextureProjection.Triplanar)]
        [DialogDefaultable]
        public TextureProjection Projection
        {
            get => GetValue<TextureProjection>(nameof(Projection));
            set => SetValue(nameof(Projection), value);
        }

        [Param(Title = "Coordinate Space", Default = TextureCoordinateSpace.World)]
        [DialogDefaultable]
        public TextureCoordinateSpace CoordinateSpace
        {
            get => GetValue<TextureCoordinateSpace>(nameof(CoordinateSpace));
            set => SetValue(nameof(CoordinateSpace), value);
        }

        [Param(Title = "UV Set", Default = 0, Min = 0, Max = 7, Inc = 1)]
        [DialogDefaultable]
        public int UvSet
        {
            get => GetValue<int>(nameof(UvSet));
            set => SetValue(nameof(UvSet), value);
        }

        [DistanceParam(DistanceUnits.Centimeters, TabOrder = 1, Title = "Origin X",
            Default = 0, Inc = 1, ControlFlags = ParameterControlTypes.None)]
        [DialogDefaultable]
        public Distance OriginX
        {
            get => GetValue<Distance>(nameof(OriginX));
            // Only the numeric DistanceInUnits is kept; a new Distance is built from it, as in
            // every distance setter here.
            set => SetValue(nameof(OriginX), new Distance(value.DistanceInUnits));
        }

        [DistanceParam(DistanceUnits.Centimeters, TabOrder = 2, Title = "Origin Y",
            Default = 0, Inc = 1, ControlFlags = ParameterControlTypes.None)]
        [DialogDefaultable]
        public Distance OriginY
        {
            get => GetValue<Distance>(nameof(OriginY));
            set => SetValue(nameof(OriginY), new Distance(value.DistanceInUnits));
        }

        [DistanceParam(DistanceUnits.Centimeters, TabOrder = 3, Title = "Origin Z",
            Default = 0, Inc = 1, ControlFlags = ParameterControlTypes.None)]
        [DialogDefaultable]
        public Distance OriginZ
        {
            get => GetValue<Distance>(nameof(OriginZ));
            set => SetValue(nameof(OriginZ), new Distance(value.DistanceInUnits));
        }

        /// <summary>
        /// AxisX, AxisY and AxisZ give the placement's Z direction and need not be unit length,
        /// because GetMappingToOutputPlacement unitizes it. The default is (0,0,1).
        /// </summary>
        [Param(Title = "Axis X", Default = 0.0, Inc = 1.0,
            ControlFlags = ParameterControlTypes.None)]
        [DialogDefaultable]
        public double AxisX
        {
            get => GetValue<double>(nameof(AxisX));
            set => SetValue(nameof(AxisX), value);
        }

        [Param(Title = "Axis Y", Default = 0.0, Inc = 1.0,
            ControlFlags = ParameterControlTypes.None)]
        [DialogDefaultable]
        public double AxisY
        {
            get => GetValue<double>(nameof(AxisY));
            set => SetValue(nameof(AxisY), value);
        }

        [Param(Title = "Axis Z", Default = 1.0, Inc = 1.0,
            ControlFlags = ParameterControlTypes.None)]
        [DialogDefaultable]
        public double AxisZ
        {
            get => GetValue<double>(nameof(AxisZ));
            set => SetValue(nameof(AxisZ), value);
        }

        /// <summary>
        /// The Start values seed the X direction. Any part along the axis is removed by projection,
        /// so (1,0,0) and (1,0,5) give the same frame when the axis is (0,0,1).
        /// </summary>
        [Param(Title = "Start X", Default = 1.0, Inc = 1.0,
            ControlFlags = ParameterControlTypes.None)]
        [DialogDefaultable]
        public double StartX
        {
            get => GetValue<double>(nameof(StartX));
            set => SetValue(nameof(StartX), value);
        }

        [Param(Title = "Start Y", Default = 0.0, Inc = 1.0,
            ControlFlags = ParameterControlTypes.None)]
        [DialogDefaultable]
        public double StartY
        {
            get => GetValue<double>(nameof(StartY));
            set => SetValue(nameof(StartY), value);
        }

        [Param(Title = "Start Z", Default = 0.0, Inc = 1.0,
            ControlFlags = ParameterControlTypes.None)]
        [DialogDefaultable]
        public double StartZ
        {
            get => GetValue<double>(nameof(StartZ));
            set => SetValue(nameof(StartZ), value);
        }

        /// <summary>
        /// Sizes become the placement's per-axis scale. They are clamped again to 1e-12 when the
        /// placement is built.
        /// </summary>
        [DistanceParam(DistanceUnits.Centimeters, TabOrder = 4, Title = "Size X",
            Default = 100.0, Min = 1e-6, Inc = 1.0)]
        [DialogDefaultable]
        public Distance SizeX
        {
            get => GetValue<Distance>(nameof(SizeX));
            set => SetValue(nameof(SizeX), new Distance(value.DistanceInUnits));
        }

        [DistanceParam(DistanceUnits.Centimeters, TabOrder = 5, Title = "Size Y",
            Default = 100.0, Min = 1e-6, Inc = 1.0)]
        [DialogDefaultable]
        public Distance SizeY
        {
            get => GetValue<Distance>(nameof(SizeY));
            set => SetValue(nameof(SizeY), new Distance(value.DistanceInUnits));
        }

        [DistanceParam(DistanceUnits.Centimeters, TabOrder = 6, Title = "Size Z",
            Default = 100.0, Min = 1e-6, Inc = 1.0)]
        [DialogDefaultable]
        public Distance SizeZ
        {
            get => GetValue<Distance>(nameof(SizeZ));
            set => SetValue(nameof(SizeZ), new Distance(value.DistanceInUnits));
        }

        /// <summary>
        /// The UV scale, offset, rotation and tile sizes are copied into the mapping unchanged by
        /// UpdateTextureMapping.
        /// </summary>
        [Param(Title = "UV Scale U", Default = 1.0, Inc = 0.1)]
        [DialogDefaultable]
        public double UvScaleU
        {
            get => GetValue<double>(nameof(UvScaleU));
            set => SetValue(nameof(UvScaleU), value);
        }

        [Param(Title = "UV Scale V", Default = 1.0, Inc = 0.1)]
        [DialogDefaultable]
        public double UvScaleV
        {
            get => GetValue<double>(nameof(UvScaleV));
            set => SetValue(nameof(UvScaleV), value);
        }

        [Param(Title = "UV Offset U", Default = 0.0, Inc = 0.1)]
        [DialogDefaultable]
        public double UvOffsetU
        {
            get => GetValue<double>(nameof(UvOffsetU));
            set => SetValue(nameof(UvOffsetU), value);
        }

        [Param(Title = "UV Offset V", Default = 0.0, Inc = 0.1)]
        [DialogDefaultable]
        public double UvOffsetV
        {
            get => GetValue<double>(nameof(UvOffsetV));
            set => SetValue(nameof(UvOffsetV), value);
        }

        [Param(Title = "UV Rotation (Degrees)", Default = 0.0, Inc = 10)]
        [DialogDefaultable]
        public double UvRotationDegrees
        {
            get => GetValue<double>(nameof(UvRotationDegrees));
            set => SetValue(nameof(UvRotationDegrees), value);
        }

        [Param(Title = "Tile Size U", Default = 1.0, Min = 1e-6, Inc = 0.1)]
        [DialogDefaultable]
        public double TileSizeU
        {
            get => GetValue<double>(nameof(TileSizeU));
            set => SetValue(nameof(TileSizeU), value);
        }

        [Param(Title = "Tile Size V", Default = 1.0, Min = 1e-6, Inc = 0.1)]
        [DialogDefaultable]
        public double TileSizeV
        {
            get => GetValue<double>(nameof(TileSizeV));
            set => SetValue(nameof(TileSizeV), value);
        }

        [Param(Title = "Up Axis", Default = SignedMappingAxis.PositiveZ)]
        [DialogDefaultable]
        public SignedMappingAxis UpAxis
        {
            get => GetValue<SignedMappingAxis>(nameof(UpAxis));
            set => SetValue(nameof(UpAxis), value);
        }

        [Param(Title = "Triplanar Blend", Default = 1.0, Min = 0.0, Max = 32.0, Inc = 0.1)]
        [DialogDefaultable]
        public double TriplanarBlend
        {
            get => GetValue<double>(nameof(TriplanarBlend));
            set => SetValue(nameof(TriplanarBlend), value);
        }

        /// <summary>
        /// Leaves every parameter at its declared default; InitializeFromTarget is not called.
        /// </summary>
        public TextureMappingCmd(PartHistoryContainer parent)
            : base(parent)
        {
            IsCollapsedInTree = true;
        }

        public TextureMappingCmd(PartHistoryContainer parent, IwMaterialInstance targetMaterialInstance)
            : base(parent)
        {
            // The input must be added before InitializeFromTarget runs, because that method reads
            // the target through the inputs.
            TargetMaterialInstance = targetMaterialInstance;
            IsCollapsedInTree = true;
            InitializeFromTarget();
        }

        /// <summary>
        /// Goes two levels up: the instance's parent container, then that container's parent. The
        /// result is null if either step has another type.
        /// </summary>
        public AbsGeometricObject MappingOwner =>
            (TargetMaterialInstance?.Parent as IwMaterialInstanceContainer)?.Parent as AbsGeometricObject;

        /// <summary>
        /// Fills the parameters either from the target's current mapping or, when it has none, from
        /// the owner's world bounds. Without a mapping or an owner, the defaults stay.
        /// </summary>
        private void InitializeFromTarget()
        {
            var mapping = TargetMaterialInstance?.TextureMapping;
            if (mapping != null)
            {
                Projection = mapping.Projection;
                CoordinateSpace = mapping.CoordinateSpace;
                UvSet = mapping.UvSet;
                // UpdateTextureMapping stores the inverted placement, so inverting it again gives
                // the placement back. Absolute values drop the sign of a mirrored axis, because
                // sizes must be positive.
                var transform = mapping.MappingTransform.Invert();
                SetPlacementParameters(transform);
                SizeX = new Distance(Math.Abs(transform.Scale.x));
                SizeY = new Distance(Math.Abs(transform.Scale.y));
                SizeZ = new Distance(Math.Abs(transform.Scale.z));
                UvScaleU = mapping.Scale.x;
                UvScaleV = mapping.Scale.y;
                UvOffsetU = mapping.Offset.x;
                UvOffsetV = mapping.Offset.y;
                UvRotationDegrees = mapping.RotationDegrees;
                TileSizeU = mapping.TileSize.x;
                TileSizeV = mapping.TileSize.y;
                UpAxis = mapping.UpAxis;
                TriplanarBlend = mapping.TriplanarBlend;
            }
            else if (MappingOwner is { } owner)
            {
                // An invalid or empty box returns early and keeps the default placement and sizes.
                var bounds = owner.WorldSpaceBoundingBox;
                if (!bounds.IsValid() || bounds.IsEmpty)
                    return;

                CoordinateSpace = TextureCoordinateSpace.World;
                // The origin is the box centre. For example, Min (0,0,0) and Max (10,4,0) give an
                // origin of (5,2,0).
                SetPlacementParameters(new IwAxis2Placement((bounds.Min + bounds.Max) * 0.5));
                var diagonal = bounds.DiagonalVector;
                // A flat axis gets the largest extent, with a floor of 1. For a diagonal of
                // (10,4,0), defaultSize is 10, so the sizes are 10, 4 and 10 instead of a zero Z
                // size.
                var defaultSize = Math.Max(1.0,
                    Math.Max(diagonal.x, Math.Max(diagonal.y, diagonal.z)));
                SizeX = new Distance(diagonal.x > 1e-12 ? diagonal.x : defaultSize);
                SizeY = new Distance(diagonal.y > 1e-12 ? diagonal.y : defaultSize);
                SizeZ = new Distance(diagonal.z > 1e-12 ? diagonal.z : defaultSize);
            }
        }

        /// <summary>
        /// In these two spaces, the parameters are relative to the owner's frame rather than to
        /// world space.
        /// </summary>
        private bool UsesObjectFrame =>
            CoordinateSpace is TextureCoordinateSpace.Object or TextureCoordinateSpace.UV0;

        /// <summary>
        /// In an object-frame space, the placement matrix is composed with the owner's world
        /// matrix. Otherwise, or when there is no owner, the placement is already in world terms.
        /// </summary>
        public IwMatrix GetMappingToWorldTransform()
        {
            var mappingToOutput = GetMappingToOutputPlacement().GetIwMatrixWithScale();
            return UsesObjectFrame && MappingOwner != null
                ? AssemblyTransforms.Multiply(mappingToOutput, MappingOwner.WorldTransformMatrix)
                : mappingToOutput;
        }

        public IwAxis2Placement GetMappingToWorldPlacement() =>
            AssemblyTransforms.EditingPlacement(GetMappingToWorldTransform());

        /// <summary>
        /// Does the reverse of GetMappingToWorldTransform by applying the inverse of the owner's
        /// world matrix. A placement read from GetMappingToWorldPlacement and set back therefore
        /// leaves the parameters unchanged.
        /// </summary>
        public void SetMappingWorldPlacement(IwAxis2Placement placement)
        {
            var matrix = placement.GetIwMatrixWithScale();
            if (UsesObjectFrame && MappingOwner != null)
                matrix = AssemblyTransforms.Multiply(matrix,
                    AssemblyTransforms.Inverse(MappingOwner.WorldTransformMatrix));
            SetPlacementParameters(AssemblyTransforms.EditingPlacement(matrix));
        }

        /// <summary>
        /// Writes only the origin and the two directions; sizes are left as they were, so callers
        /// set them separately.
        /// </summary>
        private void SetPlacementParameters(IwAxis2Placement placement)
        {
            OriginX = new Distance(placement.Origin.x);
            OriginY = new Distance(placement.Origin.y);
            OriginZ = new Distance(placement.Origin.z);
            AxisX = placement.ZAxis.x;
            AxisY = placement.ZAxis.y;
            AxisZ = placement.ZAxis.z;
            StartX = placement.XAxis.x;
            StartY = placement.XAxis.y;
            StartZ = placement.XAxis.z;
        }

        /// <summary>
        /// Combines the origin, a unit Z, X as the seed projected into the plane normal to Z, Y
        /// derived from the two, and the clamped sizes as scale.
        /// </summary>
        public IwAxis2Placement GetMappingToOutputPlacement()
        {
            var origin = new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
            var zAxis = new IwVector3d(AxisX, AxisY, AxisZ);
            var xSeed = new IwVector3d(StartX, StartY, StartZ);
            zAxis.Unitize();
            IwVector3d xAxis = default;
            IwGeometryUtilities.VectorProjectToPlane(xSeed, zAxis, out xAxis);
            IwVector3d spareFirst = default, spareThird = default;
            // A seed parallel to the axis projects to almost nothing (length under 1e-12). In that
            // case, an X perpendicular to Z is generated instead, for example with Axis (0,0,1)
            // and Start (0,0,2).
            if (xAxis.LengthSquared() < 1e-24)
                zAxis.MakeUnitOrthoVectorsFromZ(default, out spareFirst, out xAxis, out spareThird);
            xAxis.Unitize();
            // Y is taken from zAxis * xAxis and unitized again so the frame stays unit length.
            var yAxis = zAxis * xAxis;
            yAxis.Unitize();
            // The clamp keeps every scale component above zero, so the placement stays invertible
            // when UpdateTextureMapping inverts it.
            var scale = new IwVector3d(Math.Max(SizeX.DistanceInUnits, 1e-12), Math.Max(SizeY.DistanceInUnits, 1e-12),
                Math.Max(SizeZ.DistanceInUnits, 1e-12));
            return new IwAxis2Placement(origin, xAxis, yAxis, scale);
        }

        /// <summary>
        /// The size is one unit because the placement passed in already carries the sizes as its
        /// scale.
        /// </summary>
        public TextureProjectionGizmoOptions CreateGizmoOptions() => new()
        {
            Size = new IwVector3d(1.0, 1.0, 1.0),
            UpAxis = UpAxis,
            MappingToOutputTransform = GetMappingToOutputPlacement()
        };

        public TextureMapping CreateTextureMapping()
        {
            var mapping = new TextureMapping();
            UpdateTextureMapping(mapping);
            return mapping;
        }

        /// <summary>
        /// Writes every parameter into the given object, so an existing mapping keeps its identity
        /// while its values change.
        /// </summary>
        private void UpdateTextureMapping(TextureMapping mapping)
        {
            mapping.Projection = Projection;
            mapping.CoordinateSpace = CoordinateSpace;
            mapping.UvSet = UvSet;
            // The stored transform is the inverted placement; InitializeFromTarget inverts it
            // again to read the placement back.
            mapping.MappingTransform = GetMappingToOutputPlacement().Invert();
            mapping.Scale = new IwVector2d(UvScaleU, UvScaleV);
            mapping.Offset = new IwVector2d(UvOffsetU, UvOffsetV);
            mapping.RotationDegrees = UvRotationDegrees;
            mapping.TileSize = new IwVector2d(TileSizeU, TileSizeV);
            mapping.UpAxis = UpAxis;
            mapping.TriplanarBlend = TriplanarBlend;
        }

        public static string GetCommandName() => "Texture Mapping";
        public static string GetToolTip() => "Create and assign a texture-coordinate mapping to a material instance.";
        public override string GetTypeName() => GetCommandName();
        public override Uri GetURI() => new Uri("avares://PowerSurfacingStudio/Resources/Brep/Box_24.png");

        /// <summary>
        /// The dictionary is created only when absent, and instances already recorded are skipped.
        /// The state captured is therefore the one from before the first change in the session.
        /// </summary>
        public override void StartEditing()
        {
            m_mappingsBeforeEdit ??= new Dictionary<IwMaterialInstance, (TextureMapping, TextureMapping)>();
            foreach (var instance in GetInputs<IwMaterialInstance>())
                SaveMappingBeforeEdit(instance);
            base.StartEditing();
        }

        /// <summary>
        /// CancelEditing restores the saved mappings directly, so the command is not run again
        /// after a cancel.
        /// </summary>
        public override bool ReexecuteAfterCancel => false;

        /// <summary>
        /// Restores each recorded instance, invalidates its graphics, releases the copies, then
        /// lets the base cancel and revalidates all graphics.
        /// </summary>
        public override void CancelEditing()
        {
            if (m_mappingsBeforeEdit != null)
            {
                foreach (var pair in m_mappingsBeforeEdit)
                {
                    if (pair.Key.IsDisposed)
                        continue;

                    var (existing, clone) = pair.Value;
                    // The original object gets its recorded values back and is assigned to the
                    // instance again, so the instance holds the same object it had before editing.
                    if (existing != null && !existing.IsDisposed)
                    {
                        existing.CopyValuesFrom(clone);
                        pair.Key.TextureMapping = existing;
                    }
                    else if (existing == null)
                    {
                        var mapping = pair.Key.TextureMapping;
                        pair.Key.TextureMapping = null;
                        mapping?.Dispose();
                    }
                }

                // Runs before ReleaseSavedMappings, which sets the dictionary to null.
                InvalidateTargetGraphics(m_mappingsBeforeEdit.Keys);
            }

            ReleaseSavedMappings();
            base.CancelEditing();
            Validate(ValidationTypes.AllGraphics);
        }

        public override void AcceptEditing()
        {
            ReleaseSavedMappings();
            base.AcceptEditing();
        }

        /// <summary>
        /// Does nothing outside a session, for a disposed instance, or for one already recorded, so
        /// the first snapshot is the one kept.
        /// </summary>
        private void SaveMappingBeforeEdit(IwMaterialInstance instance)
        {
            if (m_mappingsBeforeEdit == null || instance.IsDisposed || m_mappingsBeforeEdit.ContainsKey(instance))
                return;

            var existing = instance.TextureMapping;
            m_mappingsBeforeEdit.Add(instance, (existing, existing == null ? null : new TextureMapping(existing)));
        }

        /// <summary>
        /// Only the clones are disposed; the beforeEdit objects stay with their instances.
        /// </summary>
        private void ReleaseSavedMappings()
        {
            if (m_mappingsBeforeEdit == null)
                return;

            foreach (var value in m_mappingsBeforeEdit.Values)
                value.clone?.Dispose();
            m_mappingsBeforeEdit = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                ReleaseSavedMappings();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns Error without touching any instance when there is no target. Otherwise, it
        /// creates or updates the mapping on each live material-instance input.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (TargetMaterialInstance == null)
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);

            foreach (var instance in GetInputs<IwMaterialInstance>())
            {
                if (instance.IsDisposed)
                    continue;

                // Recording here also covers inputs added after StartEditing; outside a session
                // the call does nothing.
                SaveMappingBeforeEdit(instance);
                var existing = instance.TextureMapping;
                // A new mapping is created only when none exists. Otherwise the existing one is
                // updated in place, so it is still the object recorded as beforeEdit.
                if (existing == null)
                    instance.TextureMapping = CreateTextureMapping();
                else
                    UpdateTextureMapping(existing);
            }

            InvalidateTargetGraphics();

            return new GeomCommandExecutionResult(GeomOperationTypes.None
                                                | GeomOperationTypes.All
                                                | GeomOperationTypes.GraphicalChangeOnly
                                                | GeomOperationTypes.GraphicalChangeOnly);
        }

        /// <summary>
        /// Defaults to the current inputs. CancelEditing passes the recorded instances instead,
        /// because those are the ones it changed. The owner lookup is the same one MappingOwner
        /// uses.
        /// </summary>
        private void InvalidateTargetGraphics(IEnumerable<IwMaterialInstance> targets = null)
        {
            foreach (var instance in targets ?? GetInputs<IwMaterialInstance>())
            {
                if (!instance.IsDisposed)
                    ((instance.Parent as IwMaterialInstanceContainer)?.Parent as AbsGeometricObject)
                        ?.Invalidate(ValidationTypes.Shader);
            }
        }
    }
}
