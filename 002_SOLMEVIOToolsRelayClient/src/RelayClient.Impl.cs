namespace SOLMEVIO.Tools.RelayClient;

using System.Text.Json;
using Microsoft.Extensions.Logging;
using SOLMEVIO.Tools.Shared;

/// <summary>
/// Counts are longs; ErrorKind reports why a flush stopped, alongside how many entries were sent
/// and remain queued.
/// </summary>
public sealed record RelayFlushResult(long Remaining, long Sent, RelayErrorKind ErrorKind);

/// <summary>
/// Seq orders entries; Size and CreatedMs support size and age limits.
/// </summary>
internal readonly record struct OutboxMeta(long Seq, long Size, long CreatedMs);

internal sealed record OutboxRow(long Seq, Guid MessageId, string Type, long SentMs, long CreatedMs, byte[] Body);

internal readonly record struct DeadEntry(OutboxRow Row, string Reason);
