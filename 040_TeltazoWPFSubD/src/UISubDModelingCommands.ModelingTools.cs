/*
 * Defines the subdivision modeling tools as lazily built static ribbon commands, together with the
 * static Executed handlers that start each tool. Each command property caches its RibbonCommand in
 * a nullable static field. The first read builds the command from a name, the Ribbon owner type, a
 * localized label, two image paths and a localized tooltip. Later reads return that same instance.
 * Most handlers do nothing when the class's SubdObject is null. Otherwise they push an interactive
 * command mode onto that object's CommandModeManager, or send a one-shot command and refresh the
 * object and views themselves.
 */
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.CoreSubD;
using Teltazo.CoreSubD.SubDCommandModes;
using Teltazo.SolidsApplications;
using Teltazo.SolidsApplications.UI;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFBase;
using Teltazo.WPFSubD.Resources;
using Strings=Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings;
using Labels=Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels;
namespace Teltazo.WPFSubD
{
    /// <summary>
    ///Container class for the application command set.
    /// </summary>
    public partial class UISubDModelingCommands
    {
        #region Symmetry Commands

        /// <summary>
        /// Cache for the rotational symmetry command. It stays null until the property below is
        /// first read, and from then on holds the one shared instance.
        /// </summary>
        private static RibbonCommand? subDCreateRotationalSymmetryCommand;
        public static RibbonCommand SubDCreateRotationalSymmetryCommand
        {
            get
            {
                // The ??= builds the command only while the field is null, so every later read
                // returns the same object and its bindings stay attached. Here both image
                // arguments point at the same 32-pixel file.
                subDCreateRotationalSymmetryCommand ??=
                    new RibbonCommand(nameof(SubDCreateRotationalSymmetryCommand),
                        typeof (Ribbon), Labels.Rotational, 
                        @"pack://application:,,,/Cyborg3D;component/Resources/RotationalSymmetry_32.png", 
                        @"pack://application:,,,/Cyborg3D;component/Resources/RotationalSymmetry_32.png",
                        Strings.UISubDMod_Tip_Rotational);
                // After the ??= the field cannot be null, so the non-nullable return type holds.
                return subDCreateRotationalSymmetryCommand;
            }
        }
        /// <summary>
        /// Cache for the mirror group command, filled on first read of the property below.
        /// </summary>
        private static RibbonCommand? subDCreateSymmetryGroupCommand;
        public static RibbonCommand SubDCreateSymmetryGroupCommand
        {
            get
            {
                // The command's name string is "SubDCreateSymmetryCommand", not the property name,
                // so anything that looks this command up by name must use that string. The label
                // is the localized Mirror label with the text Group appended directly, with no
                // space inserted.
                subDCreateSymmetryGroupCommand ??=
                    new RibbonCommand("SubDCreateSymmetryCommand",
                        typeof(Ribbon), Labels.Mirror + "Group",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Mirror_32.png", 
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Mirror_24.png",
                        Strings.UISubDMod_Tip_Mirror);
                return subDCreateSymmetryGroupCommand;
            }
        }
        /// <summary>
        /// Cache for the extrude command. The property only builds the button; SubDExtrude below
        /// chooses which extrude mode to run.
        /// </summary>
        private static RibbonCommand? subDExtrudeCommand;
        public static RibbonCommand SubDExtrudeCommand
        {
            get
            {
                // The image pair follows the usual pattern of the 32-pixel file first and the
                // 24-pixel file second.
                subDExtrudeCommand ??=
                    new RibbonCommand(nameof(SubDExtrudeCommand),
                        typeof (Ribbon), Labels.Extrude, 
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Extrude_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Extrude_24.png",
                        Strings.UISubDMod_Tip_Extrude);
                return subDExtrudeCommand;
            }
        }
        /// <summary>
        /// Cache for the inset command. Its images are the offset-loop pair, the same files the
        /// bevel command uses.
        /// </summary>
        private static RibbonCommand? subDInsetCommand;
        public static RibbonCommand SubDInsetCommand
        {
            get
            {
                subDInsetCommand ??=
                    new RibbonCommand(nameof(SubDInsetCommand),
                        typeof(Ribbon), Labels.Inset,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_OffsetLoop_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_OffsetLoop_24.png",
                        Strings.UISubDMod_Tip_OffsetLoops);
                return subDInsetCommand;
            }
        }
        /// <summary>
        /// Cache for the extend command, built on the first read of SubDExtendCommand.
        /// </summary>
        private static RibbonCommand? subDExtendCommand;
        public static RibbonCommand SubDExtendCommand
        {
            get
            {
                subDExtendCommand ??=
                    new RibbonCommand(nameof(SubDExtendCommand),
                        typeof (Ribbon), Labels.Extend, 
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Extend_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Extend_24.png",
                        Strings.UISubDMod_Tip_Extend);
                return subDExtendCommand;
            }
        }
        /// <summary>
        /// Cache for the bridge command, built on the first read of SubDBridgeCommand.
        /// </summary>
        private static RibbonCommand? subDBridgeCommand;
        public static RibbonCommand SubDBridgeCommand
        {
            get
            {
                subDBridgeCommand ??=
                    new RibbonCommand(nameof(SubDBridgeCommand),
                        typeof (Ribbon), Labels.Bridge, 
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Bridge_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Bridge_24.png",
                        Strings.UISubDMod_Tip_Bridge);
                return subDBridgeCommand;
            }
        }
        /// <summary>
        /// Cache for the thicken command, built on the first read of SubDThickenCommand.
        /// </summary>
        private static RibbonCommand? subDThickenCommand;
        public static RibbonCommand SubDThickenCommand
        {
            get
            {
                subDThickenCommand ??=
                    new RibbonCommand(nameof(SubDThickenCommand),
                        typeof(Ribbon), Labels.Thicken, 
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Thicken_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Thicken_24.png",
                        Strings.UISubDMod_Tip_Thicken);
                return subDThickenCommand;
            }
        }
        /// <summary>
        /// Cache for the normal push command, built on the first read of SubDNormalPushCommand.
        /// </summary>
        private static RibbonCommand? subDNormalPushCommand;
        public static RibbonCommand SubDNormalPushCommand
        {
            get
            {
                subDNormalPushCommand ??=
                    new RibbonCommand(nameof(SubDNormalPushCommand),
                        typeof(Ribbon), Labels.NormalPush,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_NormalPush_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_NormalPush_24.png",
                        Strings.UISubDMod_Tip_NormalPush);
                return subDNormalPushCommand;
            }
        }
        /// <summary>
        /// Cache for the constraint offset command. It uses the same image files as normal push, so
        /// only its label and tooltip set it apart on the ribbon.
        /// </summary>
        private static RibbonCommand? subDConstraintOffsetCommand;
        public static RibbonCommand SubDConstraintOffsetCommand
        {
            get
            {
                subDConstraintOffsetCommand ??=
                    new RibbonCommand(nameof(SubDConstraintOffsetCommand),
                        typeof(Ribbon), Labels.ConstraintOffset,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_NormalPush_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_NormalPush_24.png",
                        Strings.UISubDMod_Tip_ConstraintOffset);
                return subDConstraintOffsetCommand;
            }
        }
        /// <summary>
        /// Cache for the bevel command. It shares the offset-loop images with the inset command.
        /// </summary>
        private static RibbonCommand? subDBevelCommand;
        public static RibbonCommand SubDBevelCommand
        {
            get
            {
                subDBevelCommand ??=
                    new RibbonCommand(nameof(SubDBevelCommand),
                        typeof(Ribbon), Labels.Bevel,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_OffsetLoop_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_OffsetLoop_24.png",
                        Strings.UISubDMod_Tip_Bevel);
                return subDBevelCommand;
            }
        }
        /// <summary>
        /// Cache for the make-edge-corner command. It shares the chamfer images with the edge
        /// chamfer command.
        /// </summary>
        private static RibbonCommand? subDMakeEdgeCornerCommand;
        public static RibbonCommand SubDMakeEdgeCornerCommand
        {
            get
            {
                subDMakeEdgeCornerCommand ??=
                    new RibbonCommand(nameof(SubDMakeEdgeCornerCommand),
                        typeof(Ribbon), Labels.MakeEdgeCorner,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Chamfer_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Chamfer_24.png",
                        Strings.UISubDMod_Tip_MakeEdgeCorner);
                return subDMakeEdgeCornerCommand;
            }
        }
        /// <summary>
        /// Cache for the edge chamfer command, built on the first read of SubDEdgeChamferCommand.
        /// </summary>
        private static RibbonCommand? subDEdgeChamferCommand;
        public static RibbonCommand SubDEdgeChamferCommand
        {
            get
            {
                subDEdgeChamferCommand ??=
                    new RibbonCommand(nameof(SubDEdgeChamferCommand),
                        typeof(Ribbon), Labels.EdgeChamfer,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Chamfer_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Chamfer_24.png",
                        Strings.UISubDMod_Tip_EdgeChamfer);
                return subDEdgeChamferCommand;
            }
        }
        /// <summary>
        /// Although this field is named for connect, it backs the SubDInsertLoopsCommand property
        /// below. The command's name comes from that property through nameof.
        /// </summary>
        private static RibbonCommand? subDConnectCommand;
        public static RibbonCommand SubDInsertLoopsCommand
        {
            get
            {
                // The first read creates the insert loops command and stores it in the
                // connect-named field. Renaming either one does not change the command name.
                subDConnectCommand ??=
                    new RibbonCommand(nameof(SubDInsertLoopsCommand),
                        typeof(Ribbon), Labels.InsertLoops,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_InsertLoops_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_InsertLoops_24.png",
                        Strings.UISubDMod_Tip_InsertLoops);
                return subDConnectCommand;
            }
        }
        /// <summary>
        /// Cache for the quick connect command. Its tooltip comes from the QConnect string.
        /// </summary>
        private static RibbonCommand? subDQuickConnectCommand;
        public static RibbonCommand SubDQuickConnectCommand
        {
            get
            {
                subDQuickConnectCommand ??=
                    new RibbonCommand(nameof(SubDQuickConnectCommand),
                        typeof(Ribbon), Labels.QuickConnect,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Connect_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Connect_24.png",
                        Strings.UISubDMod_Tip_QConnect);
                return subDQuickConnectCommand;
            }
        }
        /// <summary>
        /// Cache for the relax-selected command, built on the first read of RelaxSelectedCommand.
        /// </summary>
        private static RibbonCommand? relaxSelectedCommand;
        public static RibbonCommand RelaxSelectedCommand
        {
            get
            {
                relaxSelectedCommand ??=
                    new RibbonCommand(nameof(RelaxSelectedCommand),
                        typeof(Ribbon), Labels.RelaxSelected,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_RelaxSelected_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_RelaxSelected_24.png",
                        Strings.UISubDMod_Tip_RelaxSelected);
                return relaxSelectedCommand;
            }
        }
        /// <summary>
        /// Cache for the curve-selected command. The CurveSelected handler below pushes its mode.
        /// </summary>
        private static RibbonCommand? curveSelectedCommand;
        public static RibbonCommand CurveSelectedCommand
        {
            get
            {
                curveSelectedCommand ??=
                    new RibbonCommand(nameof(CurveSelectedCommand),
                        typeof(Ribbon), Labels.CurveSelected,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Curve_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Curve_24.png",
                        Strings.UISubDMod_Tip_CurveSelected);
                return curveSelectedCommand;
            }
        }
        /// <summary>
        /// Cache for the subdivide-selected command.
        /// </summary>
        private static RibbonCommand? subDSubdivideSelectedCommand;
        public static RibbonCommand SubDSubdivideSelectedCommand
        {
            get
            {
                // The command is registered under the name "SubDSubdivideCommand", which differs
                // from the property name, and its tooltip is the generic subdivide string.
                subDSubdivideSelectedCommand ??=
                    new RibbonCommand("SubDSubdivideCommand",
                        typeof(Ribbon), Labels.SubDSelected,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_SubdivideSelected_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_SubdivideSelected_24.png",
                        Strings.UISubDMod_Tip_Subdivide);
                return subDSubdivideSelectedCommand;
            }
        }
        /// <summary>
        /// Cache for the subdivide-all command, named after its property through nameof.
        /// </summary>
        private static RibbonCommand? subDSubdivideAllCommand;
        public static RibbonCommand SubDSubdivideAllCommand
        {
            get
            {
                subDSubdivideAllCommand ??=
                    new RibbonCommand(nameof (SubDSubdivideAllCommand),
                        typeof (Ribbon), Labels.SubDAll,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_SubdivideAll_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_SubdivideAll_24.png",
                        Strings.UISubDMod_Tip_SubDAll);
                return subDSubdivideAllCommand;
            }
        }
        /// <summary>
        /// Cache for the twist deformation command.
        /// </summary>
        private static RibbonCommand? geomTwistCommand;
        public static RibbonCommand GeomTwistCommand
        {
            get
            {
                // Both image arguments use the 24-pixel twist file. The bend and taper commands
                // below follow the same pattern.
                geomTwistCommand ??=
                    new RibbonCommand(nameof (GeomTwistCommand),
                        typeof (Ribbon), Labels.Twist,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Twist_24.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Twist_24.png",
                        Strings.UISubDMod_Tip_Twist);
                return geomTwistCommand;
            }
        }
        /// <summary>
        /// Cache for the bend deformation command, built on the first read of GeomBendCommand.
        /// </summary>
        private static RibbonCommand? geomBendCommand;
        public static RibbonCommand GeomBendCommand
        {
            get
            {
                geomBendCommand ??=
                    new RibbonCommand(nameof (GeomBendCommand),
                        typeof (Ribbon), Labels.Bend,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Bend_24.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Bend_24.png",
                        Strings.UISubDMod_Tip_Bend);
                return geomBendCommand;
            }
        }
        /// <summary>
        /// Cache for the taper deformation command, built on the first read of GeomTaperCommand.
        /// </summary>
        private static RibbonCommand? geomTaperCommand;
        public static RibbonCommand GeomTaperCommand
        {
            get
            {
                geomTaperCommand ??=
                    new RibbonCommand(nameof (GeomTaperCommand),
                        typeof (Ribbon), Labels.Taper,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Taper_24.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Taper_24.png",
                        Strings.UISubDMod_Tip_Taper);
                return geomTaperCommand;
            }
        }
        /// <summary>
        /// Cache for the crease-edge command. Its label and tooltip come from the HardEdge strings.
        /// </summary>
        private static RibbonCommand? subDMakeCreaseEdgeCommand;
        public static RibbonCommand SubDMakeCreaseEdgeCommand
        {
            get
            {
                // The name string "SubDMakeCreaseEdge" has no Command suffix and differs from the
                // property name.
                subDMakeCreaseEdgeCommand ??=
                    new RibbonCommand("SubDMakeCreaseEdge",
                        typeof (Ribbon), Labels.HardEdge,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Crease_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Crease_24.png",
                        Strings.UISubDMod_Tip_HardEdge);
                return subDMakeCreaseEdgeCommand;
            }
        }
        /// <summary>
        /// Cache for the partial crease command. Its label is the EdgeWeighting string, and both
        /// image arguments use one 24-pixel file.
        /// </summary>
        private static RibbonCommand? subDMakePartialCreaseEdgeCommand;
        public static RibbonCommand SubDMakePartialCreaseEdgeCommand
        {
            get
            {
                subDMakePartialCreaseEdgeCommand ??=
                    new RibbonCommand("SubDMakePartialCreaseEdge",
                        typeof (Ribbon), Labels.EdgeWeighting,
                        @"pack://application:,,,/Cyborg3D;component/Resources/partial_crease_24.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/partial_crease_24.png",
                        Strings.UISubDMod_Tip_PartialCrease);
                return subDMakePartialCreaseEdgeCommand;
            }
        }
        /// <summary>
        /// Cache for the smooth-edge command, built on the first read of SubDMakeSmoothEdgeCommand.
        /// </summary>
        private static RibbonCommand? subDMakeSmoothEdgeCommand;
        public static RibbonCommand SubDMakeSmoothEdgeCommand
        {
            get
            {
                subDMakeSmoothEdgeCommand ??=
                    new RibbonCommand(nameof(SubDMakeSmoothEdgeCommand),
                        typeof(Ribbon), Labels.SmoothEdge,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Smooth_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Smooth_24.png",
                        Strings.UISubDMod_Tip_SmoothEdge);
                return subDMakeSmoothEdgeCommand;
            }
        }
        /// <summary>
        /// Cache for the coplanar align command.
        /// </summary>
        private static RibbonCommand? subDMakeCoPlanarAlignCommand;
        public static RibbonCommand SubDMakeCoPlanarAlignCommand
        {
            get
            {
                // The name string spells Coplanar with a lowercase p, unlike the property, so a
                // lookup by name must match this exact casing.
                subDMakeCoPlanarAlignCommand ??=
                    new RibbonCommand("SubDMakeCoplanarAlignCommand",
                        typeof(Ribbon), Labels.AlignCoplanar,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_AlignCoplanar_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_AlignCoplanar_24.png",
                        Strings.UISubDMod_Tip_AlignCoplanar);
                return subDMakeCoPlanarAlignCommand;
            }
        }

