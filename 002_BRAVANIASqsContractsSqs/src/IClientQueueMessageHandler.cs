/*
 * One-method contract; the queue's message id is separate from each item's MsgId.
 */
namespace BRAVANIA.SqsContracts.Sqs;

public interface IClientQueueMessageHandler
{
    Task<bool> HandleAsync(
        ClientQueueEnvelope envelope,
        string sqsMessageId,
        CancellationToken cancellationToken);
}
