/*
 * Runs a two-step, email-verified evaluation exchange with a remote HTTPS service. Begin posts the
 * email, edition and machine to "start" and wraps the returned id, secret and expiry in an
 * EvaluationChallenge. Complete later posts that challenge, with the user's code and machine, to
 * "verify" to get a license key. Both calls go through Post, which checks the configured base URL,
 * sends JSON while blocking with a 45-second limit, caps the reply size and turns service error
 * codes into user-facing messages. Begin must succeed first, because Complete needs the challenge
 * it returns.
 */
namespace Teltazo.LicenseInterfaceCryptolens;

using System.IO;
using System.Net.Http.Json;
using System.Text.Json;

sealed record EvaluationChallenge (
    string Id,
    string Secret,
    PowerSurfacingEdition Edition,
    string Email,
    DateTime ExpiresUtc)
{
    /// <summary>
    /// A fixed status string replaces the record's generated text, so printing or logging a
    /// challenge never shows its id, secret or email.
    /// </summary>
    public override string ToString () => "Pending email verification";
}

sealed class EvaluationClient : IEvaluationClient
{
    /// <summary>
    /// The URL is kept as given and checked on every Post, so a bad value only fails when a request
    /// is made.
    /// </summary>
    private string serviceUrl;

    static EvaluationClient ()
    {
        // With redirects off, a 3xx reply is treated as the response itself instead of being
        // followed to another location.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        Shared = new HttpClient (handler) { Timeout = TimeSpan.FromSeconds (45) };
    }

    private static readonly HttpClient Shared;

    private readonly HttpClient http;

    public EvaluationClient (string serviceUrl, HttpClient transport = null)
    {
        this.serviceUrl = serviceUrl;
        // A transport supplied by the caller replaces the shared static client, and null falls
        // back to that shared client.
        http = transport ?? Shared;
    }

    private JsonElement Post (string path, object value)
    {
        if (!Uri.TryCreate (serviceUrl, UriKind.Absolute, out var baseUri) ||
            baseUri.Scheme != "https" ||
            baseUri.UserInfo.Length != 0 ||
            baseUri.Query.Length != 0 ||
            baseUri.Fragment.Length != 0 ||
            !baseUri.AbsolutePath.EndsWith ('/'))
        {
            throw new InvalidDataException (
                "The verified-email evaluation service is not configured. " +
                "Contact support.");
        }

        // One token limits the send and the body reading together to 45 seconds, apart from the
        // client's own Timeout.
        using var cancellation = new CancellationTokenSource (
            TimeSpan.FromSeconds (45));
        using var request = new HttpRequestMessage (
            HttpMethod.Post,
            new Uri (baseUri, path))
        {
            Content = JsonContent.Create (value)
        };
        // ResponseHeadersRead returns once the headers arrive, so the body streams through the
        // size check below instead of being buffered whole first.
        using var response = http.SendAsync (
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellation.Token).GetAwaiter ().GetResult ();
        using var content = response.Content
            .ReadAsStreamAsync (cancellation.Token)
            .GetAwaiter ().GetResult ();
        using var buffer = new MemoryStream ();
        var chunk = new byte [4096];
        int read;

        while ((read = content.ReadAsync (
            chunk,
            cancellation.Token).AsTask ().GetAwaiter ().GetResult ()) is not 0)
        {
            // The check runs before writing, so 14000 buffered bytes plus a 4096-byte chunk
            // (18096) fails even though the first 14000 fit.
            if (buffer.Length + read > 16384)
            {
                throw new InvalidDataException ("Invalid evaluation service response.");
            }

            buffer.Write (chunk, 0, read);
        }

        // The body is parsed before the status is checked, so an error reply that is not JSON
        // throws from the parser instead of getting a mapped message.
        using var document = JsonDocument.Parse (buffer.ToArray ());
        var result = document.RootElement;

        if (!response.IsSuccessStatusCode)
        {
            // A missing or null "error" becomes "", which falls to the generic unavailable
            // message.
            var error = result.TryGetProperty ("error", out var property)
                ? property.GetString () ?? ""
                : "";
            throw new InvalidDataException (error switch
            {
                "verification_invalid" =>
                    "The verification code is incorrect, expired, or has too many attempts. Request a new code if needed.",
                "trial_already_used" =>
                    "This email address or computer has already used a Power Surfacing evaluation. Contact support for help.",
                "trial_edition_mismatch" =>
                    "This evaluation was started for another edition. Choose that edition or contact support; switching editions does not restart the trial.",
                "trial_expired" =>
                    "Your original 30-day evaluation has ended. Activate a purchased license or contact support.",
                "rate_limited" =>
                    "Too many requests. Please wait before trying again.",
                "trial_review_required" =>
                    "Evaluation setup needs support review. Another license will not be created automatically.",
                "invalid_email" =>
                    "Enter a valid email address.",
                "trial_setup_pending" =>
                    "Verified-email evaluations are not available yet. Contact support for an evaluation key.",
                _ =>
                    "The evaluation service is unavailable. Please try again later or contact support.",
            });
        }

        // Clone detaches the element from the document disposed when Post returns, so callers can
        // still read it.
        return result.Clone ();
    }

    public EvaluationChallenge Begin (
        string email,
        PowerSurfacingEdition edition,
        string machine)
    {
        var value = Post (
            "start",
            new { email, edition = (int)edition, machine });
        var id = value.GetProperty ("id").GetString () ?? "";
        var secret = value.GetProperty ("secret").GetString () ?? "";
        // A null id or secret becomes "" and fails the length test; both must be exactly 64 hex
        // characters.
        if (id.Length != 64 ||
            secret.Length != 64 ||
            !id.All (Uri.IsHexDigit) ||
            !secret.All (Uri.IsHexDigit))
        {
            throw new InvalidDataException ("Invalid evaluation service response.");
        }

        return new EvaluationChallenge (
            id,
            secret,
            edition,
            email,
            value.GetProperty ("expiresUtc").GetDateTime ().ToUniversalTime ());
    }

    public string Complete (
        EvaluationChallenge challenge,
        string code,
        string machine)
    {
        var value = Post ("verify", new
        {
            id = challenge.Id,
            secret = challenge.Secret,
            code,
            machine
        });
        // A key is only accepted if the service reports the same edition the challenge was started
        // for.
        if (value.GetProperty ("edition").GetInt32 () != (int)challenge.Edition)
        {
            throw new InvalidDataException (
                "The evaluation service returned a different edition.");
        }

        var key = value.GetProperty ("key").GetString () ?? "";
        // Accepted key lengths run from 4 to 256 inclusive, and a null key becomes "" and is
        // rejected.
        if (key.Length is < 4 or > 256)
        {
            throw new InvalidDataException ("Invalid evaluation service response.");
        }

        return key;
    }
}