        /// <summary>
        /// Starts the extrude mode that matches the current selection's topology type. If no
        /// subdivision object is active, it returns without doing anything.
        /// </summary>
        public static void SubDExtrude(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            // The selection type picks the mode. For example, a face selection pushes the face
            // extrude mode and a vertex selection pushes the vertex extrude mode. Any type other
            // than face, vertex or edge falls through every branch, so no mode is pushed.
            if (SubdExecutive.CurrentSelection.SelectionType == TopologyType.Face)
                SubdObject.CommandModeManager.PushCommandMode<VPGAFaceExtrudeCmdMode>();
            else if (SubdExecutive.CurrentSelection.SelectionType == TopologyType.Vtx)
                SubdObject.CommandModeManager.PushCommandMode<VPGAVertexExtrudeCmdMode>();
            else if(SubdExecutive.CurrentSelection.SelectionType == TopologyType.Edge)
                SubdObject.CommandModeManager.PushCommandMode<VPGAEdgeExtrudeCmdMode>();
        }

        /// <summary>
        /// Cache for the edit reference command, built on the first read of
        /// SubDEditReferenceCommand.
        /// </summary>
        private static RibbonCommand? subDEditReferenceCommand;
        public static RibbonCommand SubDEditReferenceCommand
        {
            get
            {
                subDEditReferenceCommand ??=
                    new RibbonCommand(nameof(SubDEditReferenceCommand),
                        typeof(Ribbon), Labels.EditReference,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Edit_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Edit_24.png",
                        Strings.UISubDMod_Tip_EditReference);
                return subDEditReferenceCommand;
            }
        }

