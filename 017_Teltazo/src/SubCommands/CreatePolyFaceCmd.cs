/*
 * Builds new control-mesh faces from an ordered list of face build descriptors and keeps the
 * resulting operation object so the edit can be reverted. Callers fill the list through
 * AddFaceBuildDescriptor, may call SmoothFaceBuilders to reshape neighbouring descriptors in
 * place, and then execution hands the same list to an IwCreatePolyFacePMO that runs on the control
 * mesh. After the build, corner vertices are projected onto reference geometry when it exists, and
 * boundary vertices between consecutive faces are optionally smoothed. The new faces come back as
 * the selection. Undo reverts through the stored operation and then drops it.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.createpolyfacecmd", 1)]

    /// <summary>
    /// Creates new faces from a collection of face build descriptors.
    /// The command keeps the operation object to assist with reverting an edit.
    /// </summary>
    public class CreatePolyFaceCmd : AbstractSnappingCmd
    {
        [field: PersistedField(1)]
        public bool ImplyLengthWidthRatio { get; set; }

        [field: PersistedField(2)]
        public double LengthWidthRatio { get; set; }

        [field: PersistedField(3)]
        public double SnappingAngleDeg { get; set; }

        [field: PersistedField(4)]
        public double AdjacentEdgeEndSnapPercentage { get; set; }

        [field: PersistedField(5)]
        public bool AutoSmooth { get; set; }

        /// <summary>
        /// Order matters: SmoothFaceBuilders pairs each descriptor with the one before it, and
        /// AutoSmooth treats the first and last entries differently from the inner ones.
        /// </summary>
        [PersistedField(6)]
        public IwTArray<IwFaceBuildDescriptor> faceBuilders = new IwTArray<IwFaceBuildDescriptor>();

        /// <summary>
        /// Null until ExecuteInternal runs and again after UndoInternal, so it only holds the
        /// operation from the latest execution.
        /// </summary>
        [PersistedField(7)]
        IwCreatePolyFacePMO m_createFacePMO;

        /// <summary>
        /// Initializes a instance of the <see cref="CreatePolyFaceCmd"/> class.
        /// </summary>
        public CreatePolyFaceCmd(SubDExecutive executive)
            : base(executive)
        {
            // Snapping to vertices, edges and faces is on by default, while auto smoothing is off
            // until a caller enables it.
            this.AdjacentEdgeEndSnapPercentage = 75;
            this.SnappingAngleDeg = 30;
            ImplyLengthWidthRatio = true;
            LengthWidthRatio = 1.0;
            SketchInViewPlane = false;
            VertexSnapping = true;
            EdgeSnapping = true;
            FaceSnapping = true;
            AutoSmooth = false;
        }

        /// <summary>
        /// Describes command 
        /// </summary>
        /// <returns></returns>
        public override string GetTypeName()
        {
            return "Paint Faces";
        }


        /// <summary>
        /// Returns the URI to the icon for this command
        /// </summary>
        /// <returns></returns>
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_PaintFaces_32.png");
        }

        public void AddFaceBuildDescriptor(IwFaceBuildDescriptor faceBuildDesc)
        {
            faceBuilders.Add(faceBuildDesc);
        }
        public override AbstractSubObjectCommand Copy()
        {
            CreatePolyFaceCmd newCmd = new CreatePolyFaceCmd(SubDExec);

            // Each descriptor is rebuilt through its copy constructor rather than being added as
            // the same object, so later edits to the copy's list do not reach this command's
            // entries.
            foreach (IwFaceBuildDescriptor face in faceBuilders)
                newCmd.faceBuilders.Add(new IwFaceBuildDescriptor(face));

            newCmd.ImplyLengthWidthRatio = ImplyLengthWidthRatio;
            newCmd.LengthWidthRatio = LengthWidthRatio;
            newCmd.SnappingAngleDeg = SnappingAngleDeg;
            newCmd.AdjacentEdgeEndSnapPercentage = AdjacentEdgeEndSnapPercentage;
            newCmd.AutoSmooth = AutoSmooth;
            CopyTo(newCmd);
            return newCmd;
        }

        /// <summary>
        /// Changes descriptors in place, so it only affects the built faces when it is called
        /// before ExecuteInternal hands faceBuilders to the operation. Lists with fewer than two
        /// entries have no neighbour pairs and are left unchanged.
        /// </summary>
        public void SmoothFaceBuilders()
        {
            if (faceBuilders.Size < 2)
                return;

            IwPolyBrep polyMesh = SubDExec.ControlMesh;
            for (int i = 1; i < faceBuilders.Size; i++)
            {
                IwFaceBuildDescriptor builder = faceBuilders[i];
                IwFaceBuildDescriptor lastBuilder = faceBuilders[i - 1];
                IwPolyEdge lastLeftEdge = null, rightEdge = null;
                // An ExistingEdge of 0 is treated as "no edge", so the lookup is skipped and the
                // reference stays null.
                if (lastBuilder.left.ExistingEdge != 0)
                    lastLeftEdge = polyMesh.IDMappersGetPolyEdge(lastBuilder.left.ExistingEdge);
                if (builder.right.ExistingEdge != 0)
                    rightEdge = polyMesh.IDMappersGetPolyEdge(builder.right.ExistingEdge);
                // Acts only when exactly one end of the previous right side is snapped; if both
                // ends or neither end is snapped, the pair is skipped. It also needs at least one
                // of the two existing edges to resolve.
                if (lastBuilder.right.Start.IsSnapped() != lastBuilder.right.End.IsSnapped())
                {
                    if (lastLeftEdge != null || rightEdge != null)
                    {
                        // The free end is moved along the unit bisector of the previous left side
                        // direction and the closest matching direction on the current right side.
                        // It is placed at the average of their lengths from the snapped start. For
                        // example, if the left side vector has length 2 along x and the right side
                        // vector has length 4 along y, the length is 3 and the bisector is about
                        // (0.707, 0.707). The new point is then the start plus roughly (2.12,
                        // 2.12).
                        if (lastBuilder.right.Start.IsSnapped())
                        {
                            IwVector3d vec1 = lastBuilder.right.EndPoint - lastBuilder.right.StartPoint;
                            IwVector3d lastLeft2 = lastBuilder.left.StartPoint - lastBuilder.left.EndPoint;
                            IwVector3d right2 = builder.right.GetClosestVector(lastLeft2);
                            double constraintLength = (lastLeft2.Length() + right2.Length()) / 2.0;
                            lastLeft2.Unitize();
                            right2.Unitize();
                            IwVector3d midPoint = (lastLeft2 + right2) / 2.0;
                            midPoint.Unitize();
                            IwVector3d midPointpoint = lastBuilder.right.StartPoint + (constraintLength * midPoint);
                            // The current left side and the previous right side are both given the
                            // same new point, so the two faces still share that corner.
                            builder.left.SetClosestPoint(lastBuilder.right.EndPoint, midPointpoint);
                            lastBuilder.right.SetEndPoint(midPointpoint);
                        }
                        // Mirror case for a snapped end: the start point is recomputed from the
                        // snapped end with the left side direction reversed.
                        if (lastBuilder.right.End.IsSnapped())
                        {
                            IwVector3d vec1 = lastBuilder.right.StartPoint - lastBuilder.right.EndPoint;
                            IwVector3d lastLeft2 = lastBuilder.left.EndPoint - lastBuilder.left.StartPoint;
                            IwVector3d right2 = builder.right.GetClosestVector(lastLeft2);
                            double constraintLength = (lastLeft2.Length() + right2.Length()) / 2.0;
                            lastLeft2.Unitize();
                            right2.Unitize();
                            IwVector3d midPoint = (lastLeft2 + right2) / 2.0;
                            midPoint.Unitize();
                            IwVector3d midPointpoint = lastBuilder.right.EndPoint + (constraintLength * midPoint);
                            builder.left.SetClosestPoint(lastBuilder.right.StartPoint, midPointpoint);
                            lastBuilder.right.SetStartPoint(midPointpoint);
                        }
                    }
                }
            }
    }

        /// <summary>
        /// Marks the geometry as modified during the edit, then builds all faces in one operation
        /// so that a single undo removes every one of them.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // enabled clean up
            SubDExec.GeometryModifiedDuringEdit = true;

            IwPolyBrep workingMesh = SubDExec.ControlMesh;
            m_createFacePMO = new IwCreatePolyFacePMO(faceBuilders);
            m_createFacePMO.ExecuteCommand(workingMesh);

            IwVector3d vOut = default;
            double vDist = 0;
            int uIndex = 0;

            // Every descriptor's four corner vertex IDs are resolved. IDs with no vertex give null
            // and are skipped, and a vertex is moved and flagged as constrained only when
            // ClosestPoint succeeds. A vertex shared by neighbouring descriptors is looked up and
            // projected once for each descriptor that names it.
            if(SubDExec.ReferenceGeometry != null)
            {
                for(int i =0;i<m_createFacePMO.FaceBuilders.Size;i++)
                {
                    IwFaceBuildDescriptor fBuilder = m_createFacePMO.FaceBuilders[i];

                    IwPolyVertex v1 = workingMesh.IDMappersGetPolyVertex(fBuilder.left.Start.VertexID);
                    IwPolyVertex v2 = workingMesh.IDMappersGetPolyVertex(fBuilder.left.End.VertexID);
                    IwPolyVertex v3 = workingMesh.IDMappersGetPolyVertex(fBuilder.right.Start.VertexID);
                    IwPolyVertex v4 = workingMesh.IDMappersGetPolyVertex(fBuilder.right.End.VertexID);

                    if(v1 != null)
                    {
                        if(SubDExec.ReferenceGeometry.ClosestPoint(v1.Point, 1.7976931348623158e+307, out vDist, out vOut, out uIndex))
                        {
                            v1.Point = vOut;
                            v1.IsConstrainedToReference = true;
                        }
                    }
                    if (v2 != null)
                    {
                        if (SubDExec.ReferenceGeometry.ClosestPoint(v2.Point, 1.7976931348623158e+307, out vDist, out vOut, out uIndex))
                        {
                            v2.Point = vOut;
                            v2.IsConstrainedToReference = true;
                        }
                    }
                    if (v3 != null)
                    {
                        if (SubDExec.ReferenceGeometry.ClosestPoint(v3.Point, 1.7976931348623158e+307, out vDist, out vOut, out uIndex))
                        {
                            v3.Point = vOut;
                            v3.IsConstrainedToReference = true;
                        }
                    }
                    if (v4 != null)
                    {
                        if (SubDExec.ReferenceGeometry.ClosestPoint(v4.Point, 1.7976931348623158e+307, out vDist, out vOut, out uIndex))
                        {
                            v4.Point = vOut;
                            v4.IsConstrainedToReference = true;
                        }
                    }
                }
            }

            // Only multi-face strips are smoothed. Every descriptor after the first contributes
            // one lamina left vertex, with start preferred over end, and every descriptor before
            // the last contributes one lamina right vertex. For three descriptors, entry 0 gives a
            // right vertex, entry 1 gives both, and entry 2 gives a left vertex, so the strip's
            // two outer ends are left out.
            if (AutoSmooth && faceBuilders.Size > 1)
            {
                IwQuadTessellator qt = new IwQuadTessellator(1.0, 180.0);
                IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
                for(int i =0;i<m_createFacePMO.FaceBuilders.Size;i++)
                {
                    IwFaceBuildDescriptor fBuilder = m_createFacePMO.FaceBuilders[i];

                    IwPolyVertex v1 = workingMesh.IDMappersGetPolyVertex(fBuilder.left.Start.VertexID);
                    IwPolyVertex v2 = workingMesh.IDMappersGetPolyVertex(fBuilder.left.End.VertexID);
                    IwPolyVertex v3 = workingMesh.IDMappersGetPolyVertex(fBuilder.right.Start.VertexID);
                    IwPolyVertex v4 = workingMesh.IDMappersGetPolyVertex(fBuilder.right.End.VertexID);
                    if(i > 0)
                    {
                        if(v1 != null && v1.IsLaminaVertex())
                        {
                            // AddUnique keeps a vertex that is shared by adjacent descriptors from
                            // being entered twice.
                            verts.AddUnique(v1);
                        }
                        else if(v2 != null && v2.IsLaminaVertex())
                        {
                            verts.AddUnique(v2);
                        }
                    }
                    if(i < m_createFacePMO.FaceBuilders.Size -1)
                    {
                        if (v3 != null && v3.IsLaminaVertex())
                        {
                            verts.AddUnique(v3);
                        }
                        else if (v4 != null && v4.IsLaminaVertex())
                        {
                            verts.AddUnique(v4);
                        }

                    }
                }
                // The smoothing tolerance scales with the mesh, at 100 times its own tolerance.
                qt.SmoothBoundaryNodes(verts, (workingMesh.Tolerance * 100), SubDExec.ReferenceGeometry);
            }

            // Descriptors whose NewFace is null add nothing, so the selection holds only the faces
            // this execution actually created.
            PolyFaceSelection newSelection = new PolyFaceSelection(SubDExec);
            for (int i = 0; i < m_createFacePMO.FaceBuilders.Size; i++)
            {
                IwFaceBuildDescriptor fBuilder = m_createFacePMO.FaceBuilders[i];

                if(fBuilder.NewFace != null)
                    newSelection.Add(fBuilder.NewFace);

            }
            return new GeomCommandExecutionResult(GeomOperationTypes.Topology) { NewSelection = newSelection };
        }

        /// <summary>
        /// The null check and the reset mean a second undo without a fresh execution changes
        /// nothing in the mesh.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_createFacePMO != null)
                m_createFacePMO.Undo(SubDExec.ControlMesh);
            m_createFacePMO = null;
            return GeomOperationTypes.Topology;
        }

    }
}
