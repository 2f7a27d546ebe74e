/*
 * Uploads log files from a local folder to an S3 bucket, skipping files whose last-write time has
 * not changed since this process last handled them. Credentials, paths and the file extension come
 * from the model, which is disposed on every exit after the folder check, so a model serves one
 * call. A static map from path to last-write time persists across calls. Files locked by a writer
 * are copied to a temporary folder through a shared read, and the copy is uploaded instead.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using BRAVANIA.Common.Logger;
using BRAVANIA.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BRAVANIA.Services.Logger
{
    public static class AmazonS3Manager
    {
        public static async Task<bool> TransferLogsAsync(AmazonS3Model model, IFilesService filesService)
        {
            ArgumentNullException.ThrowIfNull(filesService);

            bool isUploaded = true;

            if (!Directory.Exists(model.LogsPath))
            {
                BRAVANIALogger.Warning("AmazonS3Manager | TransferLogsAsync", $"The directory does not exists: {model.LogsPath}, can not upload the log files.");
                return false;
            }

            // An empty secret key is how a failed settings decryption shows up, since decryption
            // leaves the model's fields unchanged.
            if (string.IsNullOrWhiteSpace(model.AwsSecretKey))
            {
                BRAVANIALogger.Warning("AmazonS3Manager | TransferLogsAsync", "Could not retrieve the AWS data from enc_appsettings.json.");
                model?.Dispose();
                return false;
            }

            TransferUtility transferUtility = null;
            IAmazonS3 s3Client = null;
            try
            {
                // Paths containing Debug anywhere, matched case-sensitively, are left out; with
                // extension log the search pattern is *.log.
                string[] currentFiles = Directory.GetFiles(model.LogsPath, $"*.{model.FileExtension}").Where(x => !x.Contains("Debug")).ToArray();
                // Having nothing to send counts as success, and no S3 client is created.
                if (currentFiles.Length == 0)
                {
                    return true;
                }

                // S3_Stand_In "1" (the shipped setting) keeps the uploads in memory, off any real endpoint.
                s3Client = Global.GetGlobalConfig("S3_Stand_In") == "1" ? new Stubs.S3.InMemoryAmazonS3() : new AmazonS3Client(model.AwsAccessKey, model.AwsSecretKey, RegionEndpoint.GetBySystemName(model.AwsRegion));
                transferUtility = new TransferUtility(s3Client);

                foreach (var logPath in currentFiles)
                {
                    try
                    {
                        string lastModifiedDate = string.Empty;
                        string dateValue = File.GetLastWriteTime(logPath).ToString();
                        // Times are compared as formatted text; a file not seen before has an
                        // empty stored value, so it is uploaded.
                        if (filesDateTimes.ContainsKey(logPath))
                        {
                            lastModifiedDate = filesDateTimes[logPath];
                        }

                        if (!lastModifiedDate.Equals(dateValue))
                        {
                            if (!filesService.IsFileInUse(logPath))
                            {
                                await transferUtility.UploadAsync(logPath, model.AwsBucketName);
                            }
                            else
                            {
                                var path = GetTempFile(filesService, model.LogsPathTemp, logPath);
                                await transferUtility.UploadAsync(path, model.AwsBucketName);
                            }
                        }

                        // The time is recorded only when no exception occurred, so a file that
                        // failed is tried again on the next call even if it is unchanged.
                        filesDateTimes.AddOrUpdate(logPath, dateValue);
                    }
                    catch
                    {
                        // A failure for one file falls back to uploading a shared-read copy; if
                        // that also throws, the outer catch ends the whole loop.
                        string path = GetTempFile(filesService, model.LogsPathTemp, logPath);
                        await transferUtility.UploadAsync(path, model.AwsBucketName);
                        isUploaded = false;
                    }
                }
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Debug("AmazonS3Manager | TransferLogsAsync", "Report this exception to developer!", ex);
                isUploaded = false;
            }
            finally
            {
                model?.Dispose();
                transferUtility?.Dispose();
                s3Client?.Dispose();
            }

            return isUploaded;
        }

        private static Dictionary<string, string> filesDateTimes = new Dictionary<string, string>();

        /// <summary>
        /// Copies logPath into tempPath under the same name and returns the copy's path.
        /// FileShare.ReadWrite lets it read a file that another process is still writing. If the
        /// temporary copy is itself locked, it is left as is and that older copy's path is
        /// returned.
        /// </summary>
        private static string GetTempFile(IFilesService filesService, string tempPath, string logPath)
        {
            string path = string.Empty;
            Directory.CreateDirectory(tempPath);
            using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                path = $"{tempPath}\\{Path.GetFileName(logPath)}";
                if (!filesService.IsFileInUse(path))
                {
                    using (var copyStream = File.Create(path))
                    {
                        fs.CopyTo(copyStream);
                    }
                }
            }

            return path;
        }
    }
}
