using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksImporter
{
    /// <summary>
    /// Base property manager page whose members do nothing until a derived page overrides them.
    /// </summary>
    public class UserPMPage
    {
        /// <summary>
        /// Static, so every page instance shares one handler.
        /// </summary>
        public static PMPHandler handler;

        public UserPMPage() 
        {
            
        }

        // Create the property manager page.
        public virtual void CreatePropertyManagerPage() { }

        // Add controls to the property manager page.
        protected virtual void AddControls() { }

        // Show the property manager page.
        public virtual void Show()
        {
            
        }

        // Close the property manager page.
        public virtual void Close()
        {
        }


    }
}
