using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteFen.NotificationCentral.Client;

//=============================================================================
// DESTINATIONS — where a Notification Central sends a process's events, as seen
// over HTTP by an admin surface.
//=============================================================================

/// <summary>A newly created destination, returned alongside its one-time signing
/// secret and, for an email destination in <c>awaiting-verification</c>, the
/// plaintext pairing code (shown exactly once).</summary>
public sealed record CreatedDestination(
    DestinationInfo Destination, string SigningSecret,
    string? PairingCode = null, DateTimeOffset? PairingExpiresUtc = null);

/// <summary>Shape of a create destination request.</summary>
public sealed record CreateDestinationRequest(
    string Tenant, string Name, string Kind, string Target,
    IReadOnlyList<string>? EventTypes = null, string? MinSeverity = null,
    string? Scope = null, string? CreatedBy = null)
{
    /// <summary>Prints only the identifying fields; the target and the filters are left out.</summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Replaces the compiler-generated member list, so ToString shows only these four fields.
        // Target, EventTypes, MinSeverity and CreatedBy never appear in it, and a null Scope
        // prints as empty.
        builder.Append("Tenant = ").Append(Tenant)
            .Append(", Name = ").Append(Name)
            .Append(", Kind = ").Append(Kind)
            .Append(", Scope = ").Append(Scope);
        // Returning true tells the record's ToString that members were written, so it wraps them
        // in braces with spacing.
        return true;
    }
}

/// <summary>Shape of an update destination request — only the fields you
/// actually want to change; the rest are left untouched.</summary>
public sealed record UpdateDestinationRequest(
    string? Name = null, string? Target = null, IReadOnlyList<string>? EventTypes = null,
    string? MinSeverity = null, string? Scope = null, bool? Enabled = null)
{
    /// <summary>Prints the changed fields without revealing the target itself.</summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Target is reduced to a marker: "(unchanged)" when null, since null means leave the field
        // alone, otherwise "(redacted)". EventTypes and MinSeverity are not printed at all.
        builder.Append("Name = ").Append(Name)
            .Append(", Target = ").Append(Target == null ? "(unchanged)" : "(redacted)")
            .Append(", Scope = ").Append(Scope)
            .Append(", Enabled = ").Append(Enabled);
        return true;
    }
}

/// <summary>Whether a test dispatch was delivered.</summary>
public sealed record TestResult(
    string Outcome, int? HttpStatus, string? Error, long ElapsedMs,
    string? PairingCode = null, DateTimeOffset? PairingExpiresUtc = null, string? FailureKind = null);
