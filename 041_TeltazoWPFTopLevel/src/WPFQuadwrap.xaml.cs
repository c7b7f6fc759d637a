/*
 * Code-behind for a WPF group, declared as a partial class whose markup half comes from its XAML
 * file and derived from WpfGroup. Its only logic is the constructor, which builds the visual
 * content declared in that markup.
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
    /// Interaction logic for WpfQuadWrapFixupGroup.xaml
    /// </summary>
    public partial class WpfQuadWrapFixupGroup : WpfGroup
    {
        #region constructor

        /// <summary>
        /// initialize a new instance of the class
        /// </summary>
        public WpfQuadWrapFixupGroup()
        {
            // InitializeComponent is generated from the XAML and loads the markup into this
            // instance. Code added later in the constructor that touches named elements must run
            // after it, or those fields are still null.
            this.InitializeComponent();
        }
        #endregion constructor
    }
}
