/*
 * Serves a bridge client's requests against the open document: Execute checks busy state, routes
 * Sub-D, animation, sketch and presentation operations to host callbacks, and handles inspection
 * and primitive edits itself. Mutations other than cancel_job must echo the session id, document
 * id, part id and a state token. The token is a SHA-256 hash of the active part's observable
 * state, so a client working from an old snapshot gets stale_context instead of editing. Host
 * callbacks passed to the constructor report editability and idleness and carry out the delegated
 * work. A single undo record covers the bridge's own last primitive change.
 */
using System.Globalization;
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using PowerSurfacing.Automation;

namespace Teltazo.AIBridge;

public sealed class McpModelService
{
    /// <summary>
    /// Source of command registrations; only ids in the Commands allowlist are ever exposed or
    /// accepted from it.
    /// </summary>
    private readonly CommandCatalog catalog = new();
    private readonly McpSubDService subD = new();
    /// <summary>
    /// A new GUID per instance, so requests carrying the session id from another service instance
    /// fail the context checks.
    /// </summary>
    private readonly string sessionId = Guid.NewGuid().ToString("D");
    /// <summary>
    /// canEdit and isIdle are required. A null optional callback disables its feature or check: a
    /// null sketch, animation or presentation makes that whole family answer unavailable, and a
    /// null busy check counts as not busy.
    /// </summary>
    private readonly Func<bool> canEdit;
    private readonly Func<bool> isIdle;
    private readonly Func<string?>? busyReason;
    private readonly Func<object?>? capture;
    private readonly Func<string, JsonElement, Func<bool>, object?>? presentation;
    private readonly Func<bool>? presentationBusy;
    private readonly Func<string, JsonElement, object?>? animation;
    private readonly Func<string?>? animationBusyReason;
    private readonly Func<object?>? animationState;
    private readonly Func<bool>? documentBusy;
    private readonly Func<string, JsonElement, object?>? sketch;
    private readonly Func<object?>? sketchState;
    /// <summary>
    /// Mixed into StateToken; each increment changes the token, so every token handed out earlier
    /// stops matching.
    /// </summary>
    private long userRevision;
    /// <summary>
    /// Undo record for the bridge's last primitive change: the command, its earlier property values
    /// (null when the change created it, so undo disposes it) and the token taken right after the
    /// change.
    /// </summary>
    private AbstractPrimitiveCmd? undoCommand;
    private Dictionary<string, object?>? undoParameters;
    private string? undoState;

    public McpModelService(Func<bool> canEdit, Func<bool> isIdle, Func<object?>? capture = null,
        Func<string?>? busyReason = null,
        Func<string, JsonElement, Func<bool>, object?>? presentation = null,
        Func<bool>? presentationBusy = null,
        Func<string, JsonElement, object?>? animation = null,
        Func<string?>? animationBusyReason = null,
        Func<object?>? animationState = null,
        Func<bool>? documentBusy = null,
        Func<string, JsonElement, object?>? sketch = null,
        Func<object?>? sketchState = null)
    {
        this.canEdit = canEdit; this.isIdle = isIdle; this.busyReason = busyReason; this.capture = capture;
        this.presentation = presentation; this.presentationBusy = presentationBusy;
        this.animation = animation; this.animationBusyReason = animationBusyReason;
        this.animationState = animationState; this.documentBusy = documentBusy;
        this.sketch = sketch; this.sketchState = sketchState;
    }
    /// <summary>
    /// Called by the host on user edits and internally after delegated mutations; it invalidates
    /// outstanding tokens and drops the undo record, so bridge undo cannot apply on top of a later
    /// change.
    /// </summary>
    public void UserInteracted() { userRevision++; ClearUndo(); }
    public BridgeResponse Execute(BridgeRequest request)
    {
        try
        {
            var args = request.Arguments;
            // While a document operation runs, only the snapshot, job status and cancel requests
            // get through, so a client can still watch and stop the job.
            if (documentBusy?.Invoke() == true && request.Operation is not ("get_document" or
                    "get_job_status" or "cancel_job"))
                return BridgeResponse.Error("application_busy",
                    "Wait for the document operation to finish or cancel it first.");
            // Families are tested in this order, and the first family whose BridgeOperations set
            // contains the name handles it; anything unclaimed falls to the switch below.
            if (BridgeOperations.IsSubDRead(request.Operation) || BridgeOperations.IsSubDMutation(request.Operation))
                return SubD(request.Operation, args);
            if (BridgeOperations.IsAnimationRead(request.Operation) ||
                    BridgeOperations.IsAnimationMutation(request.Operation))
                return Animation(request.Operation, args);
            if (BridgeOperations.IsSketchRead(request.Operation) ||
                    BridgeOperations.IsSketchMutation(request.Operation))
                return Sketch(request.Operation, args);
            if (BridgeOperations.IsPresentationRead(request.Operation) ||
                    BridgeOperations.IsPresentationMutation(request.Operation))
                return Presentation(request.Operation, args);
            return request.Operation switch
            {
                "get_document" => BridgeResponse.Ok(Context()),
                "list_commands" => BridgeResponse.Ok(catalog.Commands.Where(c => Commands.Contains(c.Id))
                    .Select(c => new { c.Id, c.DisplayName, c.Description })),
                "describe_command" => BridgeResponse.Ok(Describe(Registration(Text(args, "commandId")))),
                "list_objects" => BridgeResponse.Ok(ListObjects(args)),
                "get_object_bounds" => BridgeResponse.Ok(ObjectBounds(args)),
                "get_selection" => BridgeResponse.Ok(Selection()),
                "get_primitive" => BridgeResponse.Ok(PrimitiveInfo(FindPrimitive(Text(args, "commandInstanceId")))),
                "capture_viewport" => BridgeResponse.Ok(capture?.Invoke() ??
                    throw new InvalidOperationException("No active Vulkan viewport is available.")),
                "create_primitive" or "update_primitive" or "undo_last_change" => Mutate(request.Operation, args),
                _ => BridgeResponse.Error("unsupported_operation", "This operation is not supported by the current bridge.")
            };
        }
        catch (InvalidDataException ex) { return BridgeResponse.Error("invalid_arguments", ex.Message); }
        catch (ArgumentException ex) { return BridgeResponse.Error("invalid_arguments", ex.Message); }
        catch (Exception ex) { return BridgeResponse.Error("operation_failed", ex.GetBaseException().Message); }
    }

