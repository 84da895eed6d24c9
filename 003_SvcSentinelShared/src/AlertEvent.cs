using System;
using System.Collections.Generic;
using System.Linq;

namespace SvcSentinel.Shared
{
    /// <summary>
    /// A single named field inside an <see cref="AlertEvent"/>, in a stable order for display
    /// and for signing. Channels must render Facts in the order given.
    /// </summary>
    public sealed record AlertFact(string Name, string Value);

    /// <summary>
    /// The ONE canonical alert, assembled once and fanned out to every channel. Channels are
    /// pure translations of this record: no channel invents title/severity/event-type, and
    /// there is no second composition path.
    /// </summary>
    public sealed record AlertEvent
    {
        /// <summary>Unique per event instance.</summary>
        public Guid EventId { get; init; } = Guid.NewGuid();

        /// <summary>"resource.what" from the <see cref="AlertEventTypes"/> vocabulary, e.g. "service.restarted".</summary>
        public string EventType { get; init; } = string.Empty;

        /// <summary>
        /// Defaults to Info, so a factory that forgets to set Severity produces an informational
        /// alert.
        /// </summary>
        public AlertSeverity Severity { get; init; } = AlertSeverity.Info;

        /// <summary>Short subject line; channels add their own prefix (e.g. "SvcSentinel: ").</summary>
        public string Title { get; init; } = string.Empty;

        /// <summary>Plain-language body text. Channels add formatting/palette around it, never change the words.</summary>
        public string Text { get; init; } = string.Empty;

        /// <summary>The reporting host's fully-qualified name (or NetBIOS name when FQDN lookup yields nothing).</summary>
        public string Scope { get; init; } = string.Empty;

        /// <summary>
        /// Alerts sharing a DedupKey are the same condition re-reported (e.g. "service.restarted"
        /// every poll while a service keeps dying).
        /// </summary>
        public string DedupKey { get; init; } = string.Empty;

        /// <summary>True for "back to normal" follow-ups such as "service running again".</summary>
        public bool Resolved { get; init; }

        /// <summary>Ordered extra details — service name, path, … — for precise bodies.</summary>
        public IReadOnlyList<AlertFact> Facts { get; init; } = Array.Empty<AlertFact>();

        /// <summary>
        /// Stamped when the record is built, not when a channel sends it.
        /// </summary>
        public DateTime OccurredUtc { get; init; } = DateTime.UtcNow;

        /// <summary>Convenience: value of the first matching fact, or empty if absent.</summary>
        public string Fact(string name)
            => Facts.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.Ordinal))?.Value ?? string.Empty;
    }
}
