/*
 * Supplies fixed settings for a trial license: an encryption key, product numbers, a folder under
 * the roaming application data path, paths built on that folder, a registry-backed string, two
 * registry aliases and constant policy values. Types from the licensing library are written fully
 * qualified. Several paths go through ApplicationDataDirectory, so reading them creates that
 * folder if it does not exist. The directory override is the only state changed at run time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Licensing;

internal static class TrialLicenseSettings
{
    private const string RegistryKeyPath = "Software\\PowerSurfacing60ForSolidworks\\TrialLicense";

    /// <summary>
    /// Stays empty until LicenseDirectory is set, and while empty the getter derives the path from
    /// ApplicationDataDirectory.
    /// </summary>
    private static string licenseDirectoryOverride = "";

    internal static com.softwarekey.Client.Utils.AuthorEncryptionKey AuthorEncryptionKey
    {
        get
        {
            string key = StringResources.gp(108);
            string envelope = StringResources.gp(238);
            return new com.softwarekey.Client.Utils.AuthorEncryptionKey(key, envelope, false);
        }
    }

    internal static string PrimaryLicenseCode => StringResources.gp(4512);

    internal static string SecondaryLicenseCode => StringResources.gp(4561);

    internal static int ProductNumber => 162;

    internal static int ProductFamilyNumber => 13699;

    internal static string ApplicationDataDirectory {
        get {
            // Plain concatenation, so the resource must begin with a separator, and the folder is
            // created as a side effect of the read.
            string text = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + StringResources.gp(5351);
            if (!Directory.Exists(text)) { 
                Directory.CreateDirectory(text);
            }

            return text;
        }
    }

    internal static int ProductRevisionNumber => 427888;

    internal static string AssemblyVersion => com.softwarekey.Client.Utils.IOHelper.GetAssemblyFileVersion(System.Reflection.Assembly.GetExecutingAssembly()); 

    /// <summary>
    /// Each read builds two aliases in the current user hive, each from its own pair of resource
    /// strings and a freshly built encryption key.
    /// </summary>
    internal static List<com.softwarekey.Client.Licensing.LicenseAlias> LicenseAliases => new List<com.softwarekey.Client.Licensing.LicenseAlias>
    {
        new com.softwarekey.Client.Licensing.LicenseWindowsRegistryAlias(StringResources.gp(5410), AuthorEncryptionKey, true, Microsoft.Win32.RegistryHive.CurrentUser, StringResources.gp(5467)),
        new com.softwarekey.Client.Licensing.LicenseWindowsRegistryAlias(StringResources.gp(5490), AuthorEncryptionKey, true, Microsoft.Win32.RegistryHive.CurrentUser, StringResources.gp(5545))
    };

    internal static string LicenseDirectory
    {
        get => string.IsNullOrEmpty(licenseDirectoryOverride) ? Path.Combine(ApplicationDataDirectory, StringResources.gp(5568)) : licenseDirectoryOverride;
        // Setting base B stores B combined with the same subfolder used by default, so the two
        // paths differ only in the base.
        set { licenseDirectoryOverride = Path.Combine(value, StringResources.gp(5568)); }
    }

    internal static string LocalDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location) + StringResources.gp(4792));

    internal static string StoredLicenseData
    {
        get
        {
            // Returns null if either the key or the value is missing.
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StringResources.gp(5639));
            return (registryKey == null) ? null : (string)registryKey.GetValue(StringResources.gp(4938));
        }
        set
        {
            // Creates the key when it does not exist yet, then stores the value.
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StringResources.gp(5639), writable: true);
            if (registryKey == null) {
                registryKey = Registry.CurrentUser.CreateSubKey(StringResources.gp(5639));
            }
            registryKey.SetValue(StringResources.gp(4938), value);
        }
    }

    internal static string LicenseFileName => StringResources.gp(5219);

    internal static int ExpirationDays => 30;

    internal static bool AllowsOfflineUse => false;

    internal static int MaxOfflineDays => 7;

    /// <summary>
    /// True with the current constants, because a MaxOfflineDays of 7 alone makes it true.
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
    /// Reading this also creates ApplicationDataDirectory when it is missing.
    /// </summary>
    internal static string LicenseFilePath => Path.Combine(ApplicationDataDirectory, StringResources.gp(5280));

    internal static List<com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm> SystemIdentifierAlgorithms => new List<com.softwarekey.Client.Licensing.SystemIdentifierAlgorithm> { new com.softwarekey.Client.Licensing.LicenseIDIdentifierAlgorithm() };
}
