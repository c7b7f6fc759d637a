/*
 * Holds the ribbon commands for the subdivision-surface modeling UI as static fields, along with
 * read-only static properties that resolve the object being edited into a typed object and its
 * executive. Every property reads Global.CurrentEditingObject each time it is accessed and keeps
 * no cache, so a result always matches whatever object is being edited at that moment. Each typed
 * property uses an "as" cast, so it returns null when nothing is being edited or the object is a
 * different kind. The executive properties check their object for null before reaching into it,
 * which lets callers test a single result for null instead of chaining their own checks.
 */
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelLibrary;
using Teltazo.WPFCommon;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphics;
using Teltazo.NamedManager;
using WPFSubD.PropertyEditors;
using System.Xaml;
using System.Linq.Expressions;

namespace Teltazo.WPFSubD
{
    public partial class UISubDModelingCommands
    {
        /// <summary>
        /// The constructor has nothing to set up because all of the class's state is static, so
        /// creating an instance neither creates nor resets any command.
        /// </summary>
        public UISubDModelingCommands()
        {

        }

        /// <summary>
        /// These command fields are static, so one set is shared across the whole application
        /// rather than per instance. Being reference fields with no initializer, each one is null
        /// until something assigns it.
        /// </summary>
        private static RibbonCommand subDSmoothCommand;
        private static RibbonCommand bakeTweakToLevelOfDetailCommand;
        private static RibbonCommand drawEdgesOnCommand;
        /// <summary>
        /// Shader display modes for the viewport: a default SubD shader, analysis shaders (zebra,
        /// draft angle, curvature, distance), and Phong and HDRI shading.
        /// </summary>
        private static RibbonCommand shaderDisplaySubDDefaultCmd;
        private static RibbonCommand shaderDisplaySubDZebraCmd;
        private static RibbonCommand shaderDisplaySubDDraftAngleCmd;
        private static RibbonCommand shaderDisplaySubDCurvatureCmd;
        private static RibbonCommand shaderDisplaySubDDistanceCmd;
        private static RibbonCommand shaderDisplayPhongCmd;
        private static RibbonCommand shaderDisplayHDRICmd;
        /// <summary>
        /// View commands: zoom to all, the six axis views plus an isometric view, and zoom or view
        /// to the current selection.
        /// </summary>
        private static RibbonCommand zoomAllRibbonCmd;
        private static RibbonCommand frontViewRibbonCmd;
        private static RibbonCommand topViewRibbonCmd;
        private static RibbonCommand rightViewRibbonCmd;
        private static RibbonCommand leftViewRibbonCmd;
        private static RibbonCommand bottomViewRibbonCmd;
        private static RibbonCommand backViewRibbonCmd;
        private static RibbonCommand isoViewRibbonCmd;
        /// <summary>
        /// Rotation commands come in matched pairs. Each axis (Z, horizontal, vertical) has one
        /// command for the positive step and one for the negative step, as the 10 and Neg10 names
        /// show.
        /// </summary>
        private static RibbonCommand zRotate10ViewRibbonCmd;
        private static RibbonCommand zRotateNeg10ViewRibbonCmd;
        private static RibbonCommand horizRotate10ViewRibbonCmd;
        private static RibbonCommand horizRotateNeg10ViewRibbonCmd;
        private static RibbonCommand vertRotate10ViewRibbonCmd;
        private static RibbonCommand vertRotateNeg10ViewRibbonCmd;
        private static RibbonCommand zoomSelectedRibbonCmd;
        private static RibbonCommand viewToSelectedRibbonCmd;
        private static RibbonCommand flipSelectedFacesCommand;
        private static RibbonCommand flipAllFacesCommand;
        private static RibbonCommand quickSliceCommand;
        private static RibbonCommand faceHingeCommand;
        private static RibbonCommand faceCutCommand;
        private static RibbonCommand insertEdgesCommand;
        /// <summary>
        /// Orientation modes: geometry, screen, lock and world.
        /// </summary>
        private static RibbonCommand geomOrientRibbonCmd;
        private static RibbonCommand screenOrientRibbonCmd;
        private static RibbonCommand lockOrientRibbonCmd;
        private static RibbonCommand worldOrientRibbonCmd;
        /// <summary>
        /// Selection modes for faces, face clusters, edges, vertices, constraints, edge rings, edge
        /// loops, face rings, elements or everything. The fields that follow change an existing
        /// selection: select all, expand, shrink, invert, partial loop and creases.
        /// </summary>
        private static RibbonCommand faceSelectionRibbonCmd;
        private static RibbonCommand faceClusterSelectionRibbonCmd;
        private static RibbonCommand edgeSelectionRibbonCmd;
        private static RibbonCommand vertexSelectionRibbonCmd;
        private static RibbonCommand constraintSelectionRibbonCmd;
        private static RibbonCommand edgeRingSelectionRibbonCmd;
        private static RibbonCommand edgeLoopSelectionRibbonCmd;
        private static RibbonCommand faceRingSelectionRibbonCmd;
        private static RibbonCommand elementSelectionRibbonCmd;
        private static RibbonCommand allSelectionRibbonCmd;
        private static RibbonCommand geomObjectSelectAllCommand;
        private static RibbonCommand expandSelectionCommand;
        private static RibbonCommand shrinkSelectionCommand;
        private static RibbonCommand geomObjSelectInvertCommand;
        private static RibbonCommand selectPartialLoopCommand;
        private static RibbonCommand selectCreasesCommand;
        /// <summary>
        /// Display toggles that switch between showing the SubD surface, the control mesh or the
        /// cage, and that show or hide faces, edges, vertices and polygons.
        /// </summary>
        private static RibbonCommand displaySubdToggleRibbonCmd;
        private static RibbonCommand displaySubdRibbonCmd;
        private static RibbonCommand displayControlRibbonCmd;
        private static RibbonCommand displaySubdCageRibbonCmd;
        private static RibbonCommand showFacesRibbonCmd;
        private static RibbonCommand showEdgesRibbonCmd;
        private static RibbonCommand showVerticesRibbonCmd;
        private static RibbonCommand showPolygonsRibbonCmd;
        private static RibbonCommand endEditingCommand;
        private static RibbonCommand surfaceBoundaryCommand;
        private static RibbonCommand clearFaceGroupsCommand;
        private static RibbonCommand clearAllFaceGroupsCommand;
        private static RibbonCommand repositionObjectCommand;
        private static RibbonCommand geomRemoveCommand;
        /// <summary>
        /// Sewing and cleanup commands: sewing and unsewing, isolating open edges and
        /// self-intersections, hiding and unhiding faces, and filling lamina loops.
        /// </summary>
        private static RibbonCommand subDSewGroupCommand;
        private static RibbonCommand subDSewCommand;
        private static RibbonCommand subDSewSelectedCommand;
        private static RibbonCommand subDUnSewSelectedCommand;
        private static RibbonCommand subDIsolateOpenEdgesCommand;
        private static RibbonCommand subDIsolateSelfIntersectionsCommand;
        private static RibbonCommand subDHideFacesCommand;
        private static RibbonCommand subDUnHideSelectedFacesCommand;
        private static RibbonCommand subDUnHideAllFacesCommand;
        private static RibbonCommand subDQuadFillLaminaLoopsCommand;
        private static RibbonCommand subDFillLaminaLoopsCommand;
        /// <summary>
        /// Symmetry commands that add geometry to a symmetry, take it off, remove it, unify it,
        /// edit its plane, toggle its display and create planar, rotational or grouped symmetry.
        /// </summary>
        private static RibbonCommand subDAddToSymmetryCommand;
        private static RibbonCommand subDOffSymmetryPlaneCommand;
        private static RibbonCommand removeSymmetryCommand;
        private static RibbonCommand unifySymmetryCommand;
        private static RibbonCommand editSymmetryPlaneCommand;
        private static RibbonCommand toggleSymmetryDisplayCommand;
        private static RibbonCommand subDCreateSymmetryCommand;
        private static RibbonCommand subDCreateRotationalSymmetryCommand;
        private static RibbonCommand subDCreateSymmetryGroupCommand;
        /// <summary>
        /// Topology and shape editing commands: extrude, inset, extend, bridge, thicken, push along
        /// the normal, bevel, chamfer, connect, relax, subdivide, and twist, bend or taper.
        /// </summary>
        private static RibbonCommand subDExtrudeCommand;
        private static RibbonCommand subDInsetCommand;
        private static RibbonCommand subDExtendCommand;
        private static RibbonCommand subDBridgeCommand;
        private static RibbonCommand subDThickenCommand;
        private static RibbonCommand subDNormalPushCommand;
        private static RibbonCommand subDConstraintOffsetCommand;
        private static RibbonCommand subDBevelCommand;
        private static RibbonCommand subDMakeEdgeCornerCommand;
        private static RibbonCommand subDEdgeChamferCommand;
        private static RibbonCommand subDConnectCommand;
        private static RibbonCommand subDQuickConnectCommand;
        private static RibbonCommand relaxSelectedCommand;
        private static RibbonCommand curveSelectedCommand;
        private static RibbonCommand subDSubdivideSelectedCommand;
        private static RibbonCommand subDSubdivideAllCommand;
        private static RibbonCommand geomTwistCommand;
        private static RibbonCommand geomBendCommand;
        private static RibbonCommand geomTaperCommand;
        /// <summary>
        /// Edge sharpness and alignment commands: full or partial crease, smooth edge, coplanar
        /// alignment, reference editing and tangency override.
        /// </summary>
        private static RibbonCommand subDMakeCreaseEdgeCommand;
        private static RibbonCommand subDMakePartialCreaseEdgeCommand;
        private static RibbonCommand subDMakeSmoothEdgeCommand;
        private static RibbonCommand subDMakeCoPlanarAlignCommand;
        private static RibbonCommand subDEditReferenceCommand;
        private static RibbonCommand subDOverrideTangencyCommand;
        private static RibbonCommand geomDeleteCommand;
        private static RibbonCommand geomFaceGroupWithAngleCommand;
        private static RibbonCommand geomExtractCommand;
        private static RibbonCommand geomExtractAndDeleteCommand;
        /// <summary>
        /// Level-of-detail commands. Off and One through Four each pick a level, and the rest
        /// remove all levels, clear the current level, subdivide to it or remove it from the
        /// selection.
        /// </summary>
        private static RibbonCommand levelOfDetailGroupCommand;
        private static RibbonCommand levelOfDetailOffCommand;
        private static RibbonCommand levelOfDetailOneCommand;
        private static RibbonCommand levelOfDetailTwoCommand;
        private static RibbonCommand levelOfDetailThreeCommand;
        private static RibbonCommand levelOfDetailFourCommand;
        private static RibbonCommand levelOfDetailRemoveAllCommand;
        private static RibbonCommand levelOfDetailClearCurrentLevelCommand;
        private static RibbonCommand levelOfDetailSubdivideToCurrentLevelCommand;
        private static RibbonCommand levelOfDetailRemoveFromSelectedCommand;
        private static RibbonCommand polyCheckCommandMode;
        private static RibbonCommand geomInsertCommand;
        private static RibbonCommand endCommandCommand;
        /// <summary>
        /// Undo, redo and collapse all act on the command stack. endCommandCommand ends the active
        /// command.
        /// </summary>
        private static RibbonCommand undoCommand;
        private static RibbonCommand redoCommand;
        private static RibbonCommand collapseCommandStackCommand;
        private static RibbonCommand subdivideAroundHoleCommand;
        private static RibbonCommand subDQuadFillCommand;
        private static RibbonCommand resizeObjectCommand;
        private static RibbonCommand coPlanarEdgeRemovalCommand;
        private static RibbonCommand subDTopoCleanupCommand;
        private static RibbonCommand subDSpinEdgeCommand;
        private static RibbonCommand removeBrepReferenceCommand;
        /// <summary>
        /// Constraint commands that tie geometry to one face, two faces, parallel planes, an edge
        /// or a vertex, plus commands that clear reference surfaces, remove all Brep constraints
        /// and toggle the visibility of Brep references.
        /// </summary>
        private static RibbonCommand constrainToFaceCommand;
        private static RibbonCommand constrainToTwoFacesCommand;
        private static RibbonCommand constrainToOneFaceCommand;
        private static RibbonCommand constrainToParallelPlanesCommand;
        private static RibbonCommand constrainToEdgeCommand;
        private static RibbonCommand constrainToVertexCommand;
        private static RibbonCommand subDClearReferenceSurfacesCommand;
        private static RibbonCommand subDRemoveAllBrepConstraintsCommand;
        private static RibbonCommand subDToggleBrepReferenceVisibilityCommand;

