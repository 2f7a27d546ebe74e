/*
 * Finds the licence number. If a licence file is present, it asks the licence validator online;
 * when that throws, it falls back to a licence record stored in the database, but only when
 * DatabaseManager.CheckLastLicenseUpdate allows it. The database record is rebuilt into a full
 * LicenseInfo, though GetLicenseKey reads only its LicenseNumber. A null result means no usable
 * licence.
 */
using System;
using System.Linq;
using System.Reflection;
using Link.Licensing;

namespace TorraTra.Services
{
    public class LicenseManager
    {
        public LicenseManager()
        {

        }

        public static string GetLicenseKey(ILicenseValidator theLicenseValidator)
        {
            // Changes the process-wide current directory so that the relative LICENSE_FILE name
            // resolves against the application folder; this also affects any later relative path
            // in the process.
            System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            if (System.IO.File.Exists(LicenseConstants.LICENSE_FILE))
            {
                Guid _appId = Guid.Parse(LicenseConstants.LICENSE_ID_APP);
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                string _appVersion = $"{version.Major}.{version.Minor}.{version.Build}";
                try
                {
                    string _validationUrl = BRAVANIA.Global.GetGlobalConfig("License_Validation_Url");
                    // A null validation result yields null without reaching the fallback; only an
                    // exception leads to the catch.
                    return theLicenseValidator.Validate(_appId, _appVersion, _validationUrl)?.LicenseNumber;
                }
                catch (Exception)
                {
                    // Si estamos en el periodo de gracia se comprueba la licencia guardada en base de datos
                    if(BRAVANIA.Common.Database.DatabaseManager.CheckLastLicenseUpdate())
                        return LoadLicenseFromDatabase()?.LicenseNumber;
                }
            }
            return null;
        }

        private static Link.Licensing.Model.Models.LicenseInfo? LoadLicenseFromDatabase()
        {
            try
            {
                // Cargar datos de licencia desde la base de datos
                var licenseInfo = BRAVANIA.Common.Database.DatabaseManager.GetLicenseInfo();
                // A record without LicenseNumber counts as no licence; any other missing key
                // throws, and the catch turns that into null.
                if (licenseInfo == null || !licenseInfo.ContainsKey("LicenseNumber"))
                    return null;

                var quotas = BRAVANIA.Common.Database.DatabaseManager.GetLicenseQuotas();
                if(quotas == null)
                    quotas = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>();

                // This projection is deferred, so a quota dictionary that lacks Key or Value
                // throws only when Quotas is enumerated, outside this try.
                var quotasList = quotas.Select(quotaDict => new Link.Licensing.Model.Models.Quota(quotaDict["Key"], quotaDict["Value"]));

                return new Link.Licensing.Model.Models.LicenseInfo
                {
                    LicenseNumber = licenseInfo["LicenseNumber"]?.ToString() ?? "",
                    HasAutomaticUpdates = Convert.ToBoolean(licenseInfo["HasAutomaticUpdates"]),
                    Status = (Link.Licensing.Model.Models.LicenseStatus)Convert.ToInt32(licenseInfo["Status"]),
                    ApplicationId = Guid.Parse(licenseInfo["ApplicationId"]?.ToString() ?? Guid.Empty.ToString()),
                    Secret = licenseInfo["Secret"]?.ToString() ?? "",
                    ExpirationTimestamp = ParseDateTime(licenseInfo["ExpirationTimestamp"]),
                    NextValidationTimestamp = ParseDateTime(licenseInfo["NextValidationTimestamp"]),
                    LastValidationTimestamp = ParseDateTime(licenseInfo["LastValidationTimestamp"]),
                    MaxOnlineValidationTimestamp = ParseDateTime(licenseInfo["MaxOnlineValidationTimestamp"]),
                    Quotas = quotasList
                };
            }
            catch (Exception e)
            {
                BRAVANIA.BRAVANIALogger.Debug($"{nameof(ViewModel.LicensingViewModel)} | " + nameof(LoadLicenseFromDatabase), e);
                return null;
            }

            // This local helper treats null, DBNull and empty text as no value. RoundtripKind
            // keeps a trailing Z or an offset, so such values come back as UTC or local time
            // rather than unspecified.
            DateTime? ParseDateTime(object value)
            {
                if (value == null || value == DBNull.Value)
                    return null;

                string? strValue = value.ToString();
                if (string.IsNullOrEmpty(strValue))
                    return null;

                if (DateTime.TryParse(strValue, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime result))
                    return result;

                // Text that cannot be parsed also gives null rather than throwing.
                return null;
            }
        }
    }

    public static class LicenseConstants
    {
        public static readonly string LICENSE_FILE = "license.key";
        public static readonly string LICENSE_INFO = "license.info";
        public static readonly string LICENSE_ID_APP = "00000000-0000-0000-0000-000000000000";
    }
}
