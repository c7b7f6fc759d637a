/*
 * A WPF group control whose constructor loads its markup; all other behavior comes from WpfGroup.
 */
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

using VPGAWindows.Windows.Objects.Subobjects;

using WPFCommon;

using VPGATopLevelObjects;

using Teltazo.WPFCommon;

namespace Teltazo.ThirdPartySample
{
    /// <summary>
    /// Interaction logic for WpfMeshOffsetGroup.xaml
    /// </summary>
    public partial class WpfMeshOffsetGroup : WpfGroup
    {
        public WpfMeshOffsetGroup() : base()
        {
            // Loads the paired XAML markup. It runs after the WpfGroup constructor, so base setup
            // is already done.
            InitializeComponent();
        }
    }
}
