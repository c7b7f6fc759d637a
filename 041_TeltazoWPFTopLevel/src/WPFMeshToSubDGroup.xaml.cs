using System.Windows.Controls;
using System.Windows.Markup;
using Teltazo.WPFCommon;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WpfMeshToSubDGroup.xaml
    /// </summary>
    public partial class WpfMeshToSubDGroup : WpfGroup
    {        
        /// <summary>
        /// Constructor.
        /// </summary>
        public WpfMeshToSubDGroup()
        {
            // Builds the XAML content, so label1 stays null until this call returns.
            InitializeComponent();        
        }
    }
}
