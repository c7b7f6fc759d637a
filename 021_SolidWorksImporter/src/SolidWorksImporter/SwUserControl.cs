/*
 * Declares an empty UserControl subclass with only a default constructor.
 */
using System.Windows.Forms;

namespace SolidWorksImporter
{
    public class SwUserControl : UserControl
    {
        public SwUserControl()
        {
        }
    }
}
