/*
 * Moves the device list between the application and files. It exports the encrypted device
 * configuration as a zip archive or copies the database file, and it imports such an archive,
 * such a database file or a semicolon-separated text file into DeviceViewModel objects. Every
 * public method catches and logs its own exceptions, so a failed export gives the caller no sign
 * and a failed import returns an empty or partly filled collection.
 */
using TorraTra.Helpers;
using TorraTra.ViewModel;
using ProtoBuf;
using System;
using System.IO;
using System.IO.Compression;
using BRAVANIA;
using BRAVANIA.Common.Database;
using BRAVANIA.Services.Interfaces;

namespace TorraTra.Services
{
    public static class ImportExportManager
    {
        private static readonly String ENCRYPT_DEV_FILE_NAME = "enc_device.cfg";
        private static readonly String DEV_FILE_NAME = "device.cfg";
        /// <summary>
        /// The configuration folder sits under the common application data directory, with the
        /// manufacturer and the product name as subfolders.
        /// </summary>
        private static readonly String DEV_FILE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.MANUFACTURER, Global.PRODUCT_NAME, "cfg");

        /// <summary>
        /// Zips enc_device.cfg, which is already encrypted, as it currently is on disk. An existing
        /// file at aPath is deleted first, because the archive is opened in Create mode.
        /// </summary>
        public static void DeviceListToBravaniaFile(String aPath)
        {
            try
            {
                File.Delete(aPath);
                using (ZipArchive zip = ZipFile.Open(aPath, ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(Path.Combine(DEV_FILE_PATH, ENCRYPT_DEV_FILE_NAME), ENCRYPT_DEV_FILE_NAME);
                }
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error("ImportExportManager | DeviceListToBravaniaFile", e);
            }

        }

        public static void DeviceListToDbFile(String aPath)
        {
            try
            {
                File.Copy(DatabaseManager.DATABASE_FILE, aPath, true);
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error("ImportExportManager | DeviceListToDbFile", e);
            }
        }

        /// <summary>
        /// BRAVANIA selects the archive reader, DB reads the devices of the database file and CSV
        /// goes to the text parser.
        /// </summary>
        public static SynchronizedObservableCollection<DeviceViewModel> FileToDeviceList(FILETYPE aFiletype, String aPath, IEncryptionService encryptionService)
        {
            SynchronizedObservableCollection<DeviceViewModel> bravaniaDevicesList = new SynchronizedObservableCollection<DeviceViewModel>();
            try
            {
                if (aFiletype == FILETYPE.BRAVANIA)
                {
                    bravaniaDevicesList = BravaniaFileToDeviceList(aPath, encryptionService);
                }
                else if (aFiletype == FILETYPE.DB)
                {
                    foreach (var row in DatabaseManager.GetAllDevices(DatabaseManager.PrepareImportDatabase(aPath)))
                    {
                        bravaniaDevicesList.Add(new DeviceViewModel($"{row["FriendlyName"]}", $"{row["DeviceID"]}", $"{row["IPAddr"]}", Convert.ToInt32(row["Port"]),
                            $"{row["Username"]}", $"{row["Password"]}", $"{row["Group"]}", $"{row["Notes"]}", Convert.ToInt32(row["RTSPPort"]), $"{row["SecretKey"]}", false, 0)
                        { Vendor = $"{row["Vendor"]}" });
                    }
                }
                else
                {
                    bravaniaDevicesList = CsvFileToDeviceList(aPath);
                }
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error("ImportExportManager | FileToDeviceList", e);
            }

            return bravaniaDevicesList;
        }

        private static SynchronizedObservableCollection<DeviceViewModel> BravaniaFileToDeviceList(String aPath, IEncryptionService encryptionService)
        {
            SynchronizedObservableCollection<DeviceViewModel> bravaniaDevicesList = new SynchronizedObservableCollection<DeviceViewModel>();
            // The extraction folder sits next to the archive, so 'D:\list.bravania' extracts into
            // 'D:\list.bravania_dir'.
            string tmpPath = string.Format("{0}_dir", aPath);
            try
            {
                // A leftover folder from an earlier run is removed first, because extraction fails
                // if the entry files already exist.
                if (Directory.Exists(tmpPath))
                {
                    Directory.Delete(tmpPath, true);
                }

                ZipFile.ExtractToDirectory(aPath, tmpPath);

                string encDevPath = Path.Combine(tmpPath, ENCRYPT_DEV_FILE_NAME);
                string devPath = Path.Combine(tmpPath, DEV_FILE_NAME);

                // Writes the decrypted device.cfg beside the encrypted entry using the shared key;
                // the protobuf-net stream is then read from that plain file.
                encryptionService.DecryptFile(encDevPath, devPath, Global.SHARED_KEY);

                using (var file = File.OpenRead(devPath))
                {
                    bravaniaDevicesList = Serializer.Deserialize<SynchronizedObservableCollection<DeviceViewModel>>(file);
                }
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error("ImportExportManager | BravaniaFileToDeviceList", e);
            }

            // This cleanup runs after the catch, so the extracted and decrypted files are removed
            // on success and on failure alike.
            if (Directory.Exists(tmpPath))
            {
                Directory.Delete(tmpPath, true);
            }

            return bravaniaDevicesList;
        }

        private static SynchronizedObservableCollection<DeviceViewModel> CsvFileToDeviceList(String aPath)
        {
            SynchronizedObservableCollection<DeviceViewModel> bravaniaDevicesList = new SynchronizedObservableCollection<DeviceViewModel>();
            try
            {
                using (StreamReader sr = new StreamReader(aPath))
                {
                    bool firstLine = true;

                    while (!sr.EndOfStream)
                    {
                        // Fields are split on ';' with no quoting, so a value that contains a
                        // semicolon shifts every later field.
                        string[] aDevice = sr.ReadLine().Split(';');

                        if (firstLine)
                        {
                            firstLine = false;
                            // The first line is dropped only if its first field contains 'Nombre'
                            // in any letter case; any other first line is imported as data.
                            if (aDevice.Length > 0 && aDevice[0].IndexOf("Nombre", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                continue;
                            }
                        }

                        // Columns 6 to 8 are optional. A row of exactly six fields gets 0, an
                        // empty string and the group '<IMPORTED>', and a non-numeric column 6 also
                        // becomes 0.
                        string secretKey = aDevice.Length > 7 ? aDevice[7] : string.Empty;
                        int rtspPort = aDevice.Length > 6 && int.TryParse(aDevice[6], out int parsedRtspPort)
                            ? parsedRtspPort
                            : 0;
                        string group = aDevice.Length > 8 && !string.IsNullOrWhiteSpace(aDevice[8])
                            ? aDevice[8]
                            : "<IMPORTED>";

                        // Columns 0 to 5 are required and column 3 must be an integer. A shorter
                        // or non-numeric row throws, which ends the loop, and the devices already
                        // added are still returned.
                        bravaniaDevicesList.Add(new DeviceViewModel(
                            aDevice[0],
                            aDevice[1],
                            aDevice[2],
                            Convert.ToInt32(aDevice[3]),
                            aDevice[4],
                            aDevice[5],
                            group,
                            string.Empty,
                            rtspPort,
                            secretKey,
                            false,
                            0));
                    }
                }
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error("ImportExportManager | CsvFileToDeviceList", e);
            }

            return bravaniaDevicesList;
        }

        public enum FILETYPE
        {
            CSV,
            BRAVANIA,
            DB
        }
    }
}
