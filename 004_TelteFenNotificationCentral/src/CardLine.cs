using System.Text.Json.Serialization;

namespace TelteFen.NotificationCentral;

/// <summary>
/// One line inside a <see cref="NotificationCard"/>, with its own link and level.
/// </summary>
public sealed record CardLine(
    string Text,
    string? Url,
    NotificationLevel Level);
