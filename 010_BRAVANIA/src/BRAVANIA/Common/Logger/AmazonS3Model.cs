/*
 * Holds log paths, AWS credential, region and bucket values and a license key, and Dispose sets
 * each to null. LogsPathTemp appends a Windows separator, so "C:\logs" gives "C:\logs\temp".
 */
using System;

namespace BRAVANIA.Common.Logger;

public class AmazonS3Model : IDisposable
{
    public string LogsPath { get; set; } = string.Empty;
    public string LogsPathTemp => LogsPath + "\\temp";
    public string FileExtension { get; set; }
    public string AwsAccessKey { get; set; }
    public string AwsSecretKey { get; set; }
    public string AwsRegion { get; set; }
    public string AwsBucketName { get; set; }
    public string LicenseKey { get; set; }

    public void Dispose()
    {
        AwsAccessKey = null;
        AwsSecretKey = null;
        AwsRegion = null;
        AwsBucketName = null;
        LicenseKey = null;
        LogsPath = null;
        FileExtension = null;

    }
}
