/*
 * Keeps the application's single active UI customization and moves it to and from XML files,
 * including named profiles kept in a per-user folder. GetSingleton loads the current file lazily,
 * or falls back to factory defaults. Editors work on a copy from CreateWorkingCopy and hand it
 * back through CommitWorkingCopy, which replaces the shared instance, saves it and raises
 * CustomizationChanged. Every load, copy and save goes through EnsureProfileIsValid, which fills
 * in missing parts and applies schema upgrades. The rest of the class builds the default context
 * menus and shortcuts, resolves which editing context is active, and runs commands bound to
 * keyboard shortcuts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// The instance holds one complete profile: the context customization, ribbon layout, quick
    /// access list and persistent toolbars. The static members manage the one shared instance and
    /// its files.
    /// </summary>
    [Serializable]
    public class CustomizeUI
    {
        /// <summary>
        /// Stored in every saved profile. EnsureProfileIsValid compares a file's stored value
        /// against this constant to choose upgrade steps, then stamps the profile with it. The
        /// quick-access cleanup runs for any stored value below this constant.
        /// </summary>
        public const int CurrentSchemaVersion = 6;

        /// <summary>
        /// Raised after CommitWorkingCopy or RestoreFactoryDefaults has replaced the shared
        /// instance, so listeners can rebuild menus from GetSingleton.
        /// </summary>
        public static event Action CustomizationChanged;
        public static event Action CustomizeModeChanged;

        /// <summary>
        /// The shared instance. GetSingleton creates it on first access; CommitWorkingCopy and
        /// RestoreFactoryDefaults replace it as a whole rather than editing it in place.
        /// </summary>
        private static CustomizeUI m_customUI;
        /// <summary>
        /// The layout registered through RegisterDefaultRibbonLayout. It is only read through
        /// CreateDefaultRibbonLayout, which hands out copies, so no profile ever holds this
        /// instance itself.
        /// </summary>
        private static RibbonLayoutDefinition defaultRibbonLayout;
        private static bool isCustomizeModeActive;

        public static bool IsCustomizeModeActive
        {
            get
            {
                return isCustomizeModeActive;
            }
            set
            {
                // Assigning the value the property already holds does nothing, so
                // CustomizeModeChanged fires only on a real change.
                if (isCustomizeModeActive == value)
                {
                    return;
                }

                isCustomizeModeActive = value;
                CustomizeModeChanged?.Invoke();
            }
        }

        /// <summary>
        /// XmlSerializer overwrites this with the value stored in a file. A file written under an
        /// older schema therefore arrives below CurrentSchemaVersion, and the next
        /// EnsureProfileIsValid runs its upgrade steps.
        /// </summary>
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>
        /// Named profiles live in their own subfolder of the local user data path. Serialize
        /// creates the folder on the first save, which is why ListProfileNames has to allow for it
        /// being absent.
        /// </summary>
        private static string ProfilesDirectory
        {
            get
            {
                return Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "UIProfiles");
            }
        }

        /// <summary>
        /// Turns a profile name into a file name. It trims the name and replaces each character the
        /// platform forbids in file names with an underscore; null becomes an empty string. For
        /// example, "  a/b " becomes "a_b". The mapping is many-to-one, so "a/b" and "a_b" address
        /// the same file.
        /// </summary>
        private static string SanitizeProfileName(string profileName)
        {
            string cleaned = (profileName ?? string.Empty).Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                cleaned = cleaned.Replace(invalid, '_');
            }
            return cleaned;
        }

        /// <summary>
        /// A null or blank name is not rejected here. It resolves to a file whose name is just the
        /// profile extension, so the public callers check names themselves where it matters.
        /// </summary>
        private static string GetProfileFilePath(string profileName)
        {
            return Path.Combine(ProfilesDirectory, SanitizeProfileName(profileName) + ".Cyborg3DUI");
        }

        /// <summary>
        /// Returns the names taken from the profile files on disk, sorted without regard to case.
        /// Because they come from file names, they are the sanitized forms: a profile saved as
        /// "a/b" is listed as "a_b". A missing folder gives an empty list.
        /// </summary>
        public static List<string> ListProfileNames()
        {
            List<string> names = new List<string>();
            if (!Directory.Exists(ProfilesDirectory))
            {
                return names;
            }

            foreach (string path in Directory.GetFiles(ProfilesDirectory, "*.Cyborg3DUI"))
            {
                names.Add(Path.GetFileNameWithoutExtension(path));
            }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// Blank or whitespace-only names report false without touching the disk.
        /// </summary>
        public static bool ProfileExists(string profileName)
        {
            return !string.IsNullOrWhiteSpace(profileName)
                && File.Exists(GetProfileFilePath(profileName));
        }

        /// <summary>
        /// Writes a named profile. It serializes a validated copy, so the caller's object is left
        /// unchanged. The copy stores the name exactly as given, while the file name is the
        /// sanitized form. An existing file with the same sanitized name is overwritten.
        /// </summary>
        public static void SaveProfile(string profileName, CustomizeUI profile)
        {
            if (string.IsNullOrWhiteSpace(profileName))
            {
                throw new ArgumentException("A profile name is required.", "profileName");
            }
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            // The copy constructor already runs EnsureProfileIsValid. The second call below comes
            // after ProfileName is set, and is cheap because the schema is already current.
            CustomizeUI snapshot = new CustomizeUI(profile);
            snapshot.ProfileName = profileName;
            snapshot.EnsureProfileIsValid();
            Serialize(GetProfileFilePath(profileName), snapshot);
        }

        /// <summary>
        /// Reads a named profile and returns a fresh copy of it, not attached to the shared
        /// instance. Throws FileNotFoundException when there is no file, and InvalidDataException
        /// when deserialization yields no profile. Errors from XmlSerializer itself propagate to
        /// the caller.
        /// </summary>
        public static CustomizeUI LoadProfile(string profileName)
        {
            string path = GetProfileFilePath(profileName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(
                    "The selected profile could not be found.", path);
            }

            CustomizeUI profile = Deserialize(path);
            if (profile == null)
            {
                throw new InvalidDataException(
                    "The selected profile file does not contain a customization profile.");
            }

            // The profile is validated before the enabled flag is forced on, so the quick access
            // defaults are applied from the file's stored state. Forcing the flag on matters
            // because CommitWorkingCopy treats a disabled profile as a request to restore factory
            // defaults.
            profile.EnsureProfileIsValid();
            profile.IsCustomizationEnabled = true;
            // The returned copy carries the name the caller asked for, not whatever ProfileName
            // was stored in the file.
            return new CustomizeUI(profile) { ProfileName = profileName };
        }

        /// <summary>
        /// Loads the named profile and commits it, which saves it as the current UI and raises
        /// CustomizationChanged. Exceptions from LoadProfile propagate, and the shared instance is
        /// then left as it was.
        /// </summary>
        public static void ActivateProfile(string profileName)
        {
            CommitWorkingCopy(LoadProfile(profileName));
        }

        /// <summary>
        /// Deleting a profile that does not exist does nothing. The shared instance is not affected
        /// even if it was loaded from this profile.
        /// </summary>
        public static void DeleteProfile(string profileName)
        {
            string path = GetProfileFilePath(profileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Lazily creates the shared instance. A missing or empty current-profile file gives
        /// factory defaults. A file that fails to deserialize is renamed aside and also gives
        /// defaults. Whatever source is used, the result is validated before it is cached.
        /// </summary>
        public static CustomizeUI GetSingleton
        {
            get
            {
                if (m_customUI == null)
                {
                    string profilePath = Path.Combine(GlobalCore.GetLocalUserAppDataPath(),
                        "PowerSurfacing_CurrentUI.Cyborg3DUI");
                    try
                    {
                        if (IsReadableProfileFile(profilePath))
                        {
                            m_customUI = Deserialize(profilePath);
                        }
                    }
                    catch
                    {
                        // Deserialization threw, so the file is moved out of the way. This keeps
                        // the next start from failing on the same file, and lets the next save
                        // write a fresh one.
                        m_customUI = null;
                        QuarantineUnreadableProfile(profilePath);
                    }

                    if (m_customUI == null)
                    {
                        m_customUI = new CustomizeUI();
                    }

                    // Runs on freshly deserialized data, upgrading an older schema and replacing
                    // null collections before any caller sees the instance.
                    m_customUI.EnsureProfileIsValid();
                }

                return m_customUI;
            }
        }

        /// <summary>
        /// Only checks that the file exists and is not empty. Content errors surface later as
        /// exceptions from Deserialize.
        /// </summary>
        private static bool IsReadableProfileFile(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            FileInfo profileFile = new FileInfo(path);
            if (profileFile.Length == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Renames the file by appending ".corrupt-" and a local timestamp to the second,
        /// overwriting any earlier file with that name. Any failure is swallowed, so startup
        /// carries on with defaults even if the rename fails.
        /// </summary>
        private static void QuarantineUnreadableProfile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }

                string quarantinePath = path + ".corrupt-" +
                    DateTime.Now.ToString("yyyyMMddHHmmss");
                File.Move(path, quarantinePath, true);
            }
            catch
            {
                // Keep startup resilient if quarantine cannot be completed.
            }
        }

        /// <summary>
        /// XmlSerializer builds the object through the parameterless constructor and then applies
        /// the stored values. Parse errors propagate to the caller.
        /// </summary>
        private static CustomizeUI Deserialize(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(CustomizeUI));
                return deserializer.Deserialize(stream) as CustomizeUI;
            }
        }

        /// <summary>
        /// Writes to a temporary file first and then swaps it in, so a failed serialization leaves
        /// the previous file intact; only the leftover temporary file remains.
        /// </summary>
        private static void Serialize(string path, CustomizeUI customization)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string temporaryPath = path + ".tmp";
            using (FileStream stream = File.Create(
                temporaryPath, 1024, FileOptions.SequentialScan))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(CustomizeUI));
                serializer.Serialize(stream, customization);
            }

            if (File.Exists(path))
            {
                try
                {
                    // Replaces the existing file with the temporary one in a single call. If the
                    // file system refuses, the fallback below copies over the target and then
                    // deletes the temporary file.
                    File.Replace(temporaryPath, path, null);
                }
                catch
                {
                    File.Copy(temporaryPath, path, true);
                    File.Delete(temporaryPath);
                }
            }
            else
            {
                // No target yet, so the temporary file is simply renamed into place.
                File.Move(temporaryPath, path);
            }
        }

        /// <summary>
        /// Returns a new list on each call, so profiles never share the default list.
        /// </summary>
        private static List<string> CreateDefaultQuickAccessCommands()
        {
            return new List<string>
            {
                "PlatformSettingsCommand",
                "DocumentSettingsCommand",
                "CustomizeUserInterfaceCommand"
            };
        }

        /// <summary>
        /// Without a registered default this gives an empty layout, which EnsureProfileIsValid
        /// accepts. Any profile created before registration therefore keeps an empty ribbon until
        /// RegisterDefaultRibbonLayout fills the shared instance.
        /// </summary>
        private static RibbonLayoutDefinition CreateDefaultRibbonLayout()
        {
            return defaultRibbonLayout == null
                ? new RibbonLayoutDefinition()
                : new RibbonLayoutDefinition(defaultRibbonLayout);
        }

        /// <summary>
        /// Records the application's default ribbon. Null or empty layouts are ignored, so an
        /// earlier registration stays in place. If the shared instance has no ribbon items, it
        /// receives a copy and is saved. Calling this loads the shared instance from disk if that
        /// has not happened yet.
        /// </summary>
        public static void RegisterDefaultRibbonLayout(RibbonLayoutDefinition layout)
        {
            if (layout == null || !layout.HasItems)
            {
                return;
            }

            // Stored as a validated copy, so later changes to the caller's layout do not reach the
            // default.
            defaultRibbonLayout = new RibbonLayoutDefinition(layout);
            defaultRibbonLayout.EnsureValid();

            CustomizeUI customization = GetSingleton;
            if (customization.RibbonLayout == null || !customization.RibbonLayout.HasItems)
            {
                customization.RibbonLayout = CreateDefaultRibbonLayout();
                customization.EnsureProfileIsValid();
                // Saves without the factory-state flag, so nothing is written if the shared
                // instance has customization disabled; the filled ribbon then lives only in
                // memory.
                SaveUICustomization();
            }
        }

        /// <summary>
        /// Repairs a profile in place so that the rest of the code can rely on it. Customization
        /// and its context list are never null. Every default context is present. Each context has
        /// non-null toolbars, menus and shortcuts. Toolbars have an id, a title and a command list.
        /// A ribbon layout is present. Schema upgrades are applied. Calling it again on a valid,
        /// current profile changes nothing visible, except clearing the shortcut lookup maps.
        /// </summary>
        private void EnsureProfileIsValid()
        {
            // Captured before anything is changed, because SchemaVersion is overwritten at the end
            // and the upgrade steps below depend on the stored value.
            bool upgradingFromOlderSchema = SchemaVersion < CurrentSchemaVersion;

            if (Customization == null)
            {
                Customization = CreateDefaultUI();
            }
            if (string.IsNullOrWhiteSpace(Customization.Name))
            {
                Customization.Name = "Cyborg3D Default";
            }
            if (Customization.CustomizedContexts == null)
            {
                Customization.CustomizedContexts = new IwTArray<CustomizationOfContext>();
            }

            // Merges in any default context the profile lacks, such as a context added after the
            // profile was saved. Contexts that are already present keep the user's settings and
            // are not merged with the defaults.
            foreach (CustomizationOfContext defaultContext in CreateDefaultUI().CustomizedContexts)
            {
                CustomizationOfContext current =
                    Customization.GetRightClickByContext(defaultContext.Context);
                if (current == null)
                {
                    Customization.CustomizedContexts.Add(new CustomizationOfContext(defaultContext));
                }
            }

            foreach (CustomizationOfContext context in Customization.CustomizedContexts)
            {
                if (context.ToolBars == null)
                {
                    context.ToolBars = new IwTArray<IwTArray<string>>();
                }
                if (context.ContextMenus == null)
                {
                    context.ContextMenus = new IwTArray<IwTArray<string>>();
                }
                if (context.KeyboardShortCuts == null)
                {
                    context.KeyboardShortCuts =
                        new IwTArray<KeyBoardShortcutCommand>();
                }
                // Drops the cached shortcut lookup, so DoesExecuteKeyboardCommand rebuilds it from
                // the list that may just have changed.
                context.KeyboardShortCutMap = null;
            }

            // The defaults apply in three cases: customization is disabled, the list is null (as
            // for every newly constructed profile), or an older-schema profile has an empty list.
            // An empty list saved under the current schema is kept as the user's choice.
            if (!IsCustomizationEnabled || QuickAccessCommands == null ||
                (upgradingFromOlderSchema && QuickAccessCommands.Count == 0))
            {
                QuickAccessCommands = CreateDefaultQuickAccessCommands();
            }

            if (PersistentToolBars == null)
            {
                PersistentToolBars = new List<CustomToolBarDefinition>();
            }
            // Each missing id gets a new GUID in 32-digit form without hyphens, so every toolbar
            // has a non-blank id after this pass.
            foreach (CustomToolBarDefinition toolBar in PersistentToolBars)
            {
                if (string.IsNullOrWhiteSpace(toolBar.Id))
                {
                    toolBar.Id = Guid.NewGuid().ToString("N");
                }
                if (string.IsNullOrWhiteSpace(toolBar.Title))
                {
                    toolBar.Title = "New Toolbar";
                }
                if (toolBar.CommandNames == null)
                {
                    toolBar.CommandNames = new List<string>();
                }
            }

            // Like the quick access list, an empty ribbon is replaced only when upgrading; under
            // the current schema it is kept.
            if (RibbonLayout == null || (upgradingFromOlderSchema && !RibbonLayout.HasItems))
            {
                RibbonLayout = CreateDefaultRibbonLayout();
            }
            if (upgradingFromOlderSchema)
            {
                if (SchemaVersion < CurrentSchemaVersion)
                {
                    QuickAccessCommands.RemoveAll(commandName =>
                        string.Equals(
                            commandName,
                            "OpenMaterialViewerCommand",
                            StringComparison.Ordinal));
                }
                // A profile stored at schema 4 loses both the quick-access entry above and the
                // ribbon command here. One stored at schema 5 loses only the quick-access entry.
                if (SchemaVersion < 5)
                {
                    RibbonLayout.RemoveCommands("PerspectiveToggleCommand");
                }
            }
            // Runs on every call, whether or not an upgrade happened, so the ribbon is always
            // normalized before use or saving.
            RibbonLayout.EnsureValid();

            // Stamps the profile as current, so the upgrade steps run at most once for each loaded
            // profile.
            SchemaVersion = CurrentSchemaVersion;
        }

        /// <summary>
        /// Adds the default global shortcuts. Going by the argument order of AddKeyboardShortcut,
        /// the three flags are control, alt and shift. The plain arrow keys rotate the view
        /// horizontally and vertically, while Ctrl+Up and Ctrl+Down rotate about Z, and Ctrl+S
        /// toggles sketch visibility.
        /// </summary>
        public void LoadTopLevelShortcuts(CustomizationOfContext topLevel)
        {
            topLevel.KeyboardShortCuts.Add(new KeyBoardShortcutCommand(Key.S,
                "ToggleSketchVisibilityRibbonCmd", true, false, false));
            topLevel.KeyboardShortCuts.Add(new KeyBoardShortcutCommand(Key.Right,
                "HorizRotateNeg10ViewRibbonCmd", false, false, false));
            topLevel.KeyboardShortCuts.Add(new KeyBoardShortcutCommand(Key.Left,
                "HorizRotate10ViewRibbonCmd", false, false, false));
            topLevel.KeyboardShortCuts.Add(new KeyBoardShortcutCommand(Key.Up,
                "VertRotate10ViewRibbonCmd", false, false, false));
            topLevel.KeyboardShortCuts.Add(new KeyBoardShortcutCommand(Key.Down,
                "VertRotateNeg10ViewRibbonCmd", false, false, false));
            // Same key as the plain Up entry above but with control set, so the two shortcuts have
            // different string forms and both survive in the lookup map.
            topLevel.KeyboardShortCuts.Add(new KeyBoardShortcutCommand(Key.Up,
                "ZRotate10ViewRibbonCmd", true, false, false));
            topLevel.KeyboardShortCuts.Add(new KeyBoardShortcutCommand(Key.Down,
                "ZRotateNeg10ViewRibbonCmd", true, false, false));
        }

        /// <summary>
        /// Each array added to ToolBars is one row of the context menu for SubD editing, and rows
        /// appear in the order they are added.
        /// </summary>
        public void LoadSubDContextMenus(CustomizationOfContext rcmSubD)
        {
            IwTArray<string> selectionTools = new IwTArray<string>();
            selectionTools.Add("GeomObjectSelectAnyCommand");
            selectionTools.Add("EdgeLoopSelectionCommand");
            selectionTools.Add("EdgeRingSelectionCommand");
            selectionTools.Add("FaceRingSelectionCommand");
            selectionTools.Add("FaceSelectionCommand");
            selectionTools.Add("EdgeSelectionCommand");
            selectionTools.Add("VertexSelectionCommand");
            rcmSubD.ToolBars.Add(selectionTools);

            IwTArray<string> primaryCommands = new IwTArray<string>();
            primaryCommands.Add("SubDExtrudeCommand");
            primaryCommands.Add("SubDBevelCommand");
            primaryCommands.Add("SubDMakeCreaseEdge");
            primaryCommands.Add("SubDMergeVerticesCommand");
            primaryCommands.Add("SubDQuadFillLaminaLoopsCommand");
            primaryCommands.Add("SubDSubdivideCommand");
            primaryCommands.Add("GeomDeleteCommand");
            rcmSubD.ToolBars.Add(primaryCommands);

            IwTArray<string> secondaryCommands = new IwTArray<string>();
            secondaryCommands.Add("SubDInsertLoopsCommand");
            secondaryCommands.Add("SubDInsertEdgesCommand");
            secondaryCommands.Add("SubDMakeSmoothEdgeCommand");
            secondaryCommands.Add("SubDBridgeCommand");
            secondaryCommands.Add("SubDMakePlanarCommand");
            secondaryCommands.Add("SubDExtendCommand");
            secondaryCommands.Add("GeomEraseCommand");
            rcmSubD.ToolBars.Add(secondaryCommands);
        }

        /// <summary>
        /// Default menu rows for a SubD that edits a reference mesh, the context
        /// ResolveContextForObject picks when IsEditOfReferenceMesh is set.
        /// </summary>
        public void LoadSubDEditOfRefMeshContextMenus(CustomizationOfContext rcmSubD)
        {
            IwTArray<string> primaryCommands = new IwTArray<string>();
            primaryCommands.Add("SubDMergeVerticesCommand");
            primaryCommands.Add("SubDInsertEdgesCommand");
            primaryCommands.Add("SubDInsertLoopsCommand");
            primaryCommands.Add("SubDBridgeCommand");
            primaryCommands.Add("SubDQuadFillLaminaLoopsCommand");
            primaryCommands.Add("SubDExtendCommand");
            rcmSubD.ToolBars.Add(primaryCommands);

            IwTArray<string> secondaryCommands = new IwTArray<string>();
            secondaryCommands.Add("SubDMakePlanarCommand");
            secondaryCommands.Add("CurveSelectedCommand");
            // The array is already attached to the toolbar list, so this entry still appears at
            // the end of its row.
            primaryCommands.Add("GeomDeleteCommand");
            secondaryCommands.Add("GeomEraseCommand");
            rcmSubD.ToolBars.Add(secondaryCommands);
        }

        /// <summary>
        /// Default rows for SubD editing with reference geometry: three rows. Some commands, such
        /// as SubDInsertEdgesCommand, appear in more than one row.
        /// </summary>
        public void LoadREContextMenus(CustomizationOfContext rcmRE)
        {
            IwTArray<string> primaryCommands = new IwTArray<string>();
            primaryCommands.Add("SubDIsolateOpenEdgesCommand");
            primaryCommands.Add("SubDInsertEdgesCommand");
            primaryCommands.Add("SubDMergeVerticesCommand");
            primaryCommands.Add("AddReferenceConstraintCommand");
            primaryCommands.Add("RemoveReferenceConstraintCommand");
            primaryCommands.Add("SubDSmoothCommand");
            primaryCommands.Add("RelaxSelectedCommand");
            rcmRE.ToolBars.Add(primaryCommands);

            IwTArray<string> secondaryCommands = new IwTArray<string>();
            secondaryCommands.Add("DrawEdgesCommand");
            secondaryCommands.Add("PaintFacesCommand");
            secondaryCommands.Add("SubDQuadFillLaminaLoopsCommand");
            secondaryCommands.Add("SubDSmartFillCommand");
            secondaryCommands.Add("SubDBridgeCommand");
            secondaryCommands.Add("SubDExtendCommand");
            secondaryCommands.Add("GeomDeleteCommand");
            rcmRE.ToolBars.Add(secondaryCommands);

            IwTArray<string> tertiaryCommands = new IwTArray<string>();
            tertiaryCommands.Add("SubDInsertEdgesCommand");
            tertiaryCommands.Add("SubDInsertLoopsCommand");
            tertiaryCommands.Add("GeomEraseCommand");
            rcmRE.ToolBars.Add(tertiaryCommands);
        }

        /// <summary>
        /// The no-selection context and the selected-or-hovered context start with the same
        /// commands.
        /// </summary>
        public void LoadObjectLevelContexts(
            CustomizationOfContext rcmObjLevelNoSel,
            CustomizationOfContext rcmObjAreSel)
        {
            IwTArray<string> objectCommands = new IwTArray<string>();
            objectCommands.Add("GeomObjSelectAllCommand");
            objectCommands.Add("GeomObjSelectInvertCommand");
            objectCommands.Add("ZoomSelectedRibbonCmd");
            objectCommands.Add("ZoomAllRibbonCmd");
            objectCommands.Add("DeleteSelectedObjectsRibbonCmd");
            objectCommands.Add("RenameObjectRibbonCmd");
            rcmObjLevelNoSel.ToolBars.Add(objectCommands);
            // The second context gets its own array built from the first list, not the same
            // instance.
            rcmObjAreSel.ToolBars.Add(new IwTArray<string>(objectCommands));
        }

        /// <summary>
        /// Default B-rep rows: a selection-mode row and a row holding only delete.
        /// </summary>
        public void LoadBrepContext(CustomizationOfContext rcmBrep)
        {
            IwTArray<string> selectionCommands = new IwTArray<string>();
            selectionCommands.Add("GeomObjectSelectAnyCommand");
            selectionCommands.Add("FaceSelectionCommand");
            selectionCommands.Add("EdgeSelectionCommand");
            selectionCommands.Add("VertexSelectionCommand");
            rcmBrep.ToolBars.Add(selectionCommands);

            IwTArray<string> deleteCommands = new IwTArray<string>();
            deleteCommands.Add("GeomDeleteCommand");
            rcmBrep.ToolBars.Add(deleteCommands);
        }

        /// <summary>
        /// Default rows for a mesh locked for reverse engineering: face-group selection tools, then
        /// face-group creation tools.
        /// </summary>
        public void LoadLockedMeshContext(CustomizationOfContext rcmMesh)
        {
            IwTArray<string> selectionCommands = new IwTArray<string>();
            selectionCommands.Add("MeshPlanarFaceGroupSelectionRibbonCmd");
            selectionCommands.Add("MeshCylindricalFaceGroupSelectionRibbonCmd");
            selectionCommands.Add("MeshConicalFaceGroupSelectionRibbonCmd");
            selectionCommands.Add("MeshSphericalFaceGroupSelectionRibbonCmd");
            selectionCommands.Add("MeshPlaneCylSphereFaceGroupSelectionRibbonCmd");
            selectionCommands.Add("MeshFaceClusterSelectionRibbonCmd");
            selectionCommands.Add("MeshFaceGroupSelectionRibbonCmd");
            rcmMesh.ToolBars.Add(selectionCommands);

            IwTArray<string> groupCommands = new IwTArray<string>();
            groupCommands.Add("CreatePlanarFaceGroupRibbonCmd");
            groupCommands.Add("CreateCylindricalFaceGroupRibbonCmd");
            groupCommands.Add("CreateOffsetPlanarFaceGroupRibbonCmd");
            groupCommands.Add("CreateOffsetCylindricalFaceGroupRibbonCmd");
            groupCommands.Add("CreateConicalFaceGroupRibbonCmd");
            groupCommands.Add("CreateSphericalFaceGroupRibbonCmd");
            groupCommands.Add("CreateFitSurfaceFaceGroupRibbonCmd");
            groupCommands.Add("CreateUnknownFaceGroupRibbonCmd");
            rcmMesh.ToolBars.Add(groupCommands);
        }

        /// <summary>
        /// Default row for an ordinary, unlocked mesh.
        /// </summary>
        public void LoadMeshContext(CustomizationOfContext rcmMesh)
        {
            IwTArray<string> editCommands = new IwTArray<string>();
            editCommands.Add("FaceSelectionCommand");
            editCommands.Add("ElementSelectionCommand");
            editCommands.Add("GeomDeleteCommand");
            editCommands.Add("EditSelectedMeshFacesRibbonCmd");
            editCommands.Add("HideMeshFacesCommand");
            editCommands.Add("UnHideAllMeshFacesRibbonCmd");
            rcmMesh.ToolBars.Add(editCommands);
        }

        /// <summary>
        /// Default rows for a sketch that has a section polyline: selection, fitting, editing and
        /// constraint rows.
        /// </summary>
        public void LoadSketchWithSectionContext(CustomizationOfContext rcmSketchWithSection)
        {
            IwTArray<string> selectionCommands = new IwTArray<string>();
            selectionCommands.Add("GeomObjectSelectAnyCommand");
            selectionCommands.Add("SectionLineSelectionCommand");
            selectionCommands.Add("SectionArcSelectionRibbonCmd");
            selectionCommands.Add("EdgeSelectionCommand");
            selectionCommands.Add("VertexSelectionCommand");
            selectionCommands.Add("SectionEdgeSelectionCommand");
            selectionCommands.Add("SectionVertexSelectionCommand");
            rcmSketchWithSection.ToolBars.Add(selectionCommands);

            IwTArray<string> fitCommands = new IwTArray<string>();
            fitCommands.Add("SketchFitLineCommand");
            fitCommands.Add("SketchFitCircleCommand");
            fitCommands.Add("SketchFitArcCommand");
            fitCommands.Add("SketchFitNurbCommand");
            fitCommands.Add("SketchLineCommand");
            fitCommands.Add("SketchCenterPointCircleCommand");
            fitCommands.Add("SketchCenterPointArcCommand");
            fitCommands.Add("SketchControlNurbsCommand");
            rcmSketchWithSection.ToolBars.Add(fitCommands);

            IwTArray<string> primaryCommands = new IwTArray<string>();
            primaryCommands.Add("SketchFilletCommand");
            primaryCommands.Add("SketchExtendEdgesCommand");
            primaryCommands.Add("SketchMergeVerticesCommand");
            primaryCommands.Add("SketchDimensionConstraintCommand");
            primaryCommands.Add("SketchThreePointArcCommand");
            primaryCommands.Add("SketchConstructionLineCommand");
            rcmSketchWithSection.ToolBars.Add(primaryCommands);

            IwTArray<string> constraintCommands = new IwTArray<string>();
            constraintCommands.Add("SketchVerticalConstraintCommand");
            constraintCommands.Add("SketchHorizontalConstraintCommand");
            constraintCommands.Add("SketchTangentConstraintCommand");
            constraintCommands.Add("SketchParallelConstraintCommand");
            constraintCommands.Add("SketchEqualConstraintCommand");
            constraintCommands.Add("SketchCollinearCommand");
            rcmSketchWithSection.ToolBars.Add(constraintCommands);
        }

        /// <summary>
        /// Default rows for a sketch without a section polyline.
        /// </summary>
        public void LoadSketchContext(CustomizationOfContext rcmSketch)
        {
            IwTArray<string> primaryCommands = new IwTArray<string>();
            primaryCommands.Add("SketchLineCommand");
            primaryCommands.Add("SketchCenterPointCircleCommand");
            primaryCommands.Add("SketchPolyLineCommand");
            primaryCommands.Add("SketchCenterPointArcCommand");
            primaryCommands.Add("SketchThreePointArcCommand");
            primaryCommands.Add("SketchConstructionLineCommand");
            primaryCommands.Add("SketchPolygonCommand");
            rcmSketch.ToolBars.Add(primaryCommands);

            IwTArray<string> secondaryCommands = new IwTArray<string>();
            secondaryCommands.Add("SketchDimensionConstraintCommand");
            secondaryCommands.Add("SketchEqualValueConstraintCommand");
            secondaryCommands.Add("SketchArcAngleConstraintCommand");
            secondaryCommands.Add("SketchControlNurbsCommand");
            secondaryCommands.Add("SketchInterpolatingNurbsCommand");
            secondaryCommands.Add("SketchTextCommand");
            secondaryCommands.Add("SketchFilletCommand");
            rcmSketch.ToolBars.Add(secondaryCommands);

            IwTArray<string> constraintCommands = new IwTArray<string>();
            constraintCommands.Add("SketchVerticalConstraintCommand");
            constraintCommands.Add("SketchHorizontalConstraintCommand");
            constraintCommands.Add("SketchTangentConstraintCommand");
            constraintCommands.Add("SketchParallelConstraintCommand");
            constraintCommands.Add("SketchPerpendicularConstraintCommand");
            constraintCommands.Add("SketchEqualConstraintCommand");
            constraintCommands.Add("SketchCollinearCommand");
            rcmSketch.ToolBars.Add(constraintCommands);
        }

        /// <summary>
        /// Builds a new default customization on each call, with twelve contexts.
        /// EnsureProfileIsValid calls it to find any contexts a profile lacks, so anything added
        /// here reaches existing profiles only as whole missing contexts.
        /// </summary>
        public NamedCustomization CreateDefaultUI()
        {
            NamedCustomization nc = new NamedCustomization("Cyborg3D Default");
            CustomizationOfContext topLevel =
                new CustomizationOfContext(CustomizationUIContextType.GlobalContext);
            CustomizationOfContext subdContext =
                new CustomizationOfContext(CustomizationUIContextType.SubDEditing);
            CustomizationOfContext subdEditOfRefMeshContext =
                new CustomizationOfContext(CustomizationUIContextType.SubdOfRefMeshEditing);
            CustomizationOfContext reContext =
                new CustomizationOfContext(CustomizationUIContextType.SubDREEditing);
            CustomizationOfContext objLevelContextNoSel =
                new CustomizationOfContext(CustomizationUIContextType.ObjectSelectionContext);
            CustomizationOfContext objLevelContextAreSel =
                new CustomizationOfContext(CustomizationUIContextType.ObjectIsSelectedOrHoveredContext);
            CustomizationOfContext meshContext =
                new CustomizationOfContext(CustomizationUIContextType.MeshEditing);
            CustomizationOfContext lockedMeshContext =
                new CustomizationOfContext(CustomizationUIContextType.LockedMeshEditing);
            CustomizationOfContext sketchContext =
                new CustomizationOfContext(CustomizationUIContextType.SketchEditing);
            CustomizationOfContext brepContext =
                new CustomizationOfContext(CustomizationUIContextType.BrepEditing);
            CustomizationOfContext sketchWithSectionContext =
                new CustomizationOfContext(
                    CustomizationUIContextType.SketchWithSectionEditing);
            // This context gets no Load call below, so it starts with whatever the
            // CustomizationOfContext constructor provides.
            CustomizationOfContext meshFaceGroupContext =
                new CustomizationOfContext(
                    CustomizationUIContextType.MeshFaceGroupEditing);

            // The order of this list is the order GetCustomizationForContext searches, and the
            // global context is first.
            nc.CustomizedContexts.Add(topLevel);
            nc.CustomizedContexts.Add(subdContext);
            nc.CustomizedContexts.Add(subdEditOfRefMeshContext);
            nc.CustomizedContexts.Add(reContext);
            nc.CustomizedContexts.Add(objLevelContextNoSel);
            nc.CustomizedContexts.Add(objLevelContextAreSel);
            nc.CustomizedContexts.Add(meshContext);
            nc.CustomizedContexts.Add(lockedMeshContext);
            nc.CustomizedContexts.Add(sketchContext);
            nc.CustomizedContexts.Add(brepContext);
            nc.CustomizedContexts.Add(sketchWithSectionContext);
            nc.CustomizedContexts.Add(meshFaceGroupContext);

            // The contexts are filled after they have been added to the list. This works because
            // the list holds the same objects that the Load calls fill.
            LoadTopLevelShortcuts(topLevel);
            LoadSubDContextMenus(subdContext);
            LoadSubDEditOfRefMeshContextMenus(subdEditOfRefMeshContext);
            LoadREContextMenus(reContext);
            LoadObjectLevelContexts(objLevelContextNoSel, objLevelContextAreSel);
            LoadMeshContext(meshContext);
            LoadLockedMeshContext(lockedMeshContext);
            LoadBrepContext(brepContext);
            LoadSketchContext(sketchContext);
            LoadSketchWithSectionContext(sketchWithSectionContext);

            return nc;
        }

        public RibbonLayoutDefinition RibbonLayout { get; set; }
            = new RibbonLayoutDefinition();

        /// <summary>
        /// Left null by construction; see the constructor's note. EnsureProfileIsValid fills it
        /// before any other code reads it.
        /// </summary>
        public List<string> QuickAccessCommands { get; set; }

        public List<CustomToolBarDefinition> PersistentToolBars { get; set; }
            = new List<CustomToolBarDefinition>();

        /// <summary>
        /// Set by SaveProfile and LoadProfile. The file name is derived separately and may differ
        /// from this value.
        /// </summary>
        public string ProfileName { get; set; } = string.Empty;

        /// <summary>
        /// Factory defaults. IsCustomizationEnabled starts true, and RestoreFactoryDefaults sets it
        /// to false itself. The quick access list stays unset until EnsureProfileIsValid gives it
        /// the defaults: XmlSerializer builds a read profile through this constructor and adds
        /// the saved commands to any list it already holds.
        /// </summary>
        public CustomizeUI()
        {
            // Both defaults are built fresh. The ribbon is empty if no default layout has been
            // registered yet.
            this.Customization = CreateDefaultUI();
            this.RibbonLayout = CreateDefaultRibbonLayout();
        }

        /// <summary>
        /// Copy constructor to make a deep copy of the incoming
        /// customization.
        /// </summary>
        /// <param name="original">original CustomizeUI object to copy.</param>
        public CustomizeUI(CustomizeUI original)
        {
            // The copy does not run the parameterless constructor. Customization and RibbonLayout
            // are set only by the assignments below, which build new containers instead of sharing
            // the original's.
            this.SchemaVersion = original.SchemaVersion;
            this.IsCustomizationEnabled = original.IsCustomizationEnabled;
            this.ActiveCustomization = original.ActiveCustomization;
            this.ProfileName = original.ProfileName ?? string.Empty;
            // A null source customization gets the defaults rather than a null, so the copy always
            // has a customization.
            this.Customization = original.Customization == null
                ? CreateDefaultUI()
                : new NamedCustomization(original.Customization.Name, original.Customization);
            this.QuickAccessCommands = original.QuickAccessCommands == null
                ? new List<string>()
                : new List<string>(original.QuickAccessCommands);
            // Each toolbar is passed through the CustomToolBarDefinition copy constructor, so
            // edits to a toolbar in one profile do not touch the other's list.
            this.PersistentToolBars = new List<CustomToolBarDefinition>();
            if (original.PersistentToolBars != null)
            {
                foreach (CustomToolBarDefinition toolBar in original.PersistentToolBars)
                {
                    this.PersistentToolBars.Add(new CustomToolBarDefinition(toolBar));
                }
            }
            this.RibbonLayout = original.RibbonLayout == null
                ? CreateDefaultRibbonLayout()
                : new RibbonLayoutDefinition(original.RibbonLayout);
            // The copy leaves at the current schema with all collections filled, whatever the
            // state of the original.
            this.EnsureProfileIsValid();
        }

        /// <summary>
        /// Create a private editable customization session seeded from the
        /// currently committed user interface.
        /// </summary>
        public static CustomizeUI CreateWorkingCopy()
        {
            // Because it is a copy, edits to the working copy are invisible to the rest of the
            // application until CommitWorkingCopy.
            return new CustomizeUI(GetSingleton);
        }

        /// <summary>
        /// Reads a profile from any chosen path. Unlike LoadProfile, it does not assign
        /// ProfileName, so the copy keeps the name stored in the file. Deserialization errors
        /// propagate.
        /// </summary>
        public static CustomizeUI ImportProfile(string path)
        {
            CustomizeUI profile = Deserialize(path);
            if (profile == null)
            {
                throw new InvalidDataException(
                    "The selected file does not contain a customization profile.");
            }

            profile.EnsureProfileIsValid();
            // Set after validation, so the imported profile activates as a customization rather
            // than triggering a factory restore when committed.
            profile.IsCustomizationEnabled = true;
            return new CustomizeUI(profile);
        }

        /// <summary>
        /// Validates the passed object in place and writes it. This differs from SaveProfile, which
        /// serializes a copy. Exporting GetSingleton therefore also validates the live instance.
        /// </summary>
        public static void ExportProfile(string path, CustomizeUI profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            profile.EnsureProfileIsValid();
            Serialize(path, profile);
        }

        /// <summary>
        /// Makes a working copy the live customization. A profile with customization disabled is
        /// treated as a request for factory defaults, and the working copy itself is then ignored.
        /// </summary>
        public static void CommitWorkingCopy(CustomizeUI workingCopy)
        {
            if (workingCopy == null)
            {
                throw new ArgumentNullException("workingCopy");
            }
            if (!workingCopy.IsCustomizationEnabled)
            {
                RestoreFactoryDefaults();
                return;
            }

            // Stores a further copy, so the caller can keep editing the working copy without
            // affecting the live instance.
            m_customUI = new CustomizeUI(workingCopy);
            // IsCustomizationEnabled is true on this path, so the save goes ahead even though the
            // factory-state flag is false. Save failures are swallowed, and the event below still
            // fires.
            SaveUICustomization(false);
            if (CustomizationChanged != null)
            {
                CustomizationChanged();
            }
        }

        /// <summary>
        /// Replaces the live instance with defaults marked as disabled. While disabled,
        /// EnsureProfileIsValid resets the quick access list to the defaults on every call.
        /// </summary>
        public static void RestoreFactoryDefaults()
        {
            m_customUI = new CustomizeUI();
            m_customUI.IsCustomizationEnabled = false;
            // The flag forces the disabled state to be written. Without it, SaveUICustomization
            // would skip the write, and the next start would reload the old customized file.
            SaveUICustomization(true);
            if (CustomizationChanged != null)
            {
                CustomizationChanged();
            }
        }

        public static void AddKeyboardShortcut(CustomizationUIContextType context, Key pressed, string commandName, bool isControl, bool isAlt)
        {
            AddKeyboardShortcut(context, pressed, commandName, isControl, isAlt, false);
        }

        /// <summary>
        /// Binds a key to a command in the live instance, in memory only; nothing is saved here. An
        /// unknown context falls back to the global one through GetCustomizationForContext. A
        /// binding with the same string form is replaced rather than duplicated.
        /// </summary>
        public static void AddKeyboardShortcut(CustomizationUIContextType context, Key pressed, string commandName, bool isControl, bool isAlt, bool isShift)
        {
            CustomizationOfContext co = GetSingleton.GetCustomizationForContext(context);
            if (co == null)
            {
                return;
            }

            // Invalidates the lookup map, so the next DoesExecuteKeyboardCommand rebuilds it and
            // includes the new binding.
            if (co.KeyboardShortCutMap != null)
            {
                co.KeyboardShortCutMap = null;
            }

            KeyBoardShortcutCommand keyBoardShortcutCommand = new KeyBoardShortcutCommand(pressed, commandName, isControl, isAlt, isShift);
            int theIndex = -1;
            // The scan records the last matching index. Only that entry is removed, so any earlier
            // duplicates stay in the list.
            for (int i = 0; i < co.KeyboardShortCuts.Size; i++)
            {
                if (string.Compare(co.KeyboardShortCuts[i].ToString(), keyBoardShortcutCommand.ToString()) == 0)
                {
                    theIndex = i;
                }
            }
            if (theIndex >= 0)
            {
                //
                // we know it exists so lets remove it
                //
                co.KeyboardShortCuts.RemoveAt(theIndex);
            }

            // Appended at the end. DoesExecuteKeyboardCommand lets later entries win, so this
            // binding takes effect over any remaining duplicate.
            co.KeyboardShortCuts.Add(keyBoardShortcutCommand);
        }

        /// <summary>
        /// Runs the command bound to keyString in the given context. Returns true only if a binding
        /// exists, the command is found by name and it can run right now. keyString must match the
        /// string form of KeyBoardShortcutCommand exactly.
        /// </summary>
        public static bool DoesExecuteKeyboardCommand(CustomizationUIContextType context, string keyString)
        {
            CustomizationOfContext co = GetSingleton.GetCustomizationForContext(context);
            if (co == null)
            {
                return false;
            }

            // The map is built lazily and cached on the context until something clears it.
            if (co.KeyboardShortCutMap == null)
            {
                co.KeyboardShortCutMap = new System.Collections.Generic.Dictionary<string, string>();
                foreach (KeyBoardShortcutCommand keyBoardShortCutCommand in co.KeyboardShortCuts)
                {
                    // Bindings with the same key string are resolved in list order, and the later
                    // one replaces the earlier. Duplicates cannot make Add throw.
                    if (co.KeyboardShortCutMap.ContainsKey(keyBoardShortCutCommand.ToString()))
                    {
                        co.KeyboardShortCutMap.Remove(keyBoardShortCutCommand.ToString());
                    }
                    co.KeyboardShortCutMap.Add(keyBoardShortCutCommand.ToString(), keyBoardShortCutCommand.CommandName);
                }
            }

            if (co.KeyboardShortCutMap.ContainsKey(keyString))
            {
                string commandName = co.KeyboardShortCutMap[keyString];

                object uiCmd = GlobalCore.UICallback.GetCommandByName(commandName);
                if (uiCmd != null && GlobalCore.UICallback.CanExecuteCommand(commandName))
                {
                    GlobalCore.UICallback.ExecuteCommand(commandName);
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Maps an editing object to its menu context. SubD objects split three ways: edit of a
        /// reference mesh first, then with reference geometry or without. Sketches split on whether
        /// they have a section polyline. Meshes split on the reverse-engineering lock. Null or any
        /// other object gives Unknown.
        /// </summary>
        public static CustomizationUIContextType ResolveContextForObject(object contextObject)
        {
            VPGASubDObject subDObject = contextObject as VPGASubDObject;
            if (subDObject != null)
            {
                if (subDObject.IsEditOfReferenceMesh)
                {
                    return CustomizationUIContextType.SubdOfRefMeshEditing;
                }

                return subDObject.ReferenceGeometry == null
                    ? CustomizationUIContextType.SubDEditing
                    : CustomizationUIContextType.SubDREEditing;
            }

            VPGASketchObject sketchObject = contextObject as VPGASketchObject;
            if (sketchObject != null)
            {
                return sketchObject.Sketch?.SectionPoly == null
                    ? CustomizationUIContextType.SketchEditing
                    : CustomizationUIContextType.SketchWithSectionEditing;
            }

            // Tested before the general mesh check, so a face group object that is also a mesh
            // object gets this context rather than a mesh one.
            if (contextObject is VPGAMeshFaceGroupObject)
            {
                return CustomizationUIContextType.MeshFaceGroupEditing;
            }

            VPGAMeshObject meshObject = contextObject as VPGAMeshObject;
            if (meshObject != null)
            {
                return meshObject.LockedDownForReverseEngineering
                    ? CustomizationUIContextType.LockedMeshEditing
                    : CustomizationUIContextType.MeshEditing;
            }

            if (contextObject is VPGABrepObject)
            {
                return CustomizationUIContextType.BrepEditing;
            }

            return CustomizationUIContextType.Unknown;
        }

        /// <summary>
        /// The object being edited decides the context. Otherwise the object-level context depends
        /// on whether anything is selected or under the mouse.
        /// </summary>
        public static CustomizationUIContextType ResolveActiveContext()
        {
            CustomizationUIContextType editingContext =
                ResolveContextForObject(Global.CurrentEditingObject);
            if (editingContext != CustomizationUIContextType.Unknown)
            {
                return editingContext;
            }

            // If there is no open context or executor, the comparison is false. Then only an
            // object under the mouse selects the hovered context.
            return Global.OpenContext?.ObjectExec?.GetSelectionCount() > 0 ||
                Global.ObjectUnderMouse != null
                    ? CustomizationUIContextType.ObjectIsSelectedOrHoveredContext
                    : CustomizationUIContextType.ObjectSelectionContext;
        }

        public static void ClearUICustomization()
        {
            RestoreFactoryDefaults();
            GlobalCore.UICallback.DisplayMessage("User Interface Customization",
                "Factory default customization has been restored.");
        }

        /// <summary>
        /// Asks for a file. Cancelling returns without changes. Otherwise the file is imported and
        /// committed, and any failure, from reading through saving, shows one message and leaves
        /// the live instance in place.
        /// </summary>
        public static void LoadUICustomization()
        {
            CustomizeUI customization = GetSingleton;
            string path = AvaloniaDialogs.PickFile("Load UI customization", false, "Cyborg3DUI", null);
            if (path == null)
            {
                return;
            }

            try
            {
                CommitWorkingCopy(ImportProfile(path));
            }
            catch
            {
                GlobalCore.UICallback.DisplayMessage("User Interface Customization",
                    "The selected customization file could not be loaded.");
            }
        }

        /// <summary>
        /// Writes the live instance to a file the user picks, starting in the local user data
        /// folder, and reports success or failure in a message.
        /// </summary>
        public static void SaveAsUICustomization()
        {
            string path = AvaloniaDialogs.PickFile(
                "Save UI customization",
                true,
                "PowerSurfacingUI",
                GlobalCore.GetLocalUserAppDataPath());
            if (path == null)
            {
                return;
            }

            try
            {
                ExportProfile(path, GetSingleton);
                GlobalCore.UICallback.DisplayMessage("User Interface Customization",
                    path + " File has been created.");
            }
            catch
            {
                GlobalCore.UICallback.DisplayMessage("User Interface Customization",
                    "The customization file could not be saved.");
            }
        }

        /// <summary>
        /// Writes the live instance to the current-profile file that GetSingleton reads at startup.
        /// A disabled customization is written only with persistFactoryState. All exceptions are
        /// swallowed, and Serialize's temporary-file step leaves the old file intact.
        /// </summary>
        public static void SaveUICustomization(bool persistFactoryState = false)
        {
            try
            {
                CustomizeUI customization = GetSingleton;
                if (!customization.IsCustomizationEnabled && !persistFactoryState)
                {
                    return;
                }
                customization.EnsureProfileIsValid();
                // Validation runs first, so the file is always written at the current schema.
                Serialize(CurrentProfilePath, customization);
            }
            catch
            {
                // Preserve the current file.
            }
        }

        /// <summary>
        /// The same file GetSingleton reads. Both build the path in the same way and must stay in
        /// step.
        /// </summary>
        private static string CurrentProfilePath
        {
            get
            {
                return Path.Combine(GlobalCore.GetLocalUserAppDataPath(),
                    "PowerSurfacing_CurrentUI.Cyborg3DUI");
            }
        }

        /// <summary>
        /// Carried through copies and files, but GetActiveCustomization does not read it.
        /// </summary>
        public string ActiveCustomization { get; set; }

        public NamedCustomization Customization { get; set; }

        public bool IsCustomizationEnabled { get; set; } = true;

        /// <summary>
        /// Returns Customization directly. Lookups by context go through this method.
        /// </summary>
        public NamedCustomization GetActiveCustomization()
        {
            return this.Customization;
        }

        /// <summary>
        /// Returns the first entry whose context matches. Otherwise it falls back to the global
        /// context through GetRightClickByContext. It returns null only when there is no
        /// customization or no global entry is found.
        /// </summary>
        public CustomizationOfContext GetCustomizationForContext(CustomizationUIContextType context)
        {
            NamedCustomization activeCustomization = GetActiveCustomization();
            if (activeCustomization?.CustomizedContexts != null)
            {
                foreach (CustomizationOfContext customization in activeCustomization.CustomizedContexts)
                {
                    if (customization.Context == context)
                    {
                        return customization;
                    }
                }
            }

            return activeCustomization?.GetRightClickByContext(CustomizationUIContextType.GlobalContext);
        }
    }
}
