using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksTools;
using System.Windows.Controls;

namespace SolidWorksImporter
{
    /// <summary>
    /// Creates a PropertyManager page using managed code.
    /// </summary>
    public class UserPMPage2
    {
        /// <summary>
        /// Static, so one handler is shared by every page instance, and assigning it from one page
        /// replaces it for all.
        /// </summary>
        public static SubdCreationPMPHandler handler;
        /// <summary>
        /// Constructor
        /// </summary>
        public UserPMPage2()
        {
        }

        /// <summary>
        /// Creates the PropertyManager page using managed API code.
        /// </summary>
        protected virtual void CreatePropertyManagerPage()
        {



        }

        protected virtual void AddControls()
        {


        }

        /// <summary>
        /// Empty here, so a page that doesn't override Show or Close does nothing.
        /// </summary>
        public virtual void Show()
        {

        }

        public virtual void Close()
        {

        }
    }
}