    /// <summary>
    /// Snapshot returned by get_document and attached to most responses. Its stateToken is null
    /// while a document operation runs, so no mutation can be prepared against a changing document.
    /// </summary>
    private object Context()
    {
        var context = Global.OpenContext;
        var idle = isIdle();
        var documentBusy = this.documentBusy?.Invoke() == true;
        // canUndoChange repeats part of Mutate's undo check: the recorded command must be
        // undisposed and the current token must equal the one captured after the bridge's change.
        // animationAvailable uses the host's animation busy reason when given, otherwise general
        // idleness.
        return new { sessionId, processId = Environment.ProcessId, schemaVersion = 1,
            documentId = context?.UniqueGUID, partId = context?.ActivePart?.UniqueGUID,
            partName = context?.ActivePart?.Name, units = context?.ModelUnits.ToString(),
            documentName = Global.SaveFileName, documentModified = context?.IsContextModified == true,
            editingEnabled = canEdit(), modelEditIdle = idle && !documentBusy,
            busyMessage = documentBusy ? "A document operation is active." : idle ? null : BusyMessage(),
            presentationBusy = presentationBusy?.Invoke() == true, stateToken = documentBusy ? null : StateToken(),
            canUndoChange = !documentBusy && undoCommand is { IsDisposed: false } && undoState == StateToken(),
            animationAvailable = animation is not null &&
                (animationBusyReason is not null ? animationBusyReason() : isIdle() ? null : BusyMessage()) is null,
            animationBusyMessage = animationBusyReason?.Invoke() };
    }

    private object ListObjects(JsonElement args)
    {
        // Defaults are offset 0 and limit 100; limit is capped at 250 per page.
        var offset = args.TryGetProperty("offset", out var o) ? o.GetInt32() : 0;
        var limit = args.TryGetProperty("limit", out var l) ? l.GetInt32() : 100;
        if (offset < 0 || limit is < 1 or > 250) throw new ArgumentException("offset must be nonnegative and limit must be between 1 and 250.");
        // One extra node is fetched to learn whether another page exists. With 150 nodes, offset 0
        // and limit 100, this takes 101, returns 100 and sets nextOffset to 100. With exactly 100
        // nodes nextOffset is null. Because SceneNodes is lazy, only offset + limit + 1 nodes are
        // walked.
        var page = SceneNodes().Skip(offset).Take(limit + 1).ToArray();
        return new { objects = page.Take(limit).Select(NodeInfo).ToArray(), nextOffset = page.Length > limit ? offset + limit : (int?)null };
    }

