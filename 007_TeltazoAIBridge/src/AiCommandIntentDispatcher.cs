/*
 * Turns a structured AI intent into a call on AiCommandTools and wraps each outcome in an
 * AiCommandPipelineResult for display. Dispatch validates first. Valid Undo and Delete intents are
 * not run: they are parked as the single pending intent, and later text goes to
 * TryHandlePendingConfirmation, which runs it, drops it or asks again. Other valid intents go
 * straight to ExecuteValidated, which picks the tools call by action and converts its result
 * through FromExecution or FromEdit. The pending intent is the only state kept between calls, so
 * one dispatcher holds at most one waiting destructive action.
 */
using System;
using System.Collections.Generic;

namespace Teltazo.AIBridge;

/// <summary>
/// Result of one text- or transcription-driven AIBridge interaction.
/// </summary>
public sealed class AiCommandPipelineResult
{
    /// <summary>
    /// Set by the audio path after text processing, to show what was heard.
    /// </summary>
    public string Transcript { get; set; }
    public AiCommandIntent Intent { get; set; }
    public string Interpretation { get; set; }
    public string Message { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// True while a destructive intent waits for confirm or cancel. Success is true on the first
    /// prompt and false on a re-prompt.
    /// </summary>
    public bool AwaitingConfirmation { get; set; }
    /// <summary>
    /// At most one of Execution and EditSession is set, depending on which tools call handled the
    /// action. Failure results set neither.
    /// </summary>
    public CommandExecutionResult Execution { get; set; }
    public EditSessionResult EditSession { get; set; }
}

public sealed class AiCommandIntentDispatcher
{
    private readonly AiCommandTools _tools;
    private readonly AiCommandIntentValidator _validator;
    /// <summary>
    /// Holds a validated, normalized copy of an Undo or Delete intent until it is confirmed or
    /// cancelled. A later destructive Dispatch replaces it.
    /// </summary>
    private AiCommandIntent _pendingDestructiveIntent;

    public AiCommandIntentDispatcher(
        AiCommandTools tools,
        AiCommandIntentValidator validator = null)
    {
        _tools = tools ?? throw new ArgumentNullException(nameof(tools));
        // When no validator is passed, a default one is created, so Dispatch always validates.
        _validator = validator ?? new AiCommandIntentValidator();
    }

    public bool HasPendingConfirmation => _pendingDestructiveIntent != null;

    public AiCommandPipelineResult Dispatch(AiCommandIntent intent)
    {
        // The validator changes intent in place: it trims and lower-cases Action, normalizes
        // TargetName and replaces null Parameters. Everything below sees those values.
        var validation = _validator.Validate(intent, _tools);

        if (!validation.IsValid)
            return Failure(intent, validation.Error);

        if (AiCommandActions.IsDestructive(intent.Action))
        {
            // The copy is stored with the validated parameters, so a later confirm runs exactly
            // what was checked now. For example, a Delete of "Box 1" only answers "Ready to delete
            // "Box 1". Type 'confirm'..." and leaves the model unchanged.
            _pendingDestructiveIntent = Clone(intent);
            _pendingDestructiveIntent.Parameters = validation.NormalizedParameters;

            return new AiCommandPipelineResult
            {
                Intent = intent,
                Success = true,
                AwaitingConfirmation = true,
                Interpretation = Describe(intent),
                Message = "Ready to " + Describe(intent) + ". Type 'confirm' to proceed or 'cancel' to keep the model unchanged."
            };
        }

        return ExecuteValidated(intent, validation.NormalizedParameters);
    }

    public bool TryHandlePendingConfirmation(
        string text,
        out AiCommandPipelineResult result)
    {
        result = null;
        if (_pendingDestructiveIntent == null)
            return false;

        // Matching is exact after trimming and lower-casing. " Yes " confirms, but "yes, do it"
        // falls through to the re-prompt below.
        var normalized = (text ?? string.Empty).Trim().ToLowerInvariant();

        if (normalized is "confirm" or "yes" or "yes please" or "proceed")
        {
            var intent = _pendingDestructiveIntent;
            // The pending intent is cleared before executing, so it runs at most once even if
            // execution fails or throws.
            _pendingDestructiveIntent = null;
            result = ExecuteValidated(intent, intent.Parameters);
            return true;
        }

        if (normalized is "cancel" or "no" or "never mind" or "nevermind")
        {
            _pendingDestructiveIntent = null;
            result = new AiCommandPipelineResult
            {
                Success = true,
                Interpretation = "cancel pending destructive action",
                Message = "Cancelled the pending destructive action."
            };
            return true;
        }

        // Any other text is still treated as handled (true is returned): the pending intent stays,
        // Success is false and the user is prompted again.
        result = new AiCommandPipelineResult
        {
            Intent = _pendingDestructiveIntent,
            Success = false,
            AwaitingConfirmation = true,
            Interpretation = Describe(_pendingDestructiveIntent),
            Message = "A destructive action is pending: " +
                      Describe(_pendingDestructiveIntent) +
                      ". Type 'confirm' or 'cancel'."
        };
        return true;
    }

