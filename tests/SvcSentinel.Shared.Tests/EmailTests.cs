/*
 * Checks end to end that an alert dispatched through the shared Alerts.Dispatcher reaches a
 * minimal SMTP server on a loopback port, using Settings.SmtpConfig. The mail must carry the
 * recipient, subject and body that EmailAlertChannel builds. The process-wide SMTP settings are
 * saved and restored around the test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SvcSentinel;
using SvcSentinel.Shared;
using Xunit;

namespace SvcSentinel.Shared.Tests;

public class EmailTests
{
    /// <summary>A one-message SMTP server on 127.0.0.1: answers 220/250/354/221 and returns everything the client sent.</summary>
    private static async Task<string> ReceiveOne(TcpListener listener)
    {
        // Serves one connection only and returns when the client sends QUIT or closes.
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        var received = new StringBuilder();
        await writer.WriteLineAsync("220 localhost");
        // Every command line is recorded, and every command except QUIT gets 250. After DATA, the
        // content lines up to the lone "." are recorded too, and the 250 then answers the end of
        // the content.
        for (string? line; (line = await reader.ReadLineAsync()) != null;)
        {
            received.AppendLine(line);
            if (line.StartsWith("QUIT")) { await writer.WriteLineAsync("221 bye"); break; }
            if (line.StartsWith("DATA"))
            {
                await writer.WriteLineAsync("354 go on");
                while ((line = await reader.ReadLineAsync()) is not null and not ".") received.AppendLine(line);
            }
            await writer.WriteLineAsync("250 ok");
        }
        return received.ToString();
    }

    [Fact]
    public async Task An_alert_published_through_the_dispatcher_is_mailed_through_the_smtp_settings()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var saved = Settings.SmtpConfig;
        try
        {
            // Accepting starts before the dispatch, and the task is awaited only once the alert
            // has been sent.
            var server = ReceiveOne(listener);
            Settings.SmtpConfig = new SmtpSettings
            {
                Enabled = true, SmtpServer = "127.0.0.1", SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port, UseSsl = false,
                FromAddress = "sentinel@example.com", ToAddresses = { "ops@example.com" }
            };
            var alert = AlertEvents.ServiceRestarted(new MonitoredService { Name = "Spooler", DisplayName = "Print Spooler" });

            await Alerts.Dispatcher.DispatchAsync(alert);

            // A 30 s cap makes a mail that never arrives fail the test instead of hanging it.
            var mail = await server.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.True(EmailAlertChannel.TryBuildMessage(alert, out var subject, out var body));
            Assert.Contains("RCPT TO:<ops@example.com>", mail);
            Assert.Contains("Subject: " + subject, mail);
            Assert.Contains(body, mail.Replace("=" + Environment.NewLine, ""));   // the body comes quoted-printable: undo its soft line breaks
        }
        finally
        {
            Settings.SmtpConfig = saved;
            listener.Stop();
        }
    }
}
