/*
 * Defines two ribbon commands and their WPF handlers. One launches the mesh offset mode on the
 * selected mesh. The other reports the face count, average edge length and vertex centre of a
 * selected SubD object's control cage. Each RibbonCommand is created on first access of its
 * property and cached in a static field. InitializeCommands binds each one to its execute handler
 * and to a can-execute test that inspects the current selection.
 */
using System.Security.Permissions;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Threading;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Units;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using Teltazo.WPFCommon;
using Teltazo.WPFSubD;
using ThirdPartySample.Resources.Strings;
using Panel = ActiproSoftware.Windows.Controls.Ribbon.Controls.Panel;
using UIElement = System.Windows.UIElement;

namespace Teltazo.ThirdPartySample
{
    public class ThirdPartyUICommands
    {
        /// <summary>
        /// Null until ToothOffsetCommand is first read; every later read returns the same cached
        /// object.
        /// </summary>
        private static RibbonCommand toothOffsetCommand;
        public static RibbonCommand ToothOffsetCommand
        {
            get
            {
                // Icons are resolved by pack URI, and both sizes are handed to the command only
                // when it is first created.
                var iconAddress = "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_32.png";
                var iconAddress24 = "pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_24.png";
                if (toothOffsetCommand == null)
                    toothOffsetCommand = new RibbonCommand("ToothOffsetCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), 
                                                          ThirdPartyLabels.ToothOffset, 
                                                          iconAddress, iconAddress24, ThirdPartyStrings.Tip_ToothOffset);
                return toothOffsetCommand;
            }
        }

        private static RibbonCommand toothPropertiesCommand;
        public static RibbonCommand ToothPropertiesCommand
        {
            get
            {
                var iconAddress = "pack://application:,,,/Cyborg3D;component/Resources/S_ShowPolys_32.png";
                // Both sizes point at the same 32-pixel image for this command.
                var iconAddress24 = "pack://application:,,,/Cyborg3D;component/Resources/S_ShowPolys_32.png";
                if (toothPropertiesCommand == null)
                    toothPropertiesCommand = new RibbonCommand("ToothPropertiesCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), 
                                                               ThirdPartyLabels.ToothProperties, 
                                                               iconAddress, iconAddress24, ThirdPartyStrings.Tip_ToothProperties);
                return toothPropertiesCommand;
            }
        }
        #region Register commands

        public static void InitializeCommands(CommandBindingCollection commandBindings) //  Register all the commands
        {

            // Offset is enabled by one or more selected meshes, properties by exactly one selected
            // SubD object.
            commandBindings.Add(new CommandBinding(ToothOffsetCommand, ToothOffset, CanExecuteHaveAllSelectedMeshObjects));
            commandBindings.Add(new CommandBinding(ToothPropertiesCommand, ToothProperties, CanExecuteHaveASelectedSubDObject));
        }

        public static void CanExecuteHaveASelectedSubDObject(object sender, CanExecuteRoutedEventArgs e)
        {
            // Both tests start disabled and unhandled and stay so on any early return. They can
            // pass only in the object selection mode with a non-null selection.
            e.Handled = false;
            e.CanExecute = false;

            if (Global.OpenContext.ObjectExec.CurrentSelection == null || !(Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode))
                return;
            IwTArray<GraphicObject> selMeshObjs = (Global.OpenContext.ObjectExec.CurrentSelection as ObjectSelection).GetSelectedGraphicObjects();

            // Exactly one selected object is required; zero or several keep the command disabled.
            if (selMeshObjs == null || selMeshObjs.Size != 1)
                return;

            foreach (GraphicObject mesh in selMeshObjs)
            {
                if (!(mesh is VPGASubDObject))
                    return;
            }

            e.Handled = true;
            e.CanExecute = true;
        }
        public static void CanExecuteHaveAllSelectedMeshObjects(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (Global.OpenContext.ObjectExec.CurrentSelection == null || !(Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode))
                return;
            IwTArray<GraphicObject> selMeshObjs = (Global.OpenContext.ObjectExec.CurrentSelection as ObjectSelection).GetSelectedGraphicObjects();

            // An empty selection stays disabled; otherwise every selected object must be a mesh,
            // and the first one that is not ends the check.
            if (selMeshObjs == null || selMeshObjs.Size == 0)
                return;

            foreach (GraphicObject mesh in selMeshObjs)
            {
                if (!(mesh is VPGAMeshObject))    // if not a VPGAMeshObject the command will be disabled
                    return;
            }

            e.Handled = true;
            e.CanExecute = true;
        }


