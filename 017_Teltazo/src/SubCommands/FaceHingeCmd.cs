/*
 * Hinges the selected faces of the control mesh about a reference edge, turning them by the hinge
 * angle in one or more equal steps. ExecuteInternal reads the angle and the section count from the
 * parameter properties and resolves the persisted edge ID on the current mesh. It then groups the
 * selected faces by shared edges. For each section it builds a per-edge displacement map, which a
 * split-move-bridge operation applies to the mesh. Each operation that runs is appended to
 * m_smbOperations.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;



namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.facehingecmd",1)]
    public class FaceHingeCmd : FaceExtrudeBevelInsetCommon
    {
        public FaceHingeCmd(SubDExecutive executive) : base(executive)
        {
            // Sets the base-class flag so that a change to this command is not handled as an
            // update in place.
            ChangePreventsUpdateInPlace = true;
        }



        #region Params
        /// <summary>
        /// Total hinge angle in degrees, default 45. The dialog allows 0 to 360 in steps of 3, but
        /// ExecuteInternal returns NoChange at exactly 0 or 360.
        /// </summary>
        [AngleParam(AngleUnits.Degrees,
            Title = "Hinge Angle",
            Default = 45.0,
            Min = 0.0,
            Max = 360.0,
            Inc = 3.0)]
        [DialogDefaultable]
        public override Angle RotationAngle
        {
            get { return GetValue<Angle>(nameof(RotationAngle)); }
            set { SetValue(nameof(RotationAngle), value); }
        }

        /// <summary>
        /// Number of equal steps the total angle is split into. Each step runs its own
        /// split-move-bridge operation on the mesh.
        /// </summary>
        [Param(Title = "Sections", Default = 1, Min = 1, Inc = 1)]
        [DialogDefaultable]
        public override int NumberSections
        {
            get { return GetValue<int>(nameof(NumberSections)); }
            set { SetValue(nameof(NumberSections), value); }
        }

        #endregion


        #region Overrides
        public override string GetTypeName()
        {
            return "Hinge Faces";
        }

        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Hinge_24.png");
        }

        #endregion


        #region Persisted
        /// <summary>
        /// Mesh ID of the reference edge. It is resolved through the mesh's ID mapper on every
        /// execution, and its start point and direction define the hinge axis.
        /// </summary>
        [field: PersistedField(1)]
        public int MajorPolyEdge { get; set; }

        #endregion


        #region InternalMethods
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            GeomOperationTypes changes = GeomOperationTypes.None | GeomOperationTypes.Geometry |
                GeomOperationTypes.Topology | GeomOperationTypes.Geometry;
            GeomCommandExecutionResult retval = new GeomCommandExecutionResult(changes);


            double totalAngle = RotationAngle.InDegrees();
            // Zero sections, or a zero, full or larger turn, leaves the mesh untouched. This check
            // also guards NumberSections, which is the divisor further down.
            if (NumberSections == 0 || totalAngle==0 || totalAngle>=360 || totalAngle<=-360)
                return GeomCommandExecutionResult.NoChange;


            
            IwPolyBrep mesh = SubDExec.ControlMesh;
            PolyFaceSelection polyFaceSelection = SubDExec.CurrentSelection as PolyFaceSelection;
            // The command works only on a face selection; any other selection kind fails this
            // assertion.
            IwAssert.NotNull(polyFaceSelection);

            IwTArray<IwPolyFace> faces = polyFaceSelection.GetSelectedFaces();
            IwPolyEdge majorPolyEdge = mesh.IDMappersGetPolyEdge(MajorPolyEdge);
            

            //Populate the vertices or vertex groups to be moved

            m_faceGroups = new IwTGroups<IwPolyFace>();
            // Splits the selection into groups of faces joined by edges. Every section's operation
            // receives these same groups.
            IwPolyModelerFunctions.GetAdjacentFaceGroups(faces,
                IwPolyFaceGroupingType.EdgeGrouping,
                m_faceGroups);


            // The hinge axis passes through the reference edge's start point and points toward its
            // end point.
            IwVector3d origin = majorPolyEdge.StartPoint;
            IwVector3d edgeDirection = majorPolyEdge.EndPoint - majorPolyEdge.StartPoint;

            // A degenerate reference edge gives no usable axis, so the zero-length case asserts
            // instead of unitizing a null vector.
            if (edgeDirection.Length() > 1e-12)
                edgeDirection.Unitize();
            else
                IwAssert.Fails();

            // Angle per section. For example, 45 degrees over 3 sections rotates 15 degrees each
            // time.
            double angle = totalAngle / NumberSections;

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            for (int sect = 0; sect < NumberSections; sect++)
            {
                // Maps each half-edge to the displacement of its start point. This map tells the
                // split-move-bridge operation where each vertex goes.
                Dictionary<IwPolyEdge, IwVector3d> vertexProgram = new Dictionary<IwPolyEdge, IwVector3d>();
                // The transform is rebuilt from identity in every section, so each section rotates
                // by angle alone. It is applied to points read from the mesh as it stands after
                // earlier sections.
                IwAxis2Placement rot = IwAxis2Placement.Identity;
                rot.RotateAboutAxisAtPointDegrees(angle,origin,edgeDirection);


                //for every face
                for (int i = 0; i < faces.Size; i++)
                {
                    //get profile edges
                    faces[i].GetPolyEdges(polyEdges);
                    int edgeIndex = 0;
                    bool isRadial = false;//if the face has our reference edge then it needs a different rotation

                    IwAxis2Placement rotRadial = IwAxis2Placement.Identity; 
                    // A face that holds the edge on the other side of the reference edge turns
                    // about the reversed axis, so it rotates the opposite way.
                    if (polyEdges.FindElement(majorPolyEdge.Radial,out edgeIndex))
                    {
                        rotRadial.RotateAboutAxisAtPointDegrees(angle,origin, -1.0 * edgeDirection);
                        isRadial = true;
                    }

                    for (int j = 0; j < polyEdges.Size; j++)
                    {
                        IwPolyEdge edge = polyEdges[j];
                        // A half-edge already handled by an earlier face keeps the displacement it
                        // got first.
                        if (!vertexProgram.ContainsKey(edge))
                        {
                            //insert the transform of the translation of the move
                            IwVector3d start = edge.StartPoint;
                            IwVector3d startDash;
                         
                            if (!isRadial)
                            {
                                startDash = rot.TransformPoint(start);
                            }
                            else
                            {
                                startDash = rotRadial.TransformPoint(start);
                            }
                            // The stored value is a displacement, not a target position: the
                            // rotated point minus the original point.
                            IwVector3d rotVector = (startDash - start);
                            vertexProgram.Add(edge, rotVector);
                        }
                    }

                }

                //run extrude logic BrepSplitMoveBridge(vertexProgam)
                IwSplitMoveBridgePMO smbPMO =
                    new IwSplitMoveBridgePMO(m_faceGroups, vertexProgram, false);
                // Applies this section's move to the mesh before the next section reads the new
                // positions.
                smbPMO.ExecuteCommand(mesh);
                m_smbOperations.Add(smbPMO);
            }



            // Normals are recomputed only once all sections have moved the faces. The executive's
            // geometry is then invalidated and a fresh result with the change flags is returned.
            SubDExec.ControlMesh.UpdateNormalInformation(null);
            SubDExec.Invalidate(ValidationTypes.Geometry);
            SubDExec.Invalidate(ValidationTypes.None);
            return new GeomCommandExecutionResult(changes);

        }

        //Needed for dialog
        public override string GetName()
        {
            return "Hinge";
        }
        #endregion
    }
}
