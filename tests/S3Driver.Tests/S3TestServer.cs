/*
 * Gives each test its own empty bucket on the S3-compatible server named by the
 * S3DRIVER_TEST_S3_ENDPOINT variable, and returns connection settings that point a drive at it.
 * NewBucket creates the bucket with a short-lived SDK client before returning, so the bucket
 * already exists when a drive mounts it.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using S3Driver.Common.Models;

namespace S3Driver.Tests;

/// <summary>The S3 server that .ci/run starts; each call makes a fresh bucket on it.</summary>
public static class S3TestServer
{
    public static string Endpoint => Environment.GetEnvironmentVariable("S3DRIVER_TEST_S3_ENDPOINT")
        ?? throw new InvalidOperationException("S3DRIVER_TEST_S3_ENDPOINT is not set; run the tests through .ci/run");

    public static S3ConnectionSettings NewBucket(bool versioning = false)
    {
        var settings = new S3ConnectionSettings
        {
            EndpointUrl = Endpoint,
            BucketName = "t" + Guid.NewGuid().ToString("N"),
            AccessKey = "testing",
            SecretKey = "testing",
            UseTls = false
        };
        using var client = new AmazonS3Client(new BasicAWSCredentials("testing", "testing"),
            new AmazonS3Config { ServiceURL = Endpoint, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });
        client.PutBucketAsync(settings.BucketName).GetAwaiter().GetResult();
        if (versioning)
        {
            client.PutBucketVersioningAsync(new PutBucketVersioningRequest
            {
                BucketName = settings.BucketName,
                VersioningConfig = new S3BucketVersioningConfig { Status = VersionStatus.Enabled }
            }).GetAwaiter().GetResult();
        }
        return settings;
    }
}
