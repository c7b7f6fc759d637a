/*
 * Shared file helpers for diagnostic sessions. Hash returns a file's SHA-256 as hexadecimal text.
 * WriteNew writes a value as indented JSON to a file that must not already exist, and Read
 * deserializes a JSON file back into a value.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

internal static class DiagnosticSessionFiles
{
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, NewLine = "\r\n" };
    internal const long JournalLimit = 32L << 20; // 32 MiB

    internal static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// FileMode.CreateNew throws if the file exists, so an existing file is never overwritten.
    /// Flush(true) asks the OS to write through to disk before returning.
    /// </summary>
    internal static void WriteNew<T>(string path, T value)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        JsonSerializer.Serialize(stream, value, Json);
        stream.Write("\r\n"u8);
        stream.Flush(true);
    }
    /// <summary>
    /// Throws InvalidDataException when the JSON deserializes to null, for example a file
    /// containing the literal null.
    /// </summary>
    internal static T Read<T>(string path)
        => JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? throw new InvalidDataException($"Empty diagnostic file: {path}");
}
