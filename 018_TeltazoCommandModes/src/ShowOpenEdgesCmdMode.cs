/*
 * Draws short marker lines off the boundary (lamina) edges and the non-manifold edges of the
 * current B-rep object, so open or badly joined edges can be spotted in the active viewport.
 * UpdatePointLists rebuilds four shared start and end arrays from the B-rep, and Render only reads
 * them, so the lists must be rebuilt whenever the shape or the command changes. BeginMode builds
 * the lists once before the property grid is shown. OnCommandPropChange and UpdateCommand rebuild
 * and repaint on demand. Lamina edges are drawn blue with red points; non-manifold edges are drawn
 * thicker in green with yellow points.
 */
using System.ComponentModel;
using Teltazo.SolidsSharp.Brep;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.OpenGL;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    public class ShowOpenEdgesCmdMode : AbstractSubObjectCommandMode
    {
        #region Fields

        /// <summary>
        /// Diagonal length of the object's world bounding box, recomputed on each rebuild and used
        /// to scale marker length.
        /// </summary>
        private double modelSize = 1.0;
        /// <summary>
        /// Paired arrays: index i of a starts array is an edge point and index i of the matching
        /// ends array is its offset tip, in world space; the 1 arrays hold lamina edges and the 2
        /// arrays hold non-manifold edges.
        /// </summary>
        private IwTArray<IwVector3d> starts1 = new IwTArray<IwVector3d>();
        private IwTArray<IwVector3d> ends1 = new IwTArray<IwVector3d>();
        private IwTArray<IwVector3d> starts2 = new IwTArray<IwVector3d>();
        private IwTArray<IwVector3d> ends2 = new IwTArray<IwVector3d>();

        /// <summary>
        /// The objects being hidden
        /// </summary>
        private IwTArray<AbsGeometricObject> hiddenObjects = new IwTArray<AbsGeometricObject>();
        #endregion
        #region Constructors

        public ShowOpenEdgesCmdMode() : base()
        {

        }
        #endregion

        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            UpdateCommand();
        }

        public void UpdateCommand()
        {
            UpdatePointLists();
            Global.RepaintAllViews();
        }

        public override void Render(Viewport viewport)
        {
            // Markers and instructions are drawn only in the active viewport, even though Render
            // runs for every viewport.
            if (viewport == Global.ActiveViewport)
            {
                //Display the instructions
                if (Global.PlatformSettings.DisplayCommandModeName)
                {
                    // The += inside each call moves the text down 18 pixels before each line is
                    // drawn, so the five lines land at y = 23, 41, 59, 77 and 95.
                    int lineLocY = 5;
                    int lineLocYSpace = 18;
                    Viewport.DrawStringOnScreen("Select All: Ctrl-A", 5, lineLocY += lineLocYSpace,
                        Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
                    Viewport.DrawStringOnScreen("Select Invert: Ctrl-I", 5, lineLocY += lineLocYSpace,
                        Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
                    Viewport.DrawStringOnScreen("Modify CircleRadius: Mouse Wheel", 5, lineLocY += lineLocYSpace,
                        Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
                    Viewport.DrawStringOnScreen("Toggle Viewing: Space or MMB", 5, lineLocY += lineLocYSpace,
                        Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
                    Viewport.DrawStringOnScreen("Quick Viewing: Hold Alt Key", 5, lineLocY += lineLocYSpace,
                        Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
                }

                // The starts arrays are drawn a second time as points, so each marker shows a dot
                // where it meets its edge.
                Global.ActiveViewport.DrawScreenSpaceLines(starts1, ends1, (double)Global.PlatformSettings.EdgeThicknessPixels + 2.0, System.Drawing.Color.Blue.ToIwColor(), true);
                Global.ActiveViewport.DrawScreenSpacePoints(starts1, (Global.PlatformSettings.VertexSize + 2.0), System.Drawing.Color.Red.ToIwColor(), true);
                // Non-manifold markers get thicker lines and larger points than lamina markers (+4
                // against +2), so they remain visible where both kinds overlap.
                Global.ActiveViewport.DrawScreenSpaceLines(starts2, ends2, (double)Global.PlatformSettings.EdgeThicknessPixels + 4.0, System.Drawing.Color.Green.ToIwColor(), true);
                Global.ActiveViewport.DrawScreenSpacePoints(starts2, (Global.PlatformSettings.VertexSize + 4.0), System.Drawing.Color.Yellow.ToIwColor(), true);
            }
        }

        public override void Accept()
        {
        }
        public override void PauseMode()
        {
            IwAssert.Message("Pause Mode");
        }

        public void UpdatePointLists()
        {
            // The arrays are cleared first so that repeated rebuilds replace the markers rather
            // than add to them.
            starts1.ReSet();
            ends1.ReSet();
            starts2.ReSet();
            ends2.ReSet();

            IwExtent3d extent = BrepObject.WorldSpaceBoundingBox;
            // Example: a 100-unit diagonal gives 2-unit lamina markers (0.02) and 4-unit
            // non-manifold markers (0.04), so marker length follows model scale.
            modelSize = extent.DiagonalVector.Length();
            IwTArray<IwEdge> edges;

            // Laminars
            edges = new IwTArray<IwEdge>();
            BrepObject.Brep.GetLaminaEdges(edges);

            foreach (IwEdge edge in edges)
            {
                // The normal is taken from the surface of the primary edge-use's face; for a
                // lamina edge this is its only face.
                IwSurface surf = edge.PrimaryEdgeuse.Face.Surface;
                IwExtent1d interval = edge.Interval;
                double parameter = 0.5;
                IwVector3d edgepnt = new IwVector3d();
                // The marker starts at a point partway along the edge, evaluated at 0.5 of the
                // edge's interval.
                edge.Curve.EvaluatePoint(interval.Evaluate(parameter), out edgepnt);

                IwVector2d uvpnt = new IwVector2d();
                // The 3D point is dropped onto the surface to get the uv position needed to
                // evaluate the normal there.
                surf.DropPoint(edgepnt, out uvpnt);
                IwVector3d normal = new IwVector3d();
                surf.EvaluateNormal(uvpnt, true, true, out normal);
                // The normal is unitized before scaling, so marker length depends only on
                // modelSize and not on the surface parametrisation.
                normal.Unitize();
                normal = normal * modelSize * 0.02;

                IwVector3d pnt2 = edgepnt + normal;

                // Points are computed in the B-rep's own space and then moved by NodePlacement,
                // because the viewport draws world-space positions.
                edgepnt = BrepObject.NodePlacement.TransformPoint(edgepnt);
                pnt2 = BrepObject.NodePlacement.TransformPoint(pnt2);
                starts1.Add(edgepnt);
                ends1.Add(pnt2);
            }

            // Open (nonmanifold)
            edges = BrepObject.Brep.GetEdges();
            foreach (IwEdge edge in edges)
            {
                // Lamina edges are skipped here because the first loop has already marked them, so
                // each edge gets at most one marker.
                if (!edge.IsLamina() && !edge.IsManifold())
                {
                    IwSurface surf = edge.PrimaryEdgeuse.Face.Surface;
                    IwExtent1d interval = edge.Interval;
                    double parameter = 0.5;
                    IwVector3d edgepnt = new IwVector3d();
                    edge.Curve.EvaluatePoint(interval.Evaluate(parameter), out edgepnt);

                    IwVector2d uvpnt = new IwVector2d();
                    surf.DropPoint(edgepnt, out uvpnt);
                    IwVector3d normal = new IwVector3d();
                    surf.EvaluateNormal(uvpnt, true, true, out normal);
                    normal.Unitize();
                    // Twice the lamina length, so non-manifold markers reach further out from the
                    // surface.
                    normal = normal * modelSize * 0.04;

                    IwVector3d pnt2 = edgepnt + normal;

                    edgepnt = BrepObject.NodePlacement.TransformPoint(edgepnt);
                    pnt2 = BrepObject.NodePlacement.TransformPoint(pnt2);
                    starts2.Add(edgepnt);
                    ends2.Add(pnt2);
                }
            }
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // The lists are filled before Render can run in this mode, because Render only reads
            // them.
            UpdatePointLists();
            //Populate the property grid
            GlobalCore.UICallback.SetPropertyGridObject(this);
        }

        public override void EndMode(bool cancelCommand = false)
        {
            Global.RepaintAllViews();
        }

        public override string ToString()
        {
            return "Show Open Edges Command Mode";
        }
    }
}