        /// <summary>
        /// Opens the editing mode for the reference geometry that constrains the current selection.
        /// Only circle curve constraints and cone surface constraints lead to a mode.
        /// </summary>
        public static void SubDEditReference(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            // The executive collects the brep constraint attributes of the selected sub-objects.
            var brepConstraints = SubdObject.SubDExec.GetBrepConstraintsOfSelection();
            // A null or empty result means the selection carries no constraint, so no mode starts.
            if (brepConstraints == null || brepConstraints.Count == 0)
                return;
            // Only the first attribute is inspected. Any further constraints in the list are
            // ignored.
            var brepConstraintAttribute = brepConstraints[0];
            // A curve constraint opens the circle constraint mode only when it is an IwCircle.
            // Other curve types fall through silently.
            if (brepConstraintAttribute.CurveConstraint != null)
            {
                if (brepConstraintAttribute.CurveConstraint is IwCircle)
                {
                    SubdObject.CommandModeManager.PushCommandMode<VPGACircleConstraintCmdMode>();
                }
              
            }

            // This check runs even when the curve branch already pushed a mode. An attribute with
            // both a circle curve and a cone surface therefore pushes two modes, with the cone
            // mode pushed last.
            if (brepConstraintAttribute.SurfaceConstraint != null)
            {
                if (brepConstraintAttribute.SurfaceConstraint is IwCone)

                {
                    SubdObject.CommandModeManager.PushCommandMode<VPGAConeConstraintCmdMode>();
                }
                    
            }
        }


