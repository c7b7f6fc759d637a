/*
 * Wraps Cryptolens key lookup, activation and deactivation, and checks the signed licenses they
 * return. CryptolensClient calls the SKM.V3 Key methods with a product's activation token and
 * turns each raw response into an ActivationReply, with a successful response serialized as the
 * license text. LicenseVerification decodes such text against the RSA public key. Validate then
 * checks product, key, dates, machine locking and signed mode flags, throwing InvalidDataException
 * at the first failure.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SKM.V3;
using SKM.V3.Methods;
using SKM.V3.Models;

namespace Teltazo.LicenseInterfaceCryptolens;

public static class ApplicationLicensePolicy
{
    public static bool EnforcementEnabled => true;

    public static int GetEditionCode(LicenseSnapshot license)
    {
        // Example: a valid snapshot whose edition TryGetEdition accepts yields that edition's
        // integer; anything else yields -3333.
        return license.IsValid && PowerSurfacingProducts.TryGetEdition((int)license.Edition, out _)
            ? (int)license.Edition
            : -3333;
    }
}

internal sealed record ActivationRequest(
    int ProductId,
    string Key,
    string MachineCode,
    bool Floating,
    int IntervalSeconds,
    string FriendlyName);

internal sealed record ActivationReply(
    bool Success,
    string? SignedLicense,
    string Error,
    bool KeyNotFound = false);

internal sealed class CryptolensClient : ICryptolensClient
{
    public ActivationReply GetKey(LicensedProduct product, string key)
    {
        // lookup: true makes ReadActivationReply explain an access-denied reply as a missing
        // GetKey permission.
        var result = Key.GetKey(product.ActivationToken, product.ProductId, key, false, null);
        return ReadActivationReply(result, lookup: true);
    }

    public ActivationReply Activate(LicensedProduct product, ActivationRequest request)
    {
        // The interval is sent only for floating requests; node-locked activations pass 0.
        var result = Key.Activate(
            product.ActivationToken,
            request.ProductId,
            request.Key,
            request.MachineCode,
            false,
            request.Floating ? request.IntervalSeconds : 0,
            0,
            "",
            request.FriendlyName,
            null);
        return ReadActivationReply(result);
    }

    internal static ActivationReply ReadActivationReply(RawResponse? result, bool lookup = false)
    {
        // A null response is handled like a failed one; the null-conditional chain then gives a
        // null message and the generic error text.
        if (result == null || result.Result != ResultType.Success)
        {
            // Trimming whitespace and one trailing period lets "Could not find the key" match with
            // or without a final period, ignoring case.
            var rawMessage = result?.Message?.Trim().TrimEnd('.');
            var keyNotFound = string.Equals(
                rawMessage,
                "Could not find the key",
                StringComparison.OrdinalIgnoreCase);

            // Only lookups get this permission hint; an access-denied reply during activation
            // falls through to the generic activation message.
            if (lookup && string.Equals(rawMessage, "Access denied", StringComparison.OrdinalIgnoreCase))
            {
                return new ActivationReply(
                    false,
                    null,
                    "Automatic license detection requires GetKey permission on the product-locked Cryptolens client token. Ask your administrator to enable GetKey alongside Activate and Deactivate.");
            }

            return new ActivationReply(
                false,
                null,
                keyNotFound
                    ? "The license key was not found for this edition."
                    : lookup
                        ? "Cryptolens could not read the license. Check the connection, key and GetKey token permission."
                        : "Cryptolens could not activate the license. Check the connection, key, token permissions and available activations.",
                keyNotFound);
        }
        return new ActivationReply(true, JsonConvert.SerializeObject(result), "");
    }

    public bool Deactivate(LicensedProduct product, ActivationRequest request)
    {
        var result = Key.Deactivate(product.ActivationToken, new DeactivateModel
        {
            ProductId = request.ProductId,
            Key = request.Key,
            MachineCode = request.MachineCode,
            Floating = request.Floating,
            OSInfo = ""
        });
        return result?.Result == ResultType.Success;
    }
}

internal static class LicenseVerification
{
    internal static LicenseKey Decode(string signedLicense, string publicKey)
    {
        if (string.IsNullOrWhiteSpace(publicKey) || string.IsNullOrWhiteSpace(signedLicense) || signedLicense.Length > 1_048_576)
            throw new InvalidDataException("The license file or public key is invalid.");
        // A null result from LoadFromString is reported as a failed signature check rather than as
        // bad input.
        return new LicenseKey().LoadFromString(publicKey, signedLicense)
            ?? throw new InvalidDataException("The license signature could not be verified.");
    }

    internal static bool IsFloating(LicenseKey license)
    {
        return Flag(license, "PowerSurfacingFloating");
    }

    internal static bool IsTrial(LicenseKey license, LicensedProduct product)
    {
        bool testFlag = Flag(license, "PowerSurfacingTrial");
        // Feature numbers outside 1–8 turn off the feature-based check, leaving only the
        // data-object flag; with the default of 2, F2 marks a trial.
        bool featureFlag = product.TrialFeatureNumber switch
        {
            1 => license.F1,
            2 => license.F2,
            3 => license.F3,
            4 => license.F4,
            5 => license.F5,
            6 => license.F6,
            7 => license.F7,
            8 => license.F8,
            _ => false
        };
        return testFlag || featureFlag;
    }

    internal static bool IsPerpetual(LicenseKey license)
    {
        return Flag(license, "PowerSurfacingPerpetual");
    }

    private static bool Flag(LicenseKey license, string name)
    {
        // A missing DataObjects list gives an empty array, so an absent flag reads as false.
        DataObject[] values = (license.DataObjects?.Where(d => d.Name == name) ?? []).ToArray() ?? [];
        // A flag may appear at most once and must hold 0 or 1; two entries, or one entry with
        // IntValue 2, throw rather than being read as a mode.
        if (values.Length > 1 || values.Any(d => d.IntValue is not (0 or 1)))
            throw new InvalidDataException("The license contains an invalid licensing-mode field.");
        return values.Length == 1 && values[0].IntValue == 1;
    }

    internal static LicensedProduct Validate(LicenseKey license, LicenseServiceOptions options, DateTime now,
        string? expectedKey = null, int? expectedProduct = null, string? machine = null, bool? floating = null)
    {
        LicensedProduct product = options.Products.SingleOrDefault(p => p.ProductId == license.ProductId)
            ?? throw new InvalidDataException("This license is for a different product.");
        if ((expectedProduct is not null && license.ProductId != expectedProduct) ||
            (expectedKey is not null && !string.Equals(license.Key, expectedKey, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The response does not match the requested product and license key.");
        bool perpetual = IsPerpetual(license);
        // Perpetual licenses skip the expiry check below, so one that is also a trial is refused
        // here.
        if (perpetual && IsTrial(license, product))
            throw new InvalidDataException("A license cannot be both perpetual and a trial.");
        // Created and SignDate may lie at most five minutes in the future. A SignDate older than
        // MaximumOfflineAge fails even when the license itself has not expired.
        if (string.IsNullOrWhiteSpace(license.Key) || license.Block || (!perpetual && license.Expires <= now) ||
            license.Created > now.AddMinutes(5) || license.SignDate > now.AddMinutes(5) ||
            license.SignDate < now - options.MaximumOfflineAge)
            throw new InvalidDataException("The license is blocked, expired, too old, or has an invalid date. Refresh it online.");
        if (license.MaxNoOfMachines <= 0 || license.ActivatedMachines == null)
            throw new InvalidDataException("Machine locking must be enabled for this license.");
        bool signedFloating = IsFloating(license);
        // Because of the && above, IsTrial did not run for non-perpetual licenses; this call makes
        // the trial flag's shape checked for every license.
        _ = IsTrial(license, product); // Reject conflicting signed mode markers.
        if (floating is not null && signedFloating != floating)
            throw new InvalidDataException("The activation mode does not match the signed license. Contact support to check the license configuration.");
        // The signed floating flag, not the caller's argument, decides how IsOnRightMachine checks
        // the machine.
        if (machine != null && !Helpers.IsOnRightMachine(license, machine, signedFloating, false))
            throw new InvalidDataException("This license is not activated for this machine or floating session.");
        return product;
    }
}
