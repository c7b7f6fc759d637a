/*
 * Lists the importable bodies of a parsed STEP file, binds requested face selections to them,
 * builds kernel edges and surfaces for one body, and saves which kernel surface came from which
 * STEP face. GetImportItems builds the part list once and caches it, so the 1-based ordinals used
 * by selection binding, face resolution, read-log output and mapping files stay the same for this
 * object. PrepareStepGeometry creates edges before surfaces, because surface creation takes the
 * edge map. It then stores the surface-to-face mapping per body id. RecordRepairedSurfaces later
 * adds to that mapping from a repaired brep and rewrites the JSON file. Separately, the
 * unsupported generic entity types are gathered and written as a grouped text report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System.Text.Json;
using System.Threading;

namespace Teltazo.SolidsSharp.StepFileReader;

///<summary>A fully parsed STEP file containing the header and all top-level entities.</summary>
public partial class StepFileData
{
    /// <summary>A parsed representation of the STEP metadata sections.</summary>
    public StepHeader Header { get; set; } = new StepHeader ();
    /// <summary>All top-level entity instances.</summary>
    internal List<StepEntity> Entities { get; set; } = [];
    /// <summary>Running count of each entity type.</summary>
    internal Dictionary<string, int> EntityTypeCounts { get; set; } = [];
    /// <summary>Human-readable import and geometry-preparation issues recorded while reading the selected parts.</summary>
    internal List<string> ImportIssues { get; } = [];
    /// <summary>Log file path for this import.</summary>
    internal string ReadLogPath { get; set; }
    /// <summary>Gets the file length units in the same order as their representation contexts.</summary>
    public IReadOnlyList<IwUnits> GetLengthUnits () => Entities.OfType<ShapeRepresentation> ()
        .Select (shape => ConvertToIwUnits (shape.Units)).Distinct ().ToArray();
    /// <summary>
    /// Maps the length unit name a shape representation reads from its context (an SI prefix,
    /// METER, or a conversion-based imperial name) to the kernel's units; a name without a kernel
    /// unit gives NoUnitsSpecified.
    /// </summary>
    internal static IwUnits ConvertToIwUnits (string units) => units switch
    {
        "INCH" => IwUnits.Inches,
        "FOOT" => IwUnits.Feet,
        "THOU" => IwUnits.Mils,
        "METER" => IwUnits.Meters,
        "CENTI" => IwUnits.Centimeters,
        "MILLI" => IwUnits.Millimeters,
        "MICRO" => IwUnits.Microns,
        "NANO" => IwUnits.Nanometers,
        "KILO" => IwUnits.Kilometers,
        "MEGA" => IwUnits.Megameters,
        _ => IwUnits.NoUnitsSpecified,
    };
    /// <summary>Map from a created IwAObject proxy back to the corresponding STEP entity.</summary>
    internal Dictionary <IwAObject, StepEntity> IwToEntityMap { get; set; } = [];

    readonly Dictionary<IwBrep, int> importedOrdinals = [];
    /// <summary>
    /// Cached result of GetImportItems; null until its first call and never reset afterwards.
    /// </summary>
    List<ImportPart> importParts;
    /// <summary>
    /// Indented output keeps each mapping file readable; line endings are normalised to CRLF when
    /// the file is written.
    /// </summary>
    static readonly JsonSerializerOptions SurfaceMapJson = new() { WriteIndented = true };
    /// <summary>
    /// Keyed by body entity id; a body's entry is removed each time its mapping file is rewritten,
    /// so a copy read before the write is not reused.
    /// </summary>
    readonly ConcurrentDictionary<long, SurfaceMappingFile> loadedSurfaceMaps = new ();
    /// <summary>
    /// In-memory surface mappings per body entity id. RecordPreparedSurfaces replaces a body's
    /// list, and RecordRepairedSurfaces appends to that same list before saving it again.
    /// </summary>
    readonly ConcurrentDictionary<long, List<SurfaceMapping>> currentSurfaceMaps = new ();

    sealed class ImportedPartSummary
    {
        public ImportedPartSummary (int ordinal, string name, int faceCount, bool? isManifoldSolid,
            string manifoldError, IReadOnlyDictionary<string, int> surfaceCounts)
        {
            Ordinal = ordinal;
            Name = name;
            FaceCount = faceCount;
            IsManifoldSolid = isManifoldSolid;
            ManifoldError = manifoldError;
            SurfaceCounts = surfaceCounts;
        }

        public int Ordinal { get; }
        public string Name { get; }
        public int FaceCount { get; }
        public bool? IsManifoldSolid { get; }
        public string ManifoldError { get; }
        public IReadOnlyDictionary<string, int> SurfaceCounts { get; }
    }

    /// <summary>
    /// One importable body: Info carries its ordinal and counts, Shape is the representation it was
    /// first found in, and Body is the ManifoldSolidBrep or ShellBasedSurfaceModel itself.
    /// </summary>
    sealed record ImportPart (StepImportPart Info, ShapeRepresentation Shape, StepEntity Body)
    {
        /// <summary>The scene items this part refers to, by key; none unless set.</summary>
        public IReadOnlyDictionary<string, object> SceneReferences { get; init; }
        /// <summary>The key under which the part refers to itself; null unless set.</summary>
        public string SelfReferenceKey { get; init; }
    }

    /// <summary>
    /// AsyncLocal lets each async flow see its own part's references, so parts converted
    /// concurrently do not see each other's; outside any scope both tuple fields are null.
    /// </summary>
    static readonly AsyncLocal<(IReadOnlyDictionary<string, object> References, string SelfKey)> sceneReferenceScope = new ();

    /// <summary>The scene references of the part being converted on this flow, if any.</summary>
    internal static IReadOnlyDictionary<string, object> CurrentSceneReferences => sceneReferenceScope.Value.References;

    /// <summary>The self-reference key of the part being converted on this flow, if any.</summary>
    internal static string CurrentSelfReferenceKey => sceneReferenceScope.Value.SelfKey;

    /// <summary>
    /// Makes a part's scene references current for the code run inside the scope (one part's
    /// conversion); disposing the scope restores the previous ones.
    /// </summary>
    static IDisposable UseSceneReferenceScope (IReadOnlyDictionary<string, object> references, string selfReferenceKey)
    {
        // The previous value is kept so nested scopes restore correctly; scopes must be disposed
        // in reverse order of creation.
        var previous = sceneReferenceScope.Value;
        sceneReferenceScope.Value = (references, selfReferenceKey);
        return new SceneReferenceScope (previous);
    }

    sealed class SceneReferenceScope ((IReadOnlyDictionary<string, object> References, string SelfKey) previous) : IDisposable
    {
        public void Dispose () => sceneReferenceScope.Value = previous;
    }

    /// <summary>
    /// Walks shape representations and then their solid or shell-model items, both in ascending
    /// entity id, giving each distinct body the next 1-based ordinal. A body reached from several
    /// shapes is kept only under the lowest-id shape. Example: shape #10 holds bodies #30 and #20,
    /// and shape #12 holds #20, giving ordinal 1 for #20 and ordinal 2 for #30; the second #20 is
    /// skipped.
    /// </summary>
    List<ImportPart> GetImportItems ()
    {
        if (importParts != null)
            return importParts;

        List<ImportPart> items = new ();
        HashSet<StepEntity> addedBodies = [];
        foreach (ShapeRepresentation shape in Entities.OfType<ShapeRepresentation> ().OrderBy (shape => shape.Id))
        {
            foreach (StepEntity body in shape.Items
                .Where (item => item is ManifoldSolidBrep or ShellBasedSurfaceModel)
                .OrderBy (body => body.Id))
            {
                // HashSet.Add returns false for a body already listed, which is what collapses
                // repeated placements into one ordinal.
                if (!addedBodies.Add (body))
                    continue;

                int faceCount = GetImportFaces (body).Count;
                items.Add (new (new StepImportPart(items.Count + 1, body.Id,
                    shape.GetProduct ()?.DisplayName, body.Name, faceCount), shape, body));
            }
        }

        return importParts = items;
    }

    /// <summary>
    /// Yields the outer shell and then each void of a solid, or the distinct boundary shells of a
    /// surface model; null shells are skipped. Any other entity yields nothing.
    /// </summary>
    static IEnumerable<Shell> GetImportShells (StepEntity body)
    {
        if (body is ManifoldSolidBrep solid)
        {
            if (solid.Outer != null)
                yield return solid.Outer;
            if (solid is BrepWithVoids cavities)
                foreach (OrientedClosedShell void_ in cavities.Voids)
                    if (void_ != null)
                        yield return void_;
        }
        else if (body is ShellBasedSurfaceModel shells)
        {
            foreach (Shell shell in shells.SbsmBoundary.Distinct ())
                if (shell != null)
                    yield return shell;
        }
    }

    /// <summary>
    /// Faces shared between shells are counted once, and their order follows the shell order, so
    /// FaceCount and the selection lookups agree.
    /// </summary>
    static IReadOnlyList<Face> GetImportFaces (StepEntity body) => GetImportShells(body)
        .Where (shell => shell.CfsFaces != null)
        .SelectMany (shell => shell.CfsFaces)
        .Where (face => face != null)
        .Distinct ()
        .ToArray ();

    /// <summary>Validates requested STEP face selections without building boundary geometry.</summary>
    public bool ValidateFaceSelections (IReadOnlyDictionary<int, StepImportFaceSelection[]> selections, out string error)
    {
        // Runs the full binding only to see whether it throws, and discards the bound result.
        // Exception types outside the filter are not caught and propagate to the caller.
        error = null;
        try
        {
            BindSurfaceSelections (selections);
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Only EdgeLoop bounds contribute edges; other bound kinds and null entries are skipped, and
    /// an edge can be yielded more than once.
    /// </summary>
    static IEnumerable<EdgeCurve> GetFaceEdges (Face face)
    {
        if (face.Bounds == null)
            yield break;
        foreach (FaceBound bound in face.Bounds)
        {
            if (bound?.Bound is not EdgeLoop loop || loop.EdgeList == null)
                continue;
            foreach (OrientedEdge oriented in loop.EdgeList)
                if (oriented?.EdgeElement != null)
                    yield return oriented.EdgeElement;
        }
    }

    /// <summary>
    /// Expects selections already checked by BindSurfaceSelections, since the byId indexer throws
    /// for a face id that is not in the part. With IncludeAdjacent, every face of the part that
    /// shares an edge curve with a selected face is added, one ring deep. Example: selecting #5,
    /// whose loop uses edge #40 that also bounds #7, adds #7 but not #7's own neighbours.
    /// </summary>
    static HashSet<Face> ResolveImportFaces (ImportPart part, StepImportFaceSelection[] selection)
    {
        IReadOnlyList<Face> faces = GetImportFaces(part.Body);
        Dictionary<long, Face> byId = faces.ToDictionary (face => face.Id);
        HashSet<Face> resolved = selection.SelectMany (surface => surface.StepFaceIds).Select (id => byId[id]).ToHashSet ();
        HashSet<EdgeCurve> adjacentEdges = selection.Where (face => face.IncludeAdjacent)
            .SelectMany (surface => surface.StepFaceIds).SelectMany (id => GetFaceEdges(byId[id])).ToHashSet ();
        if (adjacentEdges.Count > 0)
            foreach (Face face in faces)
                if (GetFaceEdges(face).Any (adjacentEdges.Contains))
                    resolved.Add (face);
        // The console line lists the resolved faces in the part's face order, not in the order
        // they were requested.
        Console.WriteLine ($"STEP part #{part.Info.Ordinal}: requested SurfaceIDs " +
            $"{string.Join (",", selection.Select (surface => surface.SurfaceId))}; resolved STEP faces " +
            $"{string.Join (",", faces.Where (resolved.Contains).Select (face => $"#{face.Id} (surface #{face.FaceGeometryId})"))}");
        return resolved;
    }

    /// <summary>
    /// Appends to an existing read log using UTF-8 without a BOM and CRLF line endings. A null
    /// selected set marks every part as Selected.
    /// </summary>
    void AppendReadLogPartSelection (IReadOnlyList<ImportPart> parts, HashSet<int> selected)
    {
        if (string.IsNullOrWhiteSpace (ReadLogPath))
            return;
        using StreamWriter log = new (ReadLogPath, true, new UTF8Encoding(false)) { NewLine = "\r\n" };
        log.WriteLine ();
        log.WriteLine ("Available parts (one ordinal per body definition; repeated placements share that ordinal)");
        foreach (ImportPart part in parts)
            log.WriteLine ($"Part #{part.Info.Ordinal}: {part.Info.DisplayName}; STEP #{part.Info.EntityId}; {part.Info.FaceCount} faces; {(selected == null || selected.Contains (part.Info.Ordinal) ? "Selected" : "Skipped")}");
    }

    ///<summary>Path of the source file used for the SurfaceID mapping lookup.</summary>
    public string SourceFilePath { get; internal set; }
    ///<summary>SHA-256 hash of the source file.</summary>
    public string SourceSha256 { get; internal set; }

    /// <summary>Directory holding the STEP SurfaceID mapping files for the source file.</summary>
    public string SurfaceIdMappingDirectory
    {
        get
        {
            if (string.IsNullOrWhiteSpace(SourceFilePath))
                return null;
            // Windows paths are case-insensitive, so upper-casing makes differently cased
            // spellings of one path give the same hash.
            string path = OperatingSystem.IsWindows() ? SourceFilePath.ToUpperInvariant() : SourceFilePath;
            // The hash is taken over the path text, not the file contents, so the folder name
            // depends only on where the source file lives.
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
            // The folder sits under the user's local application data in fixed subfolders; the
            // per-body JSON files are written into it.
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "quadaTroSoftware", "Power Surfacing", "1.0.0.0", "StepPartialImportSelections", hash + ".surfaces");
        }
    }

    /// <summary>Binds exported surface identifiers to the STEP faces resolved by this Import operation.</summary>
    public IReadOnlyDictionary<int, StepImportFaceSelection[]> BindSurfaceSelections (IReadOnlyDictionary<int, StepImportFaceSelection[]> selections)
    {
        // Dictionary keys are 1-based part ordinals from GetImportItems. The first invalid entry
        // throws InvalidDataException, so nothing is returned partially. Each selection is rebuilt
        // with duplicate face ids removed. Example: SurfaceID 3 with faces [15, 15] in part 2
        // comes back as [15]. A null input gives an empty result.
        Dictionary<int, StepImportFaceSelection[]> resolved = [];
        if (selections == null)
            return resolved;
        List<ImportPart> parts = GetImportItems ();
        foreach (KeyValuePair<int, StepImportFaceSelection[]> entry in selections)
        {
            // The range check stops the parts[entry.Key - 1] index below from going out of bounds.
            if (entry.Key < 1 || entry.Key > parts.Count)
                throw new InvalidDataException ($"Object {entry.Key} is not in this STEP file.");
            if (entry.Value == null || entry.Value.Length == 0)
                throw new InvalidDataException ($"Object {entry.Key} needs at least one SurfaceID.");
            ImportPart part = parts[entry.Key - 1];
            HashSet<long> available = GetImportFaces(part.Body).Select (face => face.Id).ToHashSet ();
            resolved[entry.Key] = entry.Value.Select (surface =>
            {
                if (surface.SurfaceId < 1)
                    throw new InvalidDataException ($"Object {entry.Key} contains an invalid SurfaceID.");
                HashSet<long> ids = [.. surface.StepFaceIds];
                if (ids.Count == 0)
                    throw new InvalidDataException ($"Object {entry.Key}, SurfaceID {surface.SurfaceId}, has no STEP faces.");
                foreach (long id in ids)
                    if (!available.Contains (id))
                        throw new InvalidDataException ($"Object {entry.Key}, SurfaceID {surface.SurfaceId}, STEP face #{id} was not found in part #{entry.Key}.");
                return new StepImportFaceSelection (surface.SurfaceId, surface.IncludeAdjacent, ids.ToArray ());
            }).ToArray ();
        }
        return resolved;
    }

    /// <summary>
    /// Faces whose surface creation gave null are left out, so only faces that actually got a
    /// kernel surface are mapped.
    /// </summary>
    void RecordPreparedSurfaces (StepEntity body, PreparedStepGeometry geometry)
    {
        List<SurfaceMapping> mappings = geometry.Surfaces
            .Where (pair => pair.Value != null)
            .Select (pair => new SurfaceMapping(pair.Value.SurfaceID, pair.Key.Id, pair.Key.FaceGeometryId, pair.Value.GetType().Name))
            .ToList ();
        currentSurfaceMaps[body.Id] = mappings;
        SaveSurfaceMapping (body, mappings);
    }

    /// <summary>
    /// Does nothing unless PrepareStepGeometry already recorded this body. Each repaired face is
    /// linked back to its STEP face through the face-id string attribute, or else through the
    /// surface's source face id.
    /// </summary>
    void RecordRepairedSurfaces (StepEntity body, IwBrep brep)
    {
        if (!currentSurfaceMaps.TryGetValue (body.Id, out List<SurfaceMapping> mappings))
            return;
        Dictionary<long, Face> faces = GetImportFaces (body).ToDictionary (face => face.Id);
        using IwTArray<IwFace> repairedFaces = brep.GetFaces ();
        foreach (IwFace iwFace in repairedFaces)
        {
            // NumberStyles.None rejects signs and whitespace. When neither source is present, the
            // id becomes 0, which matches no face, so that face is skipped.
            if (!long.TryParse ((iwFace.FindAttribute (IwAttribute.StringId.IwStepFaceId) as IwStringAttribute)?.GetString (), NumberStyles.None, CultureInfo.InvariantCulture, out long source))
                source = iwFace.Surface?.StepSourceFaceEntityId ?? 0;
            if (iwFace.Surface != null && faces.TryGetValue (source, out Face face))
                mappings.Add (new SurfaceMapping (iwFace.Surface.SurfaceID, source, face.FaceGeometryId, iwFace.Surface.GetType().Name));
        }
        SaveSurfaceMapping (body, mappings);
    }

    /// <summary>
    /// Writes one JSON file per body, named by the body entity id. Mappings are de-duplicated and
    /// sorted by SurfaceID and then STEP face id, so rewriting the same data gives the same file.
    /// I/O and permission failures become import issues and do not stop the import.
    /// </summary>
    void SaveSurfaceMapping (StepEntity body, List<SurfaceMapping> mappings)
    {
        if (SurfaceIdMappingDirectory == null)
            return;
        string temporaryPath = null;
        try
        {
            Directory.CreateDirectory(SurfaceIdMappingDirectory);
            ImportPart part = GetImportItems().FirstOrDefault(item => ReferenceEquals(item.Body, body));
            // The mapping directory has already been created at this point, even for a body that
            // is not a listed part.
            if (part == null) return;
            string path = System.IO.Path.Combine(SurfaceIdMappingDirectory, body.Id.ToString(CultureInfo.InvariantCulture) + ".json");
            SurfaceMappingFile file = new (SourceFilePath, SourceSha256, part.Info.Ordinal, body.Id,
                mappings.Distinct ().OrderBy (mapping => mapping.SurfaceId).ThenBy (mapping => mapping.StepFaceId).ToArray ());
            // A uniquely named temporary file, followed by an overwriting move, means readers see
            // either the old file or the complete new one.
            temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(file, SurfaceMapJson).ReplaceLineEndings("\r\n") + "\r\n", new UTF8Encoding(false));
            File.Move(temporaryPath, path, true);
            loadedSurfaceMaps.TryRemove (body.Id, out _);
            Console.WriteLine($"STEP part #{part.Info.Ordinal}: recorded {file.Surfaces.Length} SurfaceID mappings: {path}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AddImportIssue ($"Unable to save STEP SurfaceID mapping: {exception.Message}");
        }
        finally
        {
            // After a successful move the temporary file no longer exists and File.Delete simply
            // returns. This branch removes leftovers only when the write or move failed.
            if (temporaryPath != null)
                try { File.Delete (temporaryPath); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Gathers each shell's topology, builds a bounding extent from the vertices and the trimmed
    /// edge curves, then creates one surface per face within that extent. On failure, the surfaces
    /// made so far are still recorded before the geometry is disposed and the exception is
    /// rethrown.
    /// </summary>
    PreparedStepGeometry PrepareStepGeometry (ShapeRepresentation shape, StepEntity body)
    {
        PreparedStepGeometry geometry = new ();
        try
        {
            HashSet<Face> facesToCreate = [];
            HashSet<EdgeCurve> edgesToCreate = [];
            HashSet<Vertex> vertices = [];
            foreach (Shell shell in GetImportShells(body))
                shell.CollectTopology (facesToCreate, edgesToCreate, vertices, null);
            IwExtent3d extent = new ();
            extent.Init();
            foreach (Vertex vertex in vertices)
                extent.AddPoint3d (ConvertToIwVector3d (vertex.VertexGeometry));

            foreach (EdgeCurve curveEntity in edgesToCreate)
            {
                // The edge is added to the map before its curve is built, so a failing curve
                // creation still leaves it in the map that Dispose cleans up.
                IwEdge edge = new ();
                geometry.Edges.Add (curveEntity, edge);
                edge.Curve = curveEntity.CreateTrimmedIwCurve (shape.Tolerance, shape.AngleUnits, AddImportIssue);
                edge.Curve.SetOwner (edge);
                edge.Interval = edge.Curve.NaturalInterval;
                IwExtent3d curveExtent = new ();
                edge.Curve.CalculateBoundingBox (ref curveExtent);
                extent.AddExtent3d (curveExtent);
            }
            // Grows the box by its own diagonal on every side. Example: a diagonal of 10 adds 10
            // in each direction, giving surfaces room beyond the trimmed geometry.
            extent.ExpandAbsolute (extent.DiagonalVector.Length());

            foreach (Face face in GetImportFaces(body))
            {
                IwSurface surface = face.CreateIwSurface(extent, shape.AngleUnits, geometry.Edges, shape.Tolerance);
                // Tagging each surface with its face id is what lets RecordRepairedSurfaces trace
                // repaired faces that have lost their string attribute.
                if (surface != null) surface.StepSourceFaceEntityId = face.Id;
                // Null surfaces are still added, so every face has an entry;
                // RecordPreparedSurfaces is the step that filters them out.
                geometry.Surfaces.Add (face, surface);
            }
            RecordPreparedSurfaces (body, geometry);
            return geometry;
        }
        catch
        {
            RecordPreparedSurfaces (body, geometry);
            geometry.Dispose ();
            throw;
        }
    }

    /// <summary>Returns the unsupported generic entity types in a stable order.</summary>
    public IReadOnlyList<StepUnsupportedEntity> GetUnsupportedEntities ()
    {
        // Reports top-level generic entities that are not expected types, plus complex-entity
        // components that are unresolved or generic. Components carry the parent's id and are
        // flagged as such. The result is sorted by type name, ignoring case, and then by id, so
        // repeated runs list entries in the same order.
        List<StepUnsupportedEntity> unsupported = [];
        foreach (StepEntity item in Entities)
        {
            if (item is GenericStepEntity && !item.IsSubEntity && !IsExpectedGenericEntityType (item.EntityType))
                unsupported.Add (new StepUnsupportedEntity (item.EntityType, item.Id, false));
            if (item is ComplexEntity complex)
                foreach (SubEntity component in complex.SubEntities)
                    if ((component.Entity == null || component.Entity is GenericStepEntity) &&
                        !IsExpectedGenericEntityType (component.EntityType))
                        unsupported.Add (new StepUnsupportedEntity (component.EntityType, complex.Id, true));
        }
        return unsupported.OrderBy (item => item.EntityType, StringComparer.OrdinalIgnoreCase).ThenBy (item => item.EntityId).ToArray ();
    }

    /// <summary>Writes the unsupported entity report to a text writer.</summary>
    public void WriteUnsupportedEntityReport (TextWriter writer)
    {
        // Types are grouped without regard to case, matching the sort order. Ids are printed 16
        // per line. Example: 20 occurrences of one type give one line of 16 ids and one line of 4.
        IReadOnlyList<StepUnsupportedEntity> unsupported = GetUnsupportedEntities ();
        var groups = unsupported.GroupBy (item => item.EntityType, StringComparer.OrdinalIgnoreCase).ToArray ();
        writer.WriteLine ("Unsupported STEP type count: " + groups.Length.ToString(CultureInfo.InvariantCulture));
        writer.WriteLine ("Unsupported STEP entity count: " + unsupported.Count.ToString (CultureInfo.InvariantCulture));
        if (groups.Length == 0)
            return;

        writer.WriteLine ("Unsupported STEP entity types (type occurrences; complex components use the parent #ID):");
        foreach (var group in groups)
        {
            writer.WriteLine ($"  {group.Key}: " + group.Count ().ToString (CultureInfo.InvariantCulture));
            foreach (StepUnsupportedEntity[] chunk in group.Chunk (16))
                writer.WriteLine ("    Entity IDs: " + string.Join (", ",
                    chunk.Select (item => "#" + item.EntityId.ToString (CultureInfo.InvariantCulture) + (item.IsComplexComponent ? " (complex component)" : string.Empty))));
        }
    }
}