        /// <summary>
        /// Cache for the override tangency command, built on the first read of
        /// SubDOverrideTangencyCommand.
        /// </summary>
        private static RibbonCommand? subDOverrideTangencyCommand;
        public static RibbonCommand SubDOverrideTangencyCommand
        {
            get
            {
                subDOverrideTangencyCommand ??=
                    new RibbonCommand(nameof(SubDOverrideTangencyCommand),
                        typeof(Ribbon), Labels.OverrideTangency,
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Tangency_32.png",
                        @"pack://application:,,,/Cyborg3D;component/Resources/S_Tangency_24.png",
                        Strings.UISubDMod_Tip_OverrideTangency);
                return subDOverrideTangencyCommand;
            }
        }

        /// <summary>
        /// Pushes the override constraint mode on the active subdivision object, and does nothing
        /// when there is none.
        /// </summary>
        public static void SubDOverrideTangency(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            SubdObject.CommandModeManager.PushCommandMode<VPGAOverrideConstraintCmdMode>();
        }

        /// <summary>
        /// Pushes the face inset mode. Unlike extrude, it does not look at the selection type
        /// first.
        /// </summary>
        public static void SubDInset(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            SubdObject.CommandModeManager.PushCommandMode<VPGAFaceInsetCmdMode>();
        }

