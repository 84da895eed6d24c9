namespace SOLMEVIO.Tools.RelayClient;

/// <summary>Stores outgoing messages for the relay.</summary>
public interface IRelayPublisher
{
    /// <summary>Stores one message in the outbox. True when it is stored (or already was, under the same id); never sends.</summary>
    bool TryEnqueue(string type, byte[] body, Guid messageId);
}

/// <summary>Reports the client's state.</summary>
public interface IRelayStatusSource
{
    /// <summary>The current state, readable without any network. Never null.</summary>
    RelayStatus GetStatus();

    /// <summary>The newest entries of the dead-letter log, newest first.</summary>
    IReadOnlyList<RelayDeadLetter> GetDeadLetters(int max = 100);
}

/// <summary>Gives the wire type of a typed message.</summary>
public interface IRelayTypeNamer
{
    /// <summary>The wire type for messages of <paramref name="messageType"/>.</summary>
    string GetTypeName(Type messageType);
}

/// <summary>Names a message by its full .NET type name, e.g. "NotificationCentral.Messages.NotificationEventMessage".</summary>
public sealed class MessageIdentityTypeNamer : IRelayTypeNamer
{
    /// <inheritdoc />
    public string GetTypeName(Type messageType) => messageType.FullName ?? messageType.Name;
}

/// <summary>An incoming message from the relay inbox.</summary>
public sealed record RelayInboxMessage(Guid MessageId, long Seq, string Type, DateTimeOffset CreatedUtc, int DeliveryCount, string ContentType, byte[] Body);

/// <summary>What the inbox handler did with a message.</summary>
public enum RelayHandleResult
{
    /// <summary>Done: the message is acknowledged and never handed over again.</summary>
    Handled,

    /// <summary>Not now: the message stays unacknowledged and the relay delivers it again.</summary>
    Retry,
}

/// <summary>Handles the messages pulled from the relay inbox.</summary>
public interface IRelayInboxHandler
{
    /// <summary>Handles one message. An exception counts as a failure; the message is delivered again.</summary>
    Task<RelayHandleResult> HandleAsync(RelayInboxMessage message, CancellationToken ct);
}

/// <summary>Relay addresses in one form.</summary>
internal static class RelayAddress
{
    /// <summary>Exactly one trailing "/", so the paths posted are taken relative to the whole address.</summary>
    public static string Normalize(string url) => url.Trim().TrimEnd('/') + "/";
}
