/*
 * Supplies fixed settings for a network floating license. These are an encryption key built from
 * stored strings, product numbers, file and directory paths under the user's application data
 * folders, a string kept in the current user's registry, and constant policy values. Most members
 * compute a fresh value on each read. The only state that changes at run time is the directory
 * override, which the LicenseDirectory setter writes and its getter reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

using com.softwarekey.Client.Utils;
using com.softwarekey.Client.Licensing;

namespace Licensing;

internal static class NetworkFloatingLicenseSettings
{
    private const string RegistryKeyPath = "Software\\PowerSurfacing60ForSolidworks\\NetworkFloatingLicense";

    /// <summary>
    /// Empty means no override, so LicenseDirectory falls back to the path under
    /// ApplicationDataDirectory.
    /// </summary>
    private static string licenseDirectoryOverride = "";

    internal static AuthorEncryptionKey AuthorEncryptionKey
    {
        // Each read builds a new key object from two resource strings.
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

    internal static string ApplicationDataDirectory {
        get {
            // The resource string is appended by plain concatenation, so it must carry its own
            // leading separator, and reading this property also creates the folder when it is
            // missing.
            string text = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + StringResources.gp(4970);
            if (!Directory.Exists(text)) { 
                Directory.CreateDirectory(text);
            }

            return text;
        }
    }

    internal static int ProductRevisionNumber => 427888;

    internal static string AssemblyVersion => IOHelper.GetAssemblyFileVersion(System.Reflection.Assembly.GetExecutingAssembly());

    internal static string LicenseDirectory
    {
        // The setter appends the same subfolder the getter uses by default, so setting a base
        // folder B makes the getter return B combined with that subfolder.
        get => string.IsNullOrEmpty(licenseDirectoryOverride) ? Path.Combine(ApplicationDataDirectory, StringResources.gp(5033)) : licenseDirectoryOverride;
        set { licenseDirectoryOverride = Path.Combine(value, StringResources.gp(5033)); }
    }

    internal static string LocalDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location) + StringResources.gp(4792));

    internal static string StoredLicenseData
    {
        get
        {
            // A missing key yields null, and a missing value also yields null through the cast.
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StringResources.gp(5096));
            return (registryKey == null) ? null : (string)registryKey.GetValue(StringResources.gp(4938));
        }
        set
        {
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StringResources.gp(5096), writable: true);
            if (registryKey == null) {
                registryKey = Registry.CurrentUser.CreateSubKey(StringResources.gp(5096));
            }
            registryKey.SetValue(StringResources.gp(4938), value);
        }
    }

    internal static string LicenseFileName => StringResources.gp(5219);

    internal static int ExpirationDays => 30;

    internal static bool AllowsOfflineUse => false;

    internal static int MaxOfflineDays => 7;

    /// <summary>
    /// With the constants below this is true: false || 7 != 0 || 0 != 0.
    /// </summary>
    internal static bool ShouldSkipValidation => AllowsOfflineUse || MaxOfflineDays != 0 || DefaultAllowance != 0;

    internal static int DefaultAllowance => 0;

    internal static int CheckIntervalSeconds => 300;

    internal static int WarningDays => 7;

    internal static bool EnableLicenseBackup => true;

    internal static bool EnableUsageLogging => true;

    internal static bool DisableHardwareCheck => false;

    internal static bool EnableSystemIdentifiers => true;

    internal static string LicenseFilePath => Path.Combine(ApplicationDataDirectory, StringResources.gp(5280));

    internal static List<SystemIdentifierAlgorithm> SystemIdentifierAlgorithms => new List<SystemIdentifierAlgorithm> { new LicenseIDIdentifierAlgorithm() };
}
