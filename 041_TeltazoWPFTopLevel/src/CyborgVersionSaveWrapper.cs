/*
 * Holds a product name, a version defaulting to 1, and a creation timestamp.
 */
using System;

namespace Teltazo.WPFTopLevel
{
    [Serializable]
    public class CyborgVersionSaveWrapper
    {
        public string productName;
        public int cyborgVersion = 1;
        /// <summary>
        /// Local time taken at construction unless a deserializer overwrites it.
        /// </summary>
        public DateTime timeSaved = DateTime.Now;
    }
}
