/*
 * Describes a recipe as a named, versioned list of inputs and ordered command steps, and converts
 * it to and from JSON with one shared set of options.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Teltazo.AIBridge.Recipes
{
    /// <summary>An ordered, named command-parameter macro for repeatable CAD automation.</summary>
    public sealed class RecipeDefinition
    {
        public string Name { get; set; } = null!;
        public string? Description { get; set; }
        public string? Category { get; set; }
        public string Version { get; set; } = "1.0";
        public List<string> Tags { get; set; } = new();
        public List<RecipeInput> Inputs { get; set; } = new();
        public List<RecipeStep> Steps { get; set; } = new();
    }

    /// <summary>A named value a recipe exposes for each run to supply.</summary>
    public sealed class RecipeInput
    {
        public string Name { get; set; } = null!;
        public string? Title { get; set; }
        public string Kind { get; set; } = "number";
        public object? Default { get; set; }
        public object? Min { get; set; }
        public object? Max { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>One ordered command invocation within a recipe.</summary>
    public sealed class RecipeStep
    {
        public string CommandId { get; set; } = null!;
        /// <summary>
        /// Maps each command parameter name to a value; the dictionary from this initializer
        /// matches names ignoring case.
        /// </summary>
        public Dictionary<string, object?> ParamBindings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string? ResultAlias { get; set; }
    }

    /// <summary>Shared JSON settings for recipe files.</summary>
    public static class RecipeJson
    {
        /// <summary>
        /// Written JSON is camelCase and indented, and null properties are left out. Reading
        /// ignores property case, skips comments and accepts trailing commas, so hand-edited files
        /// still load.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        public static string Serialize(RecipeDefinition recipe) =>
            JsonSerializer.Serialize(recipe, Options);

        /// <summary>
        /// Returns null for the JSON literal null and throws JsonException for malformed text;
        /// members typed as object, such as Default, Min and Max, come back as JsonElement.
        /// </summary>
        public static RecipeDefinition? Deserialize(string json) =>
            JsonSerializer.Deserialize<RecipeDefinition>(json, Options);
    }
}
