/*
 * Wraps the licensing library's License class for a read-only license built from
 * NetworkFloatingLicenseSettings. Activation and refresh fetch a signed license through services
 * from one shared HelpLauncher and end in SaveLicenseFile, which writes the text to the path in
 * LicenseDirectory. Deactivation and refresh delete that file when the server answers with
 * extended error 5010, 5015, 5016 or 5017. ValidateLicense and GetLicenseDescription work only on
 * the loaded license data. Failures return false, with LastError set by the service manager, a
 * validator or SaveLicenseFile.
 */
using System;
using System.Text;
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.WebService.XmlActivationService;
using com.softwarekey.Client.WebService.XmlLicenseFileService;
using System.IO;
using System.Windows.Forms;
using Licensing;

namespace Teltazo.LicenseInterface
{
    /// <summary>
    /// Runtime Trainer™:
    /// Interface that manages a Runtime Trainer Read Only License.
    /// </summary>
    #region class PowerSurfacingROLicense : License

    public class PowerSurfacingROLicense : License
    {
        /// <summary>
        /// One manager shared by all instances of this class; it stays null until
        /// XmlActivationManager is first read.
        /// </summary>
        private static HelpLauncher mXmlActivationServiceManager = null;

        /// <summary>
        /// Creates the manager on first use and returns the same object afterwards, so activation,
        /// deactivation and refresh all read the same LastError source.
        /// </summary>
        private static HelpLauncher XmlActivationManager 
        {
            get
            {
                if (mXmlActivationServiceManager == null)
                    mXmlActivationServiceManager = new HelpLauncher();
                return mXmlActivationServiceManager;
            }
        }

        /// <summary>
        /// The author key, product revision, assembly version and trigger code all come from
        /// NetworkFloatingLicenseSettings.
        /// </summary>
        public PowerSurfacingROLicense()
            : base(NetworkFloatingLicenseSettings.AuthorEncryptionKey, true, true,
                NetworkFloatingLicenseSettings.ProductRevisionNumber, NetworkFloatingLicenseSettings.AssemblyVersion, NetworkFloatingLicenseSettings.TriggerCode)
        {
        }

        /// <summary>
        /// Derived again on every read from the current TriggerCode, so it follows any change to
        /// the loaded license.
        /// </summary>
        public LicenseTypes TypeOfLicense
        {
            get
            {
                return (GetLicenseTypeFromTriggerCode(this));
            }
        }






        /// <summary>
        /// The license file is written only when the service lookup and the activation both
        /// succeed, and a write error still turns the whole call into false.
        /// </summary>
        internal bool ActivateInstallation(int pActivationTimeoutInSeconds, string pActivationKey)
        {
            string newLicenseFileContents = "";
            XmlActivationService activationService = XmlActivationManager.GetActivationService();
            // Copies the manager's error so callers can read the cause from this license's
            // LastError.
            if (activationService == null)
            {
                LastError = XmlActivationManager.LastError;
                return (false);
            }
            // When activation fails, this method returns false without touching LastError or
            // writing anything to disk.
            if (!(ActivateInstallationLicenseFile(pActivationTimeoutInSeconds, pActivationKey, activationService, ref newLicenseFileContents)))
            {
                return (false);
            }
            return (this.SaveLicenseFile(newLicenseFileContents));
        }








        /// <summary>
        /// Deletes the local license file when server deactivation succeeds, and also when it fails
        /// with one of the four codes RefreshLicenseFile treats as a deactivated license.
        /// </summary>
        internal bool DeactivateLocalLicense()
        {
            XmlActivationService activationService = XmlActivationManager.GetActivationService();
            if (activationService == null)
            {
                LastError = XmlActivationManager.LastError;
                return (false);
            }
            // LastError is examined only when DeactivateInstallation returns false, because ||
            // stops at the first true operand.
            if ((DeactivateInstallation(activationService)) || ((LastError.ExtendedErrorNumber == 5010) || (LastError.ExtendedErrorNumber == 5015) || (LastError.ExtendedErrorNumber == 5016) || (LastError.ExtendedErrorNumber == 5017)))
            {
                // File.Delete does not throw when the file is already absent, but other I/O errors
                // are not caught here and reach the caller.
                System.IO.File.Delete(NetworkFloatingLicenseSettings.LicenseDirectory);
                return (true);
            }
            return (false);
        }









