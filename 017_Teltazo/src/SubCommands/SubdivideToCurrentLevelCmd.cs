using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Controls the amount of subdivision based on current LOD Level
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.subdividetocurrentlevelcmd", 1)]
    public class SubdivideToCurrentLevelCmd : SubDCommand
    {
        /// <summary>
        /// Persisted so that undo can restore the control mesh as it was before subdividing.
        /// </summary>
        [PersistedField(1)]
        IwReplaceMeshPMO m_replaceMeshCmd;
        [PersistedField(2)]
        IwSubdivisionTweaker m_savedLODTweakTable;
        [PersistedField(3)]
        IwSubdivisionTweaker m_savedBrepTweakTable;
        [PersistedField(4)]
        IwSubdivisionTweaker m_savedRefMeshTweakTable;
        [PersistedField(5)]
        public int CurrentLODLevel = 1;


        public SubdivideToCurrentLevelCmd(SubDExecutive executive) : base(executive)
        {
            // Enabled for this command in its constructor.
            smartConstrain = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    m_replaceMeshCmd?.Dispose();
                    m_savedBrepTweakTable?.Dispose();
                    m_savedLODTweakTable?.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Bakes the combined tweak tables into a real mesh at CurrentLODLevel, then clears all
        /// three tables so they are not applied a second time.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSSBrep smoothBrep = null;
            IwPolyBrep mirrorPolyBrep = null;

            // Fetch and combine the various tweak tables into single meta-tweakTable representing the
            // current editing state.  The combined tweaker always represents REALITY.
            using (IwSubdivisionTweaker combinedTweaker = SubDExec.GetCombinedTweakers()) //can be null
            {
                // Save the original tweak tables.
                m_savedLODTweakTable = SubDExec.LevelOfDetailTweaker;
                // The saved tables are the executive's own objects, not copies; undo hands these
                // same objects back.
                m_savedBrepTweakTable = SubDExec.BrepConstraintTweaker;
                m_savedRefMeshTweakTable = SubDExec.RefMeshConstraintTweaker;

                // Set LOD table to null.
                SubDExec.LevelOfDetailTweaker = null;
                SubDExec.BrepConstraintTweaker = null;
                SubDExec.RefMeshConstraintTweaker = null;

                //Make sure selection of subd object doesn't persist to new object created
                SubDExec.ClearSelection();

                // Subdivides the untweaked control mesh with the combined tweaker; the tweaker is
                // disposed when the using block ends, so it must not be used after the call.
                smoothBrep = IwSSExec.SubdivideControlMeshReturnMirrorBrep(CurrentLODLevel, SubDExec.SubdivisionSurfaceType,
                    SubDExec.ControlMesh, SubDExec.GetSymmetryDescription(), false,
                    out mirrorPolyBrep, null, null, combinedTweaker);  // tweaker may be null
            }

            SubDExec.LevelOfDetailTweaker = null;

            // Subdivide the current mesh and generate a result polybrep.  The result polybrep
            // carries with it the necessary attribute data.
            var oldToNewVertexMap1 = new Dictionary<IwSSVertex, IwPolyVertex>();
            var oldToNewEdgeMap1 = new Dictionary<IwSSEdge, IwPolyEdge>();
            var oldToNewFaceMap1 = new Dictionary<IwSSFace, IwPolyFace>();

            // The three maps are filled during conversion; the smooth brep can be disposed once
            // the poly brep exists.
            IwPolyBrep resultPolybrep = IwSSBrep.CreatePolyBrepFrom(smoothBrep, SubDExec.SubdivisionSurfaceType,
                SubDExec.ControlMesh.Tolerance, true, true, oldToNewVertexMap1, oldToNewEdgeMap1, oldToNewFaceMap1);

            smoothBrep.Dispose();

            // Transfer attributes that were retained in smoothBrep into SubDExec.ControlMesh.
            ExtensionMethodsForSubDModeling.CopyAttributesUsingIDs(SubDExec.ControlMesh, resultPolybrep, CurrentLODLevel);

            // Replace the control mesh with the subdivided mesh.
            m_replaceMeshCmd = new IwReplaceMeshPMO(resultPolybrep);
            m_replaceMeshCmd.ExecuteCommand(SubDExec.ControlMesh);

            resultPolybrep.Dispose();

            if (mirrorPolyBrep != null)
            {
                mirrorPolyBrep.Dispose();
            }
            // IDs are rebuilt after the replace so the new topology gets a fresh, unique set.
            SubDExec.ControlMesh.IDMappersClear();
            SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();

            // Every vertex gets a zero delta, so the snap step moves vertices only toward the
            // constraint or symmetry plane and adds no other offset.
            if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.UsingSymmetry || (SubDExec.ConstraintBrep != null))
            {
                // Create a map from every edge in new model to default v. (i.e., every vertex in the new model gets 
                // zero delta and we'll move it as far as possible to the sym. plane, if in use, or onto ref.)
                var pantsMap = new Dictionary<IwPolyEdge, IwVector3d>();
                IwTArray<IwPolyVertex> tArray = SubDExec.ControlMesh.GetPolyVertices();
                IwVector3d Zeros = new IwVector3d(0, 0, 0);
                for (int i = 0; i < tArray.Size; i++)
                {
                    pantsMap.Add(tArray[i].EdgeList,Zeros);
                }
                // Find intersections of new edges with ref. or sym. plane, and snap as much as possible onto those
                // constraints.  But if we can't reach the constraint for this subd, we'll catch it next time.
                SubDExec.SnapVerticesToReferenceOrSymmetryPlane(pantsMap);
            }


            SubDExec.ClearSelection();
            SubDExec.Invalidate(ValidationTypes.AllGraphics);
            // The tweak tables changed, so their caches have to be dropped as well as the
            // graphics.
            SubDExec.Invalidate(ValidationTypes.None); //this forces tweak table caches to be cleared
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.GraphicalChangeOnly |
                GeomOperationTypes.SelectionChange | GeomOperationTypes.GraphicalChangeOnly);
        }

        /// <summary>
        /// Undoes the mesh replace first, then gives back the original table objects; clearing the
        /// fields keeps Dispose from releasing tables the executive now owns.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Restore the original mesh.
            m_replaceMeshCmd.Undo(SubDExec.ControlMesh);

            // Restore the tweak tables.
            SubDExec.LevelOfDetailTweaker = m_savedLODTweakTable;
            SubDExec.BrepConstraintTweaker = m_savedBrepTweakTable;
            SubDExec.RefMeshConstraintTweaker = m_savedRefMeshTweakTable;

            m_savedLODTweakTable = null;
            m_savedBrepTweakTable = null;
            m_savedRefMeshTweakTable = null;

            return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.ForceFullUpdate |
              GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange;
        }

        public override string GetName()
        {
            return "Subdivide To Current Level";
        }
    }
}
