/*
 * Stand-in for Amazon S3: an AmazonS3Client whose PutObjectAsync keeps the uploaded objects in
 * memory (bucket/key -> bytes). Its endpoint is 127.0.0.1:1, so no call ever reaches AWS.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System.Collections.Concurrent;

namespace Stubs.S3
{
    public class InMemoryAmazonS3 : AmazonS3Client
    {
        public static readonly ConcurrentDictionary<string, byte[]> Objects = new ConcurrentDictionary<string, byte[]>();

        public InMemoryAmazonS3() : base(new AnonymousAWSCredentials(), new AmazonS3Config { ServiceURL = "http://127.0.0.1:1" }) { }

        public override async Task<PutObjectResponse> PutObjectAsync(PutObjectRequest request, CancellationToken cancellationToken = default)
        {
            using var ms = new MemoryStream();
            if (request.InputStream != null) await request.InputStream.CopyToAsync(ms, cancellationToken);
            else if (request.FilePath != null) ms.Write(File.ReadAllBytes(request.FilePath));
            else ms.Write(System.Text.Encoding.UTF8.GetBytes(request.ContentBody ?? ""));
            Objects[request.BucketName + "/" + request.Key] = ms.ToArray();
            return new PutObjectResponse { HttpStatusCode = System.Net.HttpStatusCode.OK };
        }
    }
}
