/*
 * Replaces the edited mesh with an offset shell of itself, with every distance given as a
 * percentage of the mesh's bounding-box diagonal. The constructor measures that diagonal once into
 * InputMeshSize. ExecuteInternal scales the percentage parameters by it, makes sure the mesh has
 * normals, runs the shelling and swaps the result into MeshExec.Mesh. UndoInternal disposes and
 * clears whatever mesh MeshExec holds.
 */
using System;
using System.Linq;
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Facade;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.CommandStack;
using ThirdPartySample.Resources.Strings;

namespace Teltazo.ThirdPartySample
{
    [Serializable]
    public class MeshOffsetCmd : InteractiveCommand
    {
        /// <summary>
        /// Absolute offset derived from the percentage. With InputMeshSize 50 and
        /// OffsetDistancePercentage 0.5 the getter gives 0.25 units, and setting 0.25 units stores
        /// 0.5 back. An InputMeshSize of zero makes the setter's double division give an infinite
        /// or NaN percentage.
        /// </summary>
        public Distance MeshOffsetDistance
        {
            get { return new Distance(OffsetDistancePercentage * InputMeshSize / 100); }
            set { OffsetDistancePercentage = value.DistanceInUnits * 100 / InputMeshSize; }
        }

        /// <summary>
        /// The name registered here is the key the property's GetValue and SetValue use, as with
        /// each template below, so the two strings must match.
        /// </summary>
        public static readonly ParameterTemplate<double> OffsetDistancePercentageTemplate =
            ParameterTemplate.Register<double>("OffsetDistancePercentage", typeof(MeshOffsetCmd), 0.5, 0.05, 50.0, 0.25);
        [DialogDefaultable]
        public double OffsetDistancePercentage
        {
            get { return GetValue<double>("OffsetDistancePercentage"); }
            set { SetValue("OffsetDistancePercentage", value, true); }
        }

        public static readonly ParameterTemplate<double> ClearanceDistancePercentageTemplate =
            ParameterTemplate.Register<double>("ClearanceDistancePercentage", typeof(MeshOffsetCmd), 0.25, 0.001, 50.0, 0.1);
        [DialogDefaultable]
        public double ClearanceDistancePercentage
        {
            get { return GetValue<double>("ClearanceDistancePercentage"); }
            set { SetValue("ClearanceDistancePercentage", value, true); }
        }

        public static readonly ParameterTemplate<double> MaxEdgeLengthPercentageTemplate =
            ParameterTemplate.Register<double>("MaxEdgeLengthPercentage", typeof(MeshOffsetCmd), 1.0, 0.05, 50.0, 0.25);
        [DialogDefaultable]
        public double MaxEdgeLengthPercentage
        {
            get { return GetValue<double>("MaxEdgeLengthPercentage"); }
            set { SetValue("MaxEdgeLengthPercentage", value, true); }
        }

        public static readonly ParameterTemplate<bool> OffsetToInsideTemplate =
            ParameterTemplate.Register<bool>("OffsetToInside", typeof(MeshOffsetCmd), true, false, false, false);
        [DialogDefaultable]
        public bool OffsetToInside
        {
            get { return GetValue<bool>("OffsetToInside"); }
            set { SetValue("OffsetToInside", value, true); }
        }
        public static readonly ParameterTemplate<bool> HardEdgeMeshTemplate =
            ParameterTemplate.Register<bool>("HardEdgeMesh", typeof(MeshOffsetCmd), true, false, false, false);
        [DialogDefaultable]
        public bool HardEdgeMesh
        {
            get { return GetValue<bool>("HardEdgeMesh"); }
            set { SetValue("HardEdgeMesh", value, true); }
        }

        public override bool ShowPreview { get; set; }

        /// <summary>
        /// Diagonal length of the mesh bounding box, set in the constructor; a box spanning 30 by
        /// 40 by 0 gives 50.
        /// </summary>
        public double InputMeshSize { get; set; }

        public MeshOffsetCmd(Teltazo.VPGASubObjectCommands.AbstractExecutive executive)
            : base(executive)
        {
            IwExtent3d totalBBox = default(IwExtent3d);
            totalBBox.Init();
            IwExtent3d meshBBox = MeshExec.Mesh.GetOrCalculateBoundingBox(true, false);
            totalBBox.Union(meshBBox, ref totalBBox);
            InputMeshSize = totalBBox.DiagonalVector.Length();
            // Starts with preview off, so the command mode does not send it on parameter changes
            // until preview is on or the mode ends.
            ShowPreview = false;
        }

        /// <summary>
        /// Builds a fresh command on the same executive, which remeasures InputMeshSize from the
        /// mesh current at that moment.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            return new MeshOffsetCmd(base.AbsExec);
        }

        protected override void Dispose(bool disposing)
        {
            if (this.disposed == false)
            {
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            try
            {
                GlobalFramework.UICallback.SetBusyCursor();
                IwMesh inputMesh = MeshExec.Mesh;

                // Normals are created only when missing: flat many-to-one normals for a hard-edge
                // mesh, otherwise one normal per point.
                if (inputMesh.NormalVectors == null || inputMesh.NormalVectors.Size == 0)
                {
                    if (this.HardEdgeMesh == true)
                        inputMesh.CreateManyToOneFlatNormals();
                    else
                        inputMesh.CreateOneToOneNormalPointMapping();
                }

                // With InputMeshSize 50 and the default percentages this gives an offset of 0.25,
                // negated to -0.25 for an inside offset. It also gives a clearance of 0.125 and a
                // max edge length of 0.5.
                double offsetDistance = InputMeshSize * OffsetDistancePercentage / 100;
                if (OffsetToInside == true)
                    offsetDistance = -offsetDistance;

                double clearanceDistance = InputMeshSize * ClearanceDistancePercentage / 100;
                double maxEdgeLength = InputMeshSize * MaxEdgeLengthPercentage / 100;

                // create offset poly
                IwShellingExec shellingExec = new IwShellingExec(inputMesh, offsetDistance, clearanceDistance, maxEdgeLength, HardEdgeMesh);
                shellingExec.BuildOffsetPoly();
                // The last argument is a tenth of the offset's magnitude, 0.025 in the example, so
                // it stays positive for either side.
                shellingExec.PointCloudOffsetCreation(true, false, false, 0, Math.Abs(offsetDistance) / 10);
                IwMesh offsetMesh = shellingExec.OffsetPoly.CreateMeshStructureFromPolyBrep(true, false);
                // The shelling exec and input mesh are disposed only after the offset mesh is
                // extracted. The new mesh gets one-to-one normals before it replaces the
                // executive's mesh.
                shellingExec.Dispose();
                inputMesh.Dispose();
                offsetMesh.CreateOneToOneNormalPointMapping();
                MeshExec.Mesh = offsetMesh;
            }
            finally
            {
                // Runs even if shelling throws, so the busy cursor is always cleared; the retopo
                // update and result below are reached only on success.
                GlobalFramework.UICallback.SetDefaultCursor();
            }

            GlobalFramework.UICallback.UpdateRetopoWindow();

            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary>
        /// Disposes and nulls the executive's current mesh instead of restoring one, and reports
        /// Input_Edit_History with HistoryMerge rather than All.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.None)
        {

            if (MeshExec.Mesh != null)
            {
                MeshExec.Mesh.Dispose();
                MeshExec.Mesh = null;
            }

            return (GeomOperationTypes.Input_Edit_History | GeomOperationTypes.HistoryMerge);
        }

        public override string GetName() 
        {
            return VPGASubObjectCommands.Resources.Strings.CommandLabels.MeshOffset;
        }
   }
}
