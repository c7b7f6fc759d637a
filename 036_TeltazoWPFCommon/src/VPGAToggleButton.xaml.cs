using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;

namespace Teltazo.WPFCommon
{
    /// <summary>
    /// Interaction logic for VPGAToggleButton.xaml
    /// </summary>
    public partial class VPGAToggleButton : System.Windows.Controls.Primitives.ToggleButton
    {
    }
}
