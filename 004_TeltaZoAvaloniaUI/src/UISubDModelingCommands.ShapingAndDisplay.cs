using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.Imaging;
using System.Windows.Input;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Polygon;
using Button = Avalonia.Controls.Button;
using TextBox = Avalonia.Controls.TextBox;
using Avalonia.Controls;
using Avalonia;
using Teltazo.OpenGL;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Contains the executable code for commands created for the IwCAD user interface
    /// </summary>
    public partial class UISubDModelingCommands
    {
        /// <summary>
        /// Command objects are created lazily on first access and then reused. The name string,
        /// labels, icon paths and tooltip are fixed at that moment.
        /// </summary>
        public static UiCommand SubDMakeYAxisAlignCommand
        {
            get
            {
                if (subDMakeYAxisAlignCommand is null)
                {
                    subDMakeYAxisAlignCommand = new UiCommand(
                         "SubDMakeYAxisAlignCommand",
                         typeof(Ribbon),
                         "Align Y-Axis",
                         "avares://PowerSurfacingStudio/Resources/SubD/S_AlignYAxis_32.png",
                         "avares://PowerSurfacingStudio/Resources/SubD/S_AlignYAxis_24.png",
                         "Align the current selection to the Y Axis. [SubD command: requires two or more selected vertices or one or more selected edges]");
                }

                return subDMakeYAxisAlignCommand;
            }
        }
        /// <summary>
        /// Every SubD handler below follows the same order: send the command to the SubD executive,
        /// invalidate the object's geometry without a full recalculation, then repaint. If the
        /// invalidate step is skipped, the views keep showing the old shape.
        /// </summary>
        public static void SubDMakeZAxisAlign(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;
            if (subdObject == null)
                return;

            // Send the command to the executive
            TopoMakeZAxisAlignCmd alignCmd = new TopoMakeZAxisAlignCmd(SubdExecutive);
            alignCmd.Send();

            // All validation bits except Recalculate are invalidated. The geometry is redrawn from
            // the edited mesh without rebuilding the graph.
            subdObject.Invalidate(ValidationTypes.Geometry & ~ValidationTypes.Geometry);

            Global.RepaintAllViews();
        }

        public static UiCommand SubDMakeZAxisAlignCommand
        {
            get
            {
                if (subDMakeZAxisAlignCommand is null)
                {
                    subDMakeZAxisAlignCommand = new UiCommand(
                         "SubDMakeZPlanarCommand",
                         typeof(Ribbon),
                         "Align Z-Axis",
                         "avares://PowerSurfacingStudio/Resources/SubD/S_AlignZAxis_32.png",
                         "avares://PowerSurfacingStudio/Resources/SubD/S_AlignZAxis_24.png",
                         "Align the current selection to the Z Axis. [SubD command: requires two or more selected vertices or one or more selected edges]");
                }

                return subDMakeZAxisAlignCommand;
            }
        }

        /// <summary>
        /// Enables Remove only when the geometry selection mode is active and the selection holds
        /// between 1 and 999 items. It also requires that the selection is a face, edge or vertex
        /// selection. Larger selections stay disabled because the checks below walk the selection
        /// on every CanExecute query.
        /// </summary>
        public static void CanExecuteGeomRemoveCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            // Both flags start false, so every early return leaves the command disabled and the
            // event unhandled.
            e.Handled = false;
            e.CanExecute = false;

            if (GeomObject is null || AbsExecutive is null || !AbsExecutive.HasAnySelection)
                return;

            // We only want to enable the Remove command when in the selection mode (Vertices, Edges, or Faces) that 
            // is currently active.
            if (!InGeomSelectionMode())
                return;

            // If the count reaches 1000 or more, the flags stay false from the start of the
            // method.
            var selCount = AbsExecutive.GetSelectionCount();
            // Check if executive has selections...
            if (selCount > 0 && selCount < 1000)
            {
                var faceSelection = AbsExecutive.CurrentSelection as PolyFaceSelection;
                var edgeSelection = AbsExecutive.CurrentSelection as PolyEdgeSelection;
                var vertexSelection = AbsExecutive.CurrentSelection as PolyVertexSelection;

                // Any other kind of selection leaves the command disabled.
                if (faceSelection is null && edgeSelection is null && vertexSelection is null) return;

                // we do not want to allow a remove with an overly complex polyface or selection, this is heavily used in modeling and 
                // we need to err on the side of performance
                if (faceSelection != null)
                {
                    // A face selection qualifies only when at least one edge lies between the
                    // selected faces. A single isolated face therefore cannot be removed.
                    IwTArray<IwPolyEdge> edges = faceSelection.GetEdgesBetweenSelectedFaces();

                    if (edges is null || edges.Size == 0)
                        return;

                }

                if (vertexSelection != null)
                {
                    IwTArray<IwPolyVertex> vertices = vertexSelection.GetSelectedVertices();
                    if (vertices != null)
                    {
                        foreach (var vertex in vertices)
                        {
                            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                            // Counts the edges that start at each vertex. If any selected vertex
                            // has more than two, the command is disabled, so only vertices joining
                            // at most two edges can be removed.
                            vertex.GetStartingPolyEdges(edges);

                            if (edges.Size > 2)
                                return;
                        }
                    }
                }

                // Indicate that the event was handled, including allowing the CanExecute()
                // event handler to run to get the actual CanExecute condition...
                e.Handled = true;

                // Enable command if in certain modes...
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Clears the context menu before anything else, so it does not linger over geometry that
        /// is about to change.
        /// </summary>
        public static void GeomRemove(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.UICallback.ClearContextMenu(false);

            if (GeomObject is null)
                return;

            // Send the command to the executive
            TopoRemoveCmd removeCmd = new TopoRemoveCmd(AbsExecutive);

            removeCmd.Send();

            // Removal changes the topology that the icons reflect, so they are marked for refresh.
            AbstractExecutive.IconsNeedUpdate = true;

            // Geometric object needs recalculation but graph does not need to rebuild...
            GeomObject.Invalidate(ValidationTypes.Geometry & ~ValidationTypes.Geometry);

            // Make sure any active selection mode gizmo is hidden - the selections will have cleared and the
            // gizmo needs to hide.
            VPGASubObjectSelectionCmdMode activeCmdMode = Global.GetSelectionCmdMode();
            // The gizmo is hidden because removal leaves nothing selected for it to sit on.
            if (activeCmdMode != null)
                activeCmdMode.SetGizmoVisibility(false);

            Global.RepaintAllViews();
        }

        public static UiCommand SubdGlueEdgeGroupsCommand
        {
            get // Edge Constraint Command
            {
                if (glueEdgesCommand is null)
                {
                    glueEdgesCommand = new UiCommand(
                        "GlueEdgeGroup",
                        typeof(Ribbon),
                        "Glue Edges",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_GlueEdgeGroups_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/glue_edge_group_24.png",
                        "Glue Edges");
                }

                return glueEdgesCommand;
            }
        }

        public static void GlueEdgeGroups(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;
            if (subdObject == null)
                return;

            // Send the command to the executive
            TopoGlueEdgeGroupsCmd cmd = new TopoGlueEdgeGroupsCmd(SubdExecutive);
            cmd.Send();

            subdObject.Invalidate(ValidationTypes.Geometry & ~ValidationTypes.Geometry);

            Global.RepaintAllViews();
        }

        public static UiCommand SubDMergeVerticesCommand
        {
            get
            {
                if (subDMergeVerticesCommand is null)
                {
                    subDMergeVerticesCommand = new UiCommand(
                         "SubDMergeVerticesCommand",
                         typeof(Ribbon),
                         "Merge V",
                         "avares://PowerSurfacingStudio/Resources/SubD/S_MergeVerts_32.png",
                         "avares://PowerSurfacingStudio/Resources/SubD/S_MergeVerts_24.png",
                         "Collapses two or more vertices or edges into one.  The first vertex or edge will be stationary. [SubD command: requires selection of two or more vertices or edges.]");
                }

                return subDMergeVerticesCommand;
            }
        }

        /// <summary>
        /// The first vertex or edge in the selection stays where it is, and the others collapse
        /// onto it.
        /// </summary>
        public static void SubDMergeVertices(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;
            if (subdObject == null)
                return;
            // Send the command to the executive
            TopoMergeVerticesCmd zebraCmd = new TopoMergeVerticesCmd(SubdExecutive);

            zebraCmd.Send();

            VPGASubObjectSelectionCmdMode activeCmdMode = Global.GetSelectionCmdMode();
            // Merging changes where the selection is, so the gizmo is placed again on the merged
            // result.
            activeCmdMode?.SnapGizmoPlacementToSelection(false, false);

            subdObject.Invalidate(ValidationTypes.Geometry & ~ValidationTypes.Geometry);

            Global.RepaintAllViews();
        }

        public static UiCommand SubDMakeConicalCommand
        {
            get
            {
                if (subDMakeConicalCommand is null)
                {
                    subDMakeConicalCommand = new UiCommand(
                         "SubDMakeConicalCommand",
                         typeof(Ribbon),
                         "Conical Constraint",  
                         null,
                         "");
                }
                return subDMakeConicalCommand;
            }
        }

        /// <summary>
        /// Unlike the other handlers, this one does not invalidate or repaint after sending, so the
        /// view refreshes only when something else triggers it.
        /// </summary>
        public static void SubDMakeConical(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;
            if (subdObject == null)
                return;
            // Send the command to the executive
            SetFacesStyleConicalCmd cmd = new SetFacesStyleConicalCmd(SubdExecutive);

            cmd.Send();
        }

        public static UiCommand SubDMakeCircularCommand
        {
            get
            {
                if (subDMakeCircularCommand is null)
                {
                    subDMakeCircularCommand = new UiCommand(
                         "SubDMakeCircularCommand",
                         typeof(Ribbon),
                         "Circle Constraint",  
                         null,
                         "");
                }
                return subDMakeCircularCommand;
            }
        }

        /// <summary>
        /// Like the conical handler, this one sends the command without invalidating or repainting.
        /// </summary>
        public static void SubDMakeCircular(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;
            if (subdObject == null)
                return;
            // Send the command to the executive
            SetEdgesStyleCircularCmd cmd = new SetEdgesStyleCircularCmd(SubdExecutive);

            cmd.Send();
        }

        public static UiCommand SubDMakeLinearCommand
        {
            get
            {
                if (subDMakeLinearCommand is null)
                {
                    subDMakeLinearCommand = new UiCommand(
                         "SubDMakeLinearCommand",
                         typeof(Ribbon),
                         "Line Constraint",  
                         null,
                         "");
                }
                return subDMakeLinearCommand;
            }
        }

        /// <summary>
        /// Sends the command without invalidating or repainting.
        /// </summary>
        public static void SubDMakeLinear(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;
            if (subdObject == null)
                return;
            // Send the command to the executive
            SetEdgesStyleLinearCmd cmd = new SetEdgesStyleLinearCmd(SubdExecutive);

            cmd.Send();
        }

        public static UiCommand SetMaterialIdsCommand
        {
            get
            {
                if (setMaterialIdsCommand is null)
                {
                    setMaterialIdsCommand = new UiCommand(
                         "SetMaterialIdsCommand",
                         typeof(Ribbon),
                         "Set Material Ids",
                         "avares://PowerSurfacingStudio/Resources/S_Material_24.png",
                         "avares://PowerSurfacingStudio/Resources/S_Material_24.png",
                         null);
                }
                return setMaterialIdsCommand;
            }
        }

        /// <summary>
        /// The material id is always 1. The repaint happens even when there is no SubD object.
        /// </summary>
        public static void SetMaterialIds(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;
            if (subdObject != null)
            {
                // Send the command to the executive
                SetMaterialIdsCmd cmd = new SetMaterialIdsCmd(SubdExecutive) { MaterialId = 1 };

                cmd.Send();

                subdObject.Invalidate(ValidationTypes.Geometry & ~ValidationTypes.Geometry);
            }
            Global.RepaintAllViews();
        }

        public static UiCommand SubDMakeFacePlanarCommand
        {
            get
            {
                if (subDMakeFacePlanarCommand is null)
                {
                    subDMakeFacePlanarCommand = new UiCommand(
                         "SubDMakeFacePlanarCommand",
                         typeof(Ribbon),
                         "Planar",
                         "avares://PowerSurfacingStudio/Resources/SubD/Flatten_32.png",
                         "avares://PowerSurfacingStudio/Resources/SubD/Flatten_24.png",
                         "Make the current selection planar. [SubD command: requires selection of vertices, edges or faces.]");
                }

                return subDMakeFacePlanarCommand;
            }
        }

        public static void SubDMakeFacePlanar(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;
            if (subdObject == null)
                return;

            // Send the command to the executive
            SetFacesStyleCmd setFacesStyleCmd = new SetFacesStyleCmd(SubdExecutive);
            setFacesStyleCmd.FaceStyle = FaceSubDStyle.Planar;
            setFacesStyleCmd.Send();

            subdObject.Invalidate(ValidationTypes.Geometry & ~ValidationTypes.Geometry);

            Global.RepaintAllViews();
        }

        public static void SubDMakeCreaseEdge(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;
            if (subdObject == null)
                return;

            // Send the command to the executive
            SetEdgeAttributeCmd setEdgeAttributeCmd = new SetEdgeAttributeCmd(SubdExecutive)
            {
                                         EdgeAttribute =
                {
                    Style = EdgeSubDStyle.Crease, 
                    CreaseStrength = 100.0
                }
            };
            setEdgeAttributeCmd.Send();

            subdObject.Invalidate(ValidationTypes.Geometry & ~ValidationTypes.Geometry);

            Global.RepaintAllViews();
        } // end SubDMakeCreaseEdge

        public static void SubDMakePartialCreaseEdge(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;
            if (subdObject == null)
                return;

            // Send the command to the executive
            SetEdgeAttributeCmd setEdgeAttributeCmd = new SetEdgeAttributeCmd(SubdExecutive)
            {
                EdgeAttribute =
                {
                    Style = EdgeSubDStyle.Crease,
                    CreaseStrength = Global.EdgeCreaseStrength
                }
            };
            setEdgeAttributeCmd.Send();

            subdObject.Invalidate(ValidationTypes.Geometry & ~ValidationTypes.Geometry);

            Global.RepaintAllViews();
        }

        public static void SubDMakeSmoothEdge(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;
            if (subdObject == null)
                return;

            // Send the command to the executive
            SetEdgeAttributeCmd setEdgeAttributeCmd = new SetEdgeAttributeCmd(SubdExecutive)
            {
                EdgeAttribute =
                {
                    Style = EdgeSubDStyle.Smooth
                }
            };
            setEdgeAttributeCmd.Send();

            subdObject.Invalidate(ValidationTypes.Geometry & ~ValidationTypes.Geometry);

            Global.RepaintAllViews();
        } // end SubDMakeSmoothEdge

        public static UiCommand SubDMakeTriangularCommand
        {
            get
            {
                if (subDMakeTriangularCommand is null)
                {
                    subDMakeTriangularCommand = new UiCommand(
                         "SubDMakeTriangularCommand",
                         typeof(Ribbon),
                         "Triangular",
                         "avares://PowerSurfacingStudio/Resources/SubD/Triangular_24.png",
                         "avares://PowerSurfacingStudio/Resources/SubD/Triangular_24.png",
                         "Make the current selection triangular. [SubD command: ]");
                }

                return subDMakeTriangularCommand;
            }
        }

        public static void SubDMakeTriangular(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;
            if (subdObject == null)
                return;

            // Send the command to the executive
            SetFacesStyleCmd setFacesStyleCmd = new SetFacesStyleCmd(SubdExecutive);
            setFacesStyleCmd.FaceStyle = FaceSubDStyle.TriDominant;

            setFacesStyleCmd.Send();

            subdObject.Invalidate(ValidationTypes.Geometry & ~ValidationTypes.Geometry);

            Global.RepaintAllViews();
        }

        public static UiCommand ClearShrinkWrapCommand
        {
            get
            {
                if (brepTweakRemoveAllCommand is null)
                {
                    brepTweakRemoveAllCommand = new UiCommand(
                        "BrepTweakRemoveAllCommand",
                        typeof(Ribbon),
                        "Clear Interpolate",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_ClearShrinkWrap_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_ClearShrinkwrap_24.png",
                        "Clear Shrink Wrap");
                }

                return brepTweakRemoveAllCommand;
            }
        }

        public static void ClearShrinkWrap(object sender, ExecutedRoutedEventArgs e)
        {
            var subdObject = SubdObject;

            if (subdObject == null)
                return;

            // Resetting only happens when a reference-mesh tweaker exists. If it does not, the
            // faces keep their material ids, although the object is still invalidated and
            // repainted.
            if (subdObject.SubDExec.RefMeshConstraintTweaker != null)
            {
                // reset edge and vertex Tweak Vertices
                subdObject.SubDExec.RefMeshConstraintTweakerReset();

                foreach (var face in subdObject.SubDExec.ControlMesh.GetPolyFaces())
                {
                    // Every control-mesh face goes back to material 0, not only the faces that
                    // were marked by a shrink wrap.
                    face.MaterialID = 0;
                }
            }

            subdObject.Invalidate(ValidationTypes.Geometry & ~ValidationTypes.Geometry);

            Global.RepaintAllViews();

        }

        /// <summary>
        /// Applies the display style chosen by whichever shader command fired to every geometric
        /// object visible in the tree, plus the edit object. Each branch first closes any analysis
        /// window tied to the object's current style, because that window would otherwise stay open
        /// after its plot is gone.
        /// </summary>
        private static void shaderDisplayRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Get the list of geometric objects visible in the tree...
            IwTArray<AbsGeometricObject>
                geometricObjs = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);

            // The edit object is added even if it is already in the visible list. When that
            // happens it is processed twice, which repeats the window-closing calls but leaves it
            // with the same final style.
            AbsGeometricObject geomObj = Global.OpenContext.GraphicObjContainer.EditObject;

            if (geomObj != null)
                geometricObjs.Add(geomObj);

            // Loop on all geometric objects and set the shader display style requested by the command...
            foreach (AbsGeometricObject geomObj2 in geometricObjs)
            {
                if (geomObj2 != null)
                {
                    if (e.Command == ShaderDisplaySubDDefaultCmd)
                    {
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        {
                            GlobalCore.UICallback.CloseCurvatureDisplayWindow();
                            // Remove curvature windows
                        } // end if curvature shader selected already... should close the curvature UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Distance)
                        {
                            GlobalCore.UICallback.CloseDistanceDisplayWindow();
                            // Remove distance plot windows
                        } // end if distance shader selected already... should close the distance UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.DraftAngle)
                        {
                            GlobalCore.UICallback.CloseDraftAnalysisDisplayWindow();
                            // Remove draft angle plot windows
                        } // end if draft angle shader selected already... should close the draft angle UI window
                        geomObj2.ShaderDisplay = ShaderDisplayStyle.Default;
                        // Reset shader display
                    } // end if shader display default
                    else if (e.Command == ShaderDisplaySubDZebraCmd)
                    {
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        {
                            GlobalCore.UICallback.CloseCurvatureDisplayWindow();
                            // Remove curvature windows
                        } // end if curvature shader selected already... should close the curvature UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Distance)
                        {
                            GlobalCore.UICallback.CloseDistanceDisplayWindow();
                            // Remove distance plot windows
                        } // end if distance shader selected already... should close the distance UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.DraftAngle)
                        {
                            GlobalCore.UICallback.CloseDraftAnalysisDisplayWindow();
                            // Remove draft angle plot windows
                        } // end if draft angle shader selected already... should close the draft angle UI window
                        // The zebra stripe count and orientation are global graphics state and not
                        // per object. Every object in the loop writes the same values, and the
                        // last write is the one that takes effect.
                        Graphics.ZebraLineCount = Global.PlatformSettings.ZebraStripeCount; // Reset count again
                        int orientation = Zebra.Horizontal;
                        // Default is Horizontal orientation
                        if (Global.PlatformSettings.ZebraVerticalStripes == false)
                            orientation = Zebra.Vertical;
                        Graphics.ZebraOrientation = orientation;
                        geomObj2.ShaderDisplay = ShaderDisplayStyle.Zebra;
                        // Reset shader display
                    } // end if shader zebra plot
                    else if (e.Command == ShaderDisplaySubDDraftAngleCmd)
                    {
                        // A fresh placement is made for each object, so the construction plane is
                        // requested again on every pass through the loop.
                        IwAxis2Placement cPlane = new();
                        bool cPlane_isSelected = false;
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        {
                            GlobalCore.UICallback.CloseCurvatureDisplayWindow();
                            // Remove curvature windows
                        } // end if curvature shader selected already... should close the curvature UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Distance)
                        {
                            GlobalCore.UICallback.CloseDistanceDisplayWindow();
                            // Remove distance plot windows
                        } // end if distance shader selected already... should close the distance UI window
                          //  Examine our construction plane and set a center point and a normal so that lined lines can be computed...
                        GlobalCore.UICallback.GetConstructionPlane(out cPlane_isSelected, out cPlane, "Orient To Plane");

                        if (cPlane_isSelected == true)
                        {
                            // The plane's origin and Z axis define the draft reference. Because
                            // they are stored on the object, a later draft request can reuse them
                            // when no plane is selected.
                            geomObj2.DraftAnglePlanePoint = cPlane.Origin;
                            geomObj2.DraftAnglePlaneNormal = cPlane.ZAxis;
                        } // end if construction plane is visible
                          // If none is defined already, inform user and return; Draft Angle display will not proceed
                        else if (cPlane_isSelected == false)
                        {
                            // A zero-length normal means no datum plane has ever been stored on
                            // this object. In that case the whole handler returns at once, so the
                            // remaining objects are left unchanged and the closing repaint never
                            // runs.
                            if (geomObj2.DraftAnglePlaneNormal.Length() == 0.0)
                            {
                                GlobalCore.UICallback.DisplayMessage("Please select a datum plane for the Draft Angle command first!", "");
                                return;
                                // Exit!
                            } // end if draft angle PlaneNormal is empty

                        } // end if
                          // OK, we have valid values for drafting analysis on the part
                        geomObj2.ShaderDisplay = ShaderDisplayStyle.DraftAngle;
                        // Reset shader display
                        GlobalCore.UICallback.LoadDraftAnalysisDisplayWindow();
                        // Pop the window so the user can respond
                    } // end if
                    else if (e.Command == ShaderDisplaySubDCurvatureCmd)
                    {
                        // Curvature and distance analysis do not close a draft-angle window. One
                        // can therefore stay open alongside the new plot.
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Distance)
                        {
                            GlobalCore.UICallback.CloseDistanceDisplayWindow();
                            // Remove distance plot windows
                        } // end if distance shader selected already... should close the distance UI window
                        geomObj2.ShaderDisplay = ShaderDisplayStyle.Curvature;
                        // Reset shader display
                        GlobalCore.UICallback.LoadCurvatureDisplayWindow();
                    } // end if shader curvature plot
                    else if (e.Command == ShaderDisplaySubDDistanceCmd)
                    {
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        {
                            GlobalCore.UICallback.CloseCurvatureDisplayWindow();
                            // Remove curvature windows
                        } // end if curvature shader selected already... should close the curvature UI window
                        geomObj2.ShaderDisplay = ShaderDisplayStyle.Distance;
                        // Reset shader display
                        GlobalCore.UICallback.LoadDistanceDisplayWindow();
                    } // end if shader distance plot
                    else if (e.Command == ShaderDisplayPhongCmd)
                    {
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        {
                            GlobalCore.UICallback.CloseCurvatureDisplayWindow();
                            // Remove curvature windows
                        } // end if curvature shader selected already... should close the curvature UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Distance)
                        {
                            GlobalCore.UICallback.CloseDistanceDisplayWindow();
                            // Remove distance plot windows
                        } // end if distance shader selected already... should close the distance UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.DraftAngle)
                        {
                            GlobalCore.UICallback.CloseDraftAnalysisDisplayWindow();
                            // Remove draft angle plot windows
                        } // end if draft angle shader selected already... should close the draft angle UI window
                        geomObj2.ShaderDisplay = ShaderDisplayStyle.Phong;
                        // Reset shader display
                    } // end if shader phong
                    else if (e.Command == ShaderDisplayNormalCmd)
                    {
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        {
                            GlobalCore.UICallback.CloseCurvatureDisplayWindow();
                            // Remove curvature windows
                        } // end if curvature shader selected already... should close the curvature UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Distance)
                        {
                            GlobalCore.UICallback.CloseDistanceDisplayWindow();
                            // Remove distance plot windows
                        } // end if distance shader selected already... should close the distance UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.DraftAngle)
                        {
                            GlobalCore.UICallback.CloseDraftAnalysisDisplayWindow();
                            // Remove draft angle plot windows
                        } // end if draft angle shader selected already... should close the draft angle UI window
                        geomObj2.ShaderDisplay = ShaderDisplayStyle.Normal;
                        // Reset shader display
                    } // end if shader normal
                    else if (e.Command == ShaderDisplayVertexNormalLinesCmd)
                    {
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        {
                            GlobalCore.UICallback.CloseCurvatureDisplayWindow();
                            // Remove curvature windows
                        } // end if curvature shader selected already... should close the curvature UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Distance)
                        {
                            GlobalCore.UICallback.CloseDistanceDisplayWindow();
                            // Remove distance plot windows
                        } // end if distance shader selected already... should close the distance UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.DraftAngle)
                        {
                            GlobalCore.UICallback.CloseDraftAnalysisDisplayWindow();
                            // Remove draft angle plot windows
                        } // end if draft angle shader selected already... should close the draft angle UI window
                        geomObj2.ShaderDisplay = ShaderDisplayStyle.VertexNormalLines;
                        // Reset shader display
                    } // end if shader vertex normal lines
                    else if (e.Command == ShaderDisplayCavityCmd)
                    {
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        {
                            GlobalCore.UICallback.CloseCurvatureDisplayWindow();
                            // Remove curvature windows
                        } // end if curvature shader selected already... should close the curvature UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Distance)
                        {
                            GlobalCore.UICallback.CloseDistanceDisplayWindow();
                            // Remove distance plot windows
                        } // end if distance shader selected already... should close the distance UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.DraftAngle)
                        {
                            GlobalCore.UICallback.CloseDraftAnalysisDisplayWindow();
                            // Remove draft angle plot windows
                        } // end if draft angle shader selected already... should close the draft angle UI window
                        geomObj2.ShaderDisplay = ShaderDisplayStyle.Cavity;
                        // Reset shader display
                    } // end if shader cavity
                      // HDRI
                    else if (e.Command == ShaderDisplayHDRICmd)
                    {
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Curvature)
                        {
                            GlobalCore.UICallback.CloseCurvatureDisplayWindow();
                            // Remove curvature windows
                        } // end if curvature shader selected already... should close the curvature UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.Distance)
                        {
                            GlobalCore.UICallback.CloseDistanceDisplayWindow();
                            // Remove distance plot windows
                        } // end if distance shader selected already... should close the distance UI window
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.DraftAngle)
                        {
                            GlobalCore.UICallback.CloseDraftAnalysisDisplayWindow();
                            // Remove draft angle plot windows
                        } // end if draft angle shader selected already... should close the draft angle UI window
                        // Both branches assign the HDRI style, so the result is the same whatever
                        // the previous style was.
                        if (geomObj2.ShaderDisplay == ShaderDisplayStyle.HDRI)
                        {
                            geomObj2.ShaderDisplay = ShaderDisplayStyle.HDRI;
                            // Reset shader display
                        } // end if
                        else
                        {
                            geomObj2.ShaderDisplay = ShaderDisplayStyle.HDRI;
                            // Set shader display
                        } // end else
                    } // end
                    // Only a redisplay is requested, because changing the shader does not alter
                    // any geometry.
                    geomObj2.Invalidate(ValidationTypes.AllGraphics);
                }
            } // end for all geometric objects in tree visible
            Global.RepaintAllViews();
        }

        public static UiCommand SelectionFiltersCommand
        {
            get
            {
                if (selectionFiltersCommand is null)
                {
                    // Selection Filters command
                    selectionFiltersCommand = new UiCommand(
                        "SelectionFiltersCommand",
                        typeof(Ribbon),
                        "Selection Filters",
                        "avares://PowerSurfacingStudio/Resources/S_SelectionFilters_24.png",
                        "avares://PowerSurfacingStudio/Resources/S_SelectionFilters_24.png",
                        "Toggle the Selection Filters Window bool");
                }

                return selectionFiltersCommand;
            }
        }

        public static void SelectionFilters(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.UICallback.ToggleSelectionWindow();
        }

        /// <summary>
        /// The command is always enabled. Each CanExecute query also syncs the ribbon button's
        /// checked state with whether the filter window is visible, which keeps the toggle accurate
        /// after the window is closed some other way.
        /// </summary>
        private static void SelectionFilters_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Indicate that the event was handled and the command can execute
            e.Handled = true;
            e.CanExecute = true;

            // Update IsChecked based on visibility of Selection Filter Window
            UIComponentSubD.SDMTab.SelectionFiltersButton.IsChecked = GlobalCore.UICallback.IsSelectionWindowVisible();
        }

        public static UiCommand AmbientOffCommand
        {
            get
            {
                if (ambientOffCommand is null)
                {
                    // Ambient display command
                    ambientOffCommand = new UiCommand(
                         "AmbientOffCommand",
                         typeof(Ribbon),
                         "Viewport Effects",
                         "avares://PowerSurfacingStudio/Resources/Ambient_32.png",
                         "avares://PowerSurfacingStudio/Resources/Ambient_32.png",
                         "Show switches for ambient occlusion, ground reflections, ground shadows and object shadows.");
                }

                return ambientOffCommand;
            }
        }

        public static void ViewportEffects_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The popup is anchored to the invoking control. If the sender is not a Control, null
            // is passed.
            Teltazo.AvaloniaUI.ViewportEffectsPopup.Show(sender as Avalonia.Controls.Control);
        }

        public static UiCommand HDRISettingsCommand
        {
            get
            {
                if (hdriSettingsCommand is null)
                {
                    // HDRI Settings command
                    hdriSettingsCommand = new UiCommand(
                        "HDRISettingsCommand",
                        typeof(Ribbon),
                        "HDRI Settings",
                        "avares://PowerSurfacingStudio/Resources/SubD/A_HDRIShader_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/A_HDRIShader_32.png",
                        "Toggle the HDRI Settings Window bool");
                }

                return hdriSettingsCommand;
            }
        }

        public static void HDRISettings(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.UICallback.ToggleHDRISettingsWindow();
        }

        private static void HDRISettings_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Indicate that the event was handled and the command can execute
            e.Handled = true;
            e.CanExecute = true;
        }

        public static UiCommand SectionOptionsCommand
        {
            get
            {
                if (sectionOptionsCommand is null)
                {
                    // Sectioning Options command
                    sectionOptionsCommand = new UiCommand(
                        "SectionOptionsCommand",
                        typeof(Ribbon),
                        "Sectioning Options",
                        "avares://PowerSurfacingStudio/Resources/section_floater_24.png",
                        "avares://PowerSurfacingStudio/Resources/section_floater_24.png",
                        "Toggle the Sectioning Options Window bool");
                }

                return sectionOptionsCommand;
            }
        }
    }
}
