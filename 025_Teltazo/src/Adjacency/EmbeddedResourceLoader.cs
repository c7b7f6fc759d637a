/*
 * Runs once, in the static constructor: it reads one manifest resource from the executing
 * assembly, passes its stream to StreamPool.hm, and keeps the result in ResourceData.
 */
namespace Adjacency {
    using System;
    using System.Reflection;
    using System.Text;
    using System.IO;
    
    internal sealed class EmbeddedResourceLoader {
        internal static readonly byte[] ResourceData;
        
        static EmbeddedResourceLoader() {
            if ((ResourceData == null)) {
                string resourceName = "U29saWRzQXBwbGljYXRpb25zJA==";
                // The resource name is held Base64-encoded and is decoded into a UTF-8 string
                // before the lookup.
                byte[] nameBytes = System.Convert.FromBase64String(resourceName);
                resourceName = System.Text.Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);
                System.IO.Stream resourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                ResourceData = StreamPool.hm(97L, resourceStream);
            }
        }
    }
}
