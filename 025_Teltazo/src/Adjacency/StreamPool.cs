/*
 * Sets up static state once, in the static constructor: an object for locking, two empty
 * MemoryStreams and integer limits set to Int32.MaxValue and Int32.MinValue.
 */
namespace Adjacency {
    using System;
    using System.IO;
    
    internal sealed class StreamPool {
        private static readonly System.Object syncRoot;
        
        private static readonly int upperLimit;
        private static readonly int lowerLimit;
        private static readonly System.IO.MemoryStream inputBuffer;
        private static readonly System.IO.MemoryStream outputBuffer;
        private static readonly byte currentByte;
        
        static StreamPool() {
            // The null assignments are overwritten a few lines later, so each buffer ends up as a
            // new zero-capacity stream.
            inputBuffer = null;
            outputBuffer = null;
            upperLimit = System.Int32.MaxValue;
            lowerLimit = System.Int32.MinValue;
            inputBuffer = new System.IO.MemoryStream(0);
            outputBuffer = new System.IO.MemoryStream(0);
            syncRoot = new System.Object();
        }
    }
}
