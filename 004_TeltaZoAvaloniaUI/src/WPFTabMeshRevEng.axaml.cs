using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.Runtime;

namespace Teltazo.AvaloniaUI
{
    public class WPFTabMeshReverseEngineering : RibbonTabItem
    {
        internal RibbonTabItem MeshRETab;
        internal RibbonGroup Operations;
        internal BarButton EndEditingButton;
        internal BarButton UndoButton;
        internal BarButton RedoButton;
        internal BarButton DeleteButton;
        internal RibbonGroup MeshOperations;
        internal BarButton AutoFaceGroupingButton;
        internal BarButton PlanarRegionButton;
        internal BarButton CylindricalRegionButton;
        internal BarButton OffsetPlanarRegionButton;
        internal BarButton OffsetCylindricalRegionButton;
        internal BarButton FitSurfaceRegionButton;
        internal BarButton ConicalRegionButton;
        internal BarButton SphericalRegionButton;
        internal BarButton UnknownRegionButton;

        /// <summary>
        /// Without this override Avalonia would look up a style keyed to this derived type and find
        /// none, so the tab would render unstyled; it reuses the RibbonTabItem theme.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(RibbonTabItem);

        public WPFTabMeshReverseEngineering()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Fields stay null when a name is missing from the markup or no name scope exists, so
        /// renaming an x:Name in the axaml silently breaks the matching field.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
            this.MeshRETab = this.FindNameScope()?.Find<RibbonTabItem>("MeshRETab");
            this.Operations = this.FindNameScope()?.Find<RibbonGroup>("Operations");
            this.EndEditingButton = this.FindNameScope()?.Find<BarButton>("EndEditingButton");
            this.UndoButton = this.FindNameScope()?.Find<BarButton>("UndoButton");
            this.RedoButton = this.FindNameScope()?.Find<BarButton>("RedoButton");
            this.DeleteButton = this.FindNameScope()?.Find<BarButton>("DeleteButton");
            this.MeshOperations = this.FindNameScope()?.Find<RibbonGroup>("MeshOperations");
            this.AutoFaceGroupingButton = this.FindNameScope()?.Find<BarButton>("AutoFaceGroupingButton");
            this.PlanarRegionButton = this.FindNameScope()?.Find<BarButton>("PlanarRegionButton");
            this.CylindricalRegionButton = this.FindNameScope()?.Find<BarButton>("CylindricalRegionButton");
            this.OffsetPlanarRegionButton = this.FindNameScope()?.Find<BarButton>("OffsetPlanarRegionButton");
            this.OffsetCylindricalRegionButton = this.FindNameScope()?.Find<BarButton>("OffsetCylindricalRegionButton");
            this.FitSurfaceRegionButton = this.FindNameScope()?.Find<BarButton>("FitSurfaceRegionButton");
            this.ConicalRegionButton = this.FindNameScope()?.Find<BarButton>("ConicalRegionButton");
            this.SphericalRegionButton = this.FindNameScope()?.Find<BarButton>("SphericalRegionButton");
            this.UnknownRegionButton = this.FindNameScope()?.Find<BarButton>("UnknownRegionButton");
        }
    }
}
