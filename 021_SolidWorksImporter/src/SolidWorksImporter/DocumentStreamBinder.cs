using System;
using System.Runtime.Serialization;

namespace SolidWorksImporter
{
    /// <summary>
    /// Lets a BinaryFormatter read from a document's stored stream only the types a saved document
    /// holds: the program's own (namespaces Teltazo and SolidWorksImporter) and the framework types
    /// that their fields hold. Any other type throws, so a stream that names one is not read.
    /// </summary>
    internal sealed class DocumentStreamBinder : SerializationBinder
    {
        private static readonly string[] s_frameworkTypes =
        {
            "System.Guid", "System.Uri", "System.UnitySerializationHolder", // a stored Type comes as the holder
            "System.IO.MemoryStream", "System.Drawing.Color", "System.Drawing.Bitmap", "System.Collections.BitArray",
            "System.Collections.Generic.List`1", "System.Collections.Generic.LinkedList`1",
            "System.Collections.Generic.Dictionary`2", "System.Collections.Generic.HashSet`1",
            "System.Collections.Generic.KeyValuePair`2", "System.Collections.Generic.GenericEqualityComparer`1",
            "System.Collections.Generic.ObjectEqualityComparer`1", "System.Collections.Generic.EnumEqualityComparer`1",
            "System.Collections.ObjectModel.ObservableCollection`1", "System.Collections.ObjectModel.ObservableCollection`1+SimpleMonitor",
        };

        /// <summary>
        /// Matching is by full type name without generic arguments or array brackets (each object
        /// in the stream comes here on its own), and an allowed type returns null, so it is bound
        /// as before.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            int bracket = typeName.IndexOf('[');
            string name = bracket < 0 ? typeName : typeName.Substring(0, bracket);
            if (name.StartsWith("Teltazo.", StringComparison.Ordinal) || name.StartsWith("SolidWorksImporter.", StringComparison.Ordinal)
                || Array.IndexOf(s_frameworkTypes, name) >= 0)
                return null;
            throw new SerializationException("Unexpected type in document stream: " + typeName);
        }
    }
}
