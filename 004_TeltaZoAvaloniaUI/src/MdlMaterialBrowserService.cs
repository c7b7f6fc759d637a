/*
 * Builds a sorted catalog of MDL materials by recursively scanning a library folder for .mdl
 * modules. For each module it asks the importer for material names and creates one entry per
 * material, with readable names, a category path derived from the folder, and a preview image
 * path. A file that fails to read becomes a warning instead of aborting the scan, but cancellation
 * still stops it. Entries load their preview lazily: the first read of AsyncThumbnail queues a
 * decode through Thumbnail, then notifies the UI thread so bindings pick up the cached bitmap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Teltazo.AvaloniaUI
{
	internal sealed class MdlMaterialCatalogEntry : INotifyPropertyChanged
	{
		/// <summary>
		/// Guards the one-time decode in Thumbnail, so reads from the work queue and direct callers
		/// decode the file at most once.
		/// </summary>
		private readonly object thumbnailLock = new();
		private BitmapSource thumbnail;
		private bool thumbnailLoaded;
		/// <summary>
		/// Set on the first AsyncThumbnail read, so later reads return the cached value without
		/// queueing another load.
		/// </summary>
		private bool thumbnailRequested;

		public string ModulePath { get; init; }

		public string MaterialName { get; init; }

		public string DisplayName { get; init; }

		public string ModuleDisplayName { get; init; }

		public string CategoryPath { get; init; }

		public string ThumbnailPath { get; init; }

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// For example, module path ...\Metal.mdl with material Steel gives "::Metal::Steel". It is
		/// also the final tie-breaker when sorting.
		/// </summary>
		public string QualifiedName => "::" + Path.GetFileNameWithoutExtension(this.ModulePath) + "::" + this.MaterialName;

		/// <summary>
		/// Joins the four names with spaces, so one substring match can hit any of them.
		/// </summary>
		public string SearchText => this.DisplayName + " " + this.ModuleDisplayName + " " + this.CategoryPath + " " + this.MaterialName;

		/// <summary>
		/// Returns the cached browser preview immediately.
		/// Uncached files are decoded outside Avalonia's UI thread and published back when ready.
		/// </summary>
		public BitmapSource AsyncThumbnail
		{
			get
			{
				if (!this.thumbnailRequested)
				{
					this.thumbnailRequested = true;
					_ = this.LoadThumbnailAsync();
				}

				// Null until the queued decode finishes, and null for good if no preview could be
				// loaded.
				return this.thumbnail;
			}
		}

		/// <summary>
		/// Decodes a browser preview through the thumbnail queue and raises
		/// the catalog thumbnail property on the UI thread only after decoding completes.
		/// </summary>
		private async Task LoadThumbnailAsync()
		{
			try
			{
				await ThumbnailWorkQueue.LoadAsync(() => this.Thumbnail);
				// Raising the change for AsyncThumbnail on the UI thread makes bindings read the
				// getter again. It now returns the decoded bitmap without starting another load.
				Dispatcher.UIThread.Post(
					() => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.AsyncThumbnail))));
			}
			catch (Exception ex)
			{
				// Failures are only traced. The entry keeps a null preview and is not retried,
				// because thumbnailRequested stays set.
				Trace.WriteLine(ex);
			}
		}

		public BitmapSource Thumbnail
		{
			get
			{
				lock (this.thumbnailLock)
				{
					if (!this.thumbnailLoaded)
					{
						// Set before the load attempt, so a missing or undecodable file is not
						// tried again on later reads.
						this.thumbnailLoaded = true;
						if (TextureBitmapThumbnailCache.TryLoadImage(
							this.ThumbnailPath,
							220,
							out BitmapSource loadedThumbnail))
						{
							this.thumbnail = loadedThumbnail;
						}
					}

					return this.thumbnail;
				}
			}
		}
	}

	internal sealed class MdlMaterialCatalogResult
	{
		public List<MdlMaterialCatalogEntry> Entries { get; } = new();

		public List<string> Warnings { get; } = new();
	}

	internal static class MdlMaterialCatalog
	{
		public static MdlMaterialCatalogResult Scan(string rootDirectory, CancellationToken cancellation = default)
		{
			string root = Path.GetFullPath(rootDirectory ?? string.Empty);
			if (!Directory.Exists(root))
				throw new DirectoryNotFoundException("The configured MDL material library is unavailable: " + root);

			MdlMaterialCatalogResult result = new();
			// Recursive, so every .mdl in any subfolder of the root becomes a module.
			foreach (string file in Directory.EnumerateFiles(root, "*.mdl", SearchOption.AllDirectories))
			{
				cancellation.ThrowIfCancellationRequested();
				try
				{
					foreach (string materialName in MdlMaterialImporter.ReadMaterialNames(File.ReadAllText(file)))
					{
						cancellation.ThrowIfCancellationRequested();
						result.Entries.Add(new MdlMaterialCatalogEntry
						{
							ModulePath = file,
							MaterialName = materialName,
							DisplayName = Humanize(materialName),
							ModuleDisplayName = Humanize(Path.GetFileNameWithoutExtension(file)),
							CategoryPath = GetCategoryPath(root, Path.GetDirectoryName(file)),
							ThumbnailPath = FindThumbnail(file, materialName)
						});
					}
				}
				catch (OperationCanceledException)
				{
					// Rethrown so cancellation stops the whole scan instead of being recorded as a
					// per-file warning by the general catch below.
					throw;
				}
				catch (Exception ex)
				{
					// Entries already added from this file before the failure stay in the result.
					result.Warnings.Add(Path.GetRelativePath(root, file) + ": " + ex.Message);
				}
			}

			// Orders by category, then display name, then qualified name, all case-insensitive.
			// Materials with the same display name in different modules still get a fixed order.
			result.Entries.Sort((left, right) =>
			{
				int categoryComparison = StringComparer.OrdinalIgnoreCase.Compare(left.CategoryPath, right.CategoryPath);
				if (categoryComparison != 0)
					return categoryComparison;

				int displayComparison = StringComparer.OrdinalIgnoreCase.Compare(left.DisplayName, right.DisplayName);
				return displayComparison != 0
					? displayComparison
					: StringComparer.OrdinalIgnoreCase.Compare(left.QualifiedName, right.QualifiedName);
			});
			return result;
		}

		/// <summary>
		/// Resolves NVIDIA's sidecar preview for a module and material, with sensible fallbacks.
		/// </summary>
		internal static string FindThumbnail(string modulePath, string materialName)
		{
			string directory = Path.GetDirectoryName(modulePath);
			string moduleStem = Path.GetFileNameWithoutExtension(modulePath);
			string thumbnails = Path.Combine(directory, ".thumbs");
			// Lookups run from most to least specific. For module Metal.mdl and material Steel:
			// .thumbs\Metal.Steel.png, then .thumbs\256x256\Metal.mdl.png, then
			// .thumbs\138x108\Metal.mdl.png.
			string perMaterial = Path.Combine(thumbnails, moduleStem + "." + materialName + ".png");
			if (File.Exists(perMaterial))
				return perMaterial;

			string moduleSquare = Path.Combine(thumbnails, "256x256", Path.GetFileName(modulePath) + ".png");
			if (File.Exists(moduleSquare))
				return moduleSquare;

			string moduleWide = Path.Combine(thumbnails, "138x108", Path.GetFileName(modulePath) + ".png");
			if (File.Exists(moduleWide))
				return moduleWide;

			if (!Directory.Exists(thumbnails))
				return null;

			string suffix = "." + materialName + ".png";
			// Last resort: any top-level preview whose name ends in ".Steel.png". Taking two is
			// enough to tell a unique match from an ambiguous one.
			string[] candidates = Directory.EnumerateFiles(thumbnails, "*.png", SearchOption.TopDirectoryOnly)
				.Where(path => Path.GetFileName(path).EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
				.Take(2)
				.ToArray();
			// Zero or several matches give null, so an entry never takes another module's preview
			// by guess.
			return candidates.Length == 1 ? candidates[0] : null;
		}

		/// <summary>
		/// Converts NVIDIA's leading version directory into a stable, readable browser hierarchy.
		/// </summary>
		internal static string GetCategoryPath(string rootDirectory, string moduleDirectory)
		{
			string relative = Path.GetRelativePath(rootDirectory, moduleDirectory);
			// The module sits directly in the root directory.
			if (relative == ".")
				return "Uncategorized";

			string[] parts = relative.Split(
				new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
				StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0)
				return "Uncategorized";

			// Folders outside the recognized prefix keep their structure, with underscores shown
			// as spaces.
			if (!parts[0].StartsWith("Base_Materials_NVD@", StringComparison.OrdinalIgnoreCase))
				return string.Join(Path.DirectorySeparatorChar, parts.Select(Humanize));

			// Example: parts [prefix folder, Materials, 2024_1, Base, Metal_Sheets] give "NVIDIA
			// Base Materials\2024.1\Metal Sheets" with the platform separator.
			List<string> result = new() { "NVIDIA Base Materials" };
			int index = 1;
			// An optional "Materials" level is skipped.
			if (index < parts.Length && parts[index].Equals("Materials", StringComparison.OrdinalIgnoreCase))
				index++;

			if (index < parts.Length && parts[index].Equals("Base", StringComparison.OrdinalIgnoreCase))
			{
				// An unversioned "Base" folder is labeled "Current".
				result.Add("Current");
				index++;
			}
			else if (index < parts.Length &&
				Regex.IsMatch(parts[index], @"^\d{4}(?:_\d+)+$", RegexOptions.CultureInvariant))
			{
				// The pattern needs four digits plus at least one underscore group, so a bare 2024
				// falls through and stays a humanized category.
				result.Add(parts[index].Replace('_', '.'));
				index++;
				if (index < parts.Length && parts[index].Equals("Base", StringComparison.OrdinalIgnoreCase))
					index++;
			}

			while (index < parts.Length)
			{
				result.Add(Humanize(parts[index]));
				index++;
			}

			return string.Join(Path.DirectorySeparatorChar, result);
		}

		private static string Humanize(string value)
		{
			// Null or blank names become empty; otherwise only underscores change, so
			// Brushed_Steel becomes "Brushed Steel".
			return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Replace('_', ' ');
		}
	}
}
