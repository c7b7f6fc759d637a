/*
 * Defines a persistable construction line whose brep is a single wire edge along the local Z axis,
 * from IntervalToDisplay.Min to IntervalToDisplay.Max, positioned by NodePlacement. The code-side
 * constructor sets colours, a name and a placement, then builds the brep from CreateBaseLine.
 * Render compares the stored edge's end vertices with a freshly built base line and replaces the
 * brep when they differ, so a change to IntervalToDisplay appears on the next draw. Moving the
 * line changes only NodePlacement. Mesh attributes use the construction-plane colour, plus
 * selection and hover state.
 */
using System;
using System.Text;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{
    [PersistedContract("psiw.vpgatoplevelobjects.vpgaconstructionline", 1)]
    [Serializable]
    public class VPGAConstructionLine : VPGAGraphicalBrepObject
    {
        // PersistedFields
        [PersistedField(1)] private bool
            m_needsUpdate;

        [field: PersistedField(3)] public IwAxis2Placement OriginalLinePlacement { get; set; }

        /// <summary>
        /// Range along local Z covered by the line; the default gives a 110-unit segment from z =
        /// -55 to z = 55.
        /// </summary>
        [PersistedField(2)]
        public IwExtent1d IntervalToDisplay = new IwExtent1d(-55.0, 55.0);

        #region Constructors

        /// <summary>
        /// Only passes the container to the base; unlike the other constructor, it sets no colours,
        /// name, placement or brep.
        /// </summary>
        public VPGAConstructionLine(GraphNode container) : base(container)
        {
        }

        // called when constructed in code not from a file
        public VPGAConstructionLine(GraphNode owner,
            string? name,
            IwAxis2Placement? placement,
            IwExtent1d intervalToDisplay) : base(owner)
        {
            IntervalToDisplay = intervalToDisplay;

            DisplayMaterials = false;
            HideVertices = true;
            ObjectColor = ConvertColors.IwColorFromWMColor(Colors.Orchid);
            ObjectColorBackFaces = ConvertColors.IwColorFromWMColor(Colors.Orchid);
            ZBufferEnabled = false;
            EdgeColor = ConvertColors.IwColorFromWMColor(Colors.Orchid);

            // A null name is replaced by a unique name from the open context, built on
            // "Construction Line".
            if (name != null)
            {
                Name = name;
            }
            else
            {
                Name = Global.OpenContext.GetUniqueName($"Construction Line");
            }

            // A null placement falls back to identity, so the line lies along the local Z axis
            // through the origin.
            NodePlacement = placement ?? IwAxis2Placement.Identity;

            IwLine baseLine = CreateBaseLine();

            IwBrep constructionLineBrep = new IwBrep();
            // The brep holds exactly one wire edge over the line's whole natural interval;
            // Render's rebuild check depends on there being exactly one edge.
            constructionLineBrep.CreateWireEdgeFromCurve(baseLine, baseLine.NaturalInterval, out IwEdge constructionLineBrepEdge);

            Brep = constructionLineBrep;
        }

        #endregion Constructors

        protected override void Dispose(bool disposing)
        {
            // The IsDisposed guard keeps the base disposal from running a second time.
            if (!IsDisposed)
            {
                base.Dispose(disposing);
            }
        }

        #region Properties

        #region New Properties

        /// <summary>
        /// Owning ConstructionLineContainerCommand
        /// </summary>
        public ConstructionLineContainerCmd OwningCommand
        {
            get
            {
                // Returns null when the container is not a ConstructionLineContainerCmd.
                return ContainerCmd as ConstructionLineContainerCmd;
            }
        }

        public bool NeedsUpdate
        {
            get { return m_needsUpdate; }
            set { m_needsUpdate = value; }
        }

        #endregion New Properties

        #endregion Properties

        #region Methods

        public IwLine CreateBaseLine()
        {
            // With IntervalToDisplay (-55, 55), the endpoints are (0, 0, -55) and (0, 0, 55); the
            // line always runs along Z through the local origin.
            IwVector3d endpoint1 = IwVector3d.Zero + new IwVector3d(0, 0, IntervalToDisplay.Min);
            IwVector3d endpoint2 = IwVector3d.Zero + new IwVector3d(0, 0, IntervalToDisplay.Max);
            IwLine.CreateLineSegment(3, endpoint1, endpoint2, out IwLine line);

            return line;
        }

        /// <summary>
        /// Only NodePlacement is combined with the given placement, including scale; the brep's
        /// points stay in local coordinates.
        /// </summary>
        public override void TransformGeometry(IwAxis2Placement placement)
        {
             // Scaling can occur here and is looked for in the update rendering step.
            NodePlacement = NodePlacement.TransformAxis2PlacementWithScale(placement);
        }

        public override void UIEventHandler(object sender, EventArgs e)
        {
            Invalidate(0);

            // Raises the shared graphics-update event, if it has subscribers, so views redraw
            // after the UI change.
            AbsGeometricObject.UpdateGraphicsEvent?.Invoke();
        }

        public override void PrintWindowStatus()
        {
            StringBuilder status = new StringBuilder();
            status.AppendFormat("Construction Line {0} Selected.", Name);

            GlobalCore.UICallback.SetRibbonWindowStatus(status.ToString());
        }

        public override void Render(Viewport viewport)
        {
            IwTArray<IwEdge> edges = Brep.GetEdges();

            // Breps that do not have exactly one edge are left as they are.
            if (edges.Size == 1)
            {
                IwLine baseLine;
                baseLine = CreateBaseLine();
                IwVector3d startPoint;
                IwVector3d endPoint;

                IwVector3d startPoint1 = edges.FirstElement.StartVertex.Point;
                IwVector3d endPoint2 = edges.FirstElement.EndVertex.Point;
                baseLine.GetEnds(out startPoint, out endPoint);

                // if lines are different create the new one!
                if ((startPoint.DistanceBetween(startPoint1) > 0.000001) || (endPoint.DistanceBetween(endPoint2) > 0.000001))
                {
                    IwBrep baseLineBrep = new IwBrep();
                    baseLineBrep.CreateWireEdgeFromCurve(baseLine, baseLine.NaturalInterval, out IwEdge edge);
                    Brep = baseLineBrep;
                }
            }

            // if it isn't visible don't try, the above calls need to happen before this though
            if (!IsNodeVisible) return;

            // The world transform is set before meshing and drawing, and the finally block
            // restores it even if drawing throws.
            Global.SetCurrentWorldTransform(WorldTransformMatrix);

            try
            {
                UpdateMeshes();
                GraphicCache.Draw(viewport, this);
            }
            finally
            {
                Global.ReSetCurrentWorldTransform();
            }
        }

        public override void GetHoverHighlightHoverAndHilight(out IwColor hover, out IwColor hilight, out IwColor hoverHilight,
                                                             out double hoverEdgeScale, out double hoverVertexScale, out double hilightEdgeScale,
                                                             out double hilightVertexScale, out double hoverHilightEdgeScale, out double hoverHilightVertexScale)
        {
            // The colours always come from platform settings; only the scale factors depend on
            // whether this line is being edited.
            hover = Global.PlatformSettings.HoverColor;
            hilight = Global.PlatformSettings.SubObjHighlightColor;
            hoverHilight = Global.PlatformSettings.HoverHighlightColor;

            // While this line is the editing object, the hover scales grow to 2.5; otherwise every
            // scale is 2.0, and the highlight scales are 2.0 in both cases.
            if (GlobalCore.UICallback.GetEditingObject() == this)
            {
                hilightVertexScale = 2.0;
                hoverVertexScale = 2.5;
                hoverHilightVertexScale = 2.5;

                hoverEdgeScale = 2.5;
                hilightEdgeScale = 2.0;
                hoverHilightEdgeScale = 2.5;
            }
            else
            {
                hilightVertexScale = 2.0;
                hoverVertexScale = 2.0;
                hoverHilightVertexScale = 2.0;

                hoverEdgeScale = 2.0;
                hilightEdgeScale = 2.0;
                hoverHilightEdgeScale = 2.0;
            }
        }

        public override void SetAllMeshesAttributes(bool staticMeshModified = true)
        {
            // While dynamic viewing mode is active, mesh attributes are left unchanged.
            if (Global.DynamicViewingModeActive) return;

            // The line reuses the ConstructionPlaneAxii mesh type for its screen-space edge mesh.
            SetScreenSpaceEdgeMeshAttributes(MeshTypes.ConstructionPlaneAxii);
        }

        /// <summary>
        /// Specialty handler for updating ScreenSpaceEdgeGCM object
        /// </summary>
        /// <param name="meshType"></param>
        public override void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshType)
        {
            MeshCollection meshCollection = GetMeshCollection(meshType);

            // Returns without changes when there is no mesh collection or no screen-space edge
            // mesh for this type.
            if (meshCollection is null) return;

            ScreenSpaceEdgeGCM screenMeshEdgeGcm = meshCollection.ScreenMeshEdgeGCM;

            if (screenMeshEdgeGcm is null) return;

            bool isSelected = false;
            bool isHovering = false;

            if (Global.OpenContext.ObjectExec.IsObjectSelected(this))
                isSelected = true;

            if (Global.IsObjectOrAncestorUnderMouse(this))
                isHovering = true;

            if ((Global.OpenContext.GraphicObjContainer.EditObject == null) && Global.IsObjectOrAncestorUnderMouse(this))
                isHovering = true;

            // Applies the construction-plane standard colour with a factor of 1.0, together with
            // the computed selection and hover flags.
            screenMeshEdgeGcm.SetAttributes(this, Global.PlatformSettings.ConstructionPlaneStandardColor, 1.0, isSelected, isHovering);
        }

        public override void UpdateMeshes()
        {
            base.UpdateMeshes();

            if (GraphicCache.MeshCaches.Size > 0)
            {
                foreach (AbsGraphicsCacheMesh cache in GraphicCache.MeshCaches)
                {
                    if (cache is ScreenSpaceEdgeGCM meshScreenSpaceEdgeGCM)
                        break;
                }
            }

            // When the graphics are not all valid, the outputs are regenerated through
            // base.GetOutputs before the validation flags are updated.
            if (!IsValid(ValidationTypes.AllGraphics))
            {
                base.GetOutputs();

                Validate(ValidationTypes.AllGraphics);
                Invalidate(ValidationTypes.AllGraphics);
            }
        }

        /// <summary>
        /// Returns a fixed Avalonia resource URI for this object's image.
        /// </summary>
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/TopLevel/ConstructionPlane_24.png");
        }

        public override string GetTypeName()
        {
            // Type label shown for construction lines.
            return "Line";
        }

        #endregion Methods
    }
}
