/*
 * Saves and exports the open document. The save commands pick a target path, reshape it into the
 * project and document directory layout when a directory-style extension is chosen, and pass it to
 * SaveCyborgPart. Both save paths call CleanupAndPrepareToSaveCyborgPart, which may remove and
 * recreate directories and confirm overwrites, and which returns null when the user declines or a
 * step fails. Global.SaveFileName and Global.OpenContext.IsContextModified hold the shared save
 * state: handlers read and rewrite the name, and a successful save clears the flag. The Dorviria
 * export gathers breps from the selection, stores the chosen document, workspace and element IDs
 * in static fields that it clears first, and queues an ExportTracker job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Reflection;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Threading;

using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Data;

using Teltazo.WPFSubD;
using Teltazo.VPGAGraphics;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;

using ActiproSoftware.Windows.Controls.Ribbon.Input;

using Teltazo.DorviriaAPI;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.WPFBrep;
using Teltazo.SolidsApplications;

namespace Teltazo.WPFTopLevel
{
    #region UISubdApplicationCommands class

    public partial class UISubdApplicationCommands
    {
        /// <summary>
        /// Creates the directory, then sleeps 100 ms and repeats the create up to 10 times until
        /// DirectoryInfo reports that it exists, so the worst case waits about one second. Even
        /// when the first call succeeds, one sleep happens before Exists is checked. On failure the
        /// user is told and false is returned, which the callers treat as a reason to abort the
        /// save.
        /// </summary>
        static public bool CanCreateDirectory(string directory)
        {
            DirectoryInfo di = Directory.CreateDirectory(directory);
            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(100);
                di = Directory.CreateDirectory(directory);
                if (di.Exists)
                    break;
            }
            if (!di.Exists)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("The Directory {0} can not be created.  Check permissions and try again.", directory);
                MessageBox.Show(sb.ToString(), "Unable to Create Directory", System.Windows.MessageBoxButton.OK);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns true only when both calls succeed; when CanRemoveDirectory returns false, the
        /// create step is not attempted.
        /// </summary>
        static public bool CanRemoveAndCreateDirectory(string directory)
        {
            if (!CanRemoveDirectory(directory))
                return false;

            if (!CanCreateDirectory(directory))
                return false;

            return true;
        }
        /// <summary>
        /// Maps a path from the dialog to the file that is actually written, or returns null when a
        /// directory step fails or the user declines. Names ending in .Cyborg3d or .cyborg3d pass
        /// through unchanged. Other names are tested against the _Proj and _Doc suffixes in only
        /// the two casings shown, and any other extension is returned as it is.
        /// </summary>
        static public string CleanupAndPrepareToSaveCyborgPart(string saveFileName, bool saveCommand)
        {
            if (!saveFileName.EndsWith(".Cyborg3d") && !saveFileName.EndsWith(".cyborg3d"))
            {
                // A project name becomes a .Cyborg3d_Doc path inside a new _Cyborg3d_Proj
                // directory, and the next block then runs on that result as well. So
                // C:\Work\Gear.Cyborg3d_Proj ends as
                // C:\Work\Gear_Cyborg3d_Proj\Gear_Cyborg3d_Doc\Gear.Cyborg3d_Root.
                if (saveFileName.EndsWith(".Cyborg3d_Proj") || saveFileName.EndsWith(".cyborg3d_proj"))
                {
                    string proj = Path.GetFileNameWithoutExtension(saveFileName);
                    string directory = Path.GetDirectoryName(saveFileName) + "\\" + proj + "_Cyborg3d_Proj";

                    if (!CanRemoveAndCreateDirectory(directory))
                        return null;

                    saveFileName = directory + "\\" + proj + ".Cyborg3d_Doc";
                }
                // Also reached directly when the user picks a document directory:
                // C:\Work\Gear.Cyborg3d_Doc becomes C:\Work\Gear_Cyborg3d_Doc\Gear.Cyborg3d_Root.
                // The paths are joined with a literal backslash rather than Path.Combine.
                if (saveFileName.EndsWith(".Cyborg3d_Doc") || saveFileName.EndsWith(".cyborg3d_doc"))
                {
                    string doc = Path.GetFileNameWithoutExtension(saveFileName);
                    string directory = Path.GetDirectoryName(saveFileName) + "\\" + doc + "_Cyborg3d_Doc";

                    if (!CanRemoveAndCreateDirectory(directory))
                        return null;

                    saveFileName = directory + "\\" + doc + ".Cyborg3d_Root";
                }
            }

            // Only the Save As route, which passes saveCommand false, asks before replacing an
            // existing file; plain Save goes ahead without asking. After the user confirms, the
            // file is deleted and checked again, and a file that is still present stops the save
            // with null.
            if (!saveCommand && File.Exists(saveFileName))
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("The File {0} already exists.  Should we overrite it?", saveFileName);
                if (MessageBox.Show(sb.ToString(), "Warning File Exists", MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.Cancel)
                    return null;

                File.Delete(saveFileName);
                if (File.Exists(saveFileName))
                {
                    StringBuilder failsb = new StringBuilder();
                    failsb.AppendFormat("The File {0} can not be removed.  Check permissions and try again or delete manually.", saveFileName);
                    MessageBox.Show(failsb.ToString(), "Unable to Delete File", System.Windows.MessageBoxButton.OK);
                    return null;
                }
            }

            return saveFileName;
        }
        /// <summary>
        /// Returns true only when the context is modified and the user answers Yes; an unmodified
        /// context returns false with no prompt. A null SaveFileName selects the never-saved
        /// wording, while an empty string gets the modified wording. No is the default button.
        /// </summary>
        static public bool ShouldSaveBeforeExit()
        {
            if (!Global.OpenContext.IsContextModified)
                return false;

            MessageBoxResult r = MessageBoxResult.Yes;
            if (Global.SaveFileName == null)
                r = MessageBox.Show("File has not been saved.  Do you wish save before close/exit?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            else
                r = MessageBox.Show("File has been modified.  Do you wish save before close/exit?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

            if (r == MessageBoxResult.Yes)
                return true;

            return false;
        }
        /// <summary>
        /// Shows a save dialog, then writes the document through CleanupAndPrepareToSaveCyborgPart
        /// and SaveCyborgPart. OverwritePrompt is off because the preparation step, called with
        /// saveCommand false, asks about an existing file itself. On success the modified flag is
        /// cleared and the path is added to the recent-document list.
        /// </summary>
        static public void SaveAsCurrentContext(out bool canceled)
        {
            // Once the dialog is confirmed, canceled stays false even if preparation returns null.
            // It is set back to true if the save throws.
            canceled = true;
            string saveFileName = "";

            Microsoft.Win32.SaveFileDialog dlg = null;
            dlg = new SaveFileDialog();
            dlg.ValidateNames = true;
            dlg.OverwritePrompt = false;
            dlg.AddExtension = false;
            // With multi-file saving enabled, the dialog offers document-directory,
            // project-directory and single-file choices in that order; otherwise it offers only
            // the single-file choice. AddExtension is false, so no extension is added to the
            // chosen name.
            if (Global.PlatformSettings.EnableMultiFileDirectorySave)
                dlg.Filter = "Cyborg3D Create Document Directory (*_Cyborg3d_Doc/*.Cyborg3d_Root) " +
                              "|*.Cyborg3d_Doc" +
                              "|Cyborg3D Create Project and Document Directory (*_Cyborg3d_Proj/*_Cyborg3d_Doc/*.Cyborg3d_Root) " +
                             "|*.Cyborg3d_Proj" +
                             "|Cyborg3D Portable Document (single file) (*.Cyborg3d) " +
                             "|*.Cyborg3d";
            else
                dlg.Filter = "Cyborg3D Portable Document (single file) (*.Cyborg3d) " +
                             "|*.Cyborg3d";

            // Global.SaveFileName is rewritten before the dialog opens, and restored if the user
            // cancels.
            string previousSaveFileName = Global.SaveFileName;
            // For a name that was already saved, the dialog opens in that name's directory, with
            // the file name shown without its extension.
            if (Global.SaveFileName != null && Global.SaveFileName != "")
            {
                string filePath = Global.SaveFileName;
                string dir = Path.GetDirectoryName(filePath);
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                string newDocDir = null;
                // For a name ending in ".Cyborg3d3d_Doc", the last directory is stripped.
                // C:\Work\Gear_Cyborg3d_Doc\Gear.Cyborg3d3d_Doc gives dir C:\Work\, keeping the
                // trailing separator, and newDocDir C:\Work\Gear.Cyborg3d_Doc. The dialog then
                // opens in C:\Work\.
                if (Global.SaveFileName.EndsWith(".Cyborg3d3d_Doc"))
                {
                    var separators = new char[] { Path.DirectorySeparatorChar };
                    string[] dirArray = dir.Split(separators);
                    string lastDir = dirArray[dirArray.Length - 1];
                    dir = dir.Remove(dir.Length - lastDir.Length, lastDir.Length);
                    newDocDir = dir + Path.GetFileNameWithoutExtension(Global.SaveFileName) + ".Cyborg3d_Doc";
                }
                else
                    newDocDir = Path.Combine(dir, Path.GetFileName(Global.SaveFileName));
                Global.SaveFileName = newDocDir;

                if (Directory.Exists(dir))
                    dlg.InitialDirectory = dir;
                dlg.FileName = fileName;
            }
            // A false or null dialog result both count as cancel, and the earlier name is restored
            // so that the rewrite above does not outlast the dialog.
            bool? ret = dlg.ShowDialog();
            if (ret != true)
            {
                Global.SaveFileName = previousSaveFileName;
                canceled = true;
                return;
            }
            canceled = false;
            saveFileName = dlg.FileName;
            try
            {
                // Passing false makes the preparation step confirm an overwrite; a null result
                // means a directory failed or the user declined.
                saveFileName = CleanupAndPrepareToSaveCyborgPart(saveFileName, false);
                if (saveFileName == null)
                    return;

                SaveCyborgPart(saveFileName);

                Global.OpenContext.IsContextModified = false;
                GlobalFramework.UICallback.AddRecentDocument(saveFileName);
            }
            catch (Exception ex)
            {
                // Any exception from preparation or saving is written to the console and reported
                // only through canceled, with no message box. The modified flag keeps its value
                // because the assignment after SaveCyborgPart is skipped.
                Console.WriteLine(ex.ToString());
                canceled = true;
            }
        }
        /// <summary>
        /// Executed event handler for instance variable SaveAsFileRibbonCmd. Enabled to always execute whether there is a selection or not
        /// </summary>
        private static void saveAsFileRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Acts only for SaveAsFileRibbonCmd; the canceled result is not used here.
            if (e.Command == SaveAsFileRibbonCmd)
            {
                bool canceled;
                SaveAsCurrentContext(out canceled);
            }
        }
        /// <summary>
        /// Executed event handler for instance variable saveAndIncrementFileRibbonCmd.
        /// </summary>
        private static void saveAndIncrementFileRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // With no saved name there is nothing to increment, so the plain save handler runs,
            // which also accepts this command and asks for a name.
            if (Global.SaveFileName == null || Global.SaveFileName == "")
            {
                saveFileRibbonCmd_Execute(sender, e);
                return;
            }

            string previousSaveFileName = Global.SaveFileName;
            string extension = Path.GetExtension(Global.SaveFileName);
            // The extension is located with LastIndexOf and cut off, so C:\Work\Gear__7.Cyborg3d
            // leaves C:\Work\Gear__7 to work on.
            int extensionIdx = Global.SaveFileName.LastIndexOf(extension);
            string fileWithOutExtension = Global.SaveFileName.Remove(extensionIdx);
            int idx = fileWithOutExtension.LastIndexOf("__");
            // The "__" search covers the whole path without its extension, so a "__" in a
            // directory name also counts when the file name has none. C:\a__b\Gear.Cyborg3d fails
            // to parse "b\Gear" and becomes C:\a__b\Gear__1.Cyborg3d.
            if (idx > 0)
            {
                // When the text after the last "__" does not parse as an Int32, "__1" is appended
                // instead. "Gear__7.Cyborg3d" becomes "Gear__8.Cyborg3d", and a name with no "__"
                // gets "__1" before the extension.
                string range = fileWithOutExtension.Substring(idx + 2);
                int val;
                if (int.TryParse(range, out val))
                {
                    // Remove(idx + 2) keeps the "__" and replaces only the number; leading zeros
                    // are lost, so "__07" parses as 7 and becomes "__8".
                    fileWithOutExtension = fileWithOutExtension.Remove(idx + 2);
                    ++val;
                    Global.SaveFileName = fileWithOutExtension + val + extension;
                }
                else
                    Global.SaveFileName = fileWithOutExtension + "__1" + extension;
            }
            else
                Global.SaveFileName = fileWithOutExtension + "__1" + extension;

            // The existence check runs on the incremented name, before the directory rewrite
            // below. OK keeps the new name; Cancel restores the old one and stops.
            if (File.Exists(Global.SaveFileName))
            {
                if (MessageBox.Show(GlobalFramework.UICallback.GetMainWindow() as Window, "File " + Global.SaveFileName + " Already Exists", "Warning", MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.Cancel)
                {
                    Global.SaveFileName = previousSaveFileName;
                    return;
                }
            }

            // A single-file name is saved directly under its new name.
            if (Global.SaveFileName.EndsWith(".Cyborg3d"))
            {
                saveFileRibbonCmd_Execute(sender, e);
                return;
            }
            // A directory-style name is mapped back to a .Cyborg3d_Doc name beside its document
            // directory, for the save handler to rebuild.
            // C:\Work\Gear_Cyborg3d_Doc\Gear__1.Cyborg3d_Root becomes
            // C:\Work\Gear__1.Cyborg3d_Doc, which is then saved as
            // C:\Work\Gear__1_Cyborg3d_Doc\Gear__1.Cyborg3d_Root.
            string dir = Path.GetDirectoryName(Global.SaveFileName);
            var separators = new char[] { Path.DirectorySeparatorChar };
            string[] dirArray = dir.Split(separators);
            string lastDir = dirArray[dirArray.Length - 1];

            Global.SaveFileName = dir.Remove(dir.Length - lastDir.Length, lastDir.Length) + Path.GetFileNameWithoutExtension(Global.SaveFileName) + ".Cyborg3d_Doc";

            saveFileRibbonCmd_Execute(sender, e);
        }
        // check for serialization
        static public bool IsSerializable(object obj)
        {
            // Returns true when the object implements ISerializable or when its runtime type
            // carries [Serializable]. A null obj fails the first test and then throws
            // NullReferenceException at GetType.
            if (obj is System.Runtime.Serialization.ISerializable)
                return true;
            return Attribute.IsDefined(obj.GetType(), typeof(System.SerializableAttribute));
        }
        /// <summary>
        /// Executed event handler for instance variable saveFileRibbonCmd and shortcut CTRL + S
        /// </summary>
        private static void saveFileRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Acts only for the save and save-and-increment commands. It saves to
            // Global.SaveFileName, or asks for a path first when there is none. Passing true to
            // the preparation step skips the overwrite question, so an existing target is replaced
            // without asking.
            object parameter = e.Parameter;
            string saveFileName = "";

            if (e.Command == SaveFileRibbonCmd || e.Command == SaveAndIncrementFileRibbonCmd)
            {
                if (Global.SaveFileName == null || Global.SaveFileName == "")
                {
                    Microsoft.Win32.SaveFileDialog dlg = null;
                    dlg = new SaveFileDialog();
                    dlg.AddExtension = true;
                    dlg.ValidateNames = true;
                    dlg.OverwritePrompt = false;
                    // Here the project-directory choice comes first and is the default extension,
                    // and AddExtension is true, so a name typed without an extension gets one
                    // added by the dialog.
                    if (Global.PlatformSettings.EnableMultiFileDirectorySave)
                    {
                        dlg.DefaultExt = "*.Cyborg3d_Proj";
                        dlg.Filter = "Cyborg3D Create Project and Document Directory (*_Cyborg3d_Proj/*_Cyborg3d_Doc " +
                                    "|*.Cyborg3d_Proj" +
                                    "|Cyborg3D Create Document Directory (*_Cyborg3d_Doc) " +
                                    "|*.Cyborg3d_Doc" +
                                    "|Cyborg3D Portable Document (single file) (*.Cyborg3d) " +
                                    "|*.Cyborg3d";
                    }
                    else
                    {
                        dlg.DefaultExt = "*.Cyborg3d";
                        dlg.Filter =
                                    "Cyborg3D Portable Document (single file) (*.Cyborg3d) " +
                                    "|*.Cyborg3d";
                    }
                    bool? ret = dlg.ShowDialog();
                    if (ret != true)
                        return;  // Not specified...just return
                    saveFileName = dlg.FileName;
                    if (saveFileName == null)
                        return;

                }
                else
                    saveFileName = Global.SaveFileName;

                GlobalFramework.UICallback.SetBusyCursor();
                saveFileName = CleanupAndPrepareToSaveCyborgPart(saveFileName, true);
                try
                {
                    SaveCyborgPart(saveFileName);

                    Global.OpenContext.IsContextModified = false;
                    if (e != null)
                        GlobalFramework.UICallback.AddRecentDocument(saveFileName);
                    return;
                }
                catch (Exception ex)
                {
                    // A failure is logged and reported to the user with the path. The modified
                    // flag stays set because the assignment after SaveCyborgPart is not reached.
                    Console.WriteLine(ex.ToString());
                    MessageBox.Show(GlobalFramework.UICallback.GetMainWindow() as Window, "The file " + saveFileName + " could not be saved.", "Error");
                    return;
                }
                finally
                {
                    // Restores the cursor on both the success and the failure return from the try
                    // block.
                    GlobalFramework.UICallback.SetDefaultCursor();
                }
            }
        }
        /// <summary>
        /// Clears the Dorviria target so the next export starts with no document, workspace or
        /// element.
        /// </summary>
        public static void Reset()
        {
            dorviriaDocumentID = null;
            dorviriaWorkspaceID = null;
            dorviriaElementID = null;
        }
        /// <summary>
        /// Gathers selected and edited breps, reference targets and converted SubD objects into
        /// three parallel arrays that keep brep, name and placement at the same index. It then lets
        /// the user pick or create a Dorviria document and starts a translator export of a local
        /// STEP file. Returns that local path, or null when authorization, document listing or the
        /// translator check stops it. The chosen IDs are left in the static fields.
        /// </summary>
        static private string OnExportDorviria(object sender, ExecutedRoutedEventArgs e, bool selectedOnly)
        {
            // breps holds only the SubD conversions this method creates, and it is disposed in the
            // finally block. Breps taken from brep and reference objects go only into allBreps and
            // are not disposed here.
            IwTArray<IwBrep> breps = new IwTArray<IwBrep>();
            IwTArray<IwBrep> allBreps = new IwTArray<IwBrep>();
            IwTArray<string> allBrepNames = new IwTArray<string>();
            IwTArray<IwAxis2Placement> allBrepPlacements = new IwTArray<IwAxis2Placement>();

            string fileName = "";
            try
            {
                GlobalFramework.UICallback.SetBusyCursor();

                GraphicObject editObj = Global.OpenContext.GraphicObjContainer.EditObject;

                IwTArray<VPGABrepObject> brepObjs = Global.OpenContext.ObjectExec.GetAllSelectedBrepObjects();
                if (editObj != null && editObj is VPGABrepObject)
                    brepObjs.Add(editObj as VPGABrepObject);

                foreach (VPGABrepObject brp in brepObjs)
                {
                    IwBrep b = brp.Brep;
                    IwAxis2Placement placement = brp.NodePlacement;
                    allBreps.Add(b);
                    allBrepNames.Add(brp.Name);
                    allBrepPlacements.Add(placement);
                }

                IwTArray<VPGARefObject> refObjs = Global.OpenContext.ObjectExec.GetAllSelectedRefObjects();
                if (editObj != null && editObj is VPGARefObject)
                    refObjs.Add(editObj as VPGARefObject);

                // A reference contributes the brep of the object it refers to, but its own name
                // and placement; a reference to anything other than a brep object adds nothing.
                foreach (VPGARefObject refO in refObjs)
                {
                    VPGABrepObject b = refO.ObjectBeingReferenced as VPGABrepObject;
                    if (b != null)
                    {
                        IwBrep bre = b.Brep;
                        IwAxis2Placement placement = refO.NodePlacement;
                        allBreps.Add(bre);
                        allBrepNames.Add(refO.Name);
                        allBrepPlacements.Add(placement);
                    }
                }

                IwTArray<VPGASubDObject> subdObjs = Global.OpenContext.ObjectExec.GetAllSelectedSubDObjects();
                if (editObj != null && editObj is VPGASubDObject)
                    subdObjs.Add(editObj as VPGASubDObject);

                foreach (VPGASubDObject subd in subdObjs)
                {
                    // Each SubD is converted to a new brep, which is also recorded in breps so
                    // that it is disposed at the end.
                    IwBrep bri = subd.CreateBrepFromSubDWithProgress(SubDConversionType.IW_CONVERSION_SUMMARY_LINES_LINEARIZE,
                                                   IwSSExec.SubDQuality.IW_SSQ_HIGH, -1, -1, false);
                    breps.Add(bri);
                    allBreps.Add(bri);
                    allBrepNames.Add(subd.Name);
                    allBrepPlacements.Add(subd.NodePlacement);
                }

                // The IDs are cleared before authorization, so a canceled or failed run leaves no
                // target from an earlier export.
                dorviriaDocumentID = null;
                dorviriaWorkspaceID = null;
                dorviriaElementID = null;

                IwDorviRiaAPICall api = IwDorviRiaAPICall.Instance;
                api.GetOrAuthorizeToken();
                // An Error status ends the export with null; the finally block still restores the
                // cursor and disposes the conversions.
                if (api.Status == DorviriaOAuthStatus.Error)
                    return null;   // Canceled authorized click...just return

                GlobalFramework.UICallback.SetBusyCursor();

                api.ResetURL();
                // need DorviriaDocument on open, owner = user
                IwStatus status = api.GetAndParseDocumentsStream(null);
                GlobalFramework.UICallback.SetDefaultCursor();
                // Any listing status other than IW_SUCCESS ends the export with null.
                if (status != IwStatus.IW_SUCCESS)
                    return null;

                List<string> docNames = new List<string>();
                for (int i = 0; i < api.DocumentNames.Size; ++i)
                    docNames.Add(api.DocumentNames[i]);

                WpfDorviriaDocumentSelection wpfDorviria = new WpfDorviriaDocumentSelection(docNames);
                wpfDorviria.Owner = GlobalFramework.UICallback.GetMainWindow() as Window;
                wpfDorviria.ShowDialog();
                // The typed name is appended directly to the path from GetLocalUserAppDataPath. A
                // name not ending in .stp or .step, in any case, gets ".STEP", so "Bracket"
                // becomes that path followed by Bracket.STEP.
                fileName = GlobalFramework.UICallback.GetLocalUserAppDataPath() + wpfDorviria.FileName.Text;
                if (!fileName.ToLower().EndsWith(".stp") && !fileName.ToLower().EndsWith(".step"))
                    fileName += ".STEP";
                // An index inside the listed documents selects an existing document and looks up
                // its workspace and blob element from the dialog's indices. An index at or past
                // the end creates a new document. A negative index sets no IDs, so they stay null.
                int selectedDocumentIdx = wpfDorviria.SelectedDocument;
                if (selectedDocumentIdx >= 0 && selectedDocumentIdx < api.DocumentNames.Size)
                {
                    dorviriaDocumentID = api.DocumentIDs[selectedDocumentIdx];
                    dorviriaWorkspaceID = api.GetWorkspaceIDFromDocumentAndIndex(dorviriaDocumentID, wpfDorviria.SelectedWorkspace);
                    dorviriaElementID = api.GetElementIDFromWorkspaceWithTypeAndIndex(dorviriaWorkspaceID, DorviRiaElementType.Blob, wpfDorviria.SelectedElement);
                }
                else if (selectedDocumentIdx >= api.DocumentNames.Size) //Create New Document on Exit
                {
                    string DocName = wpfDorviria.FileName.Text;
                    string pNewDlementID;
                    string pNewDocumentID;
                    string pNewWorkspaceID;
                    // New documents are private only in the demo version.
                    bool bIsPrivate = true;
                    if (!Global.IsDemoVersion)
                        bIsPrivate = false;
                    IwStatus iwstatus = api.CreateNewDocumentHttpRequest(DocName, DorviRiaOwnerType.user, bIsPrivate, out pNewDlementID, out pNewDocumentID, out pNewWorkspaceID);
                    // On failure the tokens are refreshed with GetTokens(true) and the request is
                    // sent once more; its out values are used whatever that second call returns.
                    if (iwstatus != IwStatus.IW_SUCCESS)
                    {
                        api.GetTokens(true);
                        api.CreateNewDocumentHttpRequest(DocName, DorviRiaOwnerType.user, bIsPrivate, out pNewDlementID, out pNewDocumentID, out pNewWorkspaceID);
                    }
                    dorviriaDocumentID = pNewDlementID;
                    dorviriaWorkspaceID = pNewWorkspaceID;
                    dorviriaElementID = null; //blobs exports don't want an Element ID. 
                }


                Window mainWindow = GlobalFramework.UICallback.GetMainWindow() as Window;
                GlobalFramework.UICallback.SetBusyCursor();
                Global.RepaintAllViews();
                if (!Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.ExportTranslator) && !Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.ExportTranslatorArchitect))
                {
                    if (fileName.ToLower().EndsWith(".sat") || fileName.ToLower().EndsWith(".stp") || fileName.ToLower().EndsWith(".step") || fileName.ToLower().EndsWith(".igs") || fileName.ToLower().EndsWith(".iges") || fileName.ToLower().EndsWith("3dm"))
                    {
                        // The translator executable is looked up by a relative path, so it has to
                        // sit in the process's current working directory.
                        if (!File.Exists("nPowerTranslator.exe"))
                        {
                            MessageBox.Show(mainWindow, "Please move the necessary files from the CADTranslator directory into your working executable directory.", "Error: Translator Not Found");
                            return null;
                        }

                        string savePath = fileName;

                        string[] stringSeparators = new string[] { @"\", @"//", @"\\", @"////" };
                        // The last path segment becomes the export name, so a path ending in
                        // \Local\Bracket.STEP gives "Bracket.STEP".
                        string exportName = fileName.Split(stringSeparators, StringSplitOptions.None).Last();

                        FileTransInfo job = new FileTransInfo(savePath, exportName, true);
                        job.units = 9;

                        // fileName was forced above to end in .stp, .step or .STEP, so on this
                        // route the chain always picks STEP_EXPORT; the SAT, IGES and 3dm branches
                        // and the final error are not reached from here.
                        if (fileName.ToLower().EndsWith(".sat"))
                        {
                            job.OutputType = ExportType.SAT_EXPORT;
                        }
                        else if (fileName.ToLower().EndsWith(".stp") || fileName.ToLower().EndsWith(".step"))
                        {
                            job.OutputType = ExportType.STEP_EXPORT;
                        }
                        else if (fileName.ToLower().EndsWith(".igs") || fileName.ToLower().EndsWith(".iges"))
                        {
                            job.OutputType = ExportType.IGES_EXPORT;
                        }
                        else if (fileName.ToLower().EndsWith("3dm"))
                        {
                            job.OutputType = ExportType.RHINO_EXPORT;
                        }
                        else
                        {
                            MessageBox.Show(mainWindow, "Unknown Export type, Please try again.", "Error");
                            return null;
                        }

                        if (!selectedOnly)
                        {
                            // Visible top-level objects are added to the selection only when
                            // exporting everything. The Dorviria command always passes true.
                            foreach (GraphicObject graphicObj in Global.OpenContext.GraphicObjContainer.Children)
                            {
                                if (graphicObj != null && graphicObj.IsVisible)
                                    Global.OpenContext.ObjectExec.Select(graphicObj, SelectAction.ADD_TO_SELECTION_LIST);
                            }
                        }

                        // File exists in this path
                        GlobalFramework.UICallback.ExportTrackerWindow = new ExportTracker();
                        // The tracker created just above replaces any earlier one held by
                        // UICallback. The job is queued and started with the model units and the
                        // three parallel arrays gathered above.
                        GlobalFramework.UICallback.SetBusyCursor();
                        (GlobalFramework.UICallback.ExportTrackerWindow as ExportTracker).AddJob(job);
                        (GlobalFramework.UICallback.ExportTrackerWindow as ExportTracker).StartExport(Global.OpenContext.ModelUnits, false, false, allBreps, allBrepNames, allBrepPlacements);
                    }
                    else
                    {
                        MessageBox.Show(mainWindow, "Unknown Export Type", "Error");
                    }
                }
                else
                {
                    MessageBox.Show(mainWindow, "Unknown Export Type", "Error");
                }
            }
            finally
            {
                // Runs on every exit from the try block, including the null returns, and disposes
                // only the SubD conversions held in breps.
                breps.DisposeContents<IwBrep>();
                GlobalFramework.UICallback.SetDefaultCursor();
            }
            GlobalFramework.UICallback.SetDefaultCursor();

            return fileName;
        }
        /// <summary>
        /// Blocks export in the demo version; otherwise calls OnExportBoth with selectedOnly true.
        /// </summary>
        static private void OnExportSelected_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (Global.IsDemoVersion)
            {
                GlobalFramework.UICallback.DisplayMessage("Unable to Export", "Cyborg3D Demo software has Export functionality disabled.  Please contact TeltaZo to purchase this software.");
                return;
            }

            OnExportBoth(sender, e, true);
        }
        /// <summary>
        /// Enables export when the container holds any object; otherwise Handled stays false, so
        /// the query can reach another handler.
        /// </summary>
        static private void OnExport_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (Global.OpenContext.GraphicObjContainer.GetAllObjects().Size > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
        }
        /// <summary>
        /// Same pattern, but enabled only when the current selection holds at least one graphic
        /// object.
        /// </summary>
        static private void OnExportSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (Global.OpenContext.ObjectExec.GetSelectedGraphicObjects().Size > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
        }
        /// <summary>
        /// This is enabled for the same objects OnExportDorviria collects. A reference to a non-brep
        /// object enables it but exports nothing.
        /// </summary>
        static private void OnExportToDorviria_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            IwTArray<VPGABrepObject> brepObjs = Global.OpenContext.ObjectExec.GetAllSelectedBrepObjects();
            IwTArray<VPGASubDObject> subDObjs = Global.OpenContext.ObjectExec.GetAllSelectedSubDObjects();
            IwTArray<VPGARefObject> refObjs = Global.OpenContext.ObjectExec.GetAllSelectedRefObjects();

            if (brepObjs.Size > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
            if (subDObjs.Size > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
            if (refObjs.Size > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
            GraphicObject editObj = Global.OpenContext.GraphicObjContainer.EditObject;
            // The is tests are false for a null edit object, so with nothing selected and nothing
            // being edited the command stays disabled.
            if (editObj is VPGABrepObject || editObj is VPGASubDObject || editObj is VPGARefObject)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
        }
        /// <summary>
        /// Runs the Dorviria export with selectedOnly true and discards the returned path; unlike
        /// the other two export handlers shown, it makes no demo-version check here.
        /// </summary>
        static private void OnExportToDorviria_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OnExportDorviria(sender, e, true);
        }
        /// <summary>
        /// Blocks export in the demo version; otherwise calls OnExportBoth with selectedOnly false.
        /// </summary>
        static private void OnExportExecute(object sender, ExecutedRoutedEventArgs e)
        {
            if (Global.IsDemoVersion)
            {
                GlobalFramework.UICallback.DisplayMessage("Unable to Export", "Cyborg3D Demo software has Export functionality disabled.  Please contact TeltaZo to purchase this software.");
                return;
            }

            OnExportBoth(sender, e, false);
        }
        /// <summary>
        /// Adapts an EventArgs-style handler to OnImportExecuteDoWork. The sender is cast with as,
        /// so a sender that is not a FileTransInfo arrives as null.
        /// </summary>
        static public void OpenWrapper(object sender, EventArgs e)
        {
            OnImportExecuteDoWork(sender as FileTransInfo);
        }
    }
    #endregion
}
