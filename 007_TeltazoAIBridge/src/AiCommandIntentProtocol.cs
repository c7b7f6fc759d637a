/*
 * Defines the contract between the AI interpreter and the bridge. It covers the fixed set of
 * action names, which of them need confirmation, the intent shape the interpreter returns, the
 * request it receives and the validator's result. Action names are compared ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Teltazo.AIBridge;

public static class AiCommandActions
{
    public const string Unsupported = "unsupported";
    public const string Help = "help";
    public const string RunCommand = "run_command";
    public const string BeginEdit = "begin_edit";
    public const string UpdateEdit = "update_edit";
    public const string AcceptEdit = "accept_edit";
    public const string CancelEdit = "cancel_edit";
    public const string Undo = "undo";
    public const string Delete = "delete";
    public const string Rename = "rename";

    /// <summary>
    /// The ten accepted action names, compared ignoring case. Any other name fails validation.
    /// </summary>
    private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        Unsupported, Help, RunCommand, BeginEdit, UpdateEdit,
        AcceptEdit, CancelEdit, Undo, Delete, Rename
    };

    /// <summary>
    /// Trims before the lookup, so " Delete " is known. Null or blank input is not.
    /// </summary>
    public static bool IsKnown(string action) =>
        !string.IsNullOrWhiteSpace(action) && Known.Contains(action.Trim());

    /// <summary>
    /// Only undo and delete need confirmation. This check does not trim; Dispatch calls it after
    /// the validator has already trimmed and lower-cased Action.
    /// </summary>
    public static bool IsDestructive(string action) =>
        string.Equals(action, Undo, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(action, Delete, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// A structured request produced by an AI interpreter.
///
/// The parameters are kept as a JSON string for schema-stable model transport,
/// then converted to a dictionary before execution. The model never supplies
/// a CLR type or method name.
/// </summary>
public sealed class AiCommandIntent
{
    public string Action { get; set; }
    public string CommandId { get; set; }

    /// <summary>
    /// Only this string is bound from JSON, under the name "parameters". The dictionary below is
    /// ignored by the serializer, and it is what validation and dispatch read.
    /// </summary>
    [JsonPropertyName("parameters")]
    public string ParametersJson { get; set; }

    [JsonIgnore]
    public Dictionary<string, object> Parameters { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string TargetName { get; set; }
    public string NewName { get; set; }
    public string Message { get; set; }
}

public sealed class AiCommandInterpretationRequest
{
    public string Text { get; set; }
    public CommandCatalog Catalog { get; set; }
    public DocumentSnapshot Document { get; set; }
    public EditSessionResult Editing { get; set; }
}

public sealed class AiCommandValidationResult
{
    public bool IsValid { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// Defaults to an empty case-insensitive dictionary, so results from Valid() still carry a
    /// usable, empty parameter set.
    /// </summary>
    public Dictionary<string, object> NormalizedParameters { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
