/*
 * Decides which files count as images, what a texture browser may select in each mode, and whether
 * a folder is a PBR material. InspectDirectory checks the folder's supported images against the
 * default texture naming convention. For a material, it takes the name from the folder and looks
 * for a PNG with that name as a pre-rendered preview, falling back to the first base color or
 * diffuse map found.
 */
using PBRTextures;

namespace Teltazo.AvaloniaUI;

internal sealed class TextureBitmapBrowserDirectoryInfo
{
   public bool IsPbrMaterial { get; init; }

   public string PreviewPath { get; init; }

   public bool PreviewIsPreRendered { get; init; }
}

internal static class TextureBitmapBrowserScanner
{
   /// <summary>
   /// Path.GetExtension keeps the leading dot and the set ignores case, so "a.PNG" matches while a
   /// file with no extension never does.
   /// </summary>
   private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
   {
      ".png",
      ".jpg",
      ".jpeg",
      ".bmp",
      ".tif",
      ".tiff",
      ".gif",
      ".tga",
      ".dds",
      ".hdr",
      ".exr"
   };

   public static bool IsSupportedImageFile(string path)
   {
      return !string.IsNullOrWhiteSpace(path) && SupportedImageExtensions.Contains(Path.GetExtension(path));
   }

   /// <summary>
   /// Bitmap mode allows only files and PbrMaterial mode only folders classified as materials; any
   /// other mode allows nothing.
   /// </summary>
   public static bool CanSelect(TextureBitmapBrowserSelectionMode selectionMode, bool isDirectory, bool isPbrMaterial)
   {
      return selectionMode switch
      {
         TextureBitmapBrowserSelectionMode.Bitmap => !isDirectory,
         TextureBitmapBrowserSelectionMode.PbrMaterial => isDirectory && isPbrMaterial,
         _ => false
      };
   }

   public static TextureBitmapBrowserDirectoryInfo InspectDirectory(string directory)
   {
      if (!IsPbrMaterialDirectory(directory, out var baseColorOrDiffusePath))
      {
         return new TextureBitmapBrowserDirectoryInfo();
      }

      string materialName = GetPbrMaterialName(directory);
      string preRendered = FindPreRenderedPbrPreview(directory, materialName);
      return new TextureBitmapBrowserDirectoryInfo
      {
         IsPbrMaterial = true,
         PreviewPath = preRendered ?? baseColorOrDiffusePath,
         PreviewIsPreRendered = preRendered != null
      };
   }

   public static string GetPbrMaterialName(string directory)
   {
      string name = new DirectoryInfo(directory).Name;
      // Example: "Oak_8K-PNG" becomes "Oak"; other names are kept whole.
      if (name.EndsWith("_8K-PNG", StringComparison.OrdinalIgnoreCase))
      {
         return name[..^"_8K-PNG".Length];
      }

      return name;
   }

   private static bool IsPbrMaterialDirectory(string directory, out string baseColorOrDiffusePath)
   {
      baseColorOrDiffusePath = null;
      try
      {
         bool hasSupported = false;
         // Only the folder's own files are checked, not subfolders.
         foreach (string file in Directory.EnumerateFiles(directory).Where(IsSupportedImageFile))
         {
            TextureNameMatch match = TextureNamingConvention.Default.Parse(file);
            if (!match.IsMatched)
            {
               continue;
            }

            switch (match.MapType)
            {
               case TextureMapType.Unknown or TextureMapType.Unknown:
                  continue;
               default:
                  hasSupported = true;
                  // The first base color or diffuse file in enumeration order is kept as the
                  // fallback preview.
                  if (baseColorOrDiffusePath == null && match.MapType is TextureMapType.BaseColor or TextureMapType.Diffuse)
                  {
                     baseColorOrDiffusePath = file;
                  }

                  break;
            }
         }

         return hasSupported;
      }
      catch (Exception)
      {
         // Any failure while listing the folder makes it a plain folder rather than an error.
         return false;
      }
   }

   private static string FindPreRenderedPbrPreview(string directory, string materialName)
   {
      try
      {
         // For folder "Oak_8K-PNG" this finds "Oak.png", comparing the name without case.
         return Directory.EnumerateFiles(directory, "*.png")
            .FirstOrDefault(path => string.Equals(Path.GetFileNameWithoutExtension(path), materialName, StringComparison.OrdinalIgnoreCase));
      }
      catch (Exception)
      {
         return null;
      }
   }
}
