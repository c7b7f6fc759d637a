/*
 * Generic base for sketch primitive modes that either create a new primitive or edit an existing
 * one, with the current command typed as the edit command. OnCommandPropChange reacts to parameter
 * edits, unless notifications are turned off: it resends a create command or recomputes an edit
 * command, then refreshes the sketch graphics. EndMode restores the HideFaces flag that subclasses
 * save in BeginMode.
 */
#nullable disable

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{

    public class AbstractPrimitiveCmdMode<CMDTYPE> : AbstractSketchGeometryMultiPointCollectionCmdMode<CMDTYPE> where CMDTYPE : AbstractSketchPrimitiveCmd
    {
        public AbstractPrimitiveCmdMode() : base()
        { }
    }

    public partial class AbstractEditCreatePrimitiveCmdMode<CREATECMDTYPE, EDITCMDTYPE, PRIMTYPE> : AbstractPrimitiveCmdMode<EDITCMDTYPE> where CREATECMDTYPE : AbstractSketchPrimitiveCmd where EDITCMDTYPE : AbstractSketchPrimitiveCmd where PRIMTYPE : IwSketchPrimitive
    {
        /// <summary>
        /// Holds the sketch's HideFaces value from before the mode began; subclasses set it in
        /// BeginMode and EndMode writes it back.
        /// </summary>
        protected bool oldHideFaces;
        protected EDITCMDTYPE EditCommand { get => CurrentCommand; }
        /// <summary>
        /// The current command while it is a create command (each create command derives from its
        /// edit command); null while an existing primitive is edited.
        /// </summary>
        protected CREATECMDTYPE CreateCommand { get => CurrentCommand as AbstractSketchPrimitiveCmd as CREATECMDTYPE; }

        public AbstractEditCreatePrimitiveCmdMode()
        { }

        public override void OnCommandPropChange(System.Object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff == false)
            {
                if (CreateCommand != null)
                {
                    SendTemporaryCommand();
                    SketchObject.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);
                    SketchExec.OnMeshModified(GeomOperationTypes.Geometry);
                    Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
                }
                // EditCommand is CurrentCommand itself, so whenever CreateCommand is non-null this
                // block also runs, after the temporary send.
                if (EditCommand != null)
                {
                    SendEditCommand();
                    SketchObject.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);
                    SketchExec.OnMeshModified(GeomOperationTypes.Geometry);
                    Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();

                    if (EditCommand.ExplodeToCurves)
                    {
                        // make sure we're done with this command
                        EndMode(false);
                    }
                }
            }
        }

        /// <summary>
        /// Subclasses that receive property changes while EditCommand is non-null must override
        /// this, because the base version asserts.
        /// </summary>
        public virtual void SendEditCommand()
        { Teltazo.SolidsSharp.Core.IwAssert.Fails(); }

        public override void EndMode(bool cancelCommand = false)
        {
            SketchObject.HideFaces = oldHideFaces;
            base.EndMode(cancelCommand);
        }
    }
}
