/*
 * Static hub that keeps references to the main ribbon window, the dock site and the tool windows,
 * so any code can reach them without passing them around. It lazily builds two per-user folder
 * paths under the local application data folder, caches them and creates each directory on first
 * request. Recent-document calls skip when no ribbon window is set, but the import-options call
 * and the ribbon-backed getters go straight through it, so they need RibbonWindowArtToPart
 * assigned first. A shared freeze flag makes both cursor setters do nothing until it is cleared.
 */
using System;
using Avalonia.Input;
using Teltazo.VPGATopLevelObjects;
using Teltazo.AvaloniaUI;
using System.IO;

using ActiproSoftware.UI.Avalonia.Controls.Docking;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo.SolidsSharp.Core;
using Environment = System.Environment;

namespace Teltazo.Cyborg3D
{
  [System.CLSCompliant(false)]
  public static class GlobalUI
  {
    //===========================
    // Stringified Filename Properties
    //===========================
    public static string ApplicationName { get; set; }
    public static string ApplicationBuildDate { get; set; }
    public static bool KeyshotEnabled { get; set; }
    public static DockSite Docksite { get; set; }
    public static WpfUIRibbonWindowArtToPart RibbonWindowArtToPart { get; set; }
    /// <summary>
    /// Cache for GetLocalUserAppDataPath, where null means not yet computed; it is never reset, so
    /// the existence check and directory creation happen only on the first call in the process.
    /// </summary>
    private static string m_savedLocalAppDataPath = null;
    private static string m_savedLocalAppDataSolidsSharp = null;

    /// <summary>
    /// Appends a fixed, versioned relative path with backslash separators to the local application
    /// data folder, so the result ends with a separator and callers can append a file name
    /// directly.
    /// </summary>
    public static string GetLocalUserAppDataPath()
    {
      if (m_savedLocalAppDataPath == null)
      {
        m_savedLocalAppDataPath = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\TeltaZo\\Cyborg3D\\1.0.0.0\\";

        if (!Directory.Exists(m_savedLocalAppDataPath))
        {
          Directory.CreateDirectory(m_savedLocalAppDataPath);
        }
      }
      return m_savedLocalAppDataPath;
    }

    /// <summary>
    /// Same lazy cache-and-create pattern as GetLocalUserAppDataPath, but with its own field and a
    /// separate unversioned subfolder, so the two can be called in any order.
    /// </summary>
    public static string GetLocalUserAppDataPathSolidsSharp()
    {
      if (m_savedLocalAppDataSolidsSharp == null)
      {
        m_savedLocalAppDataSolidsSharp = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\TeltaZo\\SolidsSharp\\";

        if (!Directory.Exists(m_savedLocalAppDataSolidsSharp))
        {
          Directory.CreateDirectory(m_savedLocalAppDataSolidsSharp);
        }
      }
      return m_savedLocalAppDataSolidsSharp;
    }

    public static void SaveRecentDocuments()
    {
        // Lets this run before the ribbon window exists, in which case nothing is saved.
        if (RibbonWindowArtToPart != null)
        {
            RibbonWindowArtToPart.SaveRecentDocuments();
        }
    }

    public static void LoadRecentDocuments()
    {
        // Before the ribbon window exists this returns without loading anything.
        if (RibbonWindowArtToPart != null)
        {
            RibbonWindowArtToPart.LoadRecentDocuments();
        }
    }

     public static void OpenImportOptionsWindow(IwVector3d dimensions, out double scale)
    {
      // No null check here: RibbonWindowArtToPart must already be set, and scale is whatever that
      // window assigns.
      RibbonWindowArtToPart.OpenImportOptionsWindow(dimensions, out scale);
    }

    //===========================
    // Recent Document Properties
    //===========================
    public static RecentDocumentManager RecentDocManager
    {
      // This getter and the two below forward to the ribbon window and throw
      // NullReferenceException if it is still null.
      get { return RibbonWindowArtToPart.recentDocManager; }
    }
    //===============================
    // Application Property
    //===============================
    public static Ribbon ribbon
    {
      get { return RibbonWindowArtToPart.ribbon; }
    }
    //=========================
    // Commonly used Properties
    //=========================
    public static List<KeyBinding> InputBindings
    {
      get { return RibbonWindowArtToPart.KeyBindings; }
    }
    public static string RibbonTheme { get; set; }

