/*
 * NotificationsScreen holds the fixed texts for the Notifications tab and turns destination state,
 * test results and times into display strings. DeliveriesForm is a dialog for one destination. Its
 * constructor only builds the layout. When the dialog is first shown, it asks NotificationsClient
 * for up to 100 deliveries and lists them newest first, using NotificationsScreen.When for the
 * times.
 */
using System.Drawing;
using System.Windows.Forms;
using SOLMEVIO.Tools.WinFormsKit;
using SvcSentinel.Shared;

namespace SvcSentinel_UI.Notifications;

/// <summary>
/// The Notifications tab: send alerts to Slack, Microsoft Teams, Discord, Google Chat, PagerDuty or any HTTPS endpoint.
/// </summary>
internal static class NotificationsScreen
{
    internal const string Intro = "Send SvcSentinel's alerts to Slack, Microsoft Teams, Discord, Google Chat, PagerDuty or your " +
        "own HTTPS webhook. SOLMEVIO's NotificationCentral service delivers them, signed in with this computer's SvcSentinel " +
        "license or free trial. Email alerts (Email tab) keep working as before.";

    internal const string SharedNote = "Destinations belong to your license: every computer that runs SvcSentinel under " +
        "the same license uses the same list (tick \"Only alerts from this computer\" to limit one). A trial's destinations " +
        "do not carry over to a purchased license.";

    internal const string Disclosure = "What leaves this computer for notifications: while at least one destination is " +
        "turned on, each alert (its title and text, alert type, severity and time, this computer's name and the names " +
        "of the services or applications it is about, and any error message) goes over HTTPS to SOLMEVIO's relay (signed in " +
        "with this computer's license token; until SOLMEVIO has confirmed it, the alert is also kept in a small file on this " +
        "computer so that it is not lost) and on to SOLMEVIO's NotificationCentral service, which passes it on to your destinations. " +
        "NotificationCentral stores your destinations (name, kind, webhook URL or PagerDuty key, alert filter, the computer " +
        "that added it) and a delivery log (time, result, error). With no destination turned on, no alert is sent to SOLMEVIO.";

    internal const string NotLicensedText = "Notifications need a SvcSentinel license or an active free trial. Start the trial or activate your license on the License tab.";

    internal const string SendingOffText = "Sending is turned off on this computer (\"Notifications\": { \"Enabled\": false } in SvcSentinel.json). You can still manage the destinations.";

    /// <summary>The alert type written out as a short label.</summary>
    internal static string ShortLabel(string type) => type switch
    {
        "service.restarted" => "Restarted",
        "service.scheduled_restart" => "Scheduled restart",
        "service.restart_failed" => "Restart failed",
        "app.relaunched" => "App relaunched",
        "license.invalid" => "License",
        _ => type,
    };

    /// <summary>The last delivery of a destination as (text, success-or-null).</summary>
    internal static (string Text, bool? Ok) LastResult(NotificationDestination d)
    {
        // A turned-off destination reports null (neutral) when no reason is stored and false when
        // there is one, so a reason shows as a failure.
        if (!d.Enabled)
        {
            var why = string.IsNullOrWhiteSpace(d.DisabledReason) ? "Turned off" : "Turned off: " + d.DisabledReason;
            return (why, string.IsNullOrEmpty(d.DisabledReason) ? null : false);
        }
        // A failure wins only when it is newer than the last success or there has never been a
        // success. For example, success at 10:00 and failure at 10:05 gives "Failed …", but a
        // failure at 09:55 falls through to "Delivered 10:00". Equal times also count as
        // delivered.
        if (d.LastFailureUtc is { } failed && (d.LastSuccessUtc is null || failed > d.LastSuccessUtc))
            return ("Failed " + When(failed) + (string.IsNullOrWhiteSpace(d.LastError) ? "" : ": " + d.LastError), false);
        if (d.LastSuccessUtc is { } ok) return ("Delivered " + When(ok), true);
        // Reached when the destination is enabled and has neither time recorded.
        return ("Nothing sent yet", null);
    }

    /// <summary>Which computers a destination sends from (it is shared by the license's other computers).</summary>
    internal static string Where(NotificationDestination d)
        => string.IsNullOrEmpty(d.Scope) ? "All computers" : d.Scope;

