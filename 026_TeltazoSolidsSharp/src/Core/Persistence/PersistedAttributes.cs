/*
 * Declares marker attributes that carry persistence schema metadata: identifiers, version numbers,
 * retired field ids and per-field rules. They hold this as properties and have no logic of their
 * own.
 */
using System;

namespace Teltazo.SolidsSharp.Core.Persistence;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class PersistedContractAttribute(string id, int version = 1) : Attribute
{
    public string Id { get; } = id; public int Version { get; } = version;
    public int MinimumReaderVersion { get; set; } = 1;
}
[AttributeUsage(AttributeTargets.Field, Inherited = false)]
public sealed class PersistedFieldAttribute : Attribute
{
    /// <summary>
    /// The id-only constructor marks the field Required and leaves DefaultJson null. The
    /// constructor taking defaultJson keeps that text and leaves Required false.
    /// </summary>
    public PersistedFieldAttribute(int id) { Id = id; Required = true; }
    public PersistedFieldAttribute(int id, string defaultJson) { Id = id; DefaultJson = defaultJson; }
    public int Id { get; } public string? DefaultJson { get; }
    public bool Required { get; set; }
    public int SinceVersion { get; set; } = 1;
    public bool AllowReadOnlyInitialization { get; set; }
}
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class PersistedCustomDataAttribute(int version) : Attribute { public int Version { get; } = version; }
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class PersistedValueContractAttribute(string id, int version = 1) : Attribute { public string Id { get; } = id; public int Version { get; } = version; }
[AttributeUsage(AttributeTargets.Field, Inherited = false)]
public sealed class PersistedIgnoreAttribute : Attribute;
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class PersistedRetiredFieldsAttribute(params int[] ids) : Attribute { public int[] Ids { get; } = ids; }
[AttributeUsage(AttributeTargets.Enum, Inherited = false)]
public sealed class PersistedEnumAttribute(string id) : Attribute { public string Id { get; } = id; }
