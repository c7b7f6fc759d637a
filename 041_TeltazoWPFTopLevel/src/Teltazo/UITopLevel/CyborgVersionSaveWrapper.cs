/*
 * Serializable record pairing a product name with a version number, default 1, and its creation
 * time.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Teltazo.AvaloniaUI
{
    [System.Serializable]
    public class CyborgVersionSaveWrapper
    {
        public string productName;
        public int cyborgVersion = 1;
        /// <summary>
        /// Local clock time, set when the instance is constructed.
        /// </summary>
        public DateTime timeSaved = DateTime.Now;
        public CyborgVersionSaveWrapper() { }
    }
}
