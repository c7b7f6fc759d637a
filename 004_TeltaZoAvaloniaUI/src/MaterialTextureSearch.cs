/*
 * Searches one or more folder trees for supported image files. A file matches when its path,
 * prefixed with its root folder's own name, contains every whitespace-separated word of a query,
 * ignoring case. Search first turns the roots into full, de-duplicated paths ordered shortest
 * first. It then walks each root with a stack, sharing one visited set and one result dictionary
 * across all roots, so overlapping roots yield each folder and file once. Progress is reported
 * every 128 checked files and once at the end, and the result is sorted by file name, then full
 * path.
 */
namespace Teltazo.AvaloniaUI;

public sealed record MaterialTextureSearchItem(string FullPath, string RelativePath)
{
   public string Name => Path.GetFileName(FullPath);
}

public sealed record MaterialTextureSearchProgress(
   int FilesChecked,
   int Matches,
   int SkippedFolders);

public sealed record MaterialTextureSearchResult(
   IReadOnlyList<MaterialTextureSearchItem> Items,
   int SkippedFolders);

public static class MaterialTextureSearch
{
   /// <summary>
   /// A null, empty or all-whitespace query splits into no words, and All over no words is true, so
   /// every path matches; Search applies the same rule inline.
   /// </summary>
   public static bool Matches(
      string relativePath,
      string query)
   {
      return (query ?? "")
         .Split(
            Array.Empty<char>(),
            StringSplitOptions.RemoveEmptyEntries)
         .All(
            word => relativePath.Contains(
               word,
               StringComparison.OrdinalIgnoreCase));
   }

   public static MaterialTextureSearchResult Search(
      IEnumerable<string> roots,
      string query,
      CancellationToken cancellationToken = default,
      IProgress<MaterialTextureSearchProgress> progress = null)
   {
      List<string> normalizedRoots = [];
      
      // A null roots sequence is treated as empty.
      foreach (var root in roots ?? [])
      {
         cancellationToken.ThrowIfCancellationRequested();

         try
         {
            if (!string.IsNullOrWhiteSpace(root)
               && Directory.Exists(root))
            {
               // Full paths with the trailing separator trimmed let "C:\Tex\" and "C:\Tex"
               // collapse into one root below.
               normalizedRoots.Add(
                  Path.TrimEndingDirectorySeparator(
                      Path.GetFullPath(root)));
            }
         }
         catch (Exception ex) when (
            ex is ArgumentException
            or IOException
            or UnauthorizedAccessException
            or NotSupportedException)
         {
            // Missing paths are expected. Keep searching others.
         }
      }

      string[] searchRoots = normalizedRoots
         .Distinct(StringComparer.OrdinalIgnoreCase)
         // Parent folders are scanned before child folders. If a directory
         // link points back into an ancestor, the ancestor is already pending.
         .OrderBy(root => root.Length)
         .ToArray();

      // Keyed by full file path, so a file reached from two roots keeps the entry, and relative
      // path, from the first and shortest root.
      var itemsByPath = new Dictionary<string, MaterialTextureSearchItem>(
         StringComparer.OrdinalIgnoreCase);
      // Shared across roots: when a child of an earlier root is also given as a root, the parent's
      // walk has already visited it, so the check on each popped directory skips it.
      var visited = new HashSet<string>(
         StringComparer.OrdinalIgnoreCase);

      int filesChecked = 0;
      int skippedFolders = 0;

      string[] words = (query ?? "")
         .Split(
            Array.Empty<char>(),
            StringSplitOptions.RemoveEmptyEntries);

      foreach (string root in searchRoots)
      {
         // The stack walks each tree depth first without recursion.
         var pending = new Stack<string>();

         pending.Push(root);

         while (pending.Count > 0)
         {
            cancellationToken.ThrowIfCancellationRequested();

            string directory = pending.Pop();

            if (!visited.Add(directory))
            {
               continue;
            }

            try
            {
               DirectoryInfo directoryInfo = new(directory);

               // A folder that is itself a link or junction, a root included, is counted as
               // skipped and not entered, so link cycles are not followed.
               if (directoryInfo.LinkTarget is not null)
               {
                  skippedFolders++;
                  continue;
               }

               foreach (string file in Directory.EnumerateFiles(directory))
               {
                  cancellationToken.ThrowIfCancellationRequested();

                  if (!TextureBitmapBrowserScanner
                        .IsSupportedImageFile(file))
                  {
                     continue;
                  }

                  filesChecked++;

                  // Example: root C:\Tex\Wood and file C:\Tex\Wood\Oak\a.png give Wood\Oak\a.png,
                  // so the query "wood oak" matches through the root's name.
                  string relative =
                     Path.Combine(
                         new DirectoryInfo(root).Name,
                         Path.GetRelativePath(root, file));

                  bool match =
                     words.All(
                        word => relative.Contains(
                           word,
                           StringComparison.OrdinalIgnoreCase));

                  if (match)
                  {
                     itemsByPath.TryAdd(
                         file,
                         new MaterialTextureSearchItem(
                            file,
                            relative));
                  }

                  // Reports on the 128th, 256th and each later multiple of 128 checked files, with
                  // the match count so far.
                  if ((filesChecked % 128) == 0)
                  {
                     progress?.Report(
                        new MaterialTextureSearchProgress(
                           filesChecked,
                           itemsByPath.Count,
                           skippedFolders));
                  }
               }

               foreach (string child in Directory.EnumerateDirectories(directory))
               {
                  cancellationToken.ThrowIfCancellationRequested();
                  pending.Push(child);
               }
            }
            catch (Exception ex) when (
               ex is IOException
               or UnauthorizedAccessException
               or System.Security.SecurityException)
            {
               // An unreadable folder is counted as skipped and its subfolders are not queued, but
               // matches already added from its files stay.
               skippedFolders++;
            }
         }
      }

      // Cancellation after the last folder still throws before the final report and result.
      cancellationToken.ThrowIfCancellationRequested();

      progress?.Report(
         new MaterialTextureSearchProgress(
            filesChecked,
            itemsByPath.Count,
            skippedFolders));

      return new MaterialTextureSearchResult(
         itemsByPath.Values
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToArray(),
         skippedFolders);
   }
}
