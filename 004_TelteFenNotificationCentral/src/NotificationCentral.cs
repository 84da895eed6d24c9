/*
 * Defines the shared vocabulary of the notification central: an SMTP transport contract, enums for
 * level, destination kind, send outcome, SMTP security mode and SMTP failure kind, a set of
 * numeric size constants, and a synchronous publish entry point for clients. Only declarations
 * appear here.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace TelteFen.NotificationCentral
{
    public interface ISmtpTransport
    {
        /// <summary>
        /// Settings and mail are passed separately on each call, so one transport instance can
        /// serve several SMTP configurations.
        /// </summary>
        Task<SmtpTransportResult> SendAsync(SmtpSettings settings, SmtpMail mail, CancellationToken cancellationToken);
    }
}

namespace TelteFen.NotificationCentral
{
    /// <summary>
    /// Info is first, so it is the value that default(NotificationLevel) gives.
    /// </summary>
    public enum NotificationLevel
    {
        Info,
        Success,
        Warning,
        Error
    }

    public enum DestinationKind
    {
        Slack,
        Teams,
        Webhook,
        Discord,
        PagerDuty,
        GoogleChat,
        Email,
        Smtp
    }

    /// <summary>
    /// These are const fields, so their values are copied into every assembly that reads them at
    /// compile time. Changing one means rebuilding those callers too.
    /// </summary>
    public static class NotificationLimits
    {
        public const int EventType = 60; public const int Title = 200; public const int Text = 2000; public const int Url = 2000;
        public const int Facts = 10; public const int FactName = 50; public const int FactValue = 500;
        public const int DigestLines = 10; public const int DedupKey = 255;
    }

    /// <summary>
    /// A send ends in one of exactly four outcomes.
    /// </summary>
    public enum SendOutcome { Sent, Transient, Gone, Rejected }

    public enum SmtpSecurity { None, StartTls, SslOnConnect }

    /// <summary>
    /// None is member zero, so an unset SmtpFailureKind field reads as None.
    /// </summary>
    public enum SmtpFailureKind
    {
        None,
        ConnectFailed,
        Timeout,
        TlsFailed,
        AuthFailed,
        SenderRefused,
        RecipientRefused,
        TemporaryReply,
        PermanentReply,
        ConnectionLost,
        Unknown
    }
}

namespace TelteFen.NotificationCentral.Client
{
    public interface INotificationPublisher
    {
        /// <summary>
        /// The method returns a plain bool rather than a Task, so callers learn synchronously
        /// whether the event was accepted.
        /// </summary>
        bool TryPublish(EventRequest request);
    }
}
