using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.AIBridge
{
    /// <summary>
    /// Turns a recorded WAV chunk into a transcript.
    /// </summary>
    public interface IAudioTranscriber
    {
        /// <summary>
        /// Transcribe a WAV chunk.
        /// </summary>
        Task<string> TranscribeAsync(byte[] wavBytes, string fileName, CancellationToken cancellationToken = default);
    }
}
