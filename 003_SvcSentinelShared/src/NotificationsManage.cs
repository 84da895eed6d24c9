namespace SvcSentinel.Shared
{
    /// <summary>
    /// Input to create a destination — typed, so no caller builds key/value bags
    /// and a misspelled field fails at compile time rather than at runtime.
    /// </summary>
    public sealed class NewNotificationDestination
    {
        public string Name { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        /// <summary>The stored URL or key. Never printed or logged.</summary>
        public string Target { get; set; } = string.Empty;
        /// <summary>
        /// Stored in the Scope of the resulting destination.
        /// </summary>
        public bool ThisComputerOnly { get; set; }
        public List<string> EventTypes { get; set; } = new();
        /// <summary>
        /// Must be one of the NotificationSeverities names.
        /// </summary>
        public string MinSeverity { get; set; } = "Info";
    }

    /// <summary>
    /// Edit of a destination; fields left null are not changed.
    /// </summary>
    public sealed class NotificationDestinationChange
    {
        public string? Name { get; set; }
        public bool? Enabled { get; set; }
        public List<string>? EventTypes { get; set; }
        public string? MinSeverity { get; set; }
    }

    /// <summary>
    /// Reply to creating a destination. SigningSecret holds the webhook
    /// destination's signing secret, when it has one.
    /// </summary>
    public sealed class CreatedNotificationDestination
    {
        /// <summary>
        /// Not initialised, so it is null until it is assigned.
        /// </summary>
        public NotificationDestination Destination { get; set; }
        public string? SigningSecret { get; set; }
    }

    /// <summary>
    /// What sending a test to exactly one destination produced.
    /// </summary>
    public sealed class NotificationTestResult
    {
        public string Outcome { get; set; } = string.Empty;
        public int? HttpStatus { get; set; }
        public string? Error { get; set; }
        public long ElapsedMs { get; set; }
    }

    /// <summary>
    /// One row of a destination's recent sends.
    /// </summary>
    public sealed class NotificationDelivery
    {
        public long Id { get; set; }
        public DateTimeOffset AttemptUtc { get; set; }
        public string Outcome { get; set; } = string.Empty;
        public int? HttpStatus { get; set; }
        public int ItemCount { get; set; }
        public bool IsTest { get; set; }
        public string? Error { get; set; }
        public int ElapsedMs { get; set; }
    }

    /// <summary>
    /// Status line data: the sending switch, the license, the outbox condition,
    /// and the computer's name.
    /// </summary>
    public sealed class NotificationsStatus
    {
        public bool SendingEnabled { get; set; }
        public bool HasLicense { get; set; }
        public bool OutboxProblem { get; set; }
        public string Computer { get; set; } = string.Empty;
        /// <summary>One sentence for the status line, in plain words.</summary>
        public string OutboxText { get; set; } = string.Empty;
    }

    /// <summary>A destination's webhook signing secret.</summary>
    public sealed class NotificationSecret
    {
        public string? SigningSecret { get; set; }
    }

    /// <summary>
    /// A structured error: a code and the readable message to show.
    /// </summary>
    public sealed class NotificationsError
    {
        public string Code { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
    }
}
