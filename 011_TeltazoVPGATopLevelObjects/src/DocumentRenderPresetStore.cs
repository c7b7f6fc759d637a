/*
 * Saves and lists named Blender render and post-process presets, kept as JSON on child nodes of
 * one library node under the platform context. The save methods validate and trim the name, create
 * the library on first use, overwrite any preset whose name matches case-insensitively, and mark
 * the context as modified. The read methods never create the library; with no context or no
 * library they return empty lists or false. Render presets pass through ValidatedCopy both when
 * written and when read, while post-process JSON is only checked to parse and is then stored
 * verbatim.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// Provides document-scoped access to named render setting presets.
	/// </summary>
	public static class DocumentRenderPresetStore
	{
		/// <summary>
		/// Default options write no indentation or extra whitespace; the same instance is used for
		/// both serializing and deserializing.
		/// </summary>
		private static readonly JsonSerializerOptions CompactJsonOptions = new JsonSerializerOptions();

		/// <summary>
		/// Blank names are dropped and the rest are sorted case-insensitively in the current
		/// culture, so "alpha" comes before "Beta".
		/// </summary>
		public static IReadOnlyList<string> GetBlenderRenderPresetNames(PlatformContext context)
			=> GetNodes<BlenderRenderPresetNode>(context)
				.Select(node => node.Name)
				.Where(name => !string.IsNullOrWhiteSpace(name))
				.OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
				.ToArray();

		public static IReadOnlyList<string> GetPostProcessPresetNames(PlatformContext context)
			=> GetNodes<BlenderPostProcessPresetNode>(context)
				.Select(node => node.Name)
				.Where(name => !string.IsNullOrWhiteSpace(name))
				.OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
				.ToArray();

		public static bool TryGetBlenderRenderPreset(
			PlatformContext context,
			string name,
			out BlenderRenderSettings settings)
		{
			settings = null;
			var node = FindNode<BlenderRenderPresetNode>(context, name);
			if (node == null || string.IsNullOrWhiteSpace(node.SettingsJson))
				return false;

			try
			{
				// A null result from the JSON text "null" and a JsonException from malformed JSON
				// both end in false; other exception types propagate.
				settings = JsonSerializer.Deserialize<BlenderRenderSettings>(
					node.SettingsJson, CompactJsonOptions)?.ValidatedCopy();
				return settings != null;
			}
			catch (JsonException)
			{
				return false;
			}
		}

		public static bool TryGetPostProcessPresetJson(
			PlatformContext context,
			string name,
			out string settingsJson)
		{
			var node = FindNode<BlenderPostProcessPresetNode>(context, name);
			settingsJson = node?.SettingsJson ?? string.Empty;
			return !string.IsNullOrWhiteSpace(settingsJson);
		}

		public static void SaveBlenderRenderPreset(
			PlatformContext context,
			string name,
			BlenderRenderSettings settings)
		{
			if (context == null)
				throw new ArgumentNullException(nameof(context));
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			string normalizedName = ValidateName(name);
			var library = GetLibrary(context, true);
			// Lookup trims and ignores case, so saving " studio " after "Studio" rewrites that
			// node and renames it to "studio" instead of adding a second node.
			var existing = FindNode<BlenderRenderPresetNode>(library, normalizedName);
			var node = existing ?? new BlenderRenderPresetNode(library);
			node.Name = normalizedName;
			node.SettingsJson = JsonSerializer.Serialize(
				settings.ValidatedCopy(), CompactJsonOptions);
			context.IsContextModified = true;
		}

		public static void SavePostProcessPresetJson(
			PlatformContext context,
			string name,
			string settingsJson)
		{
			if (context == null)
				throw new ArgumentNullException(nameof(context));

			string normalizedName = ValidateName(name);
			if (string.IsNullOrWhiteSpace(settingsJson))
				throw new ArgumentException("Post-process settings are empty.", nameof(settingsJson));

			// Parses only so that malformed text throws JsonException before the library or node
			// is touched, leaving the document unchanged on invalid input.
			using (JsonDocument _ = JsonDocument.Parse(settingsJson))
			{
			}

			var library = GetLibrary(context, true);
			var existing = FindNode<BlenderPostProcessPresetNode>(library, normalizedName);
			var node = existing ?? new BlenderPostProcessPresetNode(library);
			node.Name = normalizedName;
			node.SettingsJson = settingsJson;
			context.IsContextModified = true;
		}

		public static IReadOnlyList<(string Name, BlenderRenderSettings Settings)> GetBlenderRenderPresets(
			PlatformContext context)
		{
			var presets = new List<(string, BlenderRenderSettings)>();
			// Built from the sorted name list, so the results keep that order; presets whose JSON
			// is blank or fails to read are skipped rather than throwing.
			foreach (string name in GetBlenderRenderPresetNames(context))
			{
				if (TryGetBlenderRenderPreset(context, name, out var settings))
					presets.Add((name, settings));
			}
			return presets;
		}

		public static IReadOnlyList<(string Name, string SettingsJson)> GetPostProcessPresetJson(
			PlatformContext context)
		{
			var presets = new List<(string, string)>();
			foreach (string name in GetPostProcessPresetNames(context))
			{
				if (TryGetPostProcessPresetJson(context, name, out string settingsJson))
					presets.Add((name, settingsJson));
			}
			return presets;
		}

		/// <summary>
		/// For example, "  Final  " becomes "Final"; null or whitespace-only input throws, as does
		/// a name of 101 characters after trimming.
		/// </summary>
		private static string ValidateName(string name)
		{
			string normalized = name?.Trim() ?? string.Empty;
			if (normalized.Length == 0)
				throw new ArgumentException("Enter a preset name.", nameof(name));
			if (normalized.Length > 100)
				throw new ArgumentException(
					"Preset names can contain at most 100 characters.", nameof(name));
			return normalized;
		}

		private static DocumentRenderPresetLibrary GetLibrary(PlatformContext context, bool create)
		{
			if (context == null)
				return null;

			var library = context.GetChildren<DocumentRenderPresetLibrary>().FirstOrDefault();
			// Only the save methods pass create as true.
			if (library == null && create)
				library = new DocumentRenderPresetLibrary(context);
			return library;
		}

		private static IEnumerable<T> GetNodes<T>(PlatformContext context)
			where T : GraphNode
		{
			var library = GetLibrary(context, false);
			return library == null ? Enumerable.Empty<T>() : library.GetChildren<T>();
		}

		private static T FindNode<T>(PlatformContext context, string name) where T : GraphNode
		{
			return FindNode<T>(GetLibrary(context, false), name);
		}

		private static T FindNode<T>(GraphNode parent, string name) where T : GraphNode
		{
			// A null parent or a blank name yields null; the name is trimmed here because read
			// callers pass it without validation.
			return parent == null || string.IsNullOrWhiteSpace(name)
				? null
				: parent.GetChildren<T>().FirstOrDefault(node =>
					string.Equals(node.Name, name.Trim(), StringComparison.CurrentCultureIgnoreCase));
		}
	}
}
