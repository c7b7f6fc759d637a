using VPGA.SubDCmdModes.SubDModeling;
using VPGA.SubObjectCommands.GeomObjCmds;
using System.Windows.Input;

namespace Teltazo.WPFSubD
{
    public partial class UISubDModelingCommands
    {
        #region register/initialize commands

        /// <summary>
        /// InitializeComponent is called during ctor to initialize commandBinding
        /// </summary>
        /// <param name="commandBindings">commandBindings added into a window</param>
        /// 
        public static void InitializeComponent(CommandBindingCollection commandBindings)
        {
            #region ShaderDisplayCommands
            //shading display
            commandBindings.Add(new CommandBinding(ShaderDisplaySubDDefaultCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplaySubDZebraCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplaySubDDraftAngleCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplaySubDCurvatureCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplaySubDDistanceCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplayPhongCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplayHDRICmd, shaderDisplayRibbonCmd_Execute));
            #endregion

            #region Graph commands
            commandBindings.Add(new CommandBinding(ViewToSelectedRibbonCmd, viewToSelectedRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ZoomSelectedRibbonCmd, zoomSelectedRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ZoomAllRibbonCmd, zoomAllRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(FrontViewRibbonCmd, frontViewCmd_Execute));
            commandBindings.Add(new CommandBinding(TopViewRibbonCmd, topViewCmd_Execute));
            commandBindings.Add(new CommandBinding(LeftViewRibbonCmd, leftViewCmd_Execute));
            commandBindings.Add(new CommandBinding(RightViewRibbonCmd, rightViewCmd_Execute));
            commandBindings.Add(new CommandBinding(BottomViewRibbonCmd, bottomViewCmd_Execute));
            commandBindings.Add(new CommandBinding(BackViewRibbonCmd, backViewCmd_Execute));
            commandBindings.Add(new CommandBinding(IsoViewRibbonCmd, isoViewCmd_Execute));
            commandBindings.Add(new CommandBinding(ZRotate10ViewRibbonCmd, ZRotate10ViewRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ZRotateNeg10ViewRibbonCmd, ZRotateNeg10ViewRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(HorizRotate10ViewRibbonCmd, HorizRotate10ViewRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(HorizRotateNeg10ViewRibbonCmd, HorizRotateNeg10ViewRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(VertRotate10ViewRibbonCmd, VertRotate10ViewRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(VertRotateNeg10ViewRibbonCmd, VertRotateNeg10ViewRibbonCmd_Execute));
            #endregion

            #region SubD Commands

            commandBindings.Add(new CommandBinding(FaceCutCommand, CutFaces, CanExecuteSubDFaceCommand));
            commandBindings.Add(new CommandBinding(QuickSliceCommand, QuickSlice, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(FaceHingeCommand, FaceHinge, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(FlipSelectedFacesCommand, FlipSelectedFaces, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(FlipAllFacesCommand, FlipAllFaces, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(InsertEdgesCommand, InsertEdges, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(DrawEdgesOnCommand, DrawEdges));

            commandBindings.Add(new CommandBinding(LevelOfDetailRemoveFromSelectedCommand, LevelOfDetailRemoveFromSelected, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(LevelOfDetailGroupCommand, null , CanExecuteAnyCommand));
            commandBindings.Add(new CommandBinding(LevelOfDetailRemoveAllCommand, LevelOfDetailRemoveAll, CanExecuteLevelOfDetailRemoveAll));
            commandBindings.Add(new CommandBinding(LevelOfDetailClearCurrentLevelCommand, LevelOfDetailClearCurrentLevel, CanExecuteInLevelOfDetailEditing));
            commandBindings.Add(new CommandBinding(LevelOfDetailSubdivideToCurrentLevelCommand, LevelOfDetailSubdivideToCurrentLevel, CanExecuteInLevelOfDetailEditing));
            commandBindings.Add(new CommandBinding(LevelOfDetailOffCommand, LevelOfDetailOff, CanExecuteInLevelOfDetailEditing));
            commandBindings.Add(new CommandBinding(LevelOfDetailOneCommand, LevelOfDetailOne, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(LevelOfDetailTwoCommand, LevelOfDetailTwo, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(LevelOfDetailThreeCommand, LevelOfDetailThree, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(LevelOfDetailFourCommand, LevelOfDetailFour, CanExecuteSubDCommand));

            commandBindings.Add(new CommandBinding(ShowFacesRibbonCmd, showFacesRibbonCmd_Execute, showFacesRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ShowEdgesRibbonCmd, showEdgesRibbonCmd_Execute, showEdgesRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ShowVerticesRibbonCmd, showVerticesRibbonCmd_Execute, showVerticesRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ShowPolygonsRibbonCmd, showPolygonsRibbonCmd_Execute, showPolygonsRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(DisplaySubdRibbonCmd, displayModeRibbonCmd_Execute, displayModeRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(DisplaySubdToggleRibbonCmd, displayModeRibbonCmd_Execute, displayModeRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(DisplayControlRibbonCmd, displayModeRibbonCmd_Execute, displayModeRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(DisplaySubdCageRibbonCmd, displayModeRibbonCmd_Execute, displayModeRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(FaceClusterSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(FaceSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(EdgeSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(VertexSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ConstraintSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(AllSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(EdgeLoopSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(EdgeRingSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(FaceRingSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ElementSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(GeomObjSelectAllCommand, SelectAll, AlwaysCanExecute));
            commandBindings.Add(new CommandBinding(GeomObjSelectInvertCommand, SelectInvert, selectInvert_CanExecute));
            commandBindings.Add(new CommandBinding(SelectPartialLoopCommand, SelectPartialLoop, selectPartial_CanExecute));
            commandBindings.Add(new CommandBinding(SelectCreasesCommand, SelectCreaseEdges, AlwaysCanExecute));

            commandBindings.Add(new CommandBinding(GeomOrientRibbonCmd, geomOrientRibbonCmd_Execute, geomOrientRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(LockOrientRibbonCmd, lockOrientRibbonCmd_Execute, lockOrientRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ScreenOrientRibbonCmd, screenOrientRibbonCmd_Execute, screenOrientRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(WorldOrientRibbonCmd, worldOrientRibbonCmd_Execute, worldOrientRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(ExpandSelectionCommand, ExpandSelectionCmd, hasSelectedObjects_CanExecute));
            commandBindings.Add(new CommandBinding(ShrinkSelectionCommand, ContractSelectionCmd, hasSelectedObjects_CanExecute));

            commandBindings.Add(new CommandBinding(SubDThickenCommand, SubDThicken, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(SubDNormalPushCommand, SubDNormalPush, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(SubDExtrudeCommand, SubDExtrude, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDBevelCommand, SubDBevel, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(SubDEdgeChamferCommand, SubDChamfer, CanExecuteSelectedSubDEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeEdgeCornerCommand, SubDMakeEdgeCorner, CanExecuteSelectedSubDEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDExtendCommand, SubDExtend, CanExecuteSelectedSubDEdgeOrFaceCommandWithLaminasNotOnSymmetry));
            commandBindings.Add(new CommandBinding(SubDInsetCommand, SubDInset, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(SubDInsertLoopsCommand, SubDConnect, CanExecuteSelectedSubDEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDQuickConnectCommand, SubDQuickConnect, CanExecuteSelectedSubDEdgeCommand));

            commandBindings.Add(new CommandBinding(GeomRemoveCommand, GeomRemove, CanExecuteGeomRemoveCommand));
            commandBindings.Add(new CommandBinding(SubDMergeVerticesCommand, SubDMergeVertices, CanExecuteSelectedSubDEdgeOrFaceOrMultipleVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakeCreaseEdgeCommand, SubDMakeCreaseEdge, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakePartialCreaseEdgeCommand, SubDMakePartialCreaseEdge, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakeSmoothEdgeCommand, SubDMakeSmoothEdge, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(GeomDeleteCommand, GeomDelete, CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(GeomTaperCommand, GeomTaper, CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(GeomTwistCommand, GeomTwist, CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(GeomBendCommand, GeomBend, CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(GeomDetachCommand, GeomExtract, CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(GeomInsertCommand, GeomInsert, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(GeomExtractAndDeleteCommand, GeomExtractAndDelete, CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(PolyCheckCommandMode, polyCheckCmd, CanExecuteSubDCommand));

            commandBindings.Add(new CommandBinding(SubdGlueEdgeGroupsCommand, GlueEdgeGroups, CanExecuteSelected2EdgeGroupCommand));

            commandBindings.Add(new CommandBinding(EndEditingCommand, EndEditing, CanExecuteAnyCommand));
            commandBindings.Add(new CommandBinding(EndCommandCommand, EndCommand, CanExecuteAnyCommand));

            commandBindings.Add(new CommandBinding(GeomUndoCommand, GeomObjectUndo, CanExecuteCommandsInStack));
            commandBindings.Add(new CommandBinding(GeomRedoCommand, GeomObjectRedo, CanExecuteCommandsUndone));

            commandBindings.Add(new CommandBinding(SubDSubdivideSelectedCommand, SubDSubdivideSelected, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(CurveSelectedCommand, CurveSelected, CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(RelaxSelectedCommand, RelaxSelected, CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDSubdivideAllCommand, SubDSubdivideAll, CanExecuteSubDCommand));

            commandBindings.Add(new CommandBinding(SubDSewGroupCommand, null, CanExecuteAnyCommand));
            commandBindings.Add(new CommandBinding(SubDSewCommand, SubDSew, CanExecuteSubDCommand));

            commandBindings.Add(new CommandBinding(SubDSewSelectedCommand, SubDSewSelected, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDUnSewSelectedCommand, SubDUnSewSelected, CanExecuteSelectedSubDEdgeOrFaceOrVertexOrMeshFaceCommand));

            commandBindings.Add(new CommandBinding(GeomObjHideFacesCommand, SubDHideFaces, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDIsolateOpenEdgesCommand, SubDIsolateOpenEdges, CanExecuteIsolateOpenEdges));
            commandBindings.Add(new CommandBinding(SubDIsolateSelfIntersectionsCommand, SubDIsolateSelfIntersections, CanExecuteIsolateSelfIntersections));
            commandBindings.Add(new CommandBinding(SubDUnHideSelectedFacesCommand, SubDUnHideSelectedFaces, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(GeomObjUnHideAllFacesCommand, SubDUnHideAllFaces, CanExecuteSubDCommand));

            commandBindings.Add(new CommandBinding(SubDAlignGroupCommand, null, CanExecuteAnyCommand));

            commandBindings.Add(new CommandBinding(SubDMakePlanarCommand, SubDMakePlanar, CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakeXPlanarCommand, SubDMakeXPlanar, CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakeYPlanarCommand, SubDMakeYPlanar, CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakeZPlanarCommand, SubDMakeZPlanar, CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakeXAxisAlignCommand, SubDMakeXAxisAlign, CanExecuteSelectedSubDVertex2PlusOrEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeYAxisAlignCommand, SubDMakeYAxisAlign, CanExecuteSelectedSubDVertex2PlusOrEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeZAxisAlignCommand, SubDMakeZAxisAlign, CanExecuteSelectedSubDVertex2PlusOrEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeLinearAlignCommand, SubDMakeLinearAlign, CanExecuteSelectedSubDVertex3PlusOrEdge2PlusCommand));
            commandBindings.Add(new CommandBinding(SubDMakeParallelAlignCommand, SubDMakeParallelAlign, CanExecuteSelectedSubDEdge2PlusOrFace2PlusCommand));
            commandBindings.Add(new CommandBinding(SubDMakePerpendicularAlignCommand, SubDMakePerpendicularAlign, CanExecuteSelectedSubDEdge2PlusOrFace2PlusCommand));
            commandBindings.Add(new CommandBinding(SubDSetAngleAlignCommand, SubDSetAngleAlign, CanExecuteSelectedSubDFace2SharedEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDSetLengthDistCommand, SubDSetLengthDist, CanExecuteSelectedSubDVertex2OrEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeCoPlanarAlignCommand, SubDMakeCoplanarAlign, CanExecuteSelectedSubDFace2PlusCommand));
            commandBindings.Add(new CommandBinding(SubDMakeEqualLengthAlignCommand, SubDMakeEqualLengthAlign, CanExecuteSelectedSubDEdge2PlusCommand));

            commandBindings.Add(new CommandBinding(SubDFillLaminaLoopsCommand, SubDFaceFillLaminaLoops, CanExecuteSelectedSubDEdgeOrFaceCommandWithLaminasNotOnSymmetry));
            commandBindings.Add(new CommandBinding(SubDQuadFillLaminaLoopsCommand, SubDQuadFillLaminaLoops, CanExecuteSelectedSubDEdgeOrFaceCommandWithLaminasNotOnSymmetry));
            commandBindings.Add(new CommandBinding(SetMaterialIdsCommand, SetMaterialIds, CanExecuteSelectedSubDFaceCommand));

            commandBindings.Add(new CommandBinding(SubDMakePlanarCommand, SubDMakeFacePlanar, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(SubDMakeConicalCommand, SubDMakeConical, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(SubDMakeCircularCommand, SubDMakeCircular, CanExecuteSelectedSubDEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeLinearCommand, SubDMakeLinear, CanExecuteSelectedSubDEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeQuadCommand, SubDMakeQuad, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(SubDMakeTriangularCommand, SubDMakeTriangular, CanExecuteSelectedSubDFaceCommand));

            commandBindings.Add(new CommandBinding(SubDSetPropertiesCommand, SubDSetProperties, CanExecuteSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDTopoCleanupCommand, SubDTopoCleanup, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(SubDSpinEdgeCommand, SubDSpinEdge, CanExecuteOneSelectedSubDEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDBridgeCommand, SubDBridge, CanExecuteSelected2FaceGroupOr2EdgeGroupForBridgeCommand));

            commandBindings.Add(new CommandBinding(SubDCreateSymmetryGroupCommand, null, CanExecuteAnyCommand));
            commandBindings.Add(new CommandBinding(SubDCreateSymmetryCommand, SubDCreateSymmetry, CanExecuteStartSymmetryCommand));
            commandBindings.Add(new CommandBinding(SubDCreateRotationalSymmetryCommand, SubDCreateRotationalSymmetry, CanExecuteStartSymmetryCommand));
            commandBindings.Add(new CommandBinding(SubDOnToSymmetryPlaneCommand, SubDOnToSymmetryPlane, CanExecuteOnToSymmetryComand));
            commandBindings.Add(new CommandBinding(SubDOffSymmetryPlaneCommand, SubDOffSymmetryPlane, CanExecuteOffSymmetryComand));
            commandBindings.Add(new CommandBinding(EditSymmetryPlaneCommand, SubDEditSymmetryPlane, CanExecuteSymmetryComand));
            commandBindings.Add(new CommandBinding(ToggleSymmetryDisplayCommand, ToggleSymmetryDisplay, CanExecuteSymmetryComand));
            commandBindings.Add(new CommandBinding(UnifySymmetryCommand, UnifySymmetry, CanExecuteSymmetryComand));
            commandBindings.Add(new CommandBinding(RemoveSymmetryCommand, RemoveSymmetry, CanExecuteSymmetryComand));
            

            commandBindings.Add(new CommandBinding(SubDSmartFillCommand, SubDSmartFillLaminaLoops, CanExecuteSelectedSubDEdgeOrFaceCommandWithLaminasNotOnSymmetry));

            commandBindings.Add(new CommandBinding(SubdivideAroundHoleCommand, SubdivideAroundHole, CanExecuteSelectedGeomEdgeCommand));


            commandBindings.Add(new CommandBinding(ResizeObjectCommand, ResizeObject, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(RepositionObjectCommand, RepositionObject, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(CoPlanarEdgeRemovalCommand, CoPlanarEdgeRemoval, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(FaceGroupCommand, DefineFaceGroup, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(ClearFaceGroupsCommand, ClearFaceGroups, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(ClearAllFaceGroupsCommand, ClearAllFaceGroups, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(FaceGroupWithAngleCommand, GeomFaceGroupWithAngle, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(SubDSnapGeometryToPlaneCommand, SubDSnapGeometryToPlane, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDSetConstructionPlaneCommand, SubDSetConstructionPlane));
            commandBindings.Add(new CommandBinding(CollapseCommandStackCommand, CollapseCommandStack, CanExecuteSubDCommandRegardlessOfFaceCount));
            commandBindings.Add(new CommandBinding(SubDEditReferenceCommand, SubDEditReference, CanExecuteSelectedHasReferenceCommand));
            commandBindings.Add(new CommandBinding(SubDAddBrepAsReferenceCommand, SubDAddBrepAsReference, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(SubDAddSurfaceAsReferenceCommand, SubDAddSurfaceAsReference, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(SubDImportReferenceCommand, SubDImportReference, CanExecuteSubDCommandRegardlessOfFaceCount));
            commandBindings.Add(new CommandBinding(SubDAddPlaneAsConstraintCommand, SubDAddPlaneAsConstraint, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(SubDUpdateSurfaceConstraintCommand, SubDUpdateSurfaceConstraint, CanExecuteHasBrepReferenceCommand));
            commandBindings.Add(new CommandBinding(SubDClearReferenceSurfacesCommand, SubDClearBrepReferences, CanExecuteHasBrepReferenceCommand));
            commandBindings.Add(new CommandBinding(SubDRemoveAllBrepConstraintsCommand, SubDRemoveAllBrepConstraints, CanExecuteHasBrepReferenceCommand));
            commandBindings.Add(new CommandBinding(SubDToggleBrepReferenceVisibilityCommand, SubDToggleBrepReferenceVisibility, CanExecuteHasBrepReferenceCommand));
            commandBindings.Add(new CommandBinding(RemoveBrepConstraintsFromSelectedCommand, RemoveBrepConstraintsFromSelected, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(ConstrainToFaceCommand, ConstrainToFace, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(ConstrainToEdgeCommand, ConstrainToEdge, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(ConstrainToVertexCommand, ConstrainToVertex, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(ConstrainToTwoFacesCommand, ConstrainToTwoFaces, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelectionMutliple));
            commandBindings.Add(new CommandBinding(ConstrainToOneFaceCommand, ConstrainToOneFace, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(ConstrainToParallelPlanesCommand, ConstrainToParallelPlanes, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelectionMutliple));
            commandBindings.Add(new CommandBinding(BakeTweakToLevelOfDetailCommand, BakeTweakToLevelOfDetail, CanExecuteBakeTweakToLevelOfDetailCommand));
            commandBindings.Add(new CommandBinding(ClearShrinkWrapCommand, ClearShrinkWrap, CanExecuteClearShrinkWrap));
            commandBindings.Add(new CommandBinding(SubDOverrideTangencyCommand, SubDOverrideTangency, CanExecuteSelectedSubDEdgeOrFaceCommand));
            commandBindings.Add(new CommandBinding(SelectionFiltersCommand, SelectionFilters, SelectionFilters_CanExecute));
            commandBindings.Add(new CommandBinding(SectionOptionsCommand, SectionOptions, SectionOptions_CanExecute));
            commandBindings.Add(new CommandBinding(HDRISettingsCommand, HDRISettings, HDRISettings_CanExecute));
            commandBindings.Add(new CommandBinding(VertexEditorCommand, VertexEditor, VertexEditor_CanExecute));
            commandBindings.Add(new CommandBinding(AdvancedTriadCommand, AdvancedTriad, AdvancedTriad_CanExecute));
            commandBindings.Add(new CommandBinding(SubDHistoryCommand, SubDHistory, SubDHistory_CanExecute));
            commandBindings.Add(new CommandBinding(SelectionSetsCommand, SelectionSets, SelectionSets_CanExecute));
            commandBindings.Add(new CommandBinding(SubDCheckerCommand, SubDChecker));
            commandBindings.Add(new CommandBinding(SubDConstraintOffsetCommand, SubDConstraintOffset, CanExecuteAnyConstrainedSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDSmoothCommand, SubDSmooth, CanExecuteSubDCommand));

            #endregion
        }

        #endregion
    }
}
