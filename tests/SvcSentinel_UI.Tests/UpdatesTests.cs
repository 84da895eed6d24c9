/*
 * Checks the update notice rules of SvcSentinelUpdates, set to version 1.2.0, against a Ratchet
 * checker that reads key=value lines from the file named by SVCSENTINEL_RATCHET_FILE. Each test
 * writes the lines it wants, calls CheckAsync to load them, and then reads the notice flags and
 * the display lines. Skipping a version, turning messages off and showing the tip are all expected
 * to hold across later checks, so most tests check again after the action. Appending lines to the
 * file and checking again shows how a newer answer moves the state on.
 */
using SOLMEVIO.Tools;
using SvcSentinel_UI.Updates;

namespace SvcSentinel_UI.Tests;

/// <summary>SvcSentinelUpdates' notice rules over the Ratchet stand-in, which answers from the file named by
/// SVCSENTINEL_RATCHET_FILE (one file per test; the tests of this class run one at a time).</summary>
public sealed class UpdatesTests : IDisposable
{
    /// <summary>
    /// One folder per test instance, deleted in Dispose along with the checker's file.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "svcs-ratchet-" + Guid.NewGuid().ToString("N"))).FullName;

    private SvcSentinelUpdates Updates(params string[] ratchetFile)
    {
        // With no lines given the file is never written, so the checker finds no file; the first
        // test expects that to read as Ratchet not installed.
        string file = Path.Combine(_dir, "ratchet.txt");
        Environment.SetEnvironmentVariable("SVCSENTINEL_RATCHET_FILE", file);
        if (ratchetFile.Length > 0) File.WriteAllLines(file, ratchetFile);
        // The running version is fixed at 1.2.0, so every version in the tests compares against a
        // known base.
        return new SvcSentinelUpdates(new RatchetUpdateChecker(SvcSentinelUpdates.Config()), "1.2.0");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Without_Ratchet_nothing_is_announced()
    {
        var updates = Updates();
        // Before any check the line reads Not checked yet; after a check that learns nothing it
        // becomes Not known.
        Assert.Equal("Not checked yet", updates.LatestVersionLine);
        await updates.CheckAsync();
        Assert.False(updates.NewVersionDue);
        Assert.Equal("Not known", updates.LatestVersionLine);
        Assert.Equal("Not installed on this computer", updates.RatchetLine);
    }

    [Fact]
    public async Task A_newer_version_is_offered_until_skipped()
    {
        // Installed with Managing=false means Ratchet is present but does not keep this product up
        // to date, so adding it to Ratchet is offered.
        var updates = Updates("Installed=true", "Managing=false", "LatestVersion=1.3.0", "ReleaseNotes=https://example.test/notes");
        int changes = 0;
        // Counts Changed events to show that each check and the skip each raise one.
        updates.Changed += () => changes++;
        await updates.CheckAsync();
        Assert.True(updates.NewVersionDue);
        Assert.Equal("SvcSentinel 1.3.0 is available (you have 1.2.0).", updates.NewVersionText);
        Assert.Equal("https://example.test/notes", updates.ReleaseNotesUrl);
        Assert.True(updates.CanAddToRatchet);
        Assert.Equal("Installed, but not keeping SvcSentinel up to date", updates.RatchetLine);

        updates.SkipThisVersion();
        Assert.False(updates.NewVersionDue);
        await updates.CheckAsync();   // the skip outlives the check
        Assert.False(updates.NewVersionDue);
        // Three events: the first check, the skip and the second check.
        Assert.Equal(3, changes);

        // The appended lines come after the old ones, and the test expects 1.4.0 to be read. A
        // file URL for the release notes is not handed on, so ReleaseNotesUrl ends up null.
        File.AppendAllLines(Path.Combine(_dir, "ratchet.txt"), new[] { "LatestVersion=1.4.0", "ReleaseNotes=file:///c:/notes.txt" });
        await updates.CheckAsync();   // a later version shows again
        Assert.True(updates.NewVersionDue);
        Assert.Null(updates.ReleaseNotesUrl);
    }

    [Fact]
    public async Task Messages_off_hides_the_notice_and_on_brings_it_back()
    {
        // Ratchet is not installed and 2.0 is newer, so the version notice and the tip suggesting
        // Ratchet are both due, but adding to Ratchet is not possible.
        var updates = Updates("Installed=false", "LatestVersion=2.0");
        await updates.CheckAsync();
        Assert.True(updates.NewVersionDue && updates.RatchetTipDue);
        Assert.False(updates.CanAddToRatchet);

        // Turning messages off hides both notices at once and still hides them after the next
        // check.
        updates.SetMessages(show: false);
        Assert.True(updates.MessagesOff);
        Assert.False(updates.NewVersionDue || updates.RatchetTipDue);
        await updates.CheckAsync();
        Assert.False(updates.NewVersionDue);

        updates.SetMessages(show: true);
        Assert.False(updates.MessagesOff);
        await updates.CheckAsync();
        Assert.True(updates.NewVersionDue);

        updates.RatchetTipDisplayed();   // the tip, once shown, waits for Ratchet to bring it back
        await updates.CheckAsync();
        Assert.False(updates.RatchetTipDue);
        Assert.True(updates.NewVersionDue);
    }

    [Fact]
    public async Task Adding_to_Ratchet_ends_the_notice()
    {
        var updates = Updates("Installed=true", "LatestVersion=1.3.0");
        await updates.CheckAsync();
        Assert.True(updates.CanAddToRatchet);

        (bool ok, string message) = await updates.AddToRatchetAsync();
        // A successful add means Ratchet now manages the product, which ends both notices; the
        // following check leaves them ended.
        Assert.True(ok, message);
        Assert.False(updates.NewVersionDue || updates.RatchetTipDue);
        Assert.Equal("Keeps SvcSentinel up to date", updates.RatchetLine);
        await updates.CheckAsync();
        Assert.False(updates.NewVersionDue);

        (ok, _) = await Updates("Installed=false", "LatestVersion=1.3.0").AddToRatchetAsync();
        // With Ratchet not installed the add fails instead of throwing.
        Assert.False(ok);
    }
}
