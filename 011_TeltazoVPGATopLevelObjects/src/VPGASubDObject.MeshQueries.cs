/*
 * Converts the SubD control cage to a brep, keeps the control and subdivision display meshes
 * updated and styled for the current display mode, and maps control-mesh vertices, edges and faces
 * to points on the displayed subdivision meshes. The shared state is SubDExec.ControlMesh,
 * DisplayMode and the SubDModelViewManager. UpdateMeshes picks which mesh kinds to rebuild,
 * refreshes LocalBoundingBox from the control mesh, and then calls SetAllMeshesAttributes. The
 * point, edge and face queries read the graphics cache meshes through their ID mappers. They try
 * the dynamic subdivision mesh first and the static one second.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

using Avalonia.Media;

using Teltazo.Imaging;
using Teltazo.SketchingKernel;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;

using SkiaSharp;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// A SubD object that is synchronized with Model View.
/// </summary>
public partial class VPGASubDObject :
    AbsGeometricObject
{
    #region Public interface

    /// <summary>
    /// Builds a brep from the SubD object. Planar mode converts a copy of the control mesh. The
    /// other modes pass the live control mesh, any active tweak tables and the constraint data to
    /// the subdivision converter. backwardTags receives the tags that map brep parts back to the
    /// SubD source.
    /// </summary>
    public IwBrep CreateBrepFromSubD(IwProgressTracker tracker,
        SubDConversionType conversionType,
        IwSSExec.SubDQuality subdivisionQuality, int subdivisionLevels, int finerSubdivisionLevels,
        bool trimAndKnit, bool optimizeForShrinkWrap, bool useBrepTweakTable, out IwSubDToBrepTags backwardTags)
    {
        backwardTags = null;
        IwBrep brep = null;
        // FlattenedMesh builds a planar brep from a copy of the cage. IDs are mapped from the
        // existing unique IDs, and each planar face gets its backward tag.
        if (conversionType == SubDConversionType.OneToOnePlanar)
        {
            var q = new IwPolyBrep(SubDExec.ControlMesh);
            q.IDMappersGenerateUsingExistingUniqueIDs();
            IwSubDConversionInterface.PlanarConversion(q, tracker, out brep, out backwardTags);
        }
        else
        {
            // This path uses the live control mesh, not a copy, so the MaterialID numbering below
            // stays on the cage after the call.
            var pb = SubDExec.ControlMesh;
            int levels = subdivisionLevels;

            if (conversionType == SubDConversionType.OneToOneNurbs)
            {
                // In OneToOneNurbs mode each face gets a 1-based material ID, so three faces get
                // 1, 2 and 3, and none gets 0.
                var faces = pb.GetPolyFaces();
                for (int i = 0; i < faces.Size; i++)
                {
                    faces[i].MaterialID = i + 1;
                }
            }
            var levelOfDetailTable = SubDExec.LevelOfDetailTweaker;

            // Gathers up to three tweak tables: level of detail, reference-mesh constraint, and
            // brep constraint. The brep constraint table is used only when useBrepTweakTable is
            // set.
            IwTArray<IwSubdivisionTweaker> tweakers = new IwTArray<IwSubdivisionTweaker>();
            if (levelOfDetailTable != null)
            {
                tweakers.Add(levelOfDetailTable);
            }
            if (SubDExec.RefMeshConstraintTweaker != null)
            {
                tweakers.Add(SubDExec.RefMeshConstraintTweaker);
            }
            if (useBrepTweakTable && SubDExec.BrepConstraintTweaker != null)
            {
                tweakers.Add(SubDExec.BrepConstraintTweaker);
            }
            IwSubdivisionTweaker tweakTable = null;
            // With no tables tweakTable stays null. A single table is used as is, and two or more
            // are merged into one table.
            if (tweakers.Size == 1)
            {
                tweakTable = tweakers[0];
            }
            else if (tweakers.Size > 1)
            {
                tweakTable = IwSubdivisionTweaker.CombineTweakTables(tweakers);
            }

            backwardTags = new IwSubDToBrepTags();
            // A negative level count asks the converter to work out precise levels from the
            // quality setting. This also replaces the caller's finerSubdivisionLevels; for
            // example, -1 yields computed values for both.
            if (levels < 0)
            {
                IwSubDConversionInterface.ComputePreciseSubdivisionLevels(subdivisionQuality, subdivisionLevels,
                    pb, tweakTable, SubDExec.ConstraintBrep, SubDExec.ReferenceGeometry, out levels, out finerSubdivisionLevels);
            }

            // The threshold is applied only for one-to-one NURBS conversion. Crease point
            // insertion is always on here.
            bool applyThreshold = false;
            if (conversionType == SubDConversionType.OneToOneNurbs)
            {
                applyThreshold = true;
            }
            bool insertPointsOnCreases = true;

            // When the license check fails, an error is shown and shutdown is requested through
            // the classic desktop lifetime, if there is one.
            if (!Global.CheckLicenseCyborg())
            {
                GlobalCore.UICallback.DisplayError("No valid Cyborg3D license.  Closing down Cyborg3D application.");
                (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
            }

            // The converter receives a copy of the constraint brep as the trim brep, alongside the
            // original. If there is no constraint brep, it receives null for both.
            IwBrep trimmedBrep = null;
            if (SubDExec.ConstraintBrep != null)
                trimmedBrep = new IwBrep(SubDExec.ConstraintBrep);
            IwSubDConversionInterface.ConvertSubDMeshToBrep(pb, tweakTable, useBrepTweakTable, trimmedBrep, SubDExec.ConstraintBrep, SubDExec.ReferenceGeometry,
                levels, finerSubdivisionLevels, SubDExec.SubdivisionSurfaceType,
                SubDExec.GetSymmetryDescription(), false, false, true, 0.0, optimizeForShrinkWrap, trimAndKnit,
                applyThreshold, insertPointsOnCreases, SubDExec.BothSidesOfSymmetryAreVisible,
                tracker, out brep, out backwardTags);
        }
        return brep;
    }

    /// <summary>
    /// Returns false in the ControlMesh and SubDCage modes and true in every other display mode.
    /// </summary>
    public bool IsSubDMeshDisplayed()
    {
        if ((DisplayMode == SubDDisplayMode.ControlMesh) ||
            (DisplayMode == SubDDisplayMode.SubDCage))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Control meshes, static or dynamic, count as visible only in ControlMesh mode. Subdivision
    /// meshes count as visible in every other mode, including SubDCage.
    /// </summary>
    public override bool IsMeshVisible(MeshTypes meshType)
    {
        bool isControlMesh = DisplayMode == SubDDisplayMode.ControlMesh;

        if (((meshType == MeshTypes.StaticControlMesh) || (meshType == MeshTypes.DynamicControlMesh)) &&
            isControlMesh)
            return true;
        if (((meshType == MeshTypes.StaticSubDMesh) || (meshType == MeshTypes.DynamicSubDMesh)) &&
            !isControlMesh)
            return true;

        return false;
    }
    /// <summary>
    /// Runs a closest-point solve against the control mesh, constrained by the reversed ray
    /// direction. It returns true when at least one solution is found. The hits are left in
    /// solutions, and the first object of each hit is cast to a poly vertex.
    /// </summary>
    public bool RayFireOnPolyVerts(IwVector3d initPoint, double searchRadius,
                                IwVector3d rayVect, out IwSolutionArray solutions)
    {
        solutions = new IwSolutionArray(8);
        // The search tolerance is ten times the mesh tolerance, so a mesh tolerance of 1e-6 gives
        // 1e-5. The large constant passed next serves as an effectively unbounded distance limit.
        double tol = SubDExec.ControlMesh.Tolerance * 10.0;

        IwVector3d[] constraintNormals = [-rayVect];
        IwPolySolver.PolyBrepPointSolve(SubDExec.ControlMesh, initPoint,
            IwSolverOperationType.Closest, IwSolutionRequestedType.FirstOrBest,
            tol, 1.7976931348623158e+307, constraintNormals, solutions);

        if (solutions.Size == 0)
            return false;

        IwSolution firstSol = solutions[0];

        IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
        IwTArray<IwSolution> firstSolutions = new IwTArray<IwSolution>();

        for (int i = 0; i < solutions.Size; i++)
        {
            firstSolutions.Add(solutions[i]);
            IwPolyVertex pv = solutions[i].Objects[0] as IwPolyVertex;
            polyVertices.Add(pv);
        }
        return true;
    }

    /// <summary>
    /// Forces a full rebuild of the control meshes, and of the subdivision meshes unless the object
    /// shows only the control mesh. It then resets LocalBoundingBox from the control mesh. It does
    /// nothing when no view manager is attached.
    /// </summary>
    public void ForceFullUpdate(bool updateSubD = true)
    {
        if (SubDModelViewManager == null)
            return;
        SubDExecutive sde = SubDExec;

        if (DisplayMode == SubDDisplayMode.ControlMesh)
        {
            updateSubD = false;
        }

        // Threading concern: do not update materials when this method runs on a worker thread because
        // when MaterialInstances is set in SetupMaterials, it will update texture palette cache on the UI thread.
        SubDModelViewManager.MeshUpdateOptions options = new SubDModelViewManager.MeshUpdateOptions();
        options.ForceFullUpdate = true;
        options.UpdateControlMeshes = true;
        options.UpdateSubdivisionMeshes = updateSubD;

        SubDModelViewManager.UpdateMeshes(this, options);
        IwExtent3d ext = new IwExtent3d();
        sde.ControlMesh.CalculateBoundingBox(ref ext);
        LocalBoundingBox = ext;
    }
    /// <summary>
    /// Rebuilds the display meshes as needed, after first setting up one material if none exist. It
    /// then refreshes LocalBoundingBox and applies display attributes to all meshes.
    /// </summary>
    public override void UpdateMeshes()
    {
        if (SubDModelViewManager == null)
            return;
        if (MaterialInstances == null)
            SetupMaterials(1, null);

        SubDModelViewManager sdmvm = SubDModelViewManager;
        SubDExecutive sde = SubDExec;

        SubDModelViewManager.MeshUpdateOptions options = new SubDModelViewManager.MeshUpdateOptions();

        // Despite its name, validMeshes is true when the wire graphics are not valid. It becomes
        // one of the reasons to run the update below.
        bool validMeshes = !IsValid(ValidationTypes.WireGraphics);
        options.ForceJoinAndUpdate = !IsValid(ValidationTypes.ForceJoinAndUpdateMesh);

        // HasFlag with a combined value needs every bit in it, so this branch runs only when both
        // geometry and topology changes were recorded since the last update.
        if (sdmvm.MeshModificationTypesSinceLastUpdate.HasFlag(
            GeomOperationTypes.Geometry |
            GeomOperationTypes.Geometry | GeomOperationTypes.Geometry |
            GeomOperationTypes.Topology |
            GeomOperationTypes.Topology))
        {
            options.ForceFullUpdate = true;
            options.UpdateControlMeshes = true;
            options.UpdateSubdivisionMeshes = true;
        }

        // Invalid mesh graphics force a full update and also allow the update call below to run.
        if (!IsValid(ValidationTypes.MeshGraphics))
        {
            options.ForceFullUpdate = true;
            validMeshes = true;
        }

        if (DisplayMode != SubDDisplayMode.SubDCage)
        {
            if (!IsSubDMeshDisplayed())
            {
                options.UpdateSubdivisionMeshes = false;
            }
            else
            {
                options.UpdateControlMeshes = false;
            }
        }


        // These two blocks set the final update flags from the display mode, whatever earlier
        // steps set. Control meshes are rebuilt for ControlMesh and SubDCage. Subdivision meshes
        // are rebuilt for SubDMesh and SubDCage.
        if ((DisplayMode ==  SubDDisplayMode.ControlMesh) ||
            (DisplayMode == SubDDisplayMode.SubDCage))
        {
            options.UpdateControlMeshes = true;
        }
        else
        {
            options.UpdateControlMeshes = false;
        }


        if (DisplayMode == SubDDisplayMode.SubDMesh ||
            DisplayMode == SubDDisplayMode.SubDCage)
        {
            options.UpdateSubdivisionMeshes = true;
        }
        else
        {
            options.UpdateSubdivisionMeshes = false;
        }

        // The update runs for graphics-only changes, for invalid wire or mesh graphics, or when a
        // forced join is requested. If the first attempt throws and was not a full update, it is
        // retried once as a full update before an assertion message is raised.
        if (sdmvm.MeshModificationTypesSinceLastUpdate.HasFlag(GeomOperationTypes.GraphicalChangeOnly) ||
            validMeshes || options.ForceJoinAndUpdate)
        {
            try
            {
                SubDModelViewManager.UpdateMeshes(this, options);
            }
            catch
            {
                if (!options.ForceFullUpdate)
                {
                    options.ForceFullUpdate = true;
                    try
                    {
                        SubDModelViewManager.UpdateMeshes(this, options);
                    }
                    catch
                    {
                        IwAssert.Message("Mesh Update Issue");
                    }
                }
            }
        }
        foreach (AbsGraphicsCacheMesh c in m_GraphicCache.MeshCaches)
        {
        }

        // The bounding box always comes from the control mesh, even when only subdivision meshes
        // are displayed.
        IwExtent3d ext = new IwExtent3d();
        sde.ControlMesh.CalculateBoundingBox(ref ext);
        this.LocalBoundingBox = ext;

        SetAllMeshesAttributes(true);
    }
    /// <summary>
    /// Creates a blank SubD object on an empty poly brep with tolerance 1e-6. It registers the
    /// object with the active part, applies default colors and display settings, and makes it the
    /// edit object under a fresh command mode. It then invalidates the object's graphics so the
    /// next update builds its meshes.
    /// </summary>
    public static VPGASubDObject CreateEmptySubDObject()
    {
        IwPolyBrep polyBrep = new IwPolyBrep(1E-6);

        VPGASubDObject so = new VPGASubDObject(null,
            polyBrep, null, true, true);

        new SubDContainerCmd(Global.OpenContext.ActivePart, so);

        so.ObjectColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.White);

        so.EdgeColor = Global.PlatformSettings.EdgeStandardColor;
        so.VertexColor = Global.PlatformSettings.VertexStandardColor;

		so.DisplayMode = SubDDisplayMode.ControlMesh;
		so.HighlightSubDMesh = false;
		so.HideEdges = false;
		so.HideVertices = false;
		// The object starts in ControlMesh mode with subdivision level 3, so only the cage is
		// drawn until the mode changes.
		so.SubdivisionLevel = 3;
		VPGACommandModeDistributor distributor =
			new VPGACommandModeDistributor(so);
        // The command stack is cleared before the distributor is pushed, so the new object's
        // command mode is the only one on the stack.
        Global.CommandModeController.ClearCommandStack();
        Global.CommandModeController.PushCommandMode(distributor);
		Global.OpenContext.GraphicObjContainer.EditObject = so;


        so.Invalidate(ValidationTypes.MeshGraphics |
            ValidationTypes.WireGraphics |
            ValidationTypes.Geometry | 
            ValidationTypes.None);
        return so;
    }
    /// <summary>
    /// Pushes display attributes to the meshes the current mode shows. Static meshes are touched
    /// only when staticMeshModified is set; dynamic meshes are always touched. Nothing happens
    /// during global dynamic viewing, or while the manager is in dynamic mode unless it has just
    /// entered it.
    /// </summary>
    public override void SetAllMeshesAttributes(bool staticMeshModified = true)
    {
        if (Global.DynamicViewingModeActive)
            return;

        if (SubDModelViewManager == null)
            return;

        if (SubDModelViewManager.InDynamicMode && !SubDModelViewManager.JustChangedToDynamicMode)
            return;

        // SubDMesh mode styles the edges and vertices of the subdivision mesh. SubDCage mode only
        // shades the subdivision mesh and takes its edges and vertices from the control mesh in
        // the block below.
        if ((DisplayMode == SubDDisplayMode.SubDMesh) ||
            (DisplayMode == SubDDisplayMode.SubDCage))
        {
            if (staticMeshModified)
            {
                if (DisplayMode == SubDDisplayMode.SubDMesh)
                {
                    if (!HideEdges)
                        SetScreenSpaceEdgeMeshAttributes(MeshTypes.StaticSubDMesh);
                    if (!HideVertices)
                        SetScreenSpaceVertexMeshAttributes(MeshTypes.StaticSubDMesh);
                }
                SetShadedMeshAttributes(MeshTypes.StaticSubDMesh);
            }
            if (DisplayMode == SubDDisplayMode.SubDMesh)
            {
                if (!HideEdges)
                    SetScreenSpaceEdgeMeshAttributes(MeshTypes.DynamicSubDMesh);
                if (!HideVertices)
                    SetScreenSpaceVertexMeshAttributes(MeshTypes.DynamicSubDMesh);
            }
            SetShadedMeshAttributes(MeshTypes.DynamicSubDMesh);
        }
        // In both control-showing modes the control edges and vertices are styled unless hidden.
        // The control mesh is shaded only in ControlMesh mode, because SubDCage shades the
        // subdivision mesh instead.
        if ((DisplayMode == SubDDisplayMode.ControlMesh) ||
            (DisplayMode == SubDDisplayMode.SubDCage))
        {
            if (staticMeshModified)
            {
                if (!HideEdges)
                    SetScreenSpaceEdgeMeshAttributes(MeshTypes.StaticControlMesh);
                if (!HideVertices)
                    SetScreenSpaceVertexMeshAttributes(MeshTypes.StaticControlMesh);
                if (DisplayMode == SubDDisplayMode.ControlMesh)
                    SetShadedMeshAttributes(MeshTypes.StaticControlMesh);
            }
            if (!HideEdges)
                SetScreenSpaceEdgeMeshAttributes(MeshTypes.DynamicControlMesh);
            if (!HideVertices)
                SetScreenSpaceVertexMeshAttributes(MeshTypes.DynamicControlMesh);
            if (DisplayMode == SubDDisplayMode.ControlMesh)
                SetShadedMeshAttributes(MeshTypes.DynamicControlMesh);
        }
       
    }
    /// <summary>
    /// Finds the displayed position of a control vertex through the point cache's ID mapper. With
    /// one mapped ID, that vertex is used. With several, the one nearest controlPoint wins:
    /// distances 2.0 and 0.5 select the second. With none, the result is the origin and the method
    /// returns false.
    /// </summary>
    public bool GetSubDVertexPointFromGCM(int vertexID, 
        ScreenSpacePointGCM pointGCM, IwVector3d controlPoint, out IwVector3d pnt)
    {
        IwTArray<int> ids = pointGCM.Mapper.GetCorrespondingMeshIDs(vertexID);
        if (ids.Size == 1)
        {
            IwVector3f f = pointGCM.Mesh.VBMesh.Vertices[ids[0]];
            pnt = new IwVector3d(f);
            return true;
        }
        if (ids.Size > 1)
        {
            // Find the vertex closest to the control point.
            double dist = 1.7976931348623158e+307;
            IwVector3d result = IwVector3d.Zero;
            for (int i = 0; i < ids.Size; i++)
            {
                IwVector3f f = pointGCM.Mesh.VBMesh.Vertices[ids[i]];
                IwVector3d p = new IwVector3d(f);
                double d = p.DistanceBetween(controlPoint);
                if (d < dist)
                {
                    dist = d;
                    result = p;
                }
            }
            if (dist < 1.7976931348623158e+307)
            {
                pnt = result;
                return true;
            }
        }
        pnt = new IwVector3d(0, 0, 0);
        return false;
    }
    /// <summary>
    /// Projects point onto the subdivision polyline of edge pe and returns the point at the
    /// projected parameter. param and dist come from the projection. When no polyline exists, the
    /// method returns the origin with both outputs set to zero.
    /// </summary>
    public IwVector3d ClosestPointToSubDEdge(IwPolyEdge pe, IwVector3d point, out double param, out double dist)
    {
        SubDEdgePolyLine poly_line = GetSubDEdgePolyLine(pe);
        if (poly_line != null)
        {
            IwVector3d startPoint = poly_line.StartPoint;
            IwVector3d endPoint = poly_line.EndPoint;
            poly_line.DropPoint(point, out param, out dist);
            return poly_line.EvaluatePoint(param);
        }
        param = 0;
        dist = 0;
        return new IwVector3d(0, 0, 0);
    }
    /// <summary>
    /// Walks every control edge and its radial partner. Polylines found through the radial partner,
    /// in either the dynamic or the static subdivision edge cache, have their orientation reversed.
    /// </summary>
    public void ValidateEdgeCaches()
    {
        // This function assures that if any edge has changed, all its radial edges
        // have the correct orientation in the cache.
        var edges = SubDExec.ControlMesh.GetPolyEdges();
        foreach (IwPolyEdge origEdge in edges)
        {
            IwPolyEdge edge = origEdge;
            for (int i = 0; i < 2; i++)
            {
                MeshCollection collection = GetMeshCollection(MeshTypes.DynamicSubDMesh);
                if (collection != null)
                {
                    SubDEdgePolyLine poly_line = GetSubDEdgePolyLineFromGCM(edge, collection.ScreenMeshEdgeGCM);
                    if ((i == 1) && (poly_line != null))
                        poly_line.ReverseOrientation();
                }
                collection = GetMeshCollection(MeshTypes.StaticSubDMesh);
                if (collection != null)
                {
                    SubDEdgePolyLine poly_line = GetSubDEdgePolyLineFromGCM(edge, collection.ScreenMeshEdgeGCM);
                    if ((i == 1) && (poly_line != null))
                        poly_line.ReverseOrientation();
                }
                IwPolyEdge radial = edge.Radial;
                if (radial == null)
                    break;
                edge = radial;
            }
        }
    }
    /// <summary>
    /// Collects the distinct mesh vertices of the triangles mapped to a control face. Mesh triangle
    /// id uses indices id*3 to id*3+2, so triangle 4 reads indices 12 to 14. Triangles whose
    /// attribute equals int.MaxValue are skipped. The method returns true whenever the mapper lists
    /// any triangle, even if every one was skipped.
    /// </summary>
    public bool GetSubDFacePointsFromGCM(IwPolyFace face,
        ShadedGraphicsCacheMesh shadedGCM, int[] indices,
        uint[] attributes, // meta-data
        IwVector3f[] vertices, IwTArray<IwVector3d> facePoints)
    {
        facePoints.ReSet();
        int faceID = face.UniqueId;

        IwTArray<int> ids = shadedGCM.Mapper.GetCorrespondingMeshIDs(faceID);
        if (ids.Size > 0)
        {
            HashSet<int> ptsRecorded = new HashSet<int>();
            foreach (int id in ids)
            {
                int start = id * 3;
                for (int i = 0; i < 3; i++)
                {
                    if (attributes[id] != int.MaxValue)
                    {
                        int idx = indices[start + i];
                        // The HashSet keeps a vertex shared by neighboring triangles from being
                        // added twice, so two triangles that share an edge add four points, not
                        // six.
                        if (!ptsRecorded.Contains(idx))
                        {
                            ptsRecorded.Add(idx);
                            facePoints.Add(vertices[idx].GetVector3d());
                        }
                    }
                }
            }
            return true;
        }
        return false;
    }
    /// <summary>
    /// Builds the subdivision polyline for a control edge from the line segments its unique ID maps
    /// to. Segment i uses vertices 2i and 2i+1, so segment 3 uses vertices 6 and 7. The method
    /// returns null when no segments are mapped.
    /// </summary>
    public SubDEdgePolyLine GetSubDEdgePolyLineFromGCM(IwPolyEdge edge, ScreenSpaceEdgeGCM edgeGCM)
    {
        int id = edge.UniqueId;
        IwTArray<int> ids = edgeGCM.Mapper.GetCorrespondingMeshIDs(id);
        IwTArray<IwVector3d> P0s = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> P1s = new IwTArray<IwVector3d>();
        if (ids.Size > 0)
        {
            foreach (int i in ids)
            {
                P0s.Add(edgeGCM.Mesh.VBMesh.Vertices[i*2].GetVector3d());
                P1s.Add(edgeGCM.Mesh.VBMesh.Vertices[i*2+1].GetVector3d());
            }
            return new SubDEdgePolyLine(edge, P0s, P1s);
        }
        return null;
    }
    /// <summary>
    /// Retrieves 3D polyline around the subdivided surface that corresponds to the polygonal control edge.
    /// </summary>
    /// <param name="controlEdge">Polygonal edge of the control polygon.</param>
    /// <returns>Subdivided surface polyline, polyline points pair up the y-vertices.</returns>
    public SubDEdgePolyLine GetSubDEdgePolyLine(IwPolyEdge controlEdge)
    {
        // The dynamic cache is searched before the static cache. On the second pass the radial
        // edge is searched, and a polyline found that way is reversed before it is returned. The
        // method returns null when neither edge maps to segments in either cache.
        int uniqueId = controlEdge.UniqueId;

        IwPolyEdge radial;
        IwPolyEdge edge = controlEdge;
        for (int i = 0; i < 2; i++)
        {
            MeshCollection collection = GetMeshCollection(MeshTypes.DynamicSubDMesh);
            if (collection != null)
            {
                SubDEdgePolyLine poly_line = GetSubDEdgePolyLineFromGCM(edge, collection.ScreenMeshEdgeGCM);
                if ((i == 1) && (poly_line != null))
                    poly_line.ReverseOrientation();
                if (poly_line != null)
                    return poly_line;
            }
            collection = GetMeshCollection(MeshTypes.StaticSubDMesh);
            if (collection != null)
            {
                SubDEdgePolyLine poly_line = GetSubDEdgePolyLineFromGCM(edge, collection.ScreenMeshEdgeGCM);
                if ((i == 1) && (poly_line != null))
                    poly_line.ReverseOrientation();
                if (poly_line != null)
                    return poly_line;
            }
            radial = controlEdge.Radial;
            if (radial == null)
                break;
            edge = radial;
        }
        return null;
    }

    /// <summary>
    /// Resolves a control vertex to its position on the dynamic subdivision mesh, then on the
    /// static one. If neither maps it, the control vertex position is used. An unknown ID gives the
    /// origin.
    /// </summary>
    public IwVector3d GetSubDVertexPoint(int vertUniqueID)
    {
        IwPolyVertex VertexUnderCursor = SubDExec.ControlMesh.IDMappersGetPolyVertex(vertUniqueID);
        if (VertexUnderCursor == null)
            return new IwVector3d(0, 0, 0);
        MeshCollection collection = GetMeshCollection(MeshTypes.DynamicSubDMesh);
        IwVector3d newPnt;
        if (collection != null &&
            GetSubDVertexPointFromGCM(vertUniqueID, collection.ScreenMeshPointGCM, VertexUnderCursor.Point,
                out newPnt))
        {
            return newPnt;
        }
        collection = GetMeshCollection(MeshTypes.StaticSubDMesh);
        if (collection != null &&
            GetSubDVertexPointFromGCM(vertUniqueID, collection.ScreenMeshPointGCM, VertexUnderCursor.Point,
                out newPnt))
        {
            return newPnt;
        }
        IwPolyVertex vertex = SubDExec.ControlMesh.IDMappersGetPolyVertex(vertUniqueID);
        if (vertex == null)
        {
            return new IwVector3d(0, 0, 0);
        }
        else
            return vertex.Point;
    }

    /// <summary>
    /// Fills facePoints with the subdivision-mesh points of a control face. The dynamic shaded mesh
    /// is tried first and then the static one. Triangle data is pulled from the cache mesh once and
    /// kept in triCache, so later calls with the same triCache reuse it and are not refreshed here.
    /// </summary>
    public void GetSubDFacePoints(IwPolyFace controlFace, TriangleCache triCache,
        IwTArray<IwVector3d> facePoints)
    {

        facePoints.ReSet();
        MeshCollection collection;
        IwPolyFace face = controlFace;
        collection = GetMeshCollection(MeshTypes.DynamicSubDMesh);
        if (collection != null && collection.ShadedMeshGCM != null)
        {
            if (triCache.m_dynamicPoints == null)
            {
                IwTArray<int> indices;
                if (collection.ShadedMeshGCM.GetTriangles(out indices,
                    out triCache.m_dynamicAttributes, out triCache.m_dynamicPoints) != IwStatus.Success)
                {
                    // If triangle extraction fails, the graphics are invalidated and the meshes
                    // rebuilt. The index copy after this step still reads the output of the failed
                    // call.
                    Invalidate(ValidationTypes.MeshGraphics |
                        ValidationTypes.WireGraphics |
                        ValidationTypes.Geometry | 
                        ValidationTypes.None);
                    UpdateMeshes();
                }
                triCache.m_dynamicIndices = indices.CreateArrayCopy();
            }
            // The dynamic mesh result is used only when the face maps to triangles there.
            // Otherwise the static mesh is tried.
            if (collection.ShadedMeshGCM != null &&
                GetSubDFacePointsFromGCM(face, collection.ShadedMeshGCM, triCache.m_dynamicIndices,
                    triCache.m_dynamicAttributes, triCache.m_dynamicPoints, facePoints))
            {
                return;
            }
        }
        collection = GetMeshCollection(MeshTypes.StaticSubDMesh);
        if (collection != null && collection.ShadedMeshGCM != null)
        {
            if (triCache.m_staticPoints == null)
            {
                IwTArray<int> indices;
                if (collection.ShadedMeshGCM.GetTriangles(out indices,
                    out triCache.m_staticAttributes, out triCache.m_staticPoints) != IwStatus.Success)
                {
                    Invalidate(ValidationTypes.MeshGraphics |
                        ValidationTypes.WireGraphics |
                        ValidationTypes.Geometry | 
                        ValidationTypes.None);
                    UpdateMeshes();
                }
                triCache.m_staticIndices = indices.CreateArrayCopy();
            }
            // The static mesh is the last choice, so the method returns after it whether or not
            // the face was found. facePoints is left empty when the face was not found.
            if (collection.ShadedMeshGCM != null)
            {
                GetSubDFacePointsFromGCM(face, collection.ShadedMeshGCM, triCache.m_staticIndices,
                    triCache.m_staticAttributes, triCache.m_staticPoints, facePoints);
                return;
            }
        }
    }
    #endregion

    #region Supporting member functions and data
    /// <summary>
    /// Computes the selection, hover and constraint states for one mesh type's edge cache and
    /// passes them to the cache along with the control mesh. The method does nothing when that mesh
    /// type has no collection.
    /// </summary>
    public override void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshType)
    {
        MeshCollection collection = GetMeshCollection(meshType);
        if (collection == null)
            return;

        TopologyType type = Global.OpenContext.ObjectExec.ActiveSelectionFilter;

        bool selected = false;
        bool hoverObject = false;

        // The whole object shows as selected only when it is selected and is not the object being
        // edited. While it is being edited, per-edge selection IDs are used instead.
        if (Global.OpenContext.ObjectExec.IsObjectSelected(this) &&
            (this != Global.OpenContext.GraphicObjContainer.EditObject))
        {
            selected = true;
        }

        var objectMode = SubDExec.CurrentSelection as PolyEdgeSelection;
        IwPolyBrep poly = SubDExec.ControlMesh;

        HashSet<int> selectedIds = null;
        bool isEditObject = Global.OpenContext.GraphicObjContainer.EditObject == this;

        if (objectMode != null)
        {
            selectedIds = new HashSet<int>(objectMode.GetSelectedIds());
        }
        var idsUnderCursor = GetSubObjectIdsUnderCursor<IwPolyEdge>();

        var gcm = collection.ScreenMeshEdgeGCM;
        bool isConstrainingToSurface = false;
        if (SubDExec.ConstraintBrep != null)
            isConstrainingToSurface = true;

        // With no edit object active, object-level highlighting applies only under the edge
        // selection filter. Hover is set when the object's viewer node or an ancestor is under the
        // mouse, or when the object itself is under the mouse with the edge filter active.
        if (Global.OpenContext.GraphicObjContainer.EditObject == null)
        {
            if (type != TopologyType.Edge)
            {
                hoverObject = false;
                selected = false;
            }
            if (Global.IsObjectViewerNodeOrAncestorUnderMouse(this) ||
                (Global.ObjectUnderMouse == this && type == TopologyType.Edge))
                hoverObject = true;
        }
        gcm.SetAttributes(poly, selectedIds, idsUnderCursor, selected, hoverObject,
            isEditObject, isConstrainingToSurface, !HideSpecialColors);
    }

    #endregion
}
