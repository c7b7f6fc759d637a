/*
 * Sketch command mode that collects a chain of picked points and closes the shape when the last
 * pick lands back on the first. SendPermanentCommandIfNecessary either sends the closing command
 * and keeps only the first point, or grows the chain by one point. Accept pops the mode and
 * repaints.
 */
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public abstract class AbstractSketchGeometryMultiPointCollectionCmdMode<CMDTYPE>
    : AbstractSketchGeometryPointCollectionCmdMode<CMDTYPE> where CMDTYPE : AbstractSubObjectCommand
    {
        public override void Accept()
        {
            CmdModeManager.PopCommandMode(false);
            Global.RepaintAllViews();
        }

        public override void SendPermanentCommandIfNecessary()
        {
            // If they are the same then break and close geometry.
            bool closeGeometry = false;
            if (m_selectedPoints.Size > 2)
            {
                var firstPoint = m_selectedPoints.FirstElement.ClosestPointOnObject;
                var lastPoint = m_selectedPoints.LastElement.ClosestPointOnObject;
                // The tolerance scales with the point's size: a MaxDimension of 100 gives 1.0e-6 *
                // 100 * 10 = 0.001.
                if (firstPoint.DistanceBetween(lastPoint) < (1.0e-6 * firstPoint.MaxDimension * 10.0))
                {
                    // Snap the first point exactly onto the last so the closed geometry has
                    // matching ends.
                    m_selectedPoints.FirstElement.ClosestPointOnObject = lastPoint;
                    closeGeometry = true;
                }
            }

            if (closeGeometry == true)
            {
                SendPermanentCommand(closeGeometry);
                // Keep only the first element once the closed shape is sent.
                m_selectedPoints.SetSize(1);
                Global.RepaintAllViews();
                MouseIsDown = false;
            }
            else
            {
                int size = m_selectedPoints.Size;
                // Add a new point built from the last one, so the collection grows by one.
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[size - 1]));
                Global.RepaintAllViews();
                MouseIsDown = false;
            }
        }
    }
}
