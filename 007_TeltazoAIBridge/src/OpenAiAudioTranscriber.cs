/*
 * Sends one WAV clip to the service's audio transcription endpoint and returns the transcript
 * text. TranscribeAsync validates the input and checks the settings. It then builds a multipart
 * body with the audio as "file" and the model name as "model", and posts it through CreateRequest,
 * which adds bearer auth and a JSON Accept header. EnsureSuccess and TryGetErrorMessage turn
 * failed responses into InvalidOperationException, and the command interpreter calls them too.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.AIBridge
{
    /// <summary>
    /// Transcribes a bounded WAV request with OpenAI. The service accepts multipart file data and
    /// returns JSON whose text property holds the transcript.
    /// </summary>
    public sealed class OpenAiAudioTranscriber : IAudioTranscriber
    {
        /// <summary>
        /// Rebuilt on every read from the current settings. Trimming the trailing slash keeps
        /// exactly one separator, so a base ending in "/v1/" and one ending in "/v1" both give
        /// ".../v1/audio/transcriptions".
        /// </summary>
        private Uri TranscriptionsUri => new(_settings.BaseAddress.TrimEnd('/') + "/audio/transcriptions");

        private readonly OpenAiSettings _settings;
        private readonly HttpClient _httpClient;

        public OpenAiAudioTranscriber(OpenAiSettings settings, HttpClient? httpClient = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // A caller-supplied client is used as is and keeps its own timeout; only the client
            // created here gets 90 seconds.
            _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        }

        public async Task<string?> TranscribeAsync(byte[] wavBytes, string fileName, CancellationToken cancellationToken = default)
        {
            if (wavBytes is null || wavBytes.Length == 0)
            {
                throw new ArgumentException("Audio bytes are required.", nameof(wavBytes));
            }

            // Argument errors are reported before configuration errors, so empty audio throws
            // ArgumentException even when no key is set.
            _settings.EnsureConfigured();
            using var body = new MultipartFormDataContent();
            var file = new ByteArrayContent(wavBytes);
            file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            // A blank or whitespace file name becomes "command.wav", so the multipart part always
            // carries a file name.
            body.Add(file, "file", string.IsNullOrWhiteSpace(fileName) ? "command.wav" : fileName);
            body.Add(new StringContent(_settings.TranscriptionModel, Encoding.UTF8), "model");

            using var request = CreateRequest(HttpMethod.Post, TranscriptionsUri);
            request.Content = body;
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The body is read before the status check so that a failed response's error text can
            // go into the exception.
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
            EnsureSuccess(response, responseText, "transcribe audio");

            try
            {
                using var document = JsonDocument.Parse(responseText);
                // Returns the text property even when it is JSON null, hence the nullable result;
                // a missing property or an unparsable body falls through to the throw below.
                if (document.RootElement.TryGetProperty("text", out var textElement))
                {
                    return textElement.GetString();
                }
            }
            catch (JsonException)
            {
                // A malformed or unexpected response is treated as an unsuccessful transcription
                // rather than leaking provider metadata into the public API.
            }

            throw new InvalidOperationException("OpenAI transcription response did not contain text.");
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, Uri uri)
        {
            return new HttpRequestMessage(method, uri)
            {
                Headers =
                {
                    Authorization = new AuthenticationHeaderValue("Bearer", _settings.ApiKey),
                    Accept = { new MediaTypeWithQualityHeaderValue("application/json") },
                },
            };
        }

        /// <summary>
        /// Returns for 2xx statuses; otherwise throws with the operation, the numeric status and
        /// the reason, plus the service's error message when one is found. For example, a 401 whose
        /// body has error.message "Bad key" gives "OpenAI could not transcribe audio (401
        /// Unauthorized). Bad key".
        /// </summary>
        internal static void EnsureSuccess(HttpResponseMessage response, string responseText, string operation)
        {
            if (response.IsSuccessStatusCode) return;

            var message = TryGetErrorMessage(responseText);
            throw new InvalidOperationException(
                $"OpenAI could not {operation} ({(int)response.StatusCode} {response.ReasonPhrase}).{(string.IsNullOrWhiteSpace(message) ? string.Empty : " " + message)}");
        }

        /// <summary>
        /// Looks for error.message in a JSON error body and returns null when the body is not valid
        /// JSON or either property is missing, so EnsureSuccess then leaves out the extra text.
        /// </summary>
        internal static string? TryGetErrorMessage(string responseText)
        {
            try
            {
                using var document = JsonDocument.Parse(responseText);
                if (document.RootElement.TryGetProperty("error", out var error) &&
                    error.TryGetProperty("message", out var message))
                {
                    return message.GetString();
                }
            }
            catch (JsonException)
            {
            }

            return null;
        }
    }
}
