/*
 * Hidden, unselectable graph node named "Render Settings Presets" that serves as the parent under
 * which the preset store keeps its preset nodes.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// Document-scoped named render settings collection.
	/// </summary>
	[Serializable]
	[PersistedContract("psiw.vpgatoplevelobjects.documentrenderpresetlibrary", 1)]
	public sealed class DocumentRenderPresetLibrary : GraphNode
	{
		public DocumentRenderPresetLibrary()
		{
			ConfigureNode();
		}

		public DocumentRenderPresetLibrary(GraphNode parent)
			: base(parent)
		{
			ConfigureNode();
		}

		/// <summary>
		/// Both constructors call this, so a node made with or without a parent gets the same name
		/// and flags.
		/// </summary>
		private void ConfigureNode()
		{
			Name = "Render Settings Presets";
			IsNodeVisible = false;
			IsNodeSelectable = false;
		}
	}
}
