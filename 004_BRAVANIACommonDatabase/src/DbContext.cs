/*
 * Holds the entity sets and relationship rules for an SQLCipher-encrypted SQLite database. Each
 * constructor first switches SQLitePCL to the SQLCipher provider once per process, so the native
 * engine is in place before any connection opens. When the caller supplies no configured options,
 * OnConfiguring uses DatabaseManager.connectionString. OnModelCreating then sets column defaults,
 * two unique composite indexes and cascade deletes, so removing a parent record also removes the
 * rows that hang off it.
 */
using Microsoft.EntityFrameworkCore;
using SQLitePCL;

namespace BRAVANIA.Common.Database
{
    // ============= DbContext Configuration =============

    /// <summary>
    /// Entity Framework DbContext for SQLCipher encrypted database
    /// </summary>
    public class DbContext : Microsoft.EntityFrameworkCore.DbContext
    {
        // Parameterless constructor for DI
        public DbContext() 
        {
            // Runs before any query, so the SQLCipher provider is already set when EF Core first
            // opens a connection.
            InitializeSQLitePCL();
        }

        // Options constructor
        public DbContext(DbContextOptions<DbContext> options)
            : base(options)
        {
            InitializeSQLitePCL();
        }

        public virtual DbSet<EFDeviceModel> Devices { get; set; }
        public virtual DbSet<EFSubscriptionModel> Subscriptions { get; set; }
        public virtual DbSet<RelDevicesSubscription> DevicesSubscriptions { get; set; }
        public virtual DbSet<EFRelAlarmInVideo> RelAlarmInVideos { get; set; }
        public virtual DbSet<EFRelChannelSelection> RelChannelSelections { get; set; }
        public virtual DbSet<EFLicenseModel> Licenses { get; set; }
        public virtual DbSet<EFLicenseQuota> LicenseQuota { get; set; }
        public DbSet<EFServerModel> Servers { get; set; }

        /// <summary>
        /// Guards _isConfigured so that contexts created at once on several threads set up the
        /// native provider only once.
        /// </summary>
        private static readonly object _configLock = new object();
        private static bool _isConfigured = false;

        public static void InitializeSQLitePCL()
        {
            lock (_configLock)
            {
                // Later calls skip this block, so SetProvider runs only for the first context in
                // the process.
                if (!_isConfigured)
                {

                    Batteries_V2.Init();
                    // Replaces the provider chosen by Init with the SQLite3 Multiple Ciphers build,
                    // so database files are opened through the encrypting engine.
                    raw.SetProvider(new SQLite3Provider_sqlite3mc());

                    _isConfigured = true;
                }
            }
        }


        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Options already configured by the caller win; otherwise the shared connection string
            // is used.
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder
                    .UseSqlite(DatabaseManager.connectionString, options =>
                    {
                        // A command that runs longer than 30 seconds is aborted with a timeout
                        // error.
                        options.CommandTimeout(30);
                    })
                    .EnableSensitiveDataLogging(false)
                    .EnableDetailedErrors(false);
            }
        }


        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<EFDeviceModel>(entity =>
            {
                // EF Core leaves a column out of the INSERT when the property holds its CLR
                // default, so the database default fills it.
                entity.Property(e => e.IsDisconnected).HasDefaultValue(0);

                // Deleting a device removes its subscription links and alarm input video rows, and
                // those rows in turn remove their channel selections.
                entity.HasMany(e => e.RelDevicesSubscriptions)
                    .WithOne(d => d.IDDeviceNavigation)
                    .HasForeignKey(d => d.IDDevice)
                    .OnDelete(DeleteBehavior.Cascade);

                entity.HasMany(e => e.RelAlarmInVideos)
                    .WithOne(d => d.IDDeviceNavigation)
                    .HasForeignKey(d => d.IDDevice)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<EFSubscriptionModel>(entity =>
            {
                // Deleting a subscription removes its device links but leaves the devices.
                entity.HasMany(e => e.RelDevicesSubscriptions)
                    .WithOne(d => d.IDSubscriptionNavigation)
                    .HasForeignKey(d => d.IDSubscription)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<RelDevicesSubscription>(entity =>
            {
                // A new link whose IsSubscribed still holds its CLR default is inserted without
                // that column, so the database stores 1.
                entity.Property(e => e.IsSubscribed).HasDefaultValue(1);

                entity.HasOne(d => d.IDDeviceNavigation)
                    .WithMany(p => p.RelDevicesSubscriptions)
                    .HasForeignKey(d => d.IDDevice)
                    .OnDelete(DeleteBehavior.Cascade);

                entity.HasOne(d => d.IDSubscriptionNavigation)
                    .WithMany(p => p.RelDevicesSubscriptions)
                    .HasForeignKey(d => d.IDSubscription)
                    .OnDelete(DeleteBehavior.Cascade);

                // Allows at most one link per device and subscription: adding device 5 with
                // subscription 2 a second time makes SaveChanges fail.
                entity.HasIndex(e => new { e.IDDevice, e.IDSubscription })
                    .IsUnique();
            });

            modelBuilder.Entity<EFRelAlarmInVideo>(entity =>
            {
                entity.Property(e => e.NumAnalogChannels).HasDefaultValue(0);
                entity.Property(e => e.NumIPChannels).HasDefaultValue(0);

                entity.HasOne(d => d.IDDeviceNavigation)
                    .WithMany(p => p.RelAlarmInVideos)
                    .HasForeignKey(d => d.IDDevice)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<EFRelChannelSelection>(entity =>
            {
                entity.Property(e => e.IsSelected).HasDefaultValue(0);

                entity.HasOne(d => d.IDAlarmInVideoNavigation)
                    .WithMany(p => p.RelChannelSelections)
                    .HasForeignKey(d => d.IDAlarmInVideo)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<EFLicenseModel>(entity =>
            {
                entity.Property(e => e.HasAutomaticUpdates).HasDefaultValue(0);
            });

            modelBuilder.Entity<EFLicenseQuota>(entity =>
            {
                // A quota key may appear under many licenses but only once under each.
                entity.HasIndex(e => new { e.IDLicense, e.QuotaKey })
                    .IsUnique();

                // Deleting a license removes all its quotas.
                entity.HasOne(d => d.IDLicenseNavigation)
                    .WithMany(p => p.LicenseQuotas)
                    .HasForeignKey(d => d.IDLicense)
                    .OnDelete(DeleteBehavior.Cascade);
            });
        }
    }
}
