/*
 * Code-behind for a ribbon tab whose layout lives entirely in its paired XAML, with no logic of
 * its own.
 */
using System.Windows;
using System.Windows.Controls;

using ActiproSoftware.Shared;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using ActiproSoftware.ProductImages.WindowsUI;
using ActiproSoftware.ProductImages.WindowsUI.Ribbon;
using System.Windows.Controls.Primitives;


using VPGAGraphManager;
using WPFCommon;
using Solids;
using MVPBase;
using Utility;
using Bridge;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    ///     Interaction logic for WPFTabSubDCreation.xaml
    /// </summary>
    public partial class WPFTabSubDCreation : Tab
    {
        #region Methods

        #region Construction and Destruction.
        public WPFTabSubDCreation()
        {
            // Builds the XAML-declared children and binds named fields; code that touches those
            // fields must run after this call.
            InitializeComponent();
        }
        #endregion
        #endregion
    }
}
