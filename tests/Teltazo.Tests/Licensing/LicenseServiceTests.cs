/*
 * Builds a LicenseService for each test over a private temporary cache directory and a fixed
 * machine code. Evaluation goes to a closed loopback port, an unresolvable host or an in-process
 * HTTP handler. The tests check that activation, cached or imported licences and evaluations all
 * fail with the expected LastError text and leave Current invalid. xUnit creates one instance per
 * test, so each test gets its own directory, which Dispose deletes recursively.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Teltazo.LicenseInterfaceCryptolens;
using Xunit;

namespace Teltazo.Tests.Licensing;

/// <summary>
/// Drives 009's LicenseService over the Cryptolens stand-in (a licence server that refuses) and an
/// evaluation service that is either unreachable or refuses. Nothing leaves this machine.
/// </summary>
public sealed class LicenseServiceTests : IDisposable
{
    const string TestKey = "AAAAA-BBBBB-CCCCC-DDDDD";
    readonly string directory = Directory.CreateTempSubdirectory("teltazo-licensing-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// The default evaluation URL uses the reserved .invalid name, which never resolves. A
    /// transport, when given, is wrapped in an EvaluationClient and passed to the service;
    /// otherwise null is passed.
    /// </summary>
    LicenseService Service(string evaluationUrl = "https://licensing.invalid/api/trials/", HttpMessageHandler transport = null)
    {
        var options = CryptolensConfiguration.CreateOptions() with
        {
            CacheDirectory = directory,
            EvaluationServiceUrl = evaluationUrl
        };
        // The store and the cache share one directory, so a rejection mark the service writes is
        // visible to a fresh LicenseStore afterwards.
        return new LicenseService(options, new CryptolensClient(), new LicenseStore(directory), () => "TESTMACHINE",
            TimeProvider.System, transport is null ? null : new EvaluationClient(evaluationUrl, new HttpClient(transport)));
    }

    [Fact]
    public void ActivationIsRefusedAndNoLicenseIsValid()
    {
        using var service = Service();
        Assert.Equal("No license installed.", service.Current.Message);

        // The key-only overload fails while reading the licence and the edition overload fails
        // while activating it, and each leaves its own LastError.
        Assert.False(service.ActivateOnline(TestKey));
        Assert.Equal("Cryptolens could not read the license. Check the connection, key and GetKey token permission.", service.LastError);
        Assert.False(service.ActivateOnline(PowerSurfacingEdition.Studio, TestKey));
        Assert.StartsWith("Cryptolens could not activate the license.", service.LastError);

        Assert.False(service.DoesHaveValidLicense(out var productId, out var productNumber));
        Assert.Equal((-3333, 0), (productId, productNumber));
        Assert.Equal(-3333, ApplicationLicensePolicy.GetEditionCode(service.Current));
        // A refused key is marked, so no cached or imported copy can bring it back offline.
        Assert.True(new LicenseStore(directory).IsRejected(CryptolensConfiguration.StudioProductId, TestKey));
    }

    [Fact]
    public void CachedOrImportedLicenseWithoutVerifiedSignatureIsRefused()
    {
        // The signature here cannot verify. The same text also goes into license.json as a manual
        // import, so both the cached path and the import path are exercised.
        var file = Path.Combine(directory, "PowerSurfacing.skm");
        File.WriteAllText(file, "{\"licenseKey\":\"e30=\",\"signature\":\"AA==\"}");
        File.WriteAllText(Path.Combine(directory, "license.json"),
            "{\"SignedLicense\":" + System.Text.Json.JsonSerializer.Serialize(File.ReadAllText(file)) + ",\"ManualImport\":true}");

        using var service = Service();
        // The cached copy is checked at construction, so Current is already the invalid snapshot,
        // compared by value.
        Assert.Equal(LicenseSnapshot.Invalid("The license signature could not be verified."), service.Current);
        Assert.False(service.ImportLicenseFile(file));
        Assert.Equal("The license signature could not be verified.", service.LastError);
        Assert.False(service.Current.IsValid);
    }

    [Fact]
    public void EvaluationFailsWithoutNetworkAndWhenRefused()
    {
        // The service's own EvaluationClient, pointed by the setting at a closed port on this machine.
        using (var offline = Service($"https://127.0.0.1:{ClosedPort()}/api/trials/"))
        {
            Assert.False(offline.BeginEvaluation(PowerSurfacingEdition.Viz, "user@example.com"));
            Assert.Equal("Licensing could not complete the operation. Check the connection, configuration and license-file access.", offline.LastError);
            // Completion fails on its own message here, because no verification code was ever
            // requested.
            Assert.False(offline.CompleteEvaluation(PowerSurfacingEdition.Viz, "user@example.com", "12345678"));
            Assert.Equal("Request an email verification code first.", offline.LastError);
            Assert.False(offline.Current.IsValid);
        }

        var refusing = new RefusingHandler();
        using var refused = Service("https://licensing.invalid/api/trials/", refusing);
        Assert.False(refused.BeginEvaluation(PowerSurfacingEdition.Studio, "user@example.com"));
        Assert.Equal("Verified-email evaluations are not available yet. Contact support for an evaluation key.", refused.LastError);
        // The handler saw the start endpoint appended to the configured base URL.
        Assert.Equal("https://licensing.invalid/api/trials/start", refusing.Requested);
        Assert.False(refused.Current.IsValid);
    }

    /// <summary>
    /// Port 0 lets the OS pick a free loopback port, and stopping the listener leaves nothing
    /// accepting connections on it.
    /// </summary>
    static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>An evaluation service that answers every request with its "not set up" error.</summary>
    sealed class RefusingHandler : HttpMessageHandler
    {
        /// <summary>
        /// The URI of the last request sent through this handler.
        /// </summary>
        internal string Requested;

        /// <summary>
        /// Records the requested URI and answers every request with 503 and a JSON error body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requested = request.RequestUri.ToString();
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
            {
                Content = new StringContent("{\"error\":\"trial_setup_pending\"}", Encoding.UTF8, "application/json")
            });
        }
    }
}
