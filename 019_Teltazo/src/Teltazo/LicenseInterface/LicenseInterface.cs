/*
 * Wraps the licensing library's License class for a network license configured from
 * NodeLockedLicenseSettings. The license is tied to a network-name identifier derived from the
 * license file's folder. Activation, deactivation and refresh run through web services from one
 * shared HelpLauncher, and both activation and refresh end by writing the signed text to
 * LicenseDirectory. ValidateLicense may refresh from the server when the time since the last
 * signature exceeds the configured allowances, then runs local validators. GetLicenseDescription
 * either describes a valid license with customer details or falls back to GetErrorDescription,
 * which turns LastError into a message.
 */
using System;
using System.Text;
using System.Web.Services.Protocols;
using System.Collections.Generic;
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.WebService.XmlActivationService;
using com.softwarekey.Client.WebService.XmlLicenseFileService;
using System.IO;
using System.Windows.Forms;
using Licensing;

namespace Teltazo.LicenseInterface
{
    /// <summary>
    /// Distributed Power Surfacing™ Runtime Trainer® Network License:
    /// Interface that manages a Network License.
    /// </summary>
    #region class PowerSurfacingNetworkLicense : License

    public class PowerSurfacingNetworkLicense : License
    {
        /// <summary>
        /// One manager shared by all instances of this class, created on first read of
        /// XmlActivationManager and reused afterwards.
        /// </summary>
        private static HelpLauncher mXmlActivationServiceManager = null;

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
        /// The system identifier is computed from the lower-cased folder part of LicenseDirectory,
        /// so copies of the license on paths that differ only by letter case get the same
        /// identifier.
        /// </summary>
        public PowerSurfacingNetworkLicense()
            : base(NodeLockedLicenseSettings.AuthorEncryptionKey, true, true,
                NodeLockedLicenseSettings.ProductRevisionNumber, NodeLockedLicenseSettings.AssemblyVersion, new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] { new NetworkNameIdentifierAlgorithm(Path.GetDirectoryName(NodeLockedLicenseSettings.LicenseDirectory.ToLowerInvariant())) }))
        {
        }

        public LicenseTypes TypeOfLicense
        {
            get
            {
                return (GetLicenseTypeFromTriggerCode(this));
            }
        }

        /// <summary>
        /// Measures the time since SignatureDate using UTC now.
        /// </summary>
        private bool LicenseRequiresVerifying
        {
            get
            {
                TimeSpan ts;
                DateTime dt = DateTime.UtcNow; // use system clock
                ts = dt.Subtract(this.SignatureDate); // number of days since the license was last checked.

                // True when AllowsOfflineUse is set. Otherwise it needs MaxOfflineDays above 0 and
                // either elapsed days above MaxOfflineDays, or DefaultAllowance above 0 with
                // elapsed days above it. With MaxOfflineDays 30, DefaultAllowance 7 and a
                // signature 10 days old, 10 > 30 fails but 10 > 7 holds, so the result is true.
                // With MaxOfflineDays 0 the result is false unless AllowsOfflineUse is set.
                if ((NodeLockedLicenseSettings.AllowsOfflineUse) || ((NodeLockedLicenseSettings.MaxOfflineDays > 0) && ((ts.TotalDays > NodeLockedLicenseSettings.MaxOfflineDays) || ((NodeLockedLicenseSettings.DefaultAllowance > 0) && (ts.TotalDays > NodeLockedLicenseSettings.DefaultAllowance)))))
                {
                    return (true);
                }
                return (false);
            }
        }

        /// <summary>
        /// Like LicenseRequiresVerifying but ignores MaxOfflineDays. With DefaultAllowance 7 and 10
        /// days elapsed it is true; with DefaultAllowance 0 only AllowsOfflineUse makes it true.
        /// </summary>
        private bool FreewareLicenseRequiresVerifying
        {
            get
            {
                TimeSpan ts;
                DateTime dt = DateTime.UtcNow; // use system clock
                ts = dt.Subtract(this.SignatureDate); // number of days since the license was last checked.

                if ((NodeLockedLicenseSettings.AllowsOfflineUse) || ((NodeLockedLicenseSettings.DefaultAllowance > 0) && (ts.TotalDays > NodeLockedLicenseSettings.DefaultAllowance)))
                {
                    return (true);
                }
                return (false);
            }
        }






        /// <summary>
        /// Nothing is written unless both the service lookup and the server activation succeed;
        /// after that the result is SaveLicenseFile's.
        /// </summary>
        internal bool ActivateInstallation(int pActivationTimeoutInSeconds, string pActivationKey)
        {
            string newLicenseFileContents = "";
            XmlActivationService activationService = XmlActivationManager.GetActivationService();
            if (activationService == null)
            {
                LastError = XmlActivationManager.LastError;
                return (false);
            }
            if (!(ActivateInstallationLicenseFile(pActivationTimeoutInSeconds, pActivationKey, activationService, ref newLicenseFileContents)))
            {
                return (false);
            }
            return (this.SaveLicenseFile(newLicenseFileContents));
        }








        /// <summary>
        /// The local license file is deleted both on a successful server deactivation and when the
        /// server answers with one of the four extended codes also handled in RefreshLicenseFile.
        /// </summary>
        internal bool DeactivateLocalLicense()
        {
            XmlActivationService activationService = XmlActivationManager.GetActivationService();
            if (activationService == null)
            {
                LastError = XmlActivationManager.LastError;
                return (false);
            }
            // LastError is only consulted when DeactivateInstallation returns false, because ||
            // short-circuits.
            if ((DeactivateInstallation(activationService)) || ((LastError.ExtendedErrorNumber == 5010) || (LastError.ExtendedErrorNumber == 5015) || (LastError.ExtendedErrorNumber == 5016) || (LastError.ExtendedErrorNumber == 5017)))
            {
                System.IO.File.Delete(NodeLockedLicenseSettings.LicenseDirectory);
                return (true);
            }
            return (false);
        }









        /// <summary>
        /// Returns true both after saving a re-signed copy and after deleting the local file
        /// because the server reports the license deactivated.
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
            if (!(base.RefreshLicense(licenseService, ref newLicenseFileContents)))
            {
                // The local file is removed, but this object's in-memory license data is left as
                // it was.
                if ((LastError.ExtendedErrorNumber == 5010) || (LastError.ExtendedErrorNumber == 5015) || (LastError.ExtendedErrorNumber == 5016) || (LastError.ExtendedErrorNumber == 5017))
                { // The license has been deactivated ( by the license holder or a PowerSurfacing staff member).
                    System.IO.File.Delete(NodeLockedLicenseSettings.LicenseDirectory);
                    return (true);
                }
                return (false);
            }
            if (!(this.SaveLicenseFile(newLicenseFileContents)))
            {
                return (false);
            }
            return (true);
        }







        /// <summary>
        /// Creates or overwrites the file at LicenseDirectory. Any exception becomes LicenseError
        /// 9201 with the exception attached, and false is returned.
        /// </summary>
        internal bool SaveLicenseFile(string pSignedLicense)
        {
            // Save the license to disk
            string licFile = NodeLockedLicenseSettings.LicenseDirectory;
            try
            {
                System.IO.File.WriteAllText(NodeLockedLicenseSettings.LicenseDirectory, pSignedLicense);
            }
            catch (System.Exception ex)
            {
                this.LastError = new LicenseError(9201, ex);
                return (false);
            }
            return (true);
        }







        /// <summary>
        /// Returns false for a short LicenseDirectory, may refresh from the server, then runs the
        /// clock and product validators. This class uses no system-identifier validator here.
        /// </summary>
        internal bool ValidateLicense()
        {
            // A LicenseDirectory of 36 characters or fewer fails validation at once, without
            // setting LastError.
            if (NodeLockedLicenseSettings.LicenseDirectory.Length > 36)
            {
                if (this.LicenseRequiresVerifying)
                {
                    // A failed refresh is tolerated while only LicenseRequiresVerifying is due.
                    // With MaxOfflineDays 30, DefaultAllowance 0 and 40 days elapsed, the freeware
                    // check is false and validation goes on with the local data.
                    if (!(this.RefreshLicenseFile()))
                    {
                        // Fails only when the freeware allowance has also run out or
                        // AllowsOfflineUse is set. LastError then keeps whatever the refresh
                        // attempt left in it.
                        if (FreewareLicenseRequiresVerifying)
                        { // expire it by quitting
                            return (false);
                        }
                    }
                }
                SystemValidation[] validators = new SystemValidation[] {
                    new SystemClockValidation(),
                    new LicenseProductValidation(this, ThisProductID)
                };
                // Stops at the first validator that fails and copies its LastError, so
                // GetErrorDescription can report it.
                foreach (SystemValidation validator in validators)
                {
                    if (!(validator.Validate()))
                    {
                        LastError = validator.LastError;
                        return (false);
                    }
                }
                // Done verifying license
                return (true);
            }
            else
            {
                return (false);
            }
        }


       





        /// <summary>
        /// Every message starts with an error number and the StringResources 10461 text. Code 9102
        /// is the exception: it shows the extended number followed by the library's web-service
        /// message for it.
        /// </summary>
        internal string GetErrorDescription()
        {
            System.Text.StringBuilder refusalReason = new System.Text.StringBuilder();

            switch (LastError.ErrorNumber)
            {
                case 9102:
                    refusalReason.Append(LastError.ExtendedErrorNumber);
                    refusalReason.Append(StringResources.GetString(10461));
                    refusalReason.Append(com.softwarekey.Client.Licensing.LicenseError.GetWebServiceErrorMessage(LastError.ExtendedErrorNumber));
                    break;
                case 9200:
                    refusalReason.Append(LastError.ErrorNumber);
                    refusalReason.Append(StringResources.GetString(10461));
                    refusalReason.Append(StringResources.GetString(10466));
                    break;
                case 9225:
                    refusalReason.Append(LastError.ErrorNumber);
                    refusalReason.Append(StringResources.GetString(10461));
                    // The wording chosen for error 9225 depends on whether the license is a
                    // Subscription.
                    refusalReason.Append(LicenseProductOption.ProductOptionType.Subscription == ProductOption.OptionType ? StringResources.GetString(15452) : StringResources.GetString(15427));
                    refusalReason.Append(StringResources.GetString(15465));
                    break;
                case 9202:
                    refusalReason.Append(LastError.ErrorNumber);
                    refusalReason.Append(StringResources.GetString(10461));
                    // For error 9202, a Maintenance license gets a fixed message and skips the
                    // start-date text below.
                    if (LicenseProductOption.ProductOptionType.Maintenance == ProductOption.OptionType)
                    {
                        refusalReason.Append(StringResources.GetString(15504));
                        break;
                    }
                    refusalReason.Append(StringResources.GetString(10553));
                    DateTime dateStart = EffectiveStartDate.ToLocalTime();
                    // Days truncates toward zero, so a start 3.4 days after today's midnight gives
                    // 3 and a start later today gives 0.
                    int daysUntilStart = ((TimeSpan)(dateStart.Subtract(DateTime.Now.Date))).Days; // subtract today's date, so we are getting now at midnight
                    // More than 1 day shows the long date and the count; exactly 1 uses a fixed
                    // phrase; 0 or less shows the start time of day.
                    if (1 < daysUntilStart)
                    {
                        refusalReason.Append(dateStart.ToLongDateString() + StringResources.GetString(10610) + daysUntilStart + StringResources.GetString(10615));
                    }
                    else if (1 == daysUntilStart)
                    {
                        refusalReason.Append(StringResources.GetString(10630));
                    }
                    else
                    {
                        refusalReason.Append(dateStart.ToShortTimeString() + StringResources.GetString(10649));
                    }
                    break;
                case 9203:
                    refusalReason.Append(LastError.ErrorNumber);
                    refusalReason.Append(StringResources.GetString(10461));
                    refusalReason.Append(StringResources.GetString(10664));
                    break;
                // Any other error number falls back to LastError's own text.
                default:
                    refusalReason.Append(LastError.ErrorNumber);
                    refusalReason.Append(StringResources.GetString(10461));
                    refusalReason.Append(LastError.ToString());
                    break;
            }
            return (refusalReason.ToString());
        }





        /// <summary>
        /// When pIsValid is false, only the error description is returned and none of the license
        /// details are shown.
        /// </summary>
        internal string GetLicenseDescription(bool pIsValid)
        {
            System.Text.StringBuilder LicenseString = new System.Text.StringBuilder();

            if (pIsValid)
            {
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
                // Below 1 day the expiry time of day is shown; from 1 up to 2 days a fixed phrase
                // is used; otherwise the date plus the whole-day count, so 5.9 days prints 5.
                if ((LicenseTypes)LicenseTypes.TimeLimited == TypeOfLicense || (LicenseTypes)LicenseTypes.FullNonExpiring == TypeOfLicense)
                {
                    DateTime dateExpiry = this.EffectiveEndDate.ToLocalTime();
                    TimeSpan daysUntilExpiry = ((TimeSpan)(dateExpiry.Subtract(DateTime.Now.Date))); // subtract today's date, so we are getting now at midnight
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
                // The customer block always follows on a new line after the type, option and
                // expiry text.
                LicenseString.Append(System.Environment.NewLine + GetCustomerInfo());
            }
            else
            {
                LicenseString.Append(this.GetErrorDescription()); // Print the rejection reason
            }
            return (LicenseString.ToString());
        }

        /// <summary>
        /// Builds the customer text from first name, last name and company, skipping any value that
        /// is empty or equals StringResources 6226. It then adds a line with the license ID and
        /// product name, plus a note for test licenses.
        /// </summary>
        internal string GetCustomerInfo()
        {
            System.Text.StringBuilder LicenseString = new System.Text.StringBuilder();

            if (Customer.FirstName != "")
            {
                if (Customer.FirstName != StringResources.GetString(6226))
                {
                    LicenseString.Append(StringResources.GetString(6251));
                    LicenseString.Append(Customer.FirstName);
                }
            }
            if (Customer.LastName != "")
            {
                if (Customer.LastName != StringResources.GetString(6226))
                {
                    // The opening text 6282 goes in only when nothing has been appended yet. So if
                    // the first name was skipped, the last name or company still gets it, and
                    // after a first name it is never added.
                    if (LicenseString.ToString() == "")
                    {
                        LicenseString.Append(StringResources.GetString(6282));
                    }
                    LicenseString.Append(StringResources.GetString(6311));
                    LicenseString.Append(Customer.LastName);
                }
            }
            if (Customer.CompanyName != "")
            {
                if (Customer.CompanyName != StringResources.GetString(6226))
                {
                    if (LicenseString.ToString() == "")
                    {
                        LicenseString.Append(StringResources.GetString(6282));
                    }
                    LicenseString.Append(StringResources.GetString(6311));
                    // The company name is wrapped between StringResources 6314 and 6317 after the
                    // 6311 separator.
                    LicenseString.Append(StringResources.GetString(6314) + Customer.CompanyName + StringResources.GetString(6317));
                }
            }
            // A blank line separates the name block from the license line only when at least one
            // name part was written.
            if (LicenseString.ToString() != "")
            {
                LicenseString.Append(System.Environment.NewLine);
            }
            LicenseString.AppendLine(StringResources.GetString(15673) + LicenseID + StringResources.GetString(6311) + Product.ProductName);
            // Test licenses get an extra blank line and a notice after the license line.
            if (IsTestLicense)
            {
                LicenseString.AppendLine();
                LicenseString.AppendLine(StringResources.GetString(15698));
            }
            return (LicenseString.ToString());
        }

        /// <summary>
        /// Trigger codes 1, 6, 18 and 28 map to FullNonExpiring, and 10, 11 and 29 map to
        /// TimeLimited. Every other code maps to Unlicensed.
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
    #endregion class PowerSurfacingNetworkLicense : License
}