    //==========================================
    // Static user controls
    //==========================================
    public static EditPanel EditPanel { get; set; }
    public static CommandStackViewer CommandStackViewerWindow { get; set; }
    public static ObjectViewer ObjectViewerWindow { get; set; }
    public static WpfSelectionFiltersWindow SelectionFiltersWindow { get; set; }
    public static WpfVertexEditorWindow VertexEditorWindow { get; set; }
    public static WpfSubDCheckerWindow SubDCheckerWindow { get; set; }
    public static WpfSectionWindow SectionOptionsWindow { get; set; }
    public static WpfHDRISettingsWindow HDRISettingsWindow { get; set; }
    public static WpfAdvancedTriadWindow AdvancedTriadWindow { get; set; }
    public static UISelectionSetManager SelectionSetsWindow { get; set; }
    public static MaterialViewer MaterialViewerWindow { get; set; }
    public static WpfQuadizeWithCurvature QuadizeWithCurvatureWindow { get; set; }
    public static ImportCadTracker TrackerWindow { get; set; }
    public static WpfProgressBar ProgressBarWindow { get; set; }
    public static ExportTracker ExportTrackerWindow { get; set; }
    public static GraphicsDockingWindow GraphicsDocking { get; set; }
    public static WpfGraphicsToolbarWindow GraphicsToolbarWindow { get; set; }
    //=========================
    // Global UI Functions
    //=========================
    public static void DisplayError(string aStartText)
    {
      string messageBoxText;
      string caption;
      MessageBoxButton button;
      MessageBoxImage icon;

      messageBoxText = aStartText;
      caption = "ERROR";
      button = MessageBoxButton.OK; icon = MessageBoxImage.Hand;
      // Passing the ribbon window as owner makes the box modal to it, with a fixed "ERROR" caption
      // and the Hand icon.
      MessageBox.Show(RibbonWindowArtToPart, messageBoxText, caption, button, icon);

    }
    public static void DisplayMessage(string aStartText, string windowCaption)
    {
      string messageBoxText;
      messageBoxText = aStartText;
      MessageBox.Show(windowCaption, messageBoxText);
    }
    //----------------------------------
    public static bool DisplayQuestionMessage(string aStartText, string windowCaption)
    {
      string messageBoxText;
      string caption;
      MessageBoxButton button;
      MessageBoxImage icon;
      messageBoxText = aStartText;
      caption = "Question";
      button = MessageBoxButton.YesNo; icon = MessageBoxImage.Question;
      // Only a Yes answer gives true; any other result gives false.
      if (MessageBox.Show(RibbonWindowArtToPart, messageBoxText, caption, button, icon) == MessageBoxResult.Yes)
      {
        return true;
      }
      return false;
    }
    public static string GetTemporaryPath()
    {
      return System.IO.Path.GetTempPath();
    }

    /// <summary>
    /// Public and not counted: any number of FreezeAppCursor calls are undone by a single
    /// UnFreezeAppCursor.
    /// </summary>
    public static bool cursorIsFrozen = false;
    public static void FreezeAppCursor()
    {
      cursorIsFrozen = true;
    }

    public static void UnFreezeAppCursor()
    {
      cursorIsFrozen = false;
    }

    public static void SetAppCursor(Cursor cursor)
    {
      if (cursorIsFrozen)
        return;

      // The cursor is applied to the viewport host and the ribbon window together, and only when
      // both exist; otherwise the request is dropped silently.
      if ((GraphicsDocking?.ViewportHost != null) && (RibbonWindowArtToPart != null))
      {
        GraphicsDocking.ViewportHost.Cursor = cursor;
        RibbonWindowArtToPart.Cursor = cursor;
      }
    }

    public static void ResetAppArrowCursor()
    {
      if (cursorIsFrozen)
        return;

      // Unlike SetAppCursor, this also needs an active viewport before it restores the arrow.
      if ((Global.ActiveViewport != null) && (GraphicsDocking?.ViewportHost != null) && (RibbonWindowArtToPart != null))
      {
        GraphicsDocking.ViewportHost.Cursor = Cursors.Arrow;
        RibbonWindowArtToPart.Cursor = Cursors.Arrow;
      }
    }

    public static void DrawDebugWindow(bool bPrintScreen, bool center)
		{
		}

		public static void ShowDebugWindow(bool center)
		{
			DebugGraphics.WriteListToFile(false);
		}
  }
}
