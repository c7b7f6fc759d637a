/*
 * Defines the command that adds a subdivided box to the SubD control mesh, or draws a throwaway
 * preview of it. Its sizes, segment counts, anchor choice and anchor coordinates are kept as named
 * values read and written through GetValue and SetValue. ExecuteInternal turns the anchor
 * coordinates into the box's minimum-corner frame, maps that frame through Placement, and builds a
 * fresh IwCreateBoxPMO. While InteractiveCreation is true the box only goes into TempPolyBrep.
 * Otherwise it is added to SubDExec.ControlMesh and the faces it added become the new selection.
 * UndoInternal reverses that same stored operation, and SetPlacement maps a frame back into anchor
 * coordinates.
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
    /// together with the fields marked PersistedField below.
    /// </summary>
    [PersistedContract("psiw.subcommands.createboxcmd", 1)]
    [Serializable()]
    public class CreateBoxCmd : InteractiveSubDCommand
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
            // The value passes through IwMath.SnapAndTruncate before it is stored, so reading
            // XLength back may not return exactly what was assigned; the other Distance setters in
            // this class do the same.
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

        [DistanceParam(DistanceUnits.Millimeters, Title = "Height (Z)", TabOrder = 3, Default = 100.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance ZHeight
        {
            get
            {
                return GetValue<Distance>(nameof(ZHeight));
            }
            set
            {
                Distance snappedHeight = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue(nameof(ZHeight), snappedHeight);
            }
        }

        /// <summary>
        /// Min = 1 is only declared on the attribute; the setter stores any int unchanged, and
        /// ExecuteInternal passes it straight to IwCreateBoxPMO.
        /// </summary>
        [Param(Title = "Length Segments", TabOrder = 4, Default = 1, Min = 1, Inc = 1)]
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

        [Param(Title = "Width Segments", TabOrder = 5, Default = 1, Min = 1, Inc = 1)]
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

        [Param(Title = "Height Segments", TabOrder = 6, Default = 1, Min = 1, Inc = 1)]
        [DialogDefaultable]
        public int ZSegments
        {
            get
            {
                return GetValue<int>(nameof(ZSegments));
            }
            set
            {
                SetValue(nameof(ZSegments), value);
            }
        }

        /// <summary>
        /// Chooses which point of the box XPosition, YPosition and ZPosition describe.
        /// ExecuteInternal subtracts offsets from the position to reach the minimum corner, and
        /// SetPlacement adds the same offsets, so both must change together if an anchor is added
        /// or altered.
        /// </summary>
        [Param(Title = "Relative Position", Default = IwRelativeBoxPosition.MinimumCorner)]
        [DialogDefaultable]
        public IwRelativeBoxPosition RelativeBoxPosition
        {
            get
            {
                return GetValue<IwRelativeBoxPosition>(nameof(RelativeBoxPosition));
            }
            set
            {
                SetValue(nameof(RelativeBoxPosition), value);
            }
        }

        /// <summary>
        /// Default 100 for each position with the default MinimumCorner anchor puts the box's
        /// minimum corner at (100, 100, 100) in the frame given by Placement.
        /// </summary>
        [DistanceParam(DistanceUnits.Millimeters, Title = "X Position", TabOrder = 7, Default = 100.0, Inc = 1.0)]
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

        [DistanceParam(DistanceUnits.Millimeters, Title = "Y Position", TabOrder = 8, Default = 100.0, Inc = 1.0)]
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

        [DistanceParam(DistanceUnits.Millimeters, Title = "Z Position", TabOrder = 9, Default = 100.0, Inc = 1.0)]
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
        /// The frame that the locally built box frame is transformed by in ExecuteInternal; it is
        /// persisted so a loaded command rebuilds the box in the same place.
        /// </summary>
        [field: PersistedField(1)]
        public IwAxis2Placement Placement { get; set; }

        /// <summary>
        /// Preview mesh filled only while InteractiveCreation is true; it is rebuilt on every such
        /// execute, and it is never written to SubDExec.ControlMesh.
        /// </summary>
        [NonSerialized]
        public IwPolyBrep TempPolyBrep;

        /// <summary>
        /// Starts true, so executions show only a preview until a caller clears it; after that,
        /// execution changes the real control mesh.
        /// </summary>
        [NonSerialized]
        public bool InteractiveCreation = true;

        /// <summary>
        /// The operation from the latest execute; it is persisted so UndoInternal can still call
        /// Undo on it once the command has been loaded again.
        /// </summary>
        [PersistedField(2)]
        IwCreateBoxPMO m_createBoxOperation = null;

        // Constructor
        public CreateBoxCmd(SubDExecutive executive) :
            base(executive)
        {
        }

        // Protected Methods
        protected override void Dispose(bool disposing)
        {
            // The IsDisposed check makes a second call do nothing, and the operation is disposed
            // only on the explicit disposing path.
            if (!IsDisposed)
            {
                if (disposing && m_createBoxOperation != null)
                {
                    m_createBoxOperation.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.GeometryModifiedDuringEdit = true;
            // Stays null when the control mesh is created below, which later means every face in
            // the mesh counts as new.
            IwTArray<IwPolyFace> oldFaces = null;

            if (SubDExec.ControlMesh == null)
            {
                // A new empty mesh with unique-ID generation turned on, so face UniqueId values
                // exist for the selection built at the end.
                IwPolyBrep newControlMesh = new IwPolyBrep(1e-12);
                newControlMesh.IDMappersGenerateUniqueIDs();
                SubDExec.ControlMesh = newControlMesh;
            }
            else
            {
                oldFaces = SubDExec.ControlMesh.GetPolyFaces();
            }

            // This default placement is the one used if RelativeBoxPosition matches none of the
            // five checks below.
            IwAxis2Placement tempPlacement = new IwAxis2Placement(false);
            
            // The position is already the minimum corner, so it becomes the origin unchanged, with
            // the X and Y unit vectors as the frame axes.
            if (RelativeBoxPosition == IwRelativeBoxPosition.MinimumCorner)
            {
                IwVector3d uDir = IwVector3d.UnitX;
                IwVector3d vDir = IwVector3d.UnitY;
                IwVector3d origin = new IwVector3d(XPosition.DistanceInUnits, YPosition.DistanceInUnits,
                                                 ZPosition.DistanceInUnits);
                tempPlacement = new IwAxis2Placement(origin, uDir, vDir);
            }
            // Subtracts half of each size; for example, position (100, 100, 100) with sizes 100,
            // 50, 20 gives a minimum corner at (50, 75, 90).
            if (RelativeBoxPosition == IwRelativeBoxPosition.CenterOfBox)
            {
                IwVector3d uDir = IwVector3d.UnitX;
                IwVector3d vDir = IwVector3d.UnitY;
                IwVector3d origin = new IwVector3d(XPosition.DistanceInUnits - 0.5*XLength.DistanceInUnits, 
                    YPosition.DistanceInUnits - 0.5 * YWidth.DistanceInUnits,
                    ZPosition.DistanceInUnits - 0.5 * ZHeight.DistanceInUnits);
                tempPlacement = new IwAxis2Placement(origin, uDir, vDir);
            }
            // Subtracts the full sizes; for example, position (100, 100, 100) with sizes 100, 50,
            // 20 gives a minimum corner at (0, 50, 80).
            if (RelativeBoxPosition == IwRelativeBoxPosition.MaximumCorner)
            {
                IwVector3d uDir = IwVector3d.UnitX;
                IwVector3d vDir = IwVector3d.UnitY;
                IwVector3d origin = new IwVector3d(XPosition.DistanceInUnits - XLength.DistanceInUnits,
                                                 YPosition.DistanceInUnits - YWidth.DistanceInUnits,
                                                 ZPosition.DistanceInUnits - ZHeight.DistanceInUnits);
                tempPlacement = new IwAxis2Placement(origin, uDir, vDir);
            }
            // Halves X and Y but keeps Z, because the bottom face already sits at the box's lowest
            // Z.
            if (RelativeBoxPosition == IwRelativeBoxPosition.CenterOfBottomFace)
            {
                IwVector3d uDir = IwVector3d.UnitX;
                IwVector3d vDir = IwVector3d.UnitY;
                IwVector3d origin = new IwVector3d(XPosition.DistanceInUnits - 0.5 * XLength.DistanceInUnits,
                                                 YPosition.DistanceInUnits - 0.5 * YWidth.DistanceInUnits,
                                                 ZPosition.DistanceInUnits);
                tempPlacement = new IwAxis2Placement(origin, uDir, vDir);
            }
            // Halves X and Y and subtracts the full height; for example, Z 100 with height 20
            // gives a bottom at 80.
            if (RelativeBoxPosition == IwRelativeBoxPosition.CenterOfTopFace)
            {
                IwVector3d uDir = IwVector3d.UnitX;
                IwVector3d vDir = IwVector3d.UnitY;
                IwVector3d origin = new IwVector3d(XPosition.DistanceInUnits - 0.5 * XLength.DistanceInUnits,
                                                 YPosition.DistanceInUnits - 0.5 * YWidth.DistanceInUnits,
                                                 ZPosition.DistanceInUnits - ZHeight.DistanceInUnits);
                tempPlacement = new IwAxis2Placement(origin, uDir, vDir);
            }
   
            // The local frame, built on the world X and Y axes, is mapped through Placement, so a
            // rotated Placement also rotates the box.
            IwAxis2Placement newPlacement = tempPlacement.TransformAxis2Placement(Placement);
            // The operation from a previous execute, such as an earlier preview, is disposed
            // before being replaced, and only the newest one is kept for undo.
            m_createBoxOperation?.Dispose();
            m_createBoxOperation = new IwCreateBoxPMO(XLength.InUniversal(), YWidth.InUniversal(), ZHeight.InUniversal(), 
                XSegments, YSegments, ZSegments, newPlacement);

            // This test runs after the operation is built, so a zero size still replaces the
            // stored operation but leaves both the preview and the control mesh untouched.
            if (XLength.InUniversal() == 0.0 || YWidth.InUniversal() == 0.0 || ZHeight.InUniversal() == 0.0)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.None);
            }
            // The old preview is released before any new one is made, and this also happens on a
            // non-interactive execute.
            if (TempPolyBrep != null)
            {
                TempPolyBrep.Dispose();
                TempPolyBrep = null;
            }

            if (InteractiveCreation)
            {
                // The preview mesh uses a tolerance of 1e-06, unlike the 1e-12 of a newly created
                // control mesh, and returning None reports no change to the real geometry.
                TempPolyBrep = new IwPolyBrep(1e-06);
                m_createBoxOperation.ExecuteCommand(TempPolyBrep);
                return new GeomCommandExecutionResult(GeomOperationTypes.None);
            }
            
            m_createBoxOperation.ExecuteCommand(SubDExec.ControlMesh);
            var newFaces = new IwTArray<IwPolyFace>();

            // With no earlier snapshot, every face in the mesh came from this box.
            if (oldFaces == null)
            {
                newFaces = SubDExec.ControlMesh.GetPolyFaces();
            }
            else
            {
                // Faces present before the operation are collected into a hash set, so each face
                // of the updated mesh is checked with a single lookup.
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

            // The selection is built from the UniqueId of each new face, which relies on the mesh
            // generating unique IDs.
            var facesNewSelection = new PolyFaceSelection(SubDExec);

            foreach (IwPolyFace face in newFaces)
            {
                facesNewSelection.Add(face.UniqueId);
            }

            result.NewSelection = facesNewSelection;
            return result;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo works only on the operation from the last execute. Clearing the reference makes
            // a second undo do nothing until another execute stores a new operation.
            if (m_createBoxOperation != null)
            {
                m_createBoxOperation.Undo(SubDExec.ControlMesh);
                m_createBoxOperation = null;
            }
            return GeomOperationTypes.Geometry | 
                   GeomOperationTypes.GraphicalChangeOnly | 
                   GeomOperationTypes.SelectionChange | 
                   GeomOperationTypes.SelectionChange;
        }

        /// <summary>
        /// Stores the frame and derives the anchor coordinates from its origin by adding offsets
        /// that reverse those in ExecuteInternal. It reads the current sizes, so they should be set
        /// before this call. For example, origin (0, 0, 0) with sizes 100, 50, 20 and the
        /// CenterOfBox anchor gives (50, 25, 10). Each value is then snapped by the position
        /// setters.
        /// </summary>
        public void SetPlacement(IwAxis2Placement placement)
        {
            Placement = placement;

            if (RelativeBoxPosition == IwRelativeBoxPosition.MinimumCorner)
            {
                XPosition = new Distance(Placement.Origin.x);
                YPosition = new Distance(Placement.Origin.y);
                ZPosition = new Distance(Placement.Origin.z);
            }
            if (RelativeBoxPosition == IwRelativeBoxPosition.CenterOfBox)
            {
                XPosition = new Distance(Placement.Origin.x + XLength.DistanceInUnits/2.0);
                YPosition = new Distance(Placement.Origin.y + YWidth.DistanceInUnits / 2.0);
                ZPosition = new Distance(Placement.Origin.z + ZHeight.DistanceInUnits / 2.0);
            }
            if (RelativeBoxPosition == IwRelativeBoxPosition.MaximumCorner)
            {                
                XPosition = new Distance(Placement.Origin.x + XLength.DistanceInUnits);
                YPosition = new Distance(Placement.Origin.y + YWidth.DistanceInUnits);
                ZPosition = new Distance(Placement.Origin.z + ZHeight.DistanceInUnits);
            }
            if (RelativeBoxPosition == IwRelativeBoxPosition.CenterOfBottomFace)
            {
                XPosition = new Distance(Placement.Origin.x + XLength.DistanceInUnits / 2.0);
                YPosition = new Distance(Placement.Origin.y + YWidth.DistanceInUnits / 2.0);
                ZPosition = new Distance(Placement.Origin.z);
            }
            if (RelativeBoxPosition == IwRelativeBoxPosition.CenterOfTopFace)
            {
                XPosition = new Distance(Placement.Origin.x + XLength.DistanceInUnits / 2.0);
                YPosition = new Distance(Placement.Origin.y + YWidth.DistanceInUnits / 2.0);
                ZPosition = new Distance(Placement.Origin.z + ZHeight.DistanceInUnits);
            }
        }

        /// <summary>
        /// Only one named selection list is reported for this command.
        /// </summary>
        public override IwTArray<string> GetSelectionListNames()
        {
            IwTArray<string> names = new IwTArray<string>()
            {
                "Base Object",
            };
            return names;
        }

        public override string GetTypeName()
        {
            return "Sub-D Box";
        }

        public override Uri GetURI()
        {
            return new Uri($"avares://PowerSurfacingStudio/Resources/SubD/S_CreateBox_32.png");
        }

        /// <summary>
        /// Uses the same text as ToString, so the display name and the string form stay the same.
        /// </summary>
        public override string GetName()
        {
            return ToString();
        }
        
        public override string ToString()
        {
            return "Create Box";     
        }

    }
}
