/*
 * Describes and checks the import formats offered to tool clients. A static table of Format
 * records gives each format's file extensions, allowed and required option names, and notes.
 * ForPath picks a record by file extension. Describe packages the table with shared option values
 * and job limits into one anonymous object, and Validate checks a JSON options object against a
 * chosen record. Axes and Units are built once from enum names and used by both Describe and
 * Validate, so the advertised values and the accepted values come from the same arrays.
 */
using System.Text.Json;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

internal static class McpImportCatalog
{
    /// <summary>
    /// Options names every option accepted for the format, and Required names the subset that must
    /// be present. An empty Options array means only fitView is accepted.
    /// </summary>
    internal sealed record Format(string Id, string Name, string[] Extensions, string[] Options, string[] Required, string Notes);

    /// <summary>
    /// Each extension appears in exactly one record. ForPath depends on this, because
    /// SingleOrDefault throws when more than one record matches.
    /// </summary>
    internal static readonly Format[] Formats = [
        new("step", "STEP", [".stp", ".step"], ["modelUnits", "upAxis", "keepAssemblyHierarchy", "dropToGround", "objectSelection"],
            ["modelUnits", "upAxis", "keepAssemblyHierarchy"],
            "Uses the normal STEP converter and shared assembly geometry. Object numbers are one-based body definitions. Parenthesized numbers are SurfaceIDs, not face GUIDs or STEP entity numbers. + includes direct edge-adjacent faces. Surface filters require the saved SurfaceID mapping from an earlier unfiltered import."),
        new("obj", "Wavefront OBJ", [".obj"], ["importAs", "upAxis", "dropToGround", "ignoreTexturesAndNormals"], ["importAs", "upAxis"],
            "Mesh or SubD; loads associated MTL files/textures. Up axis selects the document's ground axis, just as in the dialog; it does not rotate source coordinates."),
        new("stl", "Stereolithography STL", [".stl"], ["importAs", "upAxis", "dropToGround"], ["importAs", "upAxis"],
            "Mesh or SubD. Coordinates are in document units."),
        new("ply", "Stanford PLY", [".ply"], [], [], "Mesh, using the existing PLY importer and document units."),
        new("drawing", "DWG / DXF / SVG", [".dwg", ".dxf", ".svg"], ["upAxis", "dropToGround"], ["upAxis"],
            "Imports visible supported drawing geometry as sketches; preserves layers and converts declared source units to document units."),
        new("usd", "OpenUSD scene", [".usd", ".usda", ".usdc", ".usdz"], [], [],
            "Polygonal scene, hierarchy, visibility and materials. Source axis and meters-per-unit are converted to the current document. Requires the same OpenUSD runtime as the desktop importer."),
        new("brep", "IW Brep", [".iwbrep", ".iwbrepascii", ".iwb", ".iwbrepasciisms"], [], [], "Native Brep geometry."),
        new("curve", "IW Curve", [".iwcurveascii", ".iwc"], [], [], "Native curves imported as wire Brep geometry."),
        new("surface", "IW Surface", [".iwsurfaceascii", ".iws"], [], [], "Native surfaces imported as Brep faces."),
        new("mesh", "IW Mesh", [".iwmesh", ".iwmeshascii"], [], [], "Native mesh geometry."),
        new("subd", "IW Polygonal Brep", [".iwpoly", ".iwpolyascii", ".pbp"], [], [], "Native polygonal Brep / SubD geometry."),
        new("part", "IW Part", [".iwprod", ".iwprodascii"], [], [], "Native part geometry and instances.")
    ];

    internal static readonly string[] Axes = Enum.GetNames<WorldUpAxis>();
    /// <summary>
    /// "Document" and "File" are put before the IwUnits names, so Units holds two more entries than
    /// the enum has names.
    /// </summary>
    internal static readonly string[] Units = new[] { "Document", "File" }
        .Concat(Enum.GetNames<IwUnits>()).ToArray();

    /// <summary>
    /// The extension is compared case-insensitively, so "part.STEP" maps to the step record. A path
    /// with no extension yields "", which matches nothing and raises the ArgumentException.
    /// </summary>
    internal static Format ForPath(string path) => Formats.SingleOrDefault(f =>
        f.Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) ??
        throw new ArgumentException("Unsupported import extension. Call get_import_options for available formats.");

