/*
 * Exposes one object through which an assistant discovers, runs, edits, deletes and undoes
 * commands, and manages stored recipes. The constructor initializes the command catalog and builds
 * a CommandExecutor on it. It then seeds the recipe store from a SampleRecipes folder if one is
 * found, and finally builds a RecipeRunner over that same executor and store. RunText turns prose
 * into a parsed action and picks an executor call from it, while the JSON entry points first
 * convert their text into case-insensitive dictionaries. The edit-session state that RunText and
 * GetDocumentSnapshot consult is held by the Executor, not by this class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Teltazo.AIBridge.Recipes;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AIBridge
{
    /// <summary>
    /// Entry point for an AI backend / assistant. Exposes command discovery,
    /// execution, editing, and recipe ops.
    /// </summary>
    public sealed class AiCommandTools
    {
        /// <summary>
        /// Shared instance built on first access by DefaultLazy, with a fresh catalog and recipe
        /// store; every later access returns that same object.
        /// </summary>
        public static AiCommandTools Default
        {
            get { return DefaultLazy.Value; }
        }

        public AiCommandTools(CommandCatalog catalog = null, RecipeStore recipeStore = null)
        {
            Catalog = catalog ?? new CommandCatalog();
            // The catalog is initialized before the executor is built on it, whether it was passed
            // in or created here.
            Catalog.EnsureInitialized();
            Executor = new CommandExecutor(Catalog);
            Recipes = recipeStore ?? new RecipeStore(null);
            try
            {
                // First-run seeding. Look for bundled SampleRecipes; if found,
                // seed the recipe store from them.
                string sampleDir = FindSampleRecipesDirectory();
                // Seeding runs only when a folder was located; any exception from the lookup or
                // from seeding is swallowed, so construction never fails because of it.
                if (sampleDir != null) Recipes.EnsureSeededFrom(sampleDir);
            }
            catch { /* seeding is best-effort */ }
            // Built last, after seeding, and given the same Executor and store, so recipe steps go
            // through the executor used for direct commands.
            RecipeRunner = new RecipeRunner(Executor, Recipes);
        }
        public NaturalLanguageCommandParser Parser { get; } = new NaturalLanguageCommandParser();

        /// <summary>Free-text command interface. Parses prose and dispatches.</summary>
        public TextCommandResult RunText(string text)
        {
            var p = Parser.Parse(text);
            // An unrecognized input executes nothing and reports the parser's Error as the
            // message.
            if (!p.Recognized)
                return new TextCommandResult { Recognized = false, Message = p.Error };

            if (p.IsHelp)
                return new TextCommandResult { Recognized = true, IsHelp = true, Message = p.Echo };

            // Undo pseudo-action: undo the most recent command.
            if (string.Equals(p.Action, "undo", StringComparison.OrdinalIgnoreCase))
            {
                var del = Executor.UndoLast();
                return ToTextResult(p.Echo, del);
            }

            // delete / rename use name lookup, no command to construct
            if (string.Equals(p.Action, "delete", StringComparison.OrdinalIgnoreCase))
            {
                var del = Executor.DeleteByName(p.TargetName);
                return ToTextResult(p.Echo, del);
            }
            if (string.Equals(p.Action, "rename", StringComparison.OrdinalIgnoreCase))
            {
                var ren = Executor.RenameByName(p.TargetName, p.NewName);
                return ToTextResult(p.Echo, ren);
            }

            if (string.Equals(p.Action, "edit", StringComparison.OrdinalIgnoreCase))
            {
                // Edit-session actions are converted with ToEditTextResult because the executor
                // returns an EditSessionResult, not a CommandExecutionResult.
                var started = Executor.BeginEdit(p.TargetName);
                return ToEditTextResult(p.Echo, started);
            }

            // Three spellings all accept the current edit.
            if (string.Equals(p.Action, "accept", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Action, "done", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Action, "end_edit", StringComparison.OrdinalIgnoreCase))
            {
                var ended = Executor.AcceptEdit();
                return ToEditTextResult(p.Echo, ended);
            }

            if (string.Equals(p.Action, "cancel", StringComparison.OrdinalIgnoreCase))
            {
                var canceled = Executor.CancelEdit();
                return ToEditTextResult(p.Echo, canceled);
            }

            if (string.Equals(p.Action, "describe_edit", StringComparison.OrdinalIgnoreCase))
            {
                var cur = Executor.GetEditingCommand();
                return ToEditTextResult(p.Echo, cur);
            }

            // An explicit "update" action always goes to the executor, even when no session is
            // active; what happens then is left to UpdateEditingCommand.
            if (string.Equals(p.Action, "update", StringComparison.OrdinalIgnoreCase))
            {
                var upd = Executor.UpdateEditingCommand(p.Parameters);
                return ToTextResult(p.Echo, upd);
            }

            // While editing, bare updates (no new command type, just parameters)
            // go through UpdateEditingCommand.
            if (Executor.IsEditing
                && p.Parameters != null
                && p.Parameters.Count > 0
                && string.IsNullOrWhiteSpace(p.CommandId))
            {
                // This check comes before the command-id check, so parameter-only text typed
                // during an edit changes the edited command instead of running a command with no
                // id.
                var upd = Executor.UpdateEditingCommand(p.Parameters);
                return ToTextResult(p.Echo, upd);
            }

            if (Executor.IsEditing && !string.IsNullOrWhiteSpace(p.CommandId))
            {
                // Explicit new command while editing. Run the new command and
                // note in the echo that the edit session is still active.
                var result = RunCommand(p.CommandId, p.Parameters);
                // EditingCommandName is read after the new command runs, so the echo names the
                // session as it stands then.
                return ToTextResult(
                    p.Echo + " (created new command; still editing " + Executor.EditingCommandName + ")",
                    result);
            }

            // Reached when no edit is active, or when editing with neither parameters nor a
            // command id.
            return ToTextResult(p.Echo, RunCommand(p.CommandId, p.Parameters));
        }

        /// <summary>
        /// Builds the user message from the result, which must be non-null; e.g. success with
        /// Summary "Box created" and warnings ["a","b"] gives "✓ Box created — a b", while a
        /// failure shows "✗ " plus Message.
        /// </summary>
        private static TextCommandResult ToTextResult(string interpretation, CommandExecutionResult exec)
        {
            return new TextCommandResult
            {
                Recognized     = true,
                Interpretation = interpretation,
                Execution      = exec,
                Message        = (exec.Success ? ("✓ " + exec.Summary) : ("✗ " + exec.Message))
                                 + (exec.Warnings is { Count: > 0 } warnings ? " — " + string.Join(" ", warnings) : string.Empty)
            };
        }

        /// <summary>
        /// When the session result has no CommandId, the synthesized execution reports "edit" while
        /// a session is still open and "accept" otherwise; missing warnings become an empty list.
        /// </summary>
        private static TextCommandResult ToEditTextResult(string interpretation, EditSessionResult edit)
        {
            return new TextCommandResult
            {
                Recognized = true,
                Interpretation = interpretation,
                Execution = edit == null ? null : new CommandExecutionResult
                {
                    Success = edit.Success,
                    CommandId = edit.CommandId ?? (edit.IsEditing ? "edit" : "accept"),
                    CommandInstanceId = edit.CommandInstanceId,
                    ResultName = edit.CommandName,
                    Message = edit.Message,
                    Summary = edit.Summary,
                    Warnings = edit.Warnings ?? new List<string>()
                },
                Message = edit.Success ? ("✓ " + edit.Summary) : ("✗ " + edit.Message)
            };
        }

        public CommandExecutionResult Undo()
        {
            return Executor.UndoLast();
        }

        /// <summary>
        /// Delete, rename and undo are direct pass-throughs to the executor, the same calls RunText
        /// makes for those actions.
        /// </summary>
        public CommandExecutionResult DeleteObject(string name)
        {
            return Executor.DeleteByName(name);
        }

        public CommandExecutionResult RenameObject(string currentName, string newName)
        {
            return Executor.RenameByName(currentName, newName);
        }

        /// <summary>
        /// The four components are set once in the constructor and never replaced.
        /// </summary>
        public CommandCatalog Catalog { get; }
        public CommandExecutor Executor { get; }
        public RecipeStore Recipes { get; }
        public RecipeRunner RecipeRunner { get; }

        // ---- discovery / execution ------------------------------------

        public IReadOnlyList<CommandDescriptor> ListCommands(string category = null)
        {
            // ToList copies the catalog's sequence into a new list, so the caller gets a fixed
            // list.
            return Catalog.List(category).ToList();
        }

        public CommandDescriptor DescribeCommand(string commandId)
        {
            return Catalog.GetDescriptor(commandId);
        }

        public CommandExecutionResult RunCommand(
            string commandId,
            IDictionary<string, object> parameters = null,
            RunCommandOptions options = null)
        {
            return Executor.Run(commandId, parameters, options);
        }

        public CommandExecutionResult RunCommandJson(
            string commandId,
            string parametersJson,
            RunCommandOptions options = null)
        {
            // Blank JSON gives an empty parameter set; a JSON value that is not an object raises
            // ArgumentException, and malformed text fails inside JsonDocument.Parse.
            var parms = ParseObjectDictionary(parametersJson);
            return RunCommand(commandId, parms, options);
        }

        /// <summary>
        /// recentLimit of zero or less disables trimming; any failure inside leaves the snapshot
        /// partly filled rather than throwing.
        /// </summary>
        public DocumentSnapshot GetDocumentSnapshot(int recentLimit = 20)
        {
            var snapshot = new DocumentSnapshot();
            try
            {
                // Editing fields are filled before the active-part check, so they are reported
                // even when no part is open.
                snapshot.EditingCommandId = Executor.EditingCommandId;
                snapshot.EditingCommandName = Executor.EditingCommandName;

                // A null OpenContext is treated the same as having no active part.
                PartHistoryContainer part = Global.OpenContext?.ActivePart;
                if (part == null)
                {
                    snapshot.HasActivePart = false;
                    return snapshot;
                }

                snapshot.HasActivePart = true;
                snapshot.ActivePartId = part.UniqueGUID;
                snapshot.ActivePartName = part.Name;

                var children = part.Children;
                if (children != null)
                {
                    var recent = new List<HistoryCommandInfo>();
                    for (int i = 0; i < children.Size; i++)
                    {
                        // Children that are not top-level commands are skipped and do not count
                        // toward the limit.
                        if (!(children[i] is AbstractTopLevelCommand cmd)) continue;

                        var info = new HistoryCommandInfo
                        {
                            Id = cmd.UniqueGUID,
                            Name = string.IsNullOrWhiteSpace(cmd.Name) ? SafeTypeName(cmd) : cmd.Name,
                            TypeName = cmd.GetType().Name,
                            DisplayName = SafeTypeName(cmd),
                            IsEditing = Executor.EditingCommandId.HasValue && cmd.UniqueGUID == Executor.EditingCommandId.Value
                        };

                        // The registration is looked up by short type name first, then by full
                        // name; if neither matches, CommandId stays unset.
                        if (Catalog.TryGetRegistration(cmd.GetType().Name, out RegisteredCommand reg) ||
                            (!string.IsNullOrWhiteSpace(cmd.GetType().FullName) &&
                             Catalog.TryGetRegistration(cmd.GetType().FullName, out reg)))
                        {
                            info.CommandId = reg.Descriptor.Id;
                        }

                        recent.Add(info);
                    }

                    // Keeps only the newest entries; e.g. 25 commands with a limit of 20 skips 5
                    // and keeps entries 5 through 24.
                    if (recentLimit > 0 && recent.Count > recentLimit)
                        recent = recent.Skip(Math.Max(0, recent.Count - recentLimit)).ToList();

                    // RecentCommands is assigned only when the part has a children collection.
                    snapshot.RecentCommands = recent;
                }
            }
            catch
            {
                // Snapshot is best-effort; do not fail command execution because introspection failed.
            }

            // Also returned after a swallowed exception, carrying whatever fields were set before
            // it.
            return snapshot;
        }

        public EditSessionResult BeginEdit(string nameOrId)
        {
            return Executor.BeginEdit(nameOrId);
        }

        public EditSessionResult AcceptEdit()
        {
            return Executor.AcceptEdit();
        }

        public EditSessionResult CancelEdit()
        {
            return Executor.CancelEdit();
        }

        public EditSessionResult EndEdit()
        {
            return Executor.EndEdit();
        }

        public EditSessionResult GetEditingCommand()
        {
            return Executor.GetEditingCommand();
        }

        public CommandExecutionResult UpdateEditingCommand(IDictionary<string, object> parameters)
        {
            return Executor.UpdateEditingCommand(parameters);
        }

        public CommandExecutionResult UpdateEditingCommandJson(string parametersJson)
        {
            // JSON parsing here is left to the executor instead of going through
            // ParseObjectDictionary.
            return Executor.UpdateEditingCommandJson(parametersJson);
        }

        // ---- recipes ---------------------------------------------------

        public IReadOnlyList<RecipeDefinition> ListRecipes()
        {
            return Recipes.List();
        }

        public RecipeDefinition DescribeRecipe(string name)
        {
            return Recipes.Get(name);
        }

        public RecipeExecutionResult RunRecipe(
            string name,
            IDictionary<string, object> inputs = null)
        {
            return RecipeRunner.Run(name, inputs);
        }

        public RecipeExecutionResult RunRecipeJson(string name, string inputsJson)
        {
            var inputs = ParseObjectDictionary(inputsJson);
            return RunRecipe(name, inputs);
        }

        /// <summary>
        /// Persists through the same store that ListRecipes, DescribeRecipe and the RecipeRunner
        /// read from.
        /// </summary>
        public void SaveRecipe(RecipeDefinition recipe) => Recipes.Save(recipe);

        // ---- smoke tests -------------------------------------------------

        /// <summary>
        /// Exercise a small set of simple primitive commands. Handy after a
        /// fresh build to confirm new mechanics actually instantiate.
        /// </summary>
        public RecipeExecutionResult SmokeTestPrimitives()
        {
            // Collects each step's result so the caller can inspect both commands even when the
            // overall result fails.
            var steps = new List<CommandExecutionResult>();

            var sphere = RunCommand("brep.create_sphere", new Dictionary<string, object>
            {
                { "SphereRadius", 40d },
                { "OriginX", 0d }, { "OriginY", 0d }, { "OriginZ", 0d },
                { "RelativePosition", "CenterOfMiddle" }
            });
            steps.Add(sphere);

            // If the sphere fails, the box is not attempted and the sphere's message becomes the
            // result.
            if (!sphere.Success)
            {
                return new RecipeExecutionResult
                {
                    Success = false,
                    RecipeName = "smoke_primitives",
                    Message = sphere.Message,
                    Summary = sphere.Summary,
                    Steps = steps
                };
            }

            var box = RunCommand("brep.create_box", new Dictionary<string, object>
            {
                { "XLength", 100d }, { "YWidth", 60d }, { "ZHeight", 20d },
                { "OriginX", 120d }, { "OriginY", 0d }, { "OriginZ", 0d }
            });
            steps.Add(box);

            // Overall success rests on the box alone, since reaching this point already required
            // the sphere to succeed.
            return new RecipeExecutionResult
            {
                Success = box.Success,
                RecipeName = "smoke_primitives",
                Message = box.Success ? "ok" : box.Message,
                Summary = box.Success ? "Smoke test created sphere and box." : box.Summary,
                Steps = steps
            };
        }

        // ---- helpers -----------------------------------------------------

        private static Dictionary<string, object> ParseObjectDictionary(string json)
        {
            // Keys match regardless of case; two top-level keys differing only in case do not
            // clash, and the later one overwrites the earlier.
            var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(json))
                return dict;

            // The JsonDocument is disposed on leaving the block, which is safe because every value
            // has already been copied out by UnwrapJson.
            using (var doc = JsonDocument.Parse(json))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("Expected a JSON object for parameters/inputs.");

                foreach (var prop in doc.RootElement.EnumerateObject())
                    dict[prop.Name] = UnwrapJson(prop.Value);

                return dict;
            }
        }

        /// <summary>
        /// Recursively converts a JSON element into plain values: strings, long or double, bool,
        /// null, lists and dictionaries.
        /// </summary>
        private static object UnwrapJson(JsonElement je)
        {
            switch (je.ValueKind)
            {
                case JsonValueKind.String:
                    return je.GetString();
                case JsonValueKind.Number:
                    // A number that fits Int64 becomes a long, otherwise a double; e.g. 3 gives
                    // 3L, while 2.5 or 1e20 give doubles.
                    return je.TryGetInt64(out long l) ? l : je.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                    return null;
                case JsonValueKind.Array:
                    return je.EnumerateArray().Select(UnwrapJson).ToList();
                case JsonValueKind.Object:
                    // Nested objects also use case-insensitive keys, but ToDictionary throws if
                    // two keys differ only in case.
                    return je.EnumerateObject().ToDictionary(
                        prop => prop.Name,
                        prop => UnwrapJson(prop.Value),
                        StringComparer.OrdinalIgnoreCase);
                default:
                    // Covers any remaining kind, such as Undefined, by returning its text form.
                    return je.ToString();
            }
        }

        /// <summary>
        /// Prefers the command's own type name and falls back to the CLR class name when that call
        /// throws or returns blank.
        /// </summary>
        private static string SafeTypeName(AbstractTopLevelCommand cmd)
        {
            try
            {
                var t = cmd.GetTypeName();
                if (!string.IsNullOrWhiteSpace(t)) return t;
            }
            catch { }
            return cmd.GetType().Name;
        }

        // First-run seed path lookup. Search the executing assembly's folder
        // first, then fall back to the application base directory.
        private static string FindSampleRecipesDirectory()
        {
            try
            {
                // Location can be empty for some assembly loads, in which case this first search
                // is skipped.
                string asmPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrWhiteSpace(asmPath))
                {
                    // A null parent directory becomes an empty string, so Combine yields the
                    // relative path "SampleRecipes".
                    string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(asmPath) ?? "", "SampleRecipes");
                    if (System.IO.Directory.Exists(dir)) return dir;
                }
            }
            catch { }

            // Tried whenever the first search finds nothing or throws.
            try
            {
                string baseDir = System.AppContext.BaseDirectory;
                string dir = System.IO.Path.Combine(baseDir, "SampleRecipes");
                if (System.IO.Directory.Exists(dir)) return dir;
            }
            catch { }

            // Null tells the constructor to skip seeding.
            return null;
        }

        /// <summary>
        /// Created with Lazy's default thread-safe mode, so concurrent first reads of Default build
        /// only one instance.
        /// </summary>
        private static readonly Lazy<AiCommandTools> DefaultLazy =
            new Lazy<AiCommandTools>(() => new AiCommandTools());
    }
}