    private object ObjectBounds(JsonElement args)
    {
        // Between 1 and 100 ids are accepted per request; a missing or non-array objectIds fails
        // the same way.
        if (!args.TryGetProperty("objectIds", out var ids) || ids.ValueKind != JsonValueKind.Array ||
                ids.GetArrayLength() is < 1 or > 100) throw new ArgumentException("objectIds must contain 1 to 100 scene object GUIDs.");
        var requested = new List<Guid>(ids.GetArrayLength());
        foreach (var item in ids.EnumerateArray())
        {
            // Each entry must be a parseable, non-empty GUID string; a single bad entry rejects
            // the whole request.
            if (item.ValueKind != JsonValueKind.String || !Guid.TryParse(item.GetString(), out var guid) || guid == Guid.Empty)
                throw new ArgumentException("objectIds must contain valid, nonempty GUIDs.");
            // Linear Contains is enough here because the list holds at most 100 ids.
            if (requested.Contains(guid)) throw new ArgumentException("objectIds must not contain duplicates.");
            requested.Add(guid);
        }
        // Only AbsGeometricObject nodes qualify. An id naming a non-geometric node, or no node,
        // leaves the count short, and the whole request fails instead of returning partial
        // results.
        var objects = SceneNodes().OfType<AbsGeometricObject>().Where(node => requested.Contains(node.UniqueGUID)).ToDictionary(node => node.UniqueGUID);
        if (objects.Count != requested.Count) throw new ArgumentException("One or more objectIds do not identify geometric scene objects.");
        // Results follow the order of the requested ids, not the scene order.
        return new { units = Global.OpenContext?.ModelUnits.ToString(), bounds = requested.Select(id =>
        {
            var value = objects[id];
            // Authored local bounds are mapped through the authored world matrix, giving a box in
            // document units. An invalid box is still listed, with valid false and null min and
            // max.
            var local = AssemblyTransforms.AuthoredLocalBounds(value);
            var box = AssemblyTransforms.TransformBounds(local, value.AuthoredWorldTransformMatrix);
            return new { objectId = id, name = value.Name, type = value.GetType().Name, valid = box.IsValid(),
                min = box.IsValid() ? new[] { box.Min.x, box.Min.y, box.Min.z } : null,
                max = box.IsValid() ? new[] { box.Max.x, box.Max.y, box.Max.z } : null };
        }).ToArray() };
    }

    private object Selection()
    {
        // The selection object is disposable and is released in the finally below.
        var selected = Global.OpenContext?.ObjectExec?.CurrentObjectSelection?.GetSelectedNodes();
        // ToArray runs inside the try, so node data is read before the selection is disposed. At
        // most 250 nodes are returned, truncated is true only when more were selected, and
        // subobjects are never reported.
        try { return new { selection = selected?.Take(250).Select(NodeInfo).ToArray() ?? Array.Empty<object>(), includesSubobjects = false, truncated = selected?.Size > 250 }; }
        finally { selected?.Dispose(); }
    }

    private static object NodeInfo(GraphNode node)
    {
        var path = new List<string>();
        // Collects ids from the node upward and stops at 128 entries. A deeper chain yields only
        // the node and its 127 nearest ancestors, and a parent loop cannot run forever.
        for (GraphNode? p = node; p is not null && path.Count < 128; p = p.Parent)
            path.Add(p.UniqueGUID.ToString("D"));
        // Reversed so the path reads from the topmost collected ancestor down to the node itself.
        path.Reverse();
        return new { objectId = node.UniqueGUID, name = node.Name, type = node.GetType().Name,
            path, parentId = node.Parent?.UniqueGUID };
    }

