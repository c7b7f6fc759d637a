/*
 * Installs, refreshes, imports, exports and releases licenses, and replaces a running evaluation.
 * Each public method takes the operations lock, turns any failure into LastError through
 * SafeError, and returns a bool. InstallLicense first writes the new signed payload to the store
 * together with any queued evaluation release, and only then accepts the license.
 * TryReleaseReplacedEvaluation then deactivates the old trial online. The queued release is
 * dropped from the cache only after the server confirms it, so a later refresh or start retries
 * it. Request builds every activation request; a floating request uses this machine's code joined
 * to the per-instance session.
 */
using System;
using System.IO;
using System.Linq;
using SKM.V3;
using SKM.V3.Methods;

namespace Teltazo.LicenseInterfaceCryptolens;

public sealed partial class LicenseService
{
    /// <summary>
    /// Returns a release record only when an accepted trial is loaded and the requested product and
    /// key name a different license. The machine code comes from Request, so a floating trial
    /// records the machine:session form that was used to activate it. Null means no evaluation is
    /// being replaced.
    /// </summary>
    private EvaluationRelease? EvaluationToReplace(int product, string key)
    {
        if (candidate is null || signedPayload is null ||
            SameLicense(candidate, product, key) ||
            !LicenseVerification.IsTrial(candidate, Product(candidate.ProductId)))
            return null;
        return new(
            signedPayload,
            Request(
                candidate.ProductId,
                candidate.Key,
                LicenseVerification.IsFloating(candidate),
                "").MachineCode);
    }

    /// <summary>
    /// The product id must match exactly, while the key is compared without regard to case.
    /// </summary>
    private static bool SameLicense(
        LicenseKey license,
        int product,
        string key)
        =>
        license.ProductId == product &&
        string.Equals(license.Key, key, StringComparison.OrdinalIgnoreCase);

    private static void RequireNonEvaluation(LicenseKey license, LicensedProduct product)
    {
        if (LicenseVerification.IsTrial(license, product))
            throw new InvalidDataException(
                "Only a non-evaluation license can automatically replace the current evaluation.");
    }

    private void InstallLicense(
        LicenseKey license,
        string payload,
        bool imported,
        long? floatingStarted,
        EvaluationRelease? replacingEvaluation)
    {
        // The previous cache is read only when an evaluation is being replaced. In that case a
        // failed Accept restores it. Otherwise the exception propagates, and the newly written
        // record stays in the store.
        var previousCache = replacingEvaluation is null ? null : store.Read();
        // With no new replacement, a release still pending from earlier is carried into the new
        // cache record, so the record does not lose it.
        var evaluationToRelease =
            replacingEvaluation ?? pendingEvaluationRelease;
        // Persist both the new license and the evaluation's unlock tuple
        // first, without changing the currently-running evaluation.
        store.SetRejected(license.ProductId, license.Key, false);
        store.Write(new(payload, imported, evaluationToRelease));
        try
        {
            Accept(license, payload, imported, floatingStarted);
        }
        catch when (previousCache is not null)
        {
            store.Write(previousCache);
            throw;
        }
        // The release is queued in memory only after Accept succeeds, and the first attempt to
        // release it follows straight away.
        pendingEvaluationRelease = evaluationToRelease;
        TryReleaseReplacedEvaluation();
    }

