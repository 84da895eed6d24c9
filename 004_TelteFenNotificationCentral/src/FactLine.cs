namespace TelteFen.NotificationCentral;

/// <summary>A non-secret address/value line rendered in a notification facts table.</summary>
public sealed record FactLine(string Name, string Value);