    /// <summary>
    /// Lazy depth-first, pre-order walk of the scene graph, starting with the container node
    /// itself. Its exceptions surface only while a caller enumerates it.
    /// </summary>
    private static IEnumerable<GraphNode> SceneNodes()
    {
        var root = Global.OpenContext?.GraphicObjContainer;
        if (root is null) yield break;
        var stack = new Stack<GraphNode>();
        var seen = new HashSet<GraphNode>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            // Any node reached twice, through a cycle or through two parents, aborts the walk
            // instead of being listed again.
            if (!seen.Add(node)) throw new InvalidOperationException("Scene hierarchy contains a cycle or shared child.");
            // The walk stops with an error once more than 100,000 distinct nodes have been
            // visited.
            if (seen.Count > 100_000) throw new InvalidOperationException("Scene exceeds the first bridge version's 100,000-node inspection limit.");
            yield return node;
            if (node.Children is not null)
                for (var i = node.Children.Size - 1; i >= 0; i--) stack.Push(node.Children[i]);
        }
    }

    /// <summary>
    /// The token changes whenever any hashed input changes: session, user revision, global
    /// hierarchy revision, host sketch, animation and Sub-D state, document and part ids, or any
    /// child's name or readable parameters. Clients must send back the exact string.
    /// </summary>
    private string StateToken()
    {
        var part = Global.OpenContext?.ActivePart;
        // The snapshot is serialized with the bridge's shared JSON options and hashed with
        // SHA-256. Convert.ToHexString gives 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sessionId, userRevision, hierarchyRevision = GraphNode.HierarchyRevision, sketchState = sketchState?.Invoke(),
            documentId = Global.OpenContext?.UniqueGUID, partId = part?.UniqueGUID,
            animationState = animationState?.Invoke(), subDState = McpSubDService.State(),
            children = part?.Children?.Select(n => new
            {
                id = n.UniqueGUID, name = n.Name,
                parameters = n is AbstractPrimitiveCmd c ? ReadAllParameters(c) : null
            }).ToArray()
        }, BridgeWire.Json)));
    }

    /// <summary>
    /// An id must be both allowlisted and registered in the catalog; otherwise the request is
    /// rejected as an argument error.
    /// </summary>
    private RegisteredCommand Registration(string id)
    {
        if (!Commands.Contains(id) || !catalog.TryGetRegistration(id, out var registration))
            throw new ArgumentException("Only the listed Brep primitives are supported in this bridge version.");
        return registration;
    }
    /// <summary>
    /// Matches the command's exact runtime type. A primitive of an unlisted type makes First throw
    /// InvalidOperationException, which Execute reports as operation_failed.
    /// </summary>
    private RegisteredCommand Registration(AbstractPrimitiveCmd command) =>
        catalog.Commands.Where(c => Commands.Contains(c.Id)).Select(c => Registration(c.Id))
            .First(r => r.CommandType == command.GetType());
    /// <summary>
    /// Advertises only allowlisted, writable, non-UI parameters, the same set Validate accepts.
    /// </summary>
    private static object Describe(RegisteredCommand registration) => new
    {
        commandId = registration.Descriptor.Id, displayName = registration.Descriptor.DisplayName,
        description = registration.Descriptor.Description,
        parameters = registration.Descriptor.Parameters.Where(p => Parameters.Contains(p.Name) && !p.ReadOnly && !p.UiOnly),
        notes = "Numbers use each parameter's declared units. Universal distance uses the active document units. Creates standalone geometry; boolean operations and selection-based inputs are unavailable."
    };

    private AbstractPrimitiveCmd FindPrimitive(string id)
    {
        if (!Guid.TryParse(id, out var guid)) throw new ArgumentException("commandInstanceId must be a GUID.");
        // Only commands directly under the active part are searched; a GUID from another part is
        // reported as not found.
        var command = Global.OpenContext?.ActivePart?.Children?.OfType<AbstractPrimitiveCmd>()
            .FirstOrDefault(c => c.UniqueGUID == guid)
            ?? throw new ArgumentException("The primitive command is not in the active part.");
        // Called only to reject primitives whose type is not one of the allowlisted commands.
        Registration(command);
        return command;
    }
    private object PrimitiveInfo(AbstractPrimitiveCmd command) => new
    {
        commandInstanceId = command.UniqueGUID, name = command.Name, commandId = Registration(command).Descriptor.Id,
        parameters = ReadAllParameters(command).Where(p => Parameters.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value),
        context = Context()
    };
    /// <summary>
    /// Reads every non-UI, non-object descriptor through reflection and converts it with Scalar.
    /// StateToken uses it too, so changing any such parameter changes the token.
    /// </summary>
    private Dictionary<string, object?> ReadAllParameters(AbstractPrimitiveCmd command) =>
        Registration(command).Descriptor.Parameters.Where(p => !p.UiOnly && p.Kind != "object")
            .ToDictionary(p => p.Name, p => Scalar(command.GetType().GetProperty(p.Name)!.GetValue(command)));
    /// <summary>
    /// Unwraps unit types to plain numbers in their own units and enums to their names, so the
    /// values serialize as JSON scalars.
    /// </summary>
    private static object? Scalar(object? value) => value switch
    {
        Distance d => d.DistanceInUnits,
        Angle a => a.AngleInUnits,
        Percent p => p.PercentValue,
        Enum e => e.ToString(),
        _ => value
    };
    private Dictionary<string, object?> Validate(RegisteredCommand registration, JsonElement args)
    {
        // Parameters are required as a JSON object. An empty object gives an empty dictionary,
        // which update rejects and create accepts.
        if (!args.TryGetProperty("parameters", out var raw) || raw.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("parameters must be a JSON object.");
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var property in raw.EnumerateObject())
        {
            var descriptor = registration.Descriptor.Parameters.FirstOrDefault(p => p.Name == property.Name);
            // A name must be allowlisted and must also belong to this command's descriptor and be
            // writable, so Radius is refused for a box.
            if (!Parameters.Contains(property.Name) || descriptor is null || descriptor.ReadOnly || descriptor.UiOnly)
                throw new ArgumentException("Unsupported or read-only parameter: " + property.Name);
            // JsonElement enumerates repeated property names separately, so this check is what
            // stops a later duplicate from overriding an earlier one.
            if (values.ContainsKey(property.Name)) throw new ArgumentException("Duplicate parameter: " + property.Name);
            if (descriptor.Kind == "enum")
            {
                // Enum values must be JSON strings matching a declared value exactly, with ordinal
                // case-sensitive comparison.
                if (property.Value.ValueKind != JsonValueKind.String ||
                        !descriptor.EnumValues.Contains(property.Value.GetString(), StringComparer.Ordinal))
                    throw new ArgumentException("Invalid enumeration value for " + property.Name);
            }
            else
            {
                // Numbers must be JSON numbers; strings such as "5", NaN or infinities are
                // refused.
                if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetDouble(out var n) || !double.IsFinite(n))
                    throw new ArgumentException("Expected a finite number for " + property.Name);
                // A magnitude limit of 10,000,000 applies on top of any descriptor Min and Max.
                if (Math.Abs(n) > 10_000_000d || descriptor.Min is not null && n < Convert.ToDouble(descriptor.Min, CultureInfo.InvariantCulture) ||
                        descriptor.Max is not null && n > Convert.ToDouble(descriptor.Max, CultureInfo.InvariantCulture))
                    throw new ArgumentException("Value is outside the supported range for " + property.Name);
                // Origin coordinates and TopRadius may be zero or negative, subject to the range
                // checks above. TopRadius 0 passes, but Radius 0 or XLength -1 is rejected.
                if (!property.Name.StartsWith("Origin", StringComparison.Ordinal) && property.Name != "TopRadius" && n <= 0)
                    throw new ArgumentException("A positive dimension is required for " + property.Name);
            }
            // The checked JSON value is converted to the property's declared type, so
            // SetAndExecute can assign it directly.
            values.Add(property.Name, CommandExecutor.CoerceValue(property.Value, registration.CommandType.GetProperty(property.Name)!.PropertyType, descriptor));
        }
        return values;
    }

    private BridgeResponse Mutate(string operation, JsonElement args)
    {
        // Guards run in a fixed order: edit permission, idleness, presentation job, active part,
        // request context, then rollback position. The first failure decides the error.
        if (!canEdit()) return BridgeResponse.Error("read_only", "Enable Allow MCP model edits in Platform Settings first.");
        if (!isIdle()) return BridgeResponse.Error("application_busy", BusyMessage());
        if (presentationBusy?.Invoke() == true) return BridgeResponse.Error("application_busy", "Wait for the bridge job to finish or cancel it first.");
        var context = Global.OpenContext;
        var part = context?.ActivePart;
        if (part is null) return BridgeResponse.Error("no_document", "Open a document with an active part first.");
        // All four values must match exactly; the token comparison catches any change since the
        // client's last snapshot.
        if (Text(args, "sessionId") != sessionId || Text(args, "documentId") != context!.UniqueGUID.ToString("D") ||
                Text(args, "partId") != part.UniqueGUID.ToString("D") || Text(args, "stateToken") != StateToken())
            return BridgeResponse.Error("stale_context", "Refresh get_document and confirm the intended part before making this change.");
        var children = part.Children!.ToArray();
        // A RollbackCommand followed by any non-rollback top-level command means the part is
        // rolled back. For example [box, rollback, cylinder] is refused, while [box, rollback] is
        // allowed.
        if (children.Select((node, index) => (node, index)).Any(item => item.node is RollbackCommand && children.Skip(item.index + 1)
                .Any(node => node is AbstractTopLevelCommand command && command is not RollbackCommand)))
            return BridgeResponse.Error("rollback_active", "Move rollback to the end of the active part before changing it through MCP.");

        if (operation == "undo_last_change")
        {
            // Undo is allowed only for a live command in the active part when nothing hashed into
            // the token has changed since the bridge's change.
            if (undoCommand is null || undoCommand.IsDisposed || undoCommand.OwningPart != part || undoState != StateToken())
                return BridgeResponse.Error("undo_unavailable", "There is no unchanged bridge-owned action to undo.");
            EnsureLast(undoCommand);
            // A null record means the change created the command, so undo removes it; otherwise
            // the stored earlier values are set back and the command rebuilt.
            if (undoParameters is null) undoCommand.Dispose();
            else SetAndExecute(undoCommand, undoParameters);
            ClearUndo(); Refresh();
            return BridgeResponse.Ok(Context());
        }

        if (operation == "update_primitive")
        {
            var command = FindPrimitive(Text(args, "commandInstanceId"));
            EnsureLast(command);
            var values = Validate(Registration(command), args);
            if (values.Count == 0) throw new ArgumentException("Supply at least one parameter to update.");
            // Raw property values are saved instead of Scalar results, so they can be assigned
            // back unchanged on failure or undo.
            var previous = values.Keys.ToDictionary(name => name, name => command.GetType().GetProperty(name)!.GetValue(command));
            // If the new values fail to build, the earlier ones are restored and rebuilt before
            // the original error is rethrown.
            try { SetAndExecute(command, values); } catch { SetAndExecute(command, previous); throw; }
            undoCommand = command; undoParameters = previous;
        }
        else
        {
            var registration = Registration(Text(args, "commandId"));
            var values = Validate(registration, args);
            AbstractPrimitiveCmd? command = null;
            try
            {
                // The factory attaches the new command to the part. The catch below disposes it if
                // setup or construction fails, so a failed create leaves no command behind.
                command = (AbstractPrimitiveCmd)registration.Factory(part);
                // Placement and post-creation settings are applied with updates suppressed.
                // NoOperations is also what EnsureLast requires for later updates and undo.
                command.DisableCommandUpdateMethod = true;
                command.DynamicPlacementMode = false;
                command.PostCreationOperation = IwPostCreationOperation.NoOperations;
                command.DisableCommandUpdateMethod = false;
                SetAndExecute(command, values);
            }
            catch { command?.Dispose(); throw; }
            undoCommand = command; undoParameters = null;
        }
        // The token is captured after the change, so undo stays available only until something
        // else changes the hashed state.
        Refresh(); undoState = StateToken(); return BridgeResponse.Ok(PrimitiveInfo(undoCommand!));
    }

    private static void EnsureLast(AbstractPrimitiveCmd command)
    {
        // Rollback markers are ignored when finding the part's last top-level command.
        var last = command.OwningPart!.Children!.OfType<AbstractTopLevelCommand>()
            .Where(c => c is not RollbackCommand).ToArray().LastOrDefault();
        // Updates and undo apply only to the part's final command, and only if it has no
        // post-creation operation.
        if (!ReferenceEquals(last, command) || command.PostCreationOperation != IwPostCreationOperation.NoOperations)
            throw new InvalidOperationException("Only the last standalone primitive in a part can be changed by this bridge version.");
    }
    private static void SetAndExecute(AbstractPrimitiveCmd command, Dictionary<string, object?> values)
    {
        var previous = command.DisableCommandUpdateMethod;
        // Updates are suppressed while properties are assigned, so the command is rebuilt once
        // with all values. The earlier flag is restored even if a setter throws.
        command.DisableCommandUpdateMethod = true;
        try { foreach (var pair in values) command.GetType().GetProperty(pair.Key)!.SetValue(command, pair.Value); }
        finally { command.DisableCommandUpdateMethod = previous; }
        // Construction counts as failed when the execute result carries the Error flag.
        if (command.PublicExecuteInternal().OperationTypes.HasFlag(GeomOperationTypes.Error | GeomOperationTypes.Error))
            throw new InvalidOperationException("Primitive construction failed.");
        // A missing result Brep yields null here, and null does not match > 0, so no geometry and
        // zero faces are both failures.
        if (((VPGABrepObject?)command.ResultingPartBrep)?.Brep?.GetFaces().Size is not > 0)
            throw new InvalidOperationException("Primitive construction produced no geometry.");
    }
    /// <summary>
    /// Returns false instead of an error response. With allowAnimation and an animation busy
    /// callback, that callback replaces the general idle check. A missing argument still throws
    /// through Text.
    /// </summary>
    private bool CurrentContext(JsonElement args, bool allowAnimation = false)
    {
        if (!(allowAnimation && animationBusyReason is not null ? animationBusyReason() is null : isIdle()) ||
                !canEdit() || Text(args, "sessionId") != sessionId ||
                Text(args, "documentId") != Global.OpenContext?.UniqueGUID.ToString("D") ||
                Text(args, "partId") != Global.OpenContext?.ActivePart?.UniqueGUID.ToString("D") ||
                Text(args, "stateToken") != StateToken()) return false;
        return true;
    }
    private BridgeResponse SubD(string operation, JsonElement args)
    {
        var mutation = BridgeOperations.IsSubDMutation(operation);
        if (mutation)
        {
            if (!canEdit()) return BridgeResponse.Error("read_only", "Enable Allow MCP model edits in Platform Settings first.");
            if (!isIdle()) return BridgeResponse.Error("application_busy", BusyMessage());
            if (presentationBusy?.Invoke() == true) return BridgeResponse.Error("application_busy", "Wait for the bridge job to finish or cancel it first.");
            var part = Global.OpenContext?.ActivePart;
            if (part is null) return BridgeResponse.Error("no_document", "Open a document with an active part first.");
            // CurrentContext also rechecks idleness and edit permission along with the ids and
            // token.
            if (!CurrentContext(args)) return BridgeResponse.Error("stale_context", "Refresh get_document before changing Sub-D geometry.");
            var children = part.Children!.ToArray();
            if (children.Select((node, index) => (node, index)).Any(item =>
                item.node is RollbackCommand && children.Skip(item.index + 1).Any(node =>
                    node is AbstractTopLevelCommand command && command is not RollbackCommand)))
                return BridgeResponse.Error("rollback_active", "Move rollback to the end of the active part before editing Sub-D geometry.");
        }
        try
        {
            var value = subD.Execute(operation, args);
            // Successful and failed mutations both bump the revision, so earlier tokens and the
            // undo record become invalid either way.
            if (mutation) UserInteracted();
            return BridgeResponse.Ok(new { result = value, contextAfter = Context() });
        }
        catch { if (mutation) UserInteracted(); throw; }
    }

    private BridgeResponse Sketch(string operation, JsonElement args)
    {
        // Sketch reads and mutations both need the host sketch callback; without it the whole
        // family is unavailable.
        if (sketch is null) return BridgeResponse.Error("unavailable", "Sketch tools are not available in this host.");
        var mutation = BridgeOperations.IsSketchMutation(operation);
        if (mutation)
        {
            if (!canEdit()) return BridgeResponse.Error("read_only", "Enable Allow MCP model edits in Platform Settings first.");
            if (!isIdle()) return BridgeResponse.Error("application_busy", BusyMessage());
            if (presentationBusy?.Invoke() == true) return BridgeResponse.Error("application_busy", "Wait for the bridge job to finish or cancel it first.");
            var context = Global.OpenContext;
            var part = context?.ActivePart;
            if (part is null) return BridgeResponse.Error("no_document", "Open a document with an active part first.");
            // Same four-part context check as Mutate, done inline with a sketch-specific message.
            if (Text(args, "sessionId") != sessionId || Text(args, "documentId") != context!.UniqueGUID.ToString("D") ||
                    Text(args, "partId") != part.UniqueGUID.ToString("D") || Text(args, "stateToken") != StateToken())
                return BridgeResponse.Error("stale_context", "Refresh get_document before changing the sketch.");
            var children = part.Children!.ToArray();
            if (children.Select((n, i) => (n, i)).Any(p => p.n is RollbackCommand && children.Skip(p.i + 1)
                    .Any(n => n is AbstractTopLevelCommand command && command is not RollbackCommand)))
                return BridgeResponse.Error("rollback_active", "Move rollback to the end of the active part before changing sketches through MCP.");
        }
        try
        {
            var value = sketch(operation, args);
            // Successful and failed sketch mutations both bump the revision, so earlier tokens and
            // the undo record become invalid either way.
            if (mutation) UserInteracted();
            return BridgeResponse.Ok(new { result = value, contextAfter = Context() });
        }
        catch { if (mutation) UserInteracted(); throw; }
    }

    private BridgeResponse Animation(string operation, JsonElement args)
    {
        if (animation is null) return BridgeResponse.Error("unavailable", "Animation tools are not available in this host.");
        var mutation = BridgeOperations.IsAnimationMutation(operation);
        if (mutation)
        {
            if (!canEdit()) return BridgeResponse.Error("read_only", "Enable Allow MCP model edits in Platform Settings first.");
            // The host's animation busy reason, when supplied, replaces the general idle check;
            // any non-null reason rejects the edit with that message.
            var busy = animationBusyReason is not null ? animationBusyReason() : isIdle() ? null : BusyMessage();
            if (busy is not null) return BridgeResponse.Error("application_busy", busy);
            if (presentationBusy?.Invoke() == true) return BridgeResponse.Error("application_busy", "Wait for the bridge job to finish or cancel it first.");
            if (Global.OpenContext?.ActivePart is null) return BridgeResponse.Error("no_document", "Open a document with an active part first.");
            if (Text(args, "sessionId") != sessionId || Text(args, "documentId") != Global.OpenContext!.UniqueGUID.ToString("D") ||
                    Text(args, "partId") != Global.OpenContext.ActivePart.UniqueGUID.ToString("D") || Text(args, "stateToken") != StateToken())
                return BridgeResponse.Error("stale_context", "Refresh get_document before changing animation.");
        }
        try
        {
            var value = animation(operation, args);
            // Successful and failed animation mutations both bump the revision, so earlier tokens
            // and the undo record become invalid either way.
            if (mutation) UserInteracted();
            return BridgeResponse.Ok(new { result = value, contextAfter = Context() });
        }
        catch { if (mutation) UserInteracted(); throw; }
    }

    private BridgeResponse Presentation(string operation, JsonElement args)
    {
        if (presentation is null) return BridgeResponse.Error("unavailable", "Presentation tools are not available in this host.");
        var mutation = BridgeOperations.IsPresentationMutation(operation);
        if (mutation)
        {
            if (!canEdit()) return BridgeResponse.Error("read_only", "Enable Allow MCP model edits in Platform Settings first.");
            // cancel_job needs only edit permission and the session id, so a running job can be
            // stopped without a fresh state token.
            if (operation == "cancel_job")
            {
                if (Text(args, "sessionId") != sessionId)
                    return BridgeResponse.Error("stale_context", "Refresh the bridge session first.");
            }
            else
            {
                // Animation-related presentation operations use the animation busy reason and the
                // relaxed idle rule in CurrentContext.
                var animation = BridgeOperations.IsAnimationPresentation(operation);
                var busy = animation && animationBusyReason is not null ? animationBusyReason() :
                    isIdle() ? null : BusyMessage();
                if (busy is not null) return BridgeResponse.Error("application_busy", busy);
                if (presentationBusy?.Invoke() == true)
                    return BridgeResponse.Error("application_busy", "Wait for the bridge job to finish or cancel it first.");
                if (!CurrentContext(args, animation))
                    return BridgeResponse.Error("stale_context", "Refresh get_document before changing presentation settings.");
            }
        }
        // The host also receives a callback that rechecks the request's context, so it can test
        // again later whether the context still holds.
        var value = presentation(operation, args, () => CurrentContext(args,
            BridgeOperations.IsAnimationPresentation(operation)));
        // Imports, job starts and cancel do not bump the revision here; the rest of the mutations
        // do. Presentation failures propagate without bumping the revision.
        if (mutation && operation is not ("import_cad" or "cancel_job" or "import_model" or "start_render" or
            "import_solidworks" or "import_material" or "import_hdri" or "start_animation_preview" or
            "start_animation_render")) UserInteracted();
        return BridgeResponse.Ok(new { result = value, contextAfter = Context() });
    }
    /// <summary>
    /// The host's reason takes precedence; the fixed text is used when no reason is given.
    /// </summary>
    private string BusyMessage() => busyReason?.Invoke() ?? "Finish the current command before editing through MCP.";
    private void ClearUndo() { undoCommand = null; undoParameters = null; undoState = null; }
    /// <summary>
    /// Refreshes the object viewer when a UI callback exists and repaints every view after a model
    /// change.
    /// </summary>
    private static void Refresh()
    {
        GlobalCore.UICallback?.RefreshObjectViewer();
        Global.RepaintAllViews();
    }
    private static string Text(JsonElement args, string name)
    {
        // Missing, non-string, empty or whitespace-only values raise ArgumentException, which
        // Execute reports as invalid_arguments.
        if (!args.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new ArgumentException("Missing string argument: " + name);
        return value.GetString()!;
    }
    /// <summary>
    /// The only catalog commands the bridge lists, describes, creates or edits.
    /// </summary>
    private static readonly HashSet<string> Commands = new(StringComparer.Ordinal)
        { "brep.create_box", "brep.create_sphere", "brep.create_cylinder",
          "brep.create_cone", "brep.create_torus" };
    /// <summary>
    /// Parameter names the bridge reads back or accepts, across the five primitives.
    /// </summary>
    private static readonly HashSet<string> Parameters = new(StringComparer.Ordinal)
    {
        "XLength", "YWidth", "ZHeight", "SphereRadius", "Radius", "Height",
        "BottomRadius", "TopRadius", "MajorRadius", "MinorRadius", "OriginX",
        "OriginY", "OriginZ", "RelativePosition"
    };
}
