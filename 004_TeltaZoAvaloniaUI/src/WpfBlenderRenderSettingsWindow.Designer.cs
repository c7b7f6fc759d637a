#pragma warning disable CS0105
using Avalonia;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Teltazo.Imaging;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace Teltazo.AvaloniaUI
{
    public partial class WpfBlenderRenderSettingsWindow : ApplicationWindow
    {
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }

            var nameScope = this.FindNameScope();
            PresetGroupBox = nameScope?.Find<global::Avalonia.Controls.Expander>("PresetGroupBox");
            BlenderPresetComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("BlenderPresetComboBox");
            PostProcessPresetComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("PostProcessPresetComboBox");
            PresetStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PresetStatusText");
            RenderOutputGroupBox = nameScope?.Find<global::Avalonia.Controls.GroupBox>("RenderOutputGroupBox");
            RenderEngineComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("RenderEngineComboBox");
            RefreshRenderEnginesButton = nameScope?.Find<global::Avalonia.Controls.Button>("RefreshRenderEnginesButton");
            RenderEngineStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("RenderEngineStatusText");
            DirectCyclesDevicePanel = nameScope?.Find<global::Avalonia.Controls.StackPanel>("DirectCyclesDevicePanel");
            DirectCyclesDeviceComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("DirectCyclesDeviceComboBox");
            RemoteCyclesPanel = nameScope?.Find<global::Avalonia.Controls.StackPanel>("RemoteCyclesPanel");
            RemoteCyclesEnabled = nameScope?.Find<global::Avalonia.Controls.CheckBox>("RemoteCyclesEnabled");
            RemoteCyclesFolder = nameScope?.Find<global::Avalonia.Controls.TextBox>("RemoteCyclesFolder");
            RemoteCyclesDelivery = nameScope?.Find<global::Avalonia.Controls.ComboBox>("RemoteCyclesDelivery");
            RemoteCyclesStatus = nameScope?.Find<global::Avalonia.Controls.TextBlock>("RemoteCyclesStatus");
            CapturePresetComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("CapturePresetComboBox");
            ProductionCaptureItem = nameScope?.Find<global::Avalonia.Controls.ComboBoxItem>("ProductionCaptureItem");
            QualityComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("QualityComboBox");
            ResolutionComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("ResolutionComboBox");
            ViewportQuarterResolutionItem = nameScope?.Find<global::Avalonia.Controls.ComboBoxItem>("ViewportQuarterResolutionItem");
            ViewportThirdResolutionItem = nameScope?.Find<global::Avalonia.Controls.ComboBoxItem>("ViewportThirdResolutionItem");
            ViewportHalfResolutionItem = nameScope?.Find<global::Avalonia.Controls.ComboBoxItem>("ViewportHalfResolutionItem");
            ViewportResolutionItem = nameScope?.Find<global::Avalonia.Controls.ComboBoxItem>("ViewportResolutionItem");
            Viewport2xResolutionItem = nameScope?.Find<global::Avalonia.Controls.ComboBoxItem>("Viewport2xResolutionItem");
            Viewport3xResolutionItem = nameScope?.Find<global::Avalonia.Controls.ComboBoxItem>("Viewport3xResolutionItem");
            Viewport4xResolutionItem = nameScope?.Find<global::Avalonia.Controls.ComboBoxItem>("Viewport4xResolutionItem");
            CustomSizeLabel = nameScope?.Find<global::Avalonia.Controls.Label>("CustomSizeLabel");
            CustomSizePanel = nameScope?.Find<global::Avalonia.Controls.StackPanel>("CustomSizePanel");
            WidthTextBox = nameScope?.Find<global::Teltazo.AvaloniaUI.WpfParsedNumberBox>("WidthTextBox");
            HeightTextBox = nameScope?.Find<global::Teltazo.AvaloniaUI.WpfParsedNumberBox>("HeightTextBox");
            ExposureSlider = nameScope?.Find<global::Avalonia.Controls.Slider>("ExposureSlider");
            ExposurePercentText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("ExposurePercentText");
            HdriDiffusePercentileLabel = nameScope?.Find<global::Avalonia.Controls.Label>("HdriDiffusePercentileLabel");
            HdriDiffusePercentileTextBox = nameScope?.Find<global::Teltazo.AvaloniaUI.WpfParsedPercentNumberBox>("HdriDiffusePercentileTextBox");
            OpenEachRenderInNewWindowCheckBox = nameScope?.Find<global::Avalonia.Controls.CheckBox>("OpenEachRenderInNewWindowCheckBox");
            CyclesLightingGroupBox = nameScope?.Find<global::Avalonia.Controls.Expander>("CyclesLightingGroupBox");
            DiffuseBouncesComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("DiffuseBouncesComboBox");
            ContactOcclusionCheckBox = nameScope?.Find<global::Avalonia.Controls.CheckBox>("ContactOcclusionCheckBox");
            ContactOcclusionStrengthLabel = nameScope?.Find<global::Avalonia.Controls.Label>("ContactOcclusionStrengthLabel");
            ContactOcclusionStrengthSlider = nameScope?.Find<global::Avalonia.Controls.Slider>("ContactOcclusionStrengthSlider");
            ContactOcclusionStrengthText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("ContactOcclusionStrengthText");
            ContactOcclusionDistanceLabel = nameScope?.Find<global::Avalonia.Controls.Label>("ContactOcclusionDistanceLabel");
            ContactOcclusionDistanceSlider = nameScope?.Find<global::Avalonia.Controls.Slider>("ContactOcclusionDistanceSlider");
            ContactOcclusionDistanceText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("ContactOcclusionDistanceText");
            AmbientOcclusionOnlyCheckBox = nameScope?.Find<global::Avalonia.Controls.CheckBox>("AmbientOcclusionOnlyCheckBox");
            AmbientOcclusionSamplesComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("AmbientOcclusionSamplesComboBox");
            BackgroundModeComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("BackgroundModeComboBox");
            BackgroundImageTextBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("BackgroundImageTextBox");
            BrowseBackgroundButton = nameScope?.Find<global::Avalonia.Controls.Button>("BrowseBackgroundButton");
            BackgroundColorLabel = nameScope?.Find<global::Avalonia.Controls.Label>("BackgroundColorLabel");
            BackgroundColorSwatch = nameScope?.Find<global::Avalonia.Controls.Border>("BackgroundColorSwatch");
            ChooseBackgroundColorButton = nameScope?.Find<global::Avalonia.Controls.Button>("ChooseBackgroundColorButton");
            GradientBottomPanel = nameScope?.Find<global::Avalonia.Controls.Grid>("GradientBottomPanel");
            GradientBottomColorSwatch = nameScope?.Find<global::Avalonia.Controls.Border>("GradientBottomColorSwatch");
            GradientPreviewPanel = nameScope?.Find<global::Avalonia.Controls.Grid>("GradientPreviewPanel");
            GradientPreviewSwatch = nameScope?.Find<global::Avalonia.Controls.Border>("GradientPreviewSwatch");
            HdriBackgroundZoomBox = nameScope?.Find<global::Avalonia.Controls.NumericUpDown>("HdriBackgroundZoomBox");
            GroundPlaneCheckBox = nameScope?.Find<global::Avalonia.Controls.CheckBox>("GroundPlaneCheckBox");
            GroundReflectivitySlider = nameScope?.Find<global::Avalonia.Controls.Slider>("GroundReflectivitySlider");
            GroundReflectivityText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("GroundReflectivityText");
            GroundShadowSamplesComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("GroundShadowSamplesComboBox");
            GroundReflectionSamplesComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("GroundReflectionSamplesComboBox");
            ProjectHdriGroundCheckBox = nameScope?.Find<global::Avalonia.Controls.CheckBox>("ProjectHdriGroundCheckBox");
            RenderLinesAsTubesCheckBox = nameScope?.Find<global::Avalonia.Controls.CheckBox>("RenderLinesAsTubesCheckBox");
            LineTubeRadiusTextBox = nameScope?.Find<global::Teltazo.AvaloniaUI.WpfParsedUnitNumberBox>("LineTubeRadiusTextBox");
            CreaseEdgesCheckBox = nameScope?.Find<global::Avalonia.Controls.CheckBox>("CreaseEdgesCheckBox");
            CreaseEdgeAngleTextBox = nameScope?.Find<global::Teltazo.AvaloniaUI.WpfParsedAngleNumberBox>("CreaseEdgeAngleTextBox");
            HiddenEdgeModeComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("HiddenEdgeModeComboBox");
            HiddenEdgeOpacityTextBox = nameScope?.Find<global::Teltazo.AvaloniaUI.WpfParsedPercentNumberBox>("HiddenEdgeOpacityTextBox");
            LineMaterialTypeComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("LineMaterialTypeComboBox");
            RenderVerticesAsSpheresCheckBox = nameScope?.Find<global::Avalonia.Controls.CheckBox>("RenderVerticesAsSpheresCheckBox");
            VertexSizeSpaceComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("VertexSizeSpaceComboBox");
            VertexSphereRadiusTextBox = nameScope?.Find<global::Teltazo.AvaloniaUI.WpfParsedUnitNumberBox>("VertexSphereRadiusTextBox");
            UseVertexDisplayColorCheckBox = nameScope?.Find<global::Avalonia.Controls.CheckBox>("UseVertexDisplayColorCheckBox");
            VertexColorSwatch = nameScope?.Find<global::Avalonia.Controls.Border>("VertexColorSwatch");
            ChooseVertexColorButton = nameScope?.Find<global::Avalonia.Controls.Button>("ChooseVertexColorButton");
            SaveButton = nameScope?.Find<global::Avalonia.Controls.Button>("SaveButton");
            RenderNowButton = nameScope?.Find<global::Avalonia.Controls.Button>("RenderNowButton");
        }

        private bool TryReadInclusiveDoubleRange(
            IWpfParsedNumberBox box,
            double min,
            double max,
            string label,
            out double value)
        {
            value = box.Value ?? double.NaN;
            if (!double.IsFinite(value) || value < min || value > max)
            {
                DisplayValidationError($"{label} must be between {min} and {max}.");
                ((Control)box).Focus();
                return false;
            }

            return true;
        }
    }
}
