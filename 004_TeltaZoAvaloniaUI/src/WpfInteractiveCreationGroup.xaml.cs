using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Teltazo.PowerSurfacing.SurfaceAdjustments.Design.Generation;
using Teltazo.AvaloniaUI.UI.SubD.Modeling;
using Teltazo.AvaloniaUI.PropertyPages;
using SolidsSharp.Automation.API;
using SolidsSharp.Services.API;
using VPGATopLevelObjects;
using VPGATopLevelObjects.SolidWorksAPIWrapper;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using CommandModes;
using SketchingKernel;
using SubCommands;
using VPGAButton = Avalonia.Controls.Button;
using Keys = Avalonia.Input.Key;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for WpfInteractiveCreation.axaml
    /// </summary>
    public partial class WpfInteractiveCreationGroup : WpfGroup
    {
        /// <summary>
        /// Code-behind only loads the markup; the header, filter buttons and sensitivity box get
        /// their commands and bindings from the XAML, so behaviour changes belong there or in the
        /// data context.
        /// </summary>
        public WpfInteractiveCreationGroup()
        {
            // Builds the controls from the markup; the sensitivity box binds by name at runtime,
            // so the data context must expose SensitivityForSectionCurveSelection.
            InitializeComponent();
        }
    }

}
