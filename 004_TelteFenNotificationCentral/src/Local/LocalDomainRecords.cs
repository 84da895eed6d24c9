/*
 * Defines the mutable records that make up the local store. These are destinations, items queued
 * for a destination and a log of delivery attempts, all held by LocalState together with quiet
 * hours and two long id counters. Pending and delivery records point at a destination through
 * DestinationId, matched against LocalDestinationRecord.Id. RecentEvents maps event ids to a
 * timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelteFen.NotificationCentral.Local;

/// <summary>
/// A subscription destination owned by this app.
/// </summary>
public sealed class LocalDestinationRecord
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DestinationKind Kind { get; set; }
    public string Target { get; set; } = string.Empty;
    public string? TargetHint { get; set; } = string.Empty;
    public string? SigningSecret { get; set; }
    /// <summary>
    /// A new destination starts with a single event type. A setter replaces the whole list rather
    /// than adding to it.
    /// </summary>
    public List<string> EventTypes { get; set; } = new() { gf.he.bS() };
    public NotificationLevel MinSeverity { get; set; }
    public string? Scope { get; set; }
    public bool Enabled { get; set; } = true;
    public string? DisabledReason { get; set; }
    /// <summary>
    /// Failure and gone counts are stored per destination, and LastError, DisabledReason and the
    /// timestamps alongside describe the latest outcome.
    /// </summary>
    public int ConsecutiveFailures { get; set; }
    public int ConsecutiveGone { get; set; }
    public DateTime? NextAttemptUtc { get; set; }
    public DateTime? LastSentUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public DateTime? LastFailureUtc { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public string? CreatedBy { get; set; }

    public LocalDestinationRecord Clone()
    {
        // MemberwiseClone makes a shallow copy. Every field except EventTypes is a value type or
        // an immutable string, so sharing them is harmless.
        var copy = (LocalDestinationRecord)MemberwiseClone();
        // The list is copied so that editing the clone's event types does not change the original.
        copy.EventTypes = EventTypes.ToList();
        return copy;
    }
}

/// <summary>An item waiting to be delivered to a destination.</summary>
public sealed class LocalPendingRecord
{
    public long Id { get; set; }
    public Guid DestinationId { get; set; }
    public DateTime QueuedUtc { get; set; }
    /// <summary>
    /// The null-forgiving initializer only silences the nullable warning. Item is null until
    /// something assigns it.
    /// </summary>
    public NotificationItem Item { get; set; } = null!;
}

/// <summary>A record of one delivery attempt.</summary>
public sealed class LocalDeliveryRecord
{
    public long Id { get; set; }
    public Guid DestinationId { get; set; }
    public DateTime AttemptUtc { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public int? HttpStatus { get; set; }
    public int ItemCount { get; set; }
    public bool IsTest { get; set; }
    public string? Error { get; set; }
    public int ElapsedMs { get; set; }
}

/// <summary>The whole local store.</summary>
public sealed class LocalState
{
    public List<LocalDestinationRecord> Destinations { get; set; } = new();
    public List<LocalPendingRecord> Pending { get; set; } = new();
    public List<LocalDeliveryRecord> Deliveries { get; set; } = new();

    /// <summary>Event ids already accepted.</summary>
    public Dictionary<string, DateTime> RecentEvents { get; set; } = new();

    public QuietHoursSetting? QuietHours { get; set; }
    /// <summary>
    /// These counters sit beside the Pending and Deliveries lists that hold the long ids.
    /// </summary>
    public long LastPendingId { get; set; }
    public long LastDeliveryId { get; set; }
}