    private void TryReleaseReplacedEvaluation()
    {
        // The cache is rewritten with signedPayload after a confirmed release, so an accepted
        // license must be loaded first.
        if (pendingEvaluationRelease is null || candidate is null ||
            signedPayload is null)
            return;
        try
        {
            var release = pendingEvaluationRelease;
            var decoded = LicenseVerification.Decode(
                release.SignedLicense,
                Options.RsaPublicKey);
            var product = Product(decoded.ProductId);
            var floating = LicenseVerification.IsFloating(decoded);
            // The queued record must still decode as a trial and differ from the current license,
            // and the current license must not be a trial. Its stored machine code must belong to
            // this machine: for a floating license it must start with "MachineCode:", otherwise it
            // must be equal. The library machine check must also agree. Any mismatch throws, and
            // the catch below leaves the release pending.
            if (!LicenseVerification.IsTrial(decoded, product) ||
                SameLicense(candidate, decoded.ProductId, decoded.Key) ||
                LicenseVerification.IsTrial(candidate, Product(candidate.ProductId)) ||
                !(floating
                    ? release.MachineCode.StartsWith(
                          MachineCode + ":", StringComparison.Ordinal)
                    : release.MachineCode == MachineCode) ||
                !Helpers.IsOnRightMachine(
                    decoded,
                    release.MachineCode,
                    floating,
                    false))
                throw new InvalidDataException("The queued evaluation release is invalid.");
            // Never let a final local retry resurrect the old evaluation.
            store.SetRejected(decoded.ProductId, decoded.Key, true);
            // The stored machine code is used instead of Request because a floating trial was
            // activated under an earlier session id, and the release must name that same seat.
            var request = new ActivationRequest(
                decoded.ProductId,
                decoded.Key,
                release.MachineCode,
                floating,
                Options.FloatingIntervalSeconds,
                "");
            if (string.IsNullOrWhiteSpace(product.ActivationToken) ||
                !client.Deactivate(product, request))
                throw new InvalidDataException("The evaluation release was not confirmed.");
            // Only after confirmation is the cache rewritten without the release and the field
            // cleared. On any failure both stay, so the next refresh (through InstallLicense) or
            // the next start (through EnsureInitialized) tries again.
            store.Write(new(signedPayload, manualImport, null));
            pendingEvaluationRelease = null;
        }
        catch
        {
            // Every failure is swallowed here. The new license stays active, and only the message
            // tells the user.
            LastError = "Your new license is active. The previous evaluation could not yet be " +
                        "released; Power Surfacing will retry automatically on license refresh " +
                        "or the next start. You do not need to deactivate your new license.";
        }
    }

    /// <summary>
    /// Re-activates the currently loaded license with its own product, key and floating mode. Poll
    /// calls it from the thread pool, and it then waits for the operations lock like any caller.
    /// </summary>
    public bool RefreshLicense()
    {
        EnsureInitialized();
        lock (operations)
        {
            try
            {
                CheckConfiguration();
                if (candidate is null)
                    throw new InvalidDataException("Activate or import a license first.");
                return ActivateCore(
                    Product(candidate.ProductId),
                    candidate.Key,
                    LicenseVerification.IsFloating(candidate),
                    "");
            }
            catch (Exception ex)
            {
                LastError = SafeError(ex);
                return false;
            }
        }
    }

    public bool ImportLicenseFile(string path)
    {
        EnsureInitialized();
        lock (operations)
        {
            try
            {
                CheckConfiguration();
                var current = ReadCurrent();
                // A valid non-trial license blocks the import. A valid trial, or no valid license,
                // lets the import go on.
                if (current.IsValid && !current.IsTrial)
                    throw new InvalidDataException(
                        "Deactivate the current license before importing another license.");
                // The size limit is checked before reading. A missing file makes FileInfo.Length
                // throw an IOException, which SafeError reports only as the generic message.
                if (new FileInfo(path).Length > 1024 * 1024)
                    throw new InvalidDataException("The license file is too large.");
                var payload = File.ReadAllText(path);
                var decoded = LicenseVerification.Decode(payload, Options.RsaPublicKey);
                // A file is installed as a machine-locked license, so it must be activated for this
                // machine and not be floating.
                LicenseVerification.Validate(
                    decoded,
                    Options,
                    UtcNow,
                    machine: MachineCode,
                    floating: false);
                var evaluationToReplace = EvaluationToReplace(
                    decoded.ProductId, decoded.Key);
                // Once a license is valid (necessarily a trial here) or a trial is queued for
                // replacement, the imported file must not itself be an evaluation.
                if ((current.IsValid || evaluationToReplace is not null) &&
                    LicenseVerification.IsTrial(
                        decoded, Product(decoded.ProductId)))
                    throw new InvalidDataException(
                        "Only a non-evaluation license can automatically replace the current evaluation.");
                // A manual file cannot skip a successful online rejection.
                if (store.IsRejected(decoded.ProductId, decoded.Key))
                    throw new InvalidDataException(
                        "This license requires successful online activation. An older file cannot restore it.");
                // Passing true marks the license as a manual import, and Poll then never refreshes
                // it online.
                InstallLicense(
                    decoded, payload, true, null, evaluationToReplace);
                return true;
            }
            catch (Exception ex)
            {
                LastError = SafeError(ex);
                return false;
            }
        }
    }

