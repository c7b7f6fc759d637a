/*
 * Declares the static UiCommand slots for the SubD modeling commands, grouped under header
 * comments. It also declares one saved VPGASubDObject slot and read-only properties that turn
 * Global.CurrentEditingObject into typed object and executive views. No field has an initializer,
 * so every slot reads null until something assigns it, and because the fields are static, each is
 * shared by all code using the class. The properties cache nothing: each access re-reads
 * Global.CurrentEditingObject, so the results follow whatever is being edited at that moment. A
 * type mismatch or a missing object comes back as null rather than as an exception.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubDModelingCommands
    {
        //  Header: Import...
        private static UiCommand importSubDReferenceBrepSketchCommand;
        /// <summary>
        /// Each UiCommand field holds only a reference, and declaring it creates no command object.
        /// Reading a slot before it is assigned yields null, and any member access on that null
        /// throws NullReferenceException.
        /// </summary>
        private static UiCommand importSubDReferenceGeometryCommand;

        // Header: Preview...
        private static UiCommand subDSmoothCommand;
        private static UiCommand bakeTweakToLevelOfDetailCommand;
        /// <summary>
        /// The preview slots are independent static fields. Assigning a new UiCommand to one of
        /// them, for example subDSmoothCommand, changes it for every reader at once and leaves its
        /// neighbours untouched.
        /// </summary>
        private static UiCommand drawEdgesOnCommand;

        // 'Shader Display' sub tables, includes Cavity Map
        private static UiCommand shaderDisplaySubDDefaultCmd;
        /// <summary>
        /// Ten shader display slots run from shaderDisplaySubDDefaultCmd to shaderDisplayHDRICmd.
        /// These fields record no choice among them, so this class does not store which shader is
        /// active.
        /// </summary>
        private static UiCommand shaderDisplaySubDZebraCmd;
        private static UiCommand shaderDisplaySubDDraftAngleCmd;
        private static UiCommand shaderDisplaySubDCurvatureCmd;
        private static UiCommand shaderDisplaySubDDistanceCmd;
        private static UiCommand shaderDisplayPhongCmd;
        private static UiCommand shaderDisplayNormalCmd;
        private static UiCommand shaderDisplayVertexNormalLinesCmd;
        private static UiCommand shaderDisplayCavityCmd;
        private static UiCommand shaderDisplayHDRICmd;

        // 'View Modes' Zoom, rotation
        private static UiCommand zoomAllRibbonCmd;
        private static UiCommand frontViewRibbonCmd;
        private static UiCommand topViewRibbonCmd;
        private static UiCommand rightViewRibbonCmd;
        private static UiCommand leftViewRibbonCmd;
        private static UiCommand bottomViewRibbonCmd;
        private static UiCommand backViewRibbonCmd;
        private static UiCommand isoViewRibbonCmd;
        private static UiCommand perspectiveToggleCmd;
        /// <summary>
        /// The rotation slots come in pairs whose names differ only by Neg, with one field per
        /// direction. Each direction is therefore a separate command reference that must be set on
        /// its own.
        /// </summary>
        private static UiCommand zRotate10ViewRibbonCmd;
        private static UiCommand zRotateNeg10ViewRibbonCmd;
        private static UiCommand horizRotate10ViewRibbonCmd;
        private static UiCommand horizRotateNeg10ViewRibbonCmd;
        private static UiCommand vertRotate10ViewRibbonCmd;
        private static UiCommand vertRotateNeg10ViewRibbonCmd;
        private static UiCommand zoomSelectedRibbonCmd;
        private static UiCommand viewToSelectedRibbonCmd;

        // 'Select Modes'
        private static UiCommand removeCoplanarSelectedFacesCommand;
        private static UiCommand flipSelectedFacesCommand;
        private static UiCommand flipAllFacesCommand;
        private static UiCommand quickSliceCommand;
        private static UiCommand faceHingeCommand;
        private static UiCommand faceCutCommand;
        private static UiCommand insertEdgesCommand;

        // 'Orient Modes' Local, Vertex Normals, Triad Lock, World
        private static UiCommand geomOrientRibbonCmd;
        /// <summary>
        /// There are four orientation slots, one per mode named in the header. Nothing in these
        /// declarations makes them mutually exclusive.
        /// </summary>
        private static UiCommand screenOrientRibbonCmd;
        private static UiCommand lockOrientRibbonCmd;
        private static UiCommand worldOrientRibbonCmd;

        // "Face Selection Modes" Parallel Planes, Continuous Tangency, Sketch Constraint Sync
        private static UiCommand faceSelectionRibbonCmd;

        // "Section Line Selection Modes" Section Line, Section Arc, Section Connected Edges, Section Edge,
        // Section Vertex
        private static UiCommand sectionLineSelectionRibbonCmd;
        private static UiCommand sectionArcSelectionRibbonCmd;
        private static UiCommand sectionConnectedEdgeSelectionRibbonCmd;
        private static UiCommand sectionEdgeSelectionRibbonCmd;
        private static UiCommand sectionVertexSelectionRibbonCmd;

        // "Edge Selection Modes" Polygon Edge, Vertex Normal Edge, Wire Edge, Patch Mesh Control Edge
        private static UiCommand edgeSelectionRibbonCmd;

        // "Vertex Selection Modes" Polygon Vertex, Vertex Normal, Lattice Point, Patch Point
        private static UiCommand vertexSelectionRibbonCmd;

        // "Primitve Selection Modes" Mesh Object, SubD, Brep, Geom Object
        private static UiCommand primitiveSelectionRibbonCmd;

        // "Selection Mode" Dimension, and Constraint
        private static UiCommand dimensionSelectionRibbonCmd;
        /// <summary>
        /// Face, edge, vertex and primitive selection each get a single field, even though their
        /// headers name several modes. Dimension and constraint selection get one field apiece, so
        /// here the count of fields matches the count of modes.
        /// </summary>
        private static UiCommand constraintSelectionRibbonCmd;

        // "Selection Cycle Modes" Edge Ring, Edge Loop, Face Ring, Element
        private static UiCommand edgeRingSelectionRibbonCmd;
        private static UiCommand edgeLoopSelectionRibbonCmd;
        private static UiCommand faceRingSelectionRibbonCmd;
        private static UiCommand elementSelectionRibbonCmd;

        // "Others"
        private static UiCommand allSelectionRibbonCmd;

        // 'Selection Tools'
        private static UiCommand geomObjectSelectAllCommand;
        private static UiCommand expandSelectionCommand;
        private static UiCommand shrinkSelectionCommand;
        private static UiCommand geomObjSelectInvertCommand;
        private static UiCommand selectPartialLoopCommand;
        private static UiCommand selectCreasesCommand;

        // 'Display'
        private static UiCommand displaySubdToggleRibbonCmd;
        /// <summary>
        /// The Display group declares both displaySubdToggleRibbonCmd and displaySubdRibbonCmd as
        /// distinct fields. Assigning one leaves the other null until it too is set.
        /// </summary>
        private static UiCommand displaySubdRibbonCmd;
        private static UiCommand displayControlRibbonCmd;
        private static UiCommand displaySubdCageRibbonCmd;
        private static UiCommand showDimensionsCmd;
        private static UiCommand showConstraintsCmd;
        private static UiCommand showFacesRibbonCmd;
        private static UiCommand showEdgesRibbonCmd;
        private static UiCommand showVerticesRibbonCmd;
        private static UiCommand showPolygonsRibbonCmd;

        // 'Edit Modes'
        private static UiCommand endEditingCommand;
        private static UiCommand cancelEditingCommand;

        // 'Face Groups'
        private static UiCommand surfaceBoundaryCommand;
        private static UiCommand clearFaceGroupsCommand;
        private static UiCommand clearAllFaceGroupsCommand;
        
        // 'Command Stack'
        private static UiCommand repositionObjectCommand;
        private static UiCommand geomRemoveCommand;

        // Sew
        private static UiCommand subDSewGroupCommand;
        /// <summary>
        /// The Sew header covers twelve slots, from subDSewGroupCommand through
        /// subDFillLaminaLoopsCommand. The hide and unhide face slots are among them.
        /// </summary>
        private static UiCommand subDSewCommand;
        private static UiCommand subDSewSelectedCommand;
        private static UiCommand subDUnSewSelectedCommand;
        private static UiCommand subDIsolateOpenEdgesCommand;
        private static UiCommand subDIsolateSelfIntersectionsCommand;
        private static UiCommand subDHideFacesCommand;
        private static UiCommand subDUnHideSelectedFacesCommand;
        private static UiCommand subDUnHideAllFacesCommand;
        private static UiCommand subDFaceFromLaminaLoopsCommand;
        private static UiCommand subDQuadFillLaminaLoopsCommand;
        private static UiCommand subDFillLaminaLoopsCommand;

        // 'Symmetry'  
        private static UiCommand subDAddToSymmetryCommand;
        private static UiCommand subDOffSymmetryPlaneCommand;
        private static UiCommand removeSymmetryCommand;
        private static UiCommand unifySymmetryCommand;
        private static UiCommand editSymmetryPlaneCommand;
        private static UiCommand toggleSymmetryDisplayCommand;
        private static UiCommand subDCreateSymmetryCommand;
        private static UiCommand subDCreateRotationalSymmetryCommand;
        private static UiCommand subDCreateSymmetryGroupCommand;

        // 'Extend'
        private static UiCommand subDExtrudeCommand;
        private static UiCommand subDExtendCommand;
        private static UiCommand subDBridgeCommand;
        private static UiCommand subDThickenCommand;
        private static UiCommand subDNormalPushCommand;
        private static UiCommand subDConstraintOffsetCommand;

        // 'Bevel'
        private static UiCommand subDBevelCommand;
        private static UiCommand subDMakeEdgeCornerCommand;
        private static UiCommand subDEdgeChamferCommand;

        // 'Connect'
        private static UiCommand subDConnectCommand;
        private static UiCommand subDQuickConnectCommand;

        // 'Subdivide'
        private static UiCommand relaxSelectedCommand;
        private static UiCommand curveSelectedCommand;

        private static UiCommand subDSubdivideSelectedCommand;
        private static UiCommand subDSubdivideAllCommand;

        // 'Twist, Bend, Taper'
        private static UiCommand geomTwistCommand;
        private static UiCommand geomBendCommand;
        private static UiCommand geomTaperCommand;

        // 'Crease'
        private static UiCommand subDMakeCreaseEdgeCommand;
        private static UiCommand subDMakePartialCreaseEdgeCommand;

        // 'Smooth'
        private static UiCommand subDMakeSmoothEdgeCommand;
        private static UiCommand subDMakeCoPlanarAlignCommand;

        // 'Source'
        private static UiCommand subDEditReferenceCommand;

        // 'Tangency'
        private static UiCommand subDOverrideTangencyCommand;

        // 'More', Geometry Object, New versions of old commands
        private static UiCommand geomDeleteCommand;
        private static UiCommand geomFaceGroupWithAngleCommand;
        private static UiCommand geomExtractCommand;
        private static UiCommand geomExtractAndDeleteCommand;
        private static UiCommand curveDeformCommand;

        // Level of Detail Commands
        private static UiCommand levelOfDetailGroupCommand;
        /// <summary>
        /// The level slots are individual fields, one per level from Off to Four, rather than an
        /// array indexed by level. Each level therefore needs its own assignment, and another level
        /// would need another field.
        /// </summary>
        private static UiCommand levelOfDetailOffCommand;
        private static UiCommand levelOfDetailOneCommand;
        private static UiCommand levelOfDetailTwoCommand;
        private static UiCommand levelOfDetailThreeCommand;
        private static UiCommand levelOfDetailFourCommand;
        private static UiCommand levelOfDetailRemoveAllCommand;
        private static UiCommand levelOfDetailClearCurrentLevelCommand;
        private static UiCommand levelOfDetailSubdivideToCurrentLevelCommand;
        private static UiCommand levelOfDetailRemoveFromSelectedCommand;

        // 'Other'
        private static UiCommand polyCheckCommandMode;
        private static UiCommand geomInsertCommand;
        private static UiCommand endCommandCommand;
        /// <summary>
        /// undoCommand and redoCommand are plain slots like the rest. This class keeps no undo or
        /// redo history of its own.
        /// </summary>
        private static UiCommand undoCommand;
        private static UiCommand redoCommand;
        private static UiCommand collapseCommandStackCommand;
        private static UiCommand subdivideAroundHoleCommand;
        private static UiCommand subDQuadFillCommand;
        private static UiCommand resizeObjectCommand;
        private static UiCommand coPlanarEdgeRemovalCommand;
        private static UiCommand subDTopoCleanupCommand;
        private static UiCommand subDSpinEdgeCommand;

        // 'BREP References'
        private static UiCommand removeBrepReferenceCommand;
        private static UiCommand constrainToFaceCommand;
        private static UiCommand constrainToTwoFacesCommand;
        private static UiCommand constrainToOneFaceCommand;
        private static UiCommand constrainToParallelPlanesCommand;
        private static UiCommand constrainToEdgeCommand;
        private static UiCommand constrainToVertexCommand;
        private static UiCommand subDClearReferenceSurfacesCommand;
        private static UiCommand subDRemoveAllBrepConstraintsCommand;
        private static UiCommand subDToggleBrepReferenceVisibilityCommand;

        // 'Save'
        private static VPGASubDObject m_savedSubD;

        /// <summary>
        /// m_savedSubD, declared just above, is the only field here typed as a SubD object rather
        /// than a command, and it is null until assigned. The reference and constraint slots after
        /// it are ordinary UiCommand fields.
        /// </summary>
        private static UiCommand subDAddBrepAsReferenceCommand;
        private static UiCommand subDAddSurfaceAsReferenceCommand;
        private static UiCommand subDImportReferenceCommand;
        private static UiCommand subDAddPlaneAsConstraintCommand;
        private static UiCommand subDAddCurveAsConstraintCommand;
        private static UiCommand subDUpdateSurfaceConstraintCommand;
        private static UiCommand subDCreateConstraintGeometryFromSketchCommand;
        private static UiCommand subDSnapGeometryToPlaneCommand;

        // 'Symmetry Alignment'
        private static UiCommand subDMakePlanarCommand;
        private static UiCommand subDAlignGroupCommand;
        /// <summary>
        /// subDSetPropertiesCommand is the only field in the class declared public. Code outside
        /// UISubDModelingCommands can read or replace it directly, while every other slot is
        /// reachable only from inside the class.
        /// </summary>
        public static UiCommand subDSetPropertiesCommand;
        private static UiCommand subDMakeXPlanarCommand;
        private static UiCommand subDMakeYPlanarCommand;
        private static UiCommand subDMakeZPlanarCommand;
        private static UiCommand subDMakeLinearAlignCommand;
        private static UiCommand subDMakeParallelAlignCommand;
        private static UiCommand subDMakePerpendicularAlignCommand;
        private static UiCommand subDMakeEqualLengthAlignCommand;
        private static UiCommand subDSetAngleAlignCommand;
        private static UiCommand subDSetLengthDistCommand;
        private static UiCommand subDMakeXAxisAlignCommand;
        private static UiCommand subDMakeYAxisAlignCommand;
        private static UiCommand subDMakeZAxisAlignCommand;
        private static UiCommand glueEdgesCommand;
        private static UiCommand subDMergeVerticesCommand;
        private static UiCommand subDMakeConicalCommand;
        private static UiCommand subDMakeCircularCommand;
        private static UiCommand subDMakeLinearCommand;
        private static UiCommand setMaterialIdsCommand;
        private static UiCommand subDMakeFacePlanarCommand;
        private static UiCommand subDMakeTriangularCommand;
        private static UiCommand brepTweakRemoveAllCommand;

        // 'Options'
        private static UiCommand selectionFiltersCommand;
        private static UiCommand ambientOffCommand;
        private static UiCommand hdriSettingsCommand;
        private static UiCommand sectionOptionsCommand;
        private static UiCommand subDCheckerCommand;
        private static UiCommand vertexEditorCommand;
        private static UiCommand graphicsToolbarCommand;

        // 'Other : SubD Journal"
        private static UiCommand subDHistoryCommand;

        // 'Other : Advanced Triad Operations'
        private static UiCommand advancedTriadCommand;

        // 'Other : Selection Sets'
        private static UiCommand selectionSetsCommand;

        // Convenience property: returns the current SubD object being edited.
        private static VPGASubDObject SubdObject => Global.CurrentEditingObject as VPGASubDObject;
        /// <summary>
        /// MeshObject uses the same as-cast as SubdObject. For example, when a VPGAMeshObject is
        /// being edited, SubdObject returns null and MeshObject returns that mesh.
        /// </summary>
        private static VPGAMeshObject MeshObject => Global.CurrentEditingObject as VPGAMeshObject;

        // Convenience property: returns the SubD executive of the current SubD object.
        private static SubDExecutive SubdExecutive => SubdObject?.SubDModelViewManager == null ? null : SubdObject.SubDExec;
        /// <summary>
        /// SubdExecutive above returns null in two cases: when no SubD is being edited, because ?.
        /// turns a null object into a null manager, and when the SubD's SubDModelViewManager is
        /// null. MeshExecutive checks only that the current object is a mesh and tests no view
        /// manager. It returns MeshExec as is, which may itself be null.
        /// </summary>
        private static MeshExecutive MeshExecutive => MeshObject == null ? null : MeshObject.MeshExec;

        /// <summary>
        /// BrepObject follows the same pattern. A null or non-Brep current object gives null, not
        /// an InvalidCastException, because as is used instead of a direct cast.
        /// </summary>
        private static VPGABrepObject BrepObject => Global.CurrentEditingObject as VPGABrepObject;

        /// <summary>
        /// BrepExecutive returns BrepExec with no further check. Each access reads
        /// Global.CurrentEditingObject twice through BrepObject: once for the null test and once
        /// for the result.
        /// </summary>
        private static BrepExecutive BrepExecutive => BrepObject == null ? null : BrepObject.BrepExec;

        // Convenience property: returns the Geometry Object currently being edited.
        private static AbsGeometricObject GeomObject => Global.CurrentEditingObject;

        /// <summary>
        /// AbsExecutive works for any object type, because GeomObject is the current object without
        /// a type test. While a SubD with a view manager is being edited, both AbsExecutive and
        /// SubdExecutive can be non-null. When Global.CurrentEditingObject is null, every property
        /// here returns null.
        /// </summary>
        private static AbstractExecutive AbsExecutive => GeomObject != null ? GeomObject.AbsExecutive : null;
    }
}
