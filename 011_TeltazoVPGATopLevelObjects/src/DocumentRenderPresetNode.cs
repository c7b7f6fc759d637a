using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// Persisted Blender render settings preset. The settings are stored as
	/// compact JSON so newly added Blender options do not require a new
	/// persistence migration.
	/// </summary>
	[Serializable]
	[PersistedContract("psiw.vpgatoplevelobjects.blenderrenderpresetnode", 1)]
	public sealed class BlenderRenderPresetNode : GraphNode
	{
		/// <summary>
		/// The attribute targets the compiler-generated backing field, which is what gets
		/// persisted.
		/// </summary>
		[field: PersistedField(1)]
		public string SettingsJson { get; set; } = string.Empty;

		public BlenderRenderPresetNode()
		{
			ConfigureNode();
		}

		public BlenderRenderPresetNode(GraphNode parent)
			: base(parent)
		{
			ConfigureNode();
		}

		private void ConfigureNode()
		{
			// Preset nodes are identified by Name within their library, not by tree selection.
			IsNodeVisible = false;
			IsNodeSelectable = false;
		}
	}

	/// <summary>
	/// Persisted Blender post-process settings preset stored as compact JSON so
	/// owned post effects can change without requiring a persistence migration.
	/// </summary>
	[Serializable]
	[PersistedContract("psiw.vpgatoplevelobjects.blenderpostprocesspresetnode", 1)]
	public sealed class BlenderPostProcessPresetNode : GraphNode
	{
		/// <summary>
		/// The JSON is stored as given; the store only checks that it parses.
		/// </summary>
		[field: PersistedField(1)]
		public string SettingsJson { get; set; } = string.Empty;

		public BlenderPostProcessPresetNode()
		{
			ConfigureNode();
		}

		public BlenderPostProcessPresetNode(GraphNode parent)
			: base(parent)
		{
			ConfigureNode();
		}

		private void ConfigureNode()
		{
			IsNodeVisible = false;
			IsNodeSelectable = false;
		}
	}
}
