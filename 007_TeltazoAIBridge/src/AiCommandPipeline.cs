/*
 * Runs one user request, typed or recorded, through to a dispatched command. Audio is transcribed
 * and then follows the text path. Text first goes to the dispatcher's pending confirmation. Only
 * when nothing is pending is the text sent to the interpreter, together with the catalog, a
 * document snapshot and the current edit state, and the returned intent is dispatched.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.AIBridge;

/// <summary>
/// Validated text → AI intent → allowlisted command pipeline.
/// </summary>
public sealed class AiCommandPipeline
{
    private readonly AiCommandTools _tools;
    private readonly IAudioTranscriber _transcriber;
    private readonly ICommandInterpreter _interpreter;
    private readonly AiCommandIntentDispatcher _dispatcher;

    public AiCommandPipeline(
        AiCommandTools tools,
        IAudioTranscriber transcriber,
        ICommandInterpreter interpreter,
        AiCommandIntentValidator validator = null)
    {
        _tools = tools ?? throw new System.ArgumentNullException(nameof(tools));
        _transcriber = transcriber ?? throw new System.ArgumentNullException(nameof(transcriber));
        _interpreter = interpreter ?? throw new System.ArgumentNullException(nameof(interpreter));
        // The dispatcher is built here over the same tools, so a pending confirmation lasts as
        // long as this pipeline.
        _dispatcher = new AiCommandIntentDispatcher(_tools, validator);
    }

    public bool HasPendingConfirmation => _dispatcher.HasPendingConfirmation;

    public async Task<AiCommandPipelineResult> ProcessTextAsync(
        string text,
        CancellationToken cancellationToken = default)
    {
        text = text?.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return new AiCommandPipelineResult { Success = false, Message = "Type or record a command first." };

        // While a destructive action waits, every text is answered here and the interpreter is not
        // called.
        if (_dispatcher.TryHandlePendingConfirmation(text, out var confirmationResult))
            return confirmationResult;

        // Context is captured just before interpretation, so the interpreter sees the current
        // document and edit state.
        var request = new AiCommandInterpretationRequest
        {
            Text = text,
            Catalog = _tools.Catalog,
            Document = _tools.GetDocumentSnapshot(20),
            Editing = _tools.GetEditingCommand()
        };

        var intent = await _interpreter.InterpretAsync(request, cancellationToken);
        return _dispatcher.Dispatch(intent);
    }

    public async Task<AiCommandPipelineResult> ProcessAudioAsync(
        byte[] wavBytes,
        string fileName = "command.wav",
        CancellationToken cancellationToken = default)
    {
        if (wavBytes == null || wavBytes.Length == 0)
            return new AiCommandPipelineResult { Success = false, Message = "No microphone audio was captured." };

        var transcriptText = await _transcriber.TranscribeAsync(
            wavBytes,
            fileName,
            cancellationToken);

        var transcript = transcriptText?.Trim();
        if (string.IsNullOrWhiteSpace(transcript))
            return new AiCommandPipelineResult { Success = false, Message = "OpenAI did not return a transcription." };

        var result = await ProcessTextAsync(transcript, cancellationToken);
        // The transcript is attached only after processing, so the early failures returned above
        // carry none.
        result.Transcript = transcript;
        return result;
    }
}
