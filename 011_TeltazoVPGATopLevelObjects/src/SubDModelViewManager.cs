using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// A class to keep track of which subd meshes need to be updated at any given time
    /// </summary>
    //------------------------------------------------------------------------------
    [PersistedContractAttribute("psiw.vpgatoplevelobjects.subdmodelviewmanager", 1)]
    [Serializable()]
    public class SubDModelViewManager : IwAObject
    {
        [NonSerialized()]
        private VPGASubDObject m_subDObj;

        // to see if this is the first update of the SubD meshes
        // we set m_forceSubdMeshStaticUpdate to true when subdivision level, or subd parameter has changed.
        //
        // We always want to carry out the first call to UpdateMeshes unchanged.
        [NonSerialized()]
        private GeomOperationTypes m_modificationTypesSinceLastUpdate;
        [PersistedField(3)]
        private bool m_inDynamicMode = false;     /*!< Do the visible objects include split meshes? */
        [NonSerialized()]
        protected HashSet<int> m_aDynamicFaceIds = null;  /*!< Face ids built when the dynamic meshes were built */
        [NonSerialized()]
        protected HashSet<int> m_splitFaceIds = null;     /*!< Face ids of faces that conform to the group determined by build dynamic meshes */
        [NonSerialized()]
        protected HashSet<int> m_aOldSplitFaceIds = null; /*!< Combined set of face ids changed since last build of dynamic meshes */
        [NonSerialized()]
        protected HashSet<int> m_aOldDynamicFaceIds = null;
        [NonSerialized()]
        protected HashSet<int> m_aDeletedFaceIds = null;
        public VPGASubDObject SubDObj
        {
            get { return m_subDObj; }
        }

        [PersistedField(1)]
        private int m_subdivisionLevel = 1;

        [PersistedField(4)]
        private bool m_forceControlMeshStaticUpdate = true;
        [PersistedField(5)]
        private bool m_forceSubdMeshStaticUpdate = true;

        public SubDModelViewManager()
        {
            InitializeNonSerializedData();
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    DynamicFaceIds = null;
                    SplitFaceIds = null;
                    m_aOldSplitFaceIds = null;
                    m_aOldDynamicFaceIds = null;
                    DeletedFaceIds = null;
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Initialize the members that do not participate in serialization
        /// </summary>
        //---------------------------------------------------------------------------
        private void InitializeNonSerializedData()
        {
            m_forceControlMeshStaticUpdate = true;
            m_forceSubdMeshStaticUpdate = true;
            MeshModificationTypesSinceLastUpdate = GeomOperationTypes.All;
        }

        /// <summary>
        /// external mesh generation hook - use when you just need the mesh generated once with our code,
        /// but you want the sub manager to take care of the mesh's lifetime. To regenerate the mesh, call again.
        /// </summary>
        public void CreateMesh(MeshTypes meshId, IwPolyBrep pMesh, IwTArray<IwPolyFace> faceSubset = null,
            bool showControlDuringSectioning = false)
        {
            SubDObj.CreateMesh(meshId, pMesh, faceSubset, showControlDuringSectioning);
        }

        /// <summary>
        /// Use this version only when pMesh is a subdivision brep
        /// </summary>
        public void CreateMesh(MeshTypes meshId, IwSSBrep pMesh, IwPolyBrep polyBrep, IwTArray<IwPolyFace> faceSubset = null)
        {
            SubDObj.CreateMesh(meshId, pMesh, polyBrep, faceSubset);
        }

        public void SplitMeshes(MeshTypes baseMeshId, HashSet<int> splitFaceIds, MeshTypes splitMeshId, MeshTypes restoreMeshId)
        {
            SubDObj.SplitMesh(baseMeshId, splitFaceIds, splitMeshId, restoreMeshId);
        }

        public void JoinMeshes(MeshTypes baseMesh, MeshTypes rejoinMesh, HashSet<int> splitFaceIds)
        {
            SubDObj.JoinMeshes(baseMesh, rejoinMesh, splitFaceIds);
        }

        public int SubdivisionLevel
        {
            get { return m_subdivisionLevel; }
            set
            {
                m_subdivisionLevel = value;
                MeshModificationTypesSinceLastUpdate |= GeomOperationTypes.SubD;
                InvalidateSubDMeshes();
            }
        }

        /// <summary>
        /// tracks the type of modifications that were made to the subd brep
        /// </summary>
        public GeomOperationTypes MeshModificationTypesSinceLastUpdate
        {
            get { return m_modificationTypesSinceLastUpdate; }
            set { m_modificationTypesSinceLastUpdate = value; }
        }

        protected HashSet<int> DynamicFaceIds
        {
            get
            {
                if (m_aDynamicFaceIds == null)
                {
                    m_aDynamicFaceIds = new HashSet<int>();
                }
                return m_aDynamicFaceIds;
            }
            set { m_aDynamicFaceIds = value; }
        }

        protected HashSet<int> SplitFaceIds
        {
            get
            {
                if (m_splitFaceIds == null)
                {
                    m_splitFaceIds = new HashSet<int>();
                }
                return m_splitFaceIds;
            }
            set { m_splitFaceIds = value; }
        }

        protected HashSet<int> DeletedFaceIds
        {
            get
            {
                if (m_aDeletedFaceIds == null)
                {
                    m_aDeletedFaceIds = new HashSet<int>();
                }
                return m_aDeletedFaceIds;
            }
            set { m_aDeletedFaceIds = value; }
        }

        [field: PersistedField(2)]
        public bool JustChangedToDynamicMode { get; set; } = false;

        public class MeshUpdateOptions
        {
            public bool UpdateSubdivisionMeshes { get; set; }
            public bool UpdateControlMeshes { get; set; }
            public bool ForceFullUpdate { get; set; }
            /// <summary>
            /// This forces the current dynamic meshes to be joined as one object and then re-updated
            /// </summary>
            public bool ForceJoinAndUpdate { get; set; }

            public MeshUpdateOptions()
            {
                UpdateSubdivisionMeshes = true;
                UpdateControlMeshes = true;
                ForceFullUpdate = false;
                ForceJoinAndUpdate = false;
            }
        }

        //
        // Mode Query and Control
        //
        //

        //----------------------------------------------------------------------------------
        // Returns true if the rendered object is in the middle of a sequence of dynamic changes.
        //
        //----------------------------------------------------------------------------------
        public bool InDynamicMode
        {
            get { return m_inDynamicMode; }
            set
            {
                JustChangedToDynamicMode = false;
                if (m_inDynamicMode != value)
                {
                    m_inDynamicMode = value;
                    if (m_inDynamicMode)
                    {
                        JustChangedToDynamicMode = true;
                    }
                }
            }
        }


        /// <summary>
        /// Indicates that the mesh is no longer valid.
        /// </summary>
        public void InvalidateSubDMeshes()
        {
            m_forceSubdMeshStaticUpdate = true;
        }

        private void ClearMesh(MeshTypes meshId)
        {
            SubDObj.ClearMeshCollection(meshId);
        }

        private static bool AreDoingDynamic()
        {
            return true;
        }

        //-------------------------------------------------------------------------
        // check if we need to perform an static update, this happens when the static mesh
        // is missing, or it is out of date
        //-------------------------------------------------------------------------
        private bool MustPerformStaticUpdate(MeshUpdateOptions options)
        {
            // when fillet pre process is enabled we need to perform a static update
            bool bPerformStaticUpdate = false;
            if (m_forceControlMeshStaticUpdate && options.UpdateControlMeshes)
            {
                bPerformStaticUpdate = true;
            }
            if (m_forceSubdMeshStaticUpdate && options.UpdateSubdivisionMeshes)
            {
                bPerformStaticUpdate = true;
            }
            if (SubDObj.SubDExec.FilletPreprocessEnabled && options.UpdateSubdivisionMeshes)
            {
                bPerformStaticUpdate = true;
            }
            return bPerformStaticUpdate;
        }

        /// <summary>
        /// Iterate over the changelogger and record the relevant changes on the class members
        /// Sets InDynamicMode to false if suppressDynamicUpdating is true or we are not doing dynamic
        /// Sets InDynamicMode to true otherwise
        /// </summary>
        /// <param name="suppressDynamicUpdating"></param>
        /// <param name="needResplitMeshes"></param>
        /// <param name="needRecalcDynamicMesh"></param>
        private void UpdateDynamicSets(bool suppressDynamicUpdating, out bool needResplitMeshes, out bool needRecalcDynamicMesh)
        {
            // The following iteration examines the changelog to determine managed mesh properties
            // It fills the DynamicFaceIds and SplitFaceIds sets, and determines the managed mesh update type.

            IwPolyBrep pControlMesh = SubDObj.SubDExec.ControlMesh;

            DeletedFaceIds.Clear();                      // we will be adding to this one

            needResplitMeshes = false;
            needRecalcDynamicMesh = false;      // unless should be set to true

            IwPolyBrep.IwPolyBrepChangeLogger aLogger = pControlMesh.ChangeLogger;
            // moving the dynamic face ids so they are constructed in the order of the changelog
            // the model deleted then creates new ones. However no way to know exactly which face is the same for a new face and an old face
            // since the face id is the same for the old and the new, a sequential approach is not possible

            SortedList<int, int> sortedDynamicFaceIds = new SortedList<int, int>();
            // Every early-exit case leaves dynamic mode and drops both face sets, so the caller
            // falls through to a static rebuild. The log is still restarted so that stale entries
            // are not replayed next time.
            if (suppressDynamicUpdating || aLogger == null || AreDoingDynamic() == false)
            {
                InDynamicMode = false;
                if (aLogger != null)
                    aLogger.ReStartLog();
                DynamicFaceIds.Clear();
                SplitFaceIds.Clear();
                return;
            }

            InDynamicMode = true;
            int numMods = aLogger.ModifiedFaces.Size;
            for (int ii = 0; ii < numMods; ii++)
            {
                int faceIdMod = aLogger.ModifiedFaces[ii];
                // The key is the running count, so entries keep changelog order with modified
                // faces first, then added ones. A face id may appear twice here because duplicates
                // are filtered when the sets are rebuilt.
                sortedDynamicFaceIds.Add(sortedDynamicFaceIds.Count, faceIdMod);
                // A modified face that was not in the last dynamic group means the split no longer
                // covers the edit. Once the flag is set, it is never cleared for the rest of this
                // pass.
                if (needResplitMeshes == false && DynamicFaceIds.Contains(faceIdMod) == false)
                {
                    needResplitMeshes = true;
                }
            }

            int numAdded = aLogger.AddedFaces.Size;
            for (int ii = 0; ii < numAdded; ii++)
            {
                int faceIdAdded = aLogger.AddedFaces[ii];
                sortedDynamicFaceIds.Add(sortedDynamicFaceIds.Count, faceIdAdded);
                // Any added face forces a resplit, because a new face id cannot belong to the
                // existing split group.
                if (needResplitMeshes == false)
                    needResplitMeshes = true;
            }

            int numDeleted = aLogger.DeletedFaces.Size;
            for (int ii = 0; ii < numDeleted; ii++)
            {
                int faceIdDel = aLogger.DeletedFaces[ii];
                if (DeletedFaceIds.Contains(faceIdDel) == false)
                    DeletedFaceIds.Add(faceIdDel);

                // While no resplit is pending, deleting a face that sits inside the current group
                // just shrinks both sets. Deleting a face outside the group forces a resplit.
                if (needResplitMeshes == false)
                {
                    if (DynamicFaceIds.Contains(faceIdDel))
                    {
                        DynamicFaceIds.Remove(faceIdDel);
                        SplitFaceIds.Remove(faceIdDel);
                    }
                    else
                    {
                        needResplitMeshes = true;
                    }
                }
            }

            if (needResplitMeshes)
            {
                // The group is rebuilt only from this pass's changelog entries. Faces from earlier
                // passes drop out, so the split follows only the latest edit.
                DynamicFaceIds.Clear();
                // rebuild the dynamic face id set
                for (int i = 0; i < sortedDynamicFaceIds.Values.Count; i++)
                {
                    // add to the SplitFaceIds if it isn't there and the face id is not 0, as it seems some unused faces are assigned 0 for their face id
                    if (DynamicFaceIds.Contains(sortedDynamicFaceIds[i]) == false && sortedDynamicFaceIds[i] != 0)
                    {
                        // if the face is new or was modified, adds the id to the dynamic set and SplitFaceIds is empty. It takes the face id, does a RingExpandFaceGroup on it, and then adds the result of the RingExpandFaceGroup as it's SplitFaceIds 
                        // changed per aditional discussion, 
                        // if we go back to issue a split mesh rather than a full regen, calling DynamicFaceIds.Contains(sortedDynamicFaceIds[i])
                        // results in the new face being added to the old set. This means that the following variable needResplitMeshes is set to false, which then means that aOldDynamicFaces and aIdSet are out of sink in SplitMeshes
                        // this check is more conservative for a "full rebuild" but ensures that a full rebuild always occurs when changed, added, or deleted faces are encountered.
                        DynamicFaceIds.Add(sortedDynamicFaceIds[i]);
                    }
                }

                // convert the dynamic face ids to faces so we can perform a parent correction of the faces, 
                // that is, get the entire polygon in the case of a hole being created 
                IwTArray<IwPolyFace> dynamicFaces = new IwTArray<IwPolyFace>();
                // This only reserves capacity, and Add still appends. Ids whose face is now null
                // are skipped, so dynamicFaces can be shorter than DynamicFaceIds.
                dynamicFaces.SetDataSize(DynamicFaceIds.Count);
                foreach (int i in DynamicFaceIds)
                {
                    if (pControlMesh.FaceIdMapper.ObjectArray[i] != null)
                    {
                        dynamicFaces.Add(pControlMesh.FaceIdMapper.ObjectArray[i]);
                    }
                }
                // Set the subd mesh pert level to 1, and split by the parents of the split faces
                // Since faces that are outside this parent set are affected by changes, we want to trigger a full regen for the faces outside the item being updates that are affected.
                // This will occur when parentLevel = 2
                int parentLevel = 1;
                // With parentLevel 1, one ring of neighbouring faces is added around the changed
                // faces. For example, three changed faces plus their ring make up the next
                // SplitFaceIds.
                IwTArray<IwPolyFace> rebuildChanged = IwPolyBrep.RingExpandFaceGroup(pControlMesh, dynamicFaces, parentLevel);

                // this is the size of the set I split the mesh by - so the ids that I need to split the mesh by next time
                SplitFaceIds = new HashSet<int>();
                for (int i = 0; i < dynamicFaces.Size; i++)
                {
                    SplitFaceIds.Add(dynamicFaces[i].UniqueId);
                }
                for (int i = 0; i < rebuildChanged.Size; i++)
                {
                    SplitFaceIds.Add(rebuildChanged[i].UniqueId);
                }
            }
            else
            {
                // we do not need to resplit the meshes, so we either add faces to, or modify the dynamic face group - and the splitFaces are reused
                // note that faces are never deleted because then a full regen is invoked
                for (int i = 0; i < sortedDynamicFaceIds.Values.Count; i++)
                {
                    // No resplit is needed, so the split sets stay as they are. Only newly touched
                    // faces that already sit inside the old split region are added.
                    if (DynamicFaceIds.Contains(sortedDynamicFaceIds[i]) == false)
                    {
                        DynamicFaceIds.Add(sortedDynamicFaceIds[i]);
                    }
                }
            }

            // set the need for an update if we need to
            if (needResplitMeshes || numAdded > 0 || numDeleted > 0 || numMods > 0)
                needRecalcDynamicMesh = true;

            // The log is restarted only after it has been fully consumed, so the next pass sees
            // only later edits.
            aLogger.ReStartLog();
        }

        /// <summary>
        /// Updates the test meshes (discretized versions of what will be in the mesh structures) based on user modifications
        /// </summary>
        public void UpdateMeshes(VPGASubDObject subd, MeshUpdateOptions pUpdateOptions)
        {
            // the mesh of the Subd Obj might change after a subdivision command is performed or undone. Setting this deals with that change.
            // there are some places in the code that call UpdateMeshes with an explicit subd obj, so we set this here, and then use in the remainder of 
            // the call chain.
            m_subDObj = subd;
            MeshUpdateOptions pLocalUpdateOptions = pUpdateOptions == null ? new MeshUpdateOptions() : pUpdateOptions;

            var bPreviouslyInDynamic = InDynamicMode;


            // These two variables will be filled by the next method
            bool needResplitMeshes, needRecalcDynamicMesh;
            // ForceFullUpdate is passed as suppressDynamicUpdating, so a forced full update always
            // leaves dynamic mode and clears the face sets.
            UpdateDynamicSets(pLocalUpdateOptions.ForceFullUpdate, out needResplitMeshes, out needRecalcDynamicMesh);

            // bPreviouslyInDynamic was read before UpdateDynamicSets ran, because that call
            // changes InDynamicMode.
            if (pLocalUpdateOptions.ForceFullUpdate && bPreviouslyInDynamic == false)
            {
                // The subdivision brep is dropped here only when the caller was already static.
                // After a dynamic session, the static update below rebuilds it instead.
                SubDObj.SubDExec.DeleteSubdivisionBrep();
            }

            // If it was not dynamic and now it is, we need to update
            if (!bPreviouslyInDynamic && needRecalcDynamicMesh)
            {
                needResplitMeshes = true;
            }

            // We should perform a static update if we're sectioning
            if (MustPerformStaticUpdate(pLocalUpdateOptions) || Global.OpenContext.GraphicObjContainer.SectioningActive)
            {
                InDynamicMode = false;
            }

            if (InDynamicMode == true)
            {
                // but changes, that split mesh update should be used
                if (SplitFaceIds.Count == 0)
                {
                    if (bPreviouslyInDynamic)
                        UpdateMeshesStatic(pLocalUpdateOptions, false);                // regenerates the subd mesh since we can't do a split
                    InDynamicMode = false;
                }
            }

            if (InDynamicMode)
            {
                UpdateMeshesDynamic(pLocalUpdateOptions, bPreviouslyInDynamic, needResplitMeshes);
            }
            else
            {
                UpdateMeshesStatic(pLocalUpdateOptions, bPreviouslyInDynamic);
            }

            // This must run after the updates so that it only affects mesh kinds that were skipped
            // this time.
            ClearOutOfDateMeshes(pLocalUpdateOptions);

            // The accumulated modification flags are reset only once the whole update has
            // finished.
            MeshModificationTypesSinceLastUpdate = GeomOperationTypes.None;
        }


        /// <summary>
        /// Clear meshes that were not updated, and will therefore be outdated in the future
        /// </summary>
        /// <param name="options"></param>
        private void ClearOutOfDateMeshes(MeshUpdateOptions options)
        {
            // A kind of mesh that the caller skipped, and that was current, is cleared and marked
            // for a forced rebuild. Otherwise it would go on showing outdated geometry.
            if (!options.UpdateControlMeshes && !m_forceControlMeshStaticUpdate)
            {
                m_forceControlMeshStaticUpdate = true;
                ClearMesh(MeshTypes.StaticControlMesh);
                ClearMesh(MeshTypes.DynamicControlMesh);
            }
            if (!options.UpdateSubdivisionMeshes && !m_forceSubdMeshStaticUpdate)
            {
                m_forceSubdMeshStaticUpdate = true;
                ClearMesh(MeshTypes.StaticSubDMesh);
                ClearMesh(MeshTypes.DynamicSubDMesh);
            }
        }

        /// <summary>
        /// Join meshes based on the update options
        /// </summary>
        /// <param name="options"></param>
        private void JoinMeshes(MeshUpdateOptions options)
        {
            if (options.UpdateControlMeshes)
            {
                // The old id sets recorded at split time are used so the join undoes exactly the
                // split that was made. The current sets may already have changed.
                JoinMeshes(MeshTypes.StaticControlMesh, MeshTypes.DynamicControlMesh, m_aOldDynamicFaceIds);
                ClearMesh(MeshTypes.DynamicControlMesh);
                m_forceControlMeshStaticUpdate = false;
            }

            if (options.UpdateSubdivisionMeshes)
            {
                JoinMeshes(MeshTypes.StaticSubDMesh, MeshTypes.DynamicSubDMesh, m_aOldSplitFaceIds);
                ClearMesh(MeshTypes.DynamicSubDMesh);
                m_forceSubdMeshStaticUpdate = false;
            }

        }

        /// <summary>
        /// Update the meshes for the case that we should be in Dynamic mode
        /// </summary>
        /// <param name="options"></param>
        /// <param name="bPreviouslyInDynamic"></param>
        /// <param name="bNeedResplit"></param>
        private void UpdateMeshesDynamic(MeshUpdateOptions options, bool bPreviouslyInDynamic, bool bNeedResplit)
        {
            // split the meshes if necessary
            // see if we need to rebuild the mesh.. Case 1:
            // OMode == DYN && NMode == DYN && NewFaceGroup == OldFaceGroup, then can do straight mesh update
            if (bNeedResplit)
            {
                // if we were previously in dynamic mode, update static subd mesh
                // before splitting it again

                if (bPreviouslyInDynamic)
                {
                    UpdateMeshesStatic(options, bPreviouslyInDynamic);
                }

                SplitMeshes(options);
            }

            if (options.UpdateControlMeshes)
            {
                UpdateDynamicControlMesh();
            }

            if (options.UpdateSubdivisionMeshes)
            {
                UpdateDynamicSubdMesh(bNeedResplit);
            }
        }

        /// <summary>
        /// Splits the graphic object meshes when dynamic mode is active
        /// </summary>
        /// <param name="options"></param>
        private void SplitMeshes(MeshUpdateOptions options)
        {
            if (options.UpdateControlMeshes)
            {
                // The control mesh is split by DynamicFaceIds, but the set recorded for the later
                // join is SplitFaceIds.
                HashSet<int> aIdSet = new HashSet<int>(DynamicFaceIds);
                SplitMeshes(MeshTypes.StaticControlMesh, aIdSet, MeshTypes.DynamicControlMesh, MeshTypes.DynamicControlRestoreMesh);
                m_aOldDynamicFaceIds = new HashSet<int>(SplitFaceIds);
            }
            if (options.UpdateSubdivisionMeshes)
            {
                // Copies are passed and kept so that later changes to SplitFaceIds do not alter
                // the group that was actually split.
                HashSet<int> aIdSet = new HashSet<int>(SplitFaceIds);
                SplitMeshes(MeshTypes.StaticSubDMesh, aIdSet, MeshTypes.DynamicSubDMesh, MeshTypes.DynamicSubDRestoreMesh);
                m_aOldSplitFaceIds = new HashSet<int>(SplitFaceIds);
            }
        }

        /// <summary>
        /// Updates the mesh that gets drawn for the dynamic version of the ControlMesh
        /// Should call SplitMeshes before starting if available or clear the 
        /// mesh from the screen
        /// </summary>
        private void UpdateDynamicControlMesh()
        {
            ClearMesh(MeshTypes.DynamicControlMesh);

            IwPolyBrep pControlMesh = SubDObj.SubDExec.ControlMesh;

            // Get the faces that we care about from the control mesh
            IwTArray<IwPolyFace> aDynamicFaces = new IwTArray<IwPolyFace>();
            foreach (int iFaceId in DynamicFaceIds)
            {
                IwPolyFace pFace = pControlMesh.FaceIdMapper.ObjectArray[iFaceId];
                if (pFace != null)
                {
                    aDynamicFaces.Add(pFace);
                }
                else
                {
                    // Every dynamic id is expected to map to a live face here. UpdateDynamicSets
                    // skips missing faces, but this method does not.
                    IwAssert.Fails();
                }
            }

            CreateMesh(MeshTypes.DynamicControlMesh, pControlMesh, aDynamicFaces);

            m_forceControlMeshStaticUpdate = false;
        }

        /// <summary>
        /// Updates the mesh that gets drawn for the dynamic version of the subdivision brep
        /// </summary>
        private void UpdateDynamicSubdMesh(bool bNeedResplit)
        {
            IwTArray<IwPolyFace> aDynamicFaces = new IwTArray<IwPolyFace>();

            // Three rings of faces around the split region are subdivided along with it, so the
            // limit surface inside the region sees all of its influencing faces. Only faces in
            // those rings are deleted afterwards, which leaves just the split region.
            int iParentPerturbationLevel = 3;   // need three perturbation "rings" around the areas we want to re-subdivide.

            IwSSBrep pCalcSSBrep = null;

            //Guard the SubdivisionBrep from costly drawing changes and realtime switching
            //between Dynamic and static in a multithreaded environment
            lock (this)
            {
                // If the number of ringed faces in the dynamic set changes, we don't want HeavyCurvature to use that ring region.
                // We want the data to be identical to the original region.   So always use the faces in the SplitFaceIds
                // and not the DynamicFaceIds.
                IwPolyBrep pSubdivisionBaseMesh = SubDObj.SubDExec.ControlMesh;

                foreach (int i in SplitFaceIds)
                {
                    IwPolyFace pFace = pSubdivisionBaseMesh.IDMappersGetPolyFace(i);
                    aDynamicFaces.Add(pFace);
                }

                IwTArray<IwPolyFace> ringedPolyFaces =
                    IwPolyBrep.RingExpandFaceGroup(pSubdivisionBaseMesh, aDynamicFaces, iParentPerturbationLevel);
                IwTArray<IwPolyFace> subdEquationFaces = new IwTArray<IwPolyFace>();
                subdEquationFaces.Append(aDynamicFaces);
                subdEquationFaces.Append(ringedPolyFaces);

                using (var pSubdivisionTweaker = SubDObj.SubDExec.GetCombinedTweakers())
                {
                    // Do not check for mirror bodies when recreating subd brep from a group of faces.
                    // If we have mirrored bodies at this point, then it will be DynamicHalfSpace since we turned
                    // that flag on at the begining of dynamic.  If it is Full symmetry then the meshes were
                    // already generated with full symmetry.   This should only happen in 2d half space.
                    if (SubDObj.SubDExec.SubdivisionBrep == null)
                        pSubdivisionBaseMesh.SetIsMirroredFlagsForAllElements(SubDObj.SubDExec.SymmetryForAllBodies);

                    // With most commands that modify the ControlMesh, each body is checked for mirror symmetry before the command is invoked.
                    // However, in this case recreating the subd brep only uses a local mesh group with symmetry off,
                    // so we need to manually turn off symmetry, otherwise mirror bodies won't be calculated seperately.
                    SymmetryDescription symmetryDescription = SubDObj.SubDExec.GetSymmetryDescription();
                    // This sets the symmetry type on the description returned by
                    // GetSymmetryDescription, just before the local subdivision.
                    symmetryDescription.SymmetryType = IwSymmetryType.NoSymmetry;

                    // for versions with 2d sections, SubdivideControlMeshReturnMirrorBrep yields a problem. The DynamicHalfSpace is
                    // not turning symmetry off when regenerating the rendering surfaces resulting in an early failure when subdividing a brep
                    // to create the subd.
                    IwPolyBrep matchingPolyBrep;
                    pCalcSSBrep = IwSSExec.SubdivideControlMeshReturnMirrorBrep(null, SubdivisionLevel, SubDObj.SubDExec.SubdivisionSurfaceType,
                        pSubdivisionBaseMesh, symmetryDescription, /*mate_edges_in_BEZIERSURF_SCHEME*/ false, out matchingPolyBrep, subdEquationFaces, null, pSubdivisionTweaker, false);
                    HashSet<int> polyFaceIdSet = new HashSet<int>();
                    foreach (IwPolyFace i in ringedPolyFaces)
                    {
                        polyFaceIdSet.Add(i.UniqueId);
                    }

                    HashSet<IwSSFace> ssFaceToDeleteSet = new HashSet<IwSSFace>();
                    IwTArray<IwSSFace> ssFaces = new IwTArray<IwSSFace>();
                    pCalcSSBrep.GetSSFaces(ssFaces);

                    // Faces from the helper rings are removed, so the result covers only the split
                    // faces. This assumes every face has a control-mesh parent.
                    foreach (IwSSFace ssFace in ssFaces)
                    {
                        IwPolyFace control = ssFace.ControlMeshParent as IwPolyFace;
                        if (polyFaceIdSet.Contains(control.UniqueId))
                        {
                            ssFaceToDeleteSet.Add(ssFace);
                        }
                    }

                    // Deletion is done after the loop because removing faces while iterating over
                    // ssFaces would invalidate the enumeration.
                    pCalcSSBrep.DeleteSSFaces(ssFaceToDeleteSet);

                    if (matchingPolyBrep != null)
                    {
                        if (!SubDObj.SubDExec.BothSidesOfSymmetryAreVisible)
                            pCalcSSBrep.RemoveFacesNotOnOriginal(matchingPolyBrep);
                        // Mirror-side faces are removed unless both sides are shown. Parents are
                        // then re-pointed to the original control mesh before the temporary mirror
                        // brep is disposed.
                        pCalcSSBrep.MoveParentsToOriginal(matchingPolyBrep, pSubdivisionBaseMesh);
                        matchingPolyBrep.Dispose();
                    }
                }
            }

            ClearMesh(MeshTypes.DynamicSubDMesh);
            IwPolyBrep pControlMesh = SubDObj.SubDExec.ControlMesh;
            // The mesh is built from the split faces only, matching the region that the static
            // subd mesh had cut out.
            CreateMesh(MeshTypes.DynamicSubDMesh, pCalcSSBrep, pControlMesh, aDynamicFaces);

            m_forceSubdMeshStaticUpdate = false;
        }


        /// <summary>
        /// Debug check that every control-mesh face still has a finite bounding box.
        /// </summary>
        public void CheckPolyfaceBoundingBoxes()
        {
            IwPolyBrep mesh = SubDObj?.SubDExec?.ControlMesh;
            if (mesh == null)
                return;
            using var faces = mesh.GetPolyFaces();
            foreach (IwPolyFace face in faces)
            {
                IwExtent3d box = new IwExtent3d(true);
                face.CalculateBoundingBox(ref box);
                if (!double.IsFinite(box.Min.x) || !double.IsFinite(box.Min.y) || !double.IsFinite(box.Min.z)
                    || !double.IsFinite(box.Max.x) || !double.IsFinite(box.Max.y) || !double.IsFinite(box.Max.z))
                    IwAssert.Fails();
            }
        }

        /// <summary>
        /// This stops at the first vertex that has a brep constraint. A mesh with no vertices
        /// returns false.
        /// </summary>
        public static bool HasVertexBrepConstraint(IwPolyBrep mesh)
        {
            bool bHasConstraints = false;
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            mesh.GetPolyVertices(vertices);
            int nVertexCount = vertices.Size;
            for (int i = 0; i < nVertexCount; i++)
            {
                if (IwSSExec.GetBrepConstraintAttributeFromIwObject(vertices[i]) != null)
                {
                    bHasConstraints = true;
                    break;
                }
            }

            return bHasConstraints;
        }

        /// <summary>
        /// Update the meshes based on the type of change made.
        /// </summary>
        /// <param name="options"></param>
        /// <param name="previouslyInDynamic"></param>
        private void UpdateMeshesStatic(MeshUpdateOptions options, bool previouslyInDynamic)
        {
            IwPolyBrep pControlMesh = SubDObj.SubDExec.ControlMesh;

            // clear dynamic mesh whether or not we are updating it, because we are now in
            // static mode
            ClearMesh(MeshTypes.DynamicControlMesh);

            // clear split mesh (see note above about clearing the dynamic mesh)
            ClearMesh(MeshTypes.DynamicSubDMesh);

            if (options.UpdateControlMeshes)
            {
                ClearMesh(MeshTypes.StaticControlMesh);
                // The control mesh is created only in these two display modes. In every other mode
                // it stays cleared, and the force flag stays set.
                if (SubDObj.DisplayMode == SubDDisplayMode.ControlMesh || SubDObj.DisplayMode == SubDDisplayMode.SubDCage)
                {
                    CreateMesh(MeshTypes.StaticControlMesh, pControlMesh, null, SubDObj.DisplayMode == SubDDisplayMode.ControlMesh);
                    m_forceControlMeshStaticUpdate = false;
                }
            }

            if (options.UpdateSubdivisionMeshes)
            {
                ClearMesh(MeshTypes.StaticSubDMesh);

                // The previous subdivision brep is disposed and detached before a new one is
                // built, so a failed build leaves no stale brep behind.
                SubDObj.SubDExec.SubdivisionBrep?.Dispose();
                SubDObj.SubDExec.SubdivisionBrep = null;

                IwSSBrep pNewSubDBrep = SubDObj.SubDExec.CreateSubdivisionBrep(SubdivisionLevel, options.ForceFullUpdate);

                // If the build returns null, no subd mesh is created and the force flag stays
                // true, so the next update tries again.
                if (pNewSubDBrep != null)
                {
                    SubDObj.SubDExec.SubdivisionBrep = pNewSubDBrep;
                    CreateMesh(MeshTypes.StaticSubDMesh, pNewSubDBrep, pControlMesh);
                    m_forceSubdMeshStaticUpdate = false;
                }
            }
        }
    }
}
