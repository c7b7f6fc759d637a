/*
 * Builds a construction plane node from the user's selection and keeps it up to date. The
 * placement can come from an existing construction plane, a planar mesh face group, selected mesh
 * faces, a brep face or edges, or two sketch vertices, and the offset and rotation parameters are
 * applied on top of it. A property change invalidates the geometry; Evaluate then calls
 * UpdateCommandIfInvalid, which runs ExecuteInternal. ExecuteInternal matches selection groups to
 * input objects by identifier, picks a placement, offsets, sizes and rotates it, and writes it to
 * the plane, which is looked up among Children on each run.
 */
using Avalonia;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices.Marshalling;

namespace Teltazo.CommandModes {
    [PersistedContract("psiw.commandmodes.editableconstructionplanecmd", 1)]
    [Serializable]
    public class EditableConstructionPlaneCmd : ConstructionPlaneContainerCmd {
        /// <summary>
        /// Persisted as field 1 and hidden from the user interface, so it only changes through code
        /// or persisted data.
        /// </summary>
        [field: PersistedField(1)]
        [Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.NotInUserInterface)]
        [DialogDefaultable]
        public bool SelectionList0 { get; set; } = false;

        /// <summary>
        /// Every parameter setter below passes updateCommand: true, so a change reaches
        /// OnPropertyChange, which invalidates the geometry and lets the next Evaluate rebuild the
        /// plane.
        /// </summary>
        [DistanceParam(DistanceUnits.Centimeters, Title = "Plane Z Offset", Default = 0.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance PlaneOffset {
            get { return GetValue<Distance>("PlaneOffset"); }
            set {
                // The value is passed through IwMath.SnapAndTruncate before storing, so the getter
                // can return a value different from the one assigned.
                SetValue("PlaneOffset", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)), updateCommand: true);
            }
        }

        /// <summary>
        /// The -360 to 360 range is declared on the attribute only; the setter stores any angle it
        /// is given.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, Title = "Z Rotation Angle", Default = 0.0, Min = -360.0, Max = 360.0, Inc = 5.0)]
        [DialogDefaultable]
        public Angle ZRotationAngle {
            get { return GetValue<Angle>("ZRotationAngle"); }
            set {
                SetValue("ZRotationAngle", value, updateCommand: true);
            }
        }

        /// <summary>
        /// The X and Y origin offsets are added along the derived placement's own axes, not along
        /// world axes.
        /// </summary>
        [DistanceParam(DistanceUnits.Centimeters, Title = "X Origin Offset", Default = 0.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance XOffset {
            get { return GetValue<Distance>("XOffset"); }
            set { SetValue("XOffset", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)), updateCommand: true); }
        }

        [DistanceParam(DistanceUnits.Centimeters, Title = "Y Origin Offset", Default = 0.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance YOffset {
            get { return GetValue<Distance>("YOffset"); }
            set { SetValue("YOffset", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)), updateCommand: true); }
        }

        [AngleParam(AngleUnits.Degrees, Title = "X Rotation Angle", Default = 0.0, Min = -360.0, Max = 360.0, Inc = 5.0)]
        [DialogDefaultable]
        public Angle XRotationAngle {
            get { return GetValue<Angle>("XRotationAngle"); }
            set { SetValue("XRotationAngle", value, updateCommand: true); }
        }

        [AngleParam(AngleUnits.Degrees, Title = "Y Rotation Angle", Default = 0.0, Min = -360.0, Max = 360.0, Inc = 5.0)]
        [DialogDefaultable]
        public Angle YRotationAngle {
            get { return GetValue<Angle>("YRotationAngle"); }
            set { SetValue("YRotationAngle", value, updateCommand: true); }
        }



        /// <summary>
        /// Returns the first child that is a VPGAConstructionPlane, or null when there are no
        /// children or none of that type. ExecuteInternal creates one on its first run if this is
        /// null.
        /// </summary>
        public VPGAConstructionPlane ConstructionPlane {
            get {
                if (Children != null) {
                    foreach (var g in Children)
                        if (g is VPGAConstructionPlane)
                            return g as VPGAConstructionPlane;
                }
                return null;
            }
        }



        public EditableConstructionPlaneCmd(GraphNode parent) : base(parent) {
        }

