namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>
/// Replayable inputs for every current primitive factory command.  The values
/// are stored exactly as entered; no geometry, tolerance or display conversion
/// is performed.
/// </summary>
public sealed class DiagnosticPrimitiveData
{
    /// <summary>
    /// Ordinal comparison keeps key order independent of culture, so serialized parameter order is
    /// the same on every machine.
    /// </summary>
    public SortedDictionary<string, double> Parameters { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept apart from Parameters and stored as entered; nothing here applies these values to the
    /// geometry.
    /// </summary>
    public SortedDictionary<string, double> Conversion { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Null when the command carried no structured inputs.
    /// </summary>
    public DiagnosticCommandInputs? CommandInputs { get; set; }
    public string? Shape { get; set; }
    /// <summary>Absolute index path from the referenced document root.  Used
    /// to replay reference-scoped construction-plane commands.</summary>
    public string? PartPath { get; set; }
    /// <summary>Absolute assembly path for the clicked object's referenced parent.</summary>
    public string? PartParentPath { get; set; }
    /// <summary>Direct name of the clicked referenced part, for structural verification.</summary>
    public string? PartName { get; set; }
    /// <summary>Active assembly scope for the recorded command.  Empty selects the root assembly.</summary>
    public Guid ContainerId { get; set; }
    /// <summary>Diagnostic identity of the replay container, never captured geometry.</summary>
    public string? ContainerName { get; set; }
    /// <summary>Existing object actually edited by a command; empty means Results[0] is recreated.</summary>
    public Guid ObjectId { get; set; }
    /// <summary>Diagnostic identity of the edited object, never captured geometry.</summary>
    public string? ObjectName { get; set; }
    /// <summary>
    /// Recorded beside ObjectId, which marks an edit of an existing object when not empty.
    /// </summary>
    public bool NewObject { get; set; }
    /// <summary>
    /// Packed by the same helper as captured transforms, so replay compares like with like.
    /// </summary>
    public double[]? LocalTransform { get; set; }
    public double[]? Placement { get; set; }
    /// <summary>
    /// Stored as entered, with no range check here.
    /// </summary>
    public int SubdivisionLevel { get; set; }
    /// <summary>
    /// Stored as an integer, so the mode keeps its raw numeric value.
    /// </summary>
    public int DisplayMode { get; set; }
    /// <summary>Absolute standard-plane reference when the command came from
    /// <see cref="VPGAConstructionPlane.PositionCommand"/>.  No transform is
    /// captured; replay resolves the same standard subtree and repositions it.</summary>
    public string? ConstructionPlanePath { get; set; }
    /// <summary>Nested creation-command inputs for command-sourced construction
    /// planes.  Null identifes a direct plane; an empty command is impossible
    /// to distinguish from direct creation and is rejected by replay.</summary>
    public DiagnosticPrimitiveData? ConstructionPlaneCommand { get; set; }
    /// <summary>Nested result identities for a command-sourced construction
    /// plane.  These are the plane and, when present, its child axis.</summary>
    public DiagnosticCreatedObject[]? ConstructionPlaneResults { get; set; }
    /// <summary>Recorded UV domain of the scoped construction plane.  Replay
    /// reports a mismatch instead of repositioning a changed plane possibly.</summary>
    public double[]? ConstructionPlaneDomain { get; set; }
    /// <summary>Existing scoped Sketching Axis System origin to edit.</summary>
    public Guid SketchOriginId { get; set; }
    /// <summary>Existing isolated-origin constraint to edit with that origin.</summary>
    public Guid SketchOriginConstraintId { get; set; }
    /// <summary>True for the Cancel button in a current primitive editor.
    /// Compatible with old journals: false preserves the historical commit.</summary>
    public bool CancelEditing { get; set; }
}

/// <summary>
/// Structural record of one object produced by a part factory.
/// </summary>
public sealed class DiagnosticCreatedObject
{
    /// <summary>
    /// The identity replay reuses when recreating this object.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// Full runtime type name, so renaming or moving a class changes recorded journals.
    /// </summary>
    public string? Type { get; set; }
    public string? Name { get; set; }
    /// <summary>[maximum tolerance, chord height, maximum edge length,
    /// polygon-creation mode, performance mode, view-based enabled,
    /// view-based tightness, micro-fillets, micro-fillet size].</summary>
    public double[]? Tessellation { get; set; }
    /// <summary>
    /// Local transform only; the world placement is not part of this record.
    /// </summary>
    public double[]? LocalTransform { get; set; }
    /// <summary>[object, body, face, edge].</summary>
    public bool[]? DisplayVisibility { get; set; }

    /// <summary>
    /// Records only the command node's direct children, so objects nested deeper are not listed.
    /// </summary>
    public static DiagnosticCreatedObject[] Capture(Teltazo.SolidsSharp.Core.GraphNode command)
        => command.GetChildren().OfType<AbsGeometricObject>()
            .Where(n => n is not VPGATemporaryBrepObject)
            .Select(n =>
            {
                // Temporary B-rep objects were filtered out above, so previews never appear as
                // created results.
                var result = new DiagnosticCreatedObject
                {
                    Id = n.UniqueGUID,
                    Type = n.GetType().FullName,
                    Name = n.Name,
                    LocalTransform = AssemblyTransforms.Pack(n.LocalTransformMatrix),
                    DisplayVisibility = DiagnosticVisibility.Capture(n),
                };
                // Non-B-rep results carry null tessellation rather than an empty array.
                result.Tessellation = n is VPGABrepObject body ? DiagnosticObjectState.Settings(body) : null;
                return result;
            })
            .ToArray();
}