        /// <summary>
        /// A true result means either a fresh signed copy was saved or the server reported the
        /// license deactivated and the local file was deleted, so a file need not exist afterwards.
        /// </summary>
        internal bool RefreshLicenseFile()
        {
            XmlLicenseFileService licenseService = XmlActivationManager.GetLicenseService();
            if (licenseService == null)
            {
                LastError = XmlActivationManager.LastError;
                return (false);
            }
            string newLicenseFileContents = "";
            if (!(RefreshLicense(licenseService, ref newLicenseFileContents)))
            {
                if ((LastError.ExtendedErrorNumber == 5010) || (LastError.ExtendedErrorNumber == 5015) || (LastError.ExtendedErrorNumber == 5016) || (LastError.ExtendedErrorNumber == 5017))
                { // The license has been deactivated ( by the license holder or a PowerSurfacing staff member).
                    System.IO.File.Delete(NetworkFloatingLicenseSettings.LicenseDirectory);
                    return (true);
                }
                return (false);
            }
            // A save failure returns false with LicenseError 9201 set by SaveLicenseFile.
            if (!(SaveLicenseFile(newLicenseFileContents)))
            {
                return (false);
            }
            return (true);
        }









        /// <summary>
        /// Creates or overwrites the file. Any exception becomes LicenseError 9201 with the
        /// exception attached, and the method returns false instead of throwing.
        /// </summary>
        internal bool SaveLicenseFile(string pSignedLicense)
        {
            try
            {
                System.IO.File.WriteAllText(NetworkFloatingLicenseSettings.LicenseDirectory, pSignedLicense);
            }
            catch (System.Exception ex)
            {
                LastError = new LicenseError(9201, ex);
                return (false);
            }
            return (true);
        }







        /// <summary>
        /// Runs the clock, product and system-identifier validators in that order and stops at the
        /// first failure, copying its LastError.
        /// </summary>
        internal bool ValidateLicense()
        {
            SystemValidation[] validators = new SystemValidation[] {
                new SystemClockValidation(),
                new LicenseProductValidation(this, ThisProductID),
                new SystemIdentifierValidation(AuthorizedIdentifiers, CurrentIdentifiers, -1)
            };
            foreach (SystemValidation validator in validators)
            {
                if (!(validator.Validate()))
                {
                    LastError = validator.LastError;
                    return (false);
                }
            }

            // An Upgrade license is also rejected once past its end date, but this rejection
            // leaves LastError unchanged.
            if (LicenseProductOption.ProductOptionType.Upgrade == ProductOption.OptionType)
            {
                DateTime dateExpiry = this.EffectiveEndDate.ToLocalTime();
                TimeSpan daysUntilExpiry = dateExpiry.Subtract(DateTime.Now.Date);  // subtract today's date, so we are getting now at midnight
                // Days truncates toward zero. An end date 6 hours before today's midnight gives
                // -0.25 days, Days 0, and still passes; rejection needs a span of a full day or
                // more.
                if (0 > daysUntilExpiry.Days)
                {
                    return (false);
                }
            }
            // Done verifying license
            return (true);
        }





