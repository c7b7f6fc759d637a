/*
 * Gives each command type a one-line coverage label for diagnostics by looking up its simple name.
 * Types the top-level journal can replay are checked first, then types with their own replay path,
 * then containers owned by a creating operation, then types marked inactive. All lookups use
 * Type.Name with ordinal comparison, so the namespace plays no part.
 */
namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public static class DiagnosticCommandCoverage
{
    /// <summary>
    /// Maps command type names to the text naming the separate replay path that covers them.
    /// HasSeparateOwner also reads this table.
    /// </summary>
    static readonly Dictionary<string,string> Separate = new(StringComparer.Ordinal){
        ["ImportObjectsCmd"] = "Separate replay: ImportFile re-runs source translation.",
        ["AssemblyEditCommand"] = "Separate replay: AssemblyEdit including undo/redo.",
        ["OrientMeshCmd"] = "Separate replay: OrientMesh placement and fitted-surface removal.",
        ["SketchContainerCmd"] = "Separate replay: sketch creation, edits and End Editing.",
        ["SubDContainerCmd"] = "Separate replay: Sub-D creation, edits and End Editing.",
        ["CameraContainerCmd"] = "Separate replay: authored AnimationChanges."};
    static readonly HashSet<string> Containers = new(StringComparer.Ordinal){"AbstractTopLevelBrepCommand","BrepContainerCmd","RealBrepContainer","ReferenceContainerCmd","ConstructionPlaneContainerCmd","ConstructionLineContainerCmd","ImagePlaneContainerCmd","MeshContainerCmd","MeshFaceGroupContainerCmd","AbstractDeviationFaceGroupCmd","AbstractCreateAnalyticFaceGroupCmd","AbstractCylConeFaceGroupCmd","PartHistoryContainer","CollectionContainer","RollbackCommand"};
    static readonly Dictionary<string,string> Inactive = new(StringComparer.Ordinal){["SkinDeformerCmd"] = "Inactive: unfinished skin-deformer UI entry points are commented out.", ["MeshDecimateCmd"] = "Inactive: VCGLib decimation implementation was explicitly removed from the product."};

    public static string Classification(Type type)
    {
        // Journal support is checked first, so a listed name that the journal also supports gets
        // the replay label instead.
        if(DiagnosticTopLevelJournal.Supports(type)) return "Replay: semantic history command inputs.";
        if(Separate.TryGetValue(type.Name,out var special)) return special;
        if(Containers.Contains(type.Name)) return "Container: owned/evaluated by its creating operation, not a separate user mutation.";
        // GetValueOrDefault returns null when the name is in none of the tables.
        return Inactive.GetValueOrDefault(type.Name);
    }
    /// <summary>
    /// True only for Separate and Containers entries. Inactive names and journal-only types report
    /// false.
    /// </summary>
    public static bool HasSeparateOwner(Type type) => Separate.ContainsKey(type.Name) || Containers.Contains(type.Name);
}
