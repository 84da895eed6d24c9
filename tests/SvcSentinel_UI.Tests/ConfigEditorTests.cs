using System.Reflection;
using Newtonsoft.Json.Linq;
using SvcSentinel;
using SvcSentinel_UI.Forms;
using static SvcSentinel_UI.Tests.CronTests;

namespace SvcSentinel_UI.Tests;

/// <summary>The Settings window's configuration tabs, loading and saving SvcSentinel.json in a temp folder.</summary>
public sealed class ConfigEditorTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "svcs-config-" + Guid.NewGuid().ToString("N"))).FullName;

    public ConfigEditorTests()
    {
        Settings.ConfigsPath = _dir;
        Settings.ConfigFilePath = Path.Combine(_dir, "SvcSentinel.json");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private static void Save(ConfigEditorForm form) =>
        typeof(ConfigEditorForm).GetMethod("OnSaveClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object?[] { form, EventArgs.Empty });

    [Fact]
    public void Form_loads_and_saves_the_config_file()
    {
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
        Assert.Equal("Every day at 07:30", services.Rows[0].Cells["colSvcRestartTime"].Value);
        Assert.Equal("2026-01-02 03:04", services.Rows[0].Cells["colSvcLastRestart"].Value);
        Assert.Single(Field<DataGridView>(form, "_gridRecipients").Rows);
        Assert.False(Field<bool>(form, "_isDirty"));

        Field<NumericUpDown>(form, "_numericSmtpPort").Value = 2525;
        Assert.True(Field<bool>(form, "_isDirty"));
        Save(form);
        Assert.False(Field<bool>(form, "_isDirty"));

        var saved = JObject.Parse(File.ReadAllText(Settings.ConfigFilePath));
        Assert.Equal(1, (int)saved["Other"]!["Keep"]!);
        var s = (JObject)saved["SvcSentinel_Settings"]!;
        Assert.Equal("K-1", (string?)s["LicenseKey"]);
        Assert.False((bool)s["Notifications"]!["Enabled"]!);
        Assert.Null(s["Dropped"]);
        Assert.Equal(56013, (int)s["Infrastructure"]!["SvcSentinel_Port"]!);
        Assert.Equal(2525, (int)s["SmtpSettings"]!["SmtpPort"]!);
        Assert.Equal(new[] { "ops@example.test" }, s["SmtpSettings"]!["ToAddresses"]!.Values<string>());
        var svc = s["MonitoredServices"]![0]!;
        Assert.Equal(("Spooler", "Print Spooler", "30 7 * * *", 45), ((string?)svc["Name"], (string?)svc["DisplayName"], (string?)svc["RestartTime"], (int)svc["CheckInterval_sec"]!));
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), (DateTime)svc["LastAutoRestart"]!);
        var app = s["MonitoredApplications"]![0]!;
        Assert.Equal(("agent", "/opt/tools/agent.exe", true), ((string?)app["Name"], (string?)app["Path"], (bool)app["NotifyOnStop"]!));
    }

    [Fact]
    public void Without_a_file_the_form_shows_defaults_and_save_creates_it()
    {
        using var form = new ConfigEditorForm();
        Assert.Equal(56003, Field<NumericUpDown>(form, "_numericSvcPort").Value);
        Assert.Contains("Config not found", Field<Label>(form, "_labelStatus").Text);

        Save(form);
        var s = JObject.Parse(File.ReadAllText(Settings.ConfigFilePath))["SvcSentinel_Settings"]!;
        Assert.True((bool)s["Notifications"]!["Enabled"]!);
        Assert.Equal(587, (int)s["SmtpSettings"]!["SmtpPort"]!);
        Assert.Empty(s["MonitoredServices"]!);
    }
}
