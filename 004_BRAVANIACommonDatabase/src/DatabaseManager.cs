/*
 * Owns the encrypted database file: where it lives, the connection string with the key from
 * Global.GetGlobalConfig("Database_Access"), the lock shared by every database call, creation of
 * the file and its tables, backups, device subset export and import. The device, licence and
 * server-config calls are inherited from EntityFrameworkManager.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.IO;

namespace BRAVANIA.Common.Database
{
    public class DatabaseManager : EntityFrameworkManager
    {
        public static readonly object DatabaseLock = new object();
        public static string DATABASE_FILE = Path.Combine(Global.DATABASE_BASEDIR, "bravania.db");
        public static string connectionString => ConnectionStringFor(DATABASE_FILE);

        /// <summary>
        /// SQLCipher 4 format, as written by the SQLCipher provider the program used before.
        /// </summary>
        public static string ConnectionStringFor(string file)
        {
            return new SqliteConnectionStringBuilder
            {
                DataSource = $"file:{file}?cipher=sqlcipher&legacy=4",
                Password = Global.GetGlobalConfig("Database_Access")
            }.ToString();
        }

        /// <summary>
        /// Creates the file and its tables from the EF model when absent, with the subscription
        /// types that ExtractSubscriptionsFromViewModel writes. A wrong key throws here.
        /// </summary>
        public static void InitDB()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DATABASE_FILE));
            lock (DatabaseLock)
            {
                using var context = CreateContext();
                if (context.Database.EnsureCreated())
                {
                    foreach (var name in new[] { "ConnectionStatus", "AlarmIn", "HDDEvent", "VideoLoss", "VideoMasking", "MotionDetection", "LineCrossing", "EnterRegion", "Intrusion", "ExitRegion" })
                        context.Subscriptions.Add(new EFSubscriptionModel { SubscriptionName = name, Description = name });
                    context.SaveChanges();
                }
                // EnsureCreated leaves the file in WAL mode; in rollback journal mode every committed
                // row is in the file itself, so the backups and exports can copy it alone.
                context.Database.ExecuteSqlRaw("PRAGMA journal_mode=DELETE;");
            }
            Initialize();
        }

        /// <summary>
        /// Copies the database into its own dated folder under backups_db, which the backup
        /// cleanup timer removes after Backup_Retention_Days.
        /// </summary>
        public static void BackupDB()
        {
            string folder = Path.Combine(Global.DATABASE_BASEDIR, "backups_db", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(folder);
            CopyDatabaseTo(Path.Combine(folder, Path.GetFileName(DATABASE_FILE)));
        }

        public static void UpdateTableDB(string table, string set, string where, params SqliteParameter[] parameters)
        {
            lock (DatabaseLock)
            {
                using var context = CreateContext();
                context.Database.ExecuteSqlRaw("UPDATE " + table + " SET " + set + " WHERE " + where, parameters);
            }
        }

        /// <summary>
        /// Stores the device's IsDisconnected flag, so a reconnect by the user survives a restart.
        /// </summary>
        public static void SaveDeviceIsConnecting(object deviceViewModel)
        {
            var type = deviceViewModel.GetType();
            UpdateTableDB("t_devices", "IsDisconnected = @disc", "IDDevice = @id",
                new SqliteParameter("@disc", (bool)type.GetProperty("IsDisconnected").GetValue(deviceViewModel) ? 1 : 0),
                new SqliteParameter("@id", type.GetProperty("IDDevice").GetValue(deviceViewModel)));
        }

        /// <summary>
        /// Returns the connection string that GatewayManager reads the devices of an exported
        /// database file with.
        /// </summary>
        public static string PrepareImportDatabase(string inputPath)
        {
            return ConnectionStringFor(inputPath);
        }

        /// <summary>
        /// Writes a copy of the database holding only the given devices; their subscriptions and
        /// video matrix stay, the rows of the others go with them by cascade.
        /// </summary>
        public static void ExportDeviceSubsetToFile(string path, List<int> deviceIds)
        {
            CopyDatabaseTo(path);
            using var context = CreateContext(ConnectionStringFor(path));
            context.Devices.Where(d => !deviceIds.Contains(d.IDDevice)).ExecuteDelete();
        }

        public static void DeleteDeviceDB(int deviceId)
        {
            DeleteDevice(deviceId);
        }

        private static void CopyDatabaseTo(string path)
        {
            lock (DatabaseLock)
            {
                File.Copy(DATABASE_FILE, path, true);
            }
        }
    }
}
