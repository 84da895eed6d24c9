/*
 * Lists every service returned by ServiceController.GetServices in a three-column view and exposes
 * the selected row's display and service names. LoadServices fills the list once in the
 * constructor and preselects the current service. Selection changes enable or disable OK, and
 * activating a row closes the dialog with OK.
 */
using System.ServiceProcess;
using SOLMEVIO.Tools.WinFormsKit;

namespace SvcSentinel_UI.Forms
{
    /// <summary>
    /// Lists the services the Service Control Manager knows and returns the one picked. OK is
    /// enabled only while a service is selected; a double-click picks it at once.
    /// </summary>
    internal class ServicePickerForm : Form
    {
        private readonly ListView _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false,
        };
        private readonly Button _buttonOk = new Button { Text = "OK", Size = new Size(90, 28), DialogResult = DialogResult.OK, Enabled = false };
        private readonly Button _buttonCancel = new Button { Text = "Cancel", Size = new Size(90, 28), DialogResult = DialogResult.Cancel };

        /// <summary>
        /// Reads column 1, the service name, from the selected row, and returns "" when nothing is
        /// selected.
        /// </summary>
        public string SelectedServiceName => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].SubItems[1].Text : string.Empty;
        public string SelectedDisplayName => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Text : string.Empty;

        public ServicePickerForm(string? currentName)
        {
            ScreenFit.Init(this);
            Text = "Select Service";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(600, 440);
            MinimumSize = new Size(420, 300);

            _list.Columns.Add("Display Name", 280);
            _list.Columns.Add("Service Name", 180);
            _list.Columns.Add("Status", 100);
            ListViewHeaderTheme.Attach(_list);
            _list.SelectedIndexChanged += (_, _) => _buttonOk.Enabled = _list.SelectedItems.Count > 0;
            // ItemActivate (a double-click or Enter on a row) sets the result and closes the
            // dialog without going through the OK button.
            _list.ItemActivate += (_, _) =>
            {
                DialogResult = DialogResult.OK;
                Close();
            };

            FlowLayoutPanel bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8),
            };
            // The right-to-left flow puts Cancel, added first, at the right edge, with OK to its
            // left.
            bottom.Controls.Add(_buttonCancel);
            bottom.Controls.Add(_buttonOk);
            // The list is added before the bottom panel, so the panel docks first and the list
            // fills the rest.
            Controls.Add(_list);
            Controls.Add(bottom);
            AcceptButton = _buttonOk;
            CancelButton = _buttonCancel;

            LoadServices(currentName);
            ThemeManager.Attach(this);
        }

        /// <summary>
        /// Sorted by display name; the current service, when listed, starts selected.
        /// </summary>
        private void LoadServices(string? currentName)
        {
            // BeginUpdate holds repainting until every service has been added.
            _list.BeginUpdate();
            foreach (ServiceController sc in ServiceController.GetServices().OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                // Each controller is disposed right after its names and status are copied into the
                // row. The status column is a snapshot and isn't refreshed while the dialog is
                // open.
                using (sc)
                {
                    ListViewItem item = new ListViewItem(new[] { sc.DisplayName, sc.ServiceName, sc.Status.ToString() });
                    _list.Items.Add(item);
                    // Matching ignores case, and a null or unknown currentName selects nothing.
                    if (string.Equals(sc.ServiceName, currentName, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Selected = true;
                        item.EnsureVisible();
                    }
                }
            }
            _list.EndUpdate();
        }
    }
}