        /// <summary>
        /// Each selected object becomes an input with a selection group of its own, which
        /// ExecuteInternal matches back to the object by its identifier.
        /// </summary>
        public EditableConstructionPlaneCmd(GraphNode parent, IwTArray<AbsGeometricObject> selectedObjects) : base(parent) {
            // Inputs and selection groups are added in the same order, one of each per object, and
            // ExecuteInternal later resolves each group back to its object through
            // TopLevelObjectUniqueGUID.
            ExternalSelection = new ExternalSelectionsList();
            foreach (AbsGeometricObject selectedObject in selectedObjects) {
                AddInput(selectedObject);
                ExternalSelection.SelectionGroups.Add(BrepOperandTools.CreateSelectionGroup(selectedObject));
            }
        }

        #region IAToolCommand implementation

        public static string GetToolTip() {
            return "Create a New Construction Plane";
        }


        public static string GetCommandName() {
            return "Construction Plane";
        }

        public static string GetURI24Resource() {
            return "avares://PowerSurfacingStudio/Resources/TopLevel/ConstructionPlane_24.png";
        }

        public static string GetURI32Resource() {
            return "avares://PowerSurfacingStudio/Resources/TopLevel/ConstructionPlane_32.png";
        }

        public override string GetTypeName() {
            return GetCommandName();
        }


        /// <summary>
        /// Uses the 24-pixel icon; the 32-pixel resource is only reachable through the static
        /// getter.
        /// </summary>
        public override Uri GetURI() {
            return new Uri(GetURI24Resource());
        }

