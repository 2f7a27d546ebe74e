// Stand-in for the outside licence service library (Link.Licensing). The licence check stays in
// force: the validator refuses every licence and the key generator writes no key file, so nothing
// passes it. Only the members the program calls are here.
using FluentResults;
using Link.Licensing.Model.Exceptions;
using Link.Licensing.Model.Models;
using Link.Licensing.Model.Models.Events;

namespace Link.Licensing
{
    public interface ILicenseValidator
    {
        LicenseEvents Events { get; }
        LicenseInfo Validate(Guid applicationId, string applicationVersion, string validationUrl);
    }

    public interface ILicenseKeyGenerator
    {
        Result GenerateLicenseKeyFile(string licenseKey);
    }

    /// <summary>Result codes, in the order of LicensingViewModel.ValidationExceptionResponse.</summary>
    public static class LicenseValidationResult
    {
        public const int Valid = 0;
        public const int Disabled = 1;
        public const int Expired = 2;
        public const int InvalidKeyFile = 4;
        public const int InvalidLicense = 5;
        public const int MaximumActivationsReached = 6;
        public const int LicenseServerError = 7;
        public const int KeyFileError = 8;
        public const int CheckVersionFailed = 9;
        public const int DateTampered = 10;
        public const int OnlineValidationDeadlineReached = 11;
    }

    /// <summary>Refuses every licence: no licence service can be reached here.</summary>
    public sealed class LicenseValidator : ILicenseValidator
    {
        public LicenseEvents Events { get; } = new LicenseEvents();

        public LicenseInfo Validate(Guid applicationId, string applicationVersion, string validationUrl)
            => throw new InvalidLicenseNumberException($"Licence of application {applicationId} ({applicationVersion}) refused: no licence service at '{validationUrl}'.");
    }

    /// <summary>Generates no key: every key is refused before a file is written.</summary>
    public sealed class LicenseKeyGenerator : ILicenseKeyGenerator
    {
        public Result GenerateLicenseKeyFile(string licenseKey)
            => Result.Fail($"Licence key '{licenseKey}' refused: no licence service.");
    }
}

namespace Link.Licensing.Model.Models
{
    public enum LicenseStatus { Active, Disabled, Expired }

    public class Quota
    {
        public Quota(string key, object value) { Key = key; Value = value; }
        public string Key { get; }
        public object Value { get; }
    }

    public class LicenseInfo
    {
        public string LicenseNumber { get; set; }
        public bool HasAutomaticUpdates { get; set; }
        public LicenseStatus Status { get; set; }
        public Guid ApplicationId { get; set; }
        public string Secret { get; set; }
        public DateTime? ExpirationTimestamp { get; set; }
        public DateTime? NextValidationTimestamp { get; set; }
        public DateTime? LastValidationTimestamp { get; set; }
        public DateTime? MaxOnlineValidationTimestamp { get; set; }
        public IEnumerable<Quota> Quotas { get; set; } = [];
    }
}

namespace Link.Licensing.Model.Models.Events
{
    public class LicenseEvents
    {
        public event EventHandler LicenseExpiredEvent;
        public event EventHandler LicenseNeedsValidationEvent;
        public event EventHandler LicenseValidationDeadlineEvent;
    }
}

namespace Link.Licensing.Model.Exceptions
{
    public class ValidationException(string message) : Exception(message);
    public class DisabledLicenseException(string message) : ValidationException(message);
    public class ExpiredLicenseException(string message) : ValidationException(message);
    public class MissingLicenseKeyException(string message) : ValidationException(message);
    public class TamperedLicenseException(string message) : ValidationException(message);
    public class InvalidLicenseNumberException(string message) : ValidationException(message);
    public class LicenseActivationsLimitReachedException(string message) : ValidationException(message);
    public class ValidationServerException(string message) : ValidationException(message);
    public class DateTamperedWithException(string message) : ValidationException(message);
    public class OnlineValidationDeadlineReachedException(string message) : ValidationException(message);
}

