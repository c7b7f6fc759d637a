/*
 * Implements the ribbon commands that act on a command history in the Explorer tree: duplicating a
 * selected command with its offspring, reordering it, placing or removing the rollback barrier,
 * and copying, deleting, activating or creating part history containers. InitializeCommandBindings
 * must run before any of these commands can fire. It pairs each lazily built UiCommand with its
 * execute handler and a can-execute test. Most handlers resolve their target from the single
 * current selection in Global.OpenContext. They then act on the model, refresh the object viewer
 * and repaint all views. CopyObject and CopyPart duplicate by serializing into a memory stream and
 * reading the data back as new objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Controls;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
    {
    /// <summary>The historyish AvaloniaUI commands for Power Surfacing Studio.</summary>
    /// <remarks>
    /// These are specifically the commands that are generated from a command history, i.e., which work with the
    /// items (which derive from AbstractTopLevelCommand) in the Explorer tree. Those commands are specialized,
    /// for instance, to work on a selected element in the COR, move that command backward and forward in the
    /// corresponding command history, etc.
    /// </remarks>
    public class UIPartHistoryCommands
        {
        /////////////////////////////////////////////////////////////////////////////////////////////////////////////
        /////// COPY OBJECT COMMAND ////////
        ///////
        // The copy object drop down command.
        static UiCommand copyObjectCommand;
        /// <summary>
        /// Each backing field below stays null until its public property getter first runs and
        /// builds the UiCommand. Later calls return that same instance.
        /// </summary>
        static UiCommand moveForwardOneCommand;
        static UiCommand moveBackOneCommand;
        static UiCommand rollBackToCommand;
        static UiCommand rollForwardCommand;
        static UiCommand copyPartCommand;
        static UiCommand deletePartCommand;
        static UiCommand setActivePartCommand;
        static UiCommand createNewPartCommand;
    
        /// <summary>
        /// Must run before any of these commands can execute, because routed commands only reach
        /// the handlers registered here. Each property getter builds its command on first use.
        /// </summary>
        public static void InitializeCommandBindings (CommandBindingCollection commandBindings)
            {
            // CanExecuteAnytime marks the command as always enabled. DeletePart and the two
            // rollback commands are the only ones with a real enablement test.
            commandBindings.Add (new CommandBinding (CreateNewPartCommand, CreateNewPart, CanExecuteAnytime));

            // CanDeletePart enables Delete Part only when GetPartToDelete finds exactly one
            // deletable part.
            commandBindings.Add (new CommandBinding (DeletePartCommand, DeletePart, CanDeletePart));
            commandBindings.Add (new CommandBinding (SetActivePartCommand, SetActivePart, CanExecuteAnytime));

            commandBindings.Add (new CommandBinding (CopyPartCommand, CopyPart, CanExecuteAnytime));

            // Set Rollback is enabled only when SelectedHistoryEntry maps the single selection to
            // a history entry. That check fails while Global.CurrentEditingObject is set.
            commandBindings.Add (new CommandBinding (RollBackToCommand, RollBackTo, (_, e) =>
                {
                e.CanExecute = SelectedHistoryEntry () != null;
                e.Handled = true;
                }));

            // Remove Rollback is enabled when the part owning the selection, or else the active
            // part, reports that its rollback can move to the end. With no such part the
            // null-coalescing yields false.
            commandBindings.Add (new CommandBinding (RollForwardCommand, RollForward, (_, e) =>
                {
                e.CanExecute = SelectedHistoryPart ()?.CanMoveRollbackToEnd () ?? false;
                e.Handled = true;
                }));

            commandBindings.Add (new CommandBinding (MoveBackOneCommand, MoveBackOne, CanExecuteAnytime));
            commandBindings.Add (new CommandBinding (MoveForwardOneCommand, MoveForwardOne, CanExecuteAnytime));
            commandBindings.Add (new CommandBinding (CopyObjectCommand, CopyObject, CanExecuteAnytime));
            }
        
        // The direct (drop-down choice) command for copying an object, that is, the currently selected command,
        // plus all its children, in a command history.
        public static UiCommand CopyObjectCommand
            {
            get
                {
                // Lazy creation; the same instance is bound in InitializeCommandBindings and
                // returned to any UI that references the command.
                if (copyObjectCommand == null)
                    copyObjectCommand = new UiCommand ("CopyObjectCommand",  typeof (ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "Copy Object",
                                                        "avares://PowerSurfacingStudio/Resources/TopLevel/Copy_Object_32.png",
                                                        "avares://PowerSurfacingStudio/Resources/TopLevel/Copy_Object_32.png",
                                                        "Copy the Current Object and create a duplicate");
                return copyObjectCommand;
                }
            }
        
        // The command handler for the copy object direct command. 
        public static void CopyObject (object sender, ExecutedRoutedEventArgs e)
            {
            // Acts only on exactly one selected node. Empty or multiple selections return without
            // changes.
            IwTArray <GraphNode> selectionList = Global.OpenContext.ObjectExec.GetSelectedNodes ();
            if (selectionList.Size != 1)
                {
                return;
                }

            // A selected geometric object is resolved to its parent top-level command, so
            // selecting the geometry or its command copies the same thing. MoveForwardOne and
            // MoveBackOne resolve their target the same way.
            var selectedTopLevel = selectionList.FirstElement as AbstractTopLevelCommand;
            if (selectedTopLevel == null)
                {
                var selectedGeometricObject = selectionList.FirstElement as AbsGeometricObject;
                if (selectedGeometricObject == null)
                    {
                    return;
                    }
                selectedTopLevel = selectedGeometricObject.Parent as AbstractTopLevelCommand;
                }

            // First step, find all the relationships among this command and its offsprings
            var commandArray = new IwTArray <GraphNode> ();
            // The hash array is backed by commandArray, so the traversal fills commandArray in
            // order. The hash array supplies the Contains lookups used below.
            var traverseArray = new IwHashArray <GraphNode> (commandArray, 20);
            selectedTopLevel.TraverseGraphCollectNodes (traverseArray);

            // Stamp each node so we can find it in the deserialized array
            for (int i = 0; i < commandArray.Size; i++)
                {
                // Each collected node gets its position in commandArray, so the relations written
                // later can refer to nodes by index.
                commandArray [i].IndexForSerialization = i;
                }

            IwRelationContainer roots = GlobalCore.OpenContext.RelationContainer;

            var matingHalfArray = new IwTArray <IwRelationHalf> ();

            var relationHalfArray = new IwTArray <IwRelationHalf> ();
            // Gathers relation halves for every collected node. A half is kept only when its mate
            // is also in the collected set. For example, if command A relates to B inside the set
            // and C outside it, only the A–B half is written.
            for (int j = 0; j < commandArray.Size; j++)
                {
                commandArray [j].GetOrderedRelations (matingHalfArray);

                // Only the relationships between constraints inside the selection are kept; those reaching outside
                // of it are left behind, which makes this portion of the COR location independent. The original
                // constraints/commands are unaffected by this.
                foreach (IwRelationHalf halfRelation in matingHalfArray)
                    {
                    GraphNode externalNode = halfRelation.MatesGraphNode;
                    GraphNode myNode = halfRelation.GraphNode;
                    if (traverseArray.Contains (externalNode))
                        {
                        // The mate relationship is totally contained in the traversed list therefore store
                        relationHalfArray.Add (halfRelation);
                        }
                    }
                }

            // Debug traces go to the temp folder. The current second is appended to the name, so
            // at second 7 the write log is DatabaseWrite7.txt. The stream is opened in append
            // mode, so a copy in the same second of another minute adds to the existing file.
            var sb = Path.Combine (Path.GetTempPath (), "DatabaseWrite");
            string filename = sb + DateTime.Now.Second + ".txt";
            PlatformContext.DebugStreamWrite = new StreamWriter (filename, true);

            var sb1 = Path.Combine (Path.GetTempPath (), "DatabaseRead");
            string filename1 = sb1 + DateTime.Now.Second + ".txt";
            PlatformContext.DebugStreamRead = new StreamWriter (filename1, true);

            //Create a memory stream to hold the serialized command array, default size will expand 
            var memoryStream = new MemoryStream ();

            // This IwDatabaseIO is later reused to read the data back, after the stream position
            // is reset.
            var dbWrite = new IwDatabaseIO (IwIOType.WriteToDatabase, memoryStream); //create a database object for writing
            //Serialize the data

            try
                {
                // Resets the global serialization index and starts a fresh attribute index map, so
                // numbering for this copy does not carry over from an earlier serialization.
                IwAObject.LastSerializationIndex = -1;
                dbWrite.AttributeIndexDictionary = new Dictionary <IwAttribute, int> ();
                dbWrite.DebugStreamOut = PlatformContext.DebugStreamWrite;
                IwAObject.WriteObjectToDB (selectedTopLevel, dbWrite);
                // Relations are written after the object graph. CreateRelationContainerFromDB
                // reads them in that same order after ReadObjectFromDB.
                IwRelationContainer.WriteRelationContainerToDB (dbWrite, relationHalfArray);
                }
            catch (Exception el)
                {
                // A failure during writing is reported as a message and the method continues with
                // whatever was written to the stream.
                IwAssert.Message (" Failure to copy" + el.Message);
                }

            // Rewinds the stream so the read-back starts at the first byte written.
            memoryStream.Position = 0;

            // The write trace is closed here and PlatformContext.DebugStreamWrite is cleared.
            // Debug output during reading then goes to DebugStreamRead.
            PlatformContext.DebugStreamWrite.Flush ();
            PlatformContext.DebugStreamWrite.Close ();
            PlatformContext.DebugStreamWrite.Dispose ();
            PlatformContext.DebugStreamWrite = null;

            dbWrite.DebugStreamOut = PlatformContext.DebugStreamRead;
            // Read back the data.
            var top = IwAObject.ReadObjectFromDB (dbWrite) as AbstractTopLevelCommand;
            // Update the array with the new family of command graph
            IwTArray <GraphNode> readGraphNodeArray = new IwTArray <GraphNode> ();
            // Collects the freshly read nodes in traversal order, mirroring how the source nodes
            // were gathered for writing.
            IwHashArray <GraphNode> readTraverseArray = new IwHashArray <GraphNode> (readGraphNodeArray, 20);
            top.TraverseGraphCollectNodes (readTraverseArray);

            // Create mapping from old guid to new guid
            var guidToGuids = new Dictionary <Guid, Guid> ();
            // Named nodes get a "_C" suffix, so "Loft1" becomes "Loft1_C", while unnamed nodes
            // stay unnamed. Every copied node gets a new GUID, and the old-to-new pair is
            // recorded. Dictionary.Add throws if an old GUID occurs twice.
            foreach (GraphNode node in readGraphNodeArray)
                {
                if (node.Name != null)
                    {
                    node.Name += "_C";
                    }
                var newGuid = Guid.NewGuid ();
                var oldGuid = node.UniqueGUID;
                guidToGuids.Add (oldGuid, newGuid);
                node.UniqueGUID = newGuid;
                }

            // Hands each node the complete old-to-new map, so it can translate its stored
            // top-level GUIDs to the copies' values. The foreach casts every collected node to
            // CommandWithParameters.
            foreach (CommandWithParameters node in readGraphNodeArray)
                {
                node.UpdateExternalSelectionTopLevelGuids (guidToGuids);
                }

            // Rebuilds the relation halves written earlier against the new nodes and merges them
            // into the open context's relations. The temporary container is disposed only after
            // the merge.
            IwRelationContainer copyRelations = IwRelationContainer.CreateRelationContainerFromDB (dbWrite, readGraphNodeArray);
            Global.OpenContext.RelationContainer.AddNewRelatioships (copyRelations); //add the new array to the roots!
            copyRelations.Dispose (); //dispose of previous array only on serialized reads
            // Graph initialization runs after the relations are merged, so the copy is initialized
            // with its internal relationships in place.
            top.InitializeGraphRecursive ();

            //Tells the copied Command its new owner
            selectedTopLevel.OwningPart.AddChild (top);

            // Closes the read trace and clears the static reference so later operations do not
            // write into it.
            PlatformContext.DebugStreamRead.Flush ();
            PlatformContext.DebugStreamRead.Close ();
            PlatformContext.DebugStreamRead.Dispose ();
            PlatformContext.DebugStreamRead = null;

            GlobalCore.UICallback.RefreshObjectViewer ();
            Global.RepaintAllViews ();
            }

        // The history-order command that moves the selected command forward in a command history by one place.
        public static UiCommand MoveForwardOneCommand
            {
            get
                {
                // Lazy creation of the Move Forward One command on first access.
                if (moveForwardOneCommand == null)
                    moveForwardOneCommand = new UiCommand ("MoveForwardOneCommand", typeof (ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "Move Forward One",
                                                                        "avares://PowerSurfacingStudio/Resources/TopLevel/Move_Down_32.png",
                                                                        "avares://PowerSurfacingStudio/Resources/TopLevel/Move_Down_32.png",
                                                                        "Move the current command forward one in the history if possible.");
                return moveForwardOneCommand;
                }
            }
        
        // The command handler for the move history-order command above.
        public static void MoveForwardOne (object sender, ExecutedRoutedEventArgs e)
            {
            // Same single-selection rule and geometry-to-parent resolution as CopyObject. Any
            // other selection leaves the history unchanged.
            IwTArray <GraphNode> selectionList = Global.OpenContext.ObjectExec.GetSelectedNodes ();
            if (selectionList.Size != 1)
                {
                return;
                }

            var selectedTopLevel = selectionList.FirstElement as AbstractTopLevelCommand;
            if (selectedTopLevel == null)
                {
                var selectedGeometricObject = selectionList.FirstElement as AbsGeometricObject;
                if (selectedGeometricObject == null)
                    {
                    return;
                    }

                selectedTopLevel = selectedGeometricObject.Parent as AbstractTopLevelCommand;
                }

            // Forward in this UI means one position later in the history order.
            selectedTopLevel.MoveCommandToOneLater ();
            GlobalCore.UICallback.RefreshObjectViewer ();
            Global.RepaintAllViews ();
            }
        
        // The history-order command that moves the selected command backward in a command history by one place.
        public static UiCommand MoveBackOneCommand
            {
            get
                {
                // Lazy creation of the Move Back One command on first access.
                if (moveBackOneCommand == null)
                    moveBackOneCommand = new UiCommand("MoveBackOneCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "Move Back One",
                                                                                                            "avares://PowerSurfacingStudio/Resources/TopLevel/Move_UP_32.png",
                                                                                                            "avares://PowerSurfacingStudio/Resources/TopLevel/Move_UP_32.png",
                                                                                                             "Move the current command back one in the history if possible.");
                return moveBackOneCommand;
                }
            }

        // The command handler for the move history-order command above.
        public static void MoveBackOne (object sender, ExecutedRoutedEventArgs e)
            {
            IwTArray <GraphNode> selectionList = Global.OpenContext.ObjectExec.GetSelectedNodes ();
            if (selectionList.Size != 1)
                {
                return;
                }

            var selectedTopLevel = selectionList.FirstElement as AbstractTopLevelCommand;
            if (selectedTopLevel == null)
                {
                var selectedGeometricObject = selectionList.FirstElement as AbsGeometricObject;
                if (selectedGeometricObject == null)
                    {
                    return;
                    }

                selectedTopLevel = selectedGeometricObject.Parent as AbstractTopLevelCommand;
                }

            // Back in this UI means one position sooner in the history order, the opposite of
            // MoveForwardOne.
            selectedTopLevel.MoveCommandToOneSooner ();
            GlobalCore.UICallback.RefreshObjectViewer ();
            Global.RepaintAllViews ();
            }
        
        // The history-order command that rolls the suppression barrier back to the selected element.
        public static UiCommand RollBackToCommand
            {
            get
                {
                // Lazy creation of the Set Rollback command on first access.
                if (rollBackToCommand == null)
                    {
                    rollBackToCommand = new UiCommand ("RollBackToCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "Set Rollback",
                                             "avares://PowerSurfacingStudio/Resources/TopLevel/Rollback_32.png",
                                             "avares://PowerSurfacingStudio/Resources/TopLevel/Rollback_32.png",
                                             "Rollback to current selected command in part history");
                    }

                return rollBackToCommand;
                }
            }

        /// <summary>
        /// Places the rollback at the selected history entry. The nearest PartHistoryContainer
        /// ancestor of that entry first becomes the active part, so the barrier is set in the part
        /// being edited. If no ancestor is a part, the active part is left unchanged. Does nothing
        /// when SelectedHistoryEntry returns null.
        /// </summary>
        public static void RollBackTo (object sender, ExecutedRoutedEventArgs e)
            {
            GraphNode entry = SelectedHistoryEntry ();
            if (entry == null)
                {
                return;
                }

            for (GraphNode ancestor = entry.Parent; ancestor != null; ancestor = ancestor.Parent)
                {
                if (ancestor is PartHistoryContainer part)
                    {
                    Global.OpenContext.ActivePart = part;
                    break;
                    }
                }

            HistoryRollback.SetPosition (entry, suppressEntry: true);
            GlobalCore.UICallback.RefreshObjectViewer ();
            Global.RepaintAllViews ();
            }
        
        // The history-order command that moves the suppression barrier fully to the end of the command history.
        public static UiCommand RollForwardCommand
            {
            get
                {
                // Lazy creation of the Remove Rollback command on first access.
                if (rollForwardCommand == null)
                    rollForwardCommand = new UiCommand("RollForwardCommand",  typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "Remove Rollback",
                                                "avares://PowerSurfacingStudio/Resources/TopLevel/Move_Down_32.png",
                                                "avares://PowerSurfacingStudio/Resources/TopLevel/Move_Down_32.png",
                                                "Remove the Rollback and go to end of the command history");
                return rollForwardCommand;
                }
            }

        /// <summary>
        /// Moves the rollback of the selection's part, or else the active part, to the end of its
        /// history. When neither exists, only the refresh and repaint happen.
        /// </summary>
        public static void RollForward (object sender, ExecutedRoutedEventArgs e)
            {
            SelectedHistoryPart ()?.MoveRollbackToEnd ();
            GlobalCore.UICallback.RefreshObjectViewer ();
            Global.RepaintAllViews ();
            }

        /// <summary>
        /// Returns the history entry for a single selected node, or null when the selection is
        /// missing, has other than one node, or an edit is in progress. If OpenContext or
        /// ObjectExec is null, the null-conditional chain makes the size test fail, so null is
        /// returned.
        /// </summary>
        private static GraphNode SelectedHistoryEntry ()
            {
            IwTArray<GraphNode> selection = Global.OpenContext?.ObjectExec?.GetSelectedNodes ();
            if (selection?.Size != 1 || Global.CurrentEditingObject != null)
                return null;

            return HistoryRollback.Entry (selection.FirstElement);
            }

        /// <summary>
        /// Walks up from a single selected node and returns it if it is a part, otherwise its
        /// nearest part ancestor. With no single selection or no part ancestor, it falls back to
        /// the active part, which may be null.
        /// </summary>
        private static PartHistoryContainer SelectedHistoryPart ()
            {
            IwTArray<GraphNode> selection = Global.OpenContext?.ObjectExec?.GetSelectedNodes ();
            if (selection?.Size == 1)
                {
                GraphNode node = selection.FirstElement;
                while (node != null)
                    {
                    if (node is PartHistoryContainer selectedPart)
                        return selectedPart;
                    if (node.Parent is PartHistoryContainer owningPart)
                        return owningPart;
                    node = node.Parent;
                    }
                }

            return Global.OpenContext?.ActivePart;
            }


        /////////////////////////////////////////////////////////////////////////////////////////////////////////////
        /////// WRITE PART HISTORY COMMANDS ////////
        ///////
        // Just a generic copy part direct command.
        public static UiCommand CopyPartCommand
            {
            get
                {
                // Lazy creation of the Copy Part command on first access.
                if (copyPartCommand == null)
                    copyPartCommand = new UiCommand ("CopyPartCommand", typeof (ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "Copy Part",
                                                      "avares://PowerSurfacingStudio/Resources/TopLevel/Copy_Object_32.png",
                                                      "avares://PowerSurfacingStudio/Resources/TopLevel/Copy_Object_32.png",
                                                      "Copy a Part History Container");
                return copyPartCommand;
                }
            }

        // Write a part out to data and read it back in.
        public static void CopyPart (object sender, ExecutedRoutedEventArgs e)
            {
            // Uses the first selected node regardless of selection size. Only a
            // PartHistoryContainer is copied.
            var partToCopyFrom = Global.OpenContext.ObjectExec.GetSelectedNodes().FirstElement as
                                 PartHistoryContainer;
            if (partToCopyFrom == null)
                return;
            var memoryStream = new ChunkedMemoryStream ();

            // The writer is disposed before reading starts. The stream is rewound, then a separate
            // reader rebuilds the part. ReadPartHistoryFromDB's return value is not used here, so
            // where the copy is placed is decided inside that method.
            using (var dbWrite = new IwDatabaseIO (IwIOType.WriteToDatabase, memoryStream))
                partToCopyFrom.WritePartHistoryToDB (dbWrite);

            memoryStream.Position = 0;

            using (var dbRead = new IwDatabaseIO (IwIOType.ReadFromDatabase, memoryStream))
                PartHistoryContainer.ReadPartHistoryFromDB (dbRead);

            GlobalCore.UICallback.RefreshObjectViewer ();
            Global.RepaintAllViews ();
            }

        public static UiCommand DeletePartCommand
            {
            get
                {
                // Lazy creation of the Delete Part command on first access.
                if (deletePartCommand == null)
                    deletePartCommand = new UiCommand ("DeletePartCommand", typeof (ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "Delete Part",
                                                       "avares://PowerSurfacingStudio/Resources/delete_32.png",
                                                       "avares://PowerSurfacingStudio/Resources/delete_24.png",
                                                       "Delete a Part History Container");
                return deletePartCommand;
                }
            }

        public static void DeletePart (object sender, ExecutedRoutedEventArgs e)
            {
            // Repeats the GetPartToDelete checks at execution time, so a stale enabled state
            // cannot delete an invalid part.
            PlatformContext context = Global.OpenContext;
            PartHistoryContainer partToDelete = GetPartToDelete ();
            if (partToDelete == null)
                return;

            try
                {
                // Runs the confirmed parent-delete operation on the single part. An
                // InvalidOperationException is shown to the user, and the refresh is skipped.
                // Other exception types propagate to the caller.
                AssemblyEditing.Execute (context, AssemblyEditOperation.ParentDeleteConfirmed,
                                         new[] { partToDelete }, null, "Assembly");
                }
            catch (InvalidOperationException ex)
                {
                GlobalCore.UICallback.DisplayError (ex.Message);
                return;
                }

            GlobalCore.UICallback.RefreshObjectViewer ();
            Global.RepaintAllViews ();
            }
        
        /// <summary>
        /// A part qualifies only when it is the sole selection, is not disposed, has a parent, and
        /// is still listed among that parent's children. AssemblyEditing.Branches must also report
        /// exactly one branch for it. Any failed check returns null.
        /// </summary>
        private static PartHistoryContainer GetPartToDelete ()
            {
            PlatformContext context = Global.OpenContext;
            IwTArray<GraphNode> selection = context?.ObjectExec?.GetSelectedNodes ();
            if (selection == null || selection.Size != 1 || !(selection.FirstElement is PartHistoryContainer part)
                || part.IsDisposed || part.Parent == null || !part.Parent.GetChildren ().DoesContainElement (part))
                return null;

            return AssemblyEditing.Branches (new[] { part }, context).Length == 1 ? part : null;
            }

        /// <summary>
        /// Shared by the command binding; Handled stops the query from routing further.
        /// </summary>
        private static void CanDeletePart (object sender, CanExecuteRoutedEventArgs e)
            {
            e.CanExecute = GetPartToDelete () != null;
            e.Handled = true;
            }

        public static UiCommand SetActivePartCommand
            {
            get
                {
                // Lazy creation of the Set Active Part command on first access.
                if (setActivePartCommand == null)
                    setActivePartCommand = new UiCommand ("SetActivePartCommand", typeof (ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "Set Active Part",
                                                          "avares://PowerSurfacingStudio/Resources/Brep/Boolean2_32.png",
                                                          "avares://PowerSurfacingStudio/Resources/Brep/Boolean2_24.png",
                                                          "Set the Active Part Container");
                return setActivePartCommand;
                }
            }

        public static void SetActivePart (object sender, ExecutedRoutedEventArgs e)
            {
            // As in CopyPart, the first selected node is used and anything other than a part is
            // ignored.
            var selectedPart = Global.OpenContext.ObjectExec.GetSelectedNodes().FirstElement as PartHistoryContainer;
            if (selectedPart == null)
                return;

            // Unlike CreateNewPart, this call leaves the active construction plane as it is.
            PlatformContext.CreateInitialConstructionPlanes (selectedPart, activateTopPlane: false);
            // ActivePart is assigned only when it changes, so reselecting the active part skips
            // the setter.
            if (selectedPart != Global.OpenContext.ActivePart)
                Global.OpenContext.ActivePart = selectedPart;

            GlobalCore.UICallback.RefreshObjectViewer ();
            Global.RepaintAllViews ();
            }
        
           public static UiCommand CreateNewPartCommand
                {
                get
                    {
                    // Lazy creation of the New Part command on first access.
                    if (createNewPartCommand == null)
                        createNewPartCommand = new UiCommand ("CreateNewPartCommand", typeof (ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "New Part",
                                                              "avares://PowerSurfacingStudio/Resources/Brep/Boolean2_32.png",
                                                              "avares://PowerSurfacingStudio/Resources/Brep/Boolean2_24.png",
                                                              "Create a Part Container");
                    return createNewPartCommand;
                    }
                }

            public static void CreateNewPart (object sender, ExecutedRoutedEventArgs e)
                {
                // The new part is created in the open context's graphic object container and made
                // active before its construction planes are created. With activateTopPlane true,
                // the top plane becomes the active construction plane.
                var part = new PartHistoryContainer (Global.OpenContext.GraphicObjContainer);
                Global.OpenContext.ActivePart = part;
                PlatformContext.CreateInitialConstructionPlanes (part, activateTopPlane: true);
                GlobalCore.UICallback.RefreshObjectViewer ();
                Global.RepaintAllViews ();
                }

            /// <summary>
            /// Always enables its command and marks the query handled, so no other handler decides
            /// enablement.
            /// </summary>
            public static void CanExecuteAnytime (object sender , CanExecuteRoutedEventArgs e)
                {
                e.Handled = true;
                e.CanExecute = true;
                }
        }
    }