        /// <summary>
        /// This is a saved SubD object we use to transfer between objects
        /// </summary>
        private static VPGASubDObject m_savedSubD = null;

        /// <summary>
        /// Commands that bring in outside geometry as references or constraints: Breps, surfaces,
        /// imported references, planes and curves. The same group also covers updating a surface
        /// constraint, building constraint geometry from a sketch, snapping to a plane, and setting
        /// the construction plane.
        /// </summary>
        private static RibbonCommand subDAddBrepAsReferenceCommand;
        private static RibbonCommand subDAddSurfaceAsReferenceCommand;
        private static RibbonCommand subDImportReferenceCommand;
        private static RibbonCommand subDAddPlaneAsConstraintCommand;
        private static RibbonCommand subDAddCurveAsConstraintCommand;
        private static RibbonCommand subDUpdateSurfaceConstraintCommand;
        private static RibbonCommand subDCreateConstraintGeometryFromSketchCommand;
        private static RibbonCommand subDSnapGeometryToPlaneCommand;
        private static RibbonCommand subDSetConstructionPlaneCommand;
        private static RibbonCommand subDMakePlanarCommand;
        private static RibbonCommand subDAlignGroupCommand;

        /// <summary>
        /// This applies a new property object to our selected edges
        /// </summary>
        public static RibbonCommand subDSetPropertiesCommand = null;