        // override this function in a command subclass! Return the IwTArray of type System.Type for DBObjects that this class should filter to
        // when importing geometry. It's import to make sure the list of Type passed in sub object filter types list corresponds to the main
        // object list.
        public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes) {
            IwTArray<Type> mainTypes = new IwTArray<Type>();
            mainTypes.Add(typeof(VPGARealBrepObject));
            mainTypes.Add(typeof(VPGASketchObject));
            subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
            // The filter list is index-aligned with mainTypes: the first Face entry pairs with
            // VPGARealBrepObject and the second with VPGASketchObject.
            subObjectFilterTypes.Add(IwSubObjectFilterType.Face);
            subObjectFilterTypes.Add(IwSubObjectFilterType.Face);
            return mainTypes;
        }


        #endregion

        /// <summary>
        /// Mirrors the flag into Global.DynamicModeActive only when it actually changes; setting
        /// the same value again leaves the global untouched.
        /// </summary>
        public override bool DynamicPlacementMode {
            get { return m_dynamicPlacementMode; }
            set {
                if (m_dynamicPlacementMode == value)
                    return;
                m_dynamicPlacementMode = value;

                if (value == false) {
                    Global.DynamicModeActive = false;
                }

                if (value == true) {
                    Global.DynamicModeActive = true;
                }
            }
        }




        public override bool ShouldEditOnSelection() {
            return false;
        }


        public override IwTArray<string> GetSelectionListNames() {
            return new IwTArray<string> { "Defining Objects" };
        }


        /// <summary>
        /// Clearing DisableCommandUpdateMethod here matters because UpdateCommandIfInvalid returns
        /// without rebuilding while it is set, so a parameter edit would otherwise not move the
        /// plane.
        /// </summary>
        public override void OnPropertyChange(object sender, PropertyChangedEventArgs e) {
            base.OnPropertyChange(sender, e);

            DisableCommandUpdateMethod = false;

            Invalidate(ValidationTypes.Geometry);

            Global.RepaintAllViews();
        }

        public override void Evaluate() {
            UpdateCommandIfInvalid();
        }


        public override void Invalidate(ValidationTypes flagsToInvalidate) {
            base.Invalidate(flagsToInvalidate);
        }



        /// <summary>
        /// Rebuilds only when the geometry flag is invalid and updates are not disabled. Validate
        /// runs after PublicExecuteInternal, so a second Evaluate with no new change does nothing.
        /// </summary>
        public override void UpdateCommandIfInvalid() {
            if (!IsValid(ValidationTypes.Geometry)) {
                if (DisableCommandUpdateMethod)
                    return;

                PublicExecuteInternal();
                Validate(ValidationTypes.Geometry);
            }
        }





        /// <summary>
        /// Derives the plane's placement, applies the offset and rotation parameters, and writes
        /// the result to the child plane. Only when some branch sets success is the plane changed;
        /// otherwise it keeps its previous placement and the method still returns a None result.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal() {
            var plane = ConstructionPlane;
            var inputs = GetInputs<VPGAConstructionPlane>();
            // probably better to use an Owned object, not a child, for undo. But it means having to maintain creating and deleting the ConstructionPlane if the
            // dependency input is deleted by an UNDO. That can be really thorny, because ConstructionPlane may not be at quite the same place in its command graph after an undo
            // that it was at before an UNDO (ie VPGAConstructionplane.OwningPart). And if ConstructionPlane is one of the inputs to the command, how can it exsist at both places, or even
            // none.
            if (plane == null) {
                // A new plane starts at the world origin with X along (1,0,0) and Y along (0,1,0).
                var pos = new IwAxis2Placement();
                pos.SetCanonical(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
                plane = new VPGAConstructionPlane(this, null, pos);
                // With exactly one construction plane input, the new plane copies its display
                // domain. If that input has a sketch container output, a new container under the
                // same part is created with a sketch object built from that sketch, and it is
                // attached as an output of the new plane.
                if (inputs.Size == 1) {
                    var oConstructionPlane = inputs[0];
                    plane.UVDomainToDisplay = oConstructionPlane.UVDomainToDisplay;
                    var skeCmd = oConstructionPlane.GetSingleOutput<SketchContainerCmd>();
                    if (skeCmd != null) {
                        var sc = new SketchContainerCmd(skeCmd.OwningPart); // sketch container can't be top level
                        var sk = new VPGASketchObject(sc, skeCmd.SketchObject);
                        plane.AddOutput(sc);
                    }
                }
            }

            IwAxis2Placement placement = plane.NodePlacement;


            bool success = false;
            IwMatrix defaultOwnerMat = null; // placement default might be the local coord space of an object - the selection was on
            // Taken when exactly one construction plane is an input and the first selection group
            // carries no tags, meaning the plane itself was picked rather than a point on it. This
            // reads FirstElement of the selection groups, so it relies on ExternalSelection
            // holding at least one group.
            if (inputs is not null && inputs.Size == 1 && ExternalSelection.SelectionGroups.FirstElement.SelectionTags.Size == 0) {
                placement = inputs[0].NodePlacement;
                success = true;
            }
            else {
                var currInputs = GetInputs();
                IwCoreContext coreContextOfInput = null;
                // Walks up from this node to the nearest IwCoreContext and adds any object named
                // by a selection group that is not already an input. Only that first context is
                // searched; the loop stops there even if no group matched.
                for (GraphNode n = this; n != null; n = n.Parent) {
                    coreContextOfInput = n as IwCoreContext;
                    if (coreContextOfInput != null) {
                        foreach (var sg in ExternalSelection.SelectionGroups) {
                            var gn = coreContextOfInput.GetChildByGuid(sg.TopLevelObjectUniqueGUID);
                            if (gn != null && Enumerable.Contains(currInputs, gn) == false)
                                currInputs.Add(gn);
                        }
                        break;
                    }
                }



                // Each group is tried against construction plane, face group, mesh and then brep
                // or sketch in turn; a later match in the same pass overwrites the placement set
                // by an earlier one. A break ends the search for all remaining groups.
                foreach (var sg in ExternalSelection.SelectionGroups) {
                    var cpObj = FindConstructionPlaneOfSelGroup(sg, currInputs);
                    if (cpObj != null) {
                        defaultOwnerMat = null;
                        // The first tag's parameters are treated as a point in that plane's local
                        // frame and moved into world space to become the new origin.
                        placement = cpObj.NodePlacement;
                        var point = sg.SelectionTags.FirstElement.Parameters;
                        point = placement.TransformPoint(point);
                        placement.Origin = point;
                        success = true;
                        plane.IsFrozen = true;
                    }

                    var faceGroupObj = FindFaceGroupObjectOfSelGroup(sg, currInputs);
                    if (faceGroupObj != null) {
                        var mfg = faceGroupObj.GetMeshFaceGroup();
                        // Only face groups whose implicit surface is an ImplicitPlane are used;
                        // other surfaces leave the placement unchanged.
                        if (mfg.ImplicitSurface != null) {
                            var eisp = mfg.ImplicitSurface as ImplicitPlane;
                            if (eisp != null) {
                                defaultOwnerMat = null;
                                placement = eisp.Placement;
                                var dom = eisp.Domain;
                                plane.UVDomainToDisplay = dom;
                                success = true;
                                plane.IsFrozen = true;
                            }
                        }
                    }

                    var meshObj = FindMeshObjectOfSelGroup(sg, currInputs);
                    // Skipped once any earlier branch has set IsFrozen, so a plane fixed by a face
                    // group, a brep face or a construction plane is not refitted to mesh faces.
                    if (meshObj != null && plane.IsFrozen == false) {
                        success = true;
                        // might be trimmed, can still be on mesh vertex!
                        if (meshObj.MeshExec.CurrentSelection == null) {
                            // success is already true here, so with no current selection the plane
                            // keeps its existing placement for this group.
                            continue;
                        }
                        var selected = meshObj.MeshExec.CurrentSelection.GetSelectedIds();

                        // The selected identifiers go through ConvertIDsToIndices before they are
                        // used as face indices in the calls below.
                        IwMesh.ConvertIDsToIndices(selected);
                        var indicesOfVertices = meshObj.Mesh.GetVertexIndicesOfFaceIndices(selected);
                        // The fit runs only when more than three vertex indices come back; with
                        // three or fewer, success stays true but the placement is not changed.
                        if (indicesOfVertices.Size > 3) {
                            var facePoints = new IwTArray<IwVector3d>();
                            foreach (var vi in indicesOfVertices)
                                facePoints.Add(meshObj.Mesh.VertexPoints[vi]);
                            var implicitPlane = IwGeometryUtilities.BestFitPlane(facePoints);
                            var avgNormal = meshObj.Mesh.GetAverageNormalOfFaces(selected);
                            var planeZaxis = implicitPlane.Placement.ZAxis;

                            // The best-fit plane's normal sign is arbitrary, so it is flipped when
                            // it points against the average normal of the selected faces, keeping
                            // Z on the side the faces face.
                            if (planeZaxis.Dot(avgNormal) < 0)
                                implicitPlane.Axis = -implicitPlane.Axis;


                            placement = implicitPlane.Placement;
                            defaultOwnerMat = null;
                            IwExtent2d dom = new IwExtent2d();
                            dom.Init();
                            foreach (var v in facePoints) {
                                dom.AddPoint2d(placement.InvertPoint2d(v));
                            }
                            success = true;
                            plane.IsFrozen = true;
                            break;
                        }
                    }

                    var brepObj = FindPartObjectOfSelGroup(sg, currInputs);
                    if (brepObj != null) {
                        // Brep geometry is in the object's local space. This matrix is kept so
                        // that, after the search, the chosen placement is mapped to world space.
                        // Every other branch clears it.
                        defaultOwnerMat = brepObj.AuthoredWorldTransformMatrix;
                        var sels = brepObj.Brep.GetFacesInSelectionGroup(sg);
                        // With exactly one selected face, a planar face gives a placement centred
                        // on it, and any other surface gives a frame at the picked point.
                        if (sels != null && sels.Size == 1) {
                            var face = sels[0].Item1;
                            if (face.Surface is IwBSPlane) {
                                var plane2 = face.Surface as IwBSPlane;
                                if (plane2 != null) {
                                    placement = plane2.Position;

                                    IwTArray<IwVector3d> polygon2 = new IwTArray<IwVector3d>();
                                    double isSolid = 0, area = 0;
                                    IwVector3d normal = default;
                                    IwVector3d centroid = default;
                                    face.ComputeProperties(new IwVector3d(0, 0, 0), out isSolid, out area, out normal, out centroid, polygon2, 0.0, 10.0);
                                    IwVector3d projPoint = default;
                                    // The face centroid is projected onto the plane so the origin
                                    // sits inside the face rather than at the surface's own
                                    // origin.
                                    IwGeometryUtilities.PointProjectToPlane(centroid, placement.Origin, placement.ZAxis, out projPoint);
                                    placement.Origin = projPoint;
                                    // If the face's shell does not bound the brep's infinite
                                    // region, the Y axis is negated. With X unchanged, this
                                    // reverses Z, so the normal flips for faces of inner shells.
                                    if (face.UpwardFaceuse.Shell.Region != face.Brep.InfiniteRegion)
                                        placement = new IwAxis2Placement(placement.Origin, placement.XAxis, -placement.YAxis);
                                    success = true;
                                    plane.IsFrozen = true;
                                    break;
                                }
                            }
                            var face2 = face.Surface;
                            var uv = sg.SelectionTags.FirstElement.Parameters;
                            IwVector2d where = new IwVector2d(uv.x, uv.y);
                            IwVector3d pt = default, uderiv = default, vderiv = default;
                            // The first tag's parameters are read as a (u, v) surface point. The
                            // point and its two derivatives become the origin and the X and Y
                            // directions, giving a tangent frame at the click.
                            face2.Evaluate1stDerivatives(where, true, true, out pt, out uderiv, out vderiv);
                            success = true;

                            placement = new IwAxis2Placement(pt, uderiv, vderiv);
                            plane.IsFrozen = true;
                            continue;
                        }
                        else {
                            var selection = brepObj.Brep.GetEdgesInSelectionGroup(sg);
                            if (selection != null && selection.Size >= 1) {
                                // A single edge that is already an ellipse, or that can be turned
                                // into an analytic ellipse, uses that curve's position, so the
                                // plane lies in the curve and centres on it. These two exits do
                                // not set IsFrozen.
                                if (selection.Size == 1) {
                                    var edge = selection.FirstElement.Item1;
                                    var curve = edge.Curve;
                                    var ellipse = curve as IwBSEllipse;
                                    if (ellipse != null) {
                                        placement = ellipse.Position;
                                        success = true;
                                        break;
                                    }
                                    IwCurve newCurve = null;
                                    curve.CreateAnalyticCurve(edge.Interval, out newCurve);
                                    if (newCurve != null) {
                                        IwBSEllipse e = newCurve as IwBSEllipse;
                                        if (e != null) {
                                            placement = e.Position;
                                            success = true;
                                            break;
                                        }
                                    }

                                }

                                // Each edge curve is copied and trimmed to its edge interval
                                // before fitting, so the brep's own curves are left untouched and
                                // only the used spans count.
                                var edgesIterated = new IwTArray<IwCurve>();
                                foreach (var edge in selection) {
                                    var e = edge.Item1;
                                    e.Curve.Copy(out var copyOfCurve);
                                    var trimInterval = e.Interval;
                                    copyOfCurve.Trim(ref trimInterval);
                                    edgesIterated.Add(copyOfCurve);
                                }
                                // The fit tolerance is ten times the brep tolerance. If no plane
                                // can be made, the next selection group is tried.
                                IwSurface.CreatePlaneWith3DCurves(edgesIterated, brepObj.Brep.Tolerance * 10, out IwSurface planeSurf,
                                    new IwTArray<int>(), new IwTArray<IwCurve>(), new IwTArray<IwOrientationType>());
                                if (planeSurf == null)
                                    continue;
                                placement = planeSurf.Position;
                                success = true;
                                plane.IsFrozen = true;
                                break;

                            }
                            // Reached only when the group names a brep but selects neither exactly
                            // one face nor any edges.
                            IwAssert.Fails();
                        }
                    }
                    else {
                        var sko = FindSketchObjectOfSelGroup(sg, currInputs);
                        if (sko != null) {
                            var clickedPoints = sko.Sketch.GetSketchVerticesInSelectionGroup(sg);
                            // Exactly two picked vertices are needed. X runs from the first to the
                            // second, and the sketch normal goes in the slot that receives the Y
                            // axis elsewhere in this method, so the plane contains both points and
                            // stands perpendicular to the sketch.
                            if (clickedPoints != null && clickedPoints.Size == 2) {
                                var pt1 = clickedPoints[0].Item1.Get3DPoint();
                                var pt2 = clickedPoints[1].Item1.Get3DPoint();
                                var xDir = pt2 - pt1;
                                var origin = pt1;
                                var skPlacement = sko.Sketch.SketchPlane;
                                var zDir = skPlacement.ZAxis;
                                placement = new IwAxis2Placement(origin, xDir, zDir);
                                defaultOwnerMat = null;
                                success = true;
                                plane.IsFrozen = true;
                            }
                        }
                    }
                }
            }
            if (success == true) {
                if (defaultOwnerMat != null) {
                    // Transforming the origin and the axis tips, then subtracting the new origin,
                    // keeps translation out of the axis directions. With a pure shift of (5,0,0),
                    // origin (0,0,0) becomes (5,0,0) and X tip (1,0,0) becomes (6,0,0), so X stays
                    // (1,0,0).
                    var o = defaultOwnerMat.TransformPoint(placement.Origin);
                    var x = defaultOwnerMat.TransformPoint(placement.Origin + placement.XAxis) - o;
                    var y = defaultOwnerMat.TransformPoint(placement.Origin + placement.YAxis) - o;
                    placement = new IwAxis2Placement(o, x, y);
                }

                // The placement is stored before the offsets and rotations are applied, so
                // OriginalPlanePlacement holds the frame derived from the selection alone.
                plane.OriginalPlanePlacement = placement;
                // With PlaneOffset 2 and XOffset 1, the origin moves 2 along the plane normal and
                // 1 along its X axis.
                placement.Origin = placement.Origin + PlaneOffset.DistanceInUnits * placement.ZAxis + XOffset.DistanceInUnits * placement.XAxis + YOffset.DistanceInUnits * placement.YAxis;

                // The display domain is sized to about 75 screen pixels on each side of the
                // origin. For example, a pixel size of 0.1 gives a square from -7.5 to 7.5. A
                // non-finite or non-positive size keeps the domain already set.
                var unitSize = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(placement.Origin);
                if (Double.IsFinite(unitSize) && unitSize > 0) {
                    var domScaleTo = unitSize * 75;
                    plane.UVDomainToDisplay = new IwExtent2d(new IwVector2d(-domScaleTo, -domScaleTo), new IwVector2d(domScaleTo, domScaleTo));
                }

                // The rotations run in the order Z, X, then Y, each about an axis through the
                // origin. Each axis is read after the previous rotation, so reordering these lines
                // gives a different frame.
                placement.RotateAboutAxisAtPointDegrees(ZRotationAngle.InDegrees(), placement.Origin, placement.ZAxis);
                placement.RotateAboutAxisAtPointDegrees(XRotationAngle.InDegrees(), placement.Origin, placement.XAxis);
                placement.RotateAboutAxisAtPointDegrees(YRotationAngle.InDegrees(), placement.Origin, placement.YAxis);

                plane.NodePlacement = placement;
                plane.UpdateBrep();

                // The plane, this command and everything downstream of both are invalidated so
                // that dependent geometry rebuilds from the new placement.
                plane.Invalidate(ValidationTypes.Geometry);
                Invalidate(ValidationTypes.SubObjectSelection | ValidationTypes.Geometry);
                InvalidateForward(ValidationTypes.Geometry);
                plane.InvalidateForward(ValidationTypes.Geometry);
            }
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }


        /// <summary>
        /// Linear scan over the given nodes that returns the first construction plane whose
        /// identifier matches the group's top-level object, or null. The four other Find methods
        /// below follow the same pattern with a different type.
        /// </summary>
        private VPGAConstructionPlane FindConstructionPlaneOfSelGroup(IwSelectionGroup selGroup, IwTArray<GraphNode> objects) {
            foreach (GraphNode obj in objects) {
                var cpObj = obj as VPGAConstructionPlane;
                if (cpObj != null && cpObj.UniqueGUID == selGroup.TopLevelObjectUniqueGUID) {
                    return cpObj;
                }
            }
            return null;
        }

        private VPGAMeshFaceGroupObject FindFaceGroupObjectOfSelGroup(IwSelectionGroup selGroup, IwTArray<GraphNode> objects) {
            foreach (GraphNode obj in objects) {
                var mfgObj = obj as VPGAMeshFaceGroupObject;
                if (mfgObj != null && mfgObj.UniqueGUID == selGroup.TopLevelObjectUniqueGUID) {
                    return mfgObj;
                }
            }
            return null;
        }

        private VPGAMeshObject FindMeshObjectOfSelGroup(IwSelectionGroup selGroup, IwTArray<GraphNode> objects) {
            foreach (GraphNode obj in objects) {
                var mObj = obj as VPGAMeshObject;
                if (mObj != null && mObj.UniqueGUID == selGroup.TopLevelObjectUniqueGUID) {
                    return mObj;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches only VPGARealBrepObject, which is the type ExecuteInternal uses to select
        /// between the face and edge path and the sketch path.
        /// </summary>
        private VPGARealBrepObject FindPartObjectOfSelGroup(IwSelectionGroup selGroup, IwTArray<GraphNode> objects) {
            foreach (GraphNode obj in objects) {
                var prtObj = obj as VPGARealBrepObject;
                if (prtObj != null && prtObj.UniqueGUID == selGroup.TopLevelObjectUniqueGUID) {
                    return prtObj;
                }
            }
            return null;
        }


        /// <summary>
        /// Called only when no brep matched, so a group resolves to a sketch only if its identifier
        /// names no brep among the given nodes.
        /// </summary>
        private VPGASketchObject FindSketchObjectOfSelGroup(IwSelectionGroup selGroup, IwTArray<GraphNode> objects) {
            foreach (GraphNode obj in objects) {
                var sketObj = obj as VPGASketchObject;
                if (sketObj != null && sketObj.UniqueGUID == selGroup.TopLevelObjectUniqueGUID) {
                    return sketObj;
                }
            }
            return null;
        }


    }
}
