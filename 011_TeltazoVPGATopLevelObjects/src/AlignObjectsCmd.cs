/*
 * Moves a set of align objects, scaling them about a pivot and then offsetting them, and can put
 * them back. The constructor records reference object ids, while AddAlignObject stores each object
 * to move with its starting placement at matching indexes. ExecuteInternal rebuilds every
 * placement from those stored originals in three passes: shift so CurrentPlacement's origin sits
 * at the world origin, apply Scale and the X/Y/Z move, then shift back. Objects are looked up by
 * id in the open context's container, and ids with no live object are skipped.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.alignobjectscmd", 1)]
    public class AlignObjectsCmd : AbstractTopLevelCommand
    {
        /// <summary>
        /// Ids of the objects passed to the constructor; the moving and restoring code in this
        /// class reads AlignObjectIds, not this list.
        /// </summary>
        [PersistedField(1)]
        public IwTArray<Guid> ReferenceObjectIds = new();
        /// <summary>
        /// Parallel to originalPlacements: entry i here is the object whose starting placement is
        /// entry i there, so both lists must grow together, as AddAlignObject does.
        /// </summary>
        [PersistedField(2)]
        public IwTArray<Guid> AlignObjectIds = new();
        [PersistedField(3)]
        public IwTArray<IwAxis2Placement> originalPlacements = new();

        [field: PersistedField(4)]
        public double Scale { get; set; }

        [field: PersistedField(5)]
        public double XMove { get; set; } = 0;

        [field: PersistedField(6)]
        public double YMove { get; set; } = 0;

        [field: PersistedField(7)]
        public double ZMove { get; set; } = 0;

        /// <summary>
        /// Supplies the pivot origin for ExecuteInternal; no constructor sets it, so it must be
        /// assigned before the command executes.
        /// </summary>
        [field: PersistedField(8)]
        public IwAxis2Placement CurrentPlacement { get; set; }


        public static string GetCommandName()
        {
            return "MoveTo";
        }

        public static string GetToolTip()
        {
            return "Given two selected objects.  Move the second object to the first.  [Object Command: requires two selected objects]";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/S_AlignObjects_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/S_AlignObjects_32.png";
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string ToString()
        {
            return GetTypeName();
        }


        /// <summary>
        /// Leaves every field at its default: empty id lists, Scale 0 and no PropertyChanged
        /// subscription.
        /// </summary>
        public AlignObjectsCmd(GraphNode parent) : base(parent)
        {
        }

        /// <summary>
        /// The given objects become references, not objects to move; those are added afterwards
        /// through AddAlignObject. Scale starts at 1 so an unedited command does no scaling.
        /// </summary>
        public AlignObjectsCmd(GraphNode parent, IwTArray<AbsGeometricObject> originalObjects) : base(parent, originalObjects)
        {
            foreach (AbsGeometricObject currentObject in originalObjects)
            {
                ReferenceObjectIds.Add(currentObject.UniqueGUID);
            }

            Scale = 1;
            XMove = 0;
            YMove = 0;
            ZMove = 0;

            this.PropertyChanged += OnPropertyChange;
        }

        /// <summary>
        /// Adds an object to be moved, keeping its current placement for RollBack at the same index.
        /// </summary>
        public void AddAlignObject(AbsGeometricObject alignObject)
        {
            AlignObjectIds.Add(alignObject.UniqueGUID);
            originalPlacements.Add(alignObject.NodePlacement);
        }

        protected override void Dispose(bool disposing)
        {
            // Forwards to the base only on the first call, so a repeated Dispose does nothing.
            if (!IsDisposed)
            {
                base.Dispose(disposing);
            }
        }

        public override bool IsEditInPlaceCommand()
        {
            return true;
        }

        public override void RollBack()
        {
            // Placements are restored before the base rollback runs.
            RestoreOriginalTransforms();
            base.RollBack();
        }

        /// <summary>
        /// Puts every align object back at the placement it had when it was added.
        /// </summary>
        public void RestoreOriginalTransforms()
        {
            // Needs originalPlacements to hold at least as many entries as AlignObjectIds; objects
            // no longer in the container are skipped.
            for (int i = 0; i < AlignObjectIds.Size; i++)
            {
                Guid currentId = AlignObjectIds[i];
                IwAxis2Placement originalPlacement = originalPlacements[i];
                AbsGeometricObject realObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(currentId);

                if (realObject != null)
                {
                    realObject.NodePlacement = originalPlacement;
                }
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            //MOVE back to origin
            IwAxis2Placement transform = new IwAxis2Placement(false);

            // Each run starts from originalPlacements rather than the current placement, so
            // repeated runs give the same result instead of stacking moves.
            transform.Translate(-CurrentPlacement.Origin);

            for (int i = 0; i < AlignObjectIds.Size; i++)
            {
                Guid currentId = AlignObjectIds[i];
                IwAxis2Placement originalPlacement = originalPlacements[i];
                AbsGeometricObject realObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(currentId);

                if (realObject != null)
                {
                    realObject.NodePlacement = originalPlacement.TransformAxis2PlacementWithScale(transform);
                }

            }

            //MOVE, SCALE
            IwAxis2Placement moveBack = new IwAxis2Placement(false);
            // At Scale 1 no scale is set, so the middle pass is a pure translation.
            if (Scale != 1)
            {
                moveBack.Scale = new IwVector3d(Scale, Scale, Scale);
            }

            // With Scale 1, pivot origin (10,0,0), an object at (12,0,0) and XMove 5, the passes
            // give (2,0,0), then (7,0,0), then (17,0,0): a plain 5-unit shift.
            IwVector3d moveVector = new IwVector3d(XMove, YMove, ZMove);
            moveBack.Translate(moveVector);

            for (int i = 0; i < AlignObjectIds.Size; i++)
            {
                Guid currentId = AlignObjectIds[i];
                AbsGeometricObject realObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(currentId);

                if (realObject != null)
                {
                    realObject.NodePlacement = realObject.NodePlacement.TransformAxis2PlacementWithScale(moveBack);
                }

            }


            //MOVE to position
            IwAxis2Placement backToPosition = new IwAxis2Placement(false);
            // Undoes the first pass, so scaling happens about the pivot while the move offset is
            // kept.
            backToPosition.Translate(CurrentPlacement.Origin);

            for (int i = 0; i < AlignObjectIds.Size; i++)
            {
                Guid currentId = AlignObjectIds[i];
                IwAxis2Placement originalPlacement = originalPlacements[i];
                AbsGeometricObject realObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(currentId);

                if (realObject != null)
                {
                    realObject.NodePlacement = realObject.NodePlacement.TransformAxis2PlacementWithScale(backToPosition);
                }
            }

            //return results

            return new GeomCommandExecutionResult(GeomOperationTypes.All | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Topology);
        }

        public override string GetTypeName()
        {
            return "Move To";
        }
    }
}
