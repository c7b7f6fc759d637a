/*
 * Holds a persisted set of sketch and snapping options: a placement plus five flags for
 * construction-plane sketching, view-plane sketching and vertex, edge and face snapping. The
 * constructor gives the flags their starting values, and CopyTo pushes all six settings onto
 * another instance. Executing or undoing it is asserted never to happen, so the class only carries
 * these settings.
 */
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SubCommands
{
    //OBSOLETE
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContractAttribute("psiw.subcommands.abstractsnappingcmd", 1)]
    public class AbstractSnappingCmd : InteractiveSubDCommand
    {
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(1)]
        public IwAxis2Placement Placement { get; set; }
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(2)]
        public bool SketchInConstructionPlane { get; set; }
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(3)]
        public bool SketchInViewPlane { get; set; }
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(4)]
        public bool VertexSnapping { get; set; }
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(5)]
        public bool EdgeSnapping { get; set; }
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(6)]
        public bool FaceSnapping { get; set; }

        /// <summary>
        /// Placement keeps its default here; only the five flags get explicit values, with every
        /// snapping and sketching option on except face snapping.
        /// </summary>
        public AbstractSnappingCmd(AbstractExecutive executive) : base(executive)
        {
            SketchInConstructionPlane = true;
            SketchInViewPlane = true;
            VertexSnapping = true;
            EdgeSnapping = true;
            FaceSnapping = false;
        }

        public void CopyTo(AbstractSnappingCmd destination)
        {
            // All six persisted properties are transferred, so afterwards the destination holds
            // this command's settings, Placement included.
            destination.Placement = Placement;
            destination.SketchInConstructionPlane = SketchInConstructionPlane;
            destination.SketchInViewPlane = SketchInViewPlane;
            destination.VertexSnapping = VertexSnapping;
            destination.EdgeSnapping = EdgeSnapping;
            destination.FaceSnapping = FaceSnapping;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Reaching execution counts as an error; NoChange is what the caller receives if the
            // assertion does not halt the call.
            IwAssert.Fails();
            return GeomCommandExecutionResult.NoChange;
        }

        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            // Undo is treated like execution: asserted never to run, with a full-update result
            // returned if the assertion does not halt the call.
            IwAssert.Fails();
            return GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.GraphicalChangeOnly |
                GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.SelectionChange;
        }
    }
}
