using System.Collections.Generic;
using System.Text;

namespace TelteFen.NotificationCentral;

/// <summary>Inputs to one send attempt (real or connectivity test) against a routing target.</summary>
public sealed record SendRequest(DestinationKind Kind, string Target, string SigningSecret,
    IReadOnlyList<NotificationItem>? Items, string? SourceName, string? DeliveryId, bool IsTest = false)
{
    /// <summary>
    /// Replaces the compiler-generated member listing, so ToString and logs show only these four
    /// values and never Target or SigningSecret.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Kind = ").Append(Kind)
            .Append(", ItemCount = ").Append(Items?.Count ?? 0)
            .Append(", DeliveryId = ").Append(DeliveryId)
            .Append(", IsTest = ").Append(IsTest);
        return true;
    }
}
