/*
 * Holds the state changes shared by every operation. Accept works out how long a verified license
 * may be trusted and publishes a valid snapshot under the state lock. ReadCurrent downgrades that
 * snapshot once either the wall-clock deadline or the monotonic time budget has passed. Fail
 * replaces the snapshot with an invalid one. Both ReadCurrent and Fail notify
 * LicenseUserInteraction only when a valid snapshot becomes invalid, and they do so outside the
 * lock. SafeError passes on only InvalidDataException messages.
 */
using System;
using System.IO;
using System.Linq;
using SKM.V3;

namespace Teltazo.LicenseInterfaceCryptolens;

public sealed partial class LicenseService
{
    private DateTime UtcNow => clock.GetUtcNow().UtcDateTime;

    private void CheckConfiguration()
    {
        if (disposed)
            throw new InvalidOperationException("The licensing service has stopped.");
        var error = Options.Validate();
        if (error is not null)
            throw new InvalidDataException(error);
    }

    private void Accept(
        LicenseKey license,
        string payload,
        bool imported,
        long? floatingStarted = null)
    {
        var now = UtcNow;
        var perpetual = LicenseVerification.IsPerpetual(license);
        // Trust ends at the earlier of SignDate plus MaximumOfflineAge and the license's own
        // expiry. A perpetual license is capped by the offline age alone.
        var expires = license.SignDate + Options.MaximumOfflineAge;
        if (!perpetual)
            expires = new[] { license.Expires, expires }.Min();
        // A floating license is further capped by the lease left since activation started and by
        // SignDate plus one interval. For example, with a 300-second interval and 20 seconds
        // elapsed, the lease ends at now plus 280 seconds.
        if (floatingStarted is { } started)
        {
            var remainingLease = TimeSpan.FromSeconds(Options.FloatingIntervalSeconds) -
                                 clock.GetElapsedTime(started);
            expires = new[]
            {
                expires, now + remainingLease, license.SignDate.AddSeconds(Options.FloatingIntervalSeconds)
            }.Min();
        }
        if (expires <= now)
            throw new InvalidDataException("The license is no longer valid.");

        candidate = license;
        signedPayload = payload;
        lock (state)
        {
            acceptedAt = clock.GetTimestamp();
            // validFor is also checked against a monotonic timestamp, so moving the wall clock
            // back does not extend trust.
            validFor = expires - now;
            // A floating lease is refreshed after a third of its interval, for example after 100
            // seconds of a 300-second interval. Other licenses use the configured online refresh
            // interval.
            refreshAfter = floatingStarted.HasValue
                ? TimeSpan.FromSeconds(Options.FloatingIntervalSeconds / 3.0)
                : Options.OnlineRefreshInterval;
            manualImport = imported;
            snapshot = new(
                true,
                Product(license.ProductId).Edition,
                license.ProductId,
                LicenseVerification.IsTrial(license, Product(license.ProductId)),
                LicenseVerification.IsFloating(license),
                license.Expires,
                expires,
                imported
                    ? "Offline license installed."
                    : "License verified.")
            {
                IsPerpetual = perpetual,
                MaintenanceExpiresUtc = perpetual ? license.Expires : null,
            };
        }
        LastError = "";
    }

    private LicenseSnapshot ReadCurrent()
    {
        var invalidated = false;
        LicenseSnapshot result;
        lock (state)
        {
            // Either the UTC deadline or the elapsed monotonic time can invalidate the snapshot.
            // Once it is invalid, it stays invalid until Accept runs again.
            if (snapshot.IsValid &&
                (UtcNow >= snapshot.ValidUntilUtc ||
                 clock.GetElapsedTime(acceptedAt) >= validFor))
            {
                snapshot = LicenseSnapshot.Invalid(
                    "License validation expired. Refresh the license online.");
                invalidated = true;
            }
            result = snapshot;
        }
        // The notification runs outside the state lock, so handlers can read Current without
        // deadlocking on it.
        if (invalidated)
        {
            LastError = result.Message;
            LicenseUserInteraction.OnInvalidated(this);
        }
        return result;
    }

    private void Fail(string message)
    {
        bool wasValid;
        lock (state)
        {
            wasValid = snapshot.IsValid;
            snapshot = LicenseSnapshot.Invalid(message);
        }
        LastError = message;
        if (wasValid)
            LicenseUserInteraction.OnInvalidated(this);
    }

    private static string SafeError(Exception ex)
        => ex is InvalidDataException
            ? ex.Message
            : "Licensing could not complete the operation. Check the connection, configuration and license-file access.";
}
