/*
 * Command mode that trims sketch edges at a single clicked point. BeginMode saves the snap and
 * fillet-suppression settings, allows only edge and vertex snapping, and sets up a template
 * TrimCurvesCmd with default parameters in the property grid. Each pick is sent as a new
 * TrimCurvesCmd that copies the template's options. Unless cancelled, EndMode sends any remaining
 * pick before restoring the saved settings.
 */
#nullable disable

namespace Teltazo.AvaloniaUI
{
    public class VPGATrimEdgesCmdMode : AbstractSketchGeometryMultiPointCollectionCmdMode<Teltazo.SolidsSharp.Sketch.TrimCurvesCmd>
    {
        /// <summary>
        /// Static, so the saved value is shared by every instance of this mode; BeginMode stores it
        /// and EndMode writes it back.
        /// </summary>
        private static bool oldSuppressFillets = false;

        public VPGATrimEdgesCmdMode()
        {
            // One pick completes a trim.
            numPointsNeeded = 1;
        }

        public override string ToString()
        {
            return $"Trim Edges:\n       Click part of edge to remove\n     Right Click to cancel";
        }

        /// <summary>
        /// No preview is sent while points are collected.
        /// </summary>
        public override void SendTemporaryCommand()
        { }

        public override void SendPermanentCommand(bool closingCurve)
        {
            if (m_selectedPoints.Size > 0)
            {
                Teltazo.SolidsSharp.Sketch.IwSketchEdge edge = m_selectedPoints[0].SubObjectHit as Teltazo.SolidsSharp.Sketch.IwSketchEdge;
                Teltazo.SolidsSharp.Sketch.IwSketchVertex vert = m_selectedPoints[0].SubObjectHit as Teltazo.SolidsSharp.Sketch.IwSketchVertex;
                // Only a first pick that hit a sketch edge or vertex is sent; any other hit does
                // nothing.
                if (edge != null || vert != null)
                {
                    Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo> vertices = CreateInfoPointsFromSelectedPoints(false);
                    // Each trim is a fresh command built from the picked points, and the template
                    // CurrentCommand only supplies its VerticesOntoEdge and PermanentTrim options,
                    // which can be changed in the property grid.
                    Teltazo.SolidsSharp.Sketch.TrimCurvesCmd newCommand = new Teltazo.SolidsSharp.Sketch.TrimCurvesCmd(SketchExec, vertices);
                    Teltazo.SolidsSharp.Sketch.TrimCurvesCmd currentCmd = CurrentCommand;
                    newCommand.VerticesOntoEdge = currentCmd.VerticesOntoEdge;
                    newCommand.PermanentTrim = currentCmd.PermanentTrim;
                    newCommand.Send();

                    SketchExec.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);
                    SketchObject.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);
                }
            }
        }

        public override void SendPermanentCommandIfNecessary()
        {
            bool closingCurve = false;
            if (m_selectedPoints.Size > 0)
            {
                SendPermanentCommand(closingCurve);
                // The sent pick is dropped, so ending the mode does not trim at it again.
                m_selectedPoints.ReSet();
                Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
                MouseIsDown = false;
            }
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
            MouseIsDown = false;
        }

        public override void BeginMode(Teltazo.SolidsSharp.Core.CommandWithParameters workingCommand)
        {
            SketchObject.SaveAndSetSnapsToFalse();
            SketchObject.EdgeSnapping = true;
            SketchObject.VertexSnapping = true;

            oldSuppressFillets = SketchObject.SuppressFillets;
            SketchObject.SuppressFillets = true;
            // The template starts with no vertices and serves to hold the trim options.
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo> vertices = new();
            Teltazo.SolidsSharp.Sketch.TrimCurvesCmd newCommand = new(SketchExec, vertices);
            Teltazo.SolidsSharp.Core.GlobalCore.LoadAllParametersFromDefaultTable(newCommand);
            Teltazo.SolidsSharp.Core.GlobalCore.UICallback.SetPropertyGridObject(newCommand);
            CurrentCommand = newCommand;
            // Any earlier sketch selection and picks are cleared so that the first click starts a
            // new trim.
            SketchExec.ClearSelection();
            m_selectedPoints.Clear();
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
            // workingCommand is not used initially
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // Fillet suppression and snaps are restored only after the base EndMode has run.
            if (cancelCommand == false)
            {
                SendPermanentCommand(false);
            }
            base.EndMode(cancelCommand);
            SketchObject.SuppressFillets = oldSuppressFillets;
            SketchObject.RestoreSnaps();
        }
    }
}
