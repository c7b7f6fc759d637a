/*
 * Supplies default display colors for meshes, hover highlighting, vertex kinds and edge kinds.
 * Each PlatformSettings color property is overridden with a getter and setter backed by a field.
 * The fields are initialized from WPF named colors, or one raw RGB value, when the object is
 * created, and a setter simply replaces the stored IwColor.
 */
using Teltazo.SolidsSharp.Core;
using System.Windows.Media;
using System.Windows;

namespace Teltazo.VPGATopLevelObjects
{
    public class SWPlatformSettings : PlatformSettings
    {
        /// <summary>
        /// Each settings object gets its own IwColor instances, so assigning a color on one object
        /// leaves other settings objects unaffected.
        /// </summary>
        private IwColor m_meshDefaultColor = new IwColor(Colors.Silver);
        private IwColor m_HoverHighlightColor = new IwColor(Colors.CornflowerBlue);
        private IwColor m_StandaloneVertexColor = new IwColor(Colors.Yellow);
        private IwColor m_ConstrainedVertexColor = new IwColor(Color.FromRgb(0xe0, 0x00, 0xe8));
        private IwColor m_SingularityVertexColor = new IwColor(Colors.Green);
        /// <summary>
        /// High and low valence vertices share Blue by default, as do lamina and wire edges, so
        /// each pair looks identical until one of its colors is set.
        /// </summary>
        private IwColor m_HighValenceVertexColor = new IwColor(Colors.Blue);
        private IwColor m_LowValenceVertexColor = new IwColor(Colors.Blue);
        private IwColor m_LaminaEdgeColor = new IwColor(Colors.Blue);
        private IwColor m_WireEdgeColor = new IwColor(Colors.Blue);
        private IwColor m_CreaseEdgeColor = new IwColor(Colors.BlueViolet);
        private IwColor m_PartialCreaseEdgeColor = new IwColor(Colors.Orchid);
        /// <summary>
        /// Unlike the other fields, this one is public, so callers can change the boundary color
        /// through the field as well as through BoundaryEdgeColor.
        /// </summary>
        public IwColor m_BoundaryEdgeColor = new IwColor(Colors.MediumSpringGreen);
        private IwColor m_MirrorEdgeColor = new IwColor(Colors.LightCoral);
        public SWPlatformSettings()
        { }

        public override IwColor MeshDefaultColor 
        {
            get { return m_meshDefaultColor; }
            set { m_meshDefaultColor = value; }
        }
        public override IwColor HoverHighlightColor 
        {
            get { return m_HoverHighlightColor; }
            set { m_HoverHighlightColor = value; }
        }
        public override IwColor StandaloneVertexColor 
        {
            get { return m_StandaloneVertexColor; }
            set { m_StandaloneVertexColor = value; }
        }
        public override IwColor ConstrainedVertexColor 
        {
            get { return m_ConstrainedVertexColor; }
            set { m_ConstrainedVertexColor = value; }
        }
        public override IwColor SingularityVertexColor 
        {
            get { return m_SingularityVertexColor; }
            set { m_SingularityVertexColor = value; }
        }

        public override IwColor HighValenceVertexColor 
        {
            get { return m_HighValenceVertexColor; }
            set { m_HighValenceVertexColor = value; }
        }

        public override IwColor LowValenceVertexColor 
        {
            get { return m_LowValenceVertexColor; }
            set { m_LowValenceVertexColor = value; }
        }
        public override IwColor LaminaEdgeColor 
        {
            get { return m_LaminaEdgeColor; }
            set { m_LaminaEdgeColor = value; }
        }
        public override IwColor WireEdgeColor 
        {
            get { return m_WireEdgeColor; }
            set { m_WireEdgeColor = value; }
        }
        public override IwColor CreaseEdgeColor 
        {
            get { return m_CreaseEdgeColor; }
            set { m_CreaseEdgeColor = value; }
        }
        public override IwColor PartialCreaseEdgeColor 
        {
            get { return m_PartialCreaseEdgeColor; }
            set { m_PartialCreaseEdgeColor = value; }
        }
        public override IwColor BoundaryEdgeColor 
        {
            get { return m_BoundaryEdgeColor; }
            set { m_BoundaryEdgeColor = value; }
        }

        public override IwColor MirrorEdgeColor 
        {
            get { return m_MirrorEdgeColor; }
            set { m_MirrorEdgeColor = value; }
        }
    }
}
