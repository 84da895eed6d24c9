/*
 * Tests the settings editor form against a config file in a fresh temp folder. The constructor
 * points the static Settings paths at that folder, and Dispose clears the service-directory
 * variable and deletes the folder. The form is driven through reflection: private fields are read
 * with Field from CronTests, the save handler is invoked directly, and the Test Email button's
 * OnClick is raised. The email test combines three helpers so the asynchronous send finishes on
 * the test thread and its SMTP traffic can be checked: a queueing synchronization context, a timer
 * that closes message boxes, and a loopback SMTP listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using SvcSentinel;
using SvcSentinel_UI.Forms;
using static SvcSentinel_UI.Tests.CronTests;

namespace SvcSentinel_UI.Tests;

/// <summary>The Settings window's configuration tabs, loading and saving SvcSentinel.json in a temp folder.</summary>
public sealed class ConfigEditorTests : IDisposable
{
    /// <summary>
    /// The Guid in "N" format gives each test instance its own folder name, so files written by one
    /// test never meet another's.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "svcs-config-" + Guid.NewGuid().ToString("N"))).FullName;

    public ConfigEditorTests()
    {
        // Settings is static, so these assignments redirect every later load and save in the
        // process. They must run before a ConfigEditorForm is built, because the form reads the
        // file when it is constructed.
        Settings.ConfigsPath = _dir;
        Settings.ConfigFilePath = Path.Combine(_dir, "SvcSentinel.json");
    }

    public void Dispose()
    {
        // Only the picker test sets this variable; passing null removes it, so a later test cannot
        // find services in a deleted folder. The recursive delete also removes the config file and
        // the .service files.
        Environment.SetEnvironmentVariable("SVCSENTINEL_SCM_DIR", null);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Calls the private save handler directly with the form as sender, as a click would. The
    /// null-forgiving operator means a renamed handler fails here with a NullReferenceException.
    /// </summary>
    private static void Save(ConfigEditorForm form) =>
        typeof(ConfigEditorForm).GetMethod("OnSaveClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object?[] { form, EventArgs.Empty });

    [Fact]
    public void Form_loads_and_saves_the_config_file()
    {
        // The file mixes parts that should survive saving with parts that should not: a foreign
        // "Other" section, an unknown "Dropped" key, a blank recipient, an hh:mm restart time and
        // an application with an empty name. The assertions after Save check each of them.
        File.WriteAllText(Settings.ConfigFilePath, @"{
  ""Other"": { ""Keep"": 1 },
  ""SvcSentinel_Settings"": {
    ""LicenseKey"": ""K-1"", ""Notifications"": { ""Enabled"": false }, ""Dropped"": 5,
    ""Infrastructure"": { ""SvcSentinel_IP"": ""127.0.0.1"", ""SvcSentinel_Port"": 56013, ""SvsSentinelInterface_IP"": ""127.0.0.1"", ""SvsSentinelInterface_Port"": 56014 },
    ""SmtpSettings"": { ""Enabled"": true, ""SmtpServer"": ""127.0.0.1"", ""SmtpPort"": 25, ""UseSsl"": false, ""FromAddress"": ""svc@example.test"", ""ToAddresses"": [ ""ops@example.test"", "" "" ] },
    ""MonitoredServices"": [ { ""Name"": ""Spooler"", ""DisplayName"": ""Print Spooler"", ""AutoRestart"": true, ""RestartTime"": ""07:30"", ""LastAutoRestart"": ""2026-01-02T03:04:05"", ""CheckInterval_sec"": 45 } ],
    ""MonitoredApplications"": [ { ""Name"": """", ""Path"": ""/opt/tools/agent.exe"", ""NotifyOnStop"": true } ]
  }
}");
        using var form = new ConfigEditorForm();
        var services = Field<DataGridView>(form, "_gridServices");
        // The hh:mm restart time is loaded as a daily schedule and shown through the cron
        // translator; it is written back as a cron expression below.
        Assert.Equal("Every day at 07:30", services.Rows[0].Cells["colSvcRestartTime"].Value);
        // The grid shows the last restart only to the minute, but the seconds survive in the saved
        // file.
        Assert.Equal("2026-01-02 03:04", services.Rows[0].Cells["colSvcLastRestart"].Value);
        // The whitespace-only recipient is dropped, so only one row is left.
        Assert.Single(Field<DataGridView>(form, "_gridRecipients").Rows);
        // Loading leaves the form clean; changing a control marks it dirty, and saving clears the
        // flag again.
        Assert.False(Field<bool>(form, "_isDirty"));

        Field<NumericUpDown>(form, "_numericSmtpPort").Value = 2525;
        Assert.True(Field<bool>(form, "_isDirty"));
        Save(form);
        Assert.False(Field<bool>(form, "_isDirty"));

        var saved = JObject.Parse(File.ReadAllText(Settings.ConfigFilePath));
        // Keys outside SvcSentinel_Settings are kept, so saving must merge into the existing JSON.
        Assert.Equal(1, (int)saved["Other"]!["Keep"]!);
        var s = (JObject)saved["SvcSentinel_Settings"]!;
        Assert.Equal("K-1", (string?)s["LicenseKey"]);
        Assert.False((bool)s["Notifications"]!["Enabled"]!);
        // Unknown keys inside the settings section are not written back.
        Assert.Null(s["Dropped"]);
        Assert.Equal(56013, (int)s["Infrastructure"]!["SvcSentinel_Port"]!);
        Assert.Equal(2525, (int)s["SmtpSettings"]!["SmtpPort"]!);
        Assert.Equal(new[] { "ops@example.test" }, s["SmtpSettings"]!["ToAddresses"]!.Values<string>());
        var svc = s["MonitoredServices"]![0]!;
        // "07:30" is saved as "30 7 * * *": minute 30, hour 7, every day.
        Assert.Equal(("Spooler", "Print Spooler", "30 7 * * *", 45), ((string?)svc["Name"], (string?)svc["DisplayName"], (string?)svc["RestartTime"], (int)svc["CheckInterval_sec"]!));
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), (DateTime)svc["LastAutoRestart"]!);
        var app = s["MonitoredApplications"]![0]!;
        // The empty application name is filled from the path's file name without its extension, so
        // "/opt/tools/agent.exe" becomes "agent".
        Assert.Equal(("agent", "/opt/tools/agent.exe", true), ((string?)app["Name"], (string?)app["Path"], (bool)app["NotifyOnStop"]!));
    }

    [Fact]
    public void Without_a_file_the_form_shows_defaults_and_save_creates_it()
    {
        // No file has been written, so the form falls back to defaults and says in the status
        // label that the file is missing.
        using var form = new ConfigEditorForm();
        Assert.Equal(56003, Field<NumericUpDown>(form, "_numericSvcPort").Value);
        Assert.Contains("Config not found", Field<Label>(form, "_labelStatus").Text);

        // Saving without an existing file creates it from those defaults.
        Save(form);
        var s = JObject.Parse(File.ReadAllText(Settings.ConfigFilePath))["SvcSentinel_Settings"]!;
        Assert.True((bool)s["Notifications"]!["Enabled"]!);
        Assert.Equal(587, (int)s["SmtpSettings"]!["SmtpPort"]!);
        Assert.Empty(s["MonitoredServices"]!);
    }

    [Fact]
    public void Service_picker_lists_the_known_services_and_gives_the_chosen_one()
    {
        // The picker lists services from the folder this variable names; each "<name>.service"
        // file holds Key=Value lines.
        Environment.SetEnvironmentVariable("SVCSENTINEL_SCM_DIR", _dir);
        File.WriteAllText(Path.Combine(_dir, "Spooler.service"), "DisplayName=Print Spooler\nStatus=Running\n");
        File.WriteAllText(Path.Combine(_dir, "w32time.service"), "DisplayName=Windows Time\n");
        File.WriteAllText(Path.Combine(_dir, "Agent.service"), "DisplayName=agent host\nStatus=Paused\n");

        // "SPOOLER" still preselects the "Spooler" entry, so matching the initial name ignores
        // case.
        using var picker = new ServicePickerForm("SPOOLER");
        var list = Field<ListView>(picker, "_list");
        _ = list.Handle;   // Mono's ListView counts selected items only once it has a handle, as it has when shown.
        // Rows are sorted by display name ignoring case ("agent host" before "Print Spooler"),
        // with columns for display name, service name and status. A file without a Status line
        // shows as Stopped.
        Assert.Equal(new[] { "agent host|Agent|Paused", "Print Spooler|Spooler|Running", "Windows Time|w32time|Stopped" },
            list.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text))));
        Assert.Equal(("Spooler", "Print Spooler"), (picker.SelectedServiceName, picker.SelectedDisplayName));
        Assert.True(Field<Button>(picker, "_buttonOk").Enabled);

        // With no row selected, OK is disabled; selecting another row updates both selected names.
        list.Items[1].Selected = false;
        Assert.False(Field<Button>(picker, "_buttonOk").Enabled);
        list.Items[2].Selected = true;
        Assert.Equal(("w32time", "Windows Time"), (picker.SelectedServiceName, picker.SelectedDisplayName));
    }

    [Fact]
    public void Send_test_email_warns_without_a_recipient_and_sends_the_forms_settings()
    {
        // The sink starts listening first so that its OS-assigned port can be written into the
        // config.
        using var smtp = new SmtpSink();
        File.WriteAllText(Settings.ConfigFilePath, @"{ ""SvcSentinel_Settings"": { ""SmtpSettings"": { ""Enabled"": true, ""SmtpServer"": ""127.0.0.1"", ""SmtpPort"": " + smtp.Port
            + @", ""UseSsl"": false, ""FromAddress"": ""svc@example.test"", ""FromDisplayName"": ""Sentinel"", ""ToAddresses"": [] } } }");
        using var form = new ConfigEditorForm();
        // Once this context is installed, the click handler's awaits post their continuations to
        // it. They run only when Pump is called.
        var ui = new PumpedContext();
        SynchronizationContext.SetSynchronizationContext(ui);
        // The closer must be running before the click, because each message box blocks inside its
        // own modal loop until the timer closes it.
        using var boxes = new MessageBoxCloser();
        var button = Field<Button>(form, "_buttonTestEmail");
        void Click() => typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(button, new object[] { EventArgs.Empty });

        // The tray's Exit (Application.Exit) in an earlier test leaves a quit message on this thread that would end the box's modal loop at once.
        Application.DoEvents();
        // With an empty recipient list the handler only warns; nothing reaches the sink.
        Click();
        Assert.Equal(new[] { "Add at least one recipient before testing." }, boxes.Texts);
        Assert.Null(smtp.Mail);

        Field<DataGridView>(form, "_gridRecipients").Rows.Add("ops@example.test");
        Click();
        // The button stays disabled while the send is in flight.
        Assert.False(button.Enabled);
        // Polls for up to 20 seconds. Each round runs the queued continuations and the WinForms
        // messages, which also lets the closer's timer tick, until the handler re-enables the
        // button.
        Assert.True(SpinWait.SpinUntil(() => { ui.Pump(); Application.DoEvents(); return button.Enabled; }, 20000));
        Assert.Equal("Test email sent successfully.", boxes.Texts.Last());
        Assert.Contains("MAIL FROM:<svc@example.test>", smtp.Mail);
        Assert.Contains("RCPT TO:<ops@example.test>", smtp.Mail);
        Assert.Contains("This is a test message from SvcSentinel", smtp.Mail);
    }

    /// <summary>
    /// As a UI thread's message loop, runs the handler's continuations on the test thread when pumped. (Mono's
    /// WindowsFormsSynchronizationContext posts to the thread that first used it, which need not be this one.)
    /// </summary>
    private sealed class PumpedContext : SynchronizationContext
    {
        /// <summary>
        /// A concurrent queue is used because Post may be called from thread-pool threads while
        /// Pump drains the queue on the test thread.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Run, object? State)> _posted = new();
        public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));
        /// <summary>
        /// Loops until the queue is empty, so callbacks posted while earlier ones run are drained
        /// in the same call.
        /// </summary>
        public void Pump() { while (_posted.TryDequeue(out var p)) p.Run(p.State); }
    }

    /// <summary>Closes each "Test Email" message box from inside its modal loop, where this thread's WinForms timer ticks, and keeps its text.</summary>
    private sealed class MessageBoxCloser : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the thread running the message loop, so its ticks arrive on
        /// the test thread even inside a message box's modal loop.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        private Form? _closed;
        public readonly List<string> Texts = new();

        public MessageBoxCloser()
        {
            _timer.Tick += (_, _) =>
            {
                // Skipping _closed avoids recording the same box twice while it is still listed in
                // OpenForms during closing.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Test Email" && f.Modal && f != _closed);
                if (box is null) return;
                // Reads the box's private text field by reflection before closing it.
                Texts.Add(Field<string>(box, "msgbox_text"));
                box.Close();
                _closed = box;
            };
            _timer.Start();
        }

        public void Dispose() => _timer.Dispose();
    }

    /// <summary>Just enough of an SMTP server on 127.0.0.1 to take one message: Mail holds the commands and the DATA.</summary>
    private sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 asks the OS for a free loopback port; Port reads the assigned number after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Volatile because the serving task writes Mail while the test thread reads it.
        /// </summary>
        public volatile string? Mail;
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            _listener.Start();
            // Only one client is accepted, which is enough for a single test send.
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            var text = new StringBuilder();
            await writer.WriteLineAsync("220 sink");
            for (string? line; (line = await reader.ReadLineAsync()) is not null;)
            {
                text.AppendLine(line);
                // The verb is the first word in upper case, e.g. "MAIL" from "MAIL FROM:<...>".
                var verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "DATA")
                {
                    await writer.WriteLineAsync("354 go on");
                    // Reads the message until a line holding only "." (SMTP's end of data); the
                    // dot itself is not recorded.
                    for (string? d; (d = await reader.ReadLineAsync()) is not null && d != ".";) text.AppendLine(d);
                    // Mail is set before the 250 reply goes out, so it is already filled when the
                    // client's send completes.
                    Mail = text.ToString();
                }
                // Every other command, such as EHLO, MAIL FROM or RCPT TO, is accepted with 250;
                // QUIT gets 221 and ends the session.
                await writer.WriteLineAsync(verb == "QUIT" ? "221 bye" : "250 ok");
                if (verb == "QUIT") return;
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
