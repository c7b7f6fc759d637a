// Stand-in for the OpenAI service that 007's OpenAiCommandInterpreter and OpenAiAudioTranscriber call. It is
// a small HTTP server on this machine (http://127.0.0.1:<port>/v1/, port 8089 unless given as the one
// argument) answering the two requests they make: POST /v1/responses (a Responses request with a
// structured-output schema) and POST /v1/audio/transcriptions (a multipart upload of a WAV file). Requests
// without a bearer key are refused with 401, as the service refuses them. It understands no language: the
// command reply is the schema's "unsupported" intent, whose message says that this is a stand-in and
// quotes the request it read, so no tool is called; the transcription reply describes the audio it
// received (its length in seconds) instead of words.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OpenAiService;

internal static class Program
{
    private static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"OpenAI stand-in listening on http://127.0.0.1:{port}/v1/");
        while (listener.IsListening)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                Answer(context);
            }
            catch (Exception exception)
            {
                Reply(context.Response, 400, Error(exception.Message));
            }
        }
        return 0;
    }

    private static void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = request.Url!.AbsolutePath.TrimEnd('/');
        string? authorization = request.Headers["Authorization"];
        if (request.HttpMethod != "POST" || (!path.EndsWith("/v1/responses") && !path.EndsWith("/v1/audio/transcriptions")))
        {
            Reply(context.Response, 404, Error("The OpenAI stand-in answers POST /v1/responses and /v1/audio/transcriptions only."));
            return;
        }
        if (authorization is null || !authorization.StartsWith("Bearer ") || authorization.Length <= "Bearer ".Length)
        {
            Reply(context.Response, 401, Error("No API key was given (Authorization: Bearer <key>)."));
            return;
        }
        using var body = new MemoryStream();
        request.InputStream.CopyTo(body);
        JsonObject reply = path.EndsWith("/v1/responses")
            ? Interpret(JsonNode.Parse(body.ToArray())!.AsObject())
            : Transcribe(body.ToArray(), request.ContentType ?? "");
        Reply(context.Response, 200, reply);
    }

    /// <summary>
    /// A Responses reply whose output text is the "unsupported" intent of the request's schema, quoting the
    /// user message.
    /// </summary>
    private static JsonObject Interpret(JsonObject request)
    {
        string userText = "";
        if (request["input"] is JsonArray input)
            foreach (JsonNode? message in input)
                if (message?["role"]?.GetValue<string>() == "user")
                    userText = message["content"]?.GetValue<string>() ?? "";
        string model = request["model"]?.GetValue<string>() ?? "";
        var intent = new JsonObject
        {
            ["action"] = "unsupported",
            ["commandId"] = null,
            ["parameters"] = null,
            ["targetName"] = null,
            ["newName"] = null,
            ["message"] = $"This is the OpenAI stand-in on this machine (model \"{model}\" asked): it read \"{userText}\" but interprets no language, so no command was run."
        };
        string text = intent.ToJsonString();
        return new JsonObject
        {
            ["id"] = "resp_" + Guid.NewGuid().ToString("N"),
            ["object"] = "response",
            ["model"] = model,
            ["output"] = new JsonArray(new JsonObject
            {
                ["type"] = "message",
                ["role"] = "assistant",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = text })
            }),
            ["output_text"] = text
        };
    }

    /// <summary>
    /// Reads the uploaded WAV from the multipart body and describes it: its duration from the header's byte
    /// rate and data size.
    /// </summary>
    private static JsonObject Transcribe(byte[] body, string contentType)
    {
        int boundaryAt = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (boundaryAt < 0)
            throw new InvalidDataException("The transcription request is not multipart form data.");
        byte[] wav = FilePart(body, contentType[(boundaryAt + "boundary=".Length)..].Trim('"'));
        if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            throw new InvalidDataException("The uploaded file is not a WAV file.");
        int byteRate = BitConverter.ToInt32(wav, 28);
        double seconds = byteRate > 0 ? (wav.Length - 44) / (double)byteRate : 0;
        return new JsonObject
        {
            ["text"] = $"(OpenAI stand-in: {seconds:0.0} s of audio received, not transcribed)"
        };
    }

    /// <summary>The content of the form part named "file".</summary>
    private static byte[] FilePart(byte[] body, string boundary)
    {
        byte[] separator = Encoding.ASCII.GetBytes("--" + boundary);
        byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
        int start = IndexOf(body, separator, 0);
        while (start >= 0)
        {
            int headersAt = start + separator.Length;
            int contentAt = IndexOf(body, headerEnd, headersAt);
            int next = IndexOf(body, separator, headersAt);
            if (contentAt < 0 || next < 0)
                break;
            string headers = Encoding.UTF8.GetString(body, headersAt, contentAt - headersAt);
            contentAt += headerEnd.Length;
            if (headers.Contains("name=file", StringComparison.Ordinal) || headers.Contains("name=\"file\"", StringComparison.Ordinal))
                return body[contentAt..(next - 2)];
            start = next;
        }
        throw new InvalidDataException("The transcription request holds no file part.");
    }

    private static int IndexOf(byte[] data, byte[] pattern, int from)
    {
        int index = data.AsSpan(from).IndexOf(pattern);
        return index < 0 ? -1 : from + index;
    }

    private static JsonObject Error(string message) =>
        new() { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error" } };

    private static void Reply(HttpListenerResponse response, int status, JsonObject body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }
}
