/*
 * Redefines the SubD executive's symmetry plane from three origin distances and three rotation
 * angles held as command parameters. ExecuteInternal saves the current plane and builds a new
 * placement. It rotates about the X, Y and Z axes through the world origin, then translates by the
 * origin values. It then runs a vertex-move command on every control-mesh vertex flagged as lying
 * on any symmetry plane, installs the new plane and snaps those vertices. UndoInternal reverses
 * the recorded move and restores the saved plane, so it needs a prior ExecuteInternal;
 * GetTransform builds the same placement without touching the mesh.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{

    // SymmetryPlanePickType (None, Origin, ZAxis, XYPlane) is declared in SymmetryPlanePickType.cs.


    [Serializable]
    [PersistedContract("psiw.subcommands.editsymmetryplanecmd", 1)]
    public class EditSymmetryPlaneCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Plane in force before ExecuteInternal ran; UndoInternal puts it back.
        /// </summary>
        [PersistedField(1)]
        IwAxis2Placement m_originalPlane;
        /// <summary>
        /// Vertex-move command created in ExecuteInternal and reversed by UndoInternal, so it stays
        /// null until the command has executed.
        /// </summary>
        [PersistedField(2)]
        IwMoveVerticesPMO m_moveVerticesCMD;

        /// <summary>
        /// Each parameter is stored under a string key through GetValue and SetValue, and the
        /// getter and setter must use the same key.
        /// </summary>
        [DistanceParam(DistanceUnits.Inches, Title = "Origin X", Default = 0.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance XOrigin
        {
            get { return GetValue<Distance>("XOrigin"); }
            set { SetValue("XOrigin", value, true); }
        }

        [DistanceParam(DistanceUnits.Inches, Title = "Origin Y", Default = 0.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance YOrigin
        {
            get { return GetValue<Distance>("YOrigin"); }
            set { SetValue("YOrigin", value, true); }
        }

        [DistanceParam(DistanceUnits.Inches, Title = "Origin Z", Default = 0.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance ZOrigin
        {
            get { return GetValue<Distance>("ZOrigin"); }
            set { SetValue("ZOrigin", value, true); }
        }

        /// <summary>
        /// The attribute limits rotations to -360 through 360 degrees; an angle of exactly zero
        /// skips that axis when the placement is built.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, Title = "X Axis Rotation", Default = 0.0, Min = -360, Max = 360, Inc = 1.0)]
        [DialogDefaultable]
        public Angle XRotate
        {
            get { return GetValue<Angle>("XRotate"); }
            set { SetValue("XRotate", value, true); }
        }

        [AngleParam(AngleUnits.Degrees, Title = "Y Axis Rotation", Default = 0.0, Min = -360, Max = 360, Inc = 1.0)]
        [DialogDefaultable]
        public Angle YRotate
        {
            get { return GetValue<Angle>("YRotate"); }
            set { SetValue("YRotate", value, true); }
        }

        [AngleParam(AngleUnits.Degrees, Title = "Z Axis Rotation", Default = 0.0, Min = -360, Max = 360, Inc = 1.0)]
        [DialogDefaultable]
        public Angle ZRotate
        {
            get { return GetValue<Angle>("ZRotate"); }
            set { SetValue("ZRotate", value, true); }
        }

        [Param(Title = "Symmetry Plane Pick Type", Default = SymmetryPlanePickType.None)]
        [DialogDefaultable]
        public SymmetryPlanePickType PickType
        {
            get { return GetValue<SymmetryPlanePickType>("PickType"); }
            set { SetValue("PickType", value, true); }
        }

        public override string GetTypeName()
        {
            return "Edit Mirror Plane";
        }

        public override Uri GetURI()
        {
            return new Uri(@"avares://PowerSurfacingStudio/Resources/SubD/S_EditMirrorPlane_32.png");
        }

        /// <summary>
        /// Starts all three origin offsets and all three rotations at zero, so the placement built
        /// from them is the one new IwAxis2Placement(false) gives.
        /// </summary>
        public EditSymmetryPlaneCmd(SubDExecutive executive) : base(executive)
        {
            XOrigin = new Distance(0.0);
            YOrigin = new Distance(0.0);
            ZOrigin = new Distance(0.0);
            XRotate = new Angle(AngleUnits.Degrees, 0.0);
            YRotate = new Angle(AngleUnits.Degrees, 0.0);
            ZRotate = new Angle(AngleUnits.Degrees, 0.0);
        }

        /// <summary>
        /// Runs base disposal only when the command is not already disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed == false)
            {
                base.Dispose(disposing);
            }
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reports geometry, topology, selection and graphical changes to the caller.
            GeomOperationTypes result = GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.Geometry | GeomOperationTypes.SelectionChange| GeomOperationTypes.Topology | GeomOperationTypes.GraphicalChangeOnly;

            // Vertices are restored first and the saved plane second; m_moveVerticesCMD must
            // already exist, which needs an earlier ExecuteInternal.
            m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
            SubDExec.SymmetryPlane = m_originalPlane;
            return result;
        }

        public IwAxis2Placement GetTransform()
        {
            // Rotations are applied in X, Y, Z order about the world origin and the translation
            // last. For example, with XRotate 90, ZOrigin 5 and all else zero, the result is one
            // 90-degree turn about (1,0,0) followed by a move of (0,0,5).
            IwAxis2Placement result = new IwAxis2Placement(false);
            // rotate the location if there is a ration
            if (XRotate.AngleInUnits != 0.0)
            {
                result.RotateAboutAxisAtPointDegrees(XRotate.AngleInUnits, IwVector3d.Zero, new IwVector3d(1.0, 0.0, 0.0));
            }
            if (YRotate.AngleInUnits != 0.0)
            {
                result.RotateAboutAxisAtPointDegrees(YRotate.AngleInUnits, IwVector3d.Zero, new IwVector3d(0.0, 1.0, 0.0));
            }
            if (ZRotate.AngleInUnits != 0.0)
            {
                result.RotateAboutAxisAtPointDegrees(ZRotate.AngleInUnits, IwVector3d.Zero, new IwVector3d(0.0, 0.0, 1.0));
            }

            // Uses each Distance's DistanceInUnits value as it stands.
            IwVector3d origin = new IwVector3d(XOrigin.DistanceInUnits, YOrigin.DistanceInUnits, ZOrigin.DistanceInUnits);
            result.Translate(origin);
            return result;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Saved before anything changes so UndoInternal can restore it.
            m_originalPlane = SubDExec.SymmetryPlane;
            // set the plane for the mesh 
            // rotate the location it if there is a ration
            IwAxis2Placement plane = new IwAxis2Placement(false);
            // Same X, Y, Z rotation and final translation as GetTransform, repeated inline.
            if (XRotate.AngleInUnits != 0.0)
            {
                plane.RotateAboutAxisAtPointDegrees(XRotate.AngleInUnits, IwVector3d.Zero, new IwVector3d(1.0, 0.0, 0.0));
            }
            if (YRotate.AngleInUnits != 0.0)
            {
                plane.RotateAboutAxisAtPointDegrees(YRotate.AngleInUnits, IwVector3d.Zero, new IwVector3d(0.0, 1.0, 0.0));
            }
            if (ZRotate.AngleInUnits != 0.0)
            {
                plane.RotateAboutAxisAtPointDegrees(ZRotate.AngleInUnits, IwVector3d.Zero, new IwVector3d(0.0, 0.0, 1.0));
            }

            IwVector3d origin = new IwVector3d(XOrigin.DistanceInUnits, YOrigin.DistanceInUnits, ZOrigin.DistanceInUnits);
            plane.Translate(origin);

            Dictionary<IwPolyVertex, IwVector3d> moveDictionary = new Dictionary<IwPolyVertex, IwVector3d>();
            IwTArray<IwPolyVertex> vertices = SubDExec.ControlMesh.GetPolyVertices();
            // Each vertex that is on any symmetry plane is mapped to IwVector3d.Zero. The same
            // dictionary later names the vertices passed to the snap call.
            IwVector3d clearPosition = IwVector3d.Zero;

            foreach (IwPolyVertex vert in vertices)
            {
                if (vert.IsOnAnySymmetryPlane)
                {
                    moveDictionary.Add(vert,clearPosition);
                }
            }

            // The move runs on the control mesh before the plane changes, and the command object
            // is kept for UndoInternal.
            m_moveVerticesCMD = new IwMoveVerticesPMO(moveDictionary, false);
            m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);
            // The new plane is installed before the snap call, which receives the vertices
            // collected above.
            SubDExec.SymmetryPlane = plane;
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveDictionary);
            // Reports all change kinds, with geometry, selection and graphical changes named as
            // well.
            GeomOperationTypes change = GeomOperationTypes.All | GeomOperationTypes.Geometry | GeomOperationTypes.SelectionChange | GeomOperationTypes.GraphicalChangeOnly;
            return new GeomCommandExecutionResult(change);
        }

        /// <summary>
        /// Returns the same label as GetTypeName.
        /// </summary>
        public override string GetName()
        {
            return "Edit Mirror Plane";
        }

    

    }
}
