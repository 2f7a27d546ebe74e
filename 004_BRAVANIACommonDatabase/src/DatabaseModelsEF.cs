/*
 * Maps a local SQLite schema onto Entity Framework Core entity classes through data annotations,
 * one class per table. A device owns alarm inputs, and each alarm input owns per-channel selection
 * rows. Devices meet subscriptions through a join row that carries its own flag. Licence rows own
 * key/value quota rows, while the server settings row stands alone. Flags are nullable integers
 * and timestamps are text, so no conversion to bool or DateTime happens at this layer.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRAVANIA.Common.Database
{
    /// <summary>
    /// One alarm input of a device, identified within that device by AlarmInNumber, together with
    /// optional analog and IP channel counts and the channel selection rows attached to it.
    /// </summary>
    [Table("rel_alarm_in_video")]
    public class EFRelAlarmInVideo
    {
        public EFRelAlarmInVideo()
        {
            // Starting with an empty set lets callers add selections to a new alarm input before
            // it is saved. EF Core fills this same collection when it loads the related rows.
            RelChannelSelections = new HashSet<EFRelChannelSelection>();
        }

        /// <summary>
        /// This is a single int key, so by EF Core convention its value is generated on insert. A
        /// new row left at 0 receives the database-assigned ID after SaveChanges.
        /// </summary>
        [Key]
        [Column("IDAlarmInVideo")]
        public int IDAlarmInVideo { get; set; }
        [Column("IDDevice")]
        public int IDDevice { get; set; }
        [Column("AlarmInNumber")]
        public int AlarmInNumber { get; set; }
        [Column("AlarmInName")]
        public string AlarmInName { get; set; }
        [Column("NumAnalogChannels")]
        public int? NumAnalogChannels { get; set; }
        [Column("NumIPChannels")]
        public int? NumIPChannels { get; set; }

        /// <summary>
        /// Virtual navigations let EF Core lazy-loading proxies override them when that feature is
        /// enabled. Otherwise they stay null until the related rows are loaded with Include or
        /// attached.
        /// </summary>
        public virtual EFDeviceModel IDDeviceNavigation { get; set; }
        public virtual ICollection<EFRelChannelSelection> RelChannelSelections { get; set; }
    }

    [Table("rel_channel_selection")]
    public class EFRelChannelSelection
    {
        [Key]
        [Column("IDChannelSelection")]
        public int IDChannelSelection { get; set; }
        [Column("IDAlarmInVideo")]
        public int IDAlarmInVideo { get; set; }
        [Column("ChannelIndex")]
        public int ChannelIndex { get; set; }
        /// <summary>
        /// A nullable int used as a flag, so null is a third state distinct from both 0 and 1, and
        /// readers have to choose how to treat it.
        /// </summary>
        [Column("IsSelected")]
        public int? IsSelected { get; set; }

        public virtual EFRelAlarmInVideo IDAlarmInVideoNavigation { get; set; }
    }

    [Table("t_devices")]
    public class EFDeviceModel
    {
        public EFDeviceModel()
        {
            // Both collections start empty so a new device can have subscriptions and alarm inputs
            // added before its first save.
            RelDevicesSubscriptions = new HashSet<RelDevicesSubscription>();
            RelAlarmInVideos = new HashSet<EFRelAlarmInVideo>();
        }

        [Key]
        [Column("IDDevice")]
        public int IDDevice { get; set; }
        [Column("DeviceID")]
        public string DeviceID { get; set; }
        [Column("FriendlyName")]
        public string FriendlyName { get; set; }
        [Column("IPAddr")]
        public string IPAddr { get; set; }
        [Column("Port")]
        public int? Port { get; set; }
        [Column("Username")]
        public string Username { get; set; }
        [Column("Password")]
        public string Password { get; set; }
        [Column("Vendor")]
        public string Vendor { get; set; }
        [Column("Group")]
        public string Group { get; set; }
        [Column("Notes")]
        public string Notes { get; set; }
        [Column("IsDisconnected")]
        public int? IsDisconnected { get; set; }
        [Column("RTSPPort")]
        public int? RTSPPort { get; set; }
        [Column("SecretKey")]
        public string SecretKey { get; set; }
        [Column("SerialNumber")]
        public string SerialNumber { get; set; }
        [Column("IsP2P")]
        public int? IsP2P { get; set; }

        public virtual ICollection<RelDevicesSubscription> RelDevicesSubscriptions { get; set; }
        public virtual ICollection<EFRelAlarmInVideo> RelAlarmInVideos { get; set; }
    }

    [Table("t_license")]
    public class EFLicenseModel
    {
        public EFLicenseModel()
        {
            LicenseQuotas = new HashSet<EFLicenseQuota>();
        }

        [Key]
        [Column("IDLicense")]
        public int IDLicense { get; set; }
        [Column("LicenseNumber")]
        public string LicenseNumber { get; set; }
        [Column("HasAutomaticUpdates")]
        public int? HasAutomaticUpdates { get; set; }
        [Column("Status")]
        public int? Status { get; set; }
        [Column("ApplicationId")]
        public string ApplicationId { get; set; }
        [Column("Secret")]
        public string Secret { get; set; }
        /// <summary>
        /// Timestamps are stored as plain strings, so EF Core does no date parsing, and any
        /// ordering or comparison on these columns inside a query works on text.
        /// </summary>
        [Column("ExpirationTimestamp")]
        public string ExpirationTimestamp { get; set; }
        [Column("NextValidationTimestamp")]
        public string NextValidationTimestamp { get; set; }
        [Column("LastValidationTimestamp")]
        public string LastValidationTimestamp { get; set; }
        [Column("MaxOnlineValidationTimestamp")]
        public string MaxOnlineValidationTimestamp { get; set; }
        [Column("LicenseLastCheck")]
        public string LicenseLastCheck { get; set; }

        public virtual ICollection<EFLicenseQuota> LicenseQuotas { get; set; }


    }

    [Table("t_license_quotas")]
    public class EFLicenseQuota
    {
        [Key]
        [Column("IDQuota")]
        public int IDQuota { get; set; }
        [Column("IDLicense")]
        public int IDLicense { get; set; }
        /// <summary>
        /// Quotas are free-form string pairs, so a numeric limit has to be parsed out of QuotaValue
        /// when it is read.
        /// </summary>
        [Column("QuotaKey")]
        public string QuotaKey { get; set; }
        [Column("QuotaValue")]
        public string QuotaValue { get; set; }

        /// <summary>
        /// Only this navigation names its foreign key by attribute, which binds it explicitly to
        /// the IDLicense column.
        /// </summary>
        [ForeignKey("IDLicense")]
        public virtual EFLicenseModel IDLicenseNavigation { get; set; }
    }

    /// <summary>
    /// Server, logging and recording-path settings, kept in a table with no navigation properties
    /// to other entities.
    /// </summary>
    [Table("t_server")]
    public class EFServerModel
    {
        [Key]
        [Column("IDServer")]
        public int IDServer { get; set; }
        [Column("ServerAddress")]
        public string ServerAddress { get; set; }
        [Column("ServerPort")]
        public int? ServerPort { get; set; }
        [Column("ServerGatewayID")]
        public int? ServerGatewayID { get; set; }
        [Column("ServerCommType")]
        public int? ServerCommType { get; set; }
        [Column("ServerTestID")]
        public string ServerTestID { get; set; }
        [Column("ServerTestFrequency")]
        public int? ServerTestFrequency { get; set; }
        [Column("LocalLogPath")]
        public string LocalLogPath { get; set; }
        [Column("LocalRecPath")]
        public string LocalRecPath { get; set; }
        [Column("SyslogEnabled")]
        public int? SyslogEnabled { get; set; }
        [Column("SelectedServer")]
        public int? SelectedServer { get; set; }
    }

    [Table("m_subscriptions")]
    public class EFSubscriptionModel
    {
        public EFSubscriptionModel()
        {
            RelDevicesSubscriptions = new HashSet<RelDevicesSubscription>();
        }

        [Key]
        [Column("IDSubscription")]
        public int IDSubscription { get; set; }
        /// <summary>
        /// SubscriptionName is the only property in these entities marked [Required].
        /// </summary>
        [Column("SubscriptionName")]
        [Required]
        public string SubscriptionName { get; set; }
        [Column("Description")]
        public string Description { get; set; }

        public virtual ICollection<RelDevicesSubscription> RelDevicesSubscriptions { get; set; }
    }
    /// <summary>
    /// A join entity between devices and subscriptions. It has its own surrogate key rather than a
    /// composite of IDDevice and IDSubscription, which lets each pair carry its own IsSubscribed
    /// flag.
    /// </summary>
    [Table("rel_devices_subscriptions")]
    public class RelDevicesSubscription
    {
        [Key]
        [Column("IDDeviceSubscription")]
        public int IDDeviceSubscription { get; set; }
        [Column("IDDevice")]
        public int IDDevice { get; set; }
        [Column("IDSubscription")]
        public int IDSubscription { get; set; }
        [Column("IsSubscribed")]
        public int? IsSubscribed { get; set; }

        public virtual EFDeviceModel IDDeviceNavigation { get; set; }
        public virtual EFSubscriptionModel IDSubscriptionNavigation { get; set; }
    }
}
