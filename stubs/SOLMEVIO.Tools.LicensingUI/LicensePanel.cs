// Stand-in for SOLMEVIO.Tools.LicensingUI's LicensePanel: a plain WinForms control that shows an
// ILicenseScreenAdapter's state and forwards Activate, Import and Start trial to it.
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace SOLMEVIO.Tools.LicensingUI;

/// <summary>The License screen: state, status, computer, details, and the licence actions.</summary>
public sealed class LicensePanel : UserControl
{
    private readonly ILicenseScreenAdapter _adapter;
    private readonly FlowLayoutPanel _flow = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
    private readonly Label _state = new() { AutoSize = true };
    private readonly Label _status = TextLabel();
    private readonly Label _warning = TextLabel(Color.DarkOrange);
    private readonly Label _computer = TextLabel();
    private readonly Label _details = TextLabel();
    private readonly TextBox _key = new() { Width = 320 };
    private readonly TextBox _activateEmail = new() { Width = 320 };
    private readonly TextBox _trialEmail = new() { Width = 320 };
    private readonly Button _activate = new() { Text = "Activate", AutoSize = true };
    private readonly Button _trial = new() { AutoSize = true };
    private readonly Button _import = new() { Text = "Import license file...", AutoSize = true };
    private readonly Label _result = TextLabel();
    private readonly Panel _trialRow;

    public LicensePanel(ILicenseScreenAdapter adapter)
    {
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        _state.Font = new Font(SystemFonts.DefaultFont.FontFamily, SystemFonts.DefaultFont.Size + 2, FontStyle.Bold);

        Add(Heading(_adapter.ProductDisplayName + " license"));
        Add(_state);
        Add(_status);
        Add(_warning);
        Add(_computer);
        Add(_details);
        Add(TextLabel(text: _adapter.Screen.MachineNote));

        Add(Heading("Activate a license"));
        Add(Row(("License key", _key), ("Email", _activateEmail)));
        Add(_activate);

        _trialRow = Row(("Email", _trialEmail));
        Add(Heading("Free trial"));
        Add(_trialRow);
        Add(_trial);

        Add(Heading("License file"));
        Add(TextLabel(text: _adapter.Screen.OfflineNote));
        Add(_import);
        Add(_result);

        FlowLayoutPanel links = new() { AutoSize = true, WrapContents = true };
        links.Controls.Add(Link("Buy a license", _adapter.PurchaseUrl));
        links.Controls.Add(Link("Privacy", _adapter.PrivacyUrl));
        links.Controls.Add(Link("Support", _adapter.SupportUrl));
        Add(links);
        Add(TextLabel(Color.DimGray, _adapter.Screen.Disclosure));
        Controls.Add(_flow);

        _activate.Click += async (_, _) => await RunAsync(() => _adapter.ActivateAsync(_key.Text, _activateEmail.Text, Progress));
        _trial.Click += async (_, _) => await RunAsync(() => _adapter.StartTrialAsync(_trialEmail.Text, Progress));
        _import.Click += async (_, _) =>
        {
            using OpenFileDialog pick = new() { Title = "Import license file", Filter = "License files (*.lic;*.dat;*.json)|*.lic;*.dat;*.json|All files (*.*)|*.*" };
            if (pick.ShowDialog(FindForm()) == DialogResult.OK)
                await RunAsync(() => _adapter.ImportAsync(pick.FileName));
        };
        _adapter.LicenseChanged += OnLicenseChanged;
        Disposed += (_, _) => _adapter.LicenseChanged -= OnLicenseChanged;
        _flow.Resize += (_, _) => Wrap();
        RefreshState();
    }

    /// <summary>Shows the adapter's current state.</summary>
    public void RefreshState()
    {
        _adapter.Refresh();
        _state.Text = _adapter.State switch
        {
            LicenseScreenState.Licensed => "Licensed",
            LicenseScreenState.Trial => "Free trial",
            LicenseScreenState.Expired => "Expired",
            _ => "Not licensed",
        };
        _state.ForeColor = _adapter.State is LicenseScreenState.Licensed or LicenseScreenState.Trial ? Color.ForestGreen : Color.Firebrick;
        _status.Text = _adapter.StatusText;
        _warning.Text = _adapter.ExpiryWarning ?? "";
        _warning.Visible = _warning.Text.Length > 0;
        _computer.Text = "This computer: " + _adapter.ComputerName;
        var d = _adapter.Details;
        _details.Visible = d is not null;
        _details.Text = d is null ? "" : string.Join(Environment.NewLine, new[]
        {
            Line("Application", d.Application), Line("Licensed to", d.LicensedTo), Line("Customer", d.Customer),
            Line("Type", d.Type), Line("Issued", d.Issued?.ToLocalTime().ToString("d")), Line("Expires", d.Expires?.ToLocalTime().ToString("d")),
            Line("Computer", d.Computer), Line("Version", d.AppVersion),
        }.Where(l => l.Length > 0));
        bool trial = _adapter.TrialOffered && !_adapter.HasPurchasedLicense;
        _trialRow.Visible = _trial.Visible = trial;
        _trial.Text = $"Start free {_adapter.TrialDays}-day trial";
        _trial.Enabled = _adapter.CanStartTrial;
        Wrap();
    }

    private async Task RunAsync(Func<Task<(bool Ok, string? Error)>> action)
    {
        _activate.Enabled = _trial.Enabled = _import.Enabled = false;
        _result.ForeColor = SystemColors.ControlText;
        _result.Text = "Working...";
        try
        {
            var (ok, error) = await action();
            if (IsDisposed) return;
            _result.ForeColor = ok ? Color.ForestGreen : Color.Firebrick;
            _result.Text = ok ? "Done." : error ?? "That did not work.";
        }
        finally
        {
            if (!IsDisposed)
            {
                _activate.Enabled = _import.Enabled = true;
                RefreshState();
            }
        }
    }

    private void Progress(string text)
    {
        if (InvokeRequired) BeginInvoke(new Action(() => _result.Text = text));
        else _result.Text = text;
    }

    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(new Action(RefreshState));
        else RefreshState();
    }

    /// <summary>Wraps the text labels at the panel's width.</summary>
    private void Wrap()
    {
        int width = Math.Max(200, _flow.ClientSize.Width - _flow.Padding.Horizontal - 20);
        foreach (Control c in _flow.Controls)
            if (c is Label { AutoSize: true } l) l.MaximumSize = new Size(width, 0);
    }

    private void Add(Control c) => _flow.Controls.Add(c);

    private static string Line(string caption, string? value) => string.IsNullOrWhiteSpace(value) ? "" : caption + ": " + value;

    private static Label TextLabel(Color? color = null, string? text = null) => new()
    {
        AutoSize = true,
        Text = text ?? "",
        ForeColor = color ?? SystemColors.ControlText,
        Margin = new Padding(0, 3, 0, 3),
    };

    private static Label Heading(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Margin = new Padding(0, 12, 0, 4),
        Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
    };

    private static Panel Row(params (string Caption, TextBox Box)[] fields)
    {
        TableLayoutPanel table = new() { AutoSize = true, ColumnCount = 2 };
        foreach (var (caption, box) in fields)
        {
            table.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(0, 6, 8, 3) });
            table.Controls.Add(box);
        }
        return table;
    }

    private LinkLabel Link(string text, string url)
    {
        LinkLabel link = new() { Text = text, AutoSize = true, Margin = new Padding(0, 6, 16, 3) };
        link.LinkClicked += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _result.ForeColor = Color.Firebrick;
                _result.Text = "Could not open " + url + ": " + ex.Message;
            }
        };
        return link;
    }
}
