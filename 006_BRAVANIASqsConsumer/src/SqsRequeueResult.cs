/*
 * What ISqsRequeueService.RequeueAsync answers: whether the message went back to its queue, the id
 * that the queue gave the new copy, and the error text when it did not.
 */
namespace BRAVANIA.SqsConsumer;

public sealed record SqsRequeueResult(bool Success, string? MessageId, string? Error);
