/*
 * Hands out names formed from a base name plus a counter. It skips any name found in the parent
 * node's subtree and any name this manager has already issued for any base. The per-base counters
 * are a persisted field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedContract("psiw.solidsharp.core.iwuniquenamemanager", 1)]
public sealed class IwUniqueNameManager : GraphNode
{
	[PersistedField(1)]
	private Dictionary<string, int> NameUsedCount = new Dictionary<string, int>();

	public IwUniqueNameManager()
		: this(null)
	{
	}

	public IwUniqueNameManager(GraphNode parent)
		: base(parent)
	{
		base.Name = "Unique Name Manager";
		base.IsNodeNameEditable = false;
		base.IsNodeSelectable = false;
	}

	/// <summary>
	/// Example: with a stored count of 2 for "Box" and a node named "Box3" in the tree, Box3 is
	/// rejected, Box4 is returned and the count becomes 4. The increment is checked, so running
	/// past int's maximum throws OverflowException.
	/// </summary>
	public string GetUniqueName(string baseName)
	{
		ArgumentNullException.ThrowIfNull(baseName, "baseName");
		if (base.IsDisposed)
		{
			throw new ObjectDisposedException("IwUniqueNameManager");
		}
		HashSet<string> hashSet = new HashSet<string>(StringComparer.Ordinal);
		if (base.Parent != null)
		{
			CollectNames(base.Parent, hashSet);
		}
		NameUsedCount.TryGetValue(baseName, out var value);
		string text;
		do
		{
			value = checked(value + 1);
			text = baseName + value.ToString(CultureInfo.InvariantCulture);
		}
		while (hashSet.Contains(text) || WasAllocated(text));
		NameUsedCount[baseName] = value;
		return text;
	}

	private static void CollectNames(GraphNode node, HashSet<string> names)
	{
		if (node.Name != null)
		{
			names.Add(node.Name);
		}
		if (node.Children == null)
		{
			return;
		}
		foreach (GraphNode child in node.Children)
		{
			CollectNames(child, names);
		}
	}

	/// <summary>
	/// Catches clashes across bases: "Box12" counts as issued if "Box" has reached 12 or "Box1" has
	/// reached 2. The suffix must be plain digits with no sign, spaces or leading zeros, so
	/// "Box012" never matches.
	/// </summary>
	private bool WasAllocated(string candidate)
	{
		foreach (KeyValuePair<string, int> item in NameUsedCount)
		{
			if (!candidate.StartsWith(item.Key, StringComparison.Ordinal))
			{
				continue;
			}
			string text = candidate.Substring(item.Key.Length);
			if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var result) && result > 0 && result <= item.Value && text == result.ToString(CultureInfo.InvariantCulture))
			{
				return true;
			}
		}
		return false;
	}
}
