/*
 * Applies a scale, three axis rotations and a move to the selected objects about the center of
 * their combined bounding box, and can undo it. The constructor stores each object's id and
 * current placement at matching indexes. ExecuteInternal first puts every object back at its
 * stored placement and unions their world bounding boxes. It then runs three passes: shift the
 * center to the world origin, apply scale, rotations and move, and shift back by the center.
 * Objects are looked up by id in the open context's container and skipped when absent; RollBack
 * writes the stored placements back.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using System.Linq;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.movescalerotatecmd", 1)]
    public class MoveScaleRotateCmd : AbstractTopLevelCommand
    {
        /// <summary>
        /// Parallel to originalPlacements; index i in both refers to the same object.
        /// </summary>
        [PersistedField(1)]
        IwTArray<Guid> objectIds = new();
        [PersistedField(2)]
        IwTArray<IwAxis2Placement> originalPlacements = new();

        [field: PersistedField(3)]
        public double Scale { get; set; }

        /// <summary>
        /// Move offsets; ExecuteInternal reads each one through DistanceInUnits.
        /// </summary>
        [field: PersistedField(4)]
        public Distance XMove { get; set; }

        [field: PersistedField(5)]
        public Distance YMove { get; set; }

        [field: PersistedField(6)]
        public Distance ZMove { get; set; }

        /// <summary>
        /// Rotation angles in degrees, as passed to RotateAboutAxisAtPointDegrees.
        /// </summary>
        [PersistedField(7)]
        double m_xRotate;

        public double XRotate
        {
            get => m_xRotate;
            set => m_xRotate = value;
        }

        [PersistedField(8)]
        double m_yRotate;
        public double YRotate
        {
            get => m_yRotate;
            set => m_yRotate = value;
        }

        [PersistedField(9)]
        double m_zRotate;
        public double ZRotate
        {
            get => m_zRotate;
            set => m_zRotate = value;
        }

        [field: PersistedField(10)]
        public double SnapAngle { get; set; }


        public static string GetCommandName()
        {
            return "Transform";
        }
        public static string GetToolTip() 
        {
            return "Move, Scale and Rotate the selected objects. [Object Command: requires selected objects]";
        }
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/S_TransformObjects_32.png";
        }
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/S_TransformObjects_32.png";
        }
        public override string ToString()
        {
            return GetTypeName();
        }

        public MoveScaleRotateCmd(GraphNode parent) : base(parent)
        {
        }

        /// <summary>
        /// The defaults give an identity transform: Scale 1, zero move and zero rotation.
        /// </summary>
        public MoveScaleRotateCmd(GraphNode parent, IwTArray<AbsGeometricObject> originalObjects) : base(parent, originalObjects)
        {
            SnapAngle = 1;

            Scale = 1;

            XMove = new Distance(0);
            YMove = new Distance(0);
            ZMove = new Distance(0);

            XRotate = 0;
            YRotate = 0;
            ZRotate = 0;


            // Placements are captured at construction, so RollBack and every execution start from
            // where the objects were when the command was made.
            foreach (AbsGeometricObject currentObject in originalObjects)
            {
                objectIds.Add(currentObject.UniqueGUID);
                originalPlacements.Add(currentObject.NodePlacement);
            }

            this.PropertyChanged += OnPropertyChange;
        }

        protected override void Dispose(bool disposing)
        {
            if(!IsDisposed)
            {
                base.Dispose(disposing);
            }
        }

        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/clone_32.png");
        }

        public override void UpdateCommandIfInvalid()
        {
            // Rerunning reproduces the same placements because ExecuteInternal begins from the
            // stored originals; the repaint then shows the result.
            ExecuteInternal();
            Global.RepaintAllViews();
        }

        public override bool IsEditInPlaceCommand()
        {
            return true;
        }

        public override void RollBack()
        {
            // Objects no longer in the container are skipped, and placements are restored before
            // the base rollback.
            for (int i = 0; i < objectIds.Size; i++)
            {
                Guid currentId = objectIds[i];
                IwAxis2Placement originalPlacement = originalPlacements[i];
                AbsGeometricObject realObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(currentId);

                if (realObject != null)
                {
                    realObject.NodePlacement = originalPlacement;
                }

            }

            base.RollBack();
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Collects the union of the world bounding boxes of the objects that are found.
            IwExtent3d combinedExtents = new IwExtent3d();
            combinedExtents.Init();


            for (int i = 0; i < objectIds.Size; i++)
            {
                Guid objId = objectIds[i];
                AbsGeometricObject currentObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(objId);


                if (currentObject != null)
                {
                    // Resetting to the stored placement before measuring keeps the center and the
                    // result independent of earlier runs; without it each edit would compound on
                    // the previous one.
                    currentObject.NodePlacement = originalPlacements[i];
                    combinedExtents.Union(currentObject.WorldSpaceBoundingBox, ref combinedExtents);
                }
            }

            // For two objects whose boxes span x 0 to 2 and x 4 to 6, the combined box spans 0 to
            // 6 and the center has x 3, so scaling and rotation happen around that point.
            IwVector3d center = combinedExtents.Center();
            IwAxis2Placement axisCenter = new IwAxis2Placement(false);
            axisCenter.Translate(-center);

            //set all selected objects to origin placement
            for (int i = 0; i < objectIds.Size; i++)
            {
                Guid objId = objectIds[i];
                IwAxis2Placement originalPlacement = originalPlacements[i];
                AbsGeometricObject currentObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(objId);

                if (currentObject != null)
                {
                    currentObject.NodePlacement = originalPlacement.TransformAxis2PlacementWithScale(axisCenter);
                }
            }

            // Built in the order scale, X rotation, Y rotation, Z rotation, then translation; each
            // scale or rotation step is skipped when its value leaves objects unchanged.
            IwAxis2Placement transform = new IwAxis2Placement(false);
            if (Scale != 1)
            {
                transform.Scale = new IwVector3d(Scale, Scale, Scale);
            }

            if (XRotate != 0)
            {
                // Rotations are about world axes through the origin, which is where the selection
                // center sits after the first pass.
                transform.RotateAboutAxisAtPointDegrees(XRotate, IwVector3d.Zero, new IwVector3d(1, 0, 0));
            }
            if (YRotate != 0)
            {
                transform.RotateAboutAxisAtPointDegrees(YRotate, IwVector3d.Zero, new IwVector3d(0, 1, 0));
            }
            if (ZRotate != 0)
            {
                transform.RotateAboutAxisAtPointDegrees(ZRotate, IwVector3d.Zero, new IwVector3d(0, 0, 1));
            }

            IwVector3d moveVector = new IwVector3d(XMove.DistanceInUnits, YMove.DistanceInUnits, ZMove.DistanceInUnits);
            // The move is applied while the selection is centered at the origin; the last pass
            // shifts only by the center, so the move remains as an offset.
            transform.Translate(moveVector);
            
            for (int i = 0; i < objectIds.Size; i++)
            {
                Guid currentId = objectIds[i];
                IwAxis2Placement originalPlacement = originalPlacements[i];
                AbsGeometricObject realObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(currentId);

                if (realObject != null)
                {
                    realObject.NodePlacement = realObject.NodePlacement.TransformAxis2PlacementWithScale(transform);
                }

            }

            //move objects back
            IwAxis2Placement moveBack = new IwAxis2Placement(false);
            // Reverses the first pass.
            moveBack.Translate(center);

            

            for (int i = 0; i < objectIds.Size; i++)
            {
                Guid currentId = objectIds[i];
                IwAxis2Placement originalPlacement = originalPlacements[i];
                AbsGeometricObject realObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(currentId);

                if (realObject != null)
                {
                    realObject.NodePlacement = realObject.NodePlacement.TransformAxis2PlacementWithScale(moveBack);
                }

            }

            return new GeomCommandExecutionResult(GeomOperationTypes.All | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Topology);
        }

        public override string GetTypeName()
        {
            return "Transform";
        }
    }
}
