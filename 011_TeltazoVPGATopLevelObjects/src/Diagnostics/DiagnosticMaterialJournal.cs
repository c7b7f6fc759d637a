/*
 * Records material creation, deletion and material-definition edits into the diagnostic session,
 * and replays them later. Definition state is saved by reflection: the public, writable instance
 * fields declared on the type itself, sorted by name and encoded to JSON, with special forms for
 * texture maps, vectors and chars and the shared command codec for everything else. For each of
 * the three operations, a prepare step remaps recorded paths through a DiagnosticReplayMapping and
 * checks them. A replay step then resolves the mapped paths in a context and applies the saved
 * state. The recording methods do nothing extra when there is no current recorder or a command is
 * already running. CaptureCheckpoint builds a comparable snapshot of one body's material instances
 * and per-element material assignments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Journals material edits and nested material objects.</summary>
public static class DiagnosticMaterialJournal
{
    /// <summary>Registers the material replay adapters.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    public static void Initialize()
    {
        // Runs as a module initializer when the module loads, so the three operation names already
        // have their replay and prepare methods before any recorded session is replayed.
        DiagnosticOperationAdapters.Register(
            nameof(DiagnosticOperation.MaterialEdit),
            Replay,
            Prepare
        );
        DiagnosticOperationAdapters.Register(
            nameof(DiagnosticOperation.CreateMaterial),
            ReplayCreate,
            PrepareCreate
        );
        DiagnosticOperationAdapters.Register(
            nameof(DiagnosticOperation.DeleteMaterials),
            ReplayDelete,
            PrepareDelete
        );
    }

    /// <summary>Fields.</summary>
    static FieldInfo[] Fields(Type type) =>
        type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(field => !field.IsInitOnly && !field.IsLiteral)
            .OrderBy(field => field.Name, StringComparer.Ordinal)
            .ToArray();

    /// <summary>Values.</summary>
    static SortedDictionary<string, JsonElement> Values(object value)
    {
        // Only fields declared on the runtime type itself are saved, not inherited ones. The
        // ordinal sort gives a stable key order, so the same state always serializes to the same
        // JSON.
        return new SortedDictionary<string, JsonElement>(
            Fields(value.GetType()).ToDictionary(
                field => field.Name,
                field =>
                {
                    // Each value goes through Encode, so a field holding an IwTextureMap becomes a
                    // nested object of that map's own fields.
                    return Encode(field.GetValue(value));
                }
            ),
            StringComparer.Ordinal
        );
    }

    /// <summary>Encodes.</summary>
    static JsonElement Encode(object value)
    {
        // Texture maps reuse the field reflection, so Decode can rebuild them with ApplyValues and
        // the same exact-key check.
        if (value is IwTextureMap map)
        {
            return JsonSerializer.SerializeToElement(Values(map));
        }

        // Vectors are stored as plain number arrays: for example (1, 0, 0, 1) becomes [1,0,0,1].
        // Decode accepts only arrays of exactly four numbers.
        if (value is IwVector4d vector)
        {
            return JsonSerializer.SerializeToElement(new[]
            {
                vector.x, vector.y, vector.z, vector.w
            });
        }

        if (value is IwVector2d vector2)
        {
            return JsonSerializer.SerializeToElement(new[] { vector2.x, vector2.y });
        }

        // A char is stored as a one-character string, and Decode rejects any other length.
        if (value is char channel)
        {
            return JsonSerializer.SerializeToElement(channel.ToString());
        }

        // Every other type is handled by the shared command codec.
        return DiagnosticCommandValueCodec.Encode(value);
    }

    /// <summary>Decodes.</summary>
    static object Decode(JsonElement value, Type type)
    {
        // JSON null always decodes to null, before the target type is looked at.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // A nullable field type is unwrapped, so the checks below compare against its underlying
        // type.
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(IwTextureMap))
        {
            // A fresh map is built and every one of its fields is filled from the nested
            // dictionary.
            var map = new IwTextureMap();
            ApplyValues(
                map,
                JsonSerializer.Deserialize<SortedDictionary<string, JsonElement>>(value)
            );
            return map;
        }

        if (type == typeof(IwVector4d))
        {
            var numbers = JsonSerializer.Deserialize<double[]>(value);
            // This pattern also rejects a null array, not only one of the wrong length.
            if (numbers is not { Length: 4 })
            {
                throw new InvalidDataException("Invalid material vector.");
            }

            return new IwVector4d(numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        if (type == typeof(IwVector2d))
        {
            var numbers = JsonSerializer.Deserialize<double[]>(value);
            if (numbers is not { Length: 2 })
            {
                throw new InvalidDataException("Invalid material vector.");
            }

            return new IwVector2d(numbers[0], numbers[1]);
        }

        if (type == typeof(char))
        {
            var text = value.GetString();
            if (text is not { Length: 1 })
            {
                throw new InvalidDataException("Invalid texture channel.");
            }

            return text[0];
        }

        // The identity function passes ids through unchanged.
        return DiagnosticCommandValueCodec.Decode(value, type, id => id);
    }

    /// <summary>Applies values.</summary>
    static void ApplyValues(object target, SortedDictionary<string, JsonElement> values)
    {
        // The saved keys must equal the target's field names exactly. An extra or missing property
        // is therefore rejected before any field is written, which leaves the target untouched.
        var fields = Fields(target.GetType());
        if (
            values == null
            || !fields.Select(f => f.Name).ToHashSet(StringComparer.Ordinal)
                .SetEquals(values.Keys)
        )
        {
            throw new InvalidDataException("Unknown or missing material properties.");
        }

        foreach (var field in fields)
        {
            // Fields are written in name order. If a later field fails to decode, the earlier
            // fields stay written.
            field.SetValue(target, Decode(values[field.Name], field.FieldType));
        }
    }

    /// <summary>Saved state of a material.</summary>
    public sealed class Material
    {
        /// <summary>Gets or sets path.</summary>
        public string Path { get; set; }
        /// <summary>Gets or sets name.</summary>
        public string Name { get; set; }
        /// <summary>Gets or sets values.</summary>
        public SortedDictionary<string, JsonElement> Values { get; set; }
        /// <summary>Gets or sets template name.</summary>
        public string TemplateName { get; set; }
        /// <summary>Gets or sets key shot definition.</summary>
        public string KeyShotDefinition { get; set; }
        /// <summary>Gets or sets key shot number.</summary>
        public int KeyShotNumber { get; set; }
        /// <summary>Gets or sets key shot name.</summary>
        public string KeyShotName { get; set; }
        /// <summary>Gets or sets key shot file.</summary>
        public string KeyShotFile { get; set; }
    }

    /// <summary>Captures.</summary>
    static Material Capture(IwMaterial material, string path)
    {
        // TemplateName is read through a non-public instance property by reflection, because
        // ReplayCreate needs it for the IwMaterial constructor.
        return new Material
        {
            Path = path,
            Name = material.Name,
            Values = Values(material.MaterialDef),
            TemplateName =
                typeof(IwMaterial).GetProperty(
                    "TemplateName",
                    BindingFlags.NonPublic | BindingFlags.Instance
                )!.GetValue(material) as string,
            KeyShotDefinition = material.XMLDefinitionForKeyshot,
            KeyShotNumber = material.XMLMaterialNumberForKeyshot,
            KeyShotName = material.KeyShotLinkedMaterialName,
            KeyShotFile = material.KeyShotLinkedMaterialFile
        };
    }

    /// <summary>Captures materials.</summary>
    public static Material[] Capture(IEnumerable<IwMaterial> materials)
    {
        // Each material's path comes from its own position in the object tree at the time of
        // capture.
        return
        [
            .. materials.Select(material => Capture(
            material,
            AssemblyObjectPath.FromNode(material).ToString()
        ))
        ];
    }

    /// <summary>Adds to document.</summary>
    public static void AddToDocument(GraphNode destination, IwMaterial material)
    {
        // Without a recorder, or inside a running command, the material is added without being
        // journaled here.
        var recorder = DiagnosticSessionRecorder.Current;
        if (recorder is null || recorder.InCommand)
        {
            destination.AddChild(material);
            return;
        }

        // The recorded path is the destination path plus the material's GUID in "N" format (32 hex
        // digits, no hyphens). PrepareCreate and ReplayCreate both read that last step back as the
        // material's identity.
        var destinationPath = AssemblyObjectPath.FromNode(destination).ToString();
        var value = Capture(
            material,
            destinationPath + "/" + material.UniqueGUID.ToString("N")
        );
        // The mutation is opened before AddChild so it brackets the change. Complete is reached
        // only if AddChild returns, and `using` disposes the mutation either way. BeginExtension
        // may return null, hence the `?.` below.
        using var mutation = recorder.BeginExtension(
            destination,
            nameof(DiagnosticOperation.CreateMaterial),
            JsonSerializer.SerializeToElement(value)
        );
        destination.AddChild(material);
        mutation?.Complete();
    }

    /// <summary>Begins delete.</summary>
    public static DiagnosticSessionRecorder.Mutation BeginDelete(
        IEnumerable<IwMaterial> materials
    )
    {
        // Same gating as AddToDocument: no recorder, or a command in progress, means no mutation.
        var recorder = DiagnosticSessionRecorder.Current;
        if (recorder is null || recorder.InCommand)
        {
            return null;
        }

        // Paths are taken while the materials are still in the tree, before the caller deletes
        // them.
        var paths =
            materials.Select(m => AssemblyObjectPath.FromNode(m).ToString()).ToArray();
        // An empty selection records nothing. Otherwise the event is anchored on the open
        // context's material container.
        return paths.Length == 0
            ? null
            : recorder.BeginExtension(
                Global.OpenContext.MaterialContainer,
                nameof(DiagnosticOperation.DeleteMaterials),
                JsonSerializer.SerializeToElement(paths)
            );
    }

    /// <summary>Prepares create.</summary>
    static void PrepareCreate(DiagnosticSessionEvent entry, DiagnosticReplayMapping map)
    {
        // The create event must carry the saved material as its extension.
        var value = (entry.Extension is { } v
                ? JsonSerializer.Deserialize<Material>(v)
                : null)
            ?? throw new InvalidDataException("Missing new material.");
        // The event's object path is the destination folder. It is remapped and must already exist
        // at this point of the replay.
        entry.ObjectPath = map.MapPath(entry.ObjectPath);
        map.RequirePath(entry.ObjectPath);
        // The last step of the recorded material path is the material's identity, and it is
        // registered with NewIdentity before the path itself is mapped.
        var id = AssemblyObjectPath.Parse(value.Path).Steps.Last();
        map.NewIdentity(id);
        value.Path = map.MapPath(value.Path);
        // The new path is registered as a known IwMaterial, so later delete and edit events that
        // require that type can find it.
        map.AddKnown(value.Path, typeof(IwMaterial).FullName);
        // The extension is rewritten with the mapped path, so ReplayCreate sees only mapped
        // values.
        entry.Extension = JsonSerializer.SerializeToElement(value);
    }

    /// <summary>Replays create.</summary>
    static void ReplayCreate(PlatformContext context, DiagnosticSessionEvent entry)
    {
        // Reads the extension that PrepareCreate rewrote.
        var value = (entry.Extension is { } v
                ? JsonSerializer.Deserialize<Material>(v)
                : null)
            ?? throw new InvalidDataException("Missing new material.");
        // The folder is resolved from the mapped object path; an unresolved folder stops the
        // replay.
        var folder = AssemblyObjectPath.Parse(entry.ObjectPath).Resolve(
            context
        ) ?? throw new InvalidDataException("Missing material folder.");
        // The GUID is restored from the last path step, so later recorded paths that name this
        // material resolve to it.
        var material = new IwMaterial(value.TemplateName, folder)
        {
            UniqueGUID = AssemblyObjectPath.Parse(value.Path).Steps.Last(),
            Name = value.Name,
            XMLDefinitionForKeyshot = value.KeyShotDefinition,
            XMLMaterialNumberForKeyshot = value.KeyShotNumber,
            KeyShotLinkedMaterialName = value.KeyShotName,
            KeyShotLinkedMaterialFile = value.KeyShotFile,
        };
        // Definition fields are applied after construction. A key set that does not match the
        // fields throws here.
        ApplyValues(material.MaterialDef, value.Values);
    }

    /// <summary>Prepares delete.</summary>
    static void PrepareDelete(DiagnosticSessionEvent entry, DiagnosticReplayMapping map)
    {
        // The anchor (the material container) is remapped and required before the individual paths
        // are checked.
        entry.ObjectPath = map.MapPath(entry.ObjectPath);
        map.RequirePath(entry.ObjectPath);
        var paths = (entry.Extension is { } v
                ? JsonSerializer.Deserialize<string[]>(v)
                : null)
            ?? throw new InvalidDataException("Missing removed materials.");
        // Each path is mapped, must be a known IwMaterial, and is then dropped from the mapping's
        // known objects.
        paths = paths.Select(map.MapPath).ToArray();
        foreach (var path in paths)
        {
            map.RequirePath(path, typeof(IwMaterial).FullName);
            map.RemoveKnown(path);
        }

        // The extension is replaced with the mapped paths for ReplayDelete.
        entry.Extension = JsonSerializer.SerializeToElement(paths);
    }

    /// <summary>Replays delete.</summary>
    static void ReplayDelete(PlatformContext context, DiagnosticSessionEvent entry)
    {
        // Each path must resolve to an IwMaterial, which is disposed. A failure partway leaves the
        // earlier materials already disposed.
        var paths = (entry.Extension is { } v
                ? JsonSerializer.Deserialize<string[]>(v)
                : null)
            ?? throw new InvalidDataException("Missing removed materials.");
        foreach (var path in paths)
        {
            (AssemblyObjectPath.Parse(path).Resolve(
                context
            ) as IwMaterial ?? throw new InvalidDataException("Missing removed material.")
            ).Dispose();
        }
    }

    /// <summary>Captures checkpoint.</summary>
    public static JsonElement CaptureCheckpoint(AbsGeometricObject body)
    {
        // `?.` leaves instances null when the body has no instance container. Each instance
        // records its base material's id, name and definition fields, plus its texture mapping;
        // each of these is null when missing. Scale, Offset and TileSize use this file's Encode,
        // and the matrix uses the shared codec.
        var instances = body.MaterialInstances?.GetChildren<IwMaterialInstance>()!.Select(
            instance =>
            {
                var material = instance.BaseMaterial;
                var mapping = instance.TextureMapping;
                return new
                {
                    ID = material?.UniqueGUID,
                    Name = material?.Name,
                    Values = material?.MaterialDef is { } materialDef
                        ? Values(materialDef)
                        : null,
                    Mapping = mapping is null
                        ? null
                        :
                        new
                        {
                            mapping.Projection,
                            mapping.CoordinateSpace,
                            mapping.UvSet,
                            mapping.WrapU,
                            mapping.WrapV,
                            Matrix = DiagnosticCommandValueCodec.Encode(
                                mapping.MappingTransform
                            ),
                            Scale = Encode(mapping.Scale),
                            Offset = Encode(mapping.Offset),
                            TileSize = Encode(mapping.TileSize),
                            mapping.RotationDegrees,
                            mapping.UpAxis,
                            mapping.TriplanarBlend
                        },
                }; }).ToArray();
        // Each assignment is "kind:id:material", for example "f:12:3" for face 12 carrying
        // material 3.
        var assignments = new List<string>();
        // Construction planes are skipped even though they are Brep objects. Faces, edges and
        // vertices are each sorted by UniqueId, so the list does not depend on enumeration order.
        if (body is VPGABrepObject { Brep: { } brep } and not VPGAConstructionPlane)
        {
            foreach (var face in brep.GetFaces().OrderBy(f => f.UniqueId))
            {
                assignments.Add($"f:{face.UniqueId}:{face.MaterialID}");
            }

            foreach (var edge in brep.GetEdges().OrderBy(e => e.UniqueId))
            {
                assignments.Add($"e:{edge.UniqueId}:{edge.MaterialID}");
            }

            foreach (var vertex in brep.GetVertices().OrderBy(v => v.UniqueId))
            {
                assignments.Add($"v:{vertex.UniqueId}:{vertex.MaterialID}");
            }
        }
        else if (body is VPGAMeshObject { Mesh: { } mesh })
        {
            // Mesh faces are keyed by their index in FaceMaterialIDs; for example, index 0 with
            // material 5 gives "f:0:5".
            assignments.AddRange(
                mesh.FaceMaterialIDs.Select((id, i) => $"f:{i}:{id}")
            );
        }

        // Returns one JSON object with two properties, instances and assignments.
        return JsonSerializer.SerializeToElement(new { instances, assignments });
    }

    /// <summary>Begins.</summary>
    public static DiagnosticSessionRecorder.Mutation Begin(
        IEnumerable<IwMaterialDefinition> definitions,
        string description
    )
    {
        // Also needs an open context, because the target materials are searched for there.
        var recorder = DiagnosticSessionRecorder.Current;
        if (recorder is null || recorder.InCommand || Global.OpenContext is null)
        {
            return null;
        }

        try
        {
            // Null definitions are dropped. The definitions are matched by the set's default
            // equality.
            var selected = definitions.Where(d => d is not null).ToHashSet();
            // Every material in the open context whose definition is selected is captured,
            // including several that share one definition.
            var materials = Global.OpenContext.GetChildrenRecursive<IwMaterial>()
                .Where(m => selected.Contains(m.MaterialDef))
                .ToArray();
            // Captures the current state of the materials. It is serialized once now as the input
            // and is also passed as a delegate, so a later capture can supply the result that
            // Replay applies.
            Edit CaptureEdit() => new()
            {
                Description = description,
                Materials = Capture(materials)
            };
            // With no matching material nothing is recorded. Otherwise the event is anchored on
            // the first matching material.
            return materials.Length == 0
                ? null
                : recorder.BeginExtension(
                    materials[0],
                    nameof(DiagnosticOperation.MaterialEdit),
                    JsonSerializer.SerializeToElement(CaptureEdit()),
                    () => JsonSerializer.SerializeToElement(CaptureEdit())
                );
        }
        catch (Exception error)
        {
            // Any failure while capturing is reported as unsupported and returns no mutation, so
            // the edit itself still goes ahead.
            recorder.Unsupported("Material recording: " + error);
            return null;
        }
    }

    /// <summary>Edit.</summary>
    public sealed class Edit
    {
        /// <summary>Gets or sets description.</summary>
        public string Description { get; set; }
        /// <summary>Gets or sets materials.</summary>
        public Material[] Materials { get; set; }
    }

    /// <summary>Reads.</summary>
    static Edit Read(JsonElement? value) => (value is { } element
            ? JsonSerializer.Deserialize<Edit>(element)
            : null) ?? throw new InvalidDataException("Missing material inputs.");

    /// <summary>Prepares.</summary>
    static void Prepare(DiagnosticSessionEvent entry, DiagnosticReplayMapping map)
    {
        // Both the input and the result are required, and Read throws if either is missing.
        var input = Read(entry.Extension);
        var result = Read(entry.ExtensionResult);
        // The anchor path is remapped but, unlike the material paths below, it is not required to
        // exist.
        entry.ObjectPath = map.MapPath(entry.ObjectPath);
        // Every material path in both the input and the result is remapped and must be a known
        // IwMaterial.
        foreach (var material in input.Materials.Concat(result.Materials))
        {
            material.Path = map.MapPath(material.Path);
            map.RequirePath(material.Path, typeof(IwMaterial).FullName);
        }

        // Both payloads are rewritten with the mapped paths.
        entry.Extension = JsonSerializer.SerializeToElement(input);
        entry.ExtensionResult = JsonSerializer.SerializeToElement(result);
    }

    /// <summary>Replays.</summary>
    static void Replay(PlatformContext context, DiagnosticSessionEvent entry)
    {
        // Only the result state is applied, and it must name at least one material.
        var result = Read(entry.ExtensionResult);
        if (result.Materials is not { Length: > 0 })
        {
            throw new InvalidDataException("Material edit has no targets.");
        }

        foreach (var saved in result.Materials)
        {
            var material = AssemblyObjectPath.Parse(saved.Path).Resolve(context)
                    as IwMaterial
                ?? throw new InvalidDataException("Material target is missing.");
            // A material without a definition gets a new one before the saved fields are applied.
            material.MaterialDef ??= new IwMaterialDefinition();
            ApplyValues(material.MaterialDef, saved.Values);
            material.Name = saved.Name;
            // Change notification follows both the field writes and the rename.
            material.MaterialDef.NotifyChanged();
        }

        // The context is marked modified once, after all materials have been updated.
        context.IsContextModified = true;
    }
}
