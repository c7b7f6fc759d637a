/*
 * Holds one validated persisted field: a positive id, a non-blank wire type of at most 300 UTF-8
 * bytes, a required flag and a payload of at most 16,777,216 bytes.
 */
using System;
using System.IO;
using System.Text;

namespace Teltazo.SolidsSharp.Core.Persistence;

public sealed class PersistedFieldRecord
{
    private readonly byte[] payload;

    public PersistedFieldRecord(int id, string wireType, bool required, byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (id <= 0 || string.IsNullOrWhiteSpace(wireType) || Encoding.UTF8.GetByteCount(wireType) > 300 || payload.Length > 16777216)
            throw new InvalidDataException("Invalid persisted field record.");
        Id = id;
        WireType = wireType;
        Required = required;
        // The payload is copied on the way in and by GetPayload, so outside callers cannot change
        // it; Payload gives code in the same assembly the array without a copy.
        this.payload = (byte[])payload.Clone();
    }

    public int Id { get; }
    public string WireType { get; }
    public bool Required { get; }
    public byte[] GetPayload() => (byte[])payload.Clone();
    internal byte[] Payload => payload;
}
