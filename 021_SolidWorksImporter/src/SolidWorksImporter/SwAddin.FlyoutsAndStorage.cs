/*
 * Builds the flyout menus that group related modeling commands in the SolidWorks command manager,
 * and saves the add-in's part data into the model document's third-party storage. Each flyout has
 * a pair of methods. The callback fills the flyout with command items, and each item names the
 * add-in methods ExecuteCommand and EnableFunction, with a command label, as its callback strings.
 * The matching enable method turns the flyout's state into 1 or 0 by polling EnableFunction for
 * the commands in it. On the storage side, one method checks whether saved data is present, and
 * another serializes the part's context groups and writes them across one or more named streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

using SolidWorksTools;
using SolidWorksTools.File;

using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace SolidWorksImporter
{
    /// <summary>
    /// Summary description for SolidWorksImporter.
    /// </summary>
    public partial class SwAddin : ISwAddin, ISwComFeature
    {
        /// <summary>
        /// Fills the symmetry flyout the first time it is opened. Later calls find buttons already
        /// present and leave the group unchanged, so edits to this list only take effect on a
        /// flyout that has not yet been filled.
        /// </summary>
        public void SymmetryFlyoutCallback()
        {
            // The group is looked up by the ID stored in symmetryFlyoutGroupID, so that field must
            // already hold the ID of a created flyout group before this callback runs.
            FlyoutGroup flyOut = iCmdMgr.GetFlyoutGroup(symmetryFlyoutGroupID);
            // A non-zero button count means an earlier call already added the items; returning
            // here stops the same commands from being appended again on every open.
            if (flyOut.ButtonCount > 0)
                return;

            // The count is zero at this point, and the group is cleared anyway before the items
            // are added.
            flyOut.RemoveAllCommandItems();

            // The AddCommandItem arguments are the label, the tooltip, an image-list index, the
            // execute callback string and the enable callback string. Both callback strings pass
            // CommandLabels.Mirror as the argument, so the same label selects the action and its
            // enable state.
            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_Mirror,
                                    CommandStrings.UISubDMod_Tip_Mirror,
                                    56,
                                    "ExecuteCommand(" + CommandLabels.Mirror + ")",
                                    "EnableFunction(" + CommandLabels.Mirror + ")");


            // The items appear in the order they are added. The image indexes do not follow that
            // order, so an index must be matched to its own item when the icon strip changes.
            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_MirrorToggle,
                                    CommandStrings.UISubDMod_Tip_MirrorToggle,
                                    57,
                                    "ExecuteCommand(" + CommandLabels.ToggleMirror + ")",
                                    "EnableFunction(" + CommandLabels.ToggleMirror + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_MirrorUnify,
                                    CommandStrings.UISubDMod_Tip_MirrorUnify,
                                    58,
                                    "ExecuteCommand(" + CommandLabels.UnifyMirror + ")",
                                    "EnableFunction(" + CommandLabels.UnifyMirror + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_MirrorOn,
                                        CommandStrings.UISubDMod_Tip_MirrorOn,
                                        55,
                                        "ExecuteCommand(" + CommandLabels.OnMirror + ")",
                                        "EnableFunction(" + CommandLabels.OnMirror + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_MirrorOff,
                                    CommandStrings.UISubDMod_Tip_MirrorOff,
                                    198,
                                    "ExecuteCommand(" + CommandLabels.OffMirror + ")",
                                    "EnableFunction(" + CommandLabels.OffMirror + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_EditMirrorPlane,
                                    CommandStrings.UISubDMod_Tip_EditMirrorPlane,
                                    181,
                                    "ExecuteCommand(" + CommandLabels.EditMirrorPlane + ")",
                                    "EnableFunction(" + CommandLabels.EditMirrorPlane + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_MirrorRemove,
                                    CommandStrings.UISubDMod_Tip_MirrorRemove,
                                    59,
                                    "ExecuteCommand(" + CommandLabels.RemoveMirror + ")",
                                    "EnableFunction(" + CommandLabels.RemoveMirror + ")");
            // set flyout type to 2
            flyOut.FlyoutType = 2;
        }

        /// <summary>
        /// Reports the symmetry flyout as enabled (1) when EnableFunction returns 1 for at least
        /// one of the seven labels that SymmetryFlyoutCallback adds. Otherwise it returns 0.
        /// </summary>
        public int SymmetryFlyoutEnable()
        {
            // The || operator stops at the first label that returns 1. For example, if Mirror is
            // enabled, EnableFunction is not called for the other six labels.
            if (EnableFunction(CommandLabels.Mirror) == 1 ||
                EnableFunction(CommandLabels.ToggleMirror) == 1 ||
                EnableFunction(CommandLabels.UnifyMirror) == 1 ||
                EnableFunction(CommandLabels.OnMirror) == 1 ||
                EnableFunction(CommandLabels.OffMirror) == 1 ||
                EnableFunction(CommandLabels.EditMirrorPlane) == 1 ||
                EnableFunction(CommandLabels.RemoveMirror) == 1)
            {
                return 1;
            }
            else
                return 0;
        }

        /// <summary>
        /// Fills the miscellaneous flyout with subdivision, deformation, face-flip, slice,
        /// grouping, extend, smooth, cleanup and spin-edge commands. Like the symmetry flyout, it
        /// is filled only once, while the group has no buttons.
        /// </summary>
        public void MiscellaneousFlyoutCallback()
        {
            // Looks up the group by the ID held in miscFlyoutGroupID. The button-count guard below
            // then decides whether the items need to be added.
            FlyoutGroup flyOut = iCmdMgr.GetFlyoutGroup(miscFlyoutGroupID);
            if (flyOut.ButtonCount > 0)
                return;

            flyOut.RemoveAllCommandItems();
            
            // Each item's execute and enable strings carry the same label, so ExecuteCommand and
            // EnableFunction receive one value per button.
            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_SubDAll,
                        CommandStrings.UISubDMod_Tip_SubDAll,
                        40,
                        "ExecuteCommand(" + CommandLabels.SubDAll + ")",
                        "EnableFunction(" + CommandLabels.SubDAll + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_SubDSelected,
                        CommandStrings.UISubDMod_Tip_SubDSelected,
                        39,
                        "ExecuteCommand(" + CommandLabels.SubDSelected + ")",
                        "EnableFunction(" + CommandLabels.SubDSelected + ")");

            // Bend, Twist and Taper also appear in the bend flyout built by
            // CreateBendFlyoutCallback, with the same image indexes and callback strings.
            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_Bend,
                                    CommandStrings.UISubDMod_Tip_Bend,
                                    22,
                                    "ExecuteCommand(" + CommandLabels.Bend + ")",
                                    "EnableFunction(" + CommandLabels.Bend + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_Twist,
                                    CommandStrings.UISubDMod_Tip_Twist,
                                    23,
                                    "ExecuteCommand(" + CommandLabels.Twist + ")",
                                    "EnableFunction(" + CommandLabels.Twist + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_Taper,
                                    CommandStrings.UISubDMod_Tip_Taper,
                                    24,
                                    "ExecuteCommand(" + CommandLabels.Taper + ")",
                                    "EnableFunction(" + CommandLabels.Taper + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_Thicken,
                        CommandStrings.UISubDMod_Tip_Thicken,
                        85,
                        "ExecuteCommand(" + CommandLabels.Thicken + ")",
                        "EnableFunction(" + CommandLabels.Thicken + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_NormalPush,
                        CommandStrings.UISubDMod_Tip_NormalPush,
                        189,
                        "ExecuteCommand(" + CommandLabels.NormalPush + ")",
                        "EnableFunction(" + CommandLabels.NormalPush + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_FlipSelectedFaces,
                                CommandStrings.UISubDMod_Tip_FlipSelectedFaces,
                                175,
                                "ExecuteCommand(" + CommandLabels.FlipSelectedFaces + ")",
                                "EnableFunction(" + CommandLabels.FlipSelectedFaces + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_FlipAllFaces,
                                    CommandStrings.UISubDMod_Tip_FlipAllFaces,
                                    82,
                                    "ExecuteCommand(" + CommandLabels.FlipAllFaces + ")",
                                    "EnableFunction(" + CommandLabels.FlipAllFaces + ")");

            // This item takes its label and tooltip from the UIPolyMod string set, unlike the
            // UISubDMod strings used by the others, and runs CommandLabels.QuickSlice.
            flyOut.AddCommandItem(CommandStrings.UIPolyMod_Lbl_Slice,
                        CommandStrings.UIPolyMod_Tip_Slice,
                        32,
                        "ExecuteCommand(" + CommandLabels.QuickSlice + ")",
                        "EnableFunction(" + CommandLabels.QuickSlice + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_FaceGroupWithAngle,
                                    CommandStrings.UISubDMod_Tip_FaceGroupWithAngle,
                                    129,
                                    "ExecuteCommand(" + CommandLabels.FaceGroupWithAngle + ")",
                                    "EnableFunction(" + CommandLabels.FaceGroupWithAngle + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_Extend,
                                 CommandStrings.UISubDMod_Tip_Extend,
                                 28,
                                 "ExecuteCommand(" + CommandLabels.Extend + ")",
                                 "EnableFunction(" + CommandLabels.Extend + ")");

            // The last three items are SubDSmooth, SubDTopoCleanup and SubDSpinEdge.
            // MiscellaneousFlyoutEnable does not poll these three labels.
            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_SubDSmooth,
                                 CommandStrings.UISubDMod_Tip_SubDSmooth,
                                 207,
                                 "ExecuteCommand(" + CommandLabels.SubDSmooth + ")",
                                 "EnableFunction(" + CommandLabels.SubDSmooth + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_SubDTopoCleanup,
                                 CommandStrings.UISubDMod_Tip_SubDTopoCleanup,
                                 208,
                                 "ExecuteCommand(" + CommandLabels.SubDTopoCleanup + ")",
                                 "EnableFunction(" + CommandLabels.SubDTopoCleanup + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_SubDSpinEdge,
                                 CommandStrings.UISubDMod_Tip_SubDSpinEdge,
                                 208,
                                 "ExecuteCommand(" + CommandLabels.SubDSpinEdge + ")",
                                 "EnableFunction(" + CommandLabels.SubDSpinEdge + ")");

            // set flyout type to 0
            flyOut.FlyoutType = 0;
        }

        /// <summary>
        /// Returns 1 when EnableFunction reports 1 for any of the twelve labels it checks, and 0
        /// when none does. The flyout's own state therefore depends only on those twelve commands.
        /// </summary>
        public int MiscellaneousFlyoutEnable()
        {
           // The labels are tested in the order the items are added, stopping at the first enabled
           // one. If only Extend is enabled, all twelve calls run before 1 is returned.
           if (EnableFunction(CommandLabels.SubDAll) == 1 ||
                EnableFunction(CommandLabels.SubDSelected) == 1 ||
                EnableFunction(CommandLabels.Bend) == 1 ||
                EnableFunction(CommandLabels.Twist) == 1 ||
                EnableFunction(CommandLabels.Taper) == 1 ||
                EnableFunction(CommandLabels.Thicken) == 1 ||
                EnableFunction(CommandLabels.NormalPush) == 1 ||
                EnableFunction(CommandLabels.FlipSelectedFaces) == 1 ||
                EnableFunction(CommandLabels.FlipAllFaces) == 1 ||
                EnableFunction(CommandLabels.QuickSlice) == 1 ||
                EnableFunction(CommandLabels.FaceGroupWithAngle) == 1 ||
                EnableFunction(CommandLabels.Extend) == 1)
            {
                return 1;
            }
            else
                return 0;
        }

            /// <summary>
            /// Fills the level-of-detail flyout with items for levels one to four, clearing the
            /// current level, removing all, removing from selected, and turning level of detail
            /// off. It uses the same fill-once guard as the other flyouts.
            /// </summary>
            public void LevelOfDetailFlyoutCallback()
        {
            // The group is found through levelOfDetailFlyoutGroupID. A zero button count here
            // means the list still needs to be added.
            FlyoutGroup flyOut = iCmdMgr.GetFlyoutGroup(levelOfDetailFlyoutGroupID);
            if (flyOut.ButtonCount > 0)
                return;

            flyOut.RemoveAllCommandItems();

            // Levels one to four use consecutive image indexes, 153 to 156, and the clear, remove
            // and off items use other indexes.
            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailOne,
                                    CommandStrings.UISubDMod_Tip_LevelOfDetailOne,
                                    153,
                                    "ExecuteCommand(" + CommandLabels.LevelOfDetailOne + ")",
                                    "EnableFunction(" + CommandLabels.LevelOfDetailOne + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailTwo,
                                    CommandStrings.UISubDMod_Tip_LevelOfDetailTwo,
                                    154,
                                    "ExecuteCommand(" + CommandLabels.LevelOfDetailTwo + ")",
                                    "EnableFunction(" + CommandLabels.LevelOfDetailTwo + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailThree,
                                    CommandStrings.UISubDMod_Tip_LevelOfDetailThree,
                                    155,
                                    "ExecuteCommand(" + CommandLabels.LevelOfDetailThree + ")",
                                    "EnableFunction(" + CommandLabels.LevelOfDetailThree + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailFour,
                                    CommandStrings.UISubDMod_Tip_LevelOfDetailFour,
                                    156,
                                    "ExecuteCommand(" + CommandLabels.LevelOfDetailFour + ")",
                                    "EnableFunction(" + CommandLabels.LevelOfDetailFour + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailClearCurrentLevel,
                                    CommandStrings.UISubDMod_Tip_LevelOfDetailClearCurrentLevel,
                                    162,
                                    "ExecuteCommand(" + CommandLabels.LevelOfDetailClearCurrentLevel + ")",
                                    "EnableFunction(" + CommandLabels.LevelOfDetailClearCurrentLevel + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailRemoveAll,
                                    CommandStrings.UISubDMod_Tip_LevelOfDetailRemoveAll,
                                    161,
                                    "ExecuteCommand(" + CommandLabels.LevelOfDetailRemoveAll + ")",
                                    "EnableFunction(" + CommandLabels.LevelOfDetailRemoveAll + ")");

            // The label and tooltip use the RemoveSelected resource names, while both callback
            // strings pass CommandLabels.LevelOfDetailRemoveFromSelected.
            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailRemoveSelected,
                                    CommandStrings.UISubDMod_Tip_LevelOfDetailRemoveSelected,
                                    163,
                                    "ExecuteCommand(" + CommandLabels.LevelOfDetailRemoveFromSelected + ")",
                                    "EnableFunction(" + CommandLabels.LevelOfDetailRemoveFromSelected + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_LevelOfDetailOff,
                                    CommandStrings.UISubDMod_Tip_LevelOfDetailOff,
                                    152,
                                    "ExecuteCommand(" + CommandLabels.LevelOfDetailOff + ")",
                                    "EnableFunction(" + CommandLabels.LevelOfDetailOff + ")");

            // FlyoutType is set after all items are added, as in the other callbacks. This flyout
            // uses the value 0.
            flyOut.FlyoutType = 0;
        }

        /// <summary>
        /// Polls EnableFunction for the eight labels that LevelOfDetailFlyoutCallback adds. It
        /// returns 1 as soon as one of them is enabled, and 0 only when all eight return something
        /// other than 1.
        /// </summary>
        public int LevelOfDetailFlyoutEnable()
        {
            if (EnableFunction(CommandLabels.LevelOfDetailOne) == 1 ||
                EnableFunction(CommandLabels.LevelOfDetailTwo) == 1 ||
                EnableFunction(CommandLabels.LevelOfDetailThree) == 1 ||
                EnableFunction(CommandLabels.LevelOfDetailFour) == 1 ||
                EnableFunction(CommandLabels.LevelOfDetailClearCurrentLevel) == 1 ||
                EnableFunction(CommandLabels.LevelOfDetailRemoveAll) == 1 ||
                EnableFunction(CommandLabels.LevelOfDetailRemoveFromSelected) == 1 ||
                EnableFunction(CommandLabels.LevelOfDetailOff) == 1)
            {
                return 1;
            }
            else
                return 0;

        }


        /// <summary>
        /// Fills the bend flyout with Bend, Twist and Taper, using the same labels, tooltips,
        /// images and callbacks as the matching items in the miscellaneous flyout. Like the others,
        /// it adds them only while the group has no buttons.
        /// </summary>
        public void CreateBendFlyoutCallback()
        {
            // The group is located through bendFlyoutGroupID.
            FlyoutGroup flyOut = iCmdMgr.GetFlyoutGroup(bendFlyoutGroupID);
            if (flyOut.ButtonCount > 0)
                return;

            flyOut.RemoveAllCommandItems();
            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_Bend,
                                    CommandStrings.UISubDMod_Tip_Bend,
                                    22,
                                    "ExecuteCommand(" + CommandLabels.Bend + ")",
                                    "EnableFunction(" + CommandLabels.Bend + ")");
            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_Twist,
                                    CommandStrings.UISubDMod_Tip_Twist,
                                    23,
                                    "ExecuteCommand(" + CommandLabels.Twist + ")",
                                    "EnableFunction(" + CommandLabels.Twist + ")");
            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_Taper,
                                    CommandStrings.UISubDMod_Tip_Taper,
                                    24,
                                    "ExecuteCommand(" + CommandLabels.Taper + ")",
                                    "EnableFunction(" + CommandLabels.Taper + ")");

            // set flyout type to 1
            flyOut.FlyoutType = 1;
        }

        /// <summary>
        /// Returns 1 when Bend, Twist or Taper is enabled, which are the three commands that
        /// CreateBendFlyoutCallback adds, and 0 otherwise.
        /// </summary>
        public int BendTwistFlyoutEnable()
        {
            if (EnableFunction(CommandLabels.Bend) == 1 ||
                EnableFunction(CommandLabels.Twist) == 1 ||
                EnableFunction(CommandLabels.Taper) == 1)
            {
                return 1;
            }
            else
                return 0;
        }

        /// <summary>
        /// Rebuilds the boundary flyout on every call. Unlike the other callbacks, it has no
        /// button-count check, so it clears the group and adds all four items each time it runs.
        /// </summary>
        public void BoundaryFlyoutCallback()
        {
            FlyoutGroup flyOut = iCmdMgr.GetFlyoutGroup(boundaryFlyoutGroupID);
            // This clear is what keeps repeated calls from stacking duplicate items, because
            // nothing above it returns early.
            flyOut.RemoveAllCommandItems();

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_Boundary,
                        CommandStrings.UISubDMod_Tip_Boundary,
                        54,
                        "ExecuteCommand(" + CommandLabels.SurfaceBoundary + ")",
                        "EnableFunction(" + CommandLabels.SurfaceBoundary + ")");

            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_BoundaryClear,
                                CommandStrings.UISubDMod_Tip_BoundaryClear,
                                53,
                                "ExecuteCommand(" + CommandLabels.ClearSurfaceBoundary + ")",
                                "EnableFunction(" + CommandLabels.ClearSurfaceBoundary + ")");

            // This item and the next use IsEditingModeAndNotCreating as their enable callback
            // instead of an EnableFunction string, so their state comes from that method rather
            // than from a command label.
            flyOut.AddCommandItem(CommandStrings.UISubDMod_Lbl_ClearAllBoundary,
                        CommandStrings.UISubDMod_Tip_CleraAllBoundary,
                        131,
                        "ExecuteCommand(" + CommandLabels.ClearAllSurfaceBoundaries + ")",
                        "IsEditingModeAndNotCreating");

            // The execute callback is BoundarySelectionClicked, a method name with no command
            // label. SolidWorks calls it directly when the button is pressed.
            flyOut.AddCommandItem(CommandStrings.UI_BoundaryTools,
                            CommandStrings.UI_BoundaryToolsTip,
                            139,
                            "BoundarySelectionClicked",
                            "IsEditingModeAndNotCreating");

            flyOut.FlyoutType = 2;
        }
        /// <summary>
        /// Polls only the three label-based boundary commands. The boundary-tools item, whose
        /// callbacks are not label-based, does not affect the result.
        /// </summary>
        public int BoundaryFlyoutEnable()
        {
            if (EnableFunction(CommandLabels.SurfaceBoundary) == 1 ||
                EnableFunction(CommandLabels.ClearSurfaceBoundary) == 1 ||
                EnableFunction(CommandLabels.ClearAllSurfaceBoundaries) == 1)
            {
                return 1;
            }
            else
                return 0;
        }
        /// <summary>
        /// Disposes CmdGrpMgr. Any code that later uses the command manager through that object
        /// must run before this call.
        /// </summary>
        public void RemoveCommandMgr()
        {
            CmdGrpMgr.Dispose();
        }

        /// <summary>
        /// Plain accessor for m_ImportingFromFile, with no checks or side effects when it is read
        /// or set.
        /// </summary>
        public bool ImportingFromFile
        {
            get { return m_ImportingFromFile; }
            set { m_ImportingFromFile = value; }
        }

        /// <summary>
        /// Exposes m_subDEditor directly. Setting it replaces the editor that other members read
        /// through this field.
        /// </summary>
        public SubdivisionEditor SubDEditor
        {
          get { return m_subDEditor; }
          set { m_subDEditor = value; }
        }



        /// <summary>
        /// Determine if the part has been nPowered
        /// </summary>
        private bool Has3rdPartyDataStorage()
        {

            // Reads ActiveModDoc once. Every storage call below works on that document.
            ModelDoc2 modDoc = ActiveModDoc;
            bool retVal = false;
            try
            {
                System.String streamName = GetStreamName();
                // Passing false opens the storage without creating it, so this check never adds an
                // empty stream to a document that has none. A null result leaves retVal false.
                object storage = modDoc.IGet3rdPartyStorage(streamName, false);
                if (storage != null)
                {
                    System.Runtime.InteropServices.ComTypes.IStream thirdPartyStream = storage as System.Runtime.InteropServices.ComTypes.IStream;
                    // Wraps the COM stream so that its Position and Length can be read as an
                    // ordinary stream.
                    ComStream contextDataStream = new ComStream(ref thirdPartyStream);
                    // The method returns true only when the stream holds at least one byte. An
                    // existing but empty stream counts as no data.
                    contextDataStream.Position = 0;
                    if (contextDataStream.Length > 0)
                        retVal = true;
                    contextDataStream.Close();
                }
                // The storage is released by the same name it was opened with, whether or not it
                // was found.
                modDoc.IRelease3rdPartyStorage(streamName);
            }
            catch { }
            // Any exception inside the try is swallowed, so a failure reports false, the same
            // result as a missing stream.
            return retVal;
        }

        /// <summary>
        /// Write the PartContextDocument to a Stream and write it to the third party
        /// storage. 
        /// 
        /// NOTE: in order to support files larger than 2G, content over
        /// 2G will be written to additional streams.
        /// 
        /// </summary>
        private void WriteContextToStorage(ModelDoc2 modDoc, PartContextDocument myPart, bool writeWithoutSubds = false)
        {
            // A null document skips the whole save with no message. Otherwise the serialized
            // context is written to the primary stream and to any extra numbered streams.
            if (modDoc != null)
            {
                try
                {
                    // Called before the primary stream is opened. Its return value is not used
                    // here.
                    CheckAndClearOldStream(modDoc, myPart);
                    System.String streamName = GetStreamName();
                    // Passing true opens the named storage and creates it if needed. A null result
                    // skips serialization without any message.
                    object storage = modDoc.IGet3rdPartyStorage(streamName, true);
                    if (storage != null)
                    {

                        // All of the serialized data is first built in memory in this stream. Only
                        // then is it split and copied into the document's storage.
                        ChunkedMemoryStream streamToContextData = new ChunkedMemoryStream();

                        // streamList holds the in-memory pieces, and StreamNames holds the storage
                        // name opened for each piece. The finally block releases storage by
                        // walking these names.
                        IwTArray<ChunkedMemoryStream> streamList = new IwTArray<ChunkedMemoryStream>();
                        IwTArray<string> StreamNames = new IwTArray<string>();

                        System.Runtime.InteropServices.ComTypes.IStream thirdPartyStream = storage as System.Runtime.InteropServices.ComTypes.IStream;
                        ComStream contextDataStream = new ComStream(ref thirdPartyStream);

                        // The BinaryFormatter writes the whole context-group array as one object
                        // graph.
                        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binError = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                        try
                        {
                            // PrepareBodyGroupStreams runs before GetContextGroupArray, so the
                            // array is fetched after the part has prepared its body-group data.
                            myPart.PrepareBodyGroupStreams();
                            FeatureContextGroup[] contextArray = myPart.GetContextGroupArray();
                            binError.Serialize(streamToContextData, contextArray);

                            streamList.Add(streamToContextData);

                            // Each pass cuts the last piece down to TwoGIG bytes and moves the
                            // rest into a new piece. For a length of 2.5 × TwoGIG, one pass leaves
                            // pieces of TwoGIG and 0.5 × TwoGIG. For 4.2 × TwoGIG, three passes
                            // leave four pieces, the last holding 0.2 × TwoGIG.
                            while (streamList.LastElement.Length > TwoGIG)
                            {
                                ChunkedMemoryStream newMemoryStream = new ChunkedMemoryStream();
                                // Seeking to TwoGIG before CopyTo copies only the bytes past the
                                // limit. SetLength then drops those same bytes from the source, so
                                // no byte ends up in two pieces.
                                streamList.LastElement.Position = TwoGIG;
                                streamList.LastElement.CopyTo(newMemoryStream);
                                streamList.LastElement.SetLength(TwoGIG);
                                streamList.Add(newMemoryStream);
                            }

                            // write the first stream.
                            streamList.FirstElement.Position = 0;
                            // The first piece is written to the primary stream opened above. It is
                            // then disposed to free its buffer before any further pieces are
                            // written.
                            streamList.FirstElement.CopyTo(contextDataStream);
                            streamList.FirstElement.Dispose();
                            StreamNames.Add(streamName);
                            // now write the rest of the streams....
                            for (int i = 1;i < streamList.Size;i++)
                            {
                                // CompactOnce makes the next blocking collection also compact the
                                // large object heap. The collection runs before each extra piece
                                // is copied and again after it is disposed, to reclaim the freed
                                // buffers.
                                System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                                System.GC.Collect();

                                System.Text.StringBuilder suffix = new System.Text.StringBuilder();
                                // Extra pieces are named by appending an underscore and their
                                // index to the primary name. With three pieces, the names are the
                                // primary name, then the name plus _1, then the name plus _2.
                                suffix.AppendFormat("_{0}", i);
                                String newStreamName = streamName + suffix.ToString();
                                StreamNames.Add(newStreamName);
                                // Each extra stream is opened with create set to true. Its name is
                                // added to StreamNames before the open, so the finally block
                                // releases it too.
                                System.Runtime.InteropServices.ComTypes.IStream nextStream = modDoc.IGet3rdPartyStorage(newStreamName, true) as System.Runtime.InteropServices.ComTypes.IStream;
                                ComStream nextCopyStream = new ComStream(ref nextStream);
                                streamList[i].Position = 0;
                                streamList[i].CopyTo(nextCopyStream);
                                streamList[i].Dispose();

                                System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                                System.GC.Collect();
                            }
                       }
                        catch
                        {
                            // A failure while serializing or copying is reported in a message box
                            // and goes no further. The finally block still releases the storages.
                            System.Windows.Forms.MessageBox.Show("Error Saving Power Surface content.", "quadaTro");
                        }
                        finally
                        {
                            // Releases storage for each piece in streamList, using the name
                            // recorded at the same index in StreamNames.
                            for (int i = 0;i < streamList.Size;i++)
                            {
                                modDoc.IRelease3rdPartyStorage(StreamNames[i]);
                            }
                        }
                    }
                }
                catch
                {
                    // This outer handler catches failures from the old-stream check, the name
                    // lookup or the storage open, and shows a different message from the inner
                    // handler.
                    System.Windows.Forms.MessageBox.Show("Error Saving quadaTro third party content.", "quadaTro");
                }
            }
        }

        /// <summary>
        /// Returns 0 for any input without reading either argument. WriteContextToStorage calls it
        /// before opening the primary stream and does not use the result.
        /// </summary>
        public int CheckAndClearOldStream(ModelDoc2 modDoc, PartContextDocument myPart)
        {
            return 0;
        }

    }
}
