/*
 * Decides whether SubD, mesh and geometry editing commands are enabled for WPF routed commands.
 * Each decision reads the shared static SubdObject, SubdExecutive, MeshObject, GeomObject and
 * AbsExecutive state, the active command mode, and the type and size of the current selection.
 * Each handler first sets e.Handled and e.CanExecute to false, returns early when a precondition
 * fails, and sets both to true together once its rule is met. Several combined handlers pass the
 * same event args on to other handlers. The edge test runs first, and the face test runs only when
 * the edge test left CanExecute false.
 */
using System.Windows;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFCommon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.WPFSubD
{
    public partial class UISubDModelingCommands
    {
        #region CommandsForSubDBakeTweaksToLevelOfDetail
        /// <summary>
        /// Enables baking only when the SubD object is in sub-object selection mode and its control
        /// mesh has at least one face. It also needs constraint geometry with a vertex Brep
        /// constraint on the control mesh, or reference geometry.
        /// </summary>
        public static void CanExecuteBakeTweakToLevelOfDetailCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            // Both flags start false, so every early return reports the command as disabled.
            // Handled becomes true only together with CanExecute, so a disabled answer leaves the
            // event unhandled and WPF keeps routing it to other bindings for the same command.
            e.Handled = false;
            e.CanExecute = false;
            if(SubdObject == null || SubdExecutive == null)
            {
                return;
            }
            if(SubdObject.CommandModeManager.CurrentCommandMode is not VPGASubObjectSelectionCmdMode)
            {
                return;
            }
            // A control mesh with no polygon faces disables baking even when constraint or
            // reference geometry exists.
            if(SubdObject.SubDExec.ControlMesh.GetPolyFaces().Size == 0)
            {
                return;
            }
            // When constraint geometry is present but the control mesh has no vertex constraint,
            // control falls through, so reference geometry alone can still enable the command.
            if(SubdObject.ConstraintGeometry != null && SubDExecutive.HasVertexBrepConstraint(SubdObject.SubDExec.ControlMesh))
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
            if(SubdObject.ReferenceGeometry != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        #endregion
        
        #region CommandsForSelectedSubDEdgeCommand
        /// <summary>
        /// Requires an edge selection whose count is exactly 2 and InSubDSelectionMode returning
        /// true. A count of 1 or 3 leaves the command disabled.
        /// </summary>
        public static void CanExecuteOneSelectedSubDEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if(SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyEdgeSelection edgeSelection && edgeSelection.GetSelectionCount() > 0
                && edgeSelection.GetSelectionCount() == 2 && InSubDSelectionMode() == true)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
        }
        /// <summary>
        /// For any command bound here other than SubDInsertLoopsCommand, a non-empty edge selection
        /// is enough and the selection mode is not checked. SubDInsertLoopsCommand also needs more
        /// than two edges and InSubDSelectionMode returning true.
        /// </summary>
        public static void CanExecuteSelectedSubDEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyEdgeSelection edgeSelection)
            {
                if (edgeSelection.GetSelectionCount() > 0)
                {
                    // e.Command tells which bound command is being queried, so one handler serves
                    // several commands. Example: with 2 edges selected, SubDInsertLoopsCommand
                    // stays disabled while any other command routed here is enabled.
                    if (e.Command == SubDInsertLoopsCommand)
                    {
                        if (edgeSelection.GetSelectionCount() > 2 && InSubDSelectionMode() == true)
                        {
                            e.Handled = true;
                            e.CanExecute = true;
                            return;
                        }
                    }
                    else
                    {
                        e.Handled = true;
                        e.CanExecute = true;
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Enabled only when the edge selection holds at least one lamina edge and no lamina edge
        /// touches a symmetry plane at either end. Non-lamina edges are ignored entirely.
        /// </summary>
        public static void CanExecuteSelectedSubDEdgeCommandWithLaminasNotOnSymmetry(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            // Records whether any lamina edge was seen, because the loop can finish without
            // returning, and a selection with no lamina edge must stay disabled.
            bool lamina = false;
            if(SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            {
                return;
            }
            if(SubdExecutive.CurrentSelection is PolyEdgeSelection edgeSelection)
            {
                if(edgeSelection.GetSelectionCount() > 0)
                {
                    IwTArray<IwPolyEdge> edges = edgeSelection.GetSelectedEdges(false);
                    foreach(IwPolyEdge e1 in edges)
                    {
                        if(e1.IsLamina())
                        {
                            lamina = true;
                            if(e1.StartVertex.IsOnAnySymmetryPlane || e1.EndVertex.IsOnAnySymmetryPlane)
                            {
                                // A single lamina edge with an end vertex on a symmetry plane
                                // disables the command at once, whatever the other edges are.
                                // Example: two lamina edges, the second with its start vertex on a
                                // plane, give a disabled result even though the first passed.
                                return;
                            }
                        }
                    }
                }
            }
            // Also stays false when the selection is not an edge selection or is empty, since the
            // loop never ran.
            if (lamina == true)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        /// <summary>
        /// Needs more than two selected edges, that is three or more. No command-mode test is made.
        /// </summary>
        public static void CanExecuteSelectedSubDEdge2PlusCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyEdgeSelection edgeSelection)
            {
                if (edgeSelection.GetSelectionCount() > 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion

        
        #region CommandsForSubDEdgeCommand
        /// <summary>
        /// Enables whenever the control mesh has a face; with no faces, at least one wire edge is
        /// needed. Selection and command mode are not consulted.
        /// </summary>
        public static void CanExecuteSubDEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if(SubdObject == null || SubdExecutive == null)
            {
                return;
            }
            if(SubdExecutive.ControlMesh.GetFirstPolyFace() == null)
            {
                // Only a mesh with neither faces nor wire edges disables the command. Wire edges
                // are gathered into a fresh array, and only in the faceless case.
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                SubdExecutive.ControlMesh.GetWirePolyEdges(edges);
                if(edges.Size == 0)
                {
                    return;
                }
            }
            e.Handled = true;
            e.CanExecute = true;
        }
        #endregion
        #region CommandsForSelectedSubDVertexCommand
        /// <summary>
        /// Enabled for a non-empty vertex selection while InSubDSelectionMode returns true.
        /// </summary>
        public static void CanExecuteSelectedSubDVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InSubDSelectionMode() == false)
            {
                return;
            }
            // SubdExecutive has no null test of its own here, so reaching this line relies on
            // InSubDSelectionMode having returned true.
            if (SubdExecutive.CurrentSelection is PolyVertexSelection vertexSelection)
            {
                if (vertexSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion
        #region CommandsForSelectedSubDVertexOrEdgeCommand
        /// <summary>
        /// Enabled for a non-empty vertex selection or a non-empty edge selection. The two type
        /// tests are independent, and either can set the flags.
        /// </summary>
        public static void CanExecuteSelectedSubDVertexOrEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InSubDSelectionMode() == false)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyVertexSelection vertexSelection)
            {
                if (vertexSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            if (SubdExecutive.CurrentSelection is PolyEdgeSelection edgeSelection)
            {
                if (edgeSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion
        #region CommandsForSelectedSubDVertexOrFaceCommand
        /// <summary>
        /// Same rule as the vertex-or-edge handler, with face selections in place of edge
        /// selections.
        /// </summary>
        public static void CanExecuteSelectedSubDVertexOrFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InSubDSelectionMode() == false)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyVertexSelection vertexSelection)
            {
                if (vertexSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            if (SubdExecutive.CurrentSelection is PolyFaceSelection faceSelection)
            {
                if (faceSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion
        
        #region CommandsForSelectedGeomEdgeCommand
        /// <summary>
        /// For the geometry object, requires sub-object selection mode and an executive holding a
        /// non-empty polygon edge selection or a non-empty edge selection.
        /// </summary>
        public static void CanExecuteSelectedGeomEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if(GeomObject == null || GeomObject == null)
            {
                return;
            }
            // The `is not` pattern also returns on a null mode. It accepts
            // VPGASubObjectSelectionCmdMode and any type derived from it, whereas
            // InGeomSelectionMode requires the exact type, so these two gates can disagree for a
            // derived mode.
            if(GeomObject.CommandModeManager.CurrentCommandMode is not VPGASubObjectSelectionCmdMode)
            {
                return;
            }
            if(AbsExecutive.CurrentSelection is PolyEdgeSelection polyEdgeSelection)
            {
                if(polyEdgeSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            if(AbsExecutive.CurrentSelection is EdgeSelection edgeSelection)
            {
                if(edgeSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion
        #region CommandsForSelectedGeomFaceCommand
        /// <summary>
        /// Face counterpart of the geometry edge handler: a non-empty polygon face selection or a
        /// non-empty face selection qualifies.
        /// </summary>
        public static void CanExecuteSelectedGeomFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if(GeomObject == null || GeomObject == null)
            {
                return;
            }
            if(GeomObject.CommandModeManager.CurrentCommandMode is not VPGASubObjectSelectionCmdMode)
            {
                return;
            }
            if(AbsExecutive.CurrentSelection is PolyFaceSelection polyFaceSelection)
            {
                if(polyFaceSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            if (AbsExecutive.CurrentSelection is FaceSelection faceSelection)
            {
                if(faceSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion
        
        #region CommandsForSelectedSubDVertex3PlusOrEdge2PlusCommand
        /// <summary>
        /// Gated by InAnySubDSelectionMode rather than InSubDSelectionMode. Enabled for at least
        /// three vertices or at least three edges; two of either stays disabled.
        /// </summary>
        public static void CanExecuteSelectedSubDVertex3PlusOrEdge2PlusCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InAnySubDSelectionMode() == false)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyVertexSelection vertexSelection)
            {
                if (vertexSelection.GetSelectionCount() > 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            if (SubdExecutive.CurrentSelection is PolyEdgeSelection edgeSelection)
            {
                if (edgeSelection.GetSelectionCount() > 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion
        #region CommandsForSelectedSubDVertex2PlusOrEdgeCommand
        /// <summary>
        /// Thresholds differ by type: vertices need at least two, edges at least one. Example: one
        /// selected vertex leaves it disabled, while one selected edge enables it.
        /// </summary>
        public static void CanExecuteSelectedSubDVertex2PlusOrEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InAnySubDSelectionMode() == false)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyVertexSelection vertexSelection)
            {
                if (vertexSelection.GetSelectionCount() > 1)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            if (SubdExecutive.CurrentSelection is PolyEdgeSelection edgeSelection)
            {
                if (edgeSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion
        #region CommandsForSelectPartial
        /// <summary>
        /// Accepts only exact counts: three faces, or three or six edges.
        /// </summary>
        public static void selectPartial_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InAnySubDSelectionMode() == false)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyFaceSelection faceSelection)
            {
                if (faceSelection.GetSelectionCount() == 3)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            if (SubdExecutive.CurrentSelection is PolyEdgeSelection edgeSelection)
            {
                // Counts of 4, 5 or 7 edges all leave the command disabled, as does any face count
                // other than 3.
                if (edgeSelection.GetSelectionCount() == 6 || edgeSelection.GetSelectionCount() == 3)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion
        
        #region CommandsForRetopoovleVertexCommand
        /// <summary>
        /// A non-null MeshObject enables the command straight away, before any SubD check, so the
        /// mesh case wins even when no SubD object exists.
        /// </summary>
        public static void CanExecuteRetopoCommandWithVertexSelectoin(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (MeshObject != null)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }
            // The selection is read through SubdObject.SubDExec here, and a non-vertex selection
            // disables the command.
            if (SubdObject.SubDExec.CurrentSelection is not PolyVertexSelection vertexSelection)
            {
                return;
            }
            if (vertexSelection.GetSelectionCount() == 0)
            {
                return;
            }
            if(SubdObject.CommandModeManager.CurrentCommandMode is not VPGASubObjectSelectionCmdMode)
            {
                return;
            }
            // Last gate: the SubD object must be in reference-mesh mode. All earlier conditions
            // holding without it still leave the command disabled.
            if (SubdObject.inRefMeshMode == true)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        #endregion
        #region CommandsForAffectedBrepConstraintCommand
        /// <summary>
        /// Accepts a non-empty selection of any selection type in sub-object selection mode,
        /// provided the SubD executive has a constraint Brep.
        /// </summary>
        public static void CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if(SubdObject == null || SubdExecutive == null)
            {
                return;
            }
            AbstractPolySelection polySelection = SubdObject.SubDExec.CurrentSelection;
            // A null selection and an empty selection both disable the command.
            if(polySelection == null)
            {
                return;
            }
            if(polySelection.GetSelectionCount() == 0)
            {
                return;
            }
            if (SubdObject.CommandModeManager.CurrentCommandMode is not VPGASubObjectSelectionCmdMode)
            {
                return;
            }
            if(SubdObject.SubDExec.ConstraintBrep != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        /// <summary>
        /// Applies the same gates as the previous handler, with the MeshObject shortcut first. It
        /// also requires a constraint Brep with at least two surfaces.
        /// </summary>
        public static void CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelectionMutliple(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (MeshObject != null)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }
            AbstractPolySelection polySelection = SubdObject.SubDExec.CurrentSelection;
            if (polySelection == null)
            {
                return;
            }
            if (polySelection.GetSelectionCount() == 0)
            {
                return;
            }
            if (SubdObject.CommandModeManager.CurrentCommandMode is not VPGASubObjectSelectionCmdMode)
            {
                return;
            }
            if (SubdObject.SubDExec.ConstraintBrep == null)
            {
                return;
            }
            // Surfaces go into a fresh array, so the count comes from this call alone. Example: a
            // Brep with one surface gives numSurfaces 1, and the command stays disabled.
            IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
            SubdObject.SubDExec.ConstraintBrep.GetSurfaces(surfaces);
            int numSurfaces = surfaces.Size;
            if ((SubdObject.SubDExec.ConstraintBrep != null) && (numSurfaces >= 2))
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        #endregion
        #region CommandsForSelectedSubDVertex2OrEdgeCommand
        /// <summary>
        /// Vertices need exactly two, while any non-empty edge selection qualifies. Three selected
        /// vertices leave the command disabled.
        /// </summary>
        public static void CanExecuteSelectedSubDVertex2OrEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InAnySubDSelectionMode() == false)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyVertexSelection vertexSelection)
            {
                if (vertexSelection.GetSelectionCount() == 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            if (SubdExecutive.CurrentSelection is PolyEdgeSelection edgeSelection)
            {
                if (edgeSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion
        #region CommandsForSubDVertexCommand
        /// <summary>
        /// Same empty-mesh rule as CanExecuteSubDEdgeCommand, but it also requires
        /// InSubDSelectionMode returning true.
        /// </summary>
        public static void CanExecuteSubDVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InSubDSelectionMode() == false)
            {
                return;
            }
            if (SubdExecutive.ControlMesh.GetFirstPolyFace() == null)
            {
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                SubdExecutive.ControlMesh.GetWirePolyEdges(edges);
                if(edges.Size == 0)
                {
                    return;
                }
            }
            e.Handled = true;
            e.CanExecute = true;
        }
        #endregion
        #region CommandsForAnyConstrainedSelectedSubDEdgeOrFaceOrVertexCommand
        /// <summary>
        /// Enabled when some selected element carries a BrepConstraintAttribute found under
        /// attribute key 325. For edges, the edge itself or either end vertex counts. For faces,
        /// the face itself, any of its edges, or those edges' end vertices count.
        /// </summary>
        public static void CanExecuteAnyConstrainedSelectedSubDEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            // Starts false and is only ever set true, so any single constrained element enables
            // the command. Scanning continues after a match but cannot change the result.
            bool constraint = false;
            if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyEdgeSelection edgeSelection)
            {
                if (edgeSelection.GetSelectionCount() > 0)
                {
                    IwTArray<IwPolyEdge> selectedEdges = edgeSelection.GetSelectedEdges(false);
                    foreach(IwPolyEdge edge in selectedEdges)
                    {
                        if(edge.FindAttribute(325) is BrepConstraintAttribute)
                        {
                            constraint = true;
                        }
                        if(edge.StartVertex.FindAttribute(325) is BrepConstraintAttribute)
                        {
                            constraint = true;
                        }
                        if(edge.EndVertex.FindAttribute(325) is BrepConstraintAttribute)
                        {
                            constraint = true;
                        }
                    }
                }
            }
            if (SubdExecutive.CurrentSelection is PolyFaceSelection faceSelection)
            {
                if (faceSelection.GetSelectionCount() > 0)
                {
                    IwTArray<IwPolyFace> selectedFaces = faceSelection.GetSelectedFaces();
                    IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                    foreach(IwPolyFace polyFace in selectedFaces)
                    {
                        if(polyFace.FindAttribute(325) is BrepConstraintAttribute)
                        {
                            constraint = true;
                        }
                        // Edges and their end vertices of each selected face are checked even when
                        // the face itself already carries the attribute.
                        polyFace.GetPolyEdges(edges);
                        foreach(IwPolyEdge edge in edges)
                        {
                            if (edge.FindAttribute(325) is BrepConstraintAttribute)
                            {
                                constraint = true;
                            }
                            if (edge.StartVertex.FindAttribute(325) is BrepConstraintAttribute)
                            {
                                constraint = true;
                            }
                            if (edge.EndVertex.FindAttribute(325) is BrepConstraintAttribute)
                            {
                                constraint = true;
                            }
                        }
                    }
                }
            }
            // Any selection that is neither an edge nor a face selection arrives here with
            // constraint still false.
            if (constraint)
            {
                e.Handled = true;
                e.CanExecute = true;
            }

        }
        #endregion
        #region CommandsForSelectedSubDEdgeOrFaceCommand
        /// <summary>
        /// Tries the edge rule first and falls back to the face rule only when the edge rule left
        /// CanExecute false. CanExecuteSelectedSubDEdgeCommand resets both flags on entry, so a
        /// failed edge test leaves them false before the face test runs.
        /// </summary>
        public static void CanExecuteSelectedSubDEdgeOrFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InSubDSelectionMode() == false)
            {
                return;
            }
            CanExecuteSelectedSubDEdgeCommand(sender, e);
            if(e.CanExecute == true)
            {
                return;
            }
            CanExecuteSelectedSubDFaceCommand(sender, e);
        }
        /// <summary>
        /// Lamina-aware variant of the edge-or-face handler, in the same order: the edge test
        /// first, then the face test only if the edge test failed.
        /// </summary>
        public static void CanExecuteSelectedSubDEdgeOrFaceCommandWithLaminasNotOnSymmetry(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InSubDSelectionMode() == false)
            {
                return;
            }
            CanExecuteSelectedSubDEdgeCommandWithLaminasNotOnSymmetry(sender, e);
            if (e.CanExecute == true)
            {
                return;
            }
            CanExecuteSelectedSubDFaceCommandWithLaminasNotOnSymmetry(sender, e);
        }
        /// <summary>
        /// Edges are counted with GetSelectedEdges(true).Size, while faces use GetSelectionCount.
        /// Each needs more than one, so a single edge or single face stays disabled.
        /// </summary>
        public static void CanExecuteSelectedSubDEdge2PlusOrFace2PlusCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InAnySubDSelectionMode() == false)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyEdgeSelection edgeSelection)
            {
                if (edgeSelection.GetSelectedEdges(true).Size > 1)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            // Skips the face test once the edge test has passed.
            if (e.CanExecute == true)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyFaceSelection faceSelection)
            {
                if (faceSelection.GetSelectionCount() > 1)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        /// <summary>
        /// Requires exactly two selected faces and exactly two entries from
        /// GetEdgesBetweenSelectedFaces. Three faces, or two faces with any other number of edges
        /// between them, leave the command disabled.
        /// </summary>
        public static void CanExecuteSelectedSubDFace2SharedEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InAnySubDSelectionMode() == false)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection is PolyFaceSelection faceSelection)
            {
                if (faceSelection.GetSelectionCount() == 2 && faceSelection.GetEdgesBetweenSelectedFaces().Size == 2)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion

        #region CommandsForSubDEdgeOrFaceCommandCommand
        /// <summary>
        /// Does not depend on the selection: the edge rule runs first, and the face rule runs only
        /// when the edge rule left CanExecute false. The edge rule alone enables the command
        /// whenever the control mesh has any face or wire edge.
        /// </summary>
        public static void CanExecuteSubDEdgeOrFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }
            CanExecuteSubDEdgeCommand(sender, e);
            if (e.CanExecute == true)
            {
                return;
            }
            CanExecuteSubDFaceCommand(sender, e);
        }
        #endregion
        #region CommandsForAnySelectedSubDEdgeOrFaceOrVertexCommand
        /// <summary>
        /// Any non-empty selection of any type qualifies, gated by InAnySubDSelectionMode.
        /// </summary>
        public static void CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InAnySubDSelectionMode() == false)
            {
                return;
            }
            if (SubdExecutive.GetSelectionCount() > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        #endregion
        #region CommandsForSelectedSubDEdgeOrFaceOrVertexCommand
        /// <summary>
        /// Same as the previous handler, but gated by InSubDSelectionMode instead of
        /// InAnySubDSelectionMode.
        /// </summary>
        public static void CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InSubDSelectionMode() == false)
            {
                return;
            }
            if (SubdExecutive.GetSelectionCount() > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        #endregion
        #region CommandsForSelectedSubDEdgeOrFaceOrMeshFaceCommand
        /// <summary>
        /// Checks the SubD object and then the mesh object, each against its own selection mode and
        /// selection count; either one can enable the command.
        /// </summary>
        public static void CanExecuteSelectedSubDEdgeOrFaceOrVertexOrMeshFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject != null)
            {
                // This return also skips the mesh branch, so a SubD object outside SubD selection
                // mode disables the command even when a mesh selection exists.
                if (InSubDSelectionMode() == false)
                {
                    return;
                }
                if (SubdExecutive.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            if (MeshObject != null)
            {
                // Returning here does not undo flags already set by the SubD branch. With both
                // objects present, a non-empty SubD selection keeps the command enabled whatever
                // the mesh state.
                if (InMeshSelectionMode() == false)
                {
                    return;
                }
                if (MeshObject.meshExecutive.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        #endregion
        #region CommandsForSelectedSubDEdgeOrFaceOrMultipleVertexCommand
        /// <summary>
        /// A vertex selection needs at least two vertices, and any other selection type needs at
        /// least one element. Example: one vertex leaves it disabled, while one edge or one face
        /// enables it.
        /// </summary>
        public static void CanExecuteSelectedSubDEdgeOrFaceOrMultipleVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (InSubDSelectionMode() == false)
            {
                return;
            }
            int selectionCount = SubdExecutive.GetSelectionCount();
            // An empty selection returns here, before SelectionType is read.
            if (selectionCount == 0)
            {
                return;
            }
            if (SubdExecutive.CurrentSelection.SelectionType == TopologyType.Vertex && selectionCount > 1)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
            if (SubdExecutive.CurrentSelection.SelectionType != TopologyType.Vertex && selectionCount > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        #endregion

        #region CommandsForGeomSelectedEdgeOrFaceCommand
        /// <summary>
        /// Returns true only when GeomObject and AbsExecutive exist and the current command mode's
        /// runtime type is exactly VPGASubObjectSelectionCmdMode. A mode of a derived type returns
        /// false.
        /// </summary>
        public static bool InGeomSelectionMode()
        {
            if(GeomObject == null || AbsExecutive == null)
            {
                return false;
            }
            // Guards the GetType call below, which would throw on a null mode.
            if(GeomObject.CommandModeManager.CurrentCommandMode == null)
            {
                return false;
            }
            if(GeomObject.CommandModeManager.CurrentCommandMode.GetType() == typeof(VPGASubObjectSelectionCmdMode))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Enabled for any non-empty selection on the geometry executive while InGeomSelectionMode
        /// returns true.
        /// </summary>
        public static void CanExecuteSelectedGeomEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if(GeomObject == null || AbsExecutive == null || !AbsExecutive.HasAnySelection)
            {
                return;
            }
            if(InGeomSelectionMode() == false)
            {
                return;
            }
            if(AbsExecutive.GetSelectionCount() > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        /// <summary>
        /// Runs the geometry edge rule, then the face rule only if the edge rule failed. Both
        /// repeat their own null and mode checks and reset the flags on entry, so a failed edge
        /// test hands the face test false flags.
        /// </summary>
        public static void CanExecuteSelectedGeomEdgeOrFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if (GeomObject == null || AbsExecutive == null || !AbsExecutive.HasAnySelection)
            {
                return;
            }
            if(InGeomSelectionMode() == false)
            {
                return;
            }
            CanExecuteSelectedGeomEdgeCommand(sender, e);
            if (e.CanExecute == true)
            {
                return;
            }
            CanExecuteSelectedGeomFaceCommand(sender, e);
        }
        #endregion

    }
}
