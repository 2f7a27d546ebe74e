/*
 * Immutable records: an envelope pairs one metadata record with a read-only list of items, though
 * each item's JSON object content stays mutable.
 */
using System.Text.Json.Nodes;

namespace BRAVANIA.SqsContracts.Sqs;

public sealed record ClientQueueEnvelope(
    ClientQueueMetadata Metadata,
    IReadOnlyList<ClientQueueMessageItem> Messages);

public sealed record ClientQueueMetadata(
    string Brand,
    DateTimeOffset ReceivedAt,
    string SourceRequestId);

public sealed record ClientQueueMessageItem(
    string MsgId,
    string MsgType,
    JsonObject Content);
