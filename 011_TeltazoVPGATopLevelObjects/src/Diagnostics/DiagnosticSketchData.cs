/*
 * Holds plain data for a diagnostic sketch record: a question key with its answer, an identity
 * made of kind, id and guid, and a command's details. Raw parameters and fields stay JSON elements
 * in ordinally sorted dictionaries.
 */
using System.Text.Json;
using System.Collections.Generic;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public sealed record DiagnosticQuestion(string Key, bool Answer);

public sealed class DiagnosticSketchIdentity
{
    public string Kind { get; set; }
    public int Id { get; set; }
    public Guid Guid { get; set; }
}

public sealed class DiagnosticSketchData
{
    public long CommandId { get; set; }
    public string Command { get; set; }
    public string Action { get; set; }
    public int StackChange { get; set; }
    public string ParameterName { get; set; }
    /// <summary>
    /// Null when the record carries no parameter value.
    /// </summary>
    public JsonElement? ParameterValue { get; set; }
    public int SelectionType { get; set; }
    public int[] Selection { get; set; }
    public bool[] AutoConstraints { get; set; }
    public double[] Plane { get; set; }

    /// <summary>
    /// Sorted ordinally so enumeration order stays the same for any set of keys.
    /// </summary>
    public SortedDictionary<string, JsonElement> Parameters { get; set; } =
        new(StringComparer.Ordinal);

    public SortedDictionary<string, JsonElement> Fields { get; set; } =
        new(StringComparer.Ordinal);
}
