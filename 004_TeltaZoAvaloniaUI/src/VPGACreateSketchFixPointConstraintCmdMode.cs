/*
 * Interactive mode for creating a sketch fix-point constraint. BeginMode takes the single vertex
 * from the current selection, wraps it in a CreateSketchFixPointConstraintCmd, sends the point
 * collection command and shows the command in the property grid. Picking is limited to vertices.
 * When the command reports "UpdatesFinished", the geometry is invalidated and all views repainted.
 * EndMode restores the property grid to the editing sketch object and clears the command.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using System;
using System.ComponentModel;

namespace Teltazo.AvaloniaUI
{
    public class VPGACreateSketchFixPointConstraintCmdMode : AbstractInteractiveCreateConstraintCmdMode
    {
        /// <summary>
        /// The as cast yields null when no command is set or the command is of another type.
        /// </summary>
        CreateSketchFixPointConstraintCmd FixPointConstraintCmd
        {
            get
            {
                return CurrentCommand as CreateSketchFixPointConstraintCmd;
            }
        }

        public VPGACreateSketchFixPointConstraintCmdMode()
            : base( ) { }

        //--------------------------------------------------------------------------------------------  
        /// <summary>
        /// Type of core subobjects that can be graphically picked under the current command mode.
        /// </summary>
        //--------------------------------------------------------------------------------------------  
        public override IwSubObjectFilterType SubObjectPickingFilter
        {
            get
            {
                return IwSubObjectFilterType.Vertex;
            }
        }// SubObjectPickingFilter

        //--------------------------------------------------------------------------------------------
        public override void CalculateValue()
        {
        } //CalculateValue

        //--------------------------------------------------------------------------------------------
        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (null == CurrentCommand)
            {
                return;
            }

            if (PropertyChangeNotificationTurnedOff)
            {
                return;
            }

            // Only the "UpdatesFinished" notification triggers a refresh; other property changes
            // are ignored.
            if (propChangeArg.PropertyName == "UpdatesFinished")
            {
                // Invalidates every validation kind except mesh graphics, incremental and
                // geometry.
                GeomObject.Invalidate((ValidationTypes.All & ~ValidationTypes.MeshGraphics & ~ValidationTypes.Incremental & ~ValidationTypes.Geometry));
                Global.RepaintAllViews();
            }
        } // OnCommandPropChange

        public override string ToString()
        {
            return $"Fixed Point Constraint:\n" +
                   $"     Make the chosen point fixed in space.\n" +
                   $"    Right Click to end";
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            var selectedVertex = SketchExec.GetSingleVertexFromSelection();
            // The command refers to the vertex by its UniqueGUID, so it must exist before the
            // point collection command is sent and before the grid is bound to it.
            CurrentCommand = new CreateSketchFixPointConstraintCmd( SketchExec, selectedVertex.UniqueGUID );
            SendPointCollectionCommand();

            GlobalCore.UICallback.SetPropertyGridObject( CurrentCommand );
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // The caller's argument is overwritten, so base.EndMode always receives false.
            cancelCommand = false;
            base.EndMode(cancelCommand);

            // If the editing object is not a VPGASketchObject, the as cast passes null to the
            // grid.
            GlobalCore.UICallback.SetPropertyGridObject( GlobalCore.UICallback.GetEditingObject() as VPGASketchObject ); 

            if (null != CurrentCommand)
            {
                CurrentCommand = null;
            }
        }
    }
}
