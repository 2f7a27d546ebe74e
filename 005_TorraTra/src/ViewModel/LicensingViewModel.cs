/*
 * Validates the application's licence and applies its contents to the running program, exposing
 * the results as bindable properties. ValidateLicense is the entry point; CreateLicense first
 * writes a key file through the key generator and then calls it. Validation asks the validator
 * online and caches the result in the database. If the server fails, or the error is not a
 * ValidationException, it falls back to the cached copy. ProcessLicenseInfo then copies quotas
 * into the device manager, the global configuration and this object, and starts a static daily
 * timer that warns when expiry is at most seven days away. Validator events, subscribed once per
 * instance, re-run validation or invalidate the licence and flip RestartApplication.
 */
using FluentResults;
using Link.Licensing;
using Link.Licensing.Model.Exceptions;
using Link.Licensing.Model.Models;
using Link.Licensing.Model.Models.Events;
using TorraTra.Services;
using BRAVANIA;
using BRAVANIA.Common.Database;
using BRAVANIA.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows;

namespace TorraTra.ViewModel;

public class LicensingViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Assigned as app key when the licence lacks either the appKey or the secretKey quota.
    /// </summary>
    public static readonly string FAKE_APPKEY = string.Empty;

    /// <summary>
    /// Assigned as secret key under the same condition as FAKE_APPKEY.
    /// </summary>
    public static readonly string FAKE_SECRETKEY = string.Empty;

    private readonly IDeviceManager deviceManager;

    private readonly IFilesService filesService;

    /// <summary>
    /// Guards only the one-time subscription to the validator's events.
    /// </summary>
    private readonly object licenseEventsLock = new object();

    /// <summary>
    /// Set once the three event handlers are attached, so repeated validations never attach them
    /// twice.
    /// </summary>
    private bool licenseEventsSubscribed;

    public enum ValidationExceptionResponse
    {
        VALID,
        DISABLED_LICENSE,
        EXPIRED_LICENSE,
        MISSING_LICENSE_KEY,
        TAMPERED_LICENSE,
        INVALID_LICENSE_NUMBER,
        LICENSE_ACTIVATIONS_LIMIT_REACHED,
        VALIDATION_SERVER_EXCEPTION,
        GENERATION_KEY_LICENSE_ERROR,
        VALIDATION_ERROR,
        DATE_TAMPERED,
        ONLINE_VALIDATION_DEADLINE_REACHED
    }

    private ILicenseKeyGenerator theLicenseKeyGenerator;

    private ILicenseValidator theLicenseValidator;

    /// <summary>
    /// Static, so one expiration timer is shared by every instance; LicenseChecker disposes the
    /// previous one before creating a new one.
    /// </summary>
    private static Timer theExpirationTimer;

    private bool theLicenseIsValid = true;

    private bool theRestartApplication = true;

    private string theLicenseKey;

    private string theAppkey;

    private string theSecretKey;

    private DateTime theExpirationTimestamp;

    private DateTime theExpirationDate;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChangedEventHandler? propertyChanged = this.PropertyChanged;
        if (propertyChanged != null)
        {
            propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Leaves all four dependencies null, so the validation methods need the other constructor.
    /// </summary>
    public LicensingViewModel()
    {
    }

    public LicensingViewModel(ILicenseKeyGenerator theLicenseKeyGenerator,
        ILicenseValidator theLicenseValidator,
        IDeviceManager deviceManager,
        IFilesService filesService)
    {
        this.theLicenseKeyGenerator = theLicenseKeyGenerator;
        this.theLicenseValidator = theLicenseValidator;
        this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        this.filesService = filesService ?? throw new ArgumentNullException(nameof(filesService));
    }

    /// <summary>
    /// Raises PropertyChanged on every set, even when the value is unchanged.
    /// </summary>
    public bool LicenseIsValid
    {
        get => theLicenseIsValid;
        set
        {
            theLicenseIsValid = value;
            OnPropertyChanged(nameof(LicenseIsValid));
        }
    }

    public bool RestartApplication
    {
        get => theRestartApplication;
        set
        {
            theRestartApplication = value;
            OnPropertyChanged(nameof(RestartApplication));
        }
    }

    public string LicenseKey
    {
        get => theLicenseKey;
        set
        {
            if (theLicenseKey != value)
            {
                theLicenseKey = value;
                OnPropertyChanged(nameof(LicenseKey));
            }
        }
    }

    public string AppKey
    {
        get => theAppkey;
        set
        {
            if (theAppkey != value)
            {
                theAppkey = value;
                OnPropertyChanged(nameof(AppKey));
            }
        }
    }

    public string SecretKey
    {
        get => theSecretKey;
        set
        {
            if (theSecretKey != value)
            {
                theSecretKey = value;
                OnPropertyChanged(nameof(SecretKey));
            }
        }
    }

    /// <summary>
    /// Plain auto-property: changes made by ProcessLicenseInfo raise no PropertyChanged.
    /// </summary>
    public ServerType CRATech { get; set; }

    public DateTime ExpirationTimestamp
    {
        get => theExpirationTimestamp;
        set
        {
            if (theExpirationTimestamp != value)
            {
                theExpirationTimestamp = value;
                OnPropertyChanged(nameof(ExpirationTimestamp));
            }
        }
    }

    public DateTime ExpirationDate
    {
        get => theExpirationDate;
        set
        {
            if (theExpirationDate != value)
            {
                theExpirationDate = value;
                OnPropertyChanged(nameof(ExpirationDate));
            }
        }
    }

    /// <summary>
    /// Checks run in order and the first matching type wins; any other ValidationException maps to
    /// VALIDATION_ERROR. The enum value is returned as int, matching the other public methods.
    /// </summary>
    public int GetEnumResponse(ValidationException ex)
    {
        if (ex is DisabledLicenseException) return (int)ValidationExceptionResponse.DISABLED_LICENSE;
        if (ex is ExpiredLicenseException) return (int)ValidationExceptionResponse.EXPIRED_LICENSE;
        if (ex is MissingLicenseKeyException) return (int)ValidationExceptionResponse.MISSING_LICENSE_KEY;
        if (ex is TamperedLicenseException) return (int)ValidationExceptionResponse.TAMPERED_LICENSE;
        if (ex is InvalidLicenseNumberException) return (int)ValidationExceptionResponse.INVALID_LICENSE_NUMBER;
        if (ex is LicenseActivationsLimitReachedException) return (int)ValidationExceptionResponse.LICENSE_ACTIVATIONS_LIMIT_REACHED;
        if (ex is ValidationServerException) return (int)ValidationExceptionResponse.VALIDATION_SERVER_EXCEPTION;
        if (ex is DateTamperedWithException) return (int)ValidationExceptionResponse.DATE_TAMPERED;
        if (ex is OnlineValidationDeadlineReachedException) return (int)ValidationExceptionResponse.ONLINE_VALIDATION_DEADLINE_REACHED;
        return (int)ValidationExceptionResponse.VALIDATION_ERROR;
    }

    /// <summary>
    /// A failed key generation returns GENERATION_KEY_LICENSE_ERROR without validating; on success
    /// the result is that of a normal validation, which deletes the licence files if it fails.
    /// </summary>
    public int CreateLicense()
    {
        var isLicenseGenerated = this.theLicenseKeyGenerator.GenerateLicenseKeyFile(LicenseKey);
        if (!isLicenseGenerated.IsSuccess)
        {
            return (int)ValidationExceptionResponse.GENERATION_KEY_LICENSE_ERROR;
        }

        return this.ValidateLicense();
    }

    /// <summary>
    /// Returns a ValidationExceptionResponse as int. With callbackActivated true, a failure leaves
    /// the licence files and LicenseIsValid untouched; event handlers use this so a background
    /// recheck cannot wipe the licence.
    /// </summary>
    public int ValidateLicense(bool callbackActivated = false)
    {
        // Returned unchanged when no licence file exists, in which case nothing is validated.
        int response = (int)ValidationExceptionResponse.MISSING_LICENSE_KEY;
        if (File.Exists(LicenseConstants.LICENSE_FILE))
        {
            try
            {
                // A malformed id throws here and ends up as VALIDATION_ERROR in the outer catch.
                Guid licenseId = Guid.Parse(LicenseConstants.LICENSE_ID_APP);
                // Attaches the handlers before the first Validate call, so validator events from
                // then on reach this object.
                EnsureLicenseEventsSubscribed();

                Version theVersion = Assembly.GetExecutingAssembly().GetName().Version;
                string executingVersion = $"{theVersion.Major}.{theVersion.Minor}.{theVersion.Build}";
                global::Link.Licensing.Model.Models.LicenseInfo licenseInfo = null;
                try
                {
                    string url = Global.GetGlobalConfig("License_Validation_Url");
                    licenseInfo = this.theLicenseValidator.Validate(licenseId, executingVersion, url);
                    // Caches the fresh result and then records the time of this online check.
                    SaveLicenseDatabase(licenseInfo);
                    DatabaseManager.LicenseUpdateLastCheck();
                }
                catch (Exception ex) when (ex is not ValidationException || ex is ValidationServerException)
                {
                    // The filter lets network or other non-validation errors, and
                    // ValidationServerException, fall back to the cached licence. Any other
                    // ValidationException, such as an expired or disabled licence, goes to the
                    // outer catch. The cache is used only when CheckLastLicenseUpdate returns
                    // true; otherwise licenseInfo stays null.
                    if (DatabaseManager.CheckLastLicenseUpdate())
                    {
                        licenseInfo = LoadLicenseFromDatabase();
                    }
                }

                // A null licenseInfo makes this throw, so the outer catch returns
                // VALIDATION_ERROR.
                ProcessLicenseInfo(licenseInfo);

                this.LicenseIsValid = true;
                response = (int)ValidationExceptionResponse.VALID;

                // must be the last one
                filesService.DeleteFile(LicenseConstants.LICENSE_INFO);
                return response;
            }
            catch (ValidationException ex)
            {
                // Maps the specific validation failure to its response code.
                response = GetEnumResponse(ex);
            }
            catch (Exception)
            {
                response = (int)ValidationExceptionResponse.VALIDATION_ERROR;
            }
        }

        // Reached on every failure path. Only a non-callback call deletes the licence files and
        // marks the licence invalid.
        if (!callbackActivated)
        {
            DeleteLicenseFiles();
            this.LicenseIsValid = false;
        }
        return response;
    }

    /// <summary>
    /// Double-checked lock: the unlocked test skips the lock once subscribed, and the second test
    /// stops two threads that both passed the first from subscribing twice.
    /// </summary>
    private void EnsureLicenseEventsSubscribed()
    {
        if (licenseEventsSubscribed) return;
        lock (licenseEventsLock)
        {
            if (licenseEventsSubscribed) return;
            this.theLicenseValidator.Events.LicenseExpiredEvent += LicenseExpiredEventHandler;
            this.theLicenseValidator.Events.LicenseNeedsValidationEvent += LicenseNeedsValidationEventHandler;
            this.theLicenseValidator.Events.LicenseValidationDeadlineEvent += LicenseValidationDeadlineEventHandler;
            licenseEventsSubscribed = true;
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, so a database problem never fails an otherwise successful
    /// online validation.
    /// </summary>
    private void SaveLicenseDatabase(LicenseInfo licenseInfo)
    {
        try
        {
            DatabaseManager.SaveLicenseInfo(
                licenseInfo.LicenseNumber,
                licenseInfo.HasAutomaticUpdates,
                (int)licenseInfo.Status,
                licenseInfo.ApplicationId.ToString(),
                licenseInfo.Secret,
                licenseInfo.ExpirationTimestamp,
                licenseInfo.NextValidationTimestamp,
                licenseInfo.LastValidationTimestamp,
                licenseInfo.MaxOnlineValidationTimestamp
            );

            // Flattens each quota into a Key/Value string pair; a null value is stored as "".
            var safeQuotas = new List<Dictionary<string, string>>();
            foreach (var quota in licenseInfo.Quotas)
            {
                safeQuotas.Add(new Dictionary<string, string>
                {
                    { "Key", quota.Key },
                    { "Value", quota.Value?.ToString() ?? "" }
                });
            }
            DatabaseManager.SaveLicenseQuotas(safeQuotas);
        }
        catch (Exception ex)
        {
            BRAVANIALogger.Debug("LicensingViewModel | SaveLicenseToDatabase", ex);
        }
    }

    /// <summary>
    /// Returns null when no cached row or no LicenseNumber entry exists, or when reading fails;
    /// ValidateLicense then treats the result as a validation error.
    /// </summary>
    private LicenseInfo LoadLicenseFromDatabase()
    {
        try
        {
            var info = DatabaseManager.GetLicenseInfo();
            if (info == null || !info.ContainsKey("LicenseNumber"))
                return null;

            var quotasList = DatabaseManager.GetLicenseQuotas();
            // A missing quota list is treated as empty.
            if (quotasList == null)
                quotasList = new List<Dictionary<string, string>>();

            // Select is deferred, so the stored dictionaries are read each time Quotas is
            // enumerated, not inside this try.
            var quotas = quotasList.Select(quotaDict => new Quota(
                quotaDict["Key"],
                quotaDict["Value"]
            ));

            // Null, DBNull, empty or unparseable values give null. RoundtripKind keeps the UTC or
            // offset kind of an ISO string such as "2030-01-01T00:00:00Z".
            DateTime? ParseDateTime(object value)
            {
                if (value == null || value == DBNull.Value) return null;
                string str = value.ToString();
                if (string.IsNullOrEmpty(str)) return null;
                if (DateTime.TryParse(str, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime result))
                    return result;
                return null;
            }

            // Missing text fields become "", and a null ApplicationId becomes Guid.Empty.
            var licenseInfo = new LicenseInfo
            {
                LicenseNumber = info["LicenseNumber"]?.ToString() ?? "",
                HasAutomaticUpdates = Convert.ToBoolean(info["HasAutomaticUpdates"]),
                Status = (LicenseStatus)Convert.ToInt32(info["Status"]),
                ApplicationId = Guid.Parse(info["ApplicationId"]?.ToString() ?? Guid.Empty.ToString()),
                Secret = info["Secret"]?.ToString() ?? "",
                ExpirationTimestamp = ParseDateTime(info["ExpirationTimestamp"]),
                NextValidationTimestamp = ParseDateTime(info["NextValidationTimestamp"]),
                LastValidationTimestamp = ParseDateTime(info["LastValidationTimestamp"]),
                MaxOnlineValidationTimestamp = ParseDateTime(info["MaxOnlineValidationTimestamp"]),
                Quotas = quotas
            };

            return licenseInfo;
        }
        catch (Exception ex)
        {
            BRAVANIALogger.Debug("LicensingViewModel | LoadLicenseFromDatabase", ex);
            return null;
        }
    }

    /// <summary>
    /// Applies the licence: allowed brands, queue credentials, app keys, server technology and
    /// expiry.
    /// </summary>
    private void ProcessLicenseInfo(LicenseInfo licenseInfo)
    {
        var allowedVendors = licenseInfo.Quotas.FirstOrDefault(q => q.Key == "allowedBrands");
        if (allowedVendors != null)
        {
            // The allowedBrands quota holds a JSON string array, e.g. ["BrandA","BrandB"], and
            // each entry is switched on in AllowedBrands.
            var vendors = JsonSerializer.Deserialize<List<string>>(allowedVendors.Value.ToString());

            foreach (var vendor in vendors)
            {
                try
                {
                    // Each vendor is wrapped separately, so a brand the device manager rejects is
                    // logged and the rest are still enabled.
                    this.deviceManager.AllowedBrands[vendor] = true;
                }
                catch (Exception ex)
                {
                    BRAVANIALogger.Debug("New vendor not managed by BRAVANIA.", ex);
                }
            }
        }

        string awsAccessKeyId = licenseInfo.Quotas.FirstOrDefault(q => q.Key == "AWS_ACCESS_KEY_ID")?.Value?.ToString();
        string awsSecretAccessKey = licenseInfo.Quotas.FirstOrDefault(q => q.Key == "AWS_SECRET_ACCESS_KEY")?.Value?.ToString();
        string awsSqsQueueUrl = licenseInfo.Quotas.FirstOrDefault(q => q.Key == "AWS_SQS_QUEUE_URL")?.Value?.ToString();

        // Only non-blank values overwrite the global configuration; absent quotas leave existing
        // entries as they are.
        if (!string.IsNullOrWhiteSpace(awsAccessKeyId))
        {
            Global.configDictionary["AWS_ACCESS_KEY_ID"] = awsAccessKeyId;
        }
        if (!string.IsNullOrWhiteSpace(awsSecretAccessKey))
        {
            Global.configDictionary["AWS_SECRET_ACCESS_KEY"] = awsSecretAccessKey;
        }
        if (!string.IsNullOrWhiteSpace(awsSqsQueueUrl))
        {
            // Stored under SQS_QUEUE_URL, not under the quota's own name.
            Global.configDictionary["SQS_QUEUE_URL"] = awsSqsQueueUrl;
        }

        // Both quotas must be present, otherwise both keys fall back to the FAKE values together.
        if (licenseInfo.Quotas.FirstOrDefault(q => q.Key == "appKey") != null
            && licenseInfo.Quotas.FirstOrDefault(q => q.Key == "secretKey") != null)
        {
            // Writes the backing fields directly, so AppKey and SecretKey raise no PropertyChanged
            // here.
            this.theAppkey = licenseInfo.Quotas.FirstOrDefault(q => q.Key == "appKey")?.Value?.ToString() ?? "";
            this.theSecretKey = licenseInfo.Quotas.FirstOrDefault(q => q.Key == "secretKey")?.Value?.ToString() ?? "";
        }
        else
        {
            this.theAppkey = FAKE_APPKEY;
            this.theSecretKey = FAKE_SECRETKEY;
        }
        this.LicenseKey = licenseInfo.LicenseNumber;

        try
        {
            // A missing technology quota parses "" and, like an unknown name, throws
            // ArgumentException, selecting Manitou.
            this.CRATech = (ServerType)Enum.Parse(typeof(ServerType), licenseInfo.Quotas.FirstOrDefault(q => q.Key == "technology")?.Value.ToString() ?? "");
        }
        catch (ArgumentException)
        {
            this.CRATech = ServerType.Manitou;
        }


        // Without an expiry timestamp, no date is set and no warning timer is started.
        if (licenseInfo.ExpirationTimestamp != null)
        {
            this.ExpirationDate = (DateTime)licenseInfo.ExpirationTimestamp;
            this.LicenseChecker();
        }
    }

    /// <summary>
    /// Invalidates the licence immediately and flips RestartApplication, so listeners react to the
    /// change of value rather than to true or false.
    /// </summary>
    private void LicenseExpiredEventHandler(object? sender, EventArgs args)
    {
        DeleteLicenseFiles();
        LicenseIsValid = false;
        RestartApplication = !RestartApplication;
    }

    private void LicenseNeedsValidationEventHandler(object sender, EventArgs args)
    {
        // Skips revalidation only when the licence is valid, the info file is absent and
        // CheckLastLicenseUpdate returns true.
        if (LicenseIsValid && !File.Exists(LicenseConstants.LICENSE_INFO) && DatabaseManager.CheckLastLicenseUpdate())
        {
            return;
        }
        ValidateLicense(true);
    }

    private void LicenseValidationDeadlineEventHandler(object? sender, EventArgs args)
    {
        try
        {
            // Delete info file to force validation check
            if (File.Exists(LicenseConstants.LICENSE_INFO))
            {
                File.Delete(LicenseConstants.LICENSE_INFO);
            }

            // Validates in callback mode; any result other than VALID flips RestartApplication,
            // and exceptions are logged.
            if (ValidateLicense(true) != (int)ValidationExceptionResponse.VALID)
            {
                RestartApplication = !RestartApplication;
            }
        }
        catch (Exception e)
        {
            BRAVANIALogger.Debug("LicensingViewModel | LicenseValidationDeadlineEventHandler", e);
        }
    }

    /// <summary>
    /// Deletes the key file and then the info file; an error is logged, and if the first delete
    /// throws the second is not attempted.
    /// </summary>
    private void DeleteLicenseFiles()
    {
        try
        {
            filesService.DeleteFile(LicenseConstants.LICENSE_FILE);
            filesService.DeleteFile(LicenseConstants.LICENSE_INFO);
        }
        catch (Exception ex)
        {
            BRAVANIALogger.Debug("LicensingViewModel | DeleteLicenseFiles", ex);
        }
    }

    /// <summary>
    /// Replaces any running timer and counts the new one in Global.LOG_OPENED_THREADS;
    /// DisposeLicenseTimer reverses the count.
    /// </summary>
    private void LicenseChecker()
    {
        DisposeLicenseTimer();
        _ = Interlocked.Increment(ref Global.LOG_OPENED_THREADS);
        // Due time 0 and period 86,400,000 ms: the first check runs at once, then every 24 hours.
        theExpirationTimer = new Timer(this.ExpirationCallback, this, 0, 1000 * 60 * 60 * 24);
    }

    private void ExpirationCallback(object state)
    {
        // Reads ExpirationDate at each tick, so a later licence update is picked up by the running
        // timer.
        DateTime expirationDate = this.ExpirationDate;

        this.CheckLicenseExpiration(expirationDate);
    }

    private void CheckLicenseExpiration(DateTime expirationDate)
    {
        var now = DateTime.Now;
        // TimeSpan.Days truncates toward zero: 3 days 20 hours gives 3, 8 days gives no warning,
        // and a date 10 hours past still gives 0 and warns.
        int diff = (expirationDate - now).Days;
        if (diff >= 0 && diff <= 7)
        {
            MessageBox.Show(string.Format(Properties.Resources.LicensingValidationTime, diff), "TorraTra", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Decrements the thread counter only when a timer existed, keeping it paired with the
    /// increment in LicenseChecker.
    /// </summary>
    public void DisposeLicenseTimer()
    {
        if (theExpirationTimer != null)
        {
            theExpirationTimer.Dispose();
            theExpirationTimer = null;
            _ = Interlocked.Decrement(ref Global.LOG_OPENED_THREADS);
        }
    }
}
