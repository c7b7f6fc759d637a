/*
 * Holds a command's named parameters in the Values dictionary and keeps up to three external
 * selection lists, at indices 0 to 2, that point at objects outside the command. The constructor
 * forces each subclass's static templates to register, then creates one Parameter per template
 * found for the runtime type. SetValue by name clamps to limits read from the matching property's
 * attributes and raises PropertyChanged with an update flag; the template overload clamps through
 * the template instead. The selection lists can be remapped by GUID, pruned by tag GUID, rendered
 * into observable display strings, and copied into and out of a session dictionary along with
 * DialogDefaultable properties. WriteToDB and ReadFromDB store the parameters as a count followed
 * by name and parameter pairs.
 */
using System;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core.Persistence;
using System.Reflection;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// 
    /// NOTE: IN ORDER TO BE PERSISTED CHILD CLASS(ES) MUST HAVE A DEFAULT CONSTRUCTOR.
    /// </summary>
    /// 
    /// 
    [PersistedContract("psiw.solidsharp.core.commandwithparameters", 1)]
    [PersistedCustomData(1)]
    [Serializable]
    abstract public class CommandWithParameters : IwAObject, INotifyPropertyChanged
    {
        /// <summary>
        /// NonSerialized, so after binary deserialization this holds the default false rather than
        /// running the initializer; it is exposed through DisableCommandUpdateMethod.
        /// </summary>
        [NonSerialized]
        protected bool m_disableCommandUpdateMethod = false;

        /// <summary>
        /// Position in the list built by GetAllTabbedParameterAttributes. TabToNextParameter wraps
        /// it, and GetCurrentTabbedParameterName checks it against the list size before use.
        /// </summary>
        [NonSerialized]
        protected int m_currentTabIndex = 0;
        
        /// <summary>
        /// The base class reports every command as interactive; subclasses override this to report
        /// false.
        /// </summary>
        public virtual bool IsInteractiveCommand
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// The setter does no range check. An index past the tabbed list is caught only later, by
        /// the size test in GetCurrentTabbedParameterName or the modulo in TabToNextParameter.
        /// </summary>
        public int CurrentTabIndex
        {
            get { return m_currentTabIndex; }
            set { m_currentTabIndex = value; }
        }
        public bool DisableCommandUpdateMethod
        {
            get { return m_disableCommandUpdateMethod; }
            set { m_disableCommandUpdateMethod = value; }
        }
        #region Command Status Properties

        [field: PersistedField(2)]
        public bool AreEditingExistingCommand { get; set; }

        [field: PersistedField(1)]
        public CommandStatus StatusOfCommand { get; set; }
        #endregion 
        #region List Mgmt
        // The following list will be displayed in a dialog box if the command
        // requires a selection list.  If a CommandSelectionList is present, it will
        // be managed automatically and can be retrieved.
        [NonSerialized]
        ObservableCollection<string> m_commandSelectionList = null;
        [NonSerialized]
        ObservableCollection<string> m_commandSelectionList2 = null;
        [NonSerialized]
        ObservableCollection<string> m_commandSelectionList3 = null;
        /// <summary>
        /// Gets command selection list.
        /// </summary>
        public ObservableCollection<string> CommandSelectionList
        {
            // Created on first read and then reused, so a bound view keeps the same collection
            // while UpdateCommandSelectionList clears and refills it. The field is NonSerialized,
            // so it is null after deserialization and is recreated here; the getter never returns
            // null.
            get
            {
                if (m_commandSelectionList == null)
                {
                    m_commandSelectionList = new ObservableCollection<string>();
                }
                return m_commandSelectionList;
            }
        }
        /// <summary>
        /// Same lazy creation as CommandSelectionList; this list is filled from ExternalSelection2
        /// (index 1).
        /// </summary>
        public ObservableCollection<string> CommandSelectionList2
        {
            get
            {
                if (m_commandSelectionList2 == null)
                {
                    m_commandSelectionList2 = new ObservableCollection<string>();
                }
                return m_commandSelectionList2;
            }
        }
        /// <summary>
        /// Same lazy creation; this list is filled from ExternalSelection3 (index 2).
        /// </summary>
        public ObservableCollection<string> CommandSelectionList3
        {
            get
            {
                if (m_commandSelectionList3 == null)
                {
                    m_commandSelectionList3 = new ObservableCollection<string>();
                }
                return m_commandSelectionList3;
            }
        }
        #endregion

        /// <summary>
        /// The three status strings are persisted with ids 3 to 5 and are set only through the
        /// properties below, which raise PropertyChanged.
        /// </summary>
        [PersistedField(3)]
        private string m_ExternalSelectionStatus;
        [PersistedField(4)]
        private string m_ExternalSelection2Status;
        [PersistedField(5)]
        private string m_ExternalSelection3Status;
        /// <summary>
        /// These saved lists and the attached UI object are NonSerialized and carry no
        /// PersistedField id, so they are null after deserialization.
        /// </summary>
        [NonSerialized]
        public ExternalSelectionsList ExternalSelectionSaved = null;
        [NonSerialized]
        public ExternalSelectionsList ExternalSelection2Saved = null;
        [NonSerialized]
        public ExternalSelectionsList ExternalSelection3Saved = null;
        [NonSerialized]
        public object AttachedUIComponent = null;
        /// <summary>
        /// Raises PropertyChanged with plain event args and ignores
        /// DisablePropertyChangeNotification, unlike NotifyPropertyChanged. The null-conditional
        /// call skips the raise when there are no subscribers.
        /// </summary>
        protected void CWPPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The setter raises a change notification on every assignment, even when the new text
        /// equals the old.
        /// </summary>
        public string ExternalSelectionStatus
        {
            get { return m_ExternalSelectionStatus; }
            set
            {
                m_ExternalSelectionStatus = value;
                CWPPropertyChanged("ExternalSelectionStatus");
            }
        }
        public string ExternalSelection2Status
        {
            get { return m_ExternalSelection2Status; }
            set
            {
                m_ExternalSelection2Status = value;
                CWPPropertyChanged("ExternalSelection2Status");
            }
        }
        public string ExternalSelection3Status
        {
            get { return m_ExternalSelection3Status; }
            set
            {
                m_ExternalSelection3Status = value;
                CWPPropertyChanged("ExternalSelection3Status");
            }
        }
        /// <summary>
        /// -1 means no selection list is active. GetActiveExternalSelection returns null for any
        /// value outside 0 to 2. Persisted with id 6.
        /// </summary>
        [PersistedField(6)]
        private int m_activeExternalSelectionIndex = -1;
        protected int ActiveExternalSelectionIndex
        {
            get { return m_activeExternalSelectionIndex; }
            set { m_activeExternalSelectionIndex = value; }
        }
        #region External Selections:
        // The external selection is a list of selections outside of this command that
        // this command needs.

        // operator#1
        // op#2 is simplghost, simplsweep, simpladd, 
        // op#3 is presorted, suture, smooth, relax, 
        [field: PersistedField(7)]
        public ExternalSelectionsList ExternalSelection { get; set; }
        //op1
        // op#2 is simplghost, simplsweep, 
        [field: PersistedField(8)]
        public ExternalSelectionsList ExternalSelection2 { get; set; }
        //op1
        [field: PersistedField(9)]
        public ExternalSelectionsList ExternalSelection3 { get; set; }
        #endregion 

        #region Internal Parameter Storage

        // Internal Parameter Storage
        // For each parameter registered in 'Parameters'...
        // ...all of the Parameters that could potentially be used as part of a command... 
        // ...Maps each template => Parameter method created.
        [NonSerialized]
        public Dictionary<string, Parameter> Values = new Dictionary<string, Parameter>();
        #endregion 

        // useful for child classes:
        #region Class Utility Methods

        /// <summary>
        /// 
        /// A getter-setter for a static member (which should be set in a Set_Up method) to display information that cannot
        /// be retrieved automatically. This will currently be displayed in the lower corner of Core3DWin. Getting all
        /// the info on-screen.
        /// 
        /// </summary>
        public static string InfoDisplayNearCursor { get; set; }

        /// <summary>
        /// The base returns a fixed resource icon; subclasses override this to supply their own.
        /// </summary>
        public virtual System.Uri GetURI()
        {
            System.Uri _Uri = new System.Uri("avares://PowerSurfacingStudio/Resources/box_16.png");
            return _Uri;
        }

        /// <summary>
        /// 
        /// Classes that derive from this class SHOULD override this function...otherwise "Unspecified Type" will show up in various places in Core3DWin.
        /// 
        /// </summary>
        /// 
        public virtual string GetTypeName()
        {
            // A subclass that does not override this shows the same placeholder text, because
            // ToString below returns it.
            return "Unspecified Type";
        }

        /// <summary>
        /// Makes list boxes and other text displays show the command's type name.
        /// </summary>
        public override string ToString()
        {
            return GetTypeName();
        }

        /// <summary>
        /// finds the target object's material container, if it has one
        /// </summary>
        /// <returns></returns>
        public IwMaterialContainer FindMaterialContainer()
        {
            // find the material container
            var context = GetOwningContext();
            // GetOwningContext has already asserted by the time it returns null here.
            if (context == null)
                return null;
            var matContainer = context.GetSingleChild<IwMaterialContainer>();
            return matContainer;
        }

        /// <summary>
        /// Unlike FindMaterialContainer, this searches from the command's own node rather than from
        /// its owning context.
        /// </summary>
        public IwMaterialInstanceContainer GetMaterialInstanceContainer()
        {
            // A command that is not itself a GraphNode has no instance container, so the method
            // returns null.
            var thisNode = this as GraphNode;
            if (thisNode == null)
                return null;
            var matContainer = thisNode.GetSingleChild<IwMaterialInstanceContainer>();
            return matContainer;
        }

        /// <summary>
        /// Walks up to the owning context the same way FindMaterialContainer does, then asks for
        /// the template container instead.
        /// </summary>
        public IwMaterialTemplateContainer FindMaterialTemplateContainer()
        {
            // find the material template container
            var context = GetOwningContext();

            if (context == null)
                return null;
            var templateContainer = context.GetSingleChild<IwMaterialTemplateContainer>();
            return templateContainer;
        }

        /// <summary>
        /// Returns the current owning context.  
        /// </summary>
        /// <returns>IwCoreContext object</returns>
        public IwCoreContext GetOwningContext()
        {
            // Starts at this command's node, which counts if it is itself a context, and follows
            // Parent links; the first IwCoreContext found wins. If the command is not a GraphNode,
            // the loop never runs and the method falls through to the assert.
            var node = this as GraphNode;
            while (node != null)
            {
                var context = node as IwCoreContext;
                if (context != null)
                    return context;
                node = node.Parent;
            }
            // There was no context as an ancestor...unusual!
            IwAssert.Fails();
            // Every caller in this class checks for this null result.
            return null;
        }

        /// <summary>
        /// Returns the Node associated with a Guid.  
        /// </summary>
        /// <param name="guid">Guid of the node to find</param>
        /// <returns>Node object</returns>
        public GraphNode GetGraphNodeByGuid(Guid guid)
        {
            // GUID lookups go through the graphic object container of the owning context, not
            // through the whole context.
            var gfxContainer = FindGraphicObjectContainer();
            // an error would have been reported previously...
            if (gfxContainer == null)
                return null;
            return gfxContainer.GetChildByGuid(guid);
        }
        public GraphNode FindGraphicObjectContainer()
        {
            var ctx = GetOwningContext();
            // A disposed context is treated the same as a missing one.
            if (ctx == null || ctx.IsDisposed)
                return null;
            return ctx.CoreGraphicObjContainer;
        }

        /// <summary>
        /// Gathers the top-level node of each selection group, taking the lists in the order 0, 1,
        /// 2. Groups with Guid.Empty and GUIDs that do not resolve are skipped. Duplicates are not
        /// removed, so a node that several groups refer to is added once per group.
        /// </summary>
        public IwTArray<GraphNode> GetDependentSelectionObjects()
        {
            var returnList = new IwTArray<GraphNode>();
            if (ExternalSelection != null)
            {
                if (ExternalSelection.SelectionGroups.Count > 0 )
                {
                    foreach (var sg in ExternalSelection.SelectionGroups)
                    { 
                        var guid = sg.TopLevelObjectUniqueGUID;
                        if (guid != Guid.Empty)
                        {
                            var node = GetGraphNodeByGuid(guid);
                            if (node != null)
                                returnList.Add(node);                        
                        }
                    }
                }
            }
            if (ExternalSelection2 != null)
            {
                if (ExternalSelection2.SelectionGroups.Count > 0)
                {
                    foreach (var sg in ExternalSelection2.SelectionGroups)
                    {
                        var guid = sg.TopLevelObjectUniqueGUID;
                        if (guid != Guid.Empty)
                        {
                            var node = GetGraphNodeByGuid(guid);
                            if (node != null)
                                returnList.Add(node);
                        }
                    }
                }
            }
            if (ExternalSelection3 != null)
            {
                if (ExternalSelection3.SelectionGroups.Count > 0)
                {
                    foreach (var sg in ExternalSelection3.SelectionGroups)
                    {
                        var guid = sg.TopLevelObjectUniqueGUID;
                        if (guid != Guid.Empty)
                        {
                            var node = GetGraphNodeByGuid(guid);
                            if (node != null)
                                returnList.Add(node);
                        }
                    }
                }
            }
            return returnList;
        }

        /// <summary>
        /// Initializes this object's parameters to the values specified.
        /// </summary>
        private void InitializeParametersFromTemplates(IwTArray<ParameterTemplate> templates)
        {
            // Each template goes through InitializeParameterToDefault, so two templates with the
            // same ParameterName make construction throw.
            foreach (ParameterTemplate i in templates)
                InitializeParameterToDefault(i);
        }

        /// <summary>
        /// 
        /// Returns a positive integer if any editable fields are in the TabOrder within the command's data.
        /// Returns 0 otherwise.
        /// 
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfTabbedParameters()
        {
            // Builds the whole tabbed list by reflection just to read its size, so the cost grows
            // with the number of parameters.
            return this.GetAllTabbedParameterAttributes().Size;
        }

        /// <summary>
        /// Sets a parameter's value to its default value.  The value will not be clamped to its min and max at this point for performance.
        /// </summary>
        /// <param name="template">ParameterTemplate</param>
        /// <returns>instantiated Parameter</returns>
        protected Parameter InitializeParameterToDefault(ParameterTemplate template)
        {
            // The template builds a fresh Parameter that holds the template's default value.
            Parameter newParam = template.Instantiate();
            // A name can be registered only once. ClearValue removes the entry, and after that the
            // name can be registered again.
            if (this.Values.ContainsKey(template.ParameterName))
                throw new ArgumentException("This parameter's template has already been registered", "template");
            this.Values.Add(template.ParameterName, newParam);

            return newParam;
        }

        /// <summary>
        /// Dispose(true) sets Values to null, so this returns false afterwards. GetValue and
        /// SetValue then throw ArgumentException rather than NullReferenceException.
        /// </summary>
        private bool IsInitialized(string parameterName)
        {
            if (Values == null)
                return false;
            return Values.ContainsKey(parameterName);

        }
        #endregion 

        /// <summary>
        /// Returns the raw index, which may be -1.
        /// </summary>
        public int GetActiveExternalSelectionIndex()
        {
            return ActiveExternalSelectionIndex;
        }
        public ExternalSelectionsList GetActiveExternalSelection()
        {
            // Range-checks the index before delegating, so an index of -1 returns null without
            // triggering GetExternalSelection's assert.
            if (ActiveExternalSelectionIndex < 0 || ActiveExternalSelectionIndex > 2)
            {
                return null;
            }
            return GetExternalSelection(ActiveExternalSelectionIndex);
        }

        /// <summary>
        /// Maps 0, 1 and 2 to ExternalSelection, ExternalSelection2 and ExternalSelection3.
        /// Subclasses may override this, and UpdateExternalSelectionTopLevelGuids,
        /// RemoveSelTagsOfGuids and GetExternalSelectionTag all go through it.
        /// </summary>
        public virtual ExternalSelectionsList GetExternalSelection(int externalSelectionIndex)
        {
            if (externalSelectionIndex == 0)
            {
                return ExternalSelection;
            }
            else if (externalSelectionIndex == 1)
            {
                return ExternalSelection2;
            }
            else if (externalSelectionIndex == 2)
            {
                return ExternalSelection3;
            }
            // Any other index asserts and yields null.
            IwAssert.Fails();
            return null;
        }
        /// <summary>
        /// Rewrites selection GUIDs after objects get new identities. For example, with the map {A
        /// → B}, a group whose top-level GUID is A becomes B, and then every tag attribute in that
        /// group receives the same map through UpdateGuids. Tag attributes are updated only in
        /// groups whose own GUID was in the map.
        /// </summary>
        public void UpdateExternalSelectionTopLevelGuids(Dictionary<Guid, Guid> guidMap)
        {
            for (int esIndex = 0; esIndex < 3; ++esIndex)
            {
                var updateSelection = GetExternalSelection(esIndex);
                if (updateSelection != null)
                {
                    foreach (IwSelectionGroup sg in updateSelection.SelectionGroups)
                    {
                        if (guidMap.ContainsKey(sg.TopLevelObjectUniqueGUID))
                        {
                            var newGuid = guidMap[sg.TopLevelObjectUniqueGUID];
                            sg.TopLevelObjectUniqueGUID = newGuid;
                            foreach (IwSelectionTag s in sg.SelectionTags)
                            {
                                if (s.TagAttributes != null)
                                {
                                    foreach (IwTagAttribute ta in s.TagAttributes)
                                    {
                                        ta.UpdateGuids(guidMap);                                
                                    }
                                }
                            }
                        }
                        else
                        {
                            // If the guid isn't null, then we should have found it in the map
                            if (sg.TopLevelObjectUniqueGUID != Guid.Empty)
                            { 
                                IwAssert.Fails();
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Removes every tag whose SelectionTagGuid is in guidsToRemove, across all three lists,
        /// and drops any group that loses all its tags. Removal is deferred to the collections
        /// filled below so that no collection changes while it is being enumerated.
        /// </summary>
        public void RemoveSelTagsOfGuids(IwTArray<Guid> guidsToRemove)
        {
            // setup re-arrangable containers -- we will remove objects from the original container 
            // and need to not alter the container while looping (addressed in a later version of .Net)
            var tagsToRemove = new IwTArray<IwSelectionTag>();
            var selGroupsToRemove = new IwTArray<IwSelectionGroup>(); // in case an entire group is discarded
            for (int esIndex = 0; esIndex < 3; ++esIndex)
            {
                // Cleared once per list, so groups queued for one list are never removed from
                // another.
                selGroupsToRemove.ReSet();
                var updateSelection = GetExternalSelection(esIndex);
                if (updateSelection != null)
                {
                    foreach (IwSelectionGroup sg in updateSelection.SelectionGroups)
                    {
                        // Cleared once per group, which the size test below relies on.
                        tagsToRemove.ReSet();
                        foreach (IwSelectionTag s in sg.SelectionTags)
                        {
                            if (guidsToRemove.DoesContainElement(s.SelectionTagGuid))
                            { 
                                tagsToRemove.Add(s);
                                // tagsToRemove holds only this group's matches, so its size
                                // reaches the group's tag count only when every tag has matched.
                                // With three tags all matching, the sizes go 1, 2, 3, and the
                                // group is queued on the third. With two of three matching, the
                                // sizes never become equal. A group with no tags is never queued.
                                if (sg.SelectionTags.Size == tagsToRemove.Size)
                                {
                                    // the last one was removed -- remove the sel group after this loop
                                    selGroupsToRemove.Add(sg);
                                }
                            }
                        }
                        foreach(IwSelectionTag s in tagsToRemove)
                        { 
                            sg.SelectionTags.RemoveElement(s);
                        }
                    }
                    foreach (IwSelectionGroup sg in selGroupsToRemove)
                    {                       
                        updateSelection.SelectionGroups.RemoveElement(sg);
                    }
                }
            }
        }

        /// <summary>
        /// Treats all tags of one list as a single flat sequence in group order. With groups of 2
        /// and 3 tags, tagIndex 3 passes counter 0 and 1 in the first group and 2 in the second,
        /// then matches that group's second tag. An index out of range, or a negative one, returns
        /// null.
        /// </summary>
        public IwSelectionTag GetExternalSelectionTag(int externalSelectionIndex, int tagIndex)
        {
            ExternalSelectionsList externalSelectionList = GetExternalSelection(externalSelectionIndex);
            if (externalSelectionList == null)
            {
                return null;
            }

            int counter = 0;
            foreach(IwSelectionGroup sg in externalSelectionList.SelectionGroups )
            {
                foreach (IwSelectionTag st in sg.SelectionTags)
                {
                    if (tagIndex == counter)
                    { 
                        return st;
                    }
                    else
                    {
                        counter++;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The base returns null, so callers must allow for a null result.
        /// </summary>
        public virtual IwTArray<string> GetSelectionListNames()
        {
            return null;
        }

        /// <summary>
        /// use this to clear lists loaded from log files.
        /// </summary>
        public void ClearAllExternalSelectionLists()
        {
            // Empties the existing list objects rather than replacing them, then rebuilds the
            // display lists and the command status.
            if (ExternalSelection != null)
                ExternalSelection.Clear();
            if (ExternalSelection2 != null)
                ExternalSelection2.Clear();
            if (ExternalSelection3 != null)
                ExternalSelection3.Clear();
            UpdateAllCommandSelectionLists();
        }
        /// <summary>
        /// Refreshes the display list of each non-null selection list and recomputes
        /// StatusOfCommand from the results. A null list is skipped, so its display list keeps
        /// whatever it held before.
        /// </summary>
        public void UpdateAllCommandSelectionLists()
        {
            var origStatus = StatusOfCommand;
            // The status is reset before the checks, so any earlier status is replaced. It ends as
            // ExternalSelectionFailure if at least one list reports a tag as missing or ambiguous.
            StatusOfCommand = CommandStatus.Success; // will be overwritten if !Success

            if (ExternalSelection != null)
            {
                IwStatus status = UpdateCommandSelectionList(0);
                if (status != IwStatus.Success)
                { 
                    StatusOfCommand = CommandStatus.ExternalSelectionFailure;
                }
            }
            if (ExternalSelection2 != null)
            {
                IwStatus status = UpdateCommandSelectionList(1);
                if (status != IwStatus.Success)
                {
                    StatusOfCommand = CommandStatus.ExternalSelectionFailure;
                }
            }
            if (ExternalSelection3 != null)
            {
                IwStatus status = UpdateCommandSelectionList(2);
                if (status != IwStatus.Success)
                {
                    StatusOfCommand = CommandStatus.ExternalSelectionFailure;
                }
            }
        }

        /// <summary>
        /// Does a frame update in which it looks to see what has changed in an Ecl document...pretty obscure function.
        /// </summary>
        /// <param name="externalSelectionIndex">Index of selection being executed on in selection command.</param>
        protected virtual IwStatus UpdateCommandSelectionList(int externalSelectionIndex)
        {
            // Rebuilds one display list with a line per tag. The model name is the Parent name of
            // the node found by the group's top-level GUID, or "Unknown" if there is none. For
            // example, in list 0 a second group whose tag "Edge3" sits under a parent named "Body"
            // gives "2) Edge3 (Body)". A missing or ambiguous tag is still listed, but with a
            // suffix, and it makes the method return Error. An index outside 0 to 2 changes
            // nothing and returns Success.
            IwStatus retStatus = IwStatus.Success;
            if (externalSelectionIndex == 0)
            { 
                this.CommandSelectionList.Clear();
                if (ExternalSelection != null)
                {
                    int count = 0;
                    foreach (var sg in ExternalSelection.SelectionGroups)
                    {
                        // Looks the GUID up in GlobalCore.OpenContext, not in this command's
                        // owning context.
                        var modelNode = GlobalCore.OpenContext.GetChildByGuid(sg.TopLevelObjectUniqueGUID);
                        string modelString = "Unknown";
                        if (modelNode != null && modelNode.Parent != null)
                        {
                            modelString = modelNode.Parent.Name;
                        }
                        // Incremented once per group, so every tag in a group shares the same
                        // 1-based number. Lists 1 and 2 have no number prefix.
                        count += 1;
                        foreach (var item in sg.SelectionTags)
                        {
                            var tagString = count.ToString() + ") " + item.SelectedObjectName + " (" + modelString + ")";
                            // A tag has one TagStatus, so at most one of the two suffixes is
                            // appended.
                            if (item.TagStatus == IwSelectionTagStatus.SelectedObjectNotFound)
                            {
                                tagString += " (NOT FOUND!)";
                                retStatus = IwStatus.Error;
                            }
                            if (item.TagStatus == IwSelectionTagStatus.SelectionFoundButIsAmbiguous)
                            {
                                tagString += " (AMBIGUOUS)";
                                retStatus = IwStatus.Error;
                            }
                            else
                            {
                                // Found okay...
                            }
                            this.CommandSelectionList.Add(tagString);
                        }
                    }
                }
            }
            else if (externalSelectionIndex == 1)
            {
                // Same steps as list 0, but without the group numbers, writing into
                // CommandSelectionList2.
                this.CommandSelectionList2.Clear();
                if (ExternalSelection2 != null)
                {
                    foreach (var sg in ExternalSelection2.SelectionGroups)
                    {
                        var modelNode = GlobalCore.OpenContext.GetChildByGuid(sg.TopLevelObjectUniqueGUID);
                        string modelString = "Unknown";
                        if (modelNode != null && modelNode.Parent != null)
                        {
                            modelString = modelNode.Parent.Name;
                        }
                        foreach (var item in sg.SelectionTags)
                        {
                            var tagString = item.SelectedObjectName + " (" + modelString + ")";
                            if (item.TagStatus == IwSelectionTagStatus.SelectedObjectNotFound)
                            {
                                tagString += " (NOT FOUND!)";
                                retStatus = IwStatus.Error;
                            }
                            if (item.TagStatus == IwSelectionTagStatus.SelectionFoundButIsAmbiguous)
                            {
                                tagString += " (AMBIGUOUS)";
                                retStatus = IwStatus.Error;
                            }
                            else
                            {
                                // Found okay...
                            }
                            this.CommandSelectionList2.Add(tagString);
                        }
                    }
                }
            }
            else if (externalSelectionIndex == 2)
            {
                // Same steps again for the third list, writing into CommandSelectionList3.
                this.CommandSelectionList3.Clear();
                if (ExternalSelection3 != null)
                {
                    foreach (var sg in ExternalSelection3.SelectionGroups)
                    {
                        var modelNode = GlobalCore.OpenContext.GetChildByGuid(sg.TopLevelObjectUniqueGUID);
                        string modelString = "Unknown";
                        if (modelNode != null && modelNode.Parent != null)
                        {
                            modelString = modelNode.Parent.Name;
                        }
                        foreach (var item in sg.SelectionTags)
                        {
                            var tagString = item.SelectedObjectName + " (" + modelString + ")";
                            if (item.TagStatus == IwSelectionTagStatus.SelectedObjectNotFound)
                            {
                                tagString += " (NOT FOUND!)";
                                retStatus = IwStatus.Error;
                            }
                            if (item.TagStatus == IwSelectionTagStatus.SelectionFoundButIsAmbiguous)
                            {
                                tagString += " (AMBIGUOUS)";
                                retStatus = IwStatus.Error;
                            }
                            else
                            {
                                // Found okay...
                            }
                            this.CommandSelectionList3.Add(tagString);
                        }
                    }
                }
            }

            return retStatus;
        }

        /// <summary>
        /// The base reports that no in-place update is possible; subclasses override this to opt
        /// in.
        /// </summary>
        protected virtual bool CanUpdateInPlace()
        {
            return false;
        }
        /// <summary>
        /// The base throws, so any subclass whose callers use this method must override it.
        /// </summary>
        public virtual void UpdateCommandIfInvalid()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 
        /// Gets the data of the specified Parameter.
        /// Do not call frequently, as this is slow.
        /// 
        /// </summary>
        public T GetValue<T>(string parameterName) where T: IComparable
        {
            // A null name throws ArgumentNullException. A name that was never registered, or any
            // name after disposal, throws ArgumentException.
            if (parameterName == null)
                throw new ArgumentNullException("parameterName");
            if (!IsInitialized(parameterName))
                throw new ArgumentException("GetValue: Unrecognized template: " + parameterName);

            var val = Values[parameterName].Value;
            var typ = val.GetType();
            // A plain cast of the stored object: a boxed value must be exactly T, otherwise this
            // throws InvalidCastException.
            return (T)val;
        }

        /// <summary>
        /// The tabbed list follows the enumeration order of Values and is not sorted by TabOrder;
        /// TabOrder only decides membership by being nonzero. An index past the end asserts and
        /// returns null with tabbedIndex set to 0.
        /// </summary>
        public string GetCurrentTabbedParameterName(out int tabbedIndex)
        {
            IwTArray< Tuple<string, ParamAttribute>> attribs = this.GetAllTabbedParameterAttributes();
            if (attribs.Size > CurrentTabIndex)
            {
                Tuple<string, ParamAttribute> currentTabAttrib = attribs[CurrentTabIndex];
                tabbedIndex = CurrentTabIndex;
                return currentTabAttrib.Item1;
            }
            // Shouldn't have been called while not showing tabbed parameterse
            IwAssert.Fails();
            tabbedIndex = 0;
            return null;
        }
        /// <summary>
        /// GetAllTabbedParameterNames builds its list in the same order as
        /// GetAllTabbedParameterAttributes, so the index found here lines up with it. An unknown
        /// name leaves CurrentTabIndex unchanged.
        /// </summary>
        public void SetCurrentTabIndexFromPropertyName(string propertyName)
        {
            IwTArray<string> nameList = this.GetAllTabbedParameterNames();
            for (int i = 0; i < nameList.Size; ++i)
            {
                string temp = nameList[i];
                if (temp == propertyName)
                { 
                    this.CurrentTabIndex = i;
                    return;
                }
            }
        }
        /// <summary>
        /// Advances, then wraps the index. With 3 tabbed parameters, index 2 becomes 3 and then 3 %
        /// 3 = 0. With none, it stays at 0, which avoids a modulo by zero.
        /// </summary>
        public void TabToNextParameter()
        {
            this.CurrentTabIndex = this.CurrentTabIndex + 1;
            int numTabParams = this.GetNumberOfTabbedParameters();
            if (numTabParams == 0)
                this.CurrentTabIndex = 0;
            else
                this.CurrentTabIndex = this.CurrentTabIndex % numTabParams;
        }
        /// <summary>
        /// Each key in Values is looked up as a public property of the runtime type, and the
        /// property's ParamAttribute decides whether the key is listed. The key is therefore
        /// expected to match a property name.
        /// </summary>
        public IwTArray<string> GetAllTabbedParameterNames()
        {
            IwTArray<string> retList = new IwTArray<string>();

            foreach (KeyValuePair<string, Parameter> parameterEntry in this.Values)
            {
                // Test the current value  
                // fetch a custom attribute from a particular property  
                object[] arAttribs = this.GetType().GetProperty(parameterEntry.Key).GetCustomAttributes(false);
                foreach (object attribEntry in arAttribs)
                {
                    var psParam = attribEntry as ParamAttribute;
                    if (psParam != null && psParam.TabOrder != 0)
                    {
                        retList.Add(parameterEntry.Key);
                    }
                }
            }
            return retList;
        }
        /// <summary>
        /// Same walk as GetAllTabbedParameterNames, but each entry also carries its ParamAttribute,
        /// so callers can read TabOrder and the other settings.
        /// </summary>
        public IwTArray<Tuple<string, ParamAttribute>> GetAllTabbedParameterAttributes()
        {
            IwTArray<Tuple<string, ParamAttribute>> retList = new IwTArray<Tuple<string, ParamAttribute>>();

            foreach (KeyValuePair<string, Parameter> parameterEntry in this.Values)
            {
                // Test the current value  
                // fetch a custom attribute from a particular property  
                object[] arAttribs = this.GetType().GetProperty(parameterEntry.Key).GetCustomAttributes(false);
                foreach (object attribEntry in arAttribs)
                {
                    var psParam = attribEntry as ParamAttribute;
                    if (psParam != null && psParam.TabOrder != 0)
                    {
                        retList.Add(new Tuple<string, ParamAttribute>(parameterEntry.Key, psParam));
                    }
                }
            }
            return retList;
        }

        /// <summary>
        /// 
        /// Sets the data of the specified Parameter.
        /// Do not call frequently, as this is slow.
        /// 
        /// </summary>
        public void SetValue(string parameterName, object value, bool updateCommand = true)
        {
            // Converts the value to a double for the range check: its text parsed as a number, or
            // Seconds for a Time. The limits come from the first ParamAttribute,
            // TimeParamAttribute or AngleParamAttribute on the property with this name. An
            // out-of-range value is replaced by the limit, converted back to the property type.
            // For example, an int property with a Max of 10 given 15 ends up storing
            // Convert.ChangeType(10.0, int), which is 10.
            object oldValue = null;
            PropertyInfo info;
            Type type;
            string strType;

            double? max = null;
            double? min = null;
            // An exception is thrown before anything is stored, so a rejected call leaves Values
            // unchanged.
            if (parameterName == null)
                throw new ArgumentNullException("template");
            if (value == null)
                throw new ArgumentNullException("value");
            if (!IsInitialized(parameterName))
                throw new ArgumentException("SetValue: Unrecognized template: " + parameterName);

            // GetProperty returns null when no public property has this name; the value is then
            // stored without limits.
            info = GetType().GetProperty(parameterName);
            type = info?.PropertyType;
            strType = type?.ToString();

            double valueInDouble = 0;
            // TryParse leaves 0 when the text is not a number, so such a value is range-checked as
            // 0 and can be clamped up to a positive Min.
            double.TryParse(value.ToString(), out valueInDouble);

            // A Time value is checked by its Seconds, whatever its text parses to.
            if (value is Time)
            {
               valueInDouble = ((Time)value).Seconds;
            }

            if (info != null)
            {
                object[] arAttribs = info.GetCustomAttributes(false);
                int sm = arAttribs.Length;
                for (int i = 0; i < sm; i++)
                {
                    var customAttrib = arAttribs[i];
                    Type attribType = customAttrib.GetType();
                    // Whichever of the three attribute kinds comes first in the array sets the
                    // limits, and the loop stops there.
                    if (attribType.Name == "ParamAttribute")
                    {
                        ParamAttribute psParam;
                        psParam = customAttrib as ParamAttribute;
                        // A null Max leaves no upper limit. A non-null Max is parsed from its
                        // text, so text that does not parse sets the limit to 0.
                        if (psParam.Max != null)
                        {
                            double tempMax;
                            double.TryParse(psParam.Max.ToString(), out tempMax);
                            max = tempMax;
                        }
                        if (psParam.Min != null)
                        {
                            double tempMin;
                            double.TryParse(psParam.Min.ToString(), out tempMin);
                            min = tempMin;
                        }
                        break; // breaking as-is because ParamAttribute supersedes TimeParamAttribute and AngleParamAttribute
                    }
                    else if (customAttrib is TimeParamAttribute)
                    {
                        TimeParamAttribute temp = customAttrib as TimeParamAttribute;
                        var tempVal = temp.Max;
                        // allow for trying out values greater than the OGL limit but not greater than the overall limit.
                        max = tempVal is Time ? ((Time)tempVal).Seconds : null;
                        tempVal = temp.Min;
                        min = tempVal is Time ? ((Time)tempVal).Seconds : null;
                        break; // stop after we find a suitable attribs.
                    }
                    else if (attribType.Name == "AngleParamAttribute")
                    {
                        // Angle attributes always set both limits, parsed from the text of Max and
                        // Min; text that does not parse gives 0.
                        AngleParamAttribute temp = customAttrib as AngleParamAttribute;
                        String stringMax = temp.Max.ToString();
                        String stringMin = temp.Min.ToString();
                        double tempMax, tempMin;
                        double.TryParse(stringMax, out tempMax);
                        double.TryParse(stringMin, out tempMin);
                        max = tempMax;
                        min = tempMin;
                        break; // breaking as-is because ParamAttribute supersedes AngleParamAttribute                        
                    }
                }
                // The old value is read only when the property exists. Otherwise it stays null,
                // and the later comparison always counts the store as a change.
                oldValue = Values[parameterName].Value;
                if (max != null)   // Max exists
                {
                    if (valueInDouble > max)
                    {
                        if (strType == "Teltazo.SolidsSharp.Core.Angle") //For type Teltazo.SolidsSharp.Core.Angle, parameter should have Degrees as its unit
                        {
                            AngleConverter ac = new AngleConverter();
                            value = ac.ConvertFrom(max);
                        }
                        else
                        {
                            // Time limits are rebuilt as a Time from seconds. Other types go
                            // through Convert.ChangeType, so the property type must accept a
                            // conversion from double.
                            value = type == typeof(Time) ? new Time((double)max) : Convert.ChangeType(max, type);
                        }
                        

                    }
                }
                // The Min check uses the original valueInDouble, not a value already clamped to
                // Max.
                if (min != null)
                {
                    if (valueInDouble < min)
                    {
                        if (strType == "Teltazo.SolidsSharp.Core.Angle") //For type Teltazo.SolidsSharp.Core.Angle, parameter should have Degrees as its unit
                        {
                            AngleConverter ac = new AngleConverter();
                            value = ac.ConvertFrom(min);
                        }
                        else
                        {
                            value = type == typeof(Time) ? new Time((double)min) : Convert.ChangeType(min, type);
                        }

                    }
                }
            }
            // type conversion
            Values[parameterName].Value = value;

            string oldValueString = oldValue?.ToString();
            string valueString = value.ToString();
            double oldValueDouble = 0;
            double valueDouble = 0;
            double.TryParse(oldValueString, out oldValueDouble);
            double.TryParse(valueString, out valueDouble);


            // The comparison is between object references, not values.
            if (Values[parameterName].Value != oldValue)
            {
                // Exceptions from handlers are swallowed so SetValue still returns normally. An
                // exception from one handler also stops later handlers in the invocation list.
                try
                {
                    // Handlers receive updateCommand through IwPropertyChangedEventArgs, and this
                    // notification is suppressed while DisablePropertyChangeNotification is set.
                    if (PropertyChanged != null && DisablePropertyChangeNotification == false)
                        this.PropertyChanged(this, new IwPropertyChangedEventArgs(parameterName, updateCommand));
                }
                catch
                { 
                }
            }
        }
        /// <summary>
        /// 
        /// Sets the data of the specified Parameter.
        /// Do not call frequently, as this is slow.
        /// 
        /// </summary>
        public void SetValue(ParameterTemplate template, object value)
        {
            // Unlike the name-based overload, this one clamps through template.ClampValue rather
            // than property attributes, and it notifies with plain event args that carry no update
            // flag.
            object oldValue;

            if (template == null)
                throw new ArgumentNullException("template");
            if (value == null)
                throw new ArgumentNullException("template");
            if (!IsInitialized(template.ParameterName))
                throw new ArgumentException("SetValue: Unrecognized template: " + template.ParameterName);

            oldValue = Values[template.ParameterName].Value;

            // type conversion
            value = template.ClampValue(value);
            Values[template.ParameterName].Value = value;
            
            // Another reference comparison: a clamp that returns a different object counts as a
            // change.
            if (oldValue != value)
            {
                NotifyPropertyChanged(template.ParameterName);
            }
        }

        /// <summary>
        /// 
        /// Sets a parameter to its initial (unset) value.
        /// 
        /// </summary>
        public void ClearValue(ParameterTemplate template)
        {
            // The entry is removed outright, not reset to a default. Until the name is registered
            // again through InitializeParameterToDefault, GetValue and SetValue for it throw
            // ArgumentException.
            if (template == null)
                throw new ArgumentNullException("template");
            this.Values.Remove(template.ParameterName);
        }

        /// <summary>
        /// When optNames is given, it is cleared and then filled in step with the result, so
        /// optNames[i] names the i-th returned parameter.
        /// </summary>
        public IwTArray<Parameter> GetAllParameters(IwTArray<string> optNames = null)
        {
            if (optNames != null)
                optNames.ReSet();
            ParameterTemplate.ValidateAutomaticTemplates(this.GetType());

            var retArray = new IwTArray<Parameter>();
            foreach (var parameterKeyVal in this.Values)
            {
                retArray.Add(parameterKeyVal.Value);
                if (optNames != null)
                    optNames.Add(parameterKeyVal.Key);
            }
            return retArray;
        }

        /// <summary>
        /// Order matters here: templates must exist before FindAllTemplatesOwnedBy can find them,
        /// and that happens only once each subclass's static fields have been initialized.
        /// </summary>
        protected CommandWithParameters(GraphNode owner = null, CopyConstructorFlags flags = CopyConstructorFlags.None)
        {
            // Make sure that the automatic templates are tied up with all class parameters:
            ParameterTemplate.ValidateAutomaticTemplates(this.GetType());

            // Run the static registration method in the type and in all  
            // of its ancestors except for the root Command class to give each 
            // parameter a chance to register itself. 
            for (Type t = this.GetType(); t != typeof(CommandWithParameters); t = t.BaseType)
            {
                // Without FlattenHierarchy, GetFields returns only the static fields that t itself
                // declares. Reading any one of them through reflection runs that type's static
                // initialization, which sets up all of its static template fields. A type with no
                // static fields is skipped.
                FieldInfo[] fields = t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                //the field/parameter of interest will only be in index 0.
                if (fields.Length > 0)
                    fields[0].GetValue(null);
            }
            // Each template found becomes one entry in Values, keyed by its ParameterName.
            IwTArray<ParameterTemplate> foundTemplates = new IwTArray<ParameterTemplate>();
            ParameterTemplate.FindAllTemplatesOwnedBy(GetType(), foundTemplates);

            InitializeParametersFromTemplates(foundTemplates);

        }

        /// <summary>
        /// Runs only once, guarded by IsDisposed. Releasing Values on an explicit dispose makes
        /// IsInitialized report false afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                { 
                    Values = null;
                }
                base.Dispose(disposing);
            }
        }

        #region IwObject Methods

        /// <summary>
        /// Writes the count and then each name and parameter, in the dictionary's enumeration
        /// order, which is the layout ReadFromDB expects.
        /// </summary>
        public override void WriteToDB(IwDatabaseIO db)
        {
            base.WriteToDB(db);
           
            db.WriteInt(Values.Count);
            var enumerator = Values.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var key = enumerator.Current.Key;
                var value = enumerator.Current.Value;
                db.ABWriteStringNatural(key);
                value.WriteParameterToDB(db);
            }
        }

        /// <summary>
        /// Removing and then adding gives overwrite semantics, so saving twice under one key keeps
        /// only the latest value.
        /// </summary>
        public static void AddParameterToDictionary(Dictionary<string, object> parameterStorage, string cmdNamePlusParameter, object defaultValue)
        {
            // get rid of any old value stored under the same name!
            if (parameterStorage.ContainsKey(cmdNamePlusParameter))
            {
                parameterStorage.Remove(cmdNamePlusParameter);
            }
            parameterStorage.Add(cmdNamePlusParameter, defaultValue);
        }



        /// <summary>
        /// Returns null both for a missing key and for a stored null;
        /// LoadAllParametersFromDictionary treats both as nothing saved.
        /// </summary>
        public static object GetParameterValueFromDictionary(Dictionary<string, object> parameterStorage, string cmdNamePlusParameter)
        {
            if (parameterStorage.ContainsKey(cmdNamePlusParameter))
            {
                return parameterStorage[cmdNamePlusParameter];
            }
            return null;
        }
        public static void RemoveParameterValueFromDictionary(Dictionary<string, object> parameterStorage, string cmdNamePlusParameter)
        {
            if (parameterStorage.ContainsKey(cmdNamePlusParameter))
            {
                parameterStorage.Remove(cmdNamePlusParameter);
            }
        }
        /// <summary>
        /// Keys are the runtime type's full name, a dot, and the property name, the same as in
        /// SaveAllParametersToDictionary. Special types are rebuilt from the stored double: for
        /// example, a Distance saved as DistanceInUnits 2.5 under "Ns.MyCmd.Width" comes back as
        /// new Distance(2.5). The (double) casts need a boxed double.
        /// </summary>
        public void LoadAllParametersFromDictionary(Dictionary<string, object> parameterDictionary)
        {
            // This function assumes that any pertinent parameters have previously been stored in a dictionary
            Type type = this.GetType();
            String typeName = type.ToString();
            PropertyInfo[] pis = type.GetProperties();
            foreach (PropertyInfo temp1 in pis) // temp1 is a property; e.g. Distance
            {
                object[] arAttribs = temp1.GetCustomAttributes(true);
                foreach (var attribEntry in arAttribs)
                {

                    // Only public properties marked DialogDefaultable, directly or by inheritance,
                    // take part.
                    if (attribEntry is DialogDefaultable)
                    {
                        string temp2 = temp1.Name;
                        string cmdNameParamName = typeName + "." + temp2; // CmdName.Parameter string
                        object storageValue = GetParameterValueFromDictionary(parameterDictionary, cmdNameParamName);


                        if (storageValue != null)
                        {
                            // The property's current value chooses the conversion, so a property
                            // that currently holds null falls to the last branch and receives the
                            // raw stored object.
                            object thisParameterValObject = temp1.GetValue(this);
                            if (thisParameterValObject is Distance)
                            {
                                temp1.SetValue(this, new Distance((double)storageValue));
                            }
                            else if (thisParameterValObject is Percent)
                            {
                                temp1.SetValue(this, new Percent((double)storageValue));
                            }
                            else if (thisParameterValObject is Angle)
                            {
                                temp1.SetValue(this, new Angle(AngleUnits.Degrees, (double)storageValue));
                            }
                            else if (thisParameterValObject is Time)
                            {
                                temp1.SetValue(this, new Time((double)storageValue));
                            }
                            else
                            {
                                // old code: didn't know it was a special new type...very possibly still okay!
                                temp1.SetValue(this, storageValue);
                            }
                        }
                    }
                }
            }

            // The indexer needs all three selection keys to be present;
            // SaveAllParametersToDictionary always writes them, with null for an absent list. The
            // stored object itself is assigned, so afterwards the command and the dictionary refer
            // to the same list instance.
            var temp3 = parameterDictionary["ExternalSelection"] as ExternalSelectionsList;
            if (this.ExternalSelection != null)
            {
                // The list being replaced is disposed before the stored one is put in its place.
                this.ExternalSelection.Dispose();
            }
            this.ExternalSelection = temp3;
            var temp4 = parameterDictionary["ExternalSelection2"] as ExternalSelectionsList;
            if (this.ExternalSelection2 != null)
            {
                this.ExternalSelection2.Dispose();
            }
            this.ExternalSelection2 = temp4;
            var temp5 = parameterDictionary["ExternalSelection3"] as ExternalSelectionsList;
            if (this.ExternalSelection3 != null)
            {
                this.ExternalSelection3.Dispose();
            }
            this.ExternalSelection3 = temp5;
        }
        /// <summary>
        /// Special types are stored as plain doubles (units for Distance, PercentValue for Percent,
        /// AngleInUnits for Angle, seconds for Time), which is the form
        /// LoadAllParametersFromDictionary rebuilds them from. Other values are stored as they are.
        /// </summary>
        public void SaveAllParametersToDictionary(Dictionary<string, object> parameterDictionary)
        {
            // This function assumes that any pertinent parameters have previously been stored in a dictionary
            Type type = this.GetType();
            String typeName = type.ToString();
            PropertyInfo[] pis = type.GetProperties();
            foreach (PropertyInfo temp1 in pis) // temp1 is a property; e.g. Distance
            {
                // Test the current value  
                // fetch a custom attribute from a particular property  

                object[] arAttribs = temp1.GetCustomAttributes(true);
                foreach (var attribEntry in arAttribs)
                {

                    if (attribEntry is DialogDefaultable)
                    {
                        // Store the values of parameters that support re-use within sessions
                        string temp2 = temp1.Name; // temp2 is a property name; e.g. Distance
                        object temp3 = temp1.GetValue(this); // temp3 is the value of that property; e.g. val of property Distance
                        string cmdNameParamName = typeName + "." + temp2; // CmdName.Parameter string

                        if (temp3 is Distance)
                        {
                            double temp4 = ((Distance)temp3).DistanceInUnits;
                            AddParameterToDictionary(parameterDictionary, cmdNameParamName, temp4);
                        }
                        else if (temp3 is Percent)
                        {
                            double temp4 = ((Percent)temp3).PercentValue;
                            AddParameterToDictionary(parameterDictionary, cmdNameParamName, temp4);
                        }
                        else if (temp3 is Angle)
                        {
                            double temp4 = ((Angle)temp3).AngleInUnits;
                            AddParameterToDictionary(parameterDictionary, cmdNameParamName, temp4);
                        }
                        else if (temp3 is Time)
                        {
                            var time = (Time)temp3;
                            AddParameterToDictionary(parameterDictionary, cmdNameParamName, time.Seconds);
                        }
                        else
                        {
                            // old code: didn't know it was a special new type...very possibly still okay!
                            AddParameterToDictionary(parameterDictionary, cmdNameParamName, temp3);
                        }
                    }
                }
            }
            // selection sets are stored separately with a copy method
            if (this.ExternalSelection != null)
            {
                // A new ExternalSelectionsList built from the live one is stored, not the live
                // instance itself.
                var selListCopy = new ExternalSelectionsList(this.ExternalSelection);
                // The indexer replaces any value already stored under these three keys, as the
                // parameter entries above replace old values.
                parameterDictionary["ExternalSelection"] = selListCopy;                
            }
            else
            {
                // Writing null for an absent list keeps the key present, so a later load finds it
                // and clears the command's list.
                parameterDictionary["ExternalSelection"] = null;
            }
            if (this.ExternalSelection2 != null)
            {
                var selListCopy = new ExternalSelectionsList(this.ExternalSelection2);
                parameterDictionary["ExternalSelection2"] = selListCopy;
            }
            else
            {
                parameterDictionary["ExternalSelection2"] = null;
            }
            if (this.ExternalSelection3 != null)
            {
                var selListCopy = new ExternalSelectionsList(this.ExternalSelection3);
                parameterDictionary["ExternalSelection3"] = selListCopy;
            }
            else
            {
                parameterDictionary["ExternalSelection3"] = null;
            }
         }

        #endregion

        #region IwObject Methods

        /// <summary>
        /// Reads the layout written by WriteToDB. A name that is already registered has its entry
        /// replaced. An unregistered name is added only when db.SchemaRegistry is set; otherwise it
        /// is dropped, but since it was already read from the stream, the entries after it stay
        /// aligned.
        /// </summary>
        public override void ReadFromDB(IwDatabaseIO db, Object topObj, Object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
            base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);

            int count;
            db.ReadInt(out count);
            for (int i = 0; i < count; i++)
            {
                int intLength;
                string paramName;
                db.ABReadString(out intLength, out paramName);

                var newParam = ParameterTyped<Type>.ReadParameterFromDB(db);

                // Removing and then adding replaces the constructor-created default with the
                // persisted parameter.
                if (Values.ContainsKey(paramName))
                {
                    // shortcut for commands with static types
                    Values.Remove(paramName);
                    Values.Add(paramName, newParam);
                }
                else
                {
                    if (db.SchemaRegistry != null)
                    {
                        Values.Add(paramName, newParam);
                    }
                }
            }
        }
        #endregion

        #region INotifyPropertyChanged
        /// <summary> 
        ///     Called when the value of a registered property is changed. 
        /// </summary> 
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Unlike CWPPropertyChanged, this checks DisablePropertyChangeNotification before raising.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                if (DisablePropertyChangeNotification == false)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }
        /// <summary>
        /// NonSerialized, so notifications are enabled again after deserialization.
        /// </summary>
        [field: NonSerialized]
        public bool DisablePropertyChangeNotification { get; set; }

        #endregion

    }
    // the second parameter in the constructor notes whether the long running update method should be called when
    // setting these parameters - notably, if a float user control is undergoing a DragEvent, it should not update
    // the command and let the DragComplete event do the update and push for a commit to the undo queue
    public class IwPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        /// <summary>
        /// Defaults to true, so a change raised without the flag triggers the full update.
        /// </summary>
        private bool m_updateCommand = true;
        public bool UpdateCommand
        {
            get { return m_updateCommand; }
        }
        /// <summary>
        /// Passing false lets a handler skip the long update until a later notification that
        /// carries true.
        /// </summary>
        public IwPropertyChangedEventArgs(string propertyName, bool updateCommand = true) : base(propertyName)
        {
            m_updateCommand = updateCommand;
        }
    }
}