        /// <summary>
        /// Alignment commands that make the selection planar on X, Y or Z, make it linear,
        /// parallel, perpendicular or of equal length, set an angle or a length, or align it to an
        /// axis.
        /// </summary>
        private static RibbonCommand subDMakeXPlanarCommand;
        private static RibbonCommand subDMakeYPlanarCommand;
        private static RibbonCommand subDMakeZPlanarCommand;
        private static RibbonCommand subDMakeLinearAlignCommand;
        private static RibbonCommand subDMakeParallelAlignCommand;
        private static RibbonCommand subDMakePerpendicularAlignCommand;
        private static RibbonCommand subDMakeEqualLengthAlignCommand;
        private static RibbonCommand subDSetAngleAlignCommand;
        private static RibbonCommand subDSetLengthDistCommand;
        private static RibbonCommand subDMakeXAxisAlignCommand;
        private static RibbonCommand subDMakeYAxisAlignCommand;
        private static RibbonCommand subDMakeZAxisAlignCommand;

        /// <summary>
        /// Element-level edits: glue edges, merge vertices, make a shape conical, circular, linear,
        /// planar, triangular or quad, set material IDs, and remove all Brep tweaks.
        /// </summary>
        private static RibbonCommand glueEdgesCommand;
        private static RibbonCommand subDMergeVerticesCommand;
        private static RibbonCommand subDMakeConicalCommand;
        private static RibbonCommand subDMakeCircularCommand;
        private static RibbonCommand subDMakeLinearCommand;
        private static RibbonCommand setMaterialIdsCommand;
        private static RibbonCommand subDMakeFacePlanarCommand;
        private static RibbonCommand subDMakeTriangularCommand;
        private static RibbonCommand subDMakeQuadCommand;
        private static RibbonCommand brepTweakRemoveAllCommand;
        /// <summary>
        /// Commands that open tool settings: selection filters, HDRI settings, section options, the
        /// SubD checker, the vertex editor, history, the advanced triad and selection sets.
        /// </summary>
        private static RibbonCommand selectionFiltersCommand;
        private static RibbonCommand hdriSettingsCommand;
        private static RibbonCommand sectionOptionsCommand;
        private static RibbonCommand subDCheckerCommand;
        private static RibbonCommand vertexEditorCommand;
        private static RibbonCommand subDHistoryCommand;
        private static RibbonCommand advancedTriadCommand;
        private static RibbonCommand selectionSetsCommand;