        /// <summary>
        /// Pushes the extend mode on the active subdivision object, and does nothing when there is
        /// none.
        /// </summary>
        public static void SubDExtend(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            SubdObject.CommandModeManager.PushCommandMode<VPGAExtendCmdMode>();
        }

        /// <summary>
        /// Takes the object from Global.CurrentEditingObject instead of SubdObject. The bridge mode
        /// is pushed only when that object is a VPGASubDObject; any other editing object, or null,
        /// leaves nothing to do.
        /// </summary>
        public static void SubDBridge(object sender, ExecutedRoutedEventArgs e)
        {
            if (Global.CurrentEditingObject is VPGASubDObject vpgaSubDObject)
            {
                vpgaSubDObject.CommandModeManager.PushCommandMode<VPGABridgeCmdMode>();
            }

        }

        /// <summary>
        /// Pushes the face thicken mode and then invalidates the object.
        /// </summary>
        public static void SubDThicken(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            SubdObject.CommandModeManager.PushCommandMode<VPGAFaceThickenCmdMode>();
            // The AllAndTopLevel validation request is made after the mode is on the stack, the
            // same order SubDNormalPush uses.
            SubdObject.Invalidate(ValidationTypes.AllAndTopLevel);
        }

        /// <summary>
        /// Pushes the normal push mode and then requests AllAndTopLevel validation of the object.
        /// </summary>
        public static void SubDNormalPush(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            SubdObject.CommandModeManager.PushCommandMode<VPGANormalPushCmdMode>();
            SubdObject.Invalidate(ValidationTypes.AllAndTopLevel);
        }

