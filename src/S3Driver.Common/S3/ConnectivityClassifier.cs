using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace S3Driver.Common.S3;

/// <summary>
/// Decides whether an exception represents a transient connectivity failure
/// (the kind that downgrades the tray to <c>AppStatus.Offline</c>) versus a
/// fatal S3 error (auth, missing key, bad bucket) that should keep the
/// existing red ErrorMessage path.
///
/// Walks the InnerException chain because the AWS SDK frequently wraps the
/// raw socket exception inside an AmazonServiceException or an
/// AggregateException from the retry pipeline.
/// </summary>
public static class ConnectivityClassifier
{
    public static bool IsConnectivityFailure(Exception? ex)
    {
        // A cancellation is treated as connectivity, because SDK timeouts surface as
        // TaskCanceledException. Cancellations the user triggers are also classified as offline.
        return ex switch
        {
            null => false,
            HttpRequestException => true,
            SocketException => true,
            HttpIOException => true,
            TaskCanceledException => true,
            OperationCanceledException => true,
            AggregateException ae => ae.InnerExceptions.Any(IsConnectivityFailure),
            _ => IsConnectivityFailure(ex.InnerException)
        };
    }
}
