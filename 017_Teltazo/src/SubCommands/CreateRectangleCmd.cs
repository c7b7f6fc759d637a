/*
 * Defines the command that adds a flat, subdivided rectangle to the SubD control mesh, or draws
 * only a preview of it. It follows the same flow as the box command, with two sizes, two segment
 * counts and a two-way anchor choice. ExecuteInternal turns the anchor coordinates into the
 * rectangle's minimum-corner frame, maps it through Placement, and builds an IwCreateRectanglePMO.
 * That operation either fills TempPolyBrep or is applied to SubDExec.ControlMesh, and in the
 * second case the faces it added are selected. UndoInternal and SetPlacement depend on the same
 * stored operation and anchor rules.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Linq;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// The persisted contract name and version identify this command when it is saved and loaded,
    /// together with its PersistedField members.
    /// </summary>
    [PersistedContract("psiw.subcommands.createrectanglecmd", 1)]
    [Serializable()]
    public class CreateRectangleCmd : InteractiveSubDCommand
    {
        // Properties
        [DistanceParam(DistanceUnits.Millimeters, Title = "Length (X)", TabOrder = 1, Default = 100.0, Inc = 1.0)]
        [DialogDefaultable] 
        public Distance XLength
        {
            get
            {
                return GetValue<Distance>(nameof(XLength));
            }
            // The value passes through IwMath.SnapAndTruncate before it is stored, as in every
            // Distance setter here, so reading it back may differ from the value assigned.
            set
            {
                Distance snappedLength = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue(nameof(XLength), snappedLength);
            }
        }

        [DistanceParam(DistanceUnits.Millimeters, Title = "Width (Y)", TabOrder = 2, Default = 100.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance YWidth
        {
            get
            {
                return GetValue<Distance>(nameof(YWidth));
            }
            set
            {
                Distance snappedWidth = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue(nameof(YWidth), snappedWidth);
            }
        }

        /// <summary>
        /// Min = 1 is only declared on the attribute; the setter stores the value unchanged for
        /// IwCreateRectanglePMO.
        /// </summary>
        [Param(Title = "Length Segments", TabOrder = 3, Default = 1, Min = 1, Inc = 1)]
        [DialogDefaultable] 
        public int XSegments
        {
            get
            {
                return GetValue<int>(nameof(XSegments));
            }
            set
            {
                SetValue(nameof(XSegments), value);
            }
        }

        [Param(Title = "Width Segments", TabOrder = 4, Default = 1, Min = 1, Inc = 1)]
        [DialogDefaultable]
        public int YSegments
        {
            get
            {
                return GetValue<int>(nameof(YSegments));
            }
            set
            {
                SetValue(nameof(YSegments), value);
            }
        }

        /// <summary>
        /// Chooses whether the position names the minimum corner or the center. ExecuteInternal and
        /// SetPlacement apply opposite offsets for it, so they must stay in step.
        /// </summary>
        [Param(Title = "Relative Position", Default = IwRelativeRectanglePosition.MinimumCorner)]
        [DialogDefaultable]
        public IwRelativeRectanglePosition RelativeRectanglePosition
        {
            get
            {
                return GetValue<IwRelativeRectanglePosition>(nameof(RelativeRectanglePosition));
            }
            set
            {
                SetValue(nameof(RelativeRectanglePosition), value);
            }
        }

        [DistanceParam(DistanceUnits.Millimeters, Title = "X Position", TabOrder = 5, Default = 100.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance XPosition
        {
            get
            {
                return GetValue<Distance>(nameof(XPosition));
            }
            set
            {
                Distance snappedPosition = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue(nameof(XPosition), snappedPosition);
            }
        }

        [DistanceParam(DistanceUnits.Millimeters, Title = "Y Position", TabOrder = 6, Default = 100.0, Inc = 1.0)]
        [DialogDefaultable]        
        public Distance YPosition
        {
            get
            {
                return GetValue<Distance>(nameof(YPosition));
            }
            set
            {
                Distance snappedPosition = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue(nameof(YPosition), snappedPosition);
            }
        }

        [DistanceParam(DistanceUnits.Millimeters, Title = "Z Position", TabOrder = 7, Default = 100.0, Inc = 1.0)]
        [DialogDefaultable]       
        public Distance ZPosition
        {
            get
            {
                return GetValue<Distance>(nameof(ZPosition));
            }
            set
            {
                Distance snappedPosition = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue(nameof(ZPosition), snappedPosition);
            }
        }

        /// <summary>
        /// The frame the local rectangle frame is mapped through in ExecuteInternal; it is
        /// persisted along with the operation below.
        /// </summary>
        [field: PersistedField(1)]
        public IwAxis2Placement Placement { get; set; }

        /// <summary>
        /// Preview mesh used only while InteractiveCreation is true; it is kept apart from
        /// SubDExec.ControlMesh.
        /// </summary>
        [NonSerialized]
        public IwPolyBrep TempPolyBrep;

        /// <summary>
        /// True by default, so executions are previews until a caller clears it.
        /// </summary>
        [NonSerialized]
        public bool InteractiveCreation = true;

        /// <summary>
        /// The latest operation, persisted so a loaded command can still undo it.
        /// </summary>
        [PersistedField(2)]
        IwCreateRectanglePMO m_createRectangleOperation = null;

        // Constructor
        public CreateRectangleCmd(SubDExecutive executive) :
            base(executive)
        {
        }

        // Protected Methods
        protected override void Dispose(bool disposing)
        {
            // The guard stops a second dispose, and the operation is released only when disposing
            // is true.
            if (!IsDisposed)
            {
                if (disposing && m_createRectangleOperation != null)
                {
                    m_createRectangleOperation.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.GeometryModifiedDuringEdit = true;
            // Stays null when a new mesh is created, which later marks every face as new.
            IwTArray<IwPolyFace> oldFaces = null;

            if (SubDExec.ControlMesh == null)
            {
                // A new mesh with unique-ID generation turned on, so UniqueId values are available
                // for the final selection.
                IwPolyBrep newControlMesh = new IwPolyBrep(1e-12);
                newControlMesh.IDMappersGenerateUniqueIDs();
                SubDExec.ControlMesh = newControlMesh;
            }
            else
            {
                oldFaces = SubDExec.ControlMesh.GetPolyFaces();
            }

            // The placement that stays in use if the anchor matches neither of the two cases
            // below.
            IwAxis2Placement tempPlacement = new IwAxis2Placement(false);
            
            if (RelativeRectanglePosition == IwRelativeRectanglePosition.MinimumCorner)
            {
                IwVector3d origin = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits, 
                    ZPosition.DistanceInUnits);
                // This constructor is given only an origin, unlike the box command, which also
                // passes explicit X and Y axes.
                tempPlacement = new IwAxis2Placement(origin);
            }
            if (RelativeRectanglePosition == IwRelativeRectanglePosition.CenterOfRectangle)
            {
                // Only X and Y are shifted, by half of each size, and Z is kept; for example,
                // position (100, 100, 100) with sizes 100 and 50 gives a corner at (50, 75, 100).
                IwVector3d origin = new IwVector3d(XPosition.DistanceInUnits - 0.5*XLength.DistanceInUnits, 
                    YPosition.DistanceInUnits - 0.5 * YWidth.DistanceInUnits, ZPosition.DistanceInUnits);
                tempPlacement = new IwAxis2Placement(origin);
            }

            // The local frame is mapped through Placement, so Placement decides the rectangle's
            // final position and orientation.
            IwAxis2Placement newPlacement = tempPlacement.TransformAxis2Placement(Placement);
            // Any operation from an earlier execute, such as a preview, is disposed before it is
            // replaced.
            m_createRectangleOperation?.Dispose();
            m_createRectangleOperation = new IwCreateRectanglePMO(XLength.InUniversal(), YWidth.InUniversal(), XSegments,
                YSegments, newPlacement);

            // The operation has already been replaced at this point, but a zero length or width
            // returns None before any mesh is changed.
            if (XLength.InUniversal() == 0.0 || YWidth.InUniversal() == 0.0)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.None);
            }
            // The previous preview is dropped on every non-zero execute, including the one that
            // writes to the real mesh.
            if (TempPolyBrep != null)
            {
                TempPolyBrep.Dispose();
                TempPolyBrep = null;
            }

            if (InteractiveCreation)
            {
                // The preview uses a tolerance of 1e-06 and is reported as no geometry change.
                TempPolyBrep = new IwPolyBrep(1e-06);
                m_createRectangleOperation.ExecuteCommand(TempPolyBrep);
                return new GeomCommandExecutionResult(GeomOperationTypes.None);
            }

            m_createRectangleOperation.ExecuteCommand(SubDExec.ControlMesh);
            var newFaces = new IwTArray<IwPolyFace>();

            if (oldFaces == null)
            {
                newFaces = SubDExec.ControlMesh.GetPolyFaces();
            }
            else
            {
                // Faces present before the operation go into a hash set, so whatever is not in the
                // set was added by this rectangle.
                var oldFacesSet = oldFaces.CreateHashSet();
                var allFaces = SubDExec.ControlMesh.GetPolyFaces();
                newFaces = new IwTArray<IwPolyFace>();

                foreach (IwPolyFace face in allFaces)
                {
                    if (!(oldFacesSet.Contains(face)))
                    {
                        newFaces.Add(face);
                    }
                }
            }

            GeomCommandExecutionResult result =
                new GeomCommandExecutionResult(GeomOperationTypes.Geometry |
                                               GeomOperationTypes.GraphicalChangeOnly |
                                               GeomOperationTypes.SelectionChange |
                                               GeomOperationTypes.SelectionChange |
                                               GeomOperationTypes.GraphicalChangeOnly);

            var facesNewSelection = new PolyFaceSelection(SubDExec);

            // The new faces are selected by UniqueId, which the mesh generates because ID mapping
            // was turned on.
            foreach (IwPolyFace face in newFaces)
            {
                facesNewSelection.Add(face.UniqueId);
            }

            result.NewSelection = facesNewSelection;
            return result;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undoes only the last executed operation, then clears the reference so a repeated
            // undo has no effect.
            if (m_createRectangleOperation != null)
            {
                m_createRectangleOperation.Undo(SubDExec.ControlMesh);
                m_createRectangleOperation = null;
            }
            return GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly |
                GeomOperationTypes.SelectionChange | GeomOperationTypes.SelectionChange;
        }

        public override string GetTypeName()
        {
            return "Sub-D Rectangle";
        }

        public override Uri GetURI()
        {
            return new Uri($"avares://PowerSurfacingStudio/Resources/SubD/S_CreatePlane_32.png");
        }

        /// <summary>
        /// Stores the frame and derives the anchor coordinates from its origin, adding half of each
        /// size for CenterOfRectangle. For example, origin (0, 0, 5) with sizes 100 and 50 gives
        /// (50, 25, 5). Set the sizes before calling this, because it reads their current values.
        /// </summary>
        public void SetPlacement(IwAxis2Placement placement)
        {
            Placement = placement;

            if (RelativeRectanglePosition == IwRelativeRectanglePosition.MinimumCorner)
            {
                XPosition = new Distance(Placement.Origin.x);
                YPosition = new Distance(Placement.Origin.y);
                ZPosition = new Distance(Placement.Origin.z);
            }
            if (RelativeRectanglePosition == IwRelativeRectanglePosition.CenterOfRectangle)
            {
                XPosition = new Distance(Placement.Origin.x + XLength.DistanceInUnits/2.0);
                YPosition = new Distance(Placement.Origin.y + YWidth.DistanceInUnits / 2.0);
                ZPosition = new Distance(Placement.Origin.z);
            }
        }
    }
}
