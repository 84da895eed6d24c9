/*
 * Tests the pause flags that PauseManager keeps as files under Settings.PausedPath: indefinite and
 * timed pauses, unreadable flags, and pausing or resuming everything configured. Each test
 * instance gets a fresh temp folder, set in the constructor. Dispose deletes that folder and puts
 * the earlier path back, so no test sees another test's flags or the real pause folder.
 */
using SvcSentinel;
using SvcSentinel.Shared;
using Xunit;

namespace SvcSentinel.Shared.Tests;

public sealed class PauseManagerTests : IDisposable
{
    /// <summary>
    /// Read when the field is initialised, before the constructor replaces the path, so Dispose can
    /// restore the value the process had.
    /// </summary>
    private readonly string _oldPath = Settings.PausedPath;

    public PauseManagerTests()
    {
        Settings.PausedPath = Path.Combine(Path.GetTempPath(), "svcsentinel-pause-" + Guid.NewGuid().ToString("N"));
    }

    public void Dispose()
    {
        // The folder only exists once a test has written a flag, so a missing folder is expected
        // and ignored.
        try { Directory.Delete(Settings.PausedPath, true); } catch (DirectoryNotFoundException) { }
        Settings.PausedPath = _oldPath;
    }

    [Fact]
    public void Indefinite_pause_holds_until_resumed()
    {
        PauseManager.PauseService("Spooler");
        Assert.True(PauseManager.IsServicePaused("Spooler"));
        // Service and application pauses live under separate folders ("Services" and "Apps", as
        // the paths below show), so pausing a service does not pause an application of the same
        // name.
        Assert.False(PauseManager.IsApplicationPaused("Spooler"));

        PauseManager.ResumeService("Spooler");
        Assert.False(PauseManager.IsServicePaused("Spooler"));
    }

    [Fact]
    public void Timed_pause_holds_then_expires_and_its_flag_is_removed()
    {
        PauseManager.PauseApplication("Notepad", TimeSpan.FromHours(1));
        Assert.True(PauseManager.IsApplicationPaused("Notepad"));

        // Pausing again replaces the one-hour expiry, and a negative duration puts it one second
        // in the past. The check therefore reports the application as not paused, and afterwards
        // the flag file is gone.
        PauseManager.PauseApplication("Notepad", TimeSpan.FromSeconds(-1));
        Assert.False(PauseManager.IsApplicationPaused("Notepad"));
        Assert.False(File.Exists(Path.Combine(Settings.PausedPath, "Apps", "Notepad.pause")));
    }

    [Fact]
    public void An_unreadable_flag_counts_as_paused()
    {
        var flag = Path.Combine(Settings.PausedPath, "Services", "Spooler.pause");
        Directory.CreateDirectory(Path.GetDirectoryName(flag)!);
        // A flag whose content cannot be read as a date still counts as a pause.
        File.WriteAllText(flag, "not a date");

        Assert.True(PauseManager.IsServicePaused("Spooler"));
    }

    [Fact]
    public void Pause_all_covers_the_configured_services_and_applications()
    {
        // PauseAll and ResumeAll act on the configured lists, so only A, B and App are checked
        // below.
        Settings.MonitoredServices = new() { new MonitoredService { Name = "A" }, new MonitoredService { Name = "B" } };
        Settings.MonitoredApplications = new() { new MonitoredApplication { Name = "App" } };

        PauseManager.PauseAllServices();
        PauseManager.PauseAllApplications();
        Assert.True(PauseManager.IsServicePaused("A") && PauseManager.IsServicePaused("B") && PauseManager.IsApplicationPaused("App"));

        PauseManager.ResumeAllServices();
        PauseManager.ResumeAllApplications();
        Assert.False(PauseManager.IsServicePaused("A") || PauseManager.IsServicePaused("B") || PauseManager.IsApplicationPaused("App"));
    }
}
