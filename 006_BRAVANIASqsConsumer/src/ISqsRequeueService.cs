/*
 * Declares the contract for sending an SQS message back to a given queue URL for another attempt,
 * plus shared string keys for the retry state and FIFO fields.
 */
using System.Threading;
using System.Threading.Tasks;
using Amazon.SQS.Model;

namespace BRAVANIA.SqsConsumer;

/// <summary>
/// Handles re-queueing SQS messages back to their source queue so they can be
/// retried by the consuming instance.
/// </summary>
public interface ISqsRequeueService
{
    /// <summary>
    /// Interface constants are implicitly static, so callers read them through the interface name
    /// without any instance.
    /// </summary>
    public const string BravaniaCustomAttributeRetryCount = "bravania-retry-count";
    public const string BravaniaCustomAttributeOriginalMessageId = "bravania-original-message-id";

    // Standard FIFO restore attributes to ensure ordering is respected in the original queue
    public const string MessageGroupIdAttribute = "MessageGroupId";
    /// <summary>
    /// These keys match the SQS send fields MessageGroupId and MessageDeduplicationId; a FIFO queue
    /// rejects a send that lacks a group id.
    /// </summary>
    public const string MessageDeduplicationIdAttribute = "MessageDeduplicationId";

    /// <summary>
    /// Re-queues the message to the specified queue URL so it can be retried.
    /// Assumes visibility has already been extended before calling this.
    /// </summary>
    Task<SqsRequeueResult> RequeueAsync(
        string queueUrl,
        Message message,
        CancellationToken cancellationToken = default);
}
