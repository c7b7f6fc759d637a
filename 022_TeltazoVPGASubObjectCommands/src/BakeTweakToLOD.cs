/*
 * Fits the level-of-detail tweak table so that a plain subdivision of the control mesh, with its
 * constraint attributes stripped, comes close to the surface the mesh gave before stripping.
 * ExecuteInternal first builds a level 5 target brep with symmetry turned off and takes a snapshot
 * of the control mesh for undo. It then removes brep constraint and tangency override attributes
 * from every face, edge and vertex, and merges the existing level-of-detail and reference-mesh
 * tweak tables into one version 2 table. That table is refined over subdivision levels 1 to 5 by
 * adding per-vertex offsets toward the target, and is then stored on the executive. UndoInternal
 * restores the snapshot and the tweak table edits.
 */
using System;
using Teltazo.SolidsSharp.Attribute;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Bake the tweaked control cage to the LOD Tweaker Map
    /// This uses a special version 2 tweaker
    /// </summary>
    [Serializable]
    public class BakeTweakToLOD : SubDCommand
    {
        /// <summary>
        /// Captures the control mesh before its attributes are stripped. UndoInternal calls Undo on
        /// it without a null check, so undo depends on ExecuteInternal having run.
        /// </summary>
        private IwSavePolyBrepIntoUNDOStreamPMO m_saveToUndoPMO;

        public BakeTweakToLOD(SubDExecutive executive) 
            : base(executive)
        {            
        }

        //----------------------------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                base.Dispose(disposing);
            }
        }

        //----------------------------------------------------------------------------------------
        public override AbstractSubObjectCommand Copy()
        {
            return new BakeTweakToLOD(SubDExec);
        }

        //----------------------------------------------------------------------------------------
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Keeps the executive's symmetry setting so the target brep can be built without
            // symmetry and the setting restored afterwards.
            IwSymmetryType symType = SubDExec.SymmetryType;
            IwSSBrep orignalBrep;
            try
            {
                if (SubDExec.SymmetryType != IwSymmetryType.iwSymType_No_Symmetry)
                {
                    SubDExec.SymmetryType = IwSymmetryType.iwSymType_No_Symmetry;
                }
                // The target is built at level 5 while the constraint attributes are still
                // attached. Level 5 is also the last pass of the fitting loop below.
                orignalBrep = SubDExec.CreateSubdivisionBrep(5, true, true);
            }
            finally
            {
                // Runs even if building the target throws, so a failure never leaves the executive
                // switched to no symmetry.
                SubDExec.SymmetryType = symType;
            }

            // Called before any tweak table below is disposed or replaced. UndoInternal later
            // calls UndoTweakTableEdits.
            SetupTweakUndo<IwPolyFace>(null);

            m_saveToUndoPMO = new IwSavePolyBrepIntoUNDOStreamPMO();
            // Must run before the attribute stripping below, because that stripping calls
            // RemoveAttribute directly and records nothing for undo. This snapshot is what
            // UndoInternal restores.
            m_saveToUndoPMO.ExecuteCommand(SubDExec.ControlMesh);

            #region strip attributes
            // Strips both attribute kinds from every face, edge and vertex, so the subdivisions in
            // the fitting loop see the mesh without them.
            foreach (IwPolyFace pFace in SubDExec.ControlMesh.GetPolyFaces())
            {
                IwAttribute iwAttrib = pFace.FindAttribute(IwConstraintAttributes.iw_brepConstraints_attribType);
                if ( iwAttrib!= null )
                {
                    pFace.RemoveAttribute(iwAttrib);
                }
                iwAttrib = pFace.FindAttribute(IwConstraintAttributes.iw_brepTangencyOverride_attribType);
                if (iwAttrib != null)
                {
                    pFace.RemoveAttribute(iwAttrib);
                }
            }
            foreach (IwPolyEdge pEdge in SubDExec.ControlMesh.GetPolyEdges())
            {
                IwAttribute iwAttrib = pEdge.FindAttribute(IwConstraintAttributes.iw_brepConstraints_attribType);
                if (iwAttrib != null)
                {
                    pEdge.RemoveAttribute(iwAttrib);
                }
                iwAttrib = pEdge.FindAttribute(IwConstraintAttributes.iw_brepTangencyOverride_attribType);
                if (iwAttrib != null)
                {
                    pEdge.RemoveAttribute(iwAttrib);
                }
            }
            foreach (IwPolyVertex pVertex in SubDExec.ControlMesh.GetPolyVertices())
            {
                // Vertices also lose their open-mesh-edge and reference-constraint flags, not just
                // their attributes.
                pVertex.IsConstraintToOpenMeshEdge = false;
                pVertex.IsConstrainedToReference = false;
                IwAttribute iwAttrib = pVertex.FindAttribute(IwConstraintAttributes.iw_brepConstraints_attribType);
                if (iwAttrib != null)
                {
                    pVertex.RemoveAttribute(iwAttrib);
                }
                iwAttrib = pVertex.FindAttribute(IwConstraintAttributes.iw_brepTangencyOverride_attribType);
                if (iwAttrib != null)
                {
                    pVertex.RemoveAttribute(iwAttrib);
                }
            }
            #endregion

            #region reset existing tweaker tables
            // The brep constraint tweak table is disposed and dropped rather than merged.
            if (SubDExec.BrepConstraintTweaker != null)
            {
                SubDExec.BrepConstraintTweaker.Dispose();
                SubDExec.BrepConstraintTweaker = null;
            }
            IwSubdivisionTweaker levelOfDetailTweaker = null;
            if (SubDExec.LevelOfDetailTweaker != null)
            {
                // Copied into a version 2 table before the original is disposed and cleared. The
                // copy is what gets merged; the reference-mesh table below is handled the same
                // way.
                levelOfDetailTweaker = new IwSubdivisionTweakerVersion2(SubDExec.LevelOfDetailTweaker);
                SubDExec.LevelOfDetailTweaker.Dispose();
                SubDExec.LevelOfDetailTweaker = null;
            }
            IwSubdivisionTweaker refMeshTweaker = null;
            if (SubDExec.RefMeshConstraintTweaker != null)
            {
                refMeshTweaker = new IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);
                SubDExec.RefMeshConstraintTweaker.Dispose();
                SubDExec.RefMeshConstraintTweaker = null;
            }
            IwTArray<IwSubdivisionTweaker> tablesToCombine = new IwTArray<IwSubdivisionTweaker>();
            if (levelOfDetailTweaker != null)
            {
                tablesToCombine.Add(levelOfDetailTweaker);
            }
            if (refMeshTweaker != null)
            {
                tablesToCombine.Add(refMeshTweaker);
            }
            IwSubdivisionTweaker tweaker = null;
            // With two tables they are combined into one, with one table it is used as is, and
            // with none a fresh empty version 2 table is started.
            if (tablesToCombine.Size == 2)
            {
                tweaker = IwSubdivisionTweaker.CombineTweakTables(tablesToCombine);
            }
            else if (tablesToCombine.Size == 1)
            {
                tweaker = tablesToCombine.FirstElement;
            }
            else
            {
                tweaker = new IwSubdivisionTweakerVersion2();
            }
            #endregion

            #region iteratively set the tweak table to close to the input
            // Uses no symmetry, to match the target brep, which was built with symmetry off.
            SymmetryDescription symmetryDesc = new SymmetryDescription(IwSymmetryType.iwSymType_No_Symmetry);

            // The same tweaker is passed to every subdivision, so offsets added at a lower level
            // are already applied when the next level is measured.
            for (int level = 1; level <= 5; level++)
            {
                IwSSBrep subdivideBrep = IwSSExec.SubdivideControlMesh(level, 
                    IwSubdivisionSurfaceType.iwSubdivisionSurface_Catmull_Clark, SubDExec.ControlMesh,
                    symmetryDesc, false, null, null, tweaker);
                IwTArray<IwSSVertex> targetVertices = orignalBrep.GetSSVertexArray();
                IwTArray<IwSSVertex> workingVertices = subdivideBrep.GetSSVertexArray();

                // Vertices are paired by index j, bounded by the size of the working array.
                for (int j = 0; j < workingVertices.Size; j++)
                {
                    IwSSVertex pTargetVert = targetVertices[j];
                    IwSSVertex pWorkingVert = workingVertices[j];

                    IwVector3d offset = (pTargetVert.m_point - pWorkingVert.m_point);
                    // Offsets with a squared length under 1e-24, that is shorter than 1e-12, are
                    // skipped. For example, (0, 0, 1e-13) has a squared length of 1e-26 and adds
                    // no tweak.
                    if (offset.LengthSquared() < 1e-24)
                    {
                        continue;
                    }

                    // The tweak is keyed by the working vertex's control mesh parent and its
                    // subdivision history, and is given in local coordinates.
                    tweaker.AddTweakInLocalCoordinates(pWorkingVert.ControlMeshParent,
                                       pWorkingVert.m_history, offset);
                }

                // Each level's working brep is freed right away; the target is freed after the
                // last level.
                subdivideBrep.Dispose();
            }
            orignalBrep.Dispose();
            #endregion

            // The merged and refined table becomes the executive's level-of-detail tweak table.
            SubDExec.m_levelOfDetailTweakTable = tweaker;

            return (new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate));
        }


        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The mesh snapshot is restored before the tweak table edits are undone.
            m_saveToUndoPMO.Undo(SubDExec.ControlMesh);

            UndoTweakTableEdits();

            return GeomOperationTypes.All;
        }

        //----------------------------------------------------------------------------------------
        /// <summary>
        /// this name is displayed in the multi-frame edit recipe
        /// </summary>
        public override string GetName()
        {
            return Resources.Strings.CommandLabels.BakeToLOD;
        }
    }
}
