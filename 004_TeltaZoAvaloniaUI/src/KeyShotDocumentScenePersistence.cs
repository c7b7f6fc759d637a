using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// When KeyShot is running, saves a copy of its active scene as a .bip beside the saved
/// document and records that scene path with the document.
/// </summary>
internal static class KeyShotDocumentScenePersistence
{
    /// <summary>
    /// Returns false without an error message when there is no path or no KeyShot process; false
    /// with a message means the save itself failed.
    /// </summary>
    internal static bool TrySaveSceneBesideDocument(string? documentFilePath, out string? errorMessage)
    {
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(documentFilePath) || !Process.GetProcessesByName("keyshot").Any()) return false;
        try
        {
            var directory = Path.GetDirectoryName(documentFilePath);
            if (string.IsNullOrWhiteSpace(directory))
                throw new InvalidOperationException("The saved Power Surfacing document does not have a directory.");
            Directory.CreateDirectory(directory);
            // The scene shares the document's name with a .bip extension, so "Part.vpga" saves
            // "Part.bip" and overwrites any earlier copy.
            var scenePath = Path.ChangeExtension(documentFilePath, ".bip");
            // Blocks on the async save, because this method is synchronous; the call cannot be
            // cancelled.
            KeyShotRenderer.SaveActiveSceneCopyAsync(scenePath, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            DocumentKeyShotSceneStore.SaveSceneFilePath(Global.OpenContext, scenePath);
            return true;
        }
        catch (Exception exception)
        {
            errorMessage = exception.Message;
            return false;
        }
    }
}