    private AiCommandPipelineResult ExecuteValidated(
        AiCommandIntent intent,
        IDictionary<string, object> normalizedParameters)
    {
        var interpretation = Describe(intent);

        switch (intent.Action)
        {
            case AiCommandActions.Unsupported:
                return new AiCommandPipelineResult
                {
                    Intent = intent,
                    Success = false,
                    Interpretation = "unsupported request",
                    Message = string.IsNullOrWhiteSpace(intent.Message)
                        ? "That request is outside the available CAD command surface."
                        : intent.Message
                };

            case AiCommandActions.Help:
                return new AiCommandPipelineResult
                {
                    Intent = intent,
                    Success = true,
                    Interpretation = "show command help",
                    Message = NaturalLanguageCommandParser.HelpText
                };

            case AiCommandActions.RunCommand:
                // A case-insensitive copy is built so the result name can be added under "__Name"
                // without touching the validated dictionary. The validator refuses AI keys
                // starting with "__", so this line is the only source of that entry.
                var runParameters = new Dictionary<string, object>(
                    normalizedParameters ?? new Dictionary<string, object>(),
                    StringComparer.OrdinalIgnoreCase);

                if (!string.IsNullOrWhiteSpace(intent.NewName))
                    runParameters["__Name"] = intent.NewName.Trim();

                return FromExecution(
                    intent,
                    interpretation,
                    _tools.RunCommand(intent.CommandId, runParameters, null));

            case AiCommandActions.BeginEdit:
                // Trim cannot hit null here, because the validator required a non-blank TargetName
                // for BeginEdit, Delete and Rename.
                return FromEdit(
                    intent,
                    interpretation,
                    _tools.BeginEdit(intent.TargetName.Trim()));

            case AiCommandActions.UpdateEdit:
                return FromExecution(
                    intent,
                    interpretation,
                    _tools.UpdateEditingCommand(normalizedParameters));

            case AiCommandActions.AcceptEdit:
                return FromEdit(
                    intent,
                    interpretation,
                    _tools.AcceptEdit());

            case AiCommandActions.CancelEdit:
                return FromEdit(
                    intent,
                    interpretation,
                    _tools.CancelEdit());

            case AiCommandActions.Undo:
                // Undo and Delete reach ExecuteValidated only through
                // TryHandlePendingConfirmation, since Dispatch parks them.
                return FromExecution(intent, interpretation, _tools.Undo());

            case AiCommandActions.Delete:
                return FromExecution(
                    intent,
                    interpretation,
                    _tools.DeleteObject(intent.TargetName.Trim()));

            case AiCommandActions.Rename:
                return FromExecution(
                    intent,
                    interpretation,
                    _tools.RenameObject(intent.TargetName.Trim(), intent.NewName.Trim()));

            default:
                return Failure(intent, "Unsupported AI action '" + intent.Action + "'.");
        }
    }

    private static AiCommandPipelineResult FromExecution(
        AiCommandIntent intent,
        string interpretation,
        CommandExecutionResult execution)
    {
        // A null result from the tools counts as failure. Otherwise the message is the summary
        // prefixed "✓ " on success, or the error prefixed "✗ ".
        var success = execution != null && execution.Success;
        return new AiCommandPipelineResult
        {
            Intent = intent,
            Interpretation = interpretation,
            Execution = execution,
            Success = success,
            Message = execution == null
                ? "No execution result was returned."
                : success ? "✓ " + execution.Summary : "✗ " + execution.Message
        };
    }

    private static AiCommandPipelineResult FromEdit(
        AiCommandIntent intent,
        string interpretation,
        EditSessionResult edit)
    {
        var success = edit != null && edit.Success;
        return new AiCommandPipelineResult
        {
            Intent = intent,
            Interpretation = interpretation,
            EditSession = edit,
            Success = success,
            Message = edit == null
                ? "No edit-session result was returned."
                : success ? "✓ " + edit.Summary : "✗ " + edit.Message
        };
    }

    private static AiCommandPipelineResult Failure(
        AiCommandIntent intent,
        string message) =>
        new() { Intent = intent, Success = false, Message = message };

    /// <summary>
    /// Builds the short phrase used in prompts and in Interpretation. Names are quoted as given, so
    /// a Rename of A to B gives: rename "A" to "B".
    /// </summary>
    private static string Describe(AiCommandIntent intent)
    {
        if (intent == null)
            return "unknown action";

        return intent.Action switch
        {
            AiCommandActions.RunCommand => "run " + intent.CommandId,
            AiCommandActions.BeginEdit => "edit \"" + intent.TargetName + "\"",
            AiCommandActions.UpdateEdit => "update the active edit",
            AiCommandActions.AcceptEdit => "accept the active edit",
            AiCommandActions.CancelEdit => "cancel the active edit",
            AiCommandActions.Undo => "undo the most recent command",
            AiCommandActions.Delete => "delete \"" + intent.TargetName + "\"",
            AiCommandActions.Rename => "rename \"" + intent.TargetName + "\" to \"" + intent.NewName + "\"",
            AiCommandActions.Help => "show command help",
            _ => "unsupported request"
        };
    }

    /// <summary>
    /// Copies the fields into a new intent with its own case-insensitive parameter dictionary, so
    /// later changes to the caller's intent object don't alter the queued one.
    /// </summary>
    private static AiCommandIntent Clone(AiCommandIntent source) => new()
    {
        Action = source.Action,
        CommandId = source.CommandId,
        Parameters = new Dictionary<string, object>(
            source.Parameters ?? new Dictionary<string, object>(),
            StringComparer.OrdinalIgnoreCase),
        TargetName = source.TargetName,
        NewName = source.NewName,
        Message = source.Message
    };
}
