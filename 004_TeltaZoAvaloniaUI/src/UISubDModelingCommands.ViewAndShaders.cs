/*
 * Defines the SubD modeling ribbon commands and the handlers that run them, covering selection
 * growth and shrinking, importing reference geometry, smoothing, baking tweaks into level of
 * detail, drawing edges, shader display choices, and viewport orientation, zoom and orbit. Each
 * command property builds its UiCommand on first read, stores it in a static backing field and
 * returns that same instance on every later read. The handlers work on shared static state:
 * GeomObject, SubdObject, the global current editing object and the active viewport. Editing
 * handlers invalidate cached data before repainting all views. Mode-based handlers push a command
 * mode that takes over further interaction.
 */
using Avalonia;
using Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Global = Teltazo.VPGATopLevelObjects.Global;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubDModelingCommands
    {
        /// <summary>
        /// Grows the current sub-object selection by one step through the active selection command
        /// mode, then refreshes the display. It does nothing when there is no GeomObject or when
        /// Global reports no selection mode. Both are normal states, for example when no object is
        /// being edited, so the handler returns quietly instead of failing.
        /// </summary>
        public static void ExpandSelectionCmd(object sender, ExecutedRoutedEventArgs e)
        {
            if (GeomObject == null)
                return;

            // GetSelectionCmdMode yields null when the current command mode is not a sub-object
            // selection mode, so expand only acts while the user is selecting sub-objects.
            VPGASubObjectSelectionCmdMode selCmd = Global.GetSelectionCmdMode();
            if (selCmd == null) return;

            selCmd.ExpandSelection();

            // The cached geometry and mesh graphics are marked stale before the repaint, so the
            // redraw rebuilds the highlighted selection from the grown set. If the views repainted
            // first, they would still show the old selection.
            GeomObject.Invalidate(ValidationTypes.Geometry |
                                        ValidationTypes.MeshGraphics |
                                            ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Mirrors ExpandSelectionCmd step for step, with the same guards, invalidation flags and
        /// repaint, but calls ShrinkSelection so the selection loses one step instead of gaining
        /// one.
        /// </summary>
        public static void ContractSelectionCmd(object sender, ExecutedRoutedEventArgs e)
        {
            if (GeomObject == null)
                return;

            VPGASubObjectSelectionCmdMode selCmd = Global.GetSelectionCmdMode();
            if (selCmd == null) return;

            // The shrink runs only after both guards pass, so it always acts on a live selection
            // mode of the current GeomObject.
            selCmd.ShrinkSelection();

            GeomObject.Invalidate(ValidationTypes.Geometry |
                                        ValidationTypes.MeshGraphics |
                                            ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// The ribbon command for importing a reference Brep sketch into the SubD. Its label, 32
        /// and 24 pixel icon resources and tooltip all come from static getters on
        /// ImportReferenceBrepSketchToSubDCmd, so the ribbon text stays tied to that command class.
        /// The icon URIs are turned into strings because UiCommand takes string paths here.
        /// </summary>
        public static UiCommand ImportSubDReferenceBrepSketchCommand
        {
            get
            {
                {
                    if (importSubDReferenceBrepSketchCommand == null)
                    {
                        // The arguments are, in order: the command's string name, the Ribbon type
                        // as owner, the visible label, the large icon, the small icon and the
                        // tooltip. Every command property in this class uses this same order.
                        importSubDReferenceBrepSketchCommand = new UiCommand("ImportSubDReferenceBrepSketchCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    Teltazo.CommandModes.ImportReferenceBrepSketchToSubDCmd.GetCommandName(),
                                        Teltazo.CommandModes.ImportReferenceBrepSketchToSubDCmd.GetURI32Resource().ToString(),
                                            Teltazo.CommandModes.ImportReferenceBrepSketchToSubDCmd.GetURI24Resource().ToString(),
                                                Teltazo.CommandModes.ImportReferenceBrepSketchToSubDCmd.GetToolTip())
                        {
                        };
                    }

                    return importSubDReferenceBrepSketchCommand;
                }
            }
        }

        /// <summary>
        /// Begins the Brep sketch import. It builds the import command bound to the current
        /// SubdObject, wraps it in a selection mode that picks external Brep sketches, and pushes
        /// that mode onto the global command mode controller. The handler imports nothing itself;
        /// it only sets up the mode that receives the command.
        /// </summary>
        public static void ImportReferenceBrepSketch(object sender, ExecutedRoutedEventArgs e)
        {
            var subDImportCmd = new Teltazo.CommandModes.ImportReferenceBrepSketchToSubDCmd(SubdObject);

            var mode = new Teltazo.CommandModes.SubDExternalBrepSketchSelectionCmdMode(subDImportCmd);
            // This pushes onto Global's controller rather than onto SubdObject.CommandModeManager,
            // unlike SubDSmooth and DrawEdges. The selection mode therefore sits in the
            // application-wide mode stack.
            VPGATopLevelObjects.Global.CommandModeController.PushCommandMode(mode);
        }


        /// <summary>
        /// Same lazy pattern as the Brep sketch command, with its metadata taken from
        /// ImportReferenceGeometryToSubDCmd.
        /// </summary>
        public static UiCommand ImportSubDReferenceGeometryCommand
        {
            get
            {
                {
                    if (importSubDReferenceGeometryCommand == null)
                    {
                        importSubDReferenceGeometryCommand = new UiCommand("ImportSubDReferenceGeometryCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    Teltazo.CommandModes.ImportReferenceGeometryToSubDCmd.GetCommandName(),
                                        Teltazo.CommandModes.ImportReferenceGeometryToSubDCmd.GetURI32Resource().ToString(),
                                            Teltazo.CommandModes.ImportReferenceGeometryToSubDCmd.GetURI24Resource().ToString(),
                                                Teltazo.CommandModes.ImportReferenceGeometryToSubDCmd.GetToolTip())
                        {
                        };
                    }

                    return importSubDReferenceGeometryCommand;
                }
            }
        }

        /// <summary>
        /// Same flow as ImportReferenceBrepSketch, but the command is
        /// ImportReferenceGeometryToSubDCmd and it is wrapped in SubDExternalSelectionCmdMode. The
        /// user therefore picks general external reference geometry rather than Brep sketches.
        /// </summary>
        public static void ImportReferenceGeometry(object sender, ExecutedRoutedEventArgs e)
        {
            var subDImportCmd = new Teltazo.CommandModes.ImportReferenceGeometryToSubDCmd(SubdObject);

            var mode = new Teltazo.CommandModes.SubDExternalSelectionCmdMode(subDImportCmd);
            VPGATopLevelObjects.Global.CommandModeController.PushCommandMode(mode);
        }

        /// <summary>
        /// Ribbon command for smoothing SubD faces. The label, icons and tooltip are read from
        /// FaceSmoothCmd, while the handler below pushes a separate smoothing command mode.
        /// </summary>
        public static UiCommand SubDSmoothCommand
        {
            get
            {
                {
                    if (subDSmoothCommand == null)
                    {
                        subDSmoothCommand = new UiCommand("SubDSmoothCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    Teltazo.SubCommands.FaceSmoothCmd.GetCommandName(),
                                        Teltazo.SubCommands.FaceSmoothCmd.GetURI32Resource().ToString(),
                                            Teltazo.SubCommands.FaceSmoothCmd.GetURI24Resource().ToString(),
                                                Teltazo.SubCommands.FaceSmoothCmd.GetToolTip())
                        {
                        };
                    }

                    return subDSmoothCommand;
                }
            }
        }

        /// <summary>
        /// Enters the SubD smoothing mode on the current SubdObject and repaints so the views
        /// reflect the new mode. It returns without effect when no SubdObject is set.
        /// </summary>
        public static void SubDSmooth(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // The mode is named by type argument instead of being built here, and it goes onto the
            // SubD object's own CommandModeManager, so it is scoped to that object.
            SubdObject.CommandModeManager.PushCommandMode<Teltazo.CommandModes.VPGASubDSmoothCmdMode>();
            Global.RepaintAllViews();
        }



        /// <summary>
        /// Unlike the imported-metadata commands, this one uses literal text. The same 24 pixel
        /// icon path is passed for both the large and the small icon slots.
        /// </summary>
        public static UiCommand BakeTweakToLevelOfDetailCommand
        {
            get
            {
                {
                    if (bakeTweakToLevelOfDetailCommand == null)
                    {
                        bakeTweakToLevelOfDetailCommand = new UiCommand("BakeTweakToLevelOfDetailCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    "Bake Tweak To Level Of Detail",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/LOD_clear_all_24.png",
                                            @"avares://PowerSurfacingStudio/Resources/SubD/LOD_clear_all_24.png",
                                                "Bake Reference DependentConstraints and Mesh DependentConstraints into Level Of Detail")
                        {
                        };
                    }

                    return bakeTweakToLevelOfDetailCommand;
                }
            }
        }

        /// <summary>
        /// Bakes tweak data into the SubD level of detail by sending a BakeTweakToLOD operation
        /// built from SubdObject.SubDExec. Global repainting is switched off while the operation
        /// runs and switched back on afterwards. The handler then invalidates mesh graphics and
        /// sketch constraints and repaints once. It returns early when there is no SubdObject.
        /// </summary>
        public static void BakeTweakToLevelOfDetail(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // Setting RepaintAllViewsDisabled before Send lets the whole bake complete before any
            // view is redrawn by that global repaint path.
            GlobalCore.RepaintAllViewsDisabled = true;

            // The try/finally restores the flag even if construction or Send throws. Without it,
            // one failed bake would leave global repainting switched off for the rest of the
            // session.
            try
            {
                var bakeOp = new Teltazo.SubCommands.BakeTweakToLOD(SubdObject.SubDExec);
                bakeOp.Send();
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
            }

            // The OR of these flags reduces to MeshGraphics plus SketchConstraints; repeated flags
            // add nothing to a bitwise OR. These two caches are marked stale so the next draw
            // rebuilds them from the baked data.
            SubdObject.Invalidate(
                        ValidationTypes.MeshGraphics |
                        ValidationTypes.SketchConstraints |
                        ValidationTypes.SketchConstraints |
                        ValidationTypes.SketchConstraints |
                        ValidationTypes.MeshGraphics |
                        ValidationTypes.MeshGraphics);

            // This repaint runs after the flag is cleared in the finally block, so it is not
            // suppressed, and it draws the freshly invalidated caches.
            Global.RepaintAllViews();
        }


        /// <summary>
        /// Prepares the current editing object for drawing poly edges and then enters the edge
        /// drawing mode. The direct cast throws InvalidCastException when the current editing
        /// object is some other type; a null object passes the cast and returns at the null check.
        /// Display and snapping are set before the mode is pushed, so the mode starts with the
        /// control mesh shown, edges visible, no snapping constraints and wireframe on.
        /// </summary>
        public static void DrawEdges(object sender, ExecutedRoutedEventArgs e)
        {

            // The cast is done with the cast operator, not as, so only null or a VPGASubDObject
            // gets past this line.
            VPGASubDObject subD = (VPGASubDObject)VPGATopLevelObjects.Global.CurrentEditingObject;
            if (subD == null)
                return;

            // Turn off SubD Mesh Display.
            subD.DisplayMode = SubDDisplayMode.ControlMesh;

            // Passes the literal "Control" to the UI callback, in step with the switch to
            // ControlMesh display just above it.
            GlobalCore.UICallback.ConnectDuplicateUI("Control");

            // Clearing HighlightSubDMesh and HideEdges leaves plain control mesh edges visible to
            // draw against.
            subD.HighlightSubDMesh = false;
            subD.HideEdges = false;
            // A new IwSnappingParameters with NoConstraints replaces whatever snapping the SubD
            // had before, so edge placement is not snapped to any constraint while drawing.
            subD.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
            // Wireframe is switched on for the active viewport only, not for every view.
            VPGATopLevelObjects.Global.ActiveViewport.DisplayWireframe = true;

            // The drawing mode goes onto the SubD object's own CommandModeManager, as with the
            // smoothing mode.
            if (subD != null)
                subD.CommandModeManager.PushCommandMode<Teltazo.CommandModes.VPGADrawPolyEdgesCmdMode>();
        }

        /// <summary>
        /// Ribbon entry for drawing edges over the reference geometry. It uses literal text and
        /// separate 32 and 24 pixel icons. The handler DrawEdges above does the actual setup.
        /// </summary>
        public static UiCommand DrawEdgesOnCommand
        {
            get
            {
                {
                    if (drawEdgesOnCommand == null)
                    {
                        drawEdgesOnCommand = new UiCommand("DrawEdgesOnCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    "Draw Edges On",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_DrawEdgesOn_32.png",
                                            @"avares://PowerSurfacingStudio/Resources/SubD/S_DrawEdgesOn_24.png",
                                                "Draw Edges on top of the Reference Geometry. [SubD RE command: ]")
                        {
                        };
                    }

                    return drawEdgesOnCommand;
                }
            }
        }


        /// <summary>
        /// Ribbon entry selecting the default SubD mesh display. Like each shader entry here, it
        /// only builds the UiCommand; the command's string name uses "Subd" casing, which differs
        /// from the property name.
        /// </summary>
        public static UiCommand ShaderDisplaySubDDefaultCmd
        {
            get
            {
                if (shaderDisplaySubDDefaultCmd == null)
                {
                    shaderDisplaySubDDefaultCmd = new UiCommand("ShaderDisplaySubdDefaultCommand",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "Default Dsiplay",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/A_DefaultShader_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/A_DefaultShader_32.png",
                                            "Use the Default Display for the the SubD Mesh")
                    {
                    };
                }

                return shaderDisplaySubDDefaultCmd;
            }
        }



        /// <summary>
        /// Zebra stripe display entry. The same 24 pixel icon fills both the large and small icon
        /// slots.
        /// </summary>
        public static UiCommand ShaderDisplaySubDZebraCmd
        {
            get
            {
                if (shaderDisplaySubDZebraCmd == null)
                {
                    shaderDisplaySubDZebraCmd = new UiCommand("ShaderDisplaySubdZebraCommand",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "Zebra Display",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/Toggle_Zebra_Display_24.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/Toggle_Zebra_Display_24.png",
                                            "Use the Zebra Stripe Display for the the SubD Mesh")
                    {
                    };
                }

                return shaderDisplaySubDZebraCmd;
            }
        }

        /// <summary>
        /// Draft angle display entry. Its icon is the distance display image, shared with
        /// ShaderDisplaySubDDistanceCmd, and the 32 pixel file is used in both slots.
        /// </summary>
        public static UiCommand ShaderDisplaySubDDraftAngleCmd
        {
            get
            {
                if (shaderDisplaySubDDraftAngleCmd == null)
                {
                    shaderDisplaySubDDraftAngleCmd = new UiCommand("ShaderDisplaySubDDraftAngleCmd",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "Draft Angle Display",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/S_DistanceDisplay_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_DistanceDisplay_32.png",
                                            "Use the Draft Angle Display to graphically check the SubD Mesh for draft angle conformance")
                    {
                    };
                }

                return shaderDisplaySubDDraftAngleCmd;
            }
        }


        /// <summary>
        /// Curvature display entry, using the 24 pixel curvature icon for both sizes.
        /// </summary>
        public static UiCommand ShaderDisplaySubDCurvatureCmd
        {
            get
            {
                if (shaderDisplaySubDCurvatureCmd == null)
                {
                    shaderDisplaySubDCurvatureCmd = new UiCommand("ShaderDisplaySubdCurvatureCommand",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "Curvature Display",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/S_Curvature_24.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_Curvature_24.png",
                                            "Use Curvature Display for the SubD Mesh")
                    {
                    };
                }

                return shaderDisplaySubDCurvatureCmd;
            }
        }

        /// <summary>
        /// Distance display entry, which colours the SubD by distance to the reference mesh. Unlike
        /// the draft angle entry, it has distinct 32 and 24 pixel icons.
        /// </summary>
        public static UiCommand ShaderDisplaySubDDistanceCmd
        {
            get
            {
                if (shaderDisplaySubDDistanceCmd == null)
                {
                    shaderDisplaySubDDistanceCmd = new UiCommand("ShaderDisplaySubdDistanceCommand",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "Display Distance",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/S_DistanceDisplay_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_DistanceDisplay_24.png",
                                            "Show screenSpaceDistance from SubD to Reference mesh using color coded display.")
                    {
                    };
                }

                return shaderDisplaySubDDistanceCmd;
            }
        }


        /// <summary>
        /// Phong shading entry for the SubD and reference mesh, with the 32 pixel icon in both
        /// slots.
        /// </summary>
        public static UiCommand ShaderDisplayPhongCmd
        {
            get
            {
                if (shaderDisplayPhongCmd == null)
                {
                    shaderDisplayPhongCmd = new UiCommand("ShaderDisplayPhongCommand",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "Phong Shader Display",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/A_PhongShader_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/A_PhongShader_32.png",
                                            "Display SubD and Reference mesh using a Phone Shading Model display.")
                    {
                    };
                }

                return shaderDisplayPhongCmd;
            }
        }


        /// <summary>
        /// Normal shader entry that shows mesh normals as RGB colours, with separate 32 and 24
        /// pixel icons.
        /// </summary>
        public static UiCommand ShaderDisplayNormalCmd
        {
            get
            {
                if (shaderDisplayNormalCmd == null)
                {
                    shaderDisplayNormalCmd = new UiCommand("ShaderDisplayNormalCommand",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "Normal Shader Display",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/A_NormalShader_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/A_NormalShader_24.png",
                                            "Display mesh normals as RGB colors.")
                    {
                    };
                }

                return shaderDisplayNormalCmd;
            }
        }

        /// <summary>
        /// Shading with vertex normal lines. It reuses the normal shader icons from
        /// ShaderDisplayNormalCmd, so only the label and tooltip set it apart on the ribbon.
        /// </summary>
        public static UiCommand ShaderDisplayVertexNormalLinesCmd
        {
            get
            {
                if (shaderDisplayVertexNormalLinesCmd == null)
                {
                    shaderDisplayVertexNormalLinesCmd = new UiCommand("ShaderDisplayVertexNormalLinesCommand",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "Oren-Nayer + Vertex Normals",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/A_NormalShader_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/A_NormalShader_24.png",
                                            "Display Oren-Nayer shading with 30-pixel green vertex-normal lines.")
                    {
                    };
                }

                return shaderDisplayVertexNormalLinesCmd;
            }
        }


        /// <summary>
        /// Cavity shader entry that marks cavities and ridges from screen-space curvature, with
        /// separate icon sizes.
        /// </summary>
        public static UiCommand ShaderDisplayCavityCmd
        {
            get
            {
                if (shaderDisplayCavityCmd == null)
                {
                    shaderDisplayCavityCmd = new UiCommand("ShaderDisplayCavityCommand",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "Cavity Shader Display",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/A_CavityShader_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/A_CavityShader_24.png",
                                            "Display mesh cavities and ridges using screen-space curvature.")
                    {
                    };
                }

                return shaderDisplayCavityCmd;
            }
        }


        /// <summary>
        /// HDRI-based display entry for the SubD and reference mesh, with the 32 pixel icon in both
        /// slots.
        /// </summary>
        public static UiCommand ShaderDisplayHDRICmd
        {
            get
            {
                if (shaderDisplayHDRICmd == null)
                {
                    shaderDisplayHDRICmd = new UiCommand("ShaderDisplayHDRICommand",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "HDRI Shader Display",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/A_HDRIShader_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/A_HDRIShader_32.png",
                                            "Display SubD and Reference mesh using HDRI-based display.")
                    {
                    };
                }

                return shaderDisplayHDRICmd;
            }
        }



        /// <summary>
        /// Zoom All entry; its handler is zoomAllRibbonCmd_Execute further down. The command name
        /// string matches the property name exactly.
        /// </summary>
        public static UiCommand ZoomAllRibbonCmd
        {
            get
            {
                {
                    if (zoomAllRibbonCmd == null)
                    {
                        zoomAllRibbonCmd = new UiCommand("ZoomAllRibbonCmd",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    "Zoom All",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_ZoomAll_32.png",
                                            @"avares://PowerSurfacingStudio/Resources/SubD/S_ZoomAll_24.png",
                                                "Center and Zoom to all visible objects in the active viewport")
                        {
                        };
                    }

                    return zoomAllRibbonCmd;
                }
            }
        }

        /// <summary>
        /// Front view entry. Its command name string, "FrontViewCommand", differs from the property
        /// name, and its icons sit in the top-level Resources folder rather than the SubD folder.
        /// </summary>
        public static UiCommand FrontViewRibbonCmd
        {
            get
            {
                {
                    if (frontViewRibbonCmd == null)
                    {
                        frontViewRibbonCmd = new UiCommand("FrontViewCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    @"Front",
                                        @"avares://PowerSurfacingStudio/Resources/Front_View_32.png",
                                            @"avares://PowerSurfacingStudio/Resources/Front_View_24.png",
                                                "Set Viewport to Front View and Zoom All")
                        {
                        };
                    }

                    return frontViewRibbonCmd;
                }
            }
        }

        /// <summary>
        /// Top view entry, built the same way as the front view entry.
        /// </summary>
        public static UiCommand TopViewRibbonCmd
        {
            get
            {
                {
                    if (topViewRibbonCmd == null)
                    {
                        topViewRibbonCmd = new UiCommand("TopViewCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    @"Top",
                                        @"avares://PowerSurfacingStudio/Resources/Top_View_32.png",
                                            @"avares://PowerSurfacingStudio/Resources/Top_View_24.png",
                                                "Set Viewport to Top View and Zoom All")
                        {
                        };
                    }

                    return topViewRibbonCmd;
                }
            }
        }

        /// <summary>
        /// Right view entry, built the same way as the front view entry.
        /// </summary>
        public static UiCommand RightViewRibbonCmd
        {
            get
            {
                {
                    if (rightViewRibbonCmd == null)
                    {
                        rightViewRibbonCmd = new UiCommand("RightViewCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    @"Right",
                                        @"avares://PowerSurfacingStudio/Resources/Right_View_32.png",
                                            @"avares://PowerSurfacingStudio/Resources/Right_View_24.png",
                                                "Set Viewport to Right View and Zoom All")
                        {
                        };
                    }

                    return rightViewRibbonCmd;
                }
            }
        }

        /// <summary>
        /// Left view entry, built the same way as the front view entry.
        /// </summary>
        public static UiCommand LeftViewRibbonCmd
        {
            get
            {
                {
                    if (leftViewRibbonCmd == null)
                    {
                        leftViewRibbonCmd = new UiCommand("LeftViewCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    @"Left",
                                        @"avares://PowerSurfacingStudio/Resources/Left_View_32.png",
                                            @"avares://PowerSurfacingStudio/Resources/Left_View_24.png",
                                                "Set Viewport to Left View and Zoom All")
                        {
                        };
                    }

                    return leftViewRibbonCmd;
                }
            }
        }

        /// <summary>
        /// Bottom view entry, built the same way as the front view entry.
        /// </summary>
        public static UiCommand BottomViewRibbonCmd
        {
            get
            {
                {
                    if (bottomViewRibbonCmd == null)
                    {
                        bottomViewRibbonCmd = new UiCommand("BottomViewCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    @"Bottom",
                                        @"avares://PowerSurfacingStudio/Resources/Bottom_View_32.png",
                                            @"avares://PowerSurfacingStudio/Resources/Bottom_View_24.png",
                                                "Set Viewport to Bottom View and Zoom All")
                        {
                        };
                    }

                    return bottomViewRibbonCmd;
                }
            }
        }

        /// <summary>
        /// Back view entry, built the same way as the front view entry.
        /// </summary>
        public static UiCommand BackViewRibbonCmd
        {
            get
            {
                {
                    if (backViewRibbonCmd == null)
                    {
                        backViewRibbonCmd = new UiCommand("BackViewCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    @"Back",
                                        @"avares://PowerSurfacingStudio/Resources/Back_View_32.png",
                                            @"avares://PowerSurfacingStudio/Resources/Back_View_24.png",
                                                "Set Viewport to Back View and Zoom All")
                        {
                        };
                    }

                    return backViewRibbonCmd;
                }
            }
        }

        /// <summary>
        /// Isometric view entry, built the same way as the front view entry and handled by
        /// isoViewCmd_Execute with PredefinedViews.Iso.
        /// </summary>
        public static UiCommand IsoViewRibbonCmd
        {
            get
            {
                {
                    if (isoViewRibbonCmd == null)
                    {
                        isoViewRibbonCmd = new UiCommand("IsoViewCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    @"Isometric",
                                        @"avares://PowerSurfacingStudio/Resources/Isometric_View_32.png",
                                            @"avares://PowerSurfacingStudio/Resources/Isometric_View_24.png",
                                                "Set Viewport to Isometric View and Zoom All")
                        {
                        };
                    }

                    return isoViewRibbonCmd;
                }
            }
        }

        /// <summary>
        /// Perspective toggle entry, with icons from the TopLevel resource folder. Each execution
        /// flips the active viewport's perspective state.
        /// </summary>
        public static UiCommand PerspectiveToggleCmd
        {
            get
            {
                {
                    if (perspectiveToggleCmd == null)
                    {
                        perspectiveToggleCmd = new UiCommand("PerspectiveToggleCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    @"Perspective Toggle",
                                        @"avares://PowerSurfacingStudio/Resources/TopLevel/PerspectiveView_32.png",
                                            @"avares://PowerSurfacingStudio/Resources/TopLevel/PerspectiveView_24.png",
                                                "Toggle Perspective Viewing On and Off")
                        {
                        };
                    }

                    return perspectiveToggleCmd;
                }
            }
        }

        /// <summary>
        /// Acts only on the active viewport; other viewports keep their projection.
        /// </summary>
        private static void perspectiveToggleCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.TogglePerspective();
        }

        /// <summary>
        /// The predefined view handlers from here down differ only in the PredefinedViews value
        /// passed to SetPredefinedView on the active viewport.
        /// </summary>
        private static void frontViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Front);
        }

        private static void topViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Top);
        }

        private static void rightViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Right);
        }

        private static void bottomViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Bottom);
        }

        private static void backViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Back);
        }

        private static void leftViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Left);
        }

        private static void isoViewCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.SetPredefinedView(PredefinedViews.Iso);
        }

        /// <summary>
        /// Clears any open context menu before zooming, so a menu left open by a right-click does
        /// not stay over the re-framed view. The handlers for zoom all and zoom selected differ
        /// only in Zoom's first argument: false here, true in zoomSelectedRibbonCmd_Execute.
        /// </summary>
        public static void zoomAllRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.UICallback.ClearContextMenu(false);
            Global.ActiveViewport.Zoom(false, false);
        }

        /// <summary>
        /// Same steps as zoom all, but passes true as Zoom's first argument, which is the only
        /// difference from the zoom all handler.
        /// </summary>
        public static void zoomSelectedRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.UICallback.ClearContextMenu(false);
            Global.ActiveViewport.Zoom(true, false);
        }

        /// <summary>
        /// Also clears the context menu first, then calls ViewToSelected on the active viewport
        /// instead of Zoom.
        /// </summary>
        private static void viewToSelectedRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.UICallback.ClearContextMenu(false);
            Global.ActiveViewport.ViewToSelected();
        }

        /// <summary>
        /// Orbit step entry. Its handler turns the view by a fixed 10.0 degrees about Z each click,
        /// so 36 clicks make a full turn.
        /// </summary>
        public static UiCommand ZRotate10ViewRibbonCmd
        {
            get
            {
                if (zRotate10ViewRibbonCmd == null)
                {
                    zRotate10ViewRibbonCmd = new UiCommand("ZRotate10ViewRibbonCmd",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "View Orbit Clockwise",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewOrbitClockwise_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewOrbitClockwise_24.png",
                                            "Rotate the view clockwise 10 degrees.")
                    {
                    };
                }

                return zRotate10ViewRibbonCmd;
            }
        }

        /// <summary>
        /// Positive 10.0 pairs with the -10.0 in ZRotateNeg10ViewRibbonCmd_Execute, so one click of
        /// each returns the view to where it started. The trailing false is passed the same way by
        /// every rotate handler here.
        /// </summary>
        public static void ZRotate10ViewRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RotateAboutZ(10.0, false);
        }

        /// <summary>
        /// Counter-clockwise counterpart of ZRotate10ViewRibbonCmd. It uses the 32 pixel icon in
        /// both slots.
        /// </summary>
        public static UiCommand ZRotateNeg10ViewRibbonCmd
        {
            get
            {
                if (zRotateNeg10ViewRibbonCmd == null)
                {
                    zRotateNeg10ViewRibbonCmd = new UiCommand("ZRotateNeg10ViewRibbonCmd",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "View Orbit Counter Clockwise",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewOrbitCounterClockwise_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewOrbitCounterClockwise_32.png",
                                            "Rotate the view counter clockwise 10 degrees.")
                    {
                    };
                }

                return zRotateNeg10ViewRibbonCmd;
            }
        }

        /// <summary>
        /// Turns the active viewport -10.0 degrees about Z, undoing one ZRotate10 click.
        /// </summary>
        public static void ZRotateNeg10ViewRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RotateAboutZ(-10.0, false);
        }

        /// <summary>
        /// Horizontal orbit entry labelled left; its handler passes +10.0 to RotateHorizontal.
        /// </summary>
        public static UiCommand HorizRotate10ViewRibbonCmd
        {
            get
            {
                if (horizRotate10ViewRibbonCmd == null)
                {
                    horizRotate10ViewRibbonCmd = new UiCommand("HorizRotate10ViewRibbonCmd",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "View Orbit Left",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewOrbitLeft_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewOrbitLeft_24.png",
                                            "Rotate the view left 10 degrees.")
                    {
                    };
                }

                return horizRotate10ViewRibbonCmd;
            }
        }

        /// <summary>
        /// A +10.0 horizontal step; HorizRotateNeg10ViewRibbonCmd_Execute passes -10.0, so
        /// alternating the two cancels out.
        /// </summary>
        public static void HorizRotate10ViewRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RotateHorizontal(10.0, false);
        }

        /// <summary>
        /// Horizontal orbit entry labelled right, paired with the left entry above.
        /// </summary>
        public static UiCommand HorizRotateNeg10ViewRibbonCmd
        {
            get
            {
                if (horizRotateNeg10ViewRibbonCmd == null)
                {
                    horizRotateNeg10ViewRibbonCmd = new UiCommand("HorizRotateNeg10ViewRibbonCmd",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "Oribit Right",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewOrbitRight_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewOrbitRight_24.png",
                                            "Rotate the view right 10 degrees.")
                    {
                    };
                }

                return horizRotateNeg10ViewRibbonCmd;
            }
        }

        /// <summary>
        /// A -10.0 horizontal step, the reverse of HorizRotate10ViewRibbonCmd_Execute.
        /// </summary>
        public static void HorizRotateNeg10ViewRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RotateHorizontal(-10.0, false);
        }

        /// <summary>
        /// Vertical orbit entry labelled up; its handler passes +10.0 to RotateVertical.
        /// </summary>
        public static UiCommand VertRotate10ViewRibbonCmd
        {
            get
            {
                if (vertRotate10ViewRibbonCmd == null)
                {
                    vertRotate10ViewRibbonCmd = new UiCommand("VertRotate10ViewRibbonCmd",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "View Orbit Up",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewOrbitUp_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewOrbitUp_24.png",
                                            "Rotate the view up 10 degrees.")
                    {
                    };
                }

                return vertRotate10ViewRibbonCmd;
            }
        }

        /// <summary>
        /// A +10.0 vertical step on the active viewport, reversed by one VertRotateNeg10 click.
        /// </summary>
        public static void VertRotate10ViewRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RotateVertical(10.0, false);
        }

        /// <summary>
        /// Vertical orbit entry labelled down, paired with the up entry.
        /// </summary>
        public static UiCommand VertRotateNeg10ViewRibbonCmd
        {
            get
            {
                if (vertRotateNeg10ViewRibbonCmd == null)
                {
                    vertRotateNeg10ViewRibbonCmd = new UiCommand("VertRotateNeg10ViewRibbonCmd",
                            typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                "View Orbit Down",
                                    @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewOrbitDown_32.png",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewOrbitDown_24.png",
                                            "Rotate the view down 10 degrees.")
                    {
                    };
                }

                return vertRotateNeg10ViewRibbonCmd;
            }
        }

        /// <summary>
        /// A -10.0 vertical step, the reverse of VertRotate10ViewRibbonCmd_Execute.
        /// </summary>
        public static void VertRotateNeg10ViewRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.RotateVertical(-10.0, false);
        }


        /// <summary>
        /// Zoom Selected entry, handled by zoomSelectedRibbonCmd_Execute.
        /// </summary>
        public static UiCommand ZoomSelectedRibbonCmd
        {
            get
            {
                {
                    if (zoomSelectedRibbonCmd == null)
                    {
                        zoomSelectedRibbonCmd = new UiCommand("ZoomSelectedRibbonCmd",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    "Zoom Selected",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_ZoomSelected_32.png",
                                            @"avares://PowerSurfacingStudio/Resources/SubD/S_ZoomSelected_24.png",
                                                "Center and Zoom to selected objects in the viewport")
                        {
                        };
                    }

                    return zoomSelectedRibbonCmd;
                }
            }
        }

        /// <summary>
        /// View To Selected entry, handled by viewToSelectedRibbonCmd_Execute. Its tooltip text is
        /// the same as Zoom Selected's, and its large icon is a .Dark.png file while the small one
        /// is not.
        /// </summary>
        public static UiCommand ViewToSelectedRibbonCmd
        {
            get
            {
                {
                    if (viewToSelectedRibbonCmd == null)
                    {
                        viewToSelectedRibbonCmd = new UiCommand("ViewToSelectedRibbonCmd",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    "View To Selected",
                                        @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewToSelected_32.Dark.png",
                                            @"avares://PowerSurfacingStudio/Resources/SubD/S_ViewToSelected_24.png",
                                                "Center and Zoom to selected objects in the viewport")
                        {
                        };
                    }

                    return viewToSelectedRibbonCmd;
                }
            }
        }

        /// <summary>
        /// Ribbon entry for removing coplanar faces from the selection. Its label, icons and
        /// tooltip come from RemoveCoplanarFacesCmd's static getters, like the import commands.
        /// </summary>
        public static UiCommand RemoveCoplanarSelectedFacesCommand
        {
            get
            {
                {
                    if (removeCoplanarSelectedFacesCommand == null)
                    {
                        removeCoplanarSelectedFacesCommand = new UiCommand("RemoveCoplanarSelectedFacesCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    Teltazo.SubCommands.RemoveCoplanarFacesCmd.GetCommandName(),
                                        Teltazo.SubCommands.RemoveCoplanarFacesCmd.GetURI32Resource().ToString(),
                                            Teltazo.SubCommands.RemoveCoplanarFacesCmd.GetURI24Resource().ToString(),
                                               Teltazo.SubCommands.RemoveCoplanarFacesCmd.GetToolTip())
                        {
                        };
                    }

                    return removeCoplanarSelectedFacesCommand;
                }
            }
        }

        /// <summary>
        /// Ribbon entry for flipping selected faces. Its metadata is read from FlipFacesCmd's
        /// static getters, so renaming or re-iconing that command changes this entry too.
        /// </summary>
        public static UiCommand FlipSelectedFacesCommand
        {
            get
            {
                {
                    if (flipSelectedFacesCommand == null)
                    {
                        flipSelectedFacesCommand = new UiCommand("FlipSelectedFacesCommand",
                                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                                    Teltazo.SubCommands.FlipFacesCmd.GetCommandName(),
                                        Teltazo.SubCommands.FlipFacesCmd.GetURI32Resource().ToString(),
                                            Teltazo.SubCommands.FlipFacesCmd.GetURI24Resource().ToString(),
                                            Teltazo.SubCommands.FlipFacesCmd.GetToolTip())
                        {
                        };
                    }

                    return flipSelectedFacesCommand;
                }
            }
        }
    }

}