    /// <summary>
    /// The time is shown in local time to the minute. In a custom format the ":" is replaced by the
    /// current culture's time separator, while "-" stays literal.
    /// </summary>
    internal static string When(DateTimeOffset utc) => utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The test result spelled out in words.</summary>
    internal static (string Text, bool Ok) TestText(NotificationTestResult? r)
    {
        // A missing result is reported as a failure rather than left blank.
        if (r is null) return ("No answer from the test.", false);
        // The suffix appears only when a status is present. For example, 410 gives " (HTTP 410)";
        // otherwise it is empty.
        var http = r.HttpStatus is { } s ? $" (HTTP {s})" : "";
        // "ConfirmationSent" counts as success alongside "Sent". Any unknown outcome falls to the
        // last arm, where Trim drops the trailing space left by a null Error, so "X" gives "Test
        // result: X".
        return r.Outcome switch
        {
            "Sent" => ($"Test delivered in {r.ElapsedMs} ms. Check the channel for the test card.", true),
            "Transient" => ($"The destination did not take the test right now{http}: {r.Error ?? "try again in a minute"}.", false),
            "Gone" => ("The destination no longer exists" + http + ": create a new webhook URL or key and add it again.", false),
            "Rejected" => ($"The destination refused the test{http}: {r.Error ?? "check the URL or key"}.", false),
            "ConfirmationSent" => ("A confirmation was sent again.", true),
            _ => ($"Test result: {r.Outcome}{http} {r.Error}".Trim(), false),
        };
    }
}

/// <summary>Where a destination's deliveries went, newest first.</summary>
internal sealed class DeliveriesForm : Form
{
    /// <summary>
    /// Both fields are set once in the constructor and used by OnShown to fetch this destination's
    /// deliveries.
    /// </summary>
    private readonly NotificationsClient _client;
    private readonly NotificationDestination _destination;
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        ShowItemToolTips = true,
    };
    /// <summary>
    /// Shows loading progress, the error, or the row count above the list.
    /// </summary>
    private readonly Updates.WrapLabel _status = new()
    {
        Dock = DockStyle.Top,
        Padding = new Padding(0, 0, 0, 6),
    };

    public DeliveriesForm(NotificationsClient client, NotificationDestination destination)
    {
        ScreenFit.Init(this);
        _client = client;
        _destination = destination;
        Text = "Deliveries: " + destination.Name;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(820, 420);
        MinimumSize = new Size(520, 300);
        // The column order must match the order of sub-items built for each row in OnShown.
        foreach (var (name, width) in new[] { ("Time", 130), ("Result", 90), ("HTTP", 50), ("Alerts", 55), ("Test", 45), ("Took", 60), ("Error", 340) })
            _list.Columns.Add(name, width);
        ListViewHeaderTheme.Attach(_list);
        Button close = new() { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
        FlowLayoutPanel bottom = new() { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 6, 12, 12) };
        bottom.Controls.Add(close);
        // The Fill controls are added before their Top/Bottom siblings, so they take only the
        // space those edges leave over.
        Panel middle = new() { Dock = DockStyle.Fill, Padding = new Padding(12, 12, 12, 0) };
        middle.Controls.Add(_list);
        middle.Controls.Add(_status);
        Controls.Add(middle);
        Controls.Add(bottom);
        // Close carries DialogResult.OK, so Enter and Esc both dismiss the dialog.
        AcceptButton = close;
        CancelButton = close;
        ThemeManager.Attach(this);
    }

    /// <summary>
    /// Loading happens after the window is visible, so the user sees "Loading..." while the request
    /// runs.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _status.Text = "Loading...";
        ThemeApplier.SetRole(_status, TextRole.Secondary);
        var r = await _client.DeliveriesAsync(_destination.Id, 100);
        // The user can close the dialog during the await, so nothing is touched once it is
        // disposed.
        if (IsDisposed) return;
        if (!r.Ok)
        {
            _status.Text = r.Error;
            ThemeApplier.SetRole(_status, TextRole.Warning);
            return;
        }
        // A successful reply with no list is treated as empty, which shows the "Nothing has been
        // sent" message.
        var list = r.Value ?? new System.Collections.Generic.List<NotificationDelivery>();
        _status.Text = list.Count == 0 ? "Nothing has been sent to this destination yet." : $"The last {list.Count} deliveries, newest first.";
        _list.BeginUpdate();
        // Rows are sorted here by attempt time rather than relying on the order the reply arrives
        // in.
        foreach (var d in list.OrderByDescending(d => d.AttemptUtc))
        {
            var item = new ListViewItem(new[] { NotificationsScreen.When(d.AttemptUtc), d.Outcome, d.HttpStatus?.ToString() ?? "", d.ItemCount.ToString(), d.IsTest ? "Yes" : "", $"{d.ElapsedMs} ms", d.Error ?? "" })
            {
                // The full error text goes into the tooltip because the Error column may cut it
                // short.
                ToolTipText = d.Error ?? "",
            };
            _list.Items.Add(item);
        }
        // BeginUpdate/EndUpdate wrap the additions so the list redraws once rather than once per
        // row.
        _list.EndUpdate();
    }
}