        /// <summary>
        /// Yields null when nothing is being edited or the object is not a VPGASubDObject. Each
        /// read re-queries the global, so code that reads it twice can get two different results if
        /// the editing object changes in between.
        /// </summary>
        private static VPGASubDObject SubdObject
        {
            get { return (Global.CurrentEditingObject as VPGASubDObject); }
        }

        private static VPGAMeshObject MeshObject
        {
            get { return (Global.CurrentEditingObject as VPGAMeshObject); }
        }

        /// <summary>
        /// Returns null in two cases: no SubD object is being edited, or the SubD object has no
        /// SubDModelViewManager. That second case returns null even if SubDExec itself is set. The
        /// null check on SubdObject must come first, because otherwise reading SubDModelViewManager
        /// would throw. SubdObject is evaluated up to three times, and each evaluation casts the
        /// global again. For example, while a Brep is being edited, the first check sees null and
        /// returns null straight away.
        /// </summary>
        private static SubDExecutive SubdExecutive
        {
            get 
            {
                if (SubdObject == null) return null;
                if (SubdObject.SubDModelViewManager == null) return null;
                return SubdObject.SubDExec;
            }
        }

        /// <summary>
        /// Unlike the SubD executive, this one needs only a non-null mesh object; no view manager
        /// is checked. It reads the meshExecutive member directly.
        /// </summary>
        private static MeshExecutive MeshExecutive
        {
            get
            {
                if (MeshObject == null) return null;
                return MeshObject.meshExecutive;
            }
        }

        /// <summary>
        /// An "as" cast, like SubdObject, so it returns null unless the current editing object is a
        /// VPGABrepObject.
        /// </summary>
        private static VPGABrepObject BrepObject
        {
            get { return (Global.CurrentEditingObject as VPGABrepObject); }
        }

        /// <summary>
        /// Returns null when no Brep is being edited, and otherwise returns BrepExec without any
        /// further checks.
        /// </summary>
        private static BrepExecutive BrepExecutive
        {
            get
            {
                if (BrepObject == null) return null;
                return BrepObject.BrepExec;
            }
        }

        /// <summary>
        /// Returns the current editing object without a cast, whatever its concrete type, and
        /// returns null when nothing is being edited.
        /// </summary>
        private static AbstractGeomObject GeomObject
        {
            get { return (Global.CurrentEditingObject); }
        }

        /// <summary>
        /// Gives the base executive for any kind of geometry object, so callers that need only the
        /// shared AbstractExecutive can use it without first working out whether the object is a
        /// SubD, mesh or Brep. It returns null only when nothing is being edited.
        /// </summary>
        private static AbstractExecutive AbsExecutive
        {
            get
            {
                if (GeomObject == null) return null;
                return GeomObject.AbsExecutive;
            }
        }

    }
}
