/*
 * Immutable holder for the header fields of a document file: format version, product name, save
 * time as text, and an optional schema generation.
 */
using System;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Document metadata stored inside the experimental top-level schema file.</summary>
public sealed class DocumentFileHeader
{
    public int Version { get; }
    public string ProductName { get; }
    public string TimeSaved { get; }
    public Guid SchemaGeneration { get; }

    public DocumentFileHeader(int version, string productName, string timeSaved, Guid schemaGeneration = default)
    {
        Version = version;
        ProductName = productName;
        TimeSaved = timeSaved;
        SchemaGeneration = schemaGeneration;
    }
}
