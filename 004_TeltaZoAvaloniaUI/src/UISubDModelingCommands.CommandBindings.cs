/*
 * Registers the command bindings for UISubDModelingCommands into a CommandBindingCollection
 * supplied by the caller. Each binding pairs a command object with the handler that runs it and,
 * for most, a second method that decides whether it is enabled. One static call appends the whole
 * list in order and keeps nothing on the class, so the caller owns the collection and decides
 * where it is attached. Several commands share one execute handler and many share one predicate,
 * so editing a shared method affects every command bound to it. A few entries pass null as the
 * handler, and a few pass no predicate.
 */
using Avalonia;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubDModelingCommands
    {
        #region Initialize command bindings

        /// <summary>
        /// Because this method is static, every command and handler named below must be a static
        /// member that can be reached without an instance. It only appends to the collection it is
        /// given and returns nothing.
        /// </summary>
        public static void InitializeCommandBindings(CommandBindingCollection commandBindings)
        {
            // Selection growth and shrinking come first and are bound without an enable predicate.
            // ShrinkSelectionCommand is routed to a handler named ContractSelectionCmd, so trace
            // it under that name.
            commandBindings.Add(new CommandBinding(ExpandSelectionCommand, ExpandSelectionCmd));
            commandBindings.Add(new CommandBinding(ShrinkSelectionCommand, ContractSelectionCmd));

            // Shader display modes
            commandBindings.Add(new CommandBinding(ShaderDisplaySubDDefaultCmd, shaderDisplayRibbonCmd_Execute));
            // All ten shader display modes, including the default bound just above, go to the same
            // shaderDisplayRibbonCmd_Execute. Whatever makes Zebra differ from Curvature or HDRI
            // has to be worked out inside that handler from the command it receives, so a mode
            // added here only behaves differently if that handler deals with it.
            commandBindings.Add(new CommandBinding(ShaderDisplaySubDZebraCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplaySubDDraftAngleCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplaySubDCurvatureCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplaySubDDistanceCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplayPhongCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplayNormalCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplayVertexNormalLinesCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplayCavityCmd, shaderDisplayRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ShaderDisplayHDRICmd, shaderDisplayRibbonCmd_Execute));
            // AmbientOffCommand is the single viewport-effect entry and has its own handler,
            // ViewportEffects_Execute, not the shared shader handler.
            commandBindings.Add(new CommandBinding(AmbientOffCommand, ViewportEffects_Execute));
            // From here through the rotation steps, each view command gets a dedicated execute
            // handler and no enable predicate, unlike the shader modes, which share one.
            commandBindings.Add(new CommandBinding(ViewToSelectedRibbonCmd, viewToSelectedRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ZoomSelectedRibbonCmd, zoomSelectedRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ZoomAllRibbonCmd, zoomAllRibbonCmd_Execute));
            // The six fixed views and the isometric view are bound one-to-one, each Ribbon command
            // to a handler named after the view without the Ribbon part.
            commandBindings.Add(new CommandBinding(FrontViewRibbonCmd, frontViewCmd_Execute));
            commandBindings.Add(new CommandBinding(TopViewRibbonCmd, topViewCmd_Execute));
            commandBindings.Add(new CommandBinding(LeftViewRibbonCmd, leftViewCmd_Execute));
            commandBindings.Add(new CommandBinding(RightViewRibbonCmd, rightViewCmd_Execute));
            commandBindings.Add(new CommandBinding(BottomViewRibbonCmd, bottomViewCmd_Execute));
            commandBindings.Add(new CommandBinding(BackViewRibbonCmd, backViewCmd_Execute));
            commandBindings.Add(new CommandBinding(IsoViewRibbonCmd, isoViewCmd_Execute));
            // The perspective toggle is a single binding, so whatever it switches is held inside
            // perspectiveToggleCmd_Execute.
            commandBindings.Add(new CommandBinding(PerspectiveToggleCmd, perspectiveToggleCmd_Execute));
            // Rotation steps come in three positive and negative pairs, and each direction has its
            // own handler rather than one handler taking a sign, so a change meant for both
            // directions has to be made in both handlers of a pair.
            commandBindings.Add(new CommandBinding(ZRotate10ViewRibbonCmd, ZRotate10ViewRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ZRotateNeg10ViewRibbonCmd, ZRotateNeg10ViewRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(HorizRotate10ViewRibbonCmd, HorizRotate10ViewRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(HorizRotateNeg10ViewRibbonCmd, HorizRotateNeg10ViewRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(VertRotate10ViewRibbonCmd, VertRotate10ViewRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(VertRotateNeg10ViewRibbonCmd, VertRotateNeg10ViewRibbonCmd_Execute));

            // Commands that modify subd objects

            commandBindings.Add(new CommandBinding(FaceCutCommand, CutFaces, CanExecuteSubDFaceCommand));
            // FaceCut above uses CanExecuteSubDFaceCommand, QuickSlice the general
            // CanExecuteSubDCommand, and FaceHinge and flipping selected faces
            // CanExecuteSelectedSubDFaceCommand. The third argument chosen here is what decides
            // when each command is enabled.
            commandBindings.Add(new CommandBinding(QuickSliceCommand, QuickSlice, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(FaceHingeCommand, FaceHinge, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(FlipSelectedFacesCommand, FlipSelectedFaces, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(FlipAllFacesCommand, FlipAllFaces, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(RemoveCoplanarSelectedFacesCommand, RemoveCoplanarSelectedFaces, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(InsertEdgesCommand, InsertEdges, CanExecuteSubDCommand));
            // DrawEdgesOnCommand is the only entry in this modifying block with no predicate, so
            // nothing in this binding gates it.
            commandBindings.Add(new CommandBinding(DrawEdgesOnCommand, DrawEdges));
            commandBindings.Add(new CommandBinding(LevelOfDetailRemoveFromSelectedCommand, LevelOfDetailRemoveFromSelected, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            // LevelOfDetailGroupCommand passes null as its execute handler with
            // CanExecuteAnyCommand, so this binding supplies an enable rule but no action. The
            // same pattern recurs for the sew, align and symmetry group commands further down.
            commandBindings.Add(new CommandBinding(LevelOfDetailGroupCommand, null, CanExecuteAnyCommand));
            // The level-of-detail commands use three predicates. Removing all has its own check;
            // clearing, subdividing to the current level and turning it off share
            // CanExecuteInLevelOfDetailEditing; and the numbered levels use CanExecuteSubDCommand.
            commandBindings.Add(new CommandBinding(LevelOfDetailRemoveAllCommand, LevelOfDetailRemoveAll, CanExecuteLevelOfDetailRemoveAll));
            commandBindings.Add(new CommandBinding(LevelOfDetailClearCurrentLevelCommand, LevelOfDetailClearCurrentLevel, CanExecuteInLevelOfDetailEditing));
            commandBindings.Add(new CommandBinding(LevelOfDetailSubdivideToCurrentLevelCommand, LevelOfDetailSubdivideToCurrentLevel, CanExecuteInLevelOfDetailEditing));
            commandBindings.Add(new CommandBinding(LevelOfDetailOffCommand, LevelOfDetailOff, CanExecuteInLevelOfDetailEditing));
            // Levels one to four each get a separate handler rather than one handler taking the
            // level number.
            commandBindings.Add(new CommandBinding(LevelOfDetailOneCommand, LevelOfDetailOne, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(LevelOfDetailTwoCommand, LevelOfDetailTwo, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(LevelOfDetailThreeCommand, LevelOfDetailThree, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(LevelOfDetailFourCommand, LevelOfDetailFour, CanExecuteSubDCommand));

            // Commands that toggle when called and modify subd objects
            commandBindings.Add(new CommandBinding(ShowConstraintsCmd, showConstraintsCmd_Execute, showConstraintsCmd_CanExecute));
            // Each display toggle in this block pairs an Execute handler with a CanExecute handler
            // of the same prefix, so both halves of a toggle sit side by side under one name.
            commandBindings.Add(new CommandBinding(ShowDimensionsCmd, showDimensionsCmd_Execute, showDimensionsCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ShowFacesRibbonCmd, showFacesRibbonCmd_Execute, showFacesRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ShowEdgesRibbonCmd, showEdgesRibbonCmd_Execute, showEdgesRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ShowVerticesRibbonCmd, showVerticesRibbonCmd_Execute, showVerticesRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ShowPolygonsRibbonCmd, showPolygonsRibbonCmd_Execute, showPolygonsRibbonCmd_CanExecute));

            // Display mode commands
            commandBindings.Add(new CommandBinding(DisplaySubdRibbonCmd, displayModeRibbonCmd_Execute, displayModeRibbonCmd_CanExecute));
            // All four display modes, including DisplaySubdRibbonCmd above, share
            // displayModeRibbonCmd_Execute and displayModeRibbonCmd_CanExecute. The mode is
            // resolved inside those two methods, and a change to either reaches every mode at
            // once.
            commandBindings.Add(new CommandBinding(DisplaySubdToggleRibbonCmd, displayModeRibbonCmd_Execute, displayModeRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(DisplayControlRibbonCmd, displayModeRibbonCmd_Execute, displayModeRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(DisplaySubdCageRibbonCmd, displayModeRibbonCmd_Execute, displayModeRibbonCmd_CanExecute));

            // Sixteen selection-mode commands share selectionRibbonCmd_Execute and
            // selectionRibbonCmd_CanExecute. They cover faces, edges, vertices, section elements,
            // constraints, dimensions, primitives, loops, rings and elements, and any difference
            // between them comes from inside those two methods.
            commandBindings.Add(new CommandBinding(FaceSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(EdgeSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(VertexSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(SectionEdgeSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(SectionLineSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(SectionArcSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(SectionConnectedEdgesSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(SectionVertexSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ConstraintSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(DimensionSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(PrimitiveSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(AllSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(EdgeLoopSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(EdgeRingSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(FaceRingSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ElementSelectionRibbonCmd, selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));

            // Select-all and select-creases share AlwaysCanExecute, while invert and partial-loop
            // selection each have a dedicated predicate.
            commandBindings.Add(new CommandBinding(GeomObjSelectAllCommand, SelectAll, AlwaysCanExecute));
            commandBindings.Add(new CommandBinding(GeomObjSelectInvertCommand, SelectInvert, selectInvert_CanExecute));
            commandBindings.Add(new CommandBinding(SelectPartialLoopCommand, SelectPartialLoop, selectPartial_CanExecute));
            commandBindings.Add(new CommandBinding(SelectCreasesCommand, SelectCreaseEdges, AlwaysCanExecute));

            // The four orientation modes each have their own Execute and CanExecute pair, instead
            // of sharing handlers like the selection modes above.
            commandBindings.Add(new CommandBinding(GeomOrientRibbonCmd, geomOrientRibbonCmd_Execute, geomOrientRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(LockOrientRibbonCmd, lockOrientRibbonCmd_Execute, lockOrientRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(ScreenOrientRibbonCmd, screenOrientRibbonCmd_Execute, screenOrientRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(WorldOrientRibbonCmd, worldOrientRibbonCmd_Execute, worldOrientRibbonCmd_CanExecute));

            // Each command below is gated by the method passed third. For example, extrude uses
            // CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand and bevel uses
            // CanExecuteSelectedSubDFaceCommand, so switching a command to another predicate is
            // how its enabling rule changes.
            commandBindings.Add(new CommandBinding(SubDThickenCommand, SubDThicken, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(SubDNormalPushCommand, SubDNormalPush, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(SubDExtrudeCommand, SubDExtrude, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDBevelCommand, SubDBevel, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(SubDEdgeChamferCommand, SubDChamfer, CanExecuteSelectedSubDEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeEdgeCornerCommand, SubDMakeEdgeCorner, CanExecuteSelectedSubDEdgeCommand));
            // SubDExtend shares CanExecuteSelectedSubDEdgeOrFaceCommandWithLaminasNotOnSymmetry
            // with the lamina-loop fill commands and smart fill further down, so editing that
            // predicate changes when all of them are enabled.
            commandBindings.Add(new CommandBinding(SubDExtendCommand, SubDExtend, CanExecuteSelectedSubDEdgeOrFaceCommandWithLaminasNotOnSymmetry));
            // SubDInsertLoopsCommand is bound to a handler named SubDConnect.
            commandBindings.Add(new CommandBinding(SubDInsertLoopsCommand, SubDConnect, CanExecuteSelectedSubDEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDQuickConnectCommand, SubDQuickConnect, CanExecuteSelectedSubDEdgeCommand));
            // GeomRemoveCommand has a predicate of its own, CanExecuteGeomRemoveCommand, unlike
            // GeomDeleteCommand below, which uses CanExecuteSelectedSubObjectCommand.
            commandBindings.Add(new CommandBinding(GeomRemoveCommand, GeomRemove, CanExecuteGeomRemoveCommand));
            // Merge vertices uses CanExecuteSelectedSubDEdgeOrFaceOrMultipleVertexCommand, a
            // different method from the CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand used by
            // the crease and smooth commands that follow.
            commandBindings.Add(new CommandBinding(SubDMergeVerticesCommand, SubDMergeVertices, CanExecuteSelectedSubDEdgeOrFaceOrMultipleVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakeCreaseEdgeCommand, SubDMakeCreaseEdge, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakePartialCreaseEdgeCommand, SubDMakePartialCreaseEdge, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakeSmoothEdgeCommand, SubDMakeSmoothEdge, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));

            commandBindings.Add(new CommandBinding(GeomDeleteCommand, GeomDelete, CanExecuteSelectedSubObjectCommand));
            // Taper, twist, bend, detach and extract-and-delete share
            // CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand, separate from the SubD selection
            // predicates above. Curve deform, placed among them, uses the SubD edge predicate
            // instead.
            commandBindings.Add(new CommandBinding(GeomTaperCommand, GeomTaper, CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(GeomTwistCommand, GeomTwist, CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(GeomBendCommand, GeomBend, CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(CurveDeformCommand, CurveDeform, CanExecuteSelectedSubDEdgeCommand));
            // GeomDetachCommand runs GeomExtract, while GeomExtractAndDeleteCommand has its own
            // handler, so these bindings give the two no common code.
            commandBindings.Add(new CommandBinding(GeomDetachCommand, GeomExtract, CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand));
            // Insert is the only command in this group gated by CanExecuteSubDCommand rather than
            // a selection predicate.
            commandBindings.Add(new CommandBinding(GeomInsertCommand, GeomInsert, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(GeomExtractAndDeleteCommand, GeomExtractAndDelete, CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand));

            // PolyCheckCommandMode is bound to polyCheckCmd with the general SubD predicate.
            commandBindings.Add(new CommandBinding(PolyCheckCommandMode, polyCheckCmd, CanExecuteSubDCommand));

            // Gluing edge groups has a predicate of its own, CanExecuteSelected2EdgeGroupCommand.
            commandBindings.Add(new CommandBinding(SubdGlueEdgeGroupsCommand, GlueEdgeGroups, CanExecuteSelected2EdgeGroupCommand));

            // Cancel, end-editing and end-command all use CanExecuteAnyCommand, the same method
            // given to the null-handler group entries.
            commandBindings.Add(new CommandBinding(CancelEditingCommand, CancelEditing, CanExecuteAnyCommand));
            commandBindings.Add(new CommandBinding(EndEditingCommand, EndEditing, CanExecuteAnyCommand));
            commandBindings.Add(new CommandBinding(EndCommandCommand, EndCommand, CanExecuteAnyCommand));

            // Undo and redo use separate predicates, CanExecuteCommandsInStack and
            // CanExecuteCommandsUndone, so each direction is enabled on its own terms.
            commandBindings.Add(new CommandBinding(GeomUndoCommand, GeomObjectUndo, CanExecuteCommandsInStack));
            commandBindings.Add(new CommandBinding(GeomRedoCommand, GeomObjectRedo, CanExecuteCommandsUndone));

            // Subdividing the selection uses the Selected predicate, while curve and relax use the
            // AnySelected variant. These are distinct methods, so the two groups can differ in
            // when they are enabled.
            commandBindings.Add(new CommandBinding(SubDSubdivideSelectedCommand, SubDSubdivideSelected, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(CurveSelectedCommand, CurveSelected, CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(RelaxSelectedCommand, RelaxSelected, CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDSubdivideAllCommand, SubDSubdivideAll, CanExecuteSubDCommand));

            // Like the level-of-detail group, SubDSewGroupCommand has a null handler. The three
            // sew commands after it do the work, and unsew uses a predicate whose name also
            // includes mesh faces.
            commandBindings.Add(new CommandBinding(SubDSewGroupCommand, null, CanExecuteAnyCommand));
            commandBindings.Add(new CommandBinding(SubDSewCommand, SubDSew, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(SubDSewSelectedCommand, SubDSewSelected, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDUnSewSelectedCommand, SubDUnSewSelected, CanExecuteSelectedSubDEdgeOrFaceOrVertexOrMeshFaceCommand));

            // GeomObjHideFacesCommand runs SubDHideFaces, gated by a predicate whose name also
            // includes Brep faces.
            commandBindings.Add(new CommandBinding(GeomObjHideFacesCommand, SubDHideFaces, CanExecuteSelectedSubDEdgeOrFaceOrVertexOrBrepFaceCommand));
            // Isolating open edges and isolating self-intersections each have a dedicated
            // predicate rather than a shared selection check.
            commandBindings.Add(new CommandBinding(SubDIsolateOpenEdgesCommand, SubDIsolateOpenEdges, CanExecuteIsolateOpenEdges));
            commandBindings.Add(new CommandBinding(SubDIsolateSelfIntersectionsCommand, SubDIsolateSelfIntersections, CanExecuteIsolateSelfIntersections));
            commandBindings.Add(new CommandBinding(SubDUnHideSelectedFacesCommand, SubDUnHideSelectedFaces, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(GeomObjUnHideAllFacesCommand, SubDUnHideAllFaces, CanExecuteSubDCommand));

            // SubDAlignGroupCommand is another null-handler group entry gated by
            // CanExecuteAnyCommand.
            commandBindings.Add(new CommandBinding(SubDAlignGroupCommand, null, CanExecuteAnyCommand));

            // The four planarity commands share
            // CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand, while each has its own handler.
            commandBindings.Add(new CommandBinding(SubDMakePlanarCommand, SubDMakePlanar, CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakeXPlanarCommand, SubDMakeXPlanar, CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakeYPlanarCommand, SubDMakeYPlanar, CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDMakeZPlanarCommand, SubDMakeZPlanar, CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand));
            // The alignment commands use predicates named with selection counts, such as
            // CanExecuteSelectedSubDVertex2PlusOrEdgeCommand for the axis alignments and
            // CanExecuteSelectedSubDVertex3PlusOrEdge2PlusCommand for linear alignment. Each is
            // enabled by whatever rule its named predicate holds.
            commandBindings.Add(new CommandBinding(SubDMakeXAxisAlignCommand, SubDMakeXAxisAlign, CanExecuteSelectedSubDVertex2PlusOrEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeYAxisAlignCommand, SubDMakeYAxisAlign, CanExecuteSelectedSubDVertex2PlusOrEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeZAxisAlignCommand, SubDMakeZAxisAlign, CanExecuteSelectedSubDVertex2PlusOrEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeLinearAlignCommand, SubDMakeLinearAlign, CanExecuteSelectedSubDVertex3PlusOrEdge2PlusCommand));
            commandBindings.Add(new CommandBinding(SubDMakeParallelAlignCommand, SubDMakeParallelAlign, CanExecuteSelectedSubDEdge2PlusOrFace2PlusCommand));
            commandBindings.Add(new CommandBinding(SubDMakePerpendicularAlignCommand, SubDMakePerpendicularAlign, CanExecuteSelectedSubDEdge2PlusOrFace2PlusCommand));
            // SubDSetAngleAlign is gated by CanExecuteSelectedSubDFace2SharedEdgeCommand, a
            // predicate no other binding uses.
            commandBindings.Add(new CommandBinding(SubDSetAngleAlignCommand, SubDSetAngleAlign, CanExecuteSelectedSubDFace2SharedEdgeCommand));
            // SubDSetLengthDist uses CanExecuteSelectedSubDVertex2OrEdgeCommand, separate from the
            // Vertex2Plus predicate of the axis alignments.
            commandBindings.Add(new CommandBinding(SubDSetLengthDistCommand, SubDSetLengthDist, CanExecuteSelectedSubDVertex2OrEdgeCommand));
            // SubDMakeCoPlanarAlignCommand is bound to SubDMakeCoplanarAlign, whose name differs
            // in letter case.
            commandBindings.Add(new CommandBinding(SubDMakeCoPlanarAlignCommand, SubDMakeCoplanarAlign, CanExecuteSelectedSubDFace2PlusCommand));
            commandBindings.Add(new CommandBinding(SubDMakeEqualLengthAlignCommand, SubDMakeEqualLengthAlign, CanExecuteSelectedSubDEdge2PlusCommand));

            // The three lamina-loop fill commands share the predicate used by SubDExtend.
            // SubDFillLaminaLoopsCommand runs a handler named SubDFaceFillLaminaLoops.
            commandBindings.Add(new CommandBinding(SubDFaceFromLaminaLoopsCommand, SubDFaceFromLaminaLoops, CanExecuteSelectedSubDEdgeOrFaceCommandWithLaminasNotOnSymmetry));
            commandBindings.Add(new CommandBinding(SubDFillLaminaLoopsCommand, SubDFaceFillLaminaLoops, CanExecuteSelectedSubDEdgeOrFaceCommandWithLaminasNotOnSymmetry));
            commandBindings.Add(new CommandBinding(SubDQuadFillLaminaLoopsCommand, SubDQuadFillLaminaLoops, CanExecuteSelectedSubDEdgeOrFaceCommandWithLaminasNotOnSymmetry));

            // SetMaterialIds is gated by the same face-selection predicate as bevel and hinge.
            commandBindings.Add(new CommandBinding(SetMaterialIdsCommand, SetMaterialIds, CanExecuteSelectedSubDFaceCommand));

            // The shape commands split between the face predicate (planar, conical, triangular)
            // and the edge predicate (circular, linear).
            commandBindings.Add(new CommandBinding(SubDMakeFacePlanarCommand, SubDMakeFacePlanar, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(SubDMakeConicalCommand, SubDMakeConical, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(SubDMakeCircularCommand, SubDMakeCircular, CanExecuteSelectedSubDEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeLinearCommand, SubDMakeLinear, CanExecuteSelectedSubDEdgeCommand));
            commandBindings.Add(new CommandBinding(SubDMakeTriangularCommand, SubDMakeTriangular, CanExecuteSelectedSubDFaceCommand));

            // SubDSetProperties uses CanExecuteSubDEdgeOrFaceOrVertexCommand, a separate method
            // from the Selected-named element predicates used elsewhere.
            commandBindings.Add(new CommandBinding(SubDSetPropertiesCommand, SubDSetProperties, CanExecuteSubDEdgeOrFaceOrVertexCommand));

            commandBindings.Add(new CommandBinding(SubDTopoCleanupCommand, SubDTopoCleanup, CanExecuteSelectedSubDFaceCommand));
            // Spinning an edge has its own predicate, CanExecuteOneSelectedSubDEdgeCommand,
            // distinct from the general selected-edge predicate.
            commandBindings.Add(new CommandBinding(SubDSpinEdgeCommand, SubDSpinEdge, CanExecuteOneSelectedSubDEdgeCommand));

            // Bridge uses CanExecuteSelected2FaceGroupOr2EdgeGroupForBridgeCommand, which it does
            // not share with the glue command's two-edge-group check.
            commandBindings.Add(new CommandBinding(SubDBridgeCommand, SubDBridge, CanExecuteSelected2FaceGroupOr2EdgeGroupForBridgeCommand));

            // The symmetry block opens with a null-handler group entry. Creating mirror or
            // rotational symmetry shares CanExecuteStartSymmetryCommand, moving onto or off the
            // plane each have their own predicate, and editing, display toggle, unify and remove
            // share CanExecuteSymmetryComand.
            commandBindings.Add(new CommandBinding(SubDCreateSymmetryGroupCommand, null, CanExecuteAnyCommand));
            commandBindings.Add(new CommandBinding(SubDCreateSymmetryCommand, SubDCreateSymmetry, CanExecuteStartSymmetryCommand));
            commandBindings.Add(new CommandBinding(SubDCreateRotationalSymmetryCommand, SubDCreateRotationalSymmetry, CanExecuteStartSymmetryCommand));
            commandBindings.Add(new CommandBinding(SubDOnToSymmetryPlaneCommand, SubDOnToSymmetryPlane, CanExecuteOnToSymmetryComand));
            commandBindings.Add(new CommandBinding(SubDOffSymmetryPlaneCommand, SubDOffSymmetryPlane, CanExecuteOffSymmetryComand));
            commandBindings.Add(new CommandBinding(EditSymmetryPlaneCommand, SubDEditSymmetryPlane, CanExecuteSymmetryComand));
            commandBindings.Add(new CommandBinding(ToggleSymmetryDisplayCommand, ToggleSymmetryDisplay, CanExecuteSymmetryComand));
            commandBindings.Add(new CommandBinding(UnifySymmetryCommand, UnifySymmetry, CanExecuteSymmetryComand));
            commandBindings.Add(new CommandBinding(RemoveSymmetryCommand, RemoveSymmetry, CanExecuteSymmetryComand));

            // Smart fill reuses the lamina predicate shared with extend and the fill commands, and
            // is bound to SubDSmartFillLaminaLoops.
            commandBindings.Add(new CommandBinding(SubDSmartFillCommand, SubDSmartFillLaminaLoops, CanExecuteSelectedSubDEdgeOrFaceCommandWithLaminasNotOnSymmetry));

            // SubdivideAroundHole is gated by CanExecuteSelectedGeomEdgeCommand, while resize,
            // reposition and coplanar-edge removal need only the general SubD predicate.
            commandBindings.Add(new CommandBinding(SubdivideAroundHoleCommand, SubdivideAroundHole, CanExecuteSelectedGeomEdgeCommand));
            commandBindings.Add(new CommandBinding(ResizeObjectCommand, ResizeObject, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(RepositionObjectCommand, RepositionObject, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(CoPlanarEdgeRemovalCommand, CoPlanarEdgeRemoval, CanExecuteSubDCommand));

            // FaceGroupCommand runs DefineFaceGroup. It and clearing face groups use the
            // face-selection predicate, whereas clearing all groups uses CanExecuteSubDCommand.
            commandBindings.Add(new CommandBinding(FaceGroupCommand, DefineFaceGroup, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(ClearFaceGroupsCommand, ClearFaceGroups, CanExecuteSelectedSubDFaceCommand));
            commandBindings.Add(new CommandBinding(ClearAllFaceGroupsCommand, ClearAllFaceGroups, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(FaceGroupWithAngleCommand, GeomFaceGroupWithAngle, CanExecuteSelectedSubDFaceCommand));

            commandBindings.Add(new CommandBinding(SubDSnapGeometryToPlaneCommand, SubDSnapGeometryToPlane, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));
            // Collapsing the command stack, like SubDImportReferenceCommand below, uses
            // CanExecuteSubDCommandRegardlessOfFaceCount, a separate method from
            // CanExecuteSubDCommand.
            commandBindings.Add(new CommandBinding(CollapseCommandStackCommand, CollapseCommandStack, CanExecuteSubDCommandRegardlessOfFaceCount));

            // Reference commands split by predicate. Editing uses
            // CanExecuteSelectedHasReferenceCommand; adding a Brep, a surface or a plane
            // constraint uses CanExecuteSubDCommand; and updating, clearing, removing all and
            // toggling visibility share CanExecuteHasBrepReferenceCommand.
            commandBindings.Add(new CommandBinding(SubDEditReferenceCommand, SubDEditReference, CanExecuteSelectedHasReferenceCommand));
            commandBindings.Add(new CommandBinding(SubDAddBrepAsReferenceCommand, SubDAddBrepAsReference, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(SubDAddSurfaceAsReferenceCommand, SubDAddSurfaceAsReference, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(SubDImportReferenceCommand, SubDImportReference, CanExecuteSubDCommandRegardlessOfFaceCount));
            commandBindings.Add(new CommandBinding(SubDAddPlaneAsConstraintCommand, SubDAddPlaneAsConstraint, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(SubDUpdateSurfaceConstraintCommand, SubDUpdateSurfaceConstraint, CanExecuteHasBrepReferenceCommand));
            // SubDClearReferenceSurfacesCommand runs SubDClearBrepReferences.
            commandBindings.Add(new CommandBinding(SubDClearReferenceSurfacesCommand, SubDClearBrepReferences, CanExecuteHasBrepReferenceCommand));
            commandBindings.Add(new CommandBinding(SubDRemoveAllBrepConstraintsCommand, SubDRemoveAllBrepConstraints, CanExecuteHasBrepReferenceCommand));
            commandBindings.Add(new CommandBinding(SubDToggleBrepReferenceVisibilityCommand, SubDToggleBrepReferenceVisibility, CanExecuteHasBrepReferenceCommand));

            // The constrain commands share CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection,
            // except two-faces and parallel-planes, which use the Mutliple variant of that
            // predicate.
            commandBindings.Add(new CommandBinding(RemoveBrepConstraintsFromSelectedCommand, RemoveBrepConstraintsFromSelected, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(ConstrainToFaceCommand, ConstrainToFace, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(ConstrainToEdgeCommand, ConstrainToEdge, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(ConstrainToVertexCommand, ConstrainToVertex, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(ConstrainToTwoFacesCommand, ConstrainToTwoFaces, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelectionMutliple));
            commandBindings.Add(new CommandBinding(ConstrainToOneFaceCommand, ConstrainToOneFace, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(ConstrainToParallelPlanesCommand, ConstrainToParallelPlanes, CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelectionMutliple));

            // Baking a tweak, clearing the shrink wrap and overriding tangency each use a
            // predicate of their own.
            commandBindings.Add(new CommandBinding(BakeTweakToLevelOfDetailCommand, BakeTweakToLevelOfDetail, CanExecuteBakeTweakToLevelOfDetailCommand));
            commandBindings.Add(new CommandBinding(ClearShrinkWrapCommand, ClearShrinkWrap, CanExecuteClearShrinkWrap));
            commandBindings.Add(new CommandBinding(SubDOverrideTangencyCommand, SubDOverrideTangency, CanExecuteSelectedSubDEdgeOrFaceCommand));

            // Most of these tool commands pair a handler with a CanExecute method of the same name
            // plus an _CanExecute suffix.
            commandBindings.Add(new CommandBinding(SelectionFiltersCommand, SelectionFilters, SelectionFilters_CanExecute));
            commandBindings.Add(new CommandBinding(SectionOptionsCommand, SectionOptions, SectionOptions_CanExecute));
            commandBindings.Add(new CommandBinding(HDRISettingsCommand, HDRISettings, HDRISettings_CanExecute));
            commandBindings.Add(new CommandBinding(VertexEditorCommand, VertexEditor, VertexEditor_CanExecute));
            // GraphicsToolbarCommand and SubDCheckerCommand further down are bound without a
            // predicate, unlike their neighbours.
            commandBindings.Add(new CommandBinding(GraphicsToolbarCommand, GraphicsToolbar));
            commandBindings.Add(new CommandBinding(AdvancedTriadCommand, AdvancedTriad, AdvancedTriad_CanExecute));
            commandBindings.Add(new CommandBinding(SubDHistoryCommand, SubDHistory, SubDHistory_CanExecute));
            commandBindings.Add(new CommandBinding(SelectionSetsCommand, SelectionSets, SelectionSets_CanExecute));
            commandBindings.Add(new CommandBinding(SubDCheckerCommand, SubDChecker));
            // SubDConstraintOffset uses
            // CanExecuteAnyConstrainedSelectedSubDEdgeOrFaceOrVertexCommand, which no other
            // binding here uses.
            commandBindings.Add(new CommandBinding(SubDConstraintOffsetCommand, SubDConstraintOffset, CanExecuteAnyConstrainedSelectedSubDEdgeOrFaceOrVertexCommand));
            commandBindings.Add(new CommandBinding(SubDSmoothCommand, SubDSmooth, CanExecuteSubDCommand));

            // The two reference-geometry imports are the last bindings added and use only the
            // general SubD predicate, unlike SubDImportReferenceCommand above, which uses the
            // face-count-independent one.
            commandBindings.Add(new CommandBinding(ImportSubDReferenceGeometryCommand, ImportReferenceGeometry, CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(ImportSubDReferenceBrepSketchCommand, ImportReferenceBrepSketch, CanExecuteSubDCommand));
        }


        #endregion
    }
}
