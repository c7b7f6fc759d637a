/*
 * Shows an empty panel that only takes the dialog font from its designer part and the add-in's
 * background colour.
 */
using System.Windows.Forms;
using Teltazo.SolidsSharp.Core;

using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;

namespace SolidWorksImporter
{
    public partial class UIEmptyParent : SwUserControl
    {
        public UIEmptyParent()
        {
            InitializeComponent();

            this.BackColor = SubdivisionEditor.Addin.backColor;
        }
    }
}
