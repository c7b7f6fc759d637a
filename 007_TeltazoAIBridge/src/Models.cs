/*
 * Plain data classes carry the bridge's outcomes: command execution, edit sessions, text command
 * interpretation, recipe runs, plus a snapshot of document state and options for running a
 * command. They hold no behavior beyond the static Fail helpers. Those helpers set Success to
 * false and copy one message into both Message and Summary. TextCommandResult can wrap one
 * CommandExecutionResult, and RecipeExecutionResult gathers several in Steps.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Teltazo.AIBridge
{
    public sealed class CommandExecutionResult
    {
        public bool Success { get; set; }

        public string CommandId { get; set; }

        public string Message { get; set; }

        public string Summary { get; set; }

        public Guid? CommandInstanceId { get; set; }

        public Guid? ResultObjectId { get; set; }

        public string ResultName { get; set; }

        public string ResultAlias { get; set; }

        /// <summary>
        /// Warnings starts as an empty list, so callers can append without a null check; Fail
        /// leaves it empty.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Only CommandId, Message and Summary are filled; the ids, ResultName and ResultAlias stay
        /// null.
        /// </summary>
        public static CommandExecutionResult Fail(string commandId, string message)
        {
            return new CommandExecutionResult
            {
                Success = false,
                CommandId = commandId,
                Message = message,
                Summary = message
            };
        }
    }

    /// <summary>
    /// Holds the active part's presence, id and name, the name and id of any command under edit,
    /// and a list of HistoryCommandInfo entries that starts empty.
    /// </summary>
    public sealed class DocumentSnapshot
    {
        public bool HasActivePart { get; set; }

        public Guid? ActivePartId { get; set; }

        public string ActivePartName { get; set; }

        public string EditingCommandName { get; set; }

        public Guid? EditingCommandId { get; set; }

        public List<HistoryCommandInfo> RecentCommands { get; set; } = new List<HistoryCommandInfo>();
    }

    public sealed class CommandParameterValue
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public string Kind { get; set; }

        /// <summary>
        /// Value is typed as object and EnumValues has no initializer, so either may be null when
        /// read.
        /// </summary>
        public object Value { get; set; }

        public bool ReadOnly { get; set; }

        public bool UiOnly { get; set; }

        public string[] EnumValues { get; set; }
    }

    public sealed class EditSessionResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public string Summary { get; set; }

        public bool IsEditing { get; set; }

        public Guid? CommandInstanceId { get; set; }

        public string CommandName { get; set; }

        public string CommandId { get; set; }

        public string ClrTypeName { get; set; }

        public List<CommandParameterValue> Parameters { get; set; } = new List<CommandParameterValue>();

        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Unlike CommandExecutionResult.Fail this takes no id, so CommandId and CommandInstanceId
        /// stay null, IsEditing stays false and Parameters stays empty.
        /// </summary>
        public static EditSessionResult Fail(string message)
        {
            return new EditSessionResult
            {
                Success = false,
                Message = message,
                Summary = message
            };
        }
    }

    public sealed class RunCommandOptions
    {
        public bool OpenInUi { get; set; }

        public string ResultAlias { get; set; }
    }

    public sealed class TextCommandResult
    {
        public bool Recognized { get; set; }

        public bool IsHelp { get; set; }

        public string Interpretation { get; set; }

        /// <summary>
        /// Execution stays null unless set, so readers must check it even when Recognized is true.
        /// </summary>
        public CommandExecutionResult Execution { get; set; }

        public string Message { get; set; }
    }

    public sealed class RecipeExecutionResult
    {
        public bool Success { get; set; }

        public string RecipeName { get; set; }

        public string Message { get; set; }

        public string Summary { get; set; }

        /// <summary>
        /// Steps starts empty and Fail adds nothing to it.
        /// </summary>
        public List<CommandExecutionResult> Steps { get; set; } = new List<CommandExecutionResult>();

        public static RecipeExecutionResult Fail(string recipeName, string message)
        {
            return new RecipeExecutionResult
            {
                Success = false,
                RecipeName = recipeName,
                Message = message,
                Summary = message
            };
        }
    }
}
