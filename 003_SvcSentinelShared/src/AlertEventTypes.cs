using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SvcSentinel.Shared
{
    /// <summary>
    /// The fixed <c>EventType</c> vocabulary — "resource.what", lower-case, stable across
    /// versions. These names are a wire/audit contract, so they may be ADDED to but never
    /// renamed or repurposed.
    /// </summary>
    public static class AlertEventTypes
    {
        public const string ServiceRestarted = "service.restarted";
        public const string ServiceScheduledRestart = "service.scheduled_restart";
        public const string ServiceRestartFailed = "service.restart_failed";
        public const string AppRelaunched = "app.relaunched";
        public const string LicenseInvalid = "license.invalid";

        /// ≤60 chars.
        public const int MaxLength = 60;

        /// <summary>
        /// Lower-case words joined by single '.', '_' or '-'; e.g. "service.restart_failed"
        /// matches, while "Service.x", "a..b" and "a." do not.
        /// </summary>
        private static readonly Regex _pattern = new(@"^[a-z0-9]+([._-][a-z0-9]+)*$",
                                                     RegexOptions.CultureInvariant);

        /// <summary>
        /// Lists every defined constant; add new types here as well as to Label.
        /// </summary>
        public static IReadOnlyList<string> All { get; } = new[]
        {
            ServiceRestarted, ServiceScheduledRestart, ServiceRestartFailed, AppRelaunched, LicenseInvalid
        };

        /// <summary>
        /// Unknown types fall back to the raw string and null to empty, so a label is always
        /// returned.
        /// </summary>
        public static string Label(string eventType) => eventType switch
        {
            ServiceRestarted => "A stopped service was restarted",
            ServiceScheduledRestart => "A scheduled service restart ran",
            ServiceRestartFailed => "A service could not be restarted (and when it runs again)",
            AppRelaunched => "A stopped application was relaunched",
            LicenseInvalid => "The SvcSentinel license is no longer valid",
            _ => eventType ?? string.Empty
        };

        /// <summary>True when the string matches the allowed vocabulary grammar. Dispatch rejects invalid types.</summary>
        public static bool IsValid(string eventType)
            => !string.IsNullOrEmpty(eventType)
               && eventType.Length <= MaxLength
               && _pattern.IsMatch(eventType);
    }
}
