using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.subdivideallcmd", 1)]
    public class SubdivideAllCmd : SubDCommand
    {
        /// <summary>
        /// Persisted so that undo can restore the mesh as it was before subdividing.
        /// </summary>
        [PersistedField(1)]
        IwSubdivideAllPMO m_subdivideAllCmd;
        [PersistedField(2)]
        IwSubdivisionTweaker m_savedLODTweakTable;
        [PersistedField(3)]
        IwSubdivisionTweaker m_savedBrepTweakTable;
        [PersistedField(4)]
        IwSubdivisionTweaker m_savedRefMeshTweakTable;
        [PersistedField(5)]
        public int SubdivisionLevel = 1;

        public SubdivideAllCmd(SubDExecutive executive) : base(executive)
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
                    if (m_subdivideAllCmd != null)
                    {
                        m_subdivideAllCmd.Dispose();
                    }
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Subdivides the raw control mesh SubdivisionLevel times; the combined tweaker makes the
        /// result match the tweaked surface, after which the tables are cleared so they are not
        /// applied twice.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSubdivisionTweaker combinedTweaker = SubDExec.GetCombinedTweakers();

            // Recall that all tweak tables represent the FINAL tweaked surface
            // In previous LinW code, this subdivider used the SSExec tweaked subdivision methods, but that's no 
            // longer the right approach.  Now the subdivider always subdivides the raw, untweaked control mesh. 
            // But it adds the combined tweaker so that the subdivider will return results according to the 
            // passed tweak tables.
            m_subdivideAllCmd = new IwSubdivideAllPMO(SubdivisionLevel, SubDExec.SubdivisionSurfaceType,
                SubDExec.GetSymmetryDescription(), combinedTweaker);
            // Runs before the tables are cleared, because combinedTweaker was built from them.
            m_subdivideAllCmd.ExecuteCommand(SubDExec.ControlMesh);

            //Delete what should be orphan vertices created by nudging operations
            SubDExec.ControlMesh.DeleteStandalonePolyVertices();


            //Turn off old tweak tables so that future Subd or SubSurf commands see raw, untweaked mesh
            m_savedLODTweakTable = SubDExec.LevelOfDetailTweaker;
            SubDExec.LevelOfDetailTweaker = null;
            m_savedBrepTweakTable = SubDExec.BrepConstraintTweaker;
            SubDExec.BrepConstraintTweaker = null;
            m_savedRefMeshTweakTable = SubDExec.RefMeshConstraintTweaker;
            SubDExec.RefMeshConstraintTweaker = null;

            // Every vertex gets a zero delta, so only the snap onto the reference geometry or
            // symmetry plane moves anything.
            if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.UsingSymmetry || (SubDExec.ConstraintBrep != null))
            {
                // Create a map from every edge in new model to default v. (i.e., every vertex in the new model gets 
                // zero delta and we'll move it as far as possible to the sym. plane, if in use, or onto ref.)
                var pantsMap = new Dictionary<IwPolyEdge, IwVector3d>();
                IwTArray<IwPolyVertex> tArray = SubDExec.ControlMesh.GetPolyVertices();
                IwVector3d Zeros = new IwVector3d(0, 0, 0);
                for (int i = 0; i < tArray.Size; i++)
                {
                    pantsMap.Add(tArray[i].EdgeList, Zeros);
                }
                // Find intersections of new edges with ref. or sym. plane, and snap as much as possible onto those
                // constraints.  But if we can't reach the constraint for this subd, we'll catch it next time.
                SubDExec.SnapVerticesToReferenceOrSymmetryPlane(pantsMap);
            }


            GeomCommandExecutionResult commandResult = new GeomCommandExecutionResult(
                GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.GraphicalChangeOnly |
                GeomOperationTypes.SelectionChange | GeomOperationTypes.GraphicalChangeOnly);

            //Return PolyFace Selection
            PolyFaceSelection subD_selection = new PolyFaceSelection(SubDExec);
            commandResult.NewSelection = subD_selection;


            SubDExec.Invalidate(ValidationTypes.AllGraphics);
            SubDExec.Invalidate(ValidationTypes.None); //this forces tweak table caches to be cleared
            return commandResult;
        }

        /// <summary>
        /// The mesh is restored first; then the original table objects go back to the executive.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            // Restore the original mesh.
            m_subdivideAllCmd.Undo(SubDExec.ControlMesh);

            // Restore the tweak tables.
            SubDExec.LevelOfDetailTweaker = m_savedLODTweakTable;
            SubDExec.BrepConstraintTweaker = m_savedBrepTweakTable;
            SubDExec.RefMeshConstraintTweaker = m_savedRefMeshTweakTable;

            m_savedLODTweakTable = null;
            m_savedBrepTweakTable = null;

            return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.ForceFullUpdate |
              GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange;
        }

        public static string GetCommandName()
        {
            return "SubD All";
        }

        public static string GetToolTip()
        {
            return "Subdivides the entire object by splitting each face into four new faces and then smoothing the result." + 
                   " [SubD command: no selection required.]";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_SubdivideAll_24.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_SubdivideAll_32.png");
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return GetURI32Resource();
        }

        public override string GetName()
        {
            return "SubD All";
        }
    }
}
