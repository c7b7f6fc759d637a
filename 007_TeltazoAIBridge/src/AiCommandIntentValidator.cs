/*
 * Checks an AI intent against the action rules and the command catalog before anything runs. It
 * returns either an error text or the parameters converted to their property types. Validate
 * normalizes the intent in place and branches by action. Simple actions pass, name-based ones
 * check their names, run_command checks against the command's full parameter schema, and
 * update_edit checks only the parameters the active edit session lets change. Both schema paths
 * end in ValidateParameters, which stops at the first bad parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Teltazo.AIBridge;

public sealed class AiCommandIntentValidator
{
    public AiCommandValidationResult Validate(AiCommandIntent intent, AiCommandTools tools)
    {
        if (intent == null)
            return Fail("The AI response did not include a command intent.");

        if (tools == null)
            return Fail("AIBridge command tools are unavailable.");

        if (!AiCommandActions.IsKnown(intent.Action))
            return Fail("Unsupported AI action '" + (intent.Action ?? string.Empty) + "'.");

        // Lower-casing lets the switch match the lower-case constants and gives later
        // IsDestructive checks a normalized value. The change stays on the caller's intent.
        intent.Action = intent.Action.Trim().ToLowerInvariant();
        intent.Parameters ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        switch (intent.Action)
        {
            case AiCommandActions.Unsupported:
            case AiCommandActions.AcceptEdit:
            case AiCommandActions.CancelEdit:
            case AiCommandActions.Help:
            case AiCommandActions.Undo:
                return Valid();

            case AiCommandActions.BeginEdit:
            case AiCommandActions.Delete:
                if (!IsSafeName(intent.TargetName))
                    return Fail("A valid target name is required.");
                intent.TargetName = NaturalLanguageCommandParser.NormalizeSpokenObjectName(intent.TargetName);
                return Valid();

            case AiCommandActions.Rename:
                if (!IsSafeName(intent.TargetName))
                    return Fail("A rename needs a valid current object name.");
                if (!IsSafeName(intent.NewName))
                    return Fail("A rename needs a valid new object name.");
                // NewName is checked for length and control characters, but it is kept as
                // supplied, without normalization.
                intent.TargetName = NaturalLanguageCommandParser.NormalizeSpokenObjectName(intent.TargetName);
                return Valid();

            case AiCommandActions.RunCommand:
                return ValidateRunCommand(intent, tools);

            case AiCommandActions.UpdateEdit:
                return ValidateEditUpdate(intent, tools);

            default:
                return Fail("Unsupported AI action '" + intent.Action + "'.");
        }
    }

    private static AiCommandValidationResult ValidateRunCommand(
        AiCommandIntent intent,
        AiCommandTools tools)
    {
        // CommandId must be registered in the catalog, so only allowlisted commands can pass.
        if (string.IsNullOrWhiteSpace(intent.CommandId) ||
            !tools.Catalog.TryGetRegistration(intent.CommandId, out var registration))
        {
            return Fail("'" + (intent.CommandId ?? string.Empty) + "' is not an allowlisted AIBridge command.");
        }

        // NewName is optional for run_command. When present, it must pass the same name rules, and
        // the dispatcher later adds it as the "__Name" entry.
        if (!string.IsNullOrWhiteSpace(intent.NewName) && !IsSafeName(intent.NewName))
            return Fail("The requested result name is invalid.");

        // Any writable descriptor parameter may be set, and none is required.
        return ValidateParameters(
            registration,
            registration.Descriptor.Parameters,
            intent.Parameters,
            requireAtLeastOne: false);
    }

    private static AiCommandValidationResult ValidateEditUpdate(
        AiCommandIntent intent,
        AiCommandTools tools)
    {
        // An update with no parameters is rejected before the edit session is queried.
        if (intent.Parameters == null || intent.Parameters.Count == 0)
            return Fail("An edit update must include at least one parameter.");

        var edit = tools.GetEditingCommand();
        if (edit == null || !edit.Success || string.IsNullOrWhiteSpace(edit.CommandId))
            return Fail("No command is currently being edited.");

        if (!tools.Catalog.TryGetRegistration(edit.CommandId, out var registration))
            return Fail("The edited command '" + edit.CommandName + "' is not allowlisted for AI updates.");

        // Parameters the edit session marks read-only or UI-only are left out, and the rest are
        // intersected with the descriptor below. For example, descriptor parameters Width, Height
        // and Id, with Id read-only in the session, leave Width and Height.
        var editable = new HashSet<string>(
            edit.Parameters
                .Where(p => p != null && !p.ReadOnly && !p.UiOnly && !string.IsNullOrWhiteSpace(p.Name))
                .Select(p => p.Name),
            StringComparer.OrdinalIgnoreCase);

        var allowedSchemas = registration.Descriptor.Parameters
            .Where(p => p != null && editable.Contains(p.Name))
            .ToList();

        return ValidateParameters(
            registration,
            allowedSchemas,
            intent.Parameters,
            requireAtLeastOne: true);
    }

    private static AiCommandValidationResult ValidateParameters(
        RegisteredCommand registration,
        IEnumerable<ParameterDescriptor> permittedSchemas,
        IDictionary<string, object> parameters,
        bool requireAtLeastOne)
    {
        parameters ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        if (requireAtLeastOne && parameters.Count == 0)
            return Fail("At least one parameter is required.");

        // Schema names must be unique ignoring case, because ToDictionary throws on a duplicate
        // key. Read-only and UI-only schemas are dropped again here.
        var byName = permittedSchemas
            .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name) && !p.ReadOnly && !p.UiOnly)
            .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

        var normalized = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        foreach (var kvp in parameters)
        {
            // Keys are trimmed, so " width " matches the schema Width. The output is keyed by the
            // schema's own casing.
            var paramName = kvp.Key?.Trim();
            if (string.IsNullOrWhiteSpace(paramName))
                return Fail("The AI supplied an empty parameter name.");

            // Double-underscore names are refused, so the AI cannot set internal entries such as
            // "__Name".
            if (paramName.StartsWith("__", StringComparison.Ordinal))
                return Fail("Special parameter '" + paramName + "' is not available to AI commands.");

            if (!byName.TryGetValue(paramName, out var schema))
                return Fail("Parameter '" + paramName + "' is not writable for this command.");

            // A schema entry alone is not enough. The command type must also expose a public
            // instance property of that name with a setter, found ignoring case and through base
            // classes.
            if (registration.CommandType.GetProperty(
                    schema.Name,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy)
                is not { CanWrite: true } property)
            {
                return Fail("Parameter '" + schema.Name + "' is not writable for this command.");
            }

            try
            {
                // If coercion throws, the converter's message becomes the validation error. When
                // two input keys map to the same schema, the last value wins.
                normalized[schema.Name] = CommandExecutor.CoerceValue(
                    kvp.Value,
                    property.PropertyType,
                    schema);
            }
            catch (Exception ex)
            {
                return Fail("Invalid value for '" + schema.Name + "': " + ex.Message);
            }
        }

        return new AiCommandValidationResult
        {
            IsValid = true,
            NormalizedParameters = normalized
        };
    }

    private static AiCommandValidationResult RequireName(string name, string label) =>
        IsSafeName(name) ? Valid() : Fail("A valid " + label + " is required.");

    /// <summary>
    /// A name fails if it is blank, longer than 128 characters after trimming, or contains a
    /// control character anywhere, including tab or newline. For example, "Box\n" is rejected.
    /// </summary>
    private static bool IsSafeName(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        name.Trim().Length <= 128 &&
        !name.Any(char.IsControl);

    private static AiCommandValidationResult Valid() =>
        new() { IsValid = true };

    private static AiCommandValidationResult Fail(string error) =>
        new() { IsValid = false, Error = error };
}