        /// <summary>
        /// Pushes the face bevel mode on the active subdivision object, and does nothing when there
        /// is none.
        /// </summary>
        public static void SubDBevel(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            SubdObject.CommandModeManager.PushCommandMode<VPGAFaceBevelCmdMode>();
        }

        /// <summary>
        /// Pushes the edge chamfer mode on the active subdivision object, and does nothing when
        /// there is none.
        /// </summary>
        public static void SubDChamfer(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            SubdObject.CommandModeManager.PushCommandMode<VPGAEdgeChamferCmdMode>();
        }

        /// <summary>
        /// Applies the edge corner change at once rather than starting an interactive mode. Because
        /// no mode handles the refresh, the handler does it itself.
        /// </summary>
        public static void SubDMakeEdgeCorner(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            // The command is built against the executive, which holds the current selection, and
            // is sent right away.
            new MakeEdgeCornerCmd(SubdExecutive).Send();
            // Once the command has been sent, the object is invalidated and every view is
            // repainted so the new corner shows immediately.
            SubdObject.Invalidate(ValidationTypes.AllAndTopLevel);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Starts the insert loops mode.
        /// </summary>
        public static void SubDConnect(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            // Sub-objects under the cursor are cleared before the mode is pushed, so the new mode
            // does not start with stale hover picks.
            SubdObject.ClearSubObjectsUnderCursor();
            SubdObject.CommandModeManager.PushCommandMode<VPGAInsertLoopsCmdMode>();
        }

        /// <summary>
        /// Pushes the edge quick connect mode on the active subdivision object, and does nothing
        /// when there is none.
        /// </summary>
        public static void SubDQuickConnect(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            SubdObject.CommandModeManager.PushCommandMode<VPGAEdgeQuickConnectCmdMode>();
        }

        /// <summary>
        /// Pushes the curve-selected mode on the active subdivision object, and does nothing when
        /// there is none.
        /// </summary>
        public static void CurveSelected(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;
            SubdObject.CommandModeManager.PushCommandMode<VPGCurveSelectedCmdMode>();
        }
        #endregion
    }//end of class
}//end of namespace
