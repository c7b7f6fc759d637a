/*
 * Code-behind for a ribbon tab: the class adds no logic and only builds the content declared in
 * its paired XAML.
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
    ///     Interaction logic for WPFTabObjectLevelArtToPart.xaml
    /// </summary>
    public partial class WPFTabObjectLevelArtToPart : Tab
    {
        #region Methods

        #region Construction and Destruction.
        public WPFTabObjectLevelArtToPart()
        {
            // Named XAML elements stay null until this call returns, so any setup added here must
            // come after it.
            InitializeComponent();
        }
        #endregion
        #endregion
    }
}