        /// <summary>
        /// Builds the text as a type phrase, an option phrase and then an expiry phrase, using
        /// StringResources entries for every fixed part.
        /// </summary>
        internal string GetLicenseDescription()
        {
            System.Text.StringBuilder LicenseString = new System.Text.StringBuilder();

            if ((LicenseTypes)LicenseTypes.FullNonExpiring == TypeOfLicense)
            {
                LicenseString.Append(StringResources.GetString(15545));
            }
            else
            {
                LicenseString.Append(StringResources.GetString(14545));
            }
            if (LicenseProductOption.ProductOptionType.Subscription == ProductOption.OptionType)
            {
                LicenseString.Append(StringResources.GetString(15566));
            }
            else if (LicenseProductOption.ProductOptionType.Maintenance == ProductOption.OptionType)
            {
                LicenseString.Append(StringResources.GetString(15601));
            }
            else if (LicenseProductOption.ProductOptionType.Upgrade == ProductOption.OptionType)
            {
                DateTime dateExpiry = EffectiveEndDate.ToLocalTime();
                TimeSpan daysUntilExpiry = dateExpiry.Subtract(DateTime.Now.Date);  // subtract today's date, so we are getting now at midnight
                // An expired Upgrade license clears the type phrase already appended and returns
                // only the expired message.
                if (0 > daysUntilExpiry.Days)
                {
                    LicenseString = LicenseString.Clear();
                    LicenseString.Append(StringResources.GetString(15954));
                    return LicenseString.ToString();
                }
                else
                {
                    LicenseString.Append(StringResources.GetString(15650));
                    // Under 1 day shows the expiry time of day. From 1 up to 2 days uses a single
                    // fixed phrase. From 2 days on it shows the date and the whole-day count, so
                    // 3.6 days prints 3.
                    if (1.0 > daysUntilExpiry.TotalDays)
                    {
                        LicenseString.Append(dateExpiry.ToShortTimeString() + StringResources.GetString(10649));
                    }
                    else if (1 == (int)daysUntilExpiry.TotalDays)
                    {
                        LicenseString.Append(StringResources.GetString(10630));
                    }
                    else
                    {
                        LicenseString.Append(dateExpiry.ToLongDateString() + StringResources.GetString(10610) + ((int)daysUntilExpiry.TotalDays).ToString() + StringResources.GetString(10615));
                    }
                }
            }
            // Runs for both of these types whatever the option type, after the option branch above
            // has finished.
            if ((LicenseTypes)LicenseTypes.TimeLimited == TypeOfLicense || (LicenseTypes)LicenseTypes.FullNonExpiring == TypeOfLicense)
            {
                DateTime dateExpiry = this.EffectiveEndDate.ToLocalTime();
                TimeSpan daysUntilExpiry = dateExpiry.Subtract(DateTime.Now.Date);  // subtract today's date, so we are getting now at midnight
                LicenseString.Append(StringResources.GetString(15650));
                if (1.0 > daysUntilExpiry.TotalDays)
                {
                    LicenseString.Append(dateExpiry.ToShortTimeString() + StringResources.GetString(10649));
                }
                else if (1 == (int)daysUntilExpiry.TotalDays)
                {
                    LicenseString.Append(StringResources.GetString(10630));
                }
                else
                {
                    LicenseString.Append(dateExpiry.ToLongDateString() + StringResources.GetString(10610) + ((int)daysUntilExpiry.TotalDays).ToString() + StringResources.GetString(10615));
                }
            }
            return (LicenseString.ToString());
        }

        /// <summary>
        /// Trigger codes 1, 6, 18 and 28 map to FullNonExpiring, and 10, 11 and 29 map to
        /// TimeLimited. Every other code, zero included, maps to Unlicensed.
        /// </summary>
        internal static LicenseTypes GetLicenseTypeFromTriggerCode(License pLicense)
        {
            LicenseTypes licenseType;
            switch (pLicense.TriggerCode)
            {
                case 1:
                case 6:
                case 18:
                case 28:
                    licenseType = LicenseTypes.FullNonExpiring;
                    break;
                case 10:
                case 11:
                case 29:
                    licenseType = LicenseTypes.TimeLimited;
                    break;
                default:
                    licenseType = LicenseTypes.Unlicensed;
                    break;
            }
            return (licenseType);
        }
    }
    #endregion class PowerSurfacingROLicense : License
}
