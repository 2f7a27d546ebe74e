/*
 * Cleans local scratch space: it deletes the files in the temporary video folder, creates that
 * folder on demand, and removes the temp subfolder of the log directory.
 */
using System.IO;
using BRAVANIA;

namespace TorraTra.Services
{
    public static class LocalStorageMaintenanceService
    {
        public static void PurgeVideoTempFolder()
        {
            try
            {
                if (!Directory.Exists(Global.VIDEO_TEMP_FOLDER))
                {
                    return;
                }

                // Only top-level files are deleted and subfolders stay. Attributes are reset so
                // that read-only files can be removed, and a file that still fails is skipped so
                // the rest are deleted.
                foreach (var file in Directory.GetFiles(Global.VIDEO_TEMP_FOLDER))
                {
                    try
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
            catch (IOException e)
            {
                // Only an IOException is logged here; other exceptions from listing the folder
                // reach the caller.
                BRAVANIALogger.Error("PurgeVideoFolder", e);
            }
        }

        public static void EnsureVideoFolderExists()
        {
            Directory.CreateDirectory(Global.VIDEO_TEMP_FOLDER);
        }

        public static void PurgeLogsTempFolder()
        {
            try
            {
                if (Directory.Exists($@"{Global.LOG_BASEDIR}\temp"))
                {
                    Directory.Delete($@"{Global.LOG_BASEDIR}\temp", true);
                }
            }
            catch
            {
            }
        }
    }
}
