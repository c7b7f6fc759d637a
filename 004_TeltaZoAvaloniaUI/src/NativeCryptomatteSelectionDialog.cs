/*
 * Plain data holders for Cryptomatte selection: a source with a kind, path and channel names,
 * named items with a hash string, and groups of such items.
 */
using System.Collections.Generic;
using System.IO;

namespace Teltazo.AvaloniaUI;

internal sealed class CryptomatteSource
{
    public string Kind { get; set; }
    public string Path { get; set; }
    public string[] Channels { get; set; }
}

internal sealed class CryptomatteItem
{
    public string Name { get; set; }
    public string Hash { get; set; }
}

internal sealed class CryptomatteGroup
{
    public string Kind { get; set; }
    public string Name { get; set; }
    public List<CryptomatteItem> Items { get; set; } = [];
    /// <summary>
    /// Shows the group name followed by its item count, for example "Objects (3)".
    /// </summary>
    public override string ToString() => $"{Name} ({Items.Count})";
}
