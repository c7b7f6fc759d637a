namespace Teltazo.SolidsSharp.Core.Persistence;

/// <summary>
///     Value types that persist via SOLIDS#-style <c>WriteSchemaValue</c> /
///     <c>ReadSchemaValue</c> on <c>IwDatabaseIO</c> (no .NET <c>IDisposable</c> /
///     <c>IAsyncDisposable</c> in this contract).
/// </summary>
public interface IPersistedDatabaseValue
{
    /// <summary>
    /// Write and read are paired and must handle the same fields in the same order, or stored
    /// values will not read back.
    /// </summary>
    void WriteSchemaValue(IwDatabaseIO database);
    void ReadSchemaValue(IwDatabaseIO database);
}
