/*
 * Sends a plain-text email over SMTP and returns whether it went out. The first overload reads
 * Settings.SmtpConfig at call time and hands it to the second, which does all the work. The second
 * checks, in order, that sending is enabled, that a server and sender are set, and that recipients
 * remain, and returns false at the first gap without sending. It then builds a client and message
 * and turns any exception during the send into a logged false.
 */
using System.Net;
using System.Net.Mail;
using Serilog;

namespace SvcSentinel.Shared
{
    /// <summary>
    /// Direct SMTP send.
    /// </summary>
    public static class EmailHelper
    {
        /// <summary>
        /// Returns true when the SMTP send succeeded, false otherwise. Failures are already
        /// logged, so callers only need the bool when they want to know whether an alert
        /// actually went out.
        /// </summary>
        public static Task<bool> SendEmailAsync(string subject, string body, IEnumerable<string>? toOverride = null)
            => SendEmailAsync(subject, body, Settings.SmtpConfig, toOverride);

        /// <summary>
        /// Overload with an explicit SMTP configuration.
        /// </summary>
        public static async Task<bool> SendEmailAsync(string subject, string body, SmtpSettings cfg, IEnumerable<string>? toOverride = null)
        {
            // A disabled config returns false silently, with no warning, unlike the checks that
            // follow.
            if (!cfg.Enabled) return false;

            if (string.IsNullOrWhiteSpace(cfg.SmtpServer) || string.IsNullOrWhiteSpace(cfg.FromAddress))
            {
                Log.Warning("Email send skipped — SmtpServer or FromAddress not configured.");
                return false;
            }

            // toOverride replaces the configured list entirely, even when it is empty, so an empty
            // override skips the send. Blank entries are dropped and the rest trimmed, e.g. [" a@x
            // ", ""] gives ["a@x"].
            var recipients = (toOverride ?? cfg.ToAddresses).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToList();
            if (recipients.Count == 0)
            {
                Log.Warning("Email send skipped — no recipients configured.");
                return false;
            }

            try
            {
                // Credentials stay null when Username is blank, so none are supplied to the
                // server.
                using var client = new SmtpClient(cfg.SmtpServer, cfg.SmtpPort)
                {
                    EnableSsl = cfg.UseSsl,
                    Credentials = string.IsNullOrWhiteSpace(cfg.Username)
                        ? null
                        : new NetworkCredential(cfg.Username, cfg.Password),
                    DeliveryMethod = SmtpDeliveryMethod.Network
                };

                var from = string.IsNullOrWhiteSpace(cfg.FromDisplayName)
                    ? new MailAddress(cfg.FromAddress)
                    : new MailAddress(cfg.FromAddress, cfg.FromDisplayName);

                using var msg = new MailMessage
                {
                    From = from,
                    Subject = subject,
                    Body = body,
                    IsBodyHtml = false
                };
                foreach (var addr in recipients) msg.To.Add(addr);

                await client.SendMailAsync(msg);
                Log.Information("Email sent: {Subject} → {Recipients}", subject, string.Join(", ", recipients));
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to send email: {Subject}", subject);
                return false;
            }
        }
    }
}
