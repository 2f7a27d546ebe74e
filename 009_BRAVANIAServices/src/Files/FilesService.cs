/*
 * Wraps file and directory operations for the service, several of which swallow exceptions and
 * report at most a boolean. IsFileInUse probes for exclusive access and is what the log uploader
 * uses to decide whether to copy a file before sending it. BackupFile combines CreateDirectoy and
 * CopyFile to keep a dated copy.
 */
using BRAVANIA.Common.Logger;
using BRAVANIA.Services.Interfaces;
using System;
using System.IO;

namespace BRAVANIA.Services.Files
{
    public class FilesService : IFilesService
    {
        public bool CreateDirectoy(string path, bool clean = false)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return true;
        }

        /// <summary>
        /// Deletes recursively; any failure, such as a locked file inside, is ignored and may leave
        /// part of the tree in place.
        /// </summary>
        public void DeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies only into a destination that does not exist yet; if it exists, nothing is copied,
        /// subfolders included. Per-file failures are logged and skipped, and subfolders recurse
        /// when copySubDirs is set.
        /// </summary>
        public void CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (dir.Exists)
            {
                DirectoryInfo[] dirs = dir.GetDirectories();
                if (!Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);

                    FileInfo[] files = dir.GetFiles();
                    foreach (FileInfo file in files)
                    {
                        try
                        {
                            string temppath = Path.Combine(destDirName, file.Name);
                            file.CopyTo(temppath, false);
                        }
                        catch(Exception ex)
                        {
                            BRAVANIALogger.Debug("Globals | DirectoryCopy", ex);
                        }
                    }

                    if (copySubDirs)
                    {
                        foreach (DirectoryInfo subdir in dirs)
                        {
                            string temppath = Path.Combine(destDirName, subdir.Name);
                            CopyDirectory(subdir.FullName, temppath, copySubDirs);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when the file existed and was deleted; a missing file or any error gives
        /// false.
        /// </summary>
        public bool DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        public bool CreateFile(string path, bool clean)
        {
            return false;
        }

        /// <summary>
        /// Returns true when the file exists but cannot be opened read-write with no sharing, which
        /// covers both locks held elsewhere and missing permissions; a missing file counts as not
        /// in use.
        /// </summary>
        public bool IsFileInUse(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    using var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    return false;
                }

                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// True only when the source existed and was copied; a missing source or any error, such
        /// as a locked destination, gives false.
        /// </summary>
        public bool CopyFile(string source, string destination)
        {
            try
            {
                if (File.Exists(source))
                {
                    // File.Copy without overwrite throws if the destination exists, hence the
                    // delete first; deleting a missing file is not an error.
                    File.Delete(destination);
                    File.Copy(source, destination);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True only when the dated copy was made; a missing source or a failure to create the
        /// folder or copy gives false.
        /// </summary>
        public bool BackupFile(string source, string destPath)
        {
            try
            {
                if (!File.Exists(source))
                {
                    throw new FileNotFoundException($"File not found: {source}");
                }

                CreateDirectoy(destPath);
                // The date goes after the extension, so settings.json becomes settings.json_
                // followed by eight year-month-day digits; a second backup on the same day
                // replaces the first.
                string destination = $"{Path.Combine(destPath, Path.GetFileName(source))}_{DateTime.Now.ToString("yyyyMMdd")}";
                return CopyFile(source, destination);
            }
            catch
            {
            }

            return false;
        }
    }
}
