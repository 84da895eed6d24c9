using System;
using System.Threading;
using System.Threading.Tasks;

namespace SvcSentinel.Shared
{
    /// <summary>
    /// E-mail channel: a pure translation of a canonical <see cref="AlertEvent"/> into the
    /// subject + body of the client e-mail. All content decisions live upstream: this class
    /// formats, it does not decide.
    /// </summary>
    public sealed class EmailAlertChannel : IAlertChannel
    {
        /// <summary>
        /// Returns true when the message was sent; SendAsync does not inspect the result, so a
        /// false return is not reported as an error.
        /// </summary>
        private readonly Func<string, string, Task<bool>> _send;

        /// <summary>Default: the shared client-settings SMTP path.</summary>
        public EmailAlertChannel() : this((subject, body) => EmailHelper.SendEmailAsync(subject, body, null)) { }

        /// <param name="send">Injectable sender (subject, body) → success — keeps the channel testable without SMTP.</param>
        public EmailAlertChannel(Func<string, string, Task<bool>> send)
        {
            _send = send ?? throw new ArgumentNullException(nameof(send));
        }

        public Task SendAsync(AlertEvent alert, CancellationToken cancellationToken)
        {
            if (!TryBuildMessage(alert, out var subject, out var body))
                return Task.CompletedTask;

            // Cancellation is not passed to the sender, so a send already started runs to
            // completion.
            return _send(subject, body);
        }

        /// <summary>
        /// Pure composition, exposed for tests: the EXACT subject and body this channel sends.
        /// Returns false for alert types the e-mail channel has no story for (resolved
        /// follow-ups and unknown types).
        /// </summary>
        public static bool TryBuildMessage(AlertEvent alert, out string subject, out string body)
        {
            subject = null;
            body = null;
            // Resolved follow-ups, including restart recoveries, produce no e-mail.
            if (alert is null || alert.Resolved)
                return false;

            // Rendered in this process's local time zone, so the same alert reads differently on
            // machines in other zones.
            var when = alert.OccurredUtc.ToLocalTime();

            // Content is rebuilt from Facts, not from Title or Text, so a renamed fact silently
            // blanks that part of the message.
            switch (alert.EventType)
            {
                case AlertEventTypes.ServiceRestarted:
                    {
                        var name = alert.Fact("Service");
                        var serviceName = alert.Fact("Service name");
                        subject = $"SvcSentinel: Service '{name}' restarted";
                        body = $"The Windows service '{name}' ({serviceName}) was found stopped and was automatically restarted at {when:yyyy-MM-dd HH:mm:ss}.";
                        return true;
                    }
                case AlertEventTypes.ServiceScheduledRestart:
                    {
                        var name = alert.Fact("Service");
                        var serviceName = alert.Fact("Service name");
                        subject = $"SvcSentinel: Service '{name}' scheduled restart";
                        body = $"The Windows service '{name}' ({serviceName}) was automatically restarted on schedule at {when:yyyy-MM-dd HH:mm:ss}.";
                        return true;
                    }
                case AlertEventTypes.AppRelaunched:
                    {
                        var name = alert.Fact("Application");
                        var path = alert.Fact("Path");
                        subject = $"SvcSentinel: Application '{name}' relaunched";
                        body = $"The application '{name}' was found stopped and was automatically relaunched at {when:yyyy-MM-dd HH:mm:ss}.\nPath: {path}";
                        return true;
                    }
                case AlertEventTypes.LicenseInvalid:
                    // The license subject uses a dash, not the "SvcSentinel: " prefix the other
                    // subjects carry.
                    subject = "SvcSentinel — License Invalid";
                    body = AlertEvents.LicenseInvalidMessage(alert.Fact("License status"));
                    return true;
                default:
                    // Restart failures are not handled here, so non-resolved restart-failure
                    // alerts also send no e-mail.
                    return false;
            }
        }
    }
}