        #endregion Register commands

        #region Launch commands
        /// <summary>
        /// Start the ToothOffset command
        /// </summary>
        /// <param name="sender">The object that initiates the command</param>
        /// <param name="e">Event arguments for the command</param>
        public static void ToothOffset(object sender, ExecutedRoutedEventArgs e)
        {
            // first grab the selected objects - should all be mesh objects to call this command
            VPGAMeshObject meshObj = Global.OpenContext.ObjectExec.GetSingleSelectedMeshObject();
            // The can-execute test accepts several meshes, but this handler acts only on a single
            // selected mesh and returns when there is none.
            if (meshObj == null)
                return;

            // The mesh is put into edit before the offset mode is pushed onto its command mode
            // manager.
            meshObj.Edit();

            meshObj.CommandModeManager.PushCommandMode<MeshOffsetCmdMode>();

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Start the ToothProperties command
        /// </summary>
        /// <param name="sender">The object that initiates the command</param>
        /// <param name="e">Event arguments for the command</param>
        public static void ToothProperties(object sender, ExecutedRoutedEventArgs e)
        {
            // Relies on a single selected SubD object, as the can-execute test requires.
            IwPolyBrep cage = Global.OpenContext.ObjectExec.GetSingleSelectedSubDObject().SubDExec.ControlMesh;
            IwTArray<IwPolyFace> polyFaces = cage.GetPolyFaces();
            int numPolyFaces = polyFaces.Size;
            double avgEdgeLen = 0.0;


            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            int numPolyEdges = 0;
            // Lengths are summed over the edges each face returns and divided by their count. A
            // single 2-by-2 square face gives four edges totalling 8, an average of 2.
            foreach (IwPolyFace polyFace in polyFaces)
            {
                polyFace.GetPolyEdges(polyEdges);

                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    numPolyEdges++;
                    double dist = polyEdge.EndPoint.DistanceBetween(polyEdge.StartPoint);
                    avgEdgeLen += dist;
                }

            }
            avgEdgeLen = avgEdgeLen / numPolyEdges;


            // The centre is the plain mean of vertex positions: corners (0,0,0), (2,0,0), (2,2,0)
            // and (0,2,0) sum to (4,4,0), which divided by 4 gives (1,1,0).
            IwVector3d polyPointCenter = IwVector3d.Zero;
            IwTArray<IwPolyVertex> polyPoints = cage.GetPolyVertices();
            foreach (IwPolyVertex vertex in polyPoints)
            {
                polyPointCenter = polyPointCenter + vertex.Point;
            }
            polyPointCenter = polyPointCenter / (double)polyPoints.Size;

            // The face count goes on the first line and both measures on the second, each number
            // with three decimals.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Polygon with {0} faces", numPolyFaces);
            sb.AppendLine();
            sb.AppendFormat("  Average Edge Length = {0:0.000} ", avgEdgeLen);
            sb.AppendFormat("  Vertex Center = {0:0.000}, {1:0.000}, {2:0.000} ", polyPointCenter.x, polyPointCenter.y, polyPointCenter.z);

            MessageBox.Show(GlobalFramework.UICallback.GetMainWindow() as Window, sb.ToString(), "Polygon Information", MessageBoxButton.OK);
        }

        #endregion Launch commands
    }
}
