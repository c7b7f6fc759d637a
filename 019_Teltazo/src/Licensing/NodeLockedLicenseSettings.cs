/*
 * Supplies fixed settings for a node-locked license in the same shape as the floating settings:
 * encryption key, product numbers, paths, a registry-backed string and constant policy values.
 * Unlike those settings it has no application data folder. Its default license directory is a
 * single resource string, and the setter stores a different subfolder resource appended to the
 * given base. Only the directory override changes at run time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

using com.softwarekey.Client.Utils;
using com.softwarekey.Client.Licensing;

namespace Licensing;

internal static class NodeLockedLicenseSettings
{
    private const string RegistryKeyPath = "Software\\PowerSurfacing60ForSolidworks\\NodeLockedLicense";

    private static string licenseDirectoryOverride = "";

    internal static AuthorEncryptionKey AuthorEncryptionKey
    {
        get
        {
            string key = StringResources.gp(108);
            string envelope = StringResources.gp(238);
            return new AuthorEncryptionKey(key, envelope, false);
        }
    }

    internal static string PrimaryLicenseCode => StringResources.gp(4512);

    internal static string SecondaryLicenseCode => StringResources.gp(4561);

    internal static int ProductNumber => 162;

    internal static int ProductFamilyNumber => 13699;

    internal static int ProductRevisionNumber => 427888;

    internal static string AssemblyVersion => IOHelper.GetAssemblyFileVersion(System.Reflection.Assembly.GetExecutingAssembly());

    internal static string LicenseDirectory
    {
        // Path.Combine with one argument returns that argument, so the default is the resource
        // string itself, while the setter's subfolder comes from a different resource.
        get => string.IsNullOrEmpty(licenseDirectoryOverride) ? Path.Combine(StringResources.gp(4727)) : licenseDirectoryOverride;
        set { licenseDirectoryOverride = Path.Combine(value, StringResources.gp(4650)); }
    }

    internal static string LocalDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location) + StringResources.gp(4792));

    internal static string StoredLicenseData
    {
        get
        {
            // Opens the key read-only and gives null when either the key or the value is absent.
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StringResources.gp(4825));
             return ((registryKey == null) ? null : ((string)registryKey.GetValue(StringResources.gp(4938))));
        }
        set
        {
            // Opens for writing and creates the key if it is absent, so the first save works on a
            // profile with no key yet.
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StringResources.gp(4825), writable: true);
            if (registryKey == null) {
                registryKey = Registry.CurrentUser.CreateSubKey(StringResources.gp(4825));
            }
            registryKey.SetValue(StringResources.gp(4938), value);
        }
    }

    internal static string LicenseFileName => StringResources.gp(4961);

    internal static int ExpirationDays => 30;

    internal static bool AllowsOfflineUse => false;

    internal static int MaxOfflineDays => 7;

    /// <summary>
    /// Evaluates to true with the current constants because MaxOfflineDays is 7.
    /// </summary>
    internal static bool ShouldSkipValidation => AllowsOfflineUse || MaxOfflineDays != 0 || DefaultAllowance != 0;

    internal static int DefaultAllowance => 0;

    internal static int CheckIntervalSeconds => 300;

    internal static int WarningDays => 7;

    internal static bool EnableLicenseBackup => true;

    internal static bool EnableUsageLogging => true;

    internal static bool DisableHardwareCheck => false;

    internal static bool EnableSystemIdentifiers => true;

    /// <summary>
    /// A new list per read, so callers never share one instance.
    /// </summary>
    internal static List<SystemIdentifierAlgorithm> SystemIdentifierAlgorithms => new List<SystemIdentifierAlgorithm> { new LicenseIDIdentifierAlgorithm() };
}
