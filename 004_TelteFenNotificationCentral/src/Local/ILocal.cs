/*
 * Declares the local-side contracts: turning secret strings into a protected text form and back,
 * reading and changing a shared LocalState through caller-supplied callbacks, and sending a
 * SendRequest to get a SendResult. All three are interfaces, so behaviour comes from whichever
 * implementation is registered.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelteFen.NotificationCentral.Local;
using TelteFen.NotificationCentral.Client;
using MailKit;
using MailKit.Security;
using MimeKit;
using System.Collections.Concurrent;

namespace TelteFen.NotificationCentral.Local
{
    public interface ISecretProtector
    {
        /// <summary>
        /// Input and output are both strings, so a protected value can be stored wherever plain
        /// text fits.
        /// </summary>
        string Protect(string plainText);
        string Unprotect(string protectedText);
    }

    public enum LocalProtectionScope { CurrentUser, LocalMachine }

    public interface ILocalDestinationStore
    {
        Task<T> ReadAsync<T>(Func<LocalState, T> read, CancellationToken cancellationToken = default);
        /// <summary>
        /// The callback's return value comes back through the task. durable is true unless the
        /// caller passes false.
        /// </summary>
        Task<T> UpdateAsync<T>(Func<LocalState, T> update, bool durable = true, CancellationToken cancellationToken = default);
        Task FlushAsync(CancellationToken cancellationToken = default);
    }

    public interface ILocalSender { Task<SendResult> SendAsync(SendRequest request, CancellationToken cancellationToken = default); }
}