    /// <summary>
    /// maximumBytesPerFile is 1073741824, which is 1 GiB and matches the size limit that
    /// PrepareImport enforces. studio embeds whatever McpSolidworksImportService.Describe returns.
    /// </summary>
    internal static object Describe() => new
    {
        formats = Formats,
        sharedOptions = new
        {
            modelUnits = new { values = Units, description = "STEP: Document keeps current units; File adopts the sole declared file unit (fails if ambiguous). Explicit units change document units, preserving physical sizes of existing objects." },
            upAxis = new { values = Axes, description = "Sets the document up axis. Negative axes are supported." },
            importAs = new { values = new[] { "Mesh", "SubD" }, description = "Required for OBJ and STL." },
            keepAssemblyHierarchy = new { type = "boolean", description = "STEP: false flattens parts without losing instance placements." },
            dropToGround = new { type = "boolean", @default = true, required = false, description = "Drop to the selected ground plane and center." },
            ignoreTexturesAndNormals = new { type = "boolean", @default = false },
            objectSelection = new { type = "string", example = "1,4-7,25(331+,361,591)", @default = "", description = "STEP only; empty imports everything. Explicit selections are not taken from previously saved UI choices." },
            fitView = new { type = "boolean", @default = true, description = "Fit the completed import using the isometric view." }
        },
        asyncTool = "import_model",
        filesPerJob = 64,
        maximumBytesPerFile = 1073741824L,
        studio = McpSolidworksImportService.Describe(),
        fileBehavior = "Files run serially with the supplied options. Validate every file before starting. For different choices use separate jobs. Cancellation waits for native work; inspect partialGeometry before retrying.",
        retainedSpecializedTools = new[] { "import_cad remains available for existing STEP clients.", "import_material (.psmat/.mdl), import_hdri (.hdr/.exr), and animation import through execute_animation_command retain their existing tools." },
        unavailableInThisApplication = new[] { "FBX: the application's reader is currently disabled.", "SAT, IGES, 3DM and Parasolid: no active File/Import translator in this application build." }
    };

    internal static void Validate(Format format, JsonElement options)
    {
        // Each property is checked in a single pass: first that its name is unique, then that it
        // is allowed for the format (fitView is allowed for every format), then its type, then its
        // value. Duplicates must be caught here because enumerating a JsonElement yields every
        // repeated name instead of merging them.
        if (options.ValueKind != JsonValueKind.Object) throw new ArgumentException("options must be an object.");
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in options.EnumerateObject())
        {
            if (!set.Add(p.Name)) throw new ArgumentException($"Duplicate import option: {p.Name}");
            if (p.Name != "fitView" && !format.Options.Contains(p.Name)) throw new ArgumentException($"{p.Name} is not an option for {format.Name}.");
            // These four names must be JSON booleans; every other option must be a string.
            if (p.Name is "keepAssemblyHierarchy" or "dropToGround" or "ignoreTexturesAndNormals" or "fitView")
            { if (p.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new ArgumentException($"{p.Name} must be a boolean."); continue; }
            if (p.Value.ValueKind != JsonValueKind.String) throw new ArgumentException($"{p.Name} must be a string.");
            var value = p.Value.GetString()!;
            // Listed values are matched ordinally, so "mesh" is rejected for importAs while "Mesh"
            // passes. objectSelection has no value list and is limited only by its length.
            string[]? valid = p.Name switch { "upAxis" => Axes, "modelUnits" => Units, "importAs" => ["Mesh", "SubD"], _ => null };
            if (valid is not null && !valid.Contains(value, StringComparer.Ordinal)) throw new ArgumentException($"{p.Name} must be one of: {string.Join(", ", valid)}");
            if (p.Name == "objectSelection" && value.Length > 10000) throw new ArgumentException("objectSelection is too long (maximum 10000 characters).");
        }
        // Required names are checked only after every property has passed. For STL, for example,
        // {"upAxis":"Z"} clears the loop and then fails with a request to supply importAs.
        foreach (var required in format.Required)
            if (!set.Contains(required)) throw new ArgumentException($"Ask the user and supply {required} for {format.Name}.");
    }
}
