/*
 * Code-behind for a second WPF group derived from WpfGroup, built the same way. The partial
 * class's markup half supplies all visuals, and the only code here is the constructor that loads
 * them.
 */
using Teltazo.WPFCommon;
using ActiproSoftware.Windows.Controls.Ribbon;
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Docking;
using SolidsSharp;
using VPGAGraphManager;
using ActiproSoftware.Windows.Shapes;
using SolidsApplications;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Threading;
using WPFCommon;
using ActiproSoftware.Windows.Controls;
using ActiproSoftware.Windows.Input;
using ActiproSoftware.Windows;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WpfQuadWrapGroup.xaml
    /// </summary>
    public partial class WpfQuadWrapGroup : WpfGroup
    {
        #region constructor

        /// <summary>
        /// initialize a new instance of the class
        /// </summary>
        public WpfQuadWrapGroup()
        {
            // The generated InitializeComponent loads the XAML and assigns named element fields.
            // Any setup that reads those fields belongs after this call, since before it they are
            // still null.
            this.InitializeComponent();
        }
        #endregion constructor
    }
}
