/*
 * Shows the notification service's status and destination list and runs each destination action
 * through NotificationsClient. RefreshAsync reads the status and then the list. The action methods
 * call the client, report in the message label, and re-read the list after a success (after a
 * test, whatever its result). Fill rebuilds the rows while keeping the selection by Id, and
 * UpdateButtons ties the buttons to that selection. RefreshAsync, TestAsync, DoneAsync and
 * RefreshListAsync check IsDisposed after awaiting, so closing the panel mid-request leaves its
 * controls alone.
 */
using System.Drawing;
using System.Windows.Forms;
using SOLMEVIO.Tools.WinFormsKit;
using SvcSentinel.Shared;
using SvcSentinel_UI.Updates;

namespace SvcSentinel_UI.Notifications;

/// <summary>
/// The Notifications tab: the status line and the destinations, each action going through the
/// service's local notifications API (<see cref="NotificationsClient"/>).
/// </summary>
internal sealed class NotificationsPanel : UserControl
{
    private readonly NotificationsClient _client;
    private readonly WrapLabel _statusLine = new() { Dock = DockStyle.Top, Padding = new Padding(0, 6, 0, 6) };
    private readonly WrapLabel _message = new() { Dock = DockStyle.Top, Padding = new Padding(0, 0, 0, 6) };
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        ShowItemToolTips = true,
    };
    private readonly Button _add = Action("Add...");
    private readonly Button _toggle = Action("Turn off");
    private readonly Button _rename = Action("Rename...");
    private readonly Button _delete = Action("Delete");
    private readonly Button _test = Action("Send test");
    private readonly Button _deliveries = Action("Deliveries...");
    private readonly Button _secret = Action("Signing secret...");
    private readonly Button _refresh = Action("Refresh");

    public NotificationsPanel(NotificationsClient client)
    {
        _client = client;
        Dock = DockStyle.Fill;
        Padding = new Padding(12);
        foreach (var (name, width) in new[] { ("Name", 150), ("Kind", 110), ("Alerts", 150), ("Min. severity", 85), ("Where", 120), ("Last result", 260) })
            _list.Columns.Add(name, width);
        ListViewHeaderTheme.Attach(_list);

        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        buttons.Controls.AddRange(new Control[] { _add, _toggle, _rename, _delete, _test, _deliveries, _secret, _refresh });
        WrapLabel disclosure = new() { Dock = DockStyle.Bottom, Padding = new Padding(0, 6, 0, 0), Text = NotificationsScreen.Disclosure };
        ThemeApplier.SetRole(disclosure, TextRole.Muted);
        WrapLabel intro = new() { Dock = DockStyle.Top, Text = NotificationsScreen.Intro + " " + NotificationsScreen.SharedNote };

        // Docking follows reverse add order: the list, added first, fills what the others leave.
        Controls.Add(_list);
        // In reverse order the intro docks at the very top, above the status line and the message,
        // and the disclosure, added last, ends up below the buttons.
        Controls.Add(_message);
        Controls.Add(_statusLine);
        Controls.Add(intro);
        Controls.Add(buttons);
        Controls.Add(disclosure);

        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        _add.Click += async (_, _) => await AddClickedAsync();
        // Toggle sends the opposite of the row's current Enabled value.
        _toggle.Click += async (_, _) => { if (Selected is { } d) await SetEnabledAsync(d, !d.Enabled); };
        _rename.Click += async (_, _) =>
        {
            // Ask returns null on Cancel, which skips the rename; otherwise the text is sent as
            // typed.
            if (Selected is { } d && Ask("Rename destination", "New name", d.Name) is { } name)
                await RenameAsync(d, name);
        };
        _delete.Click += async (_, _) =>
        {
            // Only an explicit Yes deletes; any other answer leaves the destination untouched.
            if (Selected is { } d && MessageBox.Show(FindForm(), $"Delete the destination \"{d.Name}\"? Every computer under this license stops sending to it.",
                    "Delete destination", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                await DeleteAsync(d);
        };
        _test.Click += async (_, _) => { if (Selected is { } d) await TestAsync(d); };
        _deliveries.Click += (_, _) =>
        {
            // The deliveries dialog is modal and disposed when it closes, and the list isn't
            // re-read afterwards.
            if (Selected is not { } d) return;
            using DeliveriesForm form = new(_client, d);
            form.ShowDialog(FindForm());
        };
        _secret.Click += async (_, _) =>
        {
            // A failed fetch shows its error inside SecretAsync and returns null, so no dialog
            // opens.
            if (Selected is { } d && await SecretAsync(d) is { } secret)
                ShowSecret(d.Name, "The signing secret of this Webhook destination. Each post carries the header NotificationCentral-Signature made with it.", secret);
        };
        _refresh.Click += async (_, _) => await RefreshAsync();
        UpdateButtons();
    }

    /// <summary>
    /// Holds the list last passed to Fill, including the empty list after a failed read.
    /// </summary>
    internal IReadOnlyList<NotificationDestination> Destinations { get; private set; } = new List<NotificationDestination>();

    internal string StatusText => _statusLine.Text;

    internal string MessageText => _message.Text;

    /// <summary>
    /// Null unless exactly one row is selected; each row's Tag holds its destination.
    /// </summary>
    private NotificationDestination? Selected => _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as NotificationDestination : null;

    /// <summary>Reads the status line and the destinations from the service.</summary>
    public async Task RefreshAsync()
    {
        // Clears the previous action's message so it doesn't sit next to fresh status.
        Show(_message, "", null);
        var status = await _client.StatusAsync();
        if (IsDisposed) return;
        // When the status can't be read, the list is emptied and never requested.
        if (!status.Ok || status.Value is null)
        {
            Show(_statusLine, status.Error, false);
            Fill(new List<NotificationDestination>());
            return;
        }
        var s = status.Value;
        // The line reads, for example, "Sending is on. Licensed." followed by any outbox text and
        // "This computer: " plus its name. A missing license or an outbox problem puts the whole
        // line in the error colour.
        var parts = new List<string> { s.SendingEnabled ? "Sending is on." : NotificationsScreen.SendingOffText };
        parts.Add(s.HasLicense ? "Licensed." : NotificationsScreen.NotLicensedText);
        if (s.OutboxText.Length > 0) parts.Add(s.OutboxText);
        parts.Add("This computer: " + s.Computer + ".");
        Show(_statusLine, string.Join(" ", parts), s.HasLicense && !s.OutboxProblem ? null : false);

        var list = await _client.ListAsync();
        if (IsDisposed) return;
        // The status line already says when there is no license.
        if (!list.Ok && (s.HasLicense || list.Code != NotificationsLocalApi.NotLicensedCode)) Show(_message, list.Error, false);
        // A failed list read still calls Fill with an empty list, so rows from an earlier refresh
        // don't linger.
        Fill(list.Value ?? new List<NotificationDestination>());
    }

    internal async Task<CreatedNotificationDestination?> AddAsync(NewNotificationDestination destination)
    {
        var r = await _client.CreateAsync(destination);
        // Returns null on failure. The success text uses the name the service sends back.
        if (!await DoneAsync(r.Ok, r.Error, $"Added \"{r.Value?.Destination?.Name}\".")) return null;
        return r.Value;
    }

    internal async Task<bool> SetEnabledAsync(NotificationDestination d, bool enabled)
    {
        var r = await _client.UpdateAsync(d.Id, new NotificationDestinationChange { Enabled = enabled });
        return await DoneAsync(r.Ok, r.Error, $"\"{d.Name}\" is turned {(enabled ? "on" : "off")}.");
    }

    internal async Task<bool> RenameAsync(NotificationDestination d, string name)
    {
        var r = await _client.UpdateAsync(d.Id, new NotificationDestinationChange { Name = name });
        // The confirmation quotes the name as the service returned it, not the typed text.
        return await DoneAsync(r.Ok, r.Error, $"Renamed to \"{r.Value?.Name}\".");
    }

    internal async Task<bool> DeleteAsync(NotificationDestination d)
    {
        var r = await _client.DeleteAsync(d.Id);
        return await DoneAsync(r.Ok, r.Error, $"Deleted \"{d.Name}\".");
    }

    internal async Task<bool> TestAsync(NotificationDestination d)
    {
        Show(_message, $"Sending a test to \"{d.Name}\"...", null);
        var r = await _client.TestAsync(d.Id);
        if (IsDisposed) return false;
        // After a successful request, TestText supplies both the text and the ok flag, so the
        // returned value is its verdict rather than only the request's success.
        var (text, ok) = r.Ok ? NotificationsScreen.TestText(r.Value) : (r.Error, false);
        Show(_message, text, ok);
        // The destination's last result changes with the test.
        await RefreshListAsync();
        return ok;
    }

    internal async Task<string?> SecretAsync(NotificationDestination d)
    {
        // Only an error is reported here; the caller shows the secret.
        var r = await _client.SecretAsync(d.Id);
        if (!r.Ok) Show(_message, r.Error, false);
        return r.Ok ? r.Value?.SigningSecret : null;
    }

    private async Task AddClickedAsync()
    {
        using AddDestinationForm form = new();
        if (form.ShowDialog(FindForm()) != DialogResult.OK) return;
        // The secret dialog opens only when the service returned a created destination with a
        // non-empty SigningSecret.
        if (await AddAsync(form.Destination) is { SigningSecret: { Length: > 0 } secret } created)
            ShowSecret(created.Destination.Name, "The signing secret of the new Webhook destination. It is shown once here: copy it now into the receiving endpoint, which checks the header NotificationCentral-Signature with it.", secret);
    }

    /// <summary>Shows the action's result and re-reads the list after a success.</summary>
    private async Task<bool> DoneAsync(bool ok, string error, string doneText)
    {
        // A disposed panel skips both the message and the list re-read but still returns the
        // action's outcome.
        if (IsDisposed) return ok;
        Show(_message, ok ? doneText : error, ok);
        if (ok) await RefreshListAsync();
        return ok;
    }

    private async Task RefreshListAsync()
    {
        var list = await _client.ListAsync();
        // Unlike RefreshAsync, a failed read here leaves the current rows and message as they are,
        // so the action's result stays visible.
        if (!IsDisposed && list.Ok) Fill(list.Value ?? new List<NotificationDestination>());
    }

    private void Fill(List<NotificationDestination> destinations)
    {
        // The selection is remembered by Id before the rows are rebuilt, then restored on the row
        // with the same Id.
        var selected = Selected?.Id;
        Destinations = destinations;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var d in destinations)
        {
            var (result, ok) = NotificationsScreen.LastResult(d);
            // No event types, or the AllEventTypes marker among them, reads as "All alerts";
            // otherwise the short labels are joined.
            var alerts = d.EventTypes.Count == 0 || d.EventTypes.Contains(NotificationsLocalApi.AllEventTypes)
                ? "All alerts"
                : string.Join(", ", d.EventTypes.Select(NotificationsScreen.ShortLabel));
            _list.Items.Add(new ListViewItem(new[] { d.Name, NotificationKinds.DisplayName(d.Kind), alerts, d.MinSeverity, NotificationsScreen.Where(d), result })
            {
                // Tag lets Selected recover the destination. Only a last result flagged false
                // turns the row red; true or null keeps the list colour.
                Tag = d,
                ToolTipText = d.TargetHint,
                ForeColor = ok == false ? Color.Firebrick : _list.ForeColor,
            }).Selected = d.Id == selected;
        }
        _list.EndUpdate();
        // Clearing the items drops the old selection, so the buttons are recomputed from the
        // restored one.
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var d = Selected;
        // With nothing selected, the toggle reads "Turn off" but is disabled.
        _toggle.Text = d is { Enabled: false } ? "Turn on" : "Turn off";
        _toggle.Enabled = _rename.Enabled = _delete.Enabled = _test.Enabled = _deliveries.Enabled = d is not null;
        // d?.Kind is null without a selection, so the secret button needs a selected Webhook
        // destination.
        _secret.Enabled = d?.Kind == NotificationKinds.Webhook;
    }

    /// <summary>A null <paramref name="ok"/> shows the text in the neutral colour.</summary>
    private static void Show(Label label, string text, bool? ok)
    {
        label.Text = text;
        ThemeApplier.SetRole(label, ok switch { true => TextRole.Success, false => TextRole.Error, _ => TextRole.Secondary });
    }

    private static Button Action(string text) => new() { Text = text, AutoSize = true };

    private string? Ask(string title, string caption, string value)
    {
        using Form form = Dialog(title);
        // Docked Top in reverse: the box is added first, so the caption label added after it sits
        // above it.
        TextBox box = new() { Text = value, Dock = DockStyle.Top };
        form.Controls.Add(box);
        form.Controls.Add(new Label { Text = caption, Dock = DockStyle.Top, AutoSize = true });
        // Returns the box text on OK and null on any other close.
        return form.ShowDialog(FindForm()) == DialogResult.OK ? box.Text : null;
    }

    private void ShowSecret(string name, string note, string secret)
    {
        using Form form = Dialog("Signing secret: " + name, cancel: false);
        // Read-only, so the secret can be selected and copied but not edited.
        form.Controls.Add(new TextBox { Text = secret, ReadOnly = true, Dock = DockStyle.Top });
        form.Controls.Add(new WrapLabel { Text = note, Dock = DockStyle.Top, Padding = new Padding(0, 0, 0, 6) });
        form.ShowDialog(FindForm());
    }

    /// <summary>A small dialog with OK (and Cancel); the caller adds its controls docked Top in reverse order.</summary>
    private static Form Dialog(string title, bool cancel = true)
    {
        Form form = new()
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(460, 150),
            Padding = new Padding(12),
        };
        FlowLayoutPanel bottom = new() { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        Button ok = new() { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        bottom.Controls.Add(ok);
        form.AcceptButton = ok;
        // Without a Cancel button, OK also answers Escape; when cancel is true, Cancel takes over
        // that role.
        form.CancelButton = ok;
        if (cancel)
        {
            Button no = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            // The right-to-left flow keeps OK at the right edge with Cancel to its left.
            bottom.Controls.Add(no);
            form.CancelButton = no;
        }
        form.Controls.Add(bottom);
        ThemeManager.Attach(form);
        // The caller owns and disposes the returned form, as Ask and ShowSecret do with using.
        return form;
    }
}

/// <summary>Asks for a new destination: name, kind, target, this computer only, alert types and minimum severity.</summary>
internal sealed class AddDestinationForm : Form
{
    private readonly TextBox _name = new() { Width = 300 };
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly Label _targetCaption = new() { AutoSize = true };
    private readonly TextBox _target = new() { Width = 420 };
    private readonly Label _hint = new() { AutoSize = true, MaximumSize = new Size(560, 0) };
    private readonly CheckBox _thisComputer = new() { Text = "Only alerts from this computer", AutoSize = true };
    private readonly CheckedListBox _types = new() { CheckOnClick = true, Width = 420, Height = 96 };
    private readonly ComboBox _severity = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };

    public AddDestinationForm()
    {
        ScreenFit.Init(this);
        Text = "Add a notification destination";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // Kinds are listed in NotificationKinds.All order, which Kind relies on to map the
        // selected index back.
        foreach (var kind in NotificationKinds.All) _kind.Items.Add(NotificationKinds.DisplayName(kind));
        // Every alert type starts checked.
        foreach (var type in AlertEventTypes.All) _types.Items.Add(AlertEventTypes.Label(type), true);
        foreach (var severity in NotificationSeverities.All) _severity.Items.Add(severity);
        // Wired before SelectedIndex is set below, so the caption and hint are filled for the
        // first kind.
        _kind.SelectedIndexChanged += (_, _) =>
        {
            _targetCaption.Text = NotificationKinds.TargetCaption(Kind);
            _hint.Text = NotificationKinds.TargetHint(Kind);
        };
        _kind.SelectedIndex = 0;
        _severity.SelectedIndex = 0;

        FlowLayoutPanel fields = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
        Button ok = new() { Text = "Add", AutoSize = true, DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Anchored right so that Add and Cancel line up with the right edge of the top-down field
        // column.
        FlowLayoutPanel buttons = new() { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        fields.Controls.AddRange(new Control[]
        {
            Caption("Name"), _name, Caption("Kind"), _kind, _targetCaption, _target, _hint, _thisComputer,
            Caption("Alert types"), _types, Caption("Minimum severity"), _severity, buttons,
        });
        Controls.Add(fields);
        AcceptButton = ok;
        CancelButton = cancel;
        ThemeManager.Attach(this);
    }

    /// <summary>
    /// A missing selection (-1) falls back to the first kind.
    /// </summary>
    private string Kind => NotificationKinds.All[Math.Max(0, _kind.SelectedIndex)];

    /// <summary>
    /// EventTypes relies on the checked list holding AlertEventTypes.All in the same order. With
    /// nothing checked the list is empty, which the panel's Fill shows as "All alerts". MinSeverity
    /// falls back to "Info" when no severity is selected.
    /// </summary>
    public NewNotificationDestination Destination => new()
    {
        Name = _name.Text,
        Kind = Kind,
        Target = _target.Text,
        ThisComputerOnly = _thisComputer.Checked,
        EventTypes = AlertEventTypes.All.Where((_, i) => _types.GetItemChecked(i)).ToList(),
        MinSeverity = (string?)_severity.SelectedItem ?? "Info",
    };

    /// <summary>
    /// The top margin separates each caption from the field above it.
    /// </summary>
    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(0, 8, 0, 2) };
}
