/*
 * Rotates the selected faces about one edge, like a hinge, in a number of equal steps.
 * ExecuteInternal resolves the hinge edge from the id in MajorPolyEdge and groups the selected
 * faces by shared edges. On each step it builds a move vector for every edge of those faces from a
 * rotation about the hinge axis, then applies the vectors with a split-move-bridge operation that
 * is appended to m_smbOperations. MajorPolyEdge must hold a valid edge id before execution, and it
 * is written into scripts separately from the dialog parameters.
 */
using System;
using System.Collections.Generic;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class FaceHingeCmd : FaceExtrudeBevelInsetCommon
    {
        public FaceHingeCmd(SubDExecutive executive)
            : base(executive)
        {
            ChangePreventsUpdateInPlace = true;
        }


        /// <summary>
        /// The dialog allows 0 to 360 degrees with a default of 45. ExecuteInternal still treats 0
        /// and a full turn as no change.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, Title = "Rotation angle", Default = 45.0, Min = 0, Max = 360, Inc = 3.0)]
        [DialogDefaultable]
        public override Angle RotationAngle
        {
            get
            {
                return GetValue<Angle>("RotationAngle");
            }
            set
            {
                SetValue("RotationAngle", value);
            }
        }

        [Param(Title = "Number of sections", Default = 1, Min = 1, Inc = 1.0), DialogDefaultable]
        public override int NumberSections
        {
            get
            {
                return GetValue<int>("NumberSections");
            }

            set
            {
                SetValue("NumberSections", value);
            }
        }

        /// <summary>
        /// A plain auto-property rather than a stored parameter. It holds the id that
        /// ExecuteInternal resolves to the hinge edge through the control mesh's id mapper.
        /// </summary>
        public int MajorPolyEdge
        { get; set; }

        /// <summary>
        /// Copies only the hinge values. The shared grouping, normal, magnitude and distance
        /// parameters are not carried over.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            return new FaceHingeCmd(SubDExec)
            {
                RotationAngle = RotationAngle,
                NumberSections = NumberSections,
                MajorPolyEdge = MajorPolyEdge
            };
        }

        public override void WriteScript(ScriptBuilder sb)
        {
            WriteScriptStart(sb);

            // MajorPolyEdge bypasses GetValue/SetValue, so this line emits it explicitly between
            // the generic script start and end.
            sb.AppendFormat("newCommand.MajorPolyEdge = {0};", this.MajorPolyEdge);

            WriteScriptEnd(sb);
        }



        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            GeomCommandExecutionResult retval = new GeomCommandExecutionResult(GeomOperationTypes.All);
            double rotationAngle = RotationAngle.InDegrees();
            // A zero angle or a full turn either way leaves the mesh untouched. So does zero
            // sections, which also guards the division further down.
            if (NumberSections == 0 || rotationAngle == 0.0 || rotationAngle >= 360.0 || rotationAngle <= -360.0)
            {
                return GeomCommandExecutionResult.NoChange;
            }

            // get meshing
            IwPolyBrep control_mesh = SubDExec.ControlMesh;

            // get the selected faces
            PolyFaceSelection pfselection = SubDExec.CurrentSelection as PolyFaceSelection;
            IwAssert.NotNull(pfselection);
            IwTArray<IwPolyFace> arrSrcFaces = pfselection.GetSelectedFaces();

            IwPolyEdge major_edge = control_mesh.IDMappersGetPolyEdge(MajorPolyEdge);

            m_faceGroups = new IwTGroups<IwPolyFace>();
            // Faces are always grouped by edge here, whatever GroupingType holds.
            IwPolyModelerFunctions.GetAdjacentFaceGroups(arrSrcFaces, IwPolyFaceGroupingType.EdgeGrouping, m_faceGroups);

            // compute a vector for the axis of rotation
            IwVector3d start = major_edge.StartPoint;
            // Despite its name, this is the edge's direction from start to end. It is normalized
            // below and used as the rotation axis through the edge's start point.
            IwVector3d edgeMiddle = major_edge.EndPoint - major_edge.StartPoint;
            // An edge of length 1e-12 or less has no usable direction, so it trips an assertion
            // instead of being unitized.
            if (edgeMiddle.Length() > .000000000001)
            {
                edgeMiddle.Unitize();
            }
            else
            {
                IwAssert.Fails();
            }

            // compute the incremental angle of rotation for axis
            double angleincr = rotationAngle / (NumberSections);

            IwTArray<IwPolyEdge> arrPolyEdges = new IwTArray<IwPolyEdge>();

            IwSplitMoveBridgePMO opmove;
            // Each pass rotates by angle / sections; for example, 45 degrees over 3 sections gives
            // 15 degrees per pass. The rotation is rebuilt from the identity each time and applied
            // to the edge points as they stand in that pass.
            for (int incr = 0; incr < NumberSections; incr++)
            {
                Dictionary<IwPolyEdge, IwVector3d> SrcEdges2MoveVectors = new Dictionary<IwPolyEdge, IwVector3d>();

                IwAxis2Placement rotationmatrix = IwAxis2Placement.Identity;
                rotationmatrix.RotateAboutAxisAtPointDegrees(angleincr, start, edgeMiddle);

                for (int faceindx = 0; faceindx < arrSrcFaces.Size; faceindx++)
                {
                    arrSrcFaces[faceindx].GetPolyEdges(arrPolyEdges);

                    bool foundcorrespondingid = false;
                    int foundindx = 0;

                    IwAxis2Placement inverserotationmatrix = IwAxis2Placement.Identity;
                    // Faces that contain the radial partner of the hinge edge are rotated about
                    // the reversed axis, so they turn the opposite way from the other faces.
                    if (arrPolyEdges.FindElement(major_edge.Radial, out foundindx))  //radial is the opposite face PolyEdge
                    {
                        inverserotationmatrix.RotateAboutAxisAtPointDegrees(angleincr, start, (-1.0 * edgeMiddle));
                        foundcorrespondingid = true;
                    }

                    for (int polyedgeindx = 0; polyedgeindx < arrPolyEdges.Size; polyedgeindx++)
                    {
                        IwPolyEdge currpolyedge = arrPolyEdges[polyedgeindx];

                        // An edge that already has a vector in this pass keeps the first one it
                        // was given.
                        if (!SrcEdges2MoveVectors.ContainsKey(currpolyedge))
                        {
                            IwVector3d currpoint = currpolyedge.StartPoint;

                            IwVector3d translatedpoint;
                            if (!foundcorrespondingid)
                            {
                                translatedpoint = rotationmatrix.TransformPoint(currpoint);
                            }
                            else
                            {
                                translatedpoint = inverserotationmatrix.TransformPoint(currpoint);
                            }

                            // The move is the displacement of the edge's start point under the
                            // rotation. For example, a point 10 mm from the axis turned 15 degrees
                            // moves about 2.6 mm.
                            IwVector3d edgemove = (translatedpoint - currpoint);
                            SrcEdges2MoveVectors.Add(currpolyedge, edgemove);
                        }
                    }
                }


                // Each pass gets its own operation over the same face groups, and the operations
                // are added to m_smbOperations in pass order.
                opmove = new IwSplitMoveBridgePMO(m_faceGroups, SrcEdges2MoveVectors, false);

                opmove.ExecuteCommand(control_mesh);

                m_smbOperations.Add(opmove);
            }

            // Normals are updated and the two invalidations run once, after all passes, not after
            // each pass.
            SubDExec.ControlMesh.UpdateNormalInformation(null);
            SubDExec.Invalidate(SubDExecutive.ControlMeshOutputValidationType);
            SubDExec.Invalidate(SubDExecutive.ControlMeshInvalidationTypes);

            return retval;
        }

        public override string GetName()
        {
            return VPGASubObjectCommands.Resources.Strings.CommandLabels.FaceHinge;
        }
    }
}
