/*
 * Runs catalog-registered history commands against the active part and keeps one edit session over
 * existing history commands. Each public operation hands its work to a matching Core method
 * through InvokeOnUiThread, so the Core methods run on the Avalonia UI thread. A run resolves the
 * registration and builds the command from the part. It maps loose parameter keys onto writable
 * properties by reflection, coerces the values to the property types, executes, names the result
 * and refreshes the views. BeginEdit records the edited command's GUID and name. Later get,
 * update, accept and cancel calls find the command again in the history by that GUID, or by name
 * if the GUID fails, so BeginEdit must come first. Delete, undo and rename look commands up above
 * the rollback marker and keep the session fields in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AIBridge;

/// <summary>
/// Each instance carries its own edit session in the two fields below, so separate executors track
/// edits independently.
/// </summary>
public sealed class CommandExecutor : ICommandRunner {
    /// <summary>
    /// Looked up by command id in RunCore and by CLR type name in ResolveDescriptor.
    /// </summary>
    private readonly CommandCatalog _catalog;
    /// <summary>
    /// Set only by BeginEditCore after Edit() succeeds; null means no session. ClearEditSession
    /// resets it when accept or cancel finishes, when the part or the command can no longer be
    /// found, or when the edited command is deleted or undone.
    /// </summary>
    private Guid? _editingCommandId;
    /// <summary>
    /// Second lookup key, used when the GUID search finds nothing. It is refreshed after every
    /// rename of the edited command so the name search still matches.
    /// </summary>
    private string _editingCommandName;

    public CommandExecutor(CommandCatalog catalog) {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    /// <summary>True when a history command has been opened with edit and not yet accepted or cancelled.</summary>
    public bool IsEditing => _editingCommandId.HasValue;

    /// <summary>
    /// Read directly from the field, not through the UI dispatcher.
    /// </summary>
    public string EditingCommandName => _editingCommandName;

    public Guid? EditingCommandId => _editingCommandId;

    /// <summary>
    /// Parameters are optional; RunCore substitutes an empty case-insensitive dictionary and
    /// default options.
    /// </summary>
    public CommandExecutionResult Run(
        string commandId,
        IDictionary<string, object> parameters = null,
        RunCommandOptions options = null) {
        return InvokeOnUiThread(() => RunCore(commandId, parameters, options));
    }

    /// <summary>
    /// Removes the newest non-marker command above the rollback through the same path as a delete,
    /// but labels the result "undo".
    /// </summary>
    public CommandExecutionResult UndoLast() {
        return InvokeOnUiThread(UndoLastCore);
    }

    public CommandExecutionResult DeleteByName(string name) {
        return InvokeOnUiThread(() => DeleteByNameCore(name));
    }

    /// <summary>
    /// Accepts either a GUID string or a command name; see FindCommandByNameOrId for the order of
    /// the two searches.
    /// </summary>
    public EditSessionResult BeginEdit(string nameOrId) {
        return InvokeOnUiThread(() => BeginEditCore(nameOrId));
    }

    public EditSessionResult AcceptEdit() {
        return InvokeOnUiThread(() => EndEditCore(cancel: false));
    }

    public EditSessionResult CancelEdit() {
        return InvokeOnUiThread(() => EndEditCore(cancel: true));
    }

    /// <summary>
    /// Same behaviour as AcceptEdit.
    /// </summary>
    public EditSessionResult EndEdit() {
        return AcceptEdit();
    }

    public EditSessionResult GetEditingCommand() {
        return InvokeOnUiThread(GetEditingCommandCore);
    }

    public CommandExecutionResult UpdateEditingCommand(IDictionary<string, object> parameters) {
        return InvokeOnUiThread(() => UpdateEditingCommandCore(parameters));
    }

    public CommandExecutionResult UpdateEditingCommandJson(string parametersJson) {
        // The JSON is parsed on the calling thread, before marshalling. Malformed JSON or a root
        // that is not an object throws to the caller instead of returning a failed result.
        var dict = ParseObjectDictionary(parametersJson);
        return UpdateEditingCommand(dict);
    }

    /// <summary>
    /// Resolves the current name with the same fuzzy search as delete. The new name may be changed
    /// to stay unique.
    /// </summary>
    public CommandExecutionResult RenameByName(string currentName, string newName) {
        return InvokeOnUiThread(() => RenameByNameCore(currentName, newName));
    }

    /// <summary>
    /// Every failure before the command exists returns CommandExecutionResult.Fail. Once the
    /// command exists, the outer catch turns any exception into a failed result that carries the
    /// instance GUID and the warnings gathered so far.
    /// </summary>
    private CommandExecutionResult RunCore(
        string commandId,
        IDictionary<string, object> parameters,
        RunCommandOptions options) {
        options ??= new RunCommandOptions();
        parameters ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // An unknown id is reported with the id exactly as the caller passed it, since no
        // descriptor exists yet.
        if (!_catalog.TryGetRegistration(commandId, out var registration)) {
            return CommandExecutionResult.Fail(commandId, $"Unknown command '{commandId}'.");
        }

        // A run needs the active part of the open context, because the factory builds the command
        // against it.
        var part = Global.OpenContext?.ActivePart;
        if (part is null) {
            return CommandExecutionResult.Fail(
                registration.Descriptor.Id,
                "No active part is available. Open or create a document first.");
        }

        CommandWithParameters command;
        try {
            // Exceptions thrown by the factory become failed results instead of reaching the
            // caller through the dispatcher.
            command = registration.Factory(part);
        }
        catch (Exception ex) {
            return CommandExecutionResult.Fail(
                registration.Descriptor.Id,
                $"Failed to create command: {ex.Message}");
        }

        if (command is null) {
            return CommandExecutionResult.Fail(
                registration.Descriptor.Id,
                "Command factory returned null.");
        }

        // Collects non-fatal notes such as ignored keys, resolved aliases and naming clashes. It
        // is returned with both successful and failed results.
        var warnings = new List<string>();
        try {
            // Bridge-created primitives should evaluate directly into history.
            // Avoid Shift-drag interactive semantics leaking into scripted builds.
            if (command is AbstractInteractiveBrepCommand interactiveCmd) {
                // Clears both the global dynamic-mode flag and the command's own placement flag
                // before any parameters are set.
                Global.DynamicModeActive = false;
                interactiveCmd.DynamicPlacementMode = false;
            }

            // Defaults PostCreationOperation to NoOperations unless the caller passed that exact
            // key, matched ignoring case. An alias such as "op" is not seen here; if later
            // resolution maps it to PostCreationOperation, ApplyParameters overwrites this
            // default.
            if (command is AbstractPrimitiveCmd primCmd && !HasParameter(parameters, "PostCreationOperation")) {
                try {
                    primCmd.PostCreationOperation = IwPostCreationOperation.NoOperations;
                } catch {
                    // Ignore and let command defaults apply.
                }
            }

            // Name keys are removed because naming happens after execution through
            // ApplyCommandName, not as a property set. For example {"Radius":5,"Name":"Ball"}
            // leaves {"Radius":5} here.
            var normalized = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in parameters) {
                if (!string.Equals(kvp.Key, "__Name", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(kvp.Key, "Name", StringComparison.OrdinalIgnoreCase)) {
                    normalized[kvp.Key] = kvp.Value;
                }
            }

            // When the registration has a SubD adapter, values go to a separate target object from
            // the adapter, and the adapter sends that target. PostCreationOperation is held back
            // from the staged set and applied to the command itself.
            if (registration.SubDAdapter is not null && command is AbstractTopLevelCommand topLevel) {
                var paramTarget = registration.SubDAdapter.CreateParameterTarget(topLevel);
                object postOpValue = null;
                var stagedNormalized = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in normalized) {
                    if (string.Equals(kvp.Key, "PostCreationOperation", StringComparison.OrdinalIgnoreCase)) {
                        postOpValue = kvp.Value;
                        continue;
                    }

                    stagedNormalized[kvp.Key] = kvp.Value;
                }

                // Keys are resolved against the target's properties, not the command's. In this
                // branch normalized keeps the caller's spelling, so the summary shows keys as
                // given.
                ApplyParameters(paramTarget, registration.Descriptor, ResolveParameterKeys(paramTarget, registration.Descriptor, stagedNormalized, warnings), warnings);
                registration.SubDAdapter.Send(paramTarget);

                // The held-back value is applied only if the caller supplied it. Otherwise the
                // NoOperations default set earlier stays in place.
                if (postOpValue is not null) {
                    ApplyParameters(command, registration.Descriptor, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
                        ["PostCreationOperation"] = postOpValue
                    }, warnings);
                }
            }
            else {
                // Friendly names ("length", "radius") map onto the command's properties, as on edit.
                normalized = ResolveParameterKeys(command, registration.Descriptor, normalized, warnings);
                // A value that cannot be coerced throws an ArgumentException here. The outer catch
                // turns it into a failed result, and properties already set on the command stay
                // set.
                ApplyParameters(command, registration.Descriptor, normalized, warnings);
            }

            // Only top-level commands execute here. Any other command type gets None and goes on
            // to be reported as a success. An Error result returns at once, before naming,
            // refreshing or OpenInUi.
            var geomOp = command is AbstractTopLevelCommand postOpCmd
                ? postOpCmd.PublicExecuteInternal().OperationTypes
                : GeomOperationTypes.None;
            if (geomOp == GeomOperationTypes.Error) {
                return new CommandExecutionResult {
                    Success = false,
                    CommandId = registration.Descriptor.Id,
                    CommandInstanceId = TryGetGuid(command),
                    Message = "Command execution returned Error.",
                    Summary = $"Failed {registration.Descriptor.DisplayName}.",
                    Warnings = warnings,
                    ResultAlias = options.ResultAlias
                };
            }

            // A requested name ("__Name", then "Name") takes precedence over the registration's
            // DefaultResultName. Naming failures only add warnings, so the created geometry is
            // still reported as a success.
            if (TryExtractRequestedName(parameters, out var explicitName)
                && command is AbstractTopLevelCommand nameTarget) {
                try {
                    ApplyCommandName(nameTarget, explicitName, warnings);
                }
                catch (Exception nameEx) {
                    warnings.Add($"Failed to set name '{explicitName}': {nameEx.Message}");
                }
            } else if (!string.IsNullOrWhiteSpace(registration.DefaultResultName)
                       && command is AbstractTopLevelCommand autoNameTarget) {
                try {
                    ApplyCommandName(autoNameTarget, registration.DefaultResultName, warnings);
                }
                catch (Exception nameEx) {
                    warnings.Add($"Failed to set default name '{registration.DefaultResultName}': {nameEx.Message}");
                }
            }

            // Refresh and repaint failures are swallowed so that a successful build is not
            // reported as failed.
            try {
                GlobalCore.UICallback?.RefreshObjectViewer();
            }
            catch {
                // Ignore UI refresh failures.
            }

            try {
                Global.RepaintAllViews();
            }
            catch {
                // Ignore rendering repaint failures.
            }

            // Opens the command's edit panel but does not record an edit session here, so
            // AcceptEdit and CancelEdit on this executor report that nothing is being edited.
            if (options.OpenInUi && command is AbstractTopLevelCommand uiTarget) {
                try {
                    uiTarget.Edit();
                    warnings.Add("Opened command in interactive UI (OpenInUi=true).");
                } catch (Exception uiEx) {
                    warnings.Add($"OpenInUi requested but Edit() failed: {uiEx.Message}");
                }
            }

            // The id comes from the resulting part brep when there is one, otherwise from the
            // geometry object. The name comes from the command node.
            var resultId = TryGetResultObjectId(command);
            var resultName = TryGetName(command);
            // In the non-SubD branch the summary lists resolved property names, for example
            // "Created Box 1 (XLength=10)".
            var summary = BuildSummary(registration.Descriptor, resultName, normalized);

            return new CommandExecutionResult {
                Success = true,
                CommandId = registration.Descriptor.Id,
                CommandInstanceId = TryGetGuid(command),
                ResultObjectId = resultId,
                ResultName = resultName,
                ResultAlias = options.ResultAlias,
                Message = "ok",
                Summary = summary,
                Warnings = warnings
            };
        }
        catch (Exception ex) {
            // Also reached for coercion errors thrown by ApplyParameters. The message of the
            // failing exception becomes both Message and the tail of Summary.
            return new CommandExecutionResult {
                Success = false,
                CommandId = registration.Descriptor.Id,
                CommandInstanceId = TryGetGuid(command),
                Message = ex.Message,
                Summary = $"Failed {registration.Descriptor.DisplayName}: {ex.Message}",
                Warnings = warnings,
                ResultAlias = options.ResultAlias
            };
        }
    }

    /// <summary>
    /// Sets each entry of parameters on the command by reflection. Keys must already be property
    /// names or close to them, because matching here is only a case-insensitive lookup of the
    /// trimmed key.
    /// </summary>
    private static void ApplyParameters(
        CommandWithParameters command,
        CommandDescriptor descriptor,
        IDictionary<string, object> parameters,
        List<string> warnings) {
        // Only public, writable, non-indexer instance properties, inherited ones included, can be
        // set.
        var propertyMap = command.GetType().GetProperties(
                System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.FlattenHierarchy)
            .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
            .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

        // Schema entries are optional. They add warnings and, for Distance and Angle, supply
        // default units.
        var schemaByName = (descriptor?.Parameters ?? new List<ParameterDescriptor>())
            .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

        // The flag stays set for the whole loop and is reset in finally, even when a coercion
        // error leaves the loop early.
        command.DisableCommandUpdateMethod = true;
        try {
            foreach (var kvp in parameters) {
                if (string.IsNullOrWhiteSpace(kvp.Key)) {
                    continue;
                }

                // A blank key was skipped above. An unknown key only adds a warning, so one
                // misspelled key does not block the others.
                if (!propertyMap.TryGetValue(kvp.Key.Trim(), out var property)) {
                    warnings.Add($"Ignored unknown parameter '{kvp.Key}'.");
                    continue;
                }

                // UiOnly and ReadOnly schema flags never block a write; they only add warnings.
                schemaByName.TryGetValue(property.Name, out var schema);
                if (schema is not null && schema.UiOnly) {
                    warnings.Add($"Parameter '{property.Name}' is UI-only; applying anyway.");
                }

                if (schema is not null && schema.ReadOnly) {
                    warnings.Add($"Parameter '{property.Name}' is marked read-only; applying anyway.");
                }

                object coerced;
                try {
                    // A coercion failure aborts the remaining keys. Keys processed earlier keep
                    // their new values.
                    coerced = CoerceValue(kvp.Value, property.PropertyType, schema);
                }
                catch (Exception ex) {
                    throw new ArgumentException(
                        $"Invalid value for '{property.Name}': {ex.Message}",
                        ex);
                }

                try {
                    property.SetValue(command, coerced);
                }
                catch {
                    // If the reflection setter throws, the value is passed to the command's own
                    // SetValue by name. An exception from that call propagates to the caller.
                    command.SetValue(property.Name, coerced, false);
                }
            }
        }
        finally {
            command.DisableCommandUpdateMethod = false;
        }
    }

    /// <summary>
    /// Maps user phrases / fuzzy keys onto real <see cref="CommandWithParameters"/> property names.
    /// </summary>
    private static Dictionary<string, object> ResolveParameterKeys(
        CommandWithParameters command,
        CommandDescriptor descriptor,
        IDictionary<string, object> parameters,
        List<string> warnings) {
        // Two input keys that resolve to the same property collide, and the one enumerated last
        // wins. For example {"length":10,"XLength":12} both become XLength.
        var resolved = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (parameters is null) {
            return resolved;
        }

        foreach (var kvp in parameters) {
            if (string.IsNullOrWhiteSpace(kvp.Key)) {
                continue;
            }

            // This branch also catches ambiguous tokens. Their ambiguity note is dropped here, so
            // ApplyParameters later reports them as unknown parameters.
            if (!TryResolveParameterName(command, descriptor, kvp.Key, out var propertyName, out var note)) {
                // Keep unknown keys so ApplyParameters can warn "Ignored unknown parameter".
                resolved[kvp.Key] = kvp.Value;
                continue;
            }

            if (!string.IsNullOrWhiteSpace(note)) {
                warnings?.Add(note);
            }

            resolved[propertyName] = kvp.Value;
        }

        return resolved;
    }

    /// <summary>
    /// Flips boolean properties by writing the negated current value into plainParameters, which
    /// ApplyParameters then applies. It must run after key resolution, because a toggle overwrites
    /// any staged value for the same property. For example, a toggle "flip" with FlipDirection
    /// currently false stages FlipDirection=true.
    /// </summary>
    private static void ApplyBooleanToggles(
        CommandWithParameters command,
        CommandDescriptor descriptor,
        List<string> toggleFragments,
        IDictionary<string, object> plainParameters,
        List<string> warnings) {
        if (toggleFragments is null || toggleFragments.Count == 0) {
            return;
        }

        foreach (var fragment in toggleFragments) {
            if (!TryResolveParameterName(command, descriptor, fragment, out var propertyName, out var note)) {
                warnings?.Add($"Could not resolve toggle target '{fragment}' to a parameter.");
                continue;
            }

            if (!string.IsNullOrWhiteSpace(note)) {
                warnings?.Add(note);
            }

            // The property is looked up again ignoring case and must be both readable and
            // writable, since its current value is read before the negated value is staged.
            if (command.GetType().GetProperty(propertyName,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.FlattenHierarchy
                    | System.Reflection.BindingFlags.IgnoreCase) is not { } prop
                || !prop.CanRead
                || !prop.CanWrite) {
                warnings?.Add($"Parameter '{propertyName}' is not toggleable.");
                continue;
            }

            // Only a plain bool qualifies; a nullable bool property is rejected.
            if (prop.PropertyType != typeof(bool)) {
                warnings?.Add($"Parameter '{propertyName}' is not a boolean; cannot toggle.");
                continue;
            }

            bool current;
            try {
                // A null read from the property counts as false, so the toggle stages true.
                current = (bool?)prop.GetValue(command) ?? false;
            } catch (Exception ex) {
                warnings?.Add($"Failed to read '{propertyName}' for toggle: {ex.Message}");
                continue;
            }

            plainParameters[propertyName] = !current;
            warnings?.Add($"Toggled {propertyName}: {current} → {!current}");
        }
    }

    /// <summary>
    /// Resolves friendly or misspelled parameter tokens (e.g. "flip", "z height") to CLR property names.
    /// </summary>
    internal static bool TryResolveParameterName(
        CommandWithParameters command,
        CommandDescriptor descriptor,
        string token,
        out string propertyName,
        out string note) {
        // Both outputs start as null, so a false return leaves propertyName null. Only the
        // ambiguity case sets a note on failure.
        propertyName = null;
        note = null;
        if (command is null || string.IsNullOrWhiteSpace(token)) {
            return false;
        }

        // Keeps only letters and digits, so "z height" becomes "zheight" and "Flip-Direction"
        // becomes "FlipDirection".
        var needle = CollapseParamToken(token);
        if (string.IsNullOrEmpty(needle)) {
            return false;
        }

        // The candidates are the same set of properties that ApplyParameters can write.
        var propertyMap = command.GetType().GetProperties(
                System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.FlattenHierarchy)
            .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
            .ToList();

        // Stage one accepts an exact match of the trimmed token or of its collapsed form. A match
        // here adds no note.
        var directProp = propertyMap.FirstOrDefault(p =>
            string.Equals(p.Name, token.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(CollapseParamToken(p.Name), needle, StringComparison.OrdinalIgnoreCase));
        if (directProp is not null) {
            propertyName = directProp.Name;
            return true;
        }

        // Stage two matches the schema title or name. It returns schema.Name even when the command
        // has no such writable property; ApplyParameters then reports that name as unknown.
        if (descriptor?.Parameters is { } schemaParams) {
            foreach (var schema in schemaParams) {
                if (string.IsNullOrWhiteSpace(schema.Name)) {
                    continue;
                }

                if (string.Equals(CollapseParamToken(schema.Title ?? ""), needle, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(CollapseParamToken(schema.Name), needle, StringComparison.OrdinalIgnoreCase)) {
                    propertyName = schema.Name;
                    return true;
                }
            }
        }

        // Stage three uses the alias table, but only when the alias target exists on this command.
        // "height" therefore resolves only where a Height property is present.
        if (KnownParamAliases.TryGetValue(needle, out var alias)) {
            var aliased = propertyMap.FirstOrDefault(p =>
                string.Equals(p.Name, alias, StringComparison.OrdinalIgnoreCase));
            if (aliased is not null) {
                propertyName = aliased.Name;
                return true;
            }
        }

        // Stage four scores partial matches, and shorter names score higher within each band.
        // Example: needle "height", property ZHeight, title "Z Height". The name contains the
        // needle (200-7=193), the title contains it (180-7=173), and the title word "Height"
        // equals it (250-7=243), so the score is 243.
        var scored = new List<(string Name, int Score)>();
        foreach (var prop in propertyMap) {
            var propNorm = CollapseParamToken(prop.Name);
            var score = 0;
            // A prefix match (300 band) beats a substring match (200 band) whenever the collapsed
            // name is shorter than 100 characters. "sph" on SphereRadius scores 300-12=288.
            if (propNorm.StartsWith(needle, StringComparison.OrdinalIgnoreCase)) {
                score = 300 - propNorm.Length;
            }
            else if (propNorm.Contains(needle, StringComparison.OrdinalIgnoreCase)) {
                score = 200 - propNorm.Length;
            }

            // The schema entry is found by matching the descriptor's parameter name against the
            // property name.
            string schemaTitle = null;
            if (descriptor?.Parameters is not null) {
                schemaTitle = descriptor.Parameters
                    .FirstOrDefault(d => string.Equals(d.Name, prop.Name, StringComparison.OrdinalIgnoreCase))
                    ?.Title;
            }

            // Title prefix scores 280 and title substring scores 180, both minus the title length.
            // Math.Max keeps the better of the name score and the title score.
            if (!string.IsNullOrWhiteSpace(schemaTitle)) {
                var titleNorm = CollapseParamToken(schemaTitle);
                if (titleNorm.StartsWith(needle, StringComparison.OrdinalIgnoreCase)) {
                    score = Math.Max(score, 280 - titleNorm.Length);
                }
                else if (titleNorm.Contains(needle, StringComparison.OrdinalIgnoreCase)) {
                    score = Math.Max(score, 180 - titleNorm.Length);
                }

                // UI titles often match fragmented NL forms like "z height".
                foreach (var word in schemaTitle.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) {
                    if (string.Equals(CollapseParamToken(word), needle, StringComparison.OrdinalIgnoreCase)) {
                        score = Math.Max(score, 250 - propNorm.Length);
                    }
                }
            }

            // Properties that score zero are left out entirely, so an unrelated token ends with no
            // candidates.
            if (score > 0) {
                scored.Add((prop.Name, score));
            }
        }

        if (scored.Count == 0) {
            return false;
        }

        // All names sharing the best score are kept. Distinct guards against the same name being
        // listed twice.
        var bestScore = scored.Max(s => s.Score);
        var top = scored.Where(s => s.Score == bestScore)
            .Select(s => s.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A unique winner adds a note only when its name differs from the trimmed token.
        if (top.Count == 1) {
            propertyName = top[0];
            if (!string.Equals(propertyName, token.Trim(), StringComparison.OrdinalIgnoreCase)) {
                note = $"Resolved '{token}' → {propertyName}";
            }

            return true;
        }

        // First tie-break: if exactly one tied property is a bool, it wins. This favours flag-like
        // words such as "cap".
        var boolTops = top
            .Where(n => propertyMap.FirstOrDefault(p =>
                string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase))?.PropertyType == typeof(bool))
            .ToList();
        if (boolTops.Count == 1) {
            propertyName = boolTops[0];
            note = $"Resolved '{token}' → {propertyName}";
            return true;
        }

        // A property the command declares itself wins a tie with inherited ones: "radius" on a
        // sphere is its SphereRadius, not the FilletRadius every primitive has.
        var ownTops = top
            .Where(n => propertyMap.FirstOrDefault(p =>
                string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase))?.DeclaringType == command.GetType())
            .ToList();
        if (ownTops.Count == 1) {
            propertyName = ownTops[0];
            note = $"Resolved '{token}' → {propertyName}";
            return true;
        }

        // Nothing could break the tie, so resolution fails and the note lists every tied name.
        note = $"Ambiguous parameter '{token}' matches: {string.Join(", ", top)}. Use a more specific name.";
        return false;
    }

    /// <summary>
    /// Whitespace or null input gives an empty string, which the caller treats as no match.
    /// </summary>
    private static string CollapseParamToken(string s) {
        if (string.IsNullOrWhiteSpace(s)) {
            return string.Empty;
        }

        // char.IsLetterOrDigit also keeps non-ASCII letters and digits.
        return new string(s.Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Keys are collapsed tokens because they are looked up with the collapsed needle. Values are
    /// used only when the command actually has that property. Several spellings map to one target,
    /// for example "op", "operation" and "postcreation" all to PostCreationOperation.
    /// </summary>
    private static readonly Dictionary<string, string> KnownParamAliases =
        new(StringComparer.OrdinalIgnoreCase) {
            ["flip"] = "FlipDirection",
            ["flipdirection"] = "FlipDirection",
            ["reverse"] = "ReverseOrientation",
            ["reverseorientation"] = "ReverseOrientation",
            ["cap"] = "CapEnds",
            ["capends"] = "CapEnds",
            ["operation"] = "PostCreationOperation",
            ["op"] = "PostCreationOperation",
            ["postcreation"] = "PostCreationOperation",
            ["postcreationoperation"] = "PostCreationOperation",
            ["originx"] = "OriginX",
            ["originy"] = "OriginY",
            ["originz"] = "OriginZ",
            ["xlength"] = "XLength",
            ["ywidth"] = "YWidth",
            ["zheight"] = "ZHeight",
            ["length"] = "XLength",
            ["width"] = "YWidth",
            ["height"] = "Height",
            ["radius"] = "Radius",
            ["sphereradius"] = "SphereRadius",
            ["fillet"] = "FilletRadius",
            ["filletradius"] = "FilletRadius",
            ["filletprofile"] = "FilletProfileType",
            ["filletprofiletype"] = "FilletProfileType",
            ["profile"] = "FilletProfileType",
            ["crosssection"] = "FilletProfileType",
            ["section"] = "FilletProfileType"
        };

    /// <summary>
    /// Coerces a JSON / dictionary value to the property's CLR type.
    /// Supports SolidsSharp value types (Distance, Angle, Percent), enums, bool, ints, doubles, strings.
    /// </summary>
    internal static object CoerceValue(object raw, Type targetType, ParameterDescriptor schema) {
        // A null value is rejected, and ApplyParameters rewraps the error as an invalid value, so
        // null cannot be used to clear a property.
        if (raw is null) {
            throw new ArgumentNullException(nameof(raw), "Parameter value cannot be null.");
        }

        // JsonElement values are turned into plain CLR values first, so the type tests below see
        // longs, doubles, strings and bools.
        if (raw is System.Text.Json.JsonElement je) {
            raw = UnwrapJsonElement(je);
        }

        // A value that already has the target type, such as a ready-made Distance, is returned
        // unchanged.
        if (targetType.IsInstanceOfType(raw)) {
            return raw;
        }

        if (targetType == typeof(Distance)) {
            var defaultUnits = DistanceUnits.Millimeters;
            // The units come from schema.Units, parsed ignoring case as a DistanceUnits name;
            // otherwise Millimeters is used. A raw "12.5" with no schema units becomes 12.5
            // millimetres.
            if (schema is not null
                && !string.IsNullOrWhiteSpace(schema.Units)
                && Enum.TryParse<DistanceUnits>(schema.Units, ignoreCase: true, out var u)) {
                defaultUnits = u;
            }

            // Parsing uses the invariant culture, so "12.5" means twelve and a half in any locale.
            return new Distance(defaultUnits, Convert.ToDouble(raw, CultureInfo.InvariantCulture));
        }

        // The same rule as Distance applies: the schema units parse as AngleUnits, with Degrees as
        // the fallback.
        if (targetType == typeof(Angle)) {
            var defaultUnits = AngleUnits.Degrees;
            if (schema is not null
                && !string.IsNullOrWhiteSpace(schema.Units)
                && Enum.TryParse<AngleUnits>(schema.Units, ignoreCase: true, out var u)) {
                defaultUnits = u;
            }

            return new Angle(defaultUnits, Convert.ToDouble(raw, CultureInfo.InvariantCulture));
        }

        // Percent takes the raw number directly, with no units lookup.
        if (targetType == typeof(Percent)) {
            return new Percent(Convert.ToDouble(raw, CultureInfo.InvariantCulture));
        }

        if (targetType == typeof(bool)) {
            if (raw is bool b) {
                return b;
            }

            // bool.TryParse accepts "true" and "false" in any case. The words checked after it
            // cover common spoken forms.
            if (raw is string s) {
                if (bool.TryParse(s, out var parsed)) {
                    return parsed;
                }

                var t = s.Trim();
                if (t.Equals("on", StringComparison.OrdinalIgnoreCase)
                    || t.Equals("yes", StringComparison.OrdinalIgnoreCase)
                    || t.Equals("enabled", StringComparison.OrdinalIgnoreCase)
                    || t.Equals("1")) {
                    return true;
                }

                if (t.Equals("off", StringComparison.OrdinalIgnoreCase)
                    || t.Equals("no", StringComparison.OrdinalIgnoreCase)
                    || t.Equals("disabled", StringComparison.OrdinalIgnoreCase)
                    || t.Equals("0")) {
                    return false;
                }

                // Any other text reaches bool.Parse, which throws, and ApplyParameters reports the
                // value as invalid.
                return bool.Parse(s);
            }

            // Numbers convert by zero versus non-zero, so a long 2 becomes true.
            if (raw is IConvertible) {
                return Convert.ToBoolean(raw, CultureInfo.InvariantCulture);
            }
        }

        // Numbers format with the invariant culture, so 1.5 becomes "1.5".
        if (targetType == typeof(string)) {
            return Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        if (targetType.IsEnum) {
            if (raw is string s2) {
                // Matches enum member names ignoring case. Enum.Parse also accepts numeric text
                // such as "2".
                return Enum.Parse(targetType, s2, ignoreCase: true);
            }

            if (raw is IConvertible) {
                // Numeric input goes through Enum.ToObject, which does not check that the value is
                // a defined member. Convert.ToInt32 rounds a double such as 1.6 to 2.
                var asInt = Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                return Enum.ToObject(targetType, asInt);
            }
        }

        // Converts with the invariant culture. A long 3 becomes 3.0 for a double, and a double 2.5
        // becomes 2 for an int because Convert rounds halves to even.
        if (targetType == typeof(int)
            || targetType == typeof(long)
            || targetType == typeof(float)
            || targetType == typeof(double)
            || targetType == typeof(decimal)) {
            return Convert.ChangeType(raw, targetType, CultureInfo.InvariantCulture);
        }

        // Every other target type gets the same conversion. A value that is not IConvertible
        // throws InvalidCastException here unless it already matched the type above.
        return Convert.ChangeType(raw, targetType, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts a JsonElement into plain objects recursively. Arrays become List&lt;object&gt;, and
    /// objects become case-insensitive dictionaries.
    /// </summary>
    private static object UnwrapJsonElement(System.Text.Json.JsonElement je) {
        switch (je.ValueKind) {
            case System.Text.Json.JsonValueKind.String:
                return je.GetString();
            case System.Text.Json.JsonValueKind.Number:
                // Integral JSON numbers become long; numbers written with a fraction or exponent,
                // such as 5.0, fall back to double.
                if (je.TryGetInt64(out var asLong)) {
                    return asLong;
                }

                return je.GetDouble();
            case System.Text.Json.JsonValueKind.True:
                return true;
            case System.Text.Json.JsonValueKind.False:
                return false;
            case System.Text.Json.JsonValueKind.Null:
            case System.Text.Json.JsonValueKind.Undefined:
                return null;
            case System.Text.Json.JsonValueKind.Array: {
                var list = new List<object>();
                foreach (var item in je.EnumerateArray()) {
                    list.Add(UnwrapJsonElement(item));
                }

                return list;
            }
            case System.Text.Json.JsonValueKind.Object: {
                var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in je.EnumerateObject()) {
                    dict[prop.Name] = UnwrapJsonElement(prop.Value);
                }

                return dict;
            }
            default:
                return je.ToString();
        }
    }

    /// <summary>
    /// Linear scan, so keys are compared ignoring case whatever comparer the dictionary was built
    /// with.
    /// </summary>
    private static bool HasParameter(IDictionary<string, object> parameters, string name) {
        foreach (var key in parameters.Keys) {
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only GraphNode instances carry a GUID. A throwing getter yields null, so failure results can
    /// still be built.
    /// </summary>
    private static Guid? TryGetGuid(object obj) {
        try {
            if (obj is GraphNode node) {
                return node.UniqueGUID;
            }
        }
        catch {
            // Ignore guid retrieval failures.
        }

        return null;
    }

    /// <summary>
    /// Blank names are reported as null, which makes BuildSummary fall back to the display name.
    /// </summary>
    private static string TryGetName(CommandWithParameters command) {
        try {
            if (command is GraphNode node && !string.IsNullOrWhiteSpace(node.Name)) {
                return node.Name;
            }
        }
        catch {
            // Ignore name retrieval failures.
        }

        return null;
    }

    private static Guid? TryGetResultObjectId(CommandWithParameters command) {
        try {
            // The resulting part brep's GUID is preferred to the command's generic geometry
            // object.
            if (command is AbstractTopLevelBrepCommand brepCmd
                && brepCmd.ResultingPartBrep is { } realBrep) {
                return realBrep.UniqueGUID;
            }

            if (command is AbstractTopLevelCommand topLevel
                && topLevel.GeometryObject is { } geomObj) {
                return geomObj.UniqueGUID;
            }
        }
        catch {
            // Ignore object id retrieval failures.
        }

        return null;
    }

    /// <summary>
    /// Opens a history command's edit panel and records the session. A session exists only if
    /// Edit() succeeded.
    /// </summary>
    private EditSessionResult BeginEditCore(string nameOrId) {
        if (string.IsNullOrWhiteSpace(nameOrId)) {
            return EditSessionResult.Fail("Specify a history command to edit, e.g. \"edit Box 1\".");
        }

        var part = Global.OpenContext?.ActivePart;
        if (part is null) {
            return EditSessionResult.Fail("No active part is available. Open or create a document first.");
        }

        var warnings = new List<string>();
        var target = nameOrId.Trim();
        // Any earlier session is dropped before the lookup, without accepting or cancelling it. A
        // failed begin therefore also ends the previous session.
        ClearEditSession();
        var cmd = FindCommandByNameOrId(part, target);
        if (cmd is null) {
            return EditSessionResult.Fail($"No history command named \"{target}\" was found.");
        }

        // Commands without CommandWithParameters are refused, because their parameters could not
        // be read or updated later.
        var editable = cmd as CommandWithParameters;
        if (editable is null) {
            return EditSessionResult.Fail(
                $"'{cmd.Name}' does not expose editable parameters.");
        }

        try {
            // Same entry point as double-clicking the node in the history tree.
            cmd.Edit();
        }
        catch (Exception ex) {
            return EditSessionResult.Fail($"Failed to open '{cmd.Name}' for editing: {ex.Message}");
        }

        // The session is recorded only after Edit() has opened the panel. Both keys are kept so
        // later lookups survive a GUID miss.
        _editingCommandId = cmd.UniqueGUID;
        _editingCommandName = cmd.Name;

        try {
            GlobalCore.UICallback?.RefreshObjectViewer();
        }
        catch {
            // UI refresh failures are isolated.
        }

        try {
            Global.RepaintAllViews();
        }
        catch {
            // Rendering refresh failures are isolated.
        }

        // The warnings list is always empty on this path. The result includes the command's
        // current parameter values.
        return BuildEditSessionResult(cmd, editable, warnings, message: "ok", summary: $"Editing {cmd.Name} (left panel opened)");
    }

    /// <summary>
    /// Runs the same closing steps for accept and cancel: end editing on the command, pop the
    /// command mode and clear the stack, roll back preview work, then rebuild. Each step's
    /// exception becomes a warning, so the result reports success even when some steps failed, and
    /// the session is always cleared.
    /// </summary>
    private EditSessionResult EndEditCore(bool cancel) {
        if (!_editingCommandId.HasValue) {
            return EditSessionResult.Fail("No command is currently being edited.");
        }

        var warnings = new List<string>();
        var part = Global.OpenContext?.ActivePart;
        // When the part has gone, cmd stays null and only the command-mode pop runs.
        AbstractTopLevelCommand cmd = null;
        if (part is not null) {
            cmd = FindCommandById(part, _editingCommandId.Value)
                  ?? FindCommandByName(part, _editingCommandName);
        }

        // The name for messages falls back from the live command, to the stored session name, to
        // the word "command".
        var name = cmd?.Name ?? _editingCommandName ?? "command";
        var verb = cancel ? "cancel" : "accept";
        try {
            if (cmd is not null) {
                // History-backed commands are NOT lazy. They must be invalidated and
                // rebuilt in place. We intentionally do NOT set IsActive=false because
                // that can remove the node from the part/history and make Update skip
                // this command entirely.
                try {
                    if (cancel) {
                        cmd.CancelEditing();
                    } else {
                        cmd.AcceptEditing();
                    }
                }
                catch (Exception ex) {
                    warnings.Add($"{(cancel ? "CancelEditing" : "AcceptEditing")} failed: {ex.Message}");
                }

                // The second argument to PopCommandMode matches the cancel flag, and the stack is
                // cleared afterwards in both cases.
                try {
                    if (Global.CommandModeController is not null) {
                        if (cancel) {
                            Global.CommandModeController.PopCommandMode(true, true);
                            Global.CommandModeController.ClearCommandStack();
                        } else {
                            Global.CommandModeController.PopCommandMode(true, false);
                            Global.CommandModeController.ClearCommandStack();
                        }
                    }
                }
                catch (Exception ex) {
                    warnings.Add($"Closing edit panel failed: {ex.Message}");
                    // If popping failed, clearing the stack is still attempted on its own.
                    try {
                        Global.CommandModeController?.ClearCommandStack();
                    } catch (Exception clearEx) {
                        warnings.Add($"ClearCommandStack failed: {clearEx.Message}");
                    }
                }

                // Mirror SolidsSharp's edit-command-mode cancel/init path: roll back any
                // lingering interactive preview work before rebuilding the stored command.
                try {
                    // Runs between closing the panel and rebuilding, matching the order in the
                    // comment above.
                    cmd.OwningPart?.RollBackRemove();
                } catch (Exception ex) {
                    warnings.Add($"RollBackRemove failed: {ex.Message}");
                }

                // The accept and cancel branches run the same three rebuild calls; only the
                // warning text differs.
                if (!cancel) {
                    // Build and commit edited history command.
                    try {
                        cmd.Invalidate(ValidationTypes.All | ValidationTypes.Geometry);
                        cmd.UpdateCommandIfInvalid();
                        cmd.UpdateBelowMeInCommandStack();
                    } catch (Exception ex) {
                        warnings.Add($"Rebuild after edit failed: {ex.Message}");
                    }
                } else {
                    // Cancel can leave the direct Edit() session in an intermediate state.
                    // Force one exact rebuild from stored parameters before clearing.
                    try {
                        cmd.Invalidate(ValidationTypes.All | ValidationTypes.Geometry);
                        cmd.UpdateCommandIfInvalid();
                        cmd.UpdateBelowMeInCommandStack();
                    } catch (Exception ex) {
                        warnings.Add($"Rebuild after cancel failed: {ex.Message}");
                    }
                }
            } else {
                // Without a live command, only the command mode is closed, passing cancel through
                // as the second argument.
                try {
                    if (Global.CommandModeController is not null) {
                        Global.CommandModeController.PopCommandMode(true, cancel);
                        Global.CommandModeController.ClearCommandStack();
                    }
                } catch (Exception ex) {
                    warnings.Add($"Closing edit panel failed: {ex.Message}");
                }
            }

            try {
                GlobalCore.UICallback?.RefreshObjectViewer();
            }
            catch {
                // UI refresh failures are isolated.
            }

            try {
                Global.RepaintAllViews();
            }
            catch {
                // Rendering refresh failures are isolated.
            }

            // The session is cleared after the refreshes, and also in the catch below, so a
            // failure here still ends the session.
            ClearEditSession();

            return new EditSessionResult {
                Success = true,
                IsEditing = false,
                CommandName = name,
                Message = "ok",
                Summary = cancel ? $"Cancelled editing {name}" : $"Accepted edits to {name}",
                Warnings = warnings
            };
        }
        catch (Exception ex) {
            ClearEditSession();
            return EditSessionResult.Fail($"Failed to {verb} editing {name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Reports the edited command and its current parameter values without changing anything.
    /// </summary>
    private EditSessionResult GetEditingCommandCore() {
        if (!_editingCommandId.HasValue) {
            return EditSessionResult.Fail("No command is currently being edited.");
        }

        var part = Global.OpenContext?.ActivePart;
        if (part is null) {
            // A missing part or a missing command ends the session. A command that is not editable
            // leaves the session in place.
            ClearEditSession();
            return EditSessionResult.Fail("No active part is available.");
        }

        var cmd = FindCommandById(part, _editingCommandId.Value)
                  ?? FindCommandByName(part, _editingCommandName);
        if (cmd is null) {
            ClearEditSession();
            return EditSessionResult.Fail("The edited command is no longer in the part history.");
        }

        if (cmd is not CommandWithParameters editable) {
            return EditSessionResult.Fail(
                $"'{cmd.Name}' does not expose editable parameters.");
        }

        return BuildEditSessionResult(cmd, editable, new List<string>(), "ok", $"Editing {cmd.Name}");
    }

    /// <summary>
    /// Applies new values to the edited command and rebuilds it. Order matters: orientation
    /// directives first, then the rename, then key resolution, toggles and plain values, then the
    /// rebuild and dependents. Example: {"radius":4,"__Toggle:
    /// flip":true,"__RotateZ":90,"Name":"Ball"} rotates 90 degrees about world z, renames to Ball,
    /// toggles the resolved flip flag and sets the resolved radius property.
    /// </summary>
    private CommandExecutionResult UpdateEditingCommandCore(IDictionary<string, object> parameters) {
        parameters ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (!_editingCommandId.HasValue) {
            return CommandExecutionResult.Fail(
                "edit",
                "No command is currently being edited. Use \"edit <name>\" first.");
        }

        // Checked before the part lookup. Blank JSON input arrives here as an empty dictionary and
        // fails with this message.
        if (parameters.Count == 0) {
            return CommandExecutionResult.Fail(
                "edit",
                "No parameters were provided to update.");
        }

        var part = Global.OpenContext?.ActivePart;
        if (part is null) {
            ClearEditSession();
            return CommandExecutionResult.Fail("edit", "No active part is available.");
        }

        var cmd = FindCommandById(part, _editingCommandId.Value)
                  ?? FindCommandByName(part, _editingCommandName);
        if (cmd is null) {
            ClearEditSession();
            return CommandExecutionResult.Fail("edit", "The edited command is no longer in the part history.");
        }

        if (cmd is not CommandWithParameters editable) {
            return CommandExecutionResult.Fail(
                "edit",
                $"'{cmd.Name}' does not expose editable parameters.");
        }

        var warnings = new List<string>();
        // The descriptor comes from the command's CLR type, or is built from it, because the edit
        // path has no registration id.
        var descriptor = ResolveDescriptor(cmd);
        try {
            // The same flags as in RunCore are cleared, but here a failure is swallowed instead of
            // aborting the edit.
            if (cmd is AbstractInteractiveBrepCommand interactiveCmd) {
                try {
                    Global.DynamicModeActive = false;
                    interactiveCmd.DynamicPlacementMode = false;
                }
                catch {
                    // Best-effort only; edits should still proceed.
                }
            }

            // Splits the input: orientation and name keys are skipped, "__Toggle:" keys become
            // toggle fragments, and everything else is staged as a plain value.
            var staged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var toggleFragments = new List<string>();
            foreach (var kvp in parameters) {
                if (IsOrientationDirective(kvp.Key)
                    || string.Equals(kvp.Key, "__Name", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(kvp.Key, "Name", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                // Only the fragment after the prefix is used; the toggle's value is ignored.
                // "__Toggle: flip" yields "flip".
                if (kvp.Key is not null && kvp.Key.StartsWith("__Toggle:", StringComparison.OrdinalIgnoreCase)) {
                    var frag = kvp.Key.Substring("__Toggle:".Length).Trim();
                    if (!string.IsNullOrWhiteSpace(frag)) {
                        toggleFragments.Add(frag);
                    }

                    continue;
                }

                staged[kvp.Key] = kvp.Value;
            }

            // Reads the original dictionary, not staged. An orientation failure propagates to the
            // outer catch, so the name and the parameter values are not applied.
            ApplyOrientationDirectives(editable, parameters, warnings);

            if (TryExtractRequestedName(parameters, out var explicitName)) {
                try {
                    ApplyCommandName(cmd, explicitName, warnings);
                    // Keeps the name fallback lookup in step with a renamed command, including a
                    // suffixed unique name.
                    _editingCommandName = cmd.Name;
                }
                catch (Exception nameEx) {
                    warnings.Add($"Failed to set name '{explicitName}': {nameEx.Message}");
                }
            }

            // Toggles are applied after resolution so that a toggle overwrites a staged value for
            // the same property.
            staged = ResolveParameterKeys(editable, descriptor, staged, warnings);
            ApplyBooleanToggles(editable, descriptor, toggleFragments, staged, warnings);
            // A coercion error thrown here skips the rebuild. The outer catch returns a failure,
            // and the properties already written keep their new values.
            ApplyParameters(editable, descriptor, staged, warnings);

            try {
                cmd.Invalidate(ValidationTypes.All | ValidationTypes.Geometry);
                cmd.UpdateCommandIfInvalid();
            }
            catch (Exception ex) {
                // If the rebuild throws, executing the command directly is tried instead. An Error
                // result or a second exception fails the update; otherwise the update continues as
                // a success.
                try {
                    var geomOp = cmd.PublicExecuteInternal().OperationTypes;
                    if (geomOp == GeomOperationTypes.Error) {
                        return new CommandExecutionResult {
                            Success = false,
                            CommandId = descriptor?.Id ?? "edit",
                            CommandInstanceId = cmd.UniqueGUID,
                            ResultName = cmd.Name,
                            Message = "Command update returned Error.",
                            Summary = $"Failed to update {cmd.Name}.",
                            Warnings = warnings
                        };
                    }
                }
                catch (Exception executeEx) {
                    // Both messages are kept: the execution error as Message, and the rebuild
                    // error appended to the warnings.
                    return new CommandExecutionResult {
                        Success = false,
                        CommandId = descriptor?.Id ?? "edit",
                        CommandInstanceId = cmd.UniqueGUID,
                        ResultName = cmd.Name,
                        Message = executeEx.Message,
                        Summary = $"Failed to update {cmd.Name}: {executeEx.Message}",
                        Warnings = warnings.Concat(new[] { ex.Message }).ToList()
                    };
                }
            }

            // Commands below this one are rebuilt separately, so a failure there is only a warning
            // and the edit itself still succeeds.
            try {
                cmd.UpdateBelowMeInCommandStack();
            }
            catch (Exception ex) {
                warnings.Add($"Dependent rebuild failed: {ex.Message}");
            }

            try {
                GlobalCore.UICallback?.RefreshObjectViewer();
            }
            catch {
                // UI refresh failures are isolated.
            }

            try {
                Global.RepaintAllViews();
            }
            catch {
                // Rendering refresh failures are isolated.
            }

            // The session name is refreshed again in case the command's name changed during the
            // rebuild.
            _editingCommandName = cmd.Name;
            // The summary is built from the caller's raw keys, directives included, for example
            // "Updated Ball (__RotateZ=90)".
            var summary = BuildUpdateSummary(cmd.Name, parameters);
            return new CommandExecutionResult {
                Success = true,
                CommandId = descriptor?.Id ?? "edit",
                CommandInstanceId = cmd.UniqueGUID,
                ResultObjectId = TryGetResultObjectId(editable),
                ResultName = cmd.Name,
                Message = "ok",
                Summary = summary,
                Warnings = warnings
            };
        }
        catch (Exception ex) {
            // The session stays open after a failure, so the caller can send corrected values.
            return new CommandExecutionResult {
                Success = false,
                CommandId = descriptor?.Id ?? "edit",
                CommandInstanceId = TryGetGuid(cmd),
                ResultName = cmd.Name,
                Message = ex.Message,
                Summary = $"Failed to update {cmd.Name}: {ex.Message}",
                Warnings = warnings
            };
        }
    }

    private void ClearEditSession() {
        _editingCommandId = null;
        _editingCommandName = null;
    }

    /// <summary>
    /// Any key starting with "__Rotate" or "__Spin" counts, so an unrecognised key such as
    /// "__RotateW" is excluded from the plain values and then ignored.
    /// </summary>
    private static bool IsOrientationDirective(string key) {
        if (string.IsNullOrWhiteSpace(key)) {
            return false;
        }

        return key.StartsWith("__Rotate", StringComparison.OrdinalIgnoreCase)
               || key.StartsWith("__Spin", StringComparison.OrdinalIgnoreCase)
               || string.Equals(key, "__AxisAlong", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies orientation directives in a fixed order: world axis alignment, then world X, Y and Z
    /// rotations, then a local spin. Rotations therefore compose the same way whatever the
    /// dictionary order, for example {"__RotateZ":90,"__RotateX":90} always turns about X first.
    /// </summary>
    private static void ApplyOrientationDirectives(
        CommandWithParameters command,
        IDictionary<string, object> parameters,
        List<string> warnings) {
        if (command is null || parameters is null || parameters.Count == 0) {
            return;
        }

        // Returns early when no directive keys are present, so non-primitive commands get no
        // warning.
        if (!parameters.Keys.Any(IsOrientationDirective)) {
            return;
        }

        // A non-primitive only gets a warning; it does not throw.
        if (command is not AbstractPrimitiveCmd primitive) {
            warnings.Add("Orientation commands (rotate/spin) require a primitive history command.");
            return;
        }

        try {
            // Alignment sets an absolute frame, so rotations later in the same call start from it.
            if (TryGetDirective(parameters, "__AxisAlong", out var alongValue)) {
                var axis = Convert.ToString(alongValue, CultureInfo.InvariantCulture)?.Trim().ToLowerInvariant();
                if (axis is "x" or "y" or "z") {
                    SetAxisAlongWorld(primitive, axis);
                } else {
                    warnings.Add($"Ignored unknown axis target '{alongValue}'. Use x, y, or z.");
                }
            }

            // A directive with a non-numeric value is skipped without a warning; see
            // TryGetDoubleDirective.
            if (TryGetDoubleDirective(parameters, "__RotateX", out var rotX)) {
                RotatePrimitive(primitive, rotX, "world", "x");
            }

            if (TryGetDoubleDirective(parameters, "__RotateY", out var rotY)) {
                RotatePrimitive(primitive, rotY, "world", "y");
            }

            if (TryGetDoubleDirective(parameters, "__RotateZ", out var rotZ)) {
                RotatePrimitive(primitive, rotZ, "world", "z");
            }

            // "__SpinLocal" takes precedence over "__Spin". Its axis defaults to local z, and an
            // unrecognised axis name also keeps z.
            if (TryGetDoubleDirective(parameters, "__SpinLocal", out var spin)) {
                var spinAxis = "z";
                if (TryGetDirective(parameters, "__SpinLocalAxis", out var spinAxisValue)) {
                    var axis = Convert.ToString(spinAxisValue, CultureInfo.InvariantCulture)
                        ?.Trim()
                        .ToLowerInvariant();
                    if (axis is "x" or "y" or "z") {
                        spinAxis = axis;
                    }
                }

                RotatePrimitive(primitive, spin, "local", spinAxis);
            }
            else if (TryGetDoubleDirective(parameters, "__Spin", out var spinDefault)) {
                RotatePrimitive(primitive, spinDefault, "local", "z");
            }
        }
        catch (Exception ex) {
            // A warning is added and the exception is rethrown, so the caller's catch builds the
            // failed result.
            warnings.Add($"Orientation update failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Returns the first key that matches ignoring case. A matching key with a null value still
    /// stops the search and returns false.
    /// </summary>
    private static bool TryGetDirective(
        IDictionary<string, object> parameters,
        string key,
        out object value) {
        foreach (var kvp in parameters) {
            if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase)) {
                value = kvp.Value;
                return value is not null;
            }
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Conversion uses the invariant culture, so "45.5" means 45.5 degrees. Text such as "ninety"
    /// returns false.
    /// </summary>
    private static bool TryGetDoubleDirective(
        IDictionary<string, object> parameters,
        string key,
        out double value) {
        value = 0d;
        if (!TryGetDirective(parameters, key, out var raw) || raw is null) {
            return false;
        }

        try {
            value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            return true;
        }
        catch {
            return false;
        }
    }

    /// <summary>
    /// Sets the axis to a world unit vector and the start direction to a world axis perpendicular
    /// to it: x pairs with y, y with x, and z with x. Any other input falls to z.
    /// </summary>
    private static void SetAxisAlongWorld(AbstractPrimitiveCmd primitive, string axis) {
        var unit = axis switch {
            "x" => new[] { 1.0, 0.0, 0.0 },
            "y" => new[] { 0.0, 1.0, 0.0 },
            _ => new[] { 0.0, 0.0, 1.0 }
        };

        // Keep a stable, unambiguous x reference for deterministic orientation.
        var xRef = axis switch {
            "x" => new[] { 0.0, 1.0, 0.0 },
            "y" => new[] { 1.0, 0.0, 0.0 },
            _ => new[] { 1.0, 0.0, 0.0 }
        };

        primitive.SetAxis(new IwVector3d(unit[0], unit[1], unit[2]));
        primitive.SetStartDirection(new IwVector3d(xRef[0], xRef[1], xRef[2]));
    }

    /// <summary>
    /// Turns the primitive's frame by degrees about either a world axis or one of its own local
    /// axes, then writes the axis and the start direction back. For the frame z=(0,0,1), x=(1,0,0),
    /// rotating 90 degrees about world x gives newZ=(0,-1,0) and leaves newX=(1,0,0).
    /// </summary>
    private static void RotatePrimitive(
        AbstractPrimitiveCmd primitive,
        double degrees,
        string space,
        string axisName) {
        // The current axis and x direction are read from the primitive. Zero vectors are replaced
        // by world z and world x just below.
        var z = ToArray(primitive.GetAxis());
        var x = ToArray(primitive.GetXAxis());

        if (Length(z) < 1e-12) {
            z = new[] { 0.0, 0.0, 1.0 };
        }

        if (Length(x) < 1e-12) {
            x = new[] { 1.0, 0.0, 0.0 };
        }

        z = Normalize(z);
        x = Normalize(x);
        // Removes any part of x along z so the frame is orthogonal before it is rotated.
        x = Normalize(Reject(x, z));

        if (Length(x) < 1e-12) {
            // If x was parallel to z, a new x is built from z crossed with a world axis chosen so
            // that it is not near z.
            var fallback = Math.Abs(z[2]) < 0.9 ? new[] { 0.0, 0.0, 1.0 } : new[] { 1.0, 0.0, 0.0 };
            x = Normalize(Cross(z, fallback));
        }

        // The local y is z crossed with x, giving a right-handed frame for local "y" rotations.
        var y = Normalize(Cross(z, x));
        if (Length(y) < 1e-12) {
            y = new[] { 0.0, 1.0, 0.0 };
        }

        var axisKey = (axisName ?? "z").Trim().ToLowerInvariant();
        // World space ignores the local frame. Any axis name other than x or y, in either space,
        // falls to z.
        var axisVec = (string.Equals(space, "local", StringComparison.OrdinalIgnoreCase), axisKey) switch {
            (true, "x") => x,
            (true, "y") => y,
            (true, _) => z,
            (false, "x") => new[] { 1.0, 0.0, 0.0 },
            (false, "y") => new[] { 0.0, 1.0, 0.0 },
            _ => new[] { 0.0, 0.0, 1.0 }
        };

        // Both vectors turn about the same axis, so their angle to each other is kept except for
        // rounding.
        var newZ = RotateAround(z, axisVec, degrees);
        var newX = RotateAround(x, axisVec, degrees);

        newZ = Normalize(newZ);
        // Re-orthogonalises the rotated x against the rotated z to remove rounding drift before
        // writing back.
        newX = Normalize(Reject(newX, newZ));

        // Same guard as before the rotation, in case the rotated x collapses against the rotated
        // z.
        if (Length(newX) < 1e-12) {
            var fallback = Math.Abs(newZ[2]) < 0.9 ? new[] { 0.0, 0.0, 1.0 } : new[] { 1.0, 0.0, 0.0 };
            newX = Normalize(Cross(newZ, fallback));
        }

        primitive.SetAxis(new IwVector3d(newZ[0], newZ[1], newZ[2]));
        primitive.SetStartDirection(new IwVector3d(newX[0], newX[1], newX[2]));
    }

    /// <summary>
    /// Converts a vector into a three-element array for the helpers below.
    /// </summary>
    private static double[] ToArray(IwVector3d v) {
        return new[] { v.x, v.y, v.z };
    }

    private static double Length(double[] v) {
        return Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
    }

    /// <summary>
    /// Vectors shorter than 1e-12 become the zero vector instead of dividing by a near-zero length.
    /// Callers test the result with Length.
    /// </summary>
    private static double[] Normalize(double[] v) {
        var len = Length(v);
        if (len < 1e-12) {
            return new[] { 0.0, 0.0, 0.0 };
        }

        return new[] { v[0] / len, v[1] / len, v[2] / len };
    }

    /// <summary>
    /// Standard dot product of two three-element vectors.
    /// </summary>
    private static double Dot(double[] a, double[] b) {
        return (a[0] * b[0]) + (a[1] * b[1]) + (a[2] * b[2]);
    }

    /// <summary>
    /// Right-handed cross product: (1,0,0) × (0,1,0) = (0,0,1).
    /// </summary>
    private static double[] Cross(double[] a, double[] b) {
        return new[] {
            (a[1] * b[2]) - (a[2] * b[1]),
            (a[2] * b[0]) - (a[0] * b[2]),
            (a[0] * b[1]) - (a[1] * b[0])
        };
    }

    /// <summary>
    /// Subtracts v's component along the axis; the axis is normalised inside, so any length works.
    /// For example v=(1,1,0) with axis (0,2,0) gives (1,0,0).
    /// </summary>
    private static double[] Reject(double[] v, double[] axis) {
        var a = Normalize(axis);
        var d = Dot(v, a);
        return new[] { v[0] - (d * a[0]), v[1] - (d * a[1]), v[2] - (d * a[2]) };
    }

    /// <summary>
    /// Rodrigues' rotation formula; positive degrees turn counterclockwise when looking down the
    /// axis toward the origin. A zero axis returns an unchanged copy.
    /// </summary>
    private static double[] RotateAround(double[] v, double[] k, double degrees) {
        var axis = Normalize(k);
        if (Length(axis) < 1e-12) {
            return (double[])v.Clone();
        }

        var rad = degrees * Math.PI / 180.0;
        var c = Math.Cos(rad);
        var s = Math.Sin(rad);
        var d = Dot(axis, v);
        var cross = Cross(axis, v);

        return new[] {
            (v[0] * c) + (cross[0] * s) + (axis[0] * d * (1 - c)),
            (v[1] * c) + (cross[1] * s) + (axis[1] * d * (1 - c)),
            (v[2] * c) + (cross[2] * s) + (axis[2] * d * (1 - c))
        };
    }

    /// <summary>
    /// Shared by BeginEdit and GetEditingCommand, so both report the same shape of result with the
    /// current parameter values.
    /// </summary>
    private EditSessionResult BuildEditSessionResult(
        AbstractTopLevelCommand cmd,
        CommandWithParameters editableParams,
        List<string> warnings,
        string message,
        string summary) {
        // The descriptor decides which properties are listed, through the schema filter in
        // ReadParameterValues.
        var descriptor = ResolveDescriptor(cmd);
        return new EditSessionResult {
            Success = true,
            IsEditing = true,
            CommandInstanceId = cmd.UniqueGUID,
            CommandName = cmd.Name,
            CommandId = descriptor?.Id,
            ClrTypeName = cmd.GetType().FullName ?? cmd.GetType().Name,
            Parameters = ReadParameterValues(editableParams, descriptor),
            Message = message,
            Summary = summary,
            Warnings = warnings ?? new List<string>()
        };
    }

    /// <summary>
    /// Looks up the catalog by the short class name, then the full name. Otherwise it builds a
    /// descriptor from the CLR type, passing "history" and the command's type name.
    /// </summary>
    private CommandDescriptor ResolveDescriptor(AbstractTopLevelCommand cmd) {
        if (cmd is null) {
            return null;
        }

        var clrType = cmd.GetType();
        if (_catalog.TryGetRegistration(clrType.Name, out var reg)) {
            return reg.Descriptor;
        }

        if (!string.IsNullOrWhiteSpace(clrType.FullName)
            && _catalog.TryGetRegistration(clrType.FullName, out var regFull)) {
            return regFull.Descriptor;
        }

        return CommandCatalog.BuildDescriptor(
            clrType.Name,
            clrType,
            "history",
            SafeTypeName(cmd),
            $"Existing history command ({clrType.Name})");
    }

    /// <summary>
    /// Lists only properties that have a schema entry. Properties whose getter throws are skipped.
    /// </summary>
    private static List<CommandParameterValue> ReadParameterValues(
        CommandWithParameters command,
        CommandDescriptor descriptor) {
        var list = new List<CommandParameterValue>();
        if (command is null) {
            return list;
        }

        var schemaByName = (descriptor?.Parameters ?? new List<ParameterDescriptor>())
            .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

        foreach (var prop in command.GetType().GetProperties(
                     System.Reflection.BindingFlags.Public
                     | System.Reflection.BindingFlags.Instance
                     | System.Reflection.BindingFlags.FlattenHierarchy)) {
            if (!prop.CanRead || prop.GetIndexParameters().Length > 0) {
                continue;
            }

            // Without a schema entry there is no title or kind to report, so the property is left
            // out.
            if (!schemaByName.TryGetValue(prop.Name, out var schema)) {
                continue;
            }

            object raw = null;
            try {
                raw = prop.GetValue(command);
            }
            catch {
                continue;
            }

            list.Add(new CommandParameterValue {
                Name = prop.Name,
                Title = schema.Title ?? prop.Name,
                Kind = schema.Kind,
                Value = NormalizeReadableValue(raw),
                ReadOnly = schema.ReadOnly,
                UiOnly = schema.UiOnly,
                EnumValues = schema.EnumValues
            });
        }

        // Ordering by the UiOnly bool puts false first, so regular parameters come before UI-only
        // ones, each group sorted by name.
        return list
            .OrderBy(p => p.UiOnly)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Turns unit-bearing values into plain numbers in their own units and enums into member names.
    /// The names parse back through CoerceValue's Enum.Parse.
    /// </summary>
    private static object NormalizeReadableValue(object raw) {
        if (raw is null) {
            return null;
        }

        if (raw is Distance d) {
            return d.DistanceInUnits;
        }

        if (raw is Angle a) {
            return a.AngleInUnits;
        }

        if (raw is Percent p) {
            return p.PercentValue;
        }

        if (raw is Enum) {
            return raw.ToString();
        }

        return raw;
    }

    /// <summary>
    /// Falls back to the CLR class name when GetTypeName throws or returns blank.
    /// </summary>
    private static string SafeTypeName(AbstractTopLevelCommand cmd) {
        try {
            var fromMethod = cmd.GetTypeName();
            if (!string.IsNullOrWhiteSpace(fromMethod)) {
                return fromMethod;
            }
        }
        catch {
            // Fall back to CLR type name.
        }

        return cmd.GetType().Name;
    }

    private static AbstractTopLevelCommand FindCommandByNameOrId(
        PartHistoryContainer part,
        string nameOrId) {
        // Text that parses as a GUID is first tried as an id. If no command has that id, the same
        // text is searched as a name.
        if (Guid.TryParse(nameOrId, out var guid)) {
            var byId = FindCommandById(part, guid);
            if (byId is not null) {
                return byId;
            }
        }

        return FindCommandByName(part, nameOrId);
    }

    private static AbstractTopLevelCommand FindCommandById(
        PartHistoryContainer part,
        Guid id) {
        // Only commands above the rollback are searched, newest first, and rollback markers are
        // skipped.
        var commands = part.GetCommandsAboveRollback();
        for (var i = commands.Size - 1; i >= 0; i--) {
            var candidate = commands[i];
            if (candidate is null || IsRollbackMarker(candidate)) {
                continue;
            }

            if (candidate.UniqueGUID == id) {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Lists up to eight non-null entries in the input order, leaving out selection lists and
    /// option groups. {"Radius":4,"Flag":null} gives "Updated Ball (Radius=4)".
    /// </summary>
    private static string BuildUpdateSummary(string commandName, IDictionary<string, object> parameters) {
        var details = parameters
            .Where(p => p.Value is not null)
            .Where(p => !string.Equals(p.Key, "SelectionList0", StringComparison.OrdinalIgnoreCase))
            .Where(p => !string.Equals(p.Key, "SelectionList1", StringComparison.OrdinalIgnoreCase))
            .Where(p => !string.Equals(p.Key, "SelectionList2", StringComparison.OrdinalIgnoreCase))
            .Where(p => !string.Equals(p.Key, "MoreOptions", StringComparison.OrdinalIgnoreCase))
            .Where(p => !string.Equals(p.Key, "AxisOptions", StringComparison.OrdinalIgnoreCase))
            .Where(p => !string.Equals(p.Key, "StartDirectionOptions", StringComparison.OrdinalIgnoreCase))
            .Take(8)
            .Select(p => $"{p.Key}={FormatValue(p.Value)}");

        var detailText = string.Join(", ", details);
        return string.IsNullOrWhiteSpace(detailText)
            ? $"Updated {commandName}"
            : $"Updated {commandName} ({detailText})";
    }

    /// <summary>
    /// Blank input returns an empty dictionary, which the update then rejects as having no
    /// parameters.
    /// </summary>
    private static Dictionary<string, object> ParseObjectDictionary(string json) {
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) {
            return result;
        }

        // Invalid JSON throws from Parse and reaches the caller of UpdateEditingCommandJson.
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) {
            throw new ArgumentException("Expected a JSON object for parameters.");
        }

        // Values are unwrapped to plain objects, so nothing refers to the document after it is
        // disposed at the end of this method.
        foreach (var prop in doc.RootElement.EnumerateObject()) {
            result[prop.Name] = UnwrapJsonElement(prop.Value);
        }

        return result;
    }

    /// <summary>
    /// Undo means deleting the newest command above the rollback, not reversing the last operation
    /// of any kind.
    /// </summary>
    private CommandExecutionResult UndoLastCore() {
        var part = Global.OpenContext?.ActivePart;
        if (part is null) {
            return CommandExecutionResult.Fail("undo", "No active part is available.");
        }

        var last = FindLastCommand(part);
        if (last is null) {
            return CommandExecutionResult.Fail("undo", "There is no command to undo.");
        }

        // Ends the session first if the command being undone is the one under edit, so later edit
        // calls do not look for it.
        if (_editingCommandId.HasValue && last.UniqueGUID == _editingCommandId.Value) {
            ClearEditSession();
        }

        return DeleteCommandCore(last, isUndo: true);
    }

    /// <summary>
    /// Renames a history command found by the fuzzy name search and keeps the session name in step.
    /// </summary>
    private CommandExecutionResult RenameByNameCore(string currentName, string newName) {
        if (string.IsNullOrWhiteSpace(currentName)) {
            return CommandExecutionResult.Fail("rename", "Specify the current name, e.g. \"rename Box 1 to MyBox\".");
        }

        if (string.IsNullOrWhiteSpace(newName)) {
            return CommandExecutionResult.Fail("rename", "Specify the new name, e.g. \"rename Box 1 to MyBox\".");
        }

        var part = Global.OpenContext?.ActivePart;
        if (part is null) {
            return CommandExecutionResult.Fail("rename", "No active part is available.");
        }

        var current = currentName.Trim();
        // Surrounding quotes are removed from the new name only, so "rename Box 1 to 'Cup'" gives
        // Cup.
        var requested = newName.Trim().Trim('"', '\'');
        if (string.IsNullOrWhiteSpace(requested)) {
            return CommandExecutionResult.Fail("rename", "New name cannot be empty.");
        }

        // The current name goes through the exact, key and family passes of FindCommandByName.
        var cmd = FindCommandByName(part, current);
        if (cmd is null) {
            return CommandExecutionResult.Fail("rename", $"No object named \"{current}\" was found.");
        }

        var warnings = new List<string>();
        var oldName = cmd.Name;
        try {
            ApplyCommandName(cmd, requested, warnings);
            // The session name follows the rename, so the name fallback lookup still finds the
            // edited command.
            if (_editingCommandId.HasValue && cmd.UniqueGUID == _editingCommandId.Value) {
                _editingCommandName = cmd.Name;
            }

            try {
                GlobalCore.UICallback?.RefreshObjectViewer();
            }
            catch {
                // UI refresh failures are isolated.
            }

            try {
                Global.RepaintAllViews();
            }
            catch {
                // Rendering refresh failures are isolated.
            }

            return new CommandExecutionResult {
                Success = true,
                CommandId = "rename",
                CommandInstanceId = cmd.UniqueGUID,
                ResultName = cmd.Name,
                Message = "ok",
                Summary = $"Renamed \"{oldName}\" to \"{cmd.Name}\"",
                Warnings = warnings
            };
        }
        catch (Exception ex) {
            return CommandExecutionResult.Fail(
                "rename",
                $"Failed to rename \"{oldName}\" to \"{requested}\": {ex.Message}");
        }
    }

    /// <summary>
    /// Looks for a requested name, returning the first non-blank value after trimming whitespace
    /// and quotes.
    /// </summary>
    private static bool TryExtractRequestedName(IDictionary<string, object> parameters, out string name) {
        name = null;
        if (parameters is null) {
            return false;
        }

        // "__Name" is searched across all entries before "Name", so
        // {"Name":"Ball","__Name":"'Cup'"} gives Cup.
        string[] keys = { "__Name", "Name" };
        foreach (var key in keys) {
            foreach (var kvp in parameters) {
                if (!string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                if (kvp.Value is null) {
                    continue;
                }

                // Non-string values are formatted with the invariant culture, so a number 5
                // becomes the name "5".
                var candidate = Convert.ToString(kvp.Value, CultureInfo.InvariantCulture)?.Trim().Trim('"', '\'');
                if (!string.IsNullOrWhiteSpace(candidate)) {
                    name = candidate;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Throws on a null command, a blank name or a rollback marker. RunCore,
    /// UpdateEditingCommandCore and RenameByNameCore each catch these.
    /// </summary>
    private static void ApplyCommandName(
        AbstractTopLevelCommand cmd,
        string requestedName,
        List<string> warnings) {
        if (cmd is null) {
            throw new ArgumentNullException(nameof(cmd));
        }

        if (string.IsNullOrWhiteSpace(requestedName)) {
            throw new ArgumentException("Name cannot be empty.", nameof(requestedName));
        }

        // The name is trimmed of whitespace and quotes again, so direct callers get the same
        // cleaning as TryExtractRequestedName.
        var normalized = requestedName.Trim().Trim('"', '\'');
        if (string.IsNullOrWhiteSpace(normalized)) {
            throw new ArgumentException("Name cannot be empty.", nameof(requestedName));
        }

        if (IsRollbackMarker(cmd)) {
            throw new InvalidOperationException("Cannot rename a rollback marker.");
        }

        // The non-editable flag only adds a warning; the rename still goes ahead.
        if (!cmd.IsNodeNameEditable) {
            warnings?.Add($"Node name for '{cmd.Name}' is marked non-editable; applying anyway.");
        }

        // The comparison is ordinal, so a change of case alone ("ball" to "Ball") still renames.
        // The uniqueness check skips the command itself, so no suffix is added.
        if (string.Equals(cmd.Name, normalized, StringComparison.Ordinal)) {
            return;
        }

        // First-heard name must stay stable in the history tree.
        var unique = EnsureUniqueCommandName(cmd.OwningPart, cmd, normalized);
        // A suffixed name is reported so the caller learns the name that was actually assigned.
        if (!string.Equals(unique, normalized, StringComparison.Ordinal)) {
            warnings?.Add($"Name '{normalized}' was already used; assigned '{unique}' instead.");
        }

        cmd.Name = unique;

        // Best-effort sync of the concrete result brep shown in part lists.
        try {
            // The resulting brep takes the same name only when its own name is editable.
            if (cmd is AbstractTopLevelBrepCommand brepCmd
                && brepCmd.ResultingPartBrep is { } realBrep
                && realBrep.IsNodeNameEditable) {
                realBrep.Name = unique;
            }
        }
        catch {
            // Name sync is best-effort.
        }
    }

    /// <summary>
    /// Finds a free name by comparing, ignoring case, with every other non-marker command above the
    /// rollback. It appends " 2", " 3" and so on: if "Box" and "Box 2" exist, "Box 3" is returned.
    /// </summary>
    private static string EnsureUniqueCommandName(
        PartHistoryContainer part,
        AbstractTopLevelCommand self,
        string desired) {
        if (part is null) {
            return desired;
        }

        // The suffix is always added to the original name, never to a previous candidate, so names
        // never grow as "Box 2 3".
        var baseName = desired;
        var candidate = baseName;
        var suffix = 2;
        while (true) {
            var clash = false;
            // The command list is fetched again on each attempt, and the command being renamed is
            // excluded so it does not clash with itself.
            var commands = part.GetCommandsAboveRollback();
            for (var i = 0; i < commands.Size; i++) {
                var other = commands[i];
                if (other is null || ReferenceEquals(other, self) || IsRollbackMarker(other)) {
                    continue;
                }

                // The comparison ignores case, so "box" clashes with an existing "Box".
                if (string.Equals(other.Name, candidate, StringComparison.OrdinalIgnoreCase)) {
                    clash = true;
                    break;
                }
            }

            if (!clash) {
                return candidate;
            }

            candidate = $"{baseName} {suffix}";
            suffix++;
            // After 10000 attempts the loop stops, and the name becomes the base name, a space and
            // a hex GUID, cut to 24 characters.
            if (suffix > 10000) {
                break;
            }
        }

        // Extremely defensive fallback.
        return $"{baseName} {Guid.NewGuid():N}".Substring(0, 24);
    }

    /// <summary>
    /// Deletes a command found by the fuzzy name search, ending the edit session first if that
    /// command is under edit.
    /// </summary>
    private CommandExecutionResult DeleteByNameCore(string name) {
        if (string.IsNullOrWhiteSpace(name)) {
            return CommandExecutionResult.Fail("delete", "Specify a name, e.g. \"delete Box 1\".");
        }

        var part = Global.OpenContext?.ActivePart;
        if (part is null) {
            return CommandExecutionResult.Fail("delete", "No active part is available.");
        }

        var target = name.Trim();
        var cmd = FindCommandByName(part, target);
        if (cmd is null) {
            return CommandExecutionResult.Fail("delete", $"No object named \"{target}\" was found.");
        }

        // The session is cleared before the dispose, so no later edit call looks for the deleted
        // command.
        if (_editingCommandId.HasValue && cmd.UniqueGUID == _editingCommandId.Value) {
            ClearEditSession();
        }

        return DeleteCommandCore(cmd, isUndo: false);
    }

    /// <summary>
    /// Static, so it never touches the session fields; the callers clear them beforehand. Undo and
    /// delete differ only in their labels.
    /// </summary>
    private static CommandExecutionResult DeleteCommandCore(AbstractTopLevelCommand cmd, bool isUndo) {
        var warnings = new List<string>();
        var name = cmd.Name;
        var commandId = isUndo ? "undo" : "delete";

        try {
            var part = cmd.OwningPart;
            // The next brep command is found before the dispose, while the command is still in the
            // part. Non-brep commands skip the dependent rebuild.
            var nextBrepCmd = (cmd as AbstractTopLevelBrepCommand)?.FindNextBrepCommandInPart(part);

            // Match BrepContainerCmd.UserDelete / UserUndo: dispose removes the node from the
            // history container and invalidates; then UpdateBelowMeInCommandStack rebuilds dependents.
            // Do NOT call UpdateBelowMeInCommandStack before Dispose — that can remove sibling outputs.
            cmd.Dispose();
            // The rebuild starts only from a next command that was not itself disposed along with
            // the deleted one.
            if (nextBrepCmd is not null && !nextBrepCmd.IsDisposed) {
                try {
                    nextBrepCmd.UpdateBelowMeInCommandStack();
                } catch (Exception ex) {
                    warnings.Add($"Next command update failed: {ex.Message}");
                }
            }

            try {
                GlobalCore.UICallback?.RefreshObjectViewer();
            }
            catch {
                // UI refresh failures are isolated.
            }

            try {
                Global.RepaintAllViews();
            }
            catch {
                // Rendering refresh failures are isolated.
            }

            return new CommandExecutionResult {
                Success = true,
                CommandId = commandId,
                ResultName = name,
                Message = "ok",
                Summary = isUndo ? $"Undid {name}" : $"Deleted {name}",
                Warnings = warnings
            };
        }
        catch (Exception ex) {
            return CommandExecutionResult.Fail(
                commandId,
                $"Failed to {commandId} {name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Three passes, each from newest to oldest above the rollback: an exact name ignoring case,
    /// then equal ObjectNameKey keys, then a single-word family match. Markers are skipped in every
    /// pass.
    /// </summary>
    private static AbstractTopLevelCommand FindCommandByName(
        PartHistoryContainer part,
        string name) {
        if (part is null || string.IsNullOrWhiteSpace(name)) {
            return null;
        }

        // Each pass walks this same list, so the newest matching command wins within a pass.
        var commands = part.GetCommandsAboveRollback();
        var target = name.Trim();
        // The target's key is computed once and compared with each candidate's key in the later
        // passes.
        var targetKey = NaturalLanguageCommandParser.ObjectNameKey(target);

        for (var i = commands.Size - 1; i >= 0; i--) {
            var candidate = commands[i];
            if (candidate is null || IsRollbackMarker(candidate)) {
                continue;
            }

            if (string.Equals(candidate.Name, target, StringComparison.OrdinalIgnoreCase)) {
                return candidate;
            }
        }

        // The second pass compares keys ordinally, because both sides come from the same key
        // function.
        if (!string.IsNullOrEmpty(targetKey)) {
            for (var i = commands.Size - 1; i >= 0; i--) {
                var candidate = commands[i];
                if (candidate is null || IsRollbackMarker(candidate) || string.IsNullOrWhiteSpace(candidate.Name)) {
                    continue;
                }

                var key = NaturalLanguageCommandParser.ObjectNameKey(candidate.Name);
                if (string.Equals(key, targetKey, StringComparison.Ordinal)) {
                    return candidate;
                }
            }
        }

        // Family alias: "cylinders" → unique command whose name starts with "Cylinder".
        if (targetKey.IndexOf(' ') < 0
            && !System.Text.RegularExpressions.Regex.IsMatch(targetKey, "\\d")) {
            // A candidate counts when its key equals the target key or starts with it followed by
            // a space. Two matches make the name ambiguous, and the pass returns nothing.
            AbstractTopLevelCommand familyMatch = null;
            var count = 0;
            for (var i = commands.Size - 1; i >= 0; i--) {
                var candidate = commands[i];
                if (candidate is null || IsRollbackMarker(candidate) || string.IsNullOrWhiteSpace(candidate.Name)) {
                    continue;
                }

                var key = NaturalLanguageCommandParser.ObjectNameKey(candidate.Name);
                if (key.StartsWith(targetKey + " ", StringComparison.Ordinal)
                    || key.Equals(targetKey, StringComparison.Ordinal)) {
                    count++;
                    familyMatch = candidate;
                    if (count > 1) {
                        break;
                    }
                }
            }

            // Only a single match is returned; zero or several give null.
            if (count == 1) {
                return familyMatch;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the newest non-marker command above the rollback, or null when there is none.
    /// </summary>
    private static AbstractTopLevelCommand FindLastCommand(PartHistoryContainer part) {
        var commands = part.GetCommandsAboveRollback();
        for (var i = commands.Size - 1; i >= 0; i--) {
            var candidate = commands[i];
            if (candidate is null || IsRollbackMarker(candidate)) {
                continue;
            }

            return candidate;
        }

        return null;
    }

    /// <summary>
    /// Markers are recognised by an exact name, and they are excluded from lookups, renames and the
    /// uniqueness check.
    /// </summary>
    private static bool IsRollbackMarker(AbstractTopLevelCommand cmd) {
        return cmd.Name == "------ Rollback ------"
            || cmd.Name == "------ Temp Rollback ------";
    }

    /// <summary>
    /// Lists up to six non-null entries, leaving out the same selection and option keys as the
    /// update summary, for example "Created Box 1 (XLength=10, YWidth=5)".
    /// </summary>
    private static string BuildSummary(
        CommandDescriptor descriptor,
        string resultName,
        IDictionary<string, object> parameters) {
        var details = parameters
            .Where(p => p.Value is not null)
            .Where(p => !string.Equals(p.Key, "SelectionList0", StringComparison.OrdinalIgnoreCase))
            .Where(p => !string.Equals(p.Key, "SelectionList1", StringComparison.OrdinalIgnoreCase))
            .Where(p => !string.Equals(p.Key, "SelectionList2", StringComparison.OrdinalIgnoreCase))
            .Where(p => !string.Equals(p.Key, "MoreOptions", StringComparison.OrdinalIgnoreCase))
            .Where(p => !string.Equals(p.Key, "AxisOptions", StringComparison.OrdinalIgnoreCase))
            .Where(p => !string.Equals(p.Key, "StartDirectionOptions", StringComparison.OrdinalIgnoreCase))
            .Take(6)
            .Select(p => $"{p.Key}={FormatValue(p.Value)}");

        var detailText = string.Join(", ", details);

        // A blank result name falls back to the descriptor's display name.
        var created = string.IsNullOrWhiteSpace(resultName)
            ? descriptor.DisplayName
            : resultName;

        if (string.IsNullOrWhiteSpace(detailText)) {
            return $"Created {created}";
        }

        return $"Created {created} ({detailText})";
    }

    /// <summary>
    /// Formats a summary value: null becomes "null", and JsonElement uses its own text.
    /// </summary>
    private static string FormatValue(object value) {
        if (value is null) {
            return "null";
        }

        if (value is System.Text.Json.JsonElement je) {
            return je.ToString();
        }

        // Any collection other than a string is shown as "[...]" so summaries stay short.
        if (value is IEnumerable and not string) {
            return "[...]";
        }

        // IFormattable values use the invariant culture, so 2.5 prints as "2.5" in every locale.
        if (value is IFormattable formattable) {
            return formattable.ToString(null, CultureInfo.InvariantCulture);
        }

        return value.ToString();
    }

    /// <summary>
    /// Runs the function inline when there is no dispatcher or the caller is already on the UI
    /// thread.
    /// </summary>
    private static T InvokeOnUiThread<T>(Func<T> func) {
        var dispatcher = Dispatcher.UIThread;
        if (dispatcher is null || dispatcher.CheckAccess()) {
            return func();
        }

        // Otherwise Invoke runs the function on the UI thread at Normal priority, and the caller
        // waits until it returns. An exception thrown by the function reaches the caller.
        return dispatcher.Invoke(func, DispatcherPriority.Normal);
    }
}
