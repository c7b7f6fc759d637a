/*
 * Keeps a KeyShot scene file path, plus the UTC time it was last saved, on a state child of the
 * platform context. Reads never create that state and return an empty string when there is none.
 * Saving creates the state on demand, stores the absolute form of the path and flags the context
 * as modified. The clear method blanks the stored path unless it is the document's own ".bip"
 * companion file.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Linq;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// Provides document-scoped access to the KeyShot scene file path.
	/// </summary>
	public static class DocumentKeyShotSceneStore
	{
		public static string GetSceneFilePath(PlatformContext context)
		{
			return GetState(context, false)?.SceneFilePath ?? string.Empty;
		}

		public static void SaveSceneFilePath(PlatformContext context, string sceneFilePath)
		{
			if (context == null)
				throw new ArgumentNullException(nameof(context));
			if (string.IsNullOrWhiteSpace(sceneFilePath))
				throw new ArgumentException("A KeyShot scene file path is required.", nameof(sceneFilePath));

			var state = GetState(context, true);
			// Storing the full path lets ClearSceneFilePathIfNotBesideDocument compare it directly
			// against another full path.
			state.SceneFilePath = System.IO.Path.GetFullPath(sceneFilePath);
			state.LastSavedUtc = DateTime.UtcNow;
			context.IsContextModified = true;
		}

		public static void ClearSceneFilePathIfNotBesideDocument(PlatformContext context, string documentFilePath)
		{
			if (context == null || string.IsNullOrWhiteSpace(documentFilePath))
				return;

			var state = GetState(context, false);
			if (state == null || string.IsNullOrWhiteSpace(state.SceneFilePath))
				return;

			// For example, "C:\Work\Bracket.doc" becomes "C:\Work\Bracket.bip"; the comparison
			// ignores case, so a stored "c:\work\bracket.BIP" is kept.
			string documentCompanionPath = System.IO.Path.GetFullPath(System.IO.Path.ChangeExtension(documentFilePath, ".bip"));
			if (string.Equals(state.SceneFilePath, documentCompanionPath, StringComparison.OrdinalIgnoreCase))
				return;

			state.SceneFilePath = string.Empty;
			state.LastSavedUtc = default(DateTime);
			context.IsContextModified = true;
		}

		/// <summary>
		/// Returns the first state child of the context, building a new one only when create is
		/// true, so read calls leave the document untouched.
		/// </summary>
		private static DocumentKeyShotSceneState GetState(PlatformContext context, bool create)
		{
			if (context == null)
				return null;

			var state = context.GetChildren<DocumentKeyShotSceneState>().FirstOrDefault();
			if (state == null && create)
				state = new DocumentKeyShotSceneState(context);
			return state;
		}
	}
}
