/*
 * Core of the license service. It provides a static instance built from configuration, lazy
 * start-up from the cached license, online activation by key, an email-verified evaluation flow,
 * and the shared ActivateCore path that validates a server reply and installs it. The operations
 * lock serializes every licensing operation. The state lock guards the snapshot and timing fields
 * that Poll and ReadCurrent read. The shutdownSync lock guards the single shutdown task. Any
 * failed activation marks the key as rejected in the store, which blocks it until a later online
 * activation succeeds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.LicenseInterfaceCryptolens;

public sealed partial class LicenseService : IDisposable
{
    private Task? shutdownTask;
    public static LicenseService Instance { get; } =
        new(CryptolensConfiguration.CreateOptions());

    private readonly ICryptolensClient client;
    private readonly IEvaluationClient evaluations;
    private EvaluationChallenge? evaluation;
    private readonly ILicenseStore store;
    private readonly Func<string> machineCode;
    private readonly TimeProvider clock;
    private readonly object operations = new();
    private readonly object state = new();
    private readonly object shutdownSync = new();
    /// <summary>
    /// The session id is created once per instance. It makes each instance's floating seat
    /// distinct.
    /// </summary>
    private readonly string session = Guid.NewGuid().ToString("N");
    private LicenseSnapshot snapshot = LicenseSnapshot.Invalid("No license installed.");
    /// <summary>
    /// The machine code is computed lazily once and then reused for every request from this
    /// instance.
    /// </summary>
    private string? stableMachine;
    private bool initialized;
    private bool disposed;
    /// <summary>
    /// The decoded license that was last accepted or read from the cache. It can still be set while
    /// the snapshot is invalid.
    /// </summary>
    private SKM.V3.LicenseKey? candidate;
    private string? signedPayload;
    private EvaluationRelease? pendingEvaluationRelease;
    private bool manualImport;
    /// <summary>
    /// The clock timestamp taken at Accept. Together with validFor and refreshAfter, it drives
    /// expiry and refresh.
    /// </summary>
    private long acceptedAt;
    private TimeSpan validFor;
    private TimeSpan refreshAfter;
    private ITimer? monitor;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked in Poll.
    /// </summary>
    private int refreshing;

    public LicenseServiceOptions Options { get; }
    public string LastError { get; private set; } = "";
    public string MachineCode
    {
        get
        {
            // The operations lock is reentrant, so this property can be read from methods that
            // already hold it.
            lock (operations)
                return stableMachine ??= machineCode();
        }
    }
    public LicenseSnapshot Current
    {
        get
        {
            EnsureInitialized();
            return ReadCurrent();
        }
    }

    public LicenseService(LicenseServiceOptions options)
        : this(
            options,
            new CryptolensClient(),
            new LicenseStore(options.CacheDirectory),
            MachineIdentity.GetCode,
            TimeProvider.System)
    {
    }

    internal LicenseService(
        LicenseServiceOptions options,
        ICryptolensClient client,
        ILicenseStore store,
        Func<string> machineCode,
        TimeProvider clock,
        IEvaluationClient? evaluations = null)
    {
        // The options are copied with their own Products array, so the caller's collection is not
        // shared with the service.
        Options = options with
        {
            Products = options.Products.ToArray(),
        };
        this.client = client;
        this.store = store;
        this.machineCode = machineCode;
        this.clock = clock;
        this.evaluations = evaluations ?? new EvaluationClient(options.EvaluationServiceUrl, null);
    }

    public bool DoesHaveValidLicense(
        out int productID,
        out int productNumber,
        bool verboseMode = false)
    {
        var snapshot = Current;
        if (!snapshot.IsValid && verboseMode)
        {
            LicenseUserInteraction.ShowLicenseDialog?.Invoke();
            snapshot = Current;
        }
        // Reports -9999 for a trial, the edition number for any other valid license, and -3333
        // when invalid; the product number is 0 when invalid. In verbose mode the dialog is shown
        // once, and the snapshot is read again after it closes.
        productID = snapshot.IsValid
            ? snapshot.IsTrial ? -9999 : (int)snapshot.Edition
            : -3333;
        productNumber = snapshot.IsValid ? snapshot.ProductId : 0;
        return snapshot.IsValid;
    }

    private void EnsureInitialized()
    {
        // Double-checked start-up. The finally block sets the flag even after a failure or an
        // empty cache, so start-up runs only once, and a failure leaves an invalid snapshot
        // through Fail.
        if (Volatile.Read(ref initialized))
            return;
        lock (operations)
        {
            if (initialized || disposed)
                return;
            try
            {
                CheckConfiguration();
                var cached = store.Read();
                if (cached is null)
                    return;
                // The cached pending release is restored first. A later install then carries it
                // into the new cache record even if this cached license turns out to be unusable.
                pendingEvaluationRelease = cached.PendingEvaluationRelease;
                candidate = LicenseVerification.Decode(cached.SignedLicense, Options.RsaPublicKey);
                // This first check has no machine binding. The machine check follows only for
                // licenses that are not floating.
                LicenseVerification.Validate(
                    candidate,
                    Options,
                    UtcNow);
                if (store.IsRejected(candidate.ProductId, candidate.Key))
                    throw new InvalidDataException(
                        "This license requires successful online activation before it can be used again.");
                // A cached floating license is activated online again instead of being trusted
                // offline, because its lease belonged to another instance's session.
                if (LicenseVerification.IsFloating(candidate))
                    ActivateCore(
                        Product(candidate.ProductId),
                        candidate.Key,
                        true,
                        "");
                else
                {
                    LicenseVerification.Validate(
                        candidate,
                        Options,
                        UtcNow,
                        machine: MachineCode,
                        floating: false);
                    Accept(candidate, cached.SignedLicense, cached.ManualImport);
                    // A release queued by an earlier run is retried once the cached license is
                    // accepted.
                    TryReleaseReplacedEvaluation();
                }
            }
            catch (Exception ex)
            {
                Fail(SafeError(ex));
            }
            finally
            {
                Volatile.Write(ref initialized, true);
            }
        }
    }

    public bool ActivateOnline(string key, string friendlyName = "")
    {
        EnsureInitialized();
        lock (operations)
        {
            try
            {
                CheckConfiguration();
                key = key.Trim();
                // After trimming, the key must be between 4 and 256 characters long.
                if (key.Length is < 4 or > 256)
                    throw new InvalidDataException("Enter a valid Cryptolens license key.");

                var current = ReadCurrent();
                if (current.IsValid)
                {
                    // The same key as the loaded license is treated as a refresh: it keeps the
                    // current product and floating mode.
                    if (candidate is not null &&
                        string.Equals(
                            candidate.Key,
                            key,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return ActivateCore(
                            Product(current.ProductId),
                            key,
                            current.IsFloating,
                            friendlyName);
                    }
                    // A valid non-trial license blocks switching. A valid trial falls through to
                    // the product lookup, which may replace it.
                    if (!current.IsTrial || candidate is null)
                        throw new InvalidDataException(
                            "Deactivate the current license before switching keys.");
                }

                // Products are tried in configured order, and only a not-found result moves on to
                // the next one. For example, a key of the third product gets two not-found results
                // and is then activated. Each failed attempt also marks the key rejected for that
                // product.
                foreach (var product in Options.Products)
                {
                    if (LookupAndActivate(
                            product,
                            key,
                            friendlyName,
                            out var keyNotFound,
                            EvaluationToReplace(product.ProductId, key)))
                        return true;
                    if (!keyNotFound)
                        return false;
                }
                LastError = "The license key was not found for Power Surfacing Viz, Studio or Studio RE. " +
                            "Check the key and try again.";
                return false;
            }
            catch (Exception ex)
            {
                LastError = SafeError(ex);
                return false;
            }
        }
    }

    public bool ActivateOnline(
        PowerSurfacingEdition edition,
        string key,
        bool floating = false,
        string friendlyName = "")
    {
        EnsureInitialized();
        lock (operations)
        {
            try
            {
                CheckConfiguration();
                var product = Options.Products.Single(p => p.Edition == edition);
                key = key.Trim();
                if (key.Length is < 4 or > 256)
                    throw new InvalidDataException("Enter a valid Cryptolens license key.");
                var current = ReadCurrent();
                var evaluationToReplace = EvaluationToReplace(product.ProductId, key);
                // Any change of product, key or floating mode is refused while a license is valid,
                // unless the change replaces an evaluation.
                if (current.IsValid && candidate is not null &&
                    (candidate.ProductId != product.ProductId ||
                     !string.Equals(candidate.Key, key, StringComparison.OrdinalIgnoreCase) ||
                     current.IsFloating != floating) &&
                    evaluationToReplace is null)
                {
                    throw new InvalidDataException(
                        "Deactivate the current license before switching products, keys or license modes.");
                }
                // A replacement goes through the lookup first, which confirms the license is not a
                // trial and that its mode matches the requested one.
                if (evaluationToReplace is not null)
                    return LookupAndActivate(
                        product, key, friendlyName, out _, evaluationToReplace, floating);
                return ActivateCore(product, key, floating, friendlyName);
            }
            catch (Exception ex)
            {
                LastError = SafeError(ex);
                return false;
            }
        }
    }

    public bool BeginEvaluation(PowerSurfacingEdition edition, string email)
    {
        EnsureInitialized();
        lock (operations)
        {
            try
            {
                CheckConfiguration();
                var product = Options.Products.Single(p => p.Edition == edition);
                if (ReadCurrent().IsValid)
                    throw new InvalidDataException(
                        "A valid license is already active. Starting an evaluation will not replace it.");
                if (string.IsNullOrWhiteSpace(Options.EvaluationServiceUrl) ||
                    string.IsNullOrWhiteSpace(product.ActivationToken))
                    throw new InvalidDataException(
                        "Verified-email evaluation is not configured. Contact support for an evaluation key.");
                email = email.Trim();
                if (email.Length > 254 || !MailAddress.TryCreate(email, out var address) ||
                    address.Address != email)
                    throw new InvalidDataException("Enter a valid email address.");
                var machine = MachineCode;
                if (string.IsNullOrWhiteSpace(machine) || machine.Length > 128)
                    throw new InvalidDataException(
                        "A stable machine identity is required to start an evaluation.");
                // The old challenge is dropped before the request, so a failed request leaves no
                // stale challenge behind.
                evaluation = null;
                evaluation = evaluations.Begin(email, edition, machine);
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

    public bool CompleteEvaluation(
        PowerSurfacingEdition edition,
        string email,
        string verificationCode)
    {
        EnsureInitialized();
        lock (operations)
        {
            try
            {
                CheckConfiguration();
                if (ReadCurrent().IsValid)
                    throw new InvalidDataException("A valid license is already active.");
                // The challenge must come from BeginEvaluation on this instance. It must match the
                // edition and the email (ignoring case), and it must not have expired.
                var challenge = evaluation ??
                    throw new InvalidDataException("Request an email verification code first.");
                if (challenge.Edition != edition ||
                    !string.Equals(challenge.Email, email.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "The email or edition changed. Request a new verification code.");
                if (UtcNow >= challenge.ExpiresUtc)
                    throw new InvalidDataException("The verification code expired. Request a new code.");
                var code = verificationCode.Trim();
                // The code must be exactly eight ASCII digits.
                if (code.Length != 8 || code.Any(c => c is < '0' or > '9'))
                    throw new InvalidDataException("Enter the 8-digit verification code from your email.");
                var product = Options.Products.Single(p => p.Edition == edition);
                var key = evaluations.Complete(challenge, code, MachineCode);
                // Requiring an evaluation makes ActivateCore refuse anything but a 30-day trial.
                // The challenge is kept on failure, so the same code can be tried again until it
                // expires.
                var activated = ActivateCore(product, key, false, "", true);
                if (activated)
                    evaluation = null;
                return activated;
            }
            catch (Exception ex)
            {
                LastError = SafeError(ex);
                return false;
            }
        }
    }

    private bool LookupAndActivate(
        LicensedProduct product,
        string key,
        string friendlyName,
        out bool keyNotFound,
        EvaluationRelease? replacingEvaluation = null,
        bool? expectedFloating = null)
    {
        keyNotFound = false;
        try
        {
            if (string.IsNullOrWhiteSpace(product.ActivationToken))
            {
                throw new InvalidDataException(
                    $"Configure the restricted client token for {product.DisplayName}.");
            }
            var lookup = client.GetKey(product, key);
            if (!lookup.Success)
            {
                // The flag is set only when the server says the key is unknown, which lets
                // ActivateOnline try the next product.
                keyNotFound = lookup.KeyNotFound;
                throw new InvalidDataException(lookup.Error);
            }

            var decoded = LicenseVerification.Decode(lookup.SignedLicense, Options.RsaPublicKey);
            LicenseVerification.Validate(
                decoded,
                Options,
                UtcNow,
                key,
                product.ProductId);
            // As the message says, the licensing mode is read from this data. Without it,
            // IsFloating could not decide the mode.
            if (decoded.DataObjects is null)
                throw new InvalidDataException(
                    "The signed license is missing its licensing-mode data. Allow DataObjects in the Cryptolens client token's returned fields.");
            var floating = LicenseVerification.IsFloating(decoded);
            // The expected mode is given only by the edition overload, so the user's choice of
            // floating mode must agree with the signed license.
            if (expectedFloating is { } expected && expected != floating)
                throw new InvalidDataException(
                    "The activation mode does not match the signed license. Contact support to check the license configuration.");
            if (replacingEvaluation is not null)
                RequireNonEvaluation(decoded, product);
            return ActivateCore(
                product,
                key,
                floating,
                friendlyName,
                replacingEvaluation: replacingEvaluation);
        }
        catch (Exception ex)
        {
            // Every failure, including a missing token, goes through the rejection path. When an
            // evaluation is being replaced, that path leaves the running evaluation valid.
            return RejectOnlineLicense(
                product, key, ex, replacingEvaluation is not null);
        }
    }

    private bool ActivateCore(
        LicensedProduct product,
        string key,
        bool floating,
        string friendlyName,
        bool requireEvaluation = false,
        EvaluationRelease? replacingEvaluation = null)
    {
        if (string.IsNullOrWhiteSpace(product.ActivationToken))
        {
            LastError = $"Configure the restricted activation token for {product.DisplayName}.";
            return false;
        }

        // The timestamp is taken before the network call, so the lease check and Accept count the
        // round trip as part of the lease.
        var activationStarted = clock.GetTimestamp();
        var request = Request(product.ProductId, key, floating, friendlyName);
        try
        {
            var reply = client.Activate(product, request);
            if (!reply.Success)
                throw new InvalidDataException(reply.Error);
            var decoded = LicenseVerification.Decode(
                reply.SignedLicense,
                Options.RsaPublicKey);
            // Reject a changed product, key, expired or weakly signed response
            // before discarding any previously valid machine license.
            LicenseVerification.Validate(
                decoded,
                Options,
                UtcNow,
                key,
                product.ProductId,
                request.MachineCode,
                floating);
            if (replacingEvaluation is not null)
                RequireNonEvaluation(decoded, product);
            // A verified evaluation must be a trial that is not perpetual, with Period 30 and an
            // expiry after its creation and at most 30 days later. A reply expiring 31 days after
            // creation is refused.
            if (requireEvaluation &&
                (!LicenseVerification.IsTrial(decoded, product) ||
                 LicenseVerification.IsPerpetual(decoded) ||
                 decoded.Period != 30 ||
                 decoded.Expires <= decoded.Created ||
                 decoded.Expires - decoded.Created > TimeSpan.FromDays(30)))
                throw new InvalidDataException(
                    "The server did not return a 30-day evaluation. Contact support to check the trial feature and duration settings.");
            // A floating reply that arrives after a full interval is refused, because its lease
            // would already be over.
            if (floating &&
                clock.GetElapsedTime(activationStarted) >= TimeSpan.FromSeconds(Options.FloatingIntervalSeconds))
                throw new InvalidDataException(
                    "The floating activation response arrived after its lease expired. Try again.");
            InstallLicense(
                decoded,
                reply.SignedLicense,
                false,
                floating ? activationStarted : null,
                replacingEvaluation);
            return true;
        }
        catch (Exception ex)
        {
            return RejectOnlineLicense(product, key, ex, replacingEvaluation is not null);
        }
    }

    private bool RejectOnlineLicense(
        LicensedProduct product,
        string key,
        Exception error,
        bool preserveEvaluation = false)
    {
        // A rejected online MachineLocked key may no longer start. Keep any
        // local, unactivated 30-day evaluation untouched and available.
        try { store.SetRejected(product.ProductId, key, true); }
        catch { }
        // When an evaluation is being replaced, only the message is set and the running evaluation
        // stays valid. Otherwise Fail invalidates the current snapshot.
        if (preserveEvaluation)
            LastError = SafeError(error);
        else
            Fail(SafeError(error));
        return false;
    }
}