    public bool ExportLicenseFile(string path)
    {
        EnsureInitialized();
        lock (operations)
        {
            try
            {
                var current = ReadCurrent();
                // Floating and invalid licenses are refused. What is exported is the exact signed
                // payload that was accepted.
                if (!current.IsValid || current.IsFloating || signedPayload is null)
                    throw new InvalidDataException(
                        "Only a currently valid, machine-locked license can be exported.");
                // Line endings are first collapsed to LF and then all expanded to CRLF, so mixed
                // input comes out uniform. For example, "a\r\nb\n" becomes "a\nb\n", then
                // "a\r\nb\r\n", and then a trailing CRLF is added.
                File.WriteAllText(
                    path,
                    signedPayload.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n");
                LastError = "";
                return true;
            }
            catch (Exception ex)
            {
                LastError = SafeError(ex);
                return false;
            }
        }
    }

    public bool DeactivateOnline()
    {
        EnsureInitialized();
        lock (operations)
        {
            try
            {
                CheckConfiguration();
                if (candidate is null)
                    throw new InvalidDataException("No license is installed.");
                var license = candidate;
                var product = Product(license.ProductId);
                // The license is disabled locally before the server is contacted: the key is
                // marked rejected, the snapshot is invalidated and the cache is cleared. A failed
                // release therefore still leaves the license unusable. Because candidate is kept,
                // a retry can send the release again.
                store.SetRejected(license.ProductId, license.Key, true);
                Fail("The license has been deactivated on this computer.");
                store.Clear();
                if (string.IsNullOrWhiteSpace(product.ActivationToken) ||
                    !client.Deactivate(product, Request(
                        license.ProductId,
                        license.Key,
                        LicenseVerification.IsFloating(license),
                        "")))
                    throw new InvalidDataException(
                        "The local license is disabled, but Cryptolens could not confirm the release. " +
                        "Retry deactivation; a floating seat will also expire automatically.");
                candidate = null;
                signedPayload = null;
                LastError = "";
                return true;
            }
            catch (Exception ex)
            {
                LastError = SafeError(ex);
                return false;
            }
        }
    }

    /// <summary>Releases a normal floating seat during immediate host-application shutdown.</summary>
    public void ReleaseNetworkLicense()
    {
        lock (operations)
        {
            if (candidate is null)
                return;
            try
            {
                // If the mode cannot be decided, the license is dropped without a server call.
                if (!LicenseVerification.IsFloating(candidate))
                    return;
            }
            catch (InvalidDataException)
            {
                candidate = null;
                return;
            }
            var license = candidate;
            // The session is invalidated before the network call. LastError is then cleared, so
            // only the outcome of the release remains in it.
            Fail("The floating session has ended.");
            LastError = "";
            try
            {
                var product = Product(license.ProductId);
                if (string.IsNullOrWhiteSpace(product.ActivationToken) ||
                    !client.Deactivate(product, Request(
                        license.ProductId, license.Key, true, "")))
                    LastError = "Cryptolens did not confirm the floating-seat release; the seat will expire automatically.";
            }
            catch
            {
                LastError = "The floating seat will expire automatically if its release could not reach Cryptolens.";
            }
            finally
            {
                // The license is forgotten whether or not the server confirmed the release.
                candidate = null;
                signedPayload = null;
            }
        }
    }

    /// <summary>
    /// A floating request uses MachineCode followed by ':' and the session id, which is a new GUID
    /// for each service instance. Each instance therefore holds its own seat, while a
    /// machine-locked request uses MachineCode alone.
    /// </summary>
    private ActivationRequest Request(
        int product,
        string key,
        bool floating,
        string name)
        => new(
            product,
            key,
            floating ? MachineCode + ":" + session : MachineCode,
            floating,
            Options.FloatingIntervalSeconds,
            name);

    /// <summary>
    /// Single throws InvalidOperationException if the id is missing or configured twice. SafeError
    /// reports that only as the generic message.
    /// </summary>
    private LicensedProduct Product(int id)
        => Options.Products.Single(p => p.ProductId == id);
}
