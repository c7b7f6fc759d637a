/*
 * Keeps one shared 12-point generic sans-serif Font in a static field.
 */
using System.Drawing;

namespace SolidWorksImporter
{
    public class FontSingleton
    {
        /// <summary>
        /// Built once on first use of the class; all callers share this instance.
        /// </summary>
        public static Font m_dialogFont = new Font(FontFamily.GenericSansSerif, 12);
    }
}
