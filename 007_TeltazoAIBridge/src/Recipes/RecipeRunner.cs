/*
 * Runs a recipe as a straight sequence of commands through an ICommandRunner, looking it up in a
 * RecipeStore when given only a name. First it merges declared input defaults with caller inputs
 * into one case-insensitive map and checks that every declared input has a value. Then, for each
 * step in turn, it expands the step's parameter bindings against that map and against the results
 * of earlier steps saved under their aliases, runs the command, and stops at the first missing
 * command id, binding error or failed command. The alias map lives only for one run, and JSON
 * elements in inputs and bindings are turned into plain values before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Teltazo.AIBridge;

namespace Teltazo.AIBridge.Recipes
{
    /// <summary>
    /// Runs sequential recipe steps (no control flow), with bindings
    /// <c>input:&lt;name&gt;</c> and <c>ref:&lt;alias&gt;.result|resultObjectId|commandInstanceId</c>.
    /// </summary>
    public sealed class RecipeRunner
    {
        private readonly ICommandRunner _executor;
        private readonly RecipeStore _store;

        /// <summary>
        /// Both dependencies are required; a null for either throws ArgumentNullException here
        /// rather than failing later during a run.
        /// </summary>
        public RecipeRunner(ICommandRunner executor, RecipeStore store)
        {
            _executor = executor ?? throw new ArgumentNullException("executor");
            _store = store ?? throw new ArgumentNullException("store");
        }

        /// <summary>
        /// A missing recipe is reported as a failed result that names the store directory, not as
        /// an exception.
        /// </summary>
        public RecipeExecutionResult Run(string recipeName, IDictionary<string, object> inputs = null)
        {
            RecipeDefinition recipe = _store.Get(recipeName);
            if (recipe == null)
            {
                return RecipeExecutionResult.Fail(recipeName, "Recipe '" + recipeName + "' not found in '" + _store.DirectoryPath + "'.");
            }
            return Run(recipe, inputs);
        }

        /// <summary>
        /// Input and binding problems come back as failed results rather than exceptions, but an
        /// exception thrown by the executor itself is not caught here and reaches the caller.
        /// </summary>
        public RecipeExecutionResult Run(RecipeDefinition recipe, IDictionary<string, object> inputs = null)
        {
            if (recipe == null)
            {
                return RecipeExecutionResult.Fail(null, "Recipe is null.");
            }

            Dictionary<string, object> inputMap;
            try
            {
                // BuildInputMap throws on a missing required input; that becomes a failed result
                // with no steps recorded.
                inputMap = BuildInputMap(recipe, inputs);
            }
            catch (Exception ex)
            {
                return RecipeExecutionResult.Fail(recipe.Name, ex.Message);
            }

            // Success starts true and is set to false at the first failure; Steps gets one entry
            // for every step attempted, including the one that failed.
            RecipeExecutionResult result = new RecipeExecutionResult
            {
                RecipeName = recipe.Name,
                Success = true,
                Steps = new List<CommandExecutionResult>()
            };

            // Aliases match regardless of case, so "ref:Box.result" finds a step aliased "box"; a
            // later step that reuses an alias replaces the earlier entry.
            Dictionary<string, CommandExecutionResult> aliases = new Dictionary<string, CommandExecutionResult>(StringComparer.OrdinalIgnoreCase);

            // A recipe with null Steps runs nothing and succeeds with the summary "(0 steps)".
            foreach (RecipeStep step in recipe.Steps ?? System.Linq.Enumerable.Empty<RecipeStep>())
            {
                // A null step or blank command id ends the run at that point, adds a failure entry
                // with no command id, and later steps never run.
                if (step == null || string.IsNullOrWhiteSpace(step.CommandId))
                {
                    CommandExecutionResult stepFail = CommandExecutionResult.Fail(null, "Recipe step is missing commandId.");
                    result.Steps.Add(stepFail);
                    result.Success = false;
                    result.Message = stepFail.Message;
                    result.Summary = "Recipe '" + recipe.Name + "' failed: " + stepFail.Message;
                    return result;
                }

                Dictionary<string, object> resolved;
                try
                {
                    // Bindings are resolved just before the step runs, so they can only see
                    // aliases from steps that have already finished.
                    resolved = ExpandBindings(step.ParamBindings, inputMap, aliases);
                }
                catch (Exception ex)
                {
                    CommandExecutionResult bindFail = CommandExecutionResult.Fail(step.CommandId, "Binding error: " + ex.Message);
                    result.Steps.Add(bindFail);
                    result.Success = false;
                    result.Message = bindFail.Message;
                    result.Summary = "Recipe '" + recipe.Name + "' failed on " + step.CommandId + ": " + bindFail.Message;
                    return result;
                }

                // The alias is passed to the executor as well as being kept locally for later ref:
                // bindings.
                CommandExecutionResult exec = _executor.Run(
                    step.CommandId,
                    resolved,
                    new RunCommandOptions { ResultAlias = step.ResultAlias });

                result.Steps.Add(exec);

                // The alias is registered only after the command has run, so a step cannot refer
                // to its own result.
                if (!string.IsNullOrWhiteSpace(step.ResultAlias))
                {
                    aliases[step.ResultAlias] = exec;
                }

                // The first failed command stops the recipe; its message becomes the recipe's
                // message and the summary names the failing command.
                if (!exec.Success)
                {
                    result.Success = false;
                    result.Message = exec.Message;
                    result.Summary = "Recipe '" + recipe.Name + "' failed on " + step.CommandId + ": " + exec.Message;
                    return result;
                }
            }

            result.Message = "ok";
            result.Summary = "Ran recipe '" + recipe.Name + "' (" + result.Steps.Count + " steps).";
            return result;
        }

        /// <summary>
        /// Builds inputs in order of precedence: declared defaults first, then caller values, which
        /// override them, then a check that each declared input is present. Example: input "size"
        /// with default 10 and a caller value " Size " = 20 gives the single entry "size" = 20,
        /// because caller keys are trimmed and the map ignores case. Caller keys that no input
        /// declares are kept as well.
        /// </summary>
        private static Dictionary<string, object> BuildInputMap(RecipeDefinition recipe, IDictionary<string, object> inputs)
        {
            Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (RecipeInput def in recipe.Inputs ?? System.Linq.Enumerable.Empty<RecipeInput>())
            {
                if (def == null || string.IsNullOrWhiteSpace(def.Name))
                {
                    continue;
                }
                // An input with a null Default gets no entry here, so it counts as required and
                // fails the check below unless the caller supplies it.
                if (def.Default != null)
                {
                    map[def.Name] = Unwrap(def.Default);
                }
            }

            if (inputs != null)
            {
                foreach (KeyValuePair<string, object> kv in inputs)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key))
                    {
                        continue;
                    }
                    // Blank keys are skipped; other caller values are unwrapped from JSON in the
                    // same way as defaults.
                    map[kv.Key.Trim()] = Unwrap(kv.Value);
                }
            }

            // This check runs after the merge so that caller values can satisfy inputs that have
            // no default.
            foreach (RecipeInput def in recipe.Inputs ?? System.Linq.Enumerable.Empty<RecipeInput>())
            {
                if (def == null || string.IsNullOrWhiteSpace(def.Name))
                {
                    continue;
                }
                if (!map.ContainsKey(def.Name))
                {
                    throw new ArgumentException("Missing recipe input '" + def.Name + "'.");
                }
            }

            return map;
        }

        /// <summary>
        /// A null binding map yields an empty parameter dictionary, never null. Keys are copied as
        /// they are into a case-insensitive dictionary, so two binding keys that differ only by
        /// case collapse into one, and the later one wins.
        /// </summary>
        private static Dictionary<string, object> ExpandBindings(
            Dictionary<string, object> bindings,
            IDictionary<string, object> inputs,
            IDictionary<string, CommandExecutionResult> aliases)
        {
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (bindings == null)
            {
                return result;
            }

            foreach (KeyValuePair<string, object> kv in bindings)
            {
                result[kv.Key] = ExpandValue(kv.Value, inputs, aliases);
            }

            return result;
        }

        /// <summary>
        /// Non-string values pass through after unwrapping. Strings are trimmed, and the "input:"
        /// and "ref:" prefixes are matched regardless of case.
        /// </summary>
        private static object ExpandValue(object value, IDictionary<string, object> inputs, IDictionary<string, CommandExecutionResult> aliases)
        {
            value = Unwrap(value);
            string s = value as string;
            if (s == null)
            {
                return value;
            }

            string trimmed = s.Trim();

            // Example: "input: width " looks up "width" in the merged input map and returns its
            // value unchanged; an unknown name throws, which Run reports as a binding error.
            if (trimmed.StartsWith("input:", StringComparison.OrdinalIgnoreCase))
            {
                string name = trimmed.Substring("input:".Length).Trim();
                object inputValue;
                if (!inputs.TryGetValue(name, out inputValue))
                {
                    throw new ArgumentException("Unknown recipe input reference '" + name + "'.");
                }
                return inputValue;
            }

            // The body is split at the first '.' into at most two parts, so
            // "ref:box.commandInstanceId" gives ["box", "commandInstanceId"]. A bare "ref:" leaves
            // no parts and throws.
            if (trimmed.StartsWith("ref:", StringComparison.OrdinalIgnoreCase))
            {
                string body = trimmed.Substring("ref:".Length).Trim();
                string[] parts = body.Split(new[] { '.' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    throw new ArgumentException("Invalid ref binding '" + trimmed + "'.");
                }

                CommandExecutionResult prior;
                if (!aliases.TryGetValue(parts[0], out prior))
                {
                    throw new ArgumentException("Unknown step alias '" + parts[0] + "'.");
                }

                // A bare alias, ".result" and ".resultObjectId" all give the prior step's
                // ResultObjectId formatted with "D"; if the step produced none, the parameter is
                // bound to null instead of raising an error.
                if (parts.Length == 1 || string.Equals(parts[1], "result", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(parts[1], "resultObjectId", StringComparison.OrdinalIgnoreCase))
                {
                    return prior.ResultObjectId.HasValue ? (object)prior.ResultObjectId.Value.ToString("D") : null;
                }

                // "command" is accepted as a shorter form of "commandInstanceId".
                if (string.Equals(parts[1], "commandInstanceId", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(parts[1], "command", StringComparison.OrdinalIgnoreCase))
                {
                    return prior.CommandInstanceId.HasValue ? (object)prior.CommandInstanceId.Value.ToString("D") : null;
                }

                // Any other path after the alias throws, and Run turns that into a failed binding
                // step.
                throw new ArgumentException("Unsupported ref path '" + trimmed + "' in phase 1.");
            }

            // Plain strings come back trimmed, so leading and trailing spaces in literal parameter
            // values are dropped.
            return trimmed;
        }

        /// <summary>
        /// Converts a JsonElement to a plain value: strings, booleans and null map directly, and
        /// numbers become long when they fit, otherwise double (3 gives 3L, 2.5 gives 2.5). Objects
        /// and arrays become their JSON text, and values that are not JsonElement pass through
        /// unchanged.
        /// </summary>
        private static object Unwrap(object value)
        {
            if (value is JsonElement)
            {
                JsonElement element = (JsonElement)value;
                switch (element.ValueKind)
                {
                    case JsonValueKind.String:
                        return element.GetString();
                    case JsonValueKind.Number:
                        long lv;
                        return element.TryGetInt64(out lv) ? (object)lv : element.GetDouble();
                    case JsonValueKind.True:
                        return true;
                    case JsonValueKind.False:
                        return false;
                    case JsonValueKind.Null:
                        return null;
                    default:
                        return element.ToString();
                }
            }
            return value;
        }
    }
}
