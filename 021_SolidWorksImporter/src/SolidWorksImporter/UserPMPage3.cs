/*
 * COM-visible base for a property manager page. Creating, adding controls, showing and closing are
 * empty virtual hooks, and a static handler field starts as null.
 */
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace SolidWorksImporter {
	[ComVisible(true)]
	public class UserPMPage3
	{
        public static PowerShellPMPHandler handler = null;

        protected virtual void CreatePropertyManagerPage() { }
        protected virtual void AddControls() { }
        public virtual void Show() { }
        public virtual void Close() { }
	}
}
