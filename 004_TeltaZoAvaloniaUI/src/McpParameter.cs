/*
 * Describes typed tool parameters and converts between JSON input and an object's settings.
 * Validate checks each property of a JSON object against a schema and builds a dictionary of typed
 * values. Apply writes that dictionary onto matching public properties by reflection, and Read
 * produces the reverse dictionary for a schema.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Minimum and Maximum bound numeric types; Choices lists the accepted strings.
/// </summary>
public sealed record McpParameter(string Name, string Type, double? Minimum = null, double? Maximum = null, string[] Choices = null)
{
	public static McpParameter Number(string name, double min, double max) => new(name, "number", min, max);
	public static McpParameter Integer(string name, int min, int max) => new(name, "integer", min, max);
	public static McpParameter Boolean(string name) => new(name, "boolean");
	public static McpParameter Choice(string name, params string[] choices) => new(name, "string", Choices: choices);
	/// <summary>
	/// Enums become string choices of their member names, which Apply turns back with Enum.Parse
	/// and Read reproduces with ToString.
	/// </summary>
	public static McpParameter Enum<T>(string name) where T : struct, System.Enum => Choice(name, System.Enum.GetNames<T>());
	public static McpParameter Vector(string name) => new(name, "number[3]");

	public static Dictionary<string, object> Validate(JsonElement values, McpParameter[] schema)
	{
		if (values.ValueKind != JsonValueKind.Object) throw new ArgumentException("parameters must be a JSON object.");
		Dictionary<string, object> result = new(StringComparer.Ordinal);
		foreach (JsonProperty item in values.EnumerateObject())
		{
			McpParameter field = schema.FirstOrDefault(p => p.Name == item.Name) ?? throw new ArgumentException("Unsupported parameter: " + item.Name);
			// JSON may repeat a key and EnumerateObject yields each occurrence, so a second
			// occurrence is rejected here.
			if (result.ContainsKey(item.Name)) throw new ArgumentException("Duplicate parameter: " + item.Name);
			// Paths must be fully qualified and are normalised; text is capped at 1024 characters;
			// vectors need exactly three finite numbers within ±1e10 and become a double array.
			// Any other type is numeric: comparing with a null bound is false, so a missing
			// Minimum or Maximum leaves that side open; integers must be whole, so 3.0 is stored
			// as int 3 and 3.5 is rejected; numeric choices are matched by invariant text, so 0.5
			// must appear as "0.5".
			object value = field.Type switch
			{
				"boolean" => item.Value.ValueKind is JsonValueKind.True or JsonValueKind.False ? item.Value.GetBoolean() : throw Invalid(field),
				"path" => item.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.Value.GetString()) && Path.IsPathFullyQualified(item.Value.GetString()) ? Path.GetFullPath(item.Value.GetString()) : throw Invalid(field),
				"text" => item.Value.ValueKind == JsonValueKind.String && item.Value.GetString().Length <= 1024 ? item.Value.GetString() : throw Invalid(field),
				"string" => item.Value.ValueKind == JsonValueKind.String && field.Choices != null && field.Choices.Contains(item.Value.GetString()) ? item.Value.GetString() : throw Invalid(field),
				"number[3]" => item.Value.ValueKind == JsonValueKind.Array && item.Value.GetArrayLength() == 3 ? item.Value.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d) && double.IsFinite(d) && Math.Abs(d) <= 1e10 ? d : throw Invalid(field)).ToArray() : throw Invalid(field),
				_ => item.Value.ValueKind == JsonValueKind.Number && item.Value.TryGetDouble(out double number) && double.IsFinite(number) && !(number < field.Minimum) && !(number > field.Maximum) && (field.Type != "integer" || number == Math.Truncate(number)) && (field.Choices == null || field.Choices.Contains(number.ToString(CultureInfo.InvariantCulture))) ? (field.Type == "integer" ? (object)(int)number : number) : throw Invalid(field)
			};
			result.Add(item.Name, value);
		}
		// An empty object is rejected, so callers always receive at least one value.
		if (result.Count == 0) throw new ArgumentException("Supply at least one parameter.");
		return result;
	}

	private static ArgumentException Invalid(McpParameter field) => new("Invalid value for " + field.Name + "; use the schema returned by the corresponding get tool.");

	public static void Apply(object target, IReadOnlyDictionary<string, object> values)
	{
		foreach (KeyValuePair<string, object> item in values)
		{
			PropertyInfo property = target.GetType().GetProperty(item.Key, BindingFlags.Public | BindingFlags.Instance) ?? throw new InvalidOperationException("Missing setting: " + item.Key);
			// Enum values arrive as member names from Validate; other values are assigned as they
			// are, so their runtime type must match the property type.
			property.SetValue(target, property.PropertyType.IsEnum ? System.Enum.Parse(property.PropertyType, (string)item.Value) : item.Value);
		}
	}

	public static Dictionary<string, object> Read(object target, IEnumerable<McpParameter> schema)
	{
		return schema.ToDictionary(p => p.Name, p => target.GetType().GetProperty(p.Name).GetValue(target) is System.Enum value ? value.ToString() : target.GetType().GetProperty(p.Name).GetValue(target));
	}
}
