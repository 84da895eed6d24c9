namespace SvcSentinel_UI.Forms
{
    partial class ConfigEditorForm
    {
        private System.ComponentModel.IContainer components = null;

        // Actions
        private System.Windows.Forms.Panel _panelBottom;
        private System.Windows.Forms.Label _labelStatus;
        private System.Windows.Forms.Label _labelVersion;
        private System.Windows.Forms.Button _buttonSave;
        private System.Windows.Forms.Button _buttonClose;

        // Tabs + grid columns
        private System.Windows.Forms.TabControl _tabControl;

        private System.Windows.Forms.TabPage _tabPageInfrastructure;
        private System.Windows.Forms.Label _labelSvcTitle;
        private System.Windows.Forms.Label _labelSvcIp;
        private System.Windows.Forms.TextBox _textBoxSvcIp;
        private System.Windows.Forms.Label _labelSvcPort;
        private System.Windows.Forms.NumericUpDown _numericSvcPort;
        private System.Windows.Forms.Label _labelIfaceTitle;
        private System.Windows.Forms.Label _labelIfaceIp;
        private System.Windows.Forms.TextBox _textBoxIfaceIp;
        private System.Windows.Forms.Label _labelIfacePort;
        private System.Windows.Forms.NumericUpDown _numericIfacePort;

        private System.Windows.Forms.TabPage _tabPageServices;
        private System.Windows.Forms.Button _buttonAddService;
        private System.Windows.Forms.DataGridView _gridServices;
        private System.Windows.Forms.DataGridViewTextBoxColumn colSvcDisplayName;
        private System.Windows.Forms.DataGridViewTextBoxColumn colSvcName;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colSvcActive;
        private System.Windows.Forms.DataGridViewTextBoxColumn colSvcInterval;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colSvcAutoRestart;
        private System.Windows.Forms.DataGridViewTextBoxColumn colSvcRestartTime;
        private System.Windows.Forms.DataGridViewTextBoxColumn colSvcLastRestart;
        private System.Windows.Forms.DataGridViewButtonColumn colSvcBrowse;
        private System.Windows.Forms.DataGridViewButtonColumn colSvcPause;
        private System.Windows.Forms.DataGridViewButtonColumn colSvcDelete;

        private System.Windows.Forms.TabPage _tabPageApplications;
        private System.Windows.Forms.Button _buttonAddApp;
        private System.Windows.Forms.DataGridView _gridApps;
        private System.Windows.Forms.DataGridViewTextBoxColumn colAppName;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colAppActive;
        private System.Windows.Forms.DataGridViewTextBoxColumn colAppInterval;
        private System.Windows.Forms.DataGridViewTextBoxColumn colAppPath;
        private System.Windows.Forms.DataGridViewButtonColumn colAppBrowse;
        private System.Windows.Forms.DataGridViewButtonColumn colAppPause;
        private System.Windows.Forms.DataGridViewButtonColumn colAppDelete;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colSvcNotify;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colAppNotify;

        private System.Windows.Forms.TabPage _tabPageEmail;
        private System.Windows.Forms.CheckBox _checkBoxEmailEnabled;
        private System.Windows.Forms.Label _labelSmtpServer;
        private System.Windows.Forms.TextBox _textBoxSmtpServer;
        private System.Windows.Forms.Label _labelSmtpPort;
        private System.Windows.Forms.NumericUpDown _numericSmtpPort;
        private System.Windows.Forms.CheckBox _checkBoxUseSsl;
        private System.Windows.Forms.Label _labelSmtpUser;
        private System.Windows.Forms.TextBox _textBoxSmtpUser;
        private System.Windows.Forms.Label _labelSmtpPassword;
        private System.Windows.Forms.TextBox _textBoxSmtpPassword;
        private System.Windows.Forms.Label _labelFromAddress;
        private System.Windows.Forms.TextBox _textBoxFromAddress;
        private System.Windows.Forms.Label _labelFromName;
        private System.Windows.Forms.TextBox _textBoxFromName;
        private System.Windows.Forms.Button _buttonTestEmail;
        private System.Windows.Forms.Label _labelRecipientsTitle;
        private System.Windows.Forms.Button _buttonAddRecipient;
        private System.Windows.Forms.DataGridView _gridRecipients;
        private System.Windows.Forms.DataGridViewTextBoxColumn colEmailAddress;
        private System.Windows.Forms.DataGridViewButtonColumn colEmailDelete;

        // =====================================================================

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            colSvcDisplayName = new DataGridViewTextBoxColumn();
            colSvcName = new DataGridViewTextBoxColumn();
            colSvcActive = new DataGridViewCheckBoxColumn();
            colSvcInterval = new DataGridViewTextBoxColumn();
            colSvcAutoRestart = new DataGridViewCheckBoxColumn();
            colSvcRestartTime = new DataGridViewTextBoxColumn();
            colSvcLastRestart = new DataGridViewTextBoxColumn();
            colSvcBrowse = new DataGridViewButtonColumn();
            colSvcPause = new DataGridViewButtonColumn();
            colSvcDelete = new DataGridViewButtonColumn();
            colAppName = new DataGridViewTextBoxColumn();
            colAppActive = new DataGridViewCheckBoxColumn();
            colAppInterval = new DataGridViewTextBoxColumn();
            colAppPath = new DataGridViewTextBoxColumn();
            colAppBrowse = new DataGridViewButtonColumn();
            colAppPause = new DataGridViewButtonColumn();
            colAppDelete = new DataGridViewButtonColumn();
            colSvcNotify = new DataGridViewCheckBoxColumn();
            colAppNotify = new DataGridViewCheckBoxColumn();
            colEmailAddress = new DataGridViewTextBoxColumn();
            colEmailDelete = new DataGridViewButtonColumn();
            _buttonTestEmail = new Button();
            _tabPageEmail = new TabPage();
            _checkBoxEmailEnabled = new CheckBox();
            _labelSmtpServer = new Label();
            _textBoxSmtpServer = new TextBox();
            _labelSmtpPort = new Label();
            _numericSmtpPort = new NumericUpDown();
            _checkBoxUseSsl = new CheckBox();
            _labelSmtpUser = new Label();
            _textBoxSmtpUser = new TextBox();
            _labelSmtpPassword = new Label();
            _textBoxSmtpPassword = new TextBox();
            _labelFromAddress = new Label();
            _textBoxFromAddress = new TextBox();
            _labelFromName = new Label();
            _textBoxFromName = new TextBox();
            _labelRecipientsTitle = new Label();
            _buttonAddRecipient = new Button();
            _gridRecipients = new DataGridView();
            _panelBottom = new Panel();
            _labelStatus = new Label();
            _labelVersion = new Label();
            _buttonSave = new Button();
            _buttonClose = new Button();
            _tabControl = new TabControl();
            _tabPageInfrastructure = new TabPage();
            _labelSvcTitle = new Label();
            _labelSvcIp = new Label();
            _textBoxSvcIp = new TextBox();
            _labelSvcPort = new Label();
            _numericSvcPort = new NumericUpDown();
            _labelIfaceTitle = new Label();
            _labelIfaceIp = new Label();
            _textBoxIfaceIp = new TextBox();
            _labelIfacePort = new Label();
            _numericIfacePort = new NumericUpDown();
            _tabPageServices = new TabPage();
            _buttonAddService = new Button();
            _gridServices = new DataGridView();
            _tabPageApplications = new TabPage();
            _buttonAddApp = new Button();
            _gridApps = new DataGridView();
            _panelBottom.SuspendLayout();
            _tabControl.SuspendLayout();
            _tabPageInfrastructure.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_numericSvcPort).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_numericIfacePort).BeginInit();
            _tabPageServices.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridServices).BeginInit();
            _tabPageApplications.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridApps).BeginInit();
            _tabPageEmail.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_numericSmtpPort).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_gridRecipients).BeginInit();
            SuspendLayout();
            // 
            // colSvcDisplayName
            // 
            colSvcDisplayName.HeaderText = "Display Name";
            colSvcDisplayName.Name = "colSvcDisplayName";
            colSvcDisplayName.Width = 140;
            // 
            // colSvcName
            // 
            colSvcName.HeaderText = "Service Name";
            colSvcName.Name = "colSvcName";
            colSvcName.Width = 140;
            // 
            // colSvcActive
            // 
            colSvcActive.HeaderText = "Active";
            colSvcActive.Name = "colSvcActive";
            colSvcActive.Width = 70;
            // 
            // colSvcInterval
            // 
            colSvcInterval.HeaderText = "Interval (sec)";
            colSvcInterval.Name = "colSvcInterval";
            colSvcInterval.Width = 90;
            // 
            // colSvcAutoRestart
            // 
            colSvcAutoRestart.HeaderText = "Auto Restart";
            colSvcAutoRestart.Name = "colSvcAutoRestart";
            colSvcAutoRestart.Width = 85;
            // 
            // colSvcRestartTime
            // 
            colSvcRestartTime.HeaderText = "Restart Schedule";
            colSvcRestartTime.Name = "colSvcRestartTime";
            colSvcRestartTime.ReadOnly = true;
            colSvcRestartTime.Width = 140;
            // 
            // colSvcLastRestart
            // 
            colSvcLastRestart.HeaderText = "Last Restarted";
            colSvcLastRestart.Name = "colSvcLastRestart";
            colSvcLastRestart.ReadOnly = true;
            colSvcLastRestart.Width = 140;
            // 
            // colSvcBrowse
            // 
            colSvcBrowse.HeaderText = "";
            colSvcBrowse.Name = "colSvcBrowse";
            colSvcBrowse.Text = "...";
            colSvcBrowse.UseColumnTextForButtonValue = true;
            colSvcBrowse.Width = 36;
            // 
            // colSvcPause
            // 
            colSvcPause.HeaderText = "";
            colSvcPause.Name = "colSvcPause";
            colSvcPause.UseColumnTextForButtonValue = false;
            colSvcPause.Width = 70;
            // 
            // colSvcDelete
            // 
            colSvcDelete.HeaderText = "";
            colSvcDelete.Name = "colSvcDelete";
            colSvcDelete.Text = "Remove";
            colSvcDelete.UseColumnTextForButtonValue = true;
            colSvcDelete.Width = 70;
            // 
            // colSvcNotify
            // 
            colSvcNotify.HeaderText = "Notify";
            colSvcNotify.Name = "colSvcNotify";
            colSvcNotify.Width = 60;
            // 
            // colAppName
            // 
            colAppName.HeaderText = "Name";
            colAppName.Name = "colAppName";
            colAppName.Width = 160;
            // 
            // colAppActive
            // 
            colAppActive.HeaderText = "Active";
            colAppActive.Name = "colAppActive";
            colAppActive.Width = 65;
            // 
            // colAppInterval
            // 
            colAppInterval.HeaderText = "Interval (sec)";
            colAppInterval.Name = "colAppInterval";
            colAppInterval.Width = 90;
            // 
            // colAppPath
            // 
            colAppPath.HeaderText = "Path";
            colAppPath.Name = "colAppPath";
            colAppPath.Width = 380;
            // 
            // colAppBrowse
            // 
            colAppBrowse.HeaderText = "";
            colAppBrowse.Name = "colAppBrowse";
            colAppBrowse.Text = "...";
            colAppBrowse.UseColumnTextForButtonValue = true;
            colAppBrowse.Width = 36;
            // 
            // colAppPause
            // 
            colAppPause.HeaderText = "";
            colAppPause.Name = "colAppPause";
            colAppPause.UseColumnTextForButtonValue = false;
            colAppPause.Width = 70;
            // 
            // colAppDelete
            // 
            colAppDelete.HeaderText = "";
            colAppDelete.Name = "colAppDelete";
            colAppDelete.Text = "Remove";
            colAppDelete.UseColumnTextForButtonValue = true;
            colAppDelete.Width = 70;
            // 
            // colAppNotify
            // 
            colAppNotify.HeaderText = "Notify";
            colAppNotify.Name = "colAppNotify";
            colAppNotify.Width = 60;
            // 
            // colEmailAddress
            // 
            colEmailAddress.HeaderText = "Email Address";
            colEmailAddress.Name = "colEmailAddress";
            colEmailAddress.Width = 380;
            // 
            // colEmailDelete
            // 
            colEmailDelete.HeaderText = "";
            colEmailDelete.Name = "colEmailDelete";
            colEmailDelete.Text = "Remove";
            colEmailDelete.UseColumnTextForButtonValue = true;
            colEmailDelete.Width = 70;
            // 
            // _checkBoxEmailEnabled
            // 
            _checkBoxEmailEnabled.AutoSize = true;
            _checkBoxEmailEnabled.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _checkBoxEmailEnabled.Location = new Point(16, 16);
            _checkBoxEmailEnabled.Name = "checkBoxEmailEnabled";
            _checkBoxEmailEnabled.Size = new Size(180, 19);
            _checkBoxEmailEnabled.TabIndex = 0;
            _checkBoxEmailEnabled.Text = "Enable Email Notifications";
            // 
            // _labelSmtpServer
            // 
            _labelSmtpServer.Location = new Point(16, 52);
            _labelSmtpServer.Name = "labelSmtpServer";
            _labelSmtpServer.Size = new Size(170, 23);
            _labelSmtpServer.TabIndex = 1;
            _labelSmtpServer.Text = "SMTP Server:";
            _labelSmtpServer.TextAlign = ContentAlignment.MiddleRight;
            // 
            // _textBoxSmtpServer
            // 
            _textBoxSmtpServer.Location = new Point(192, 52);
            _textBoxSmtpServer.Name = "textBoxSmtpServer";
            _textBoxSmtpServer.Size = new Size(220, 23);
            _textBoxSmtpServer.TabIndex = 2;
            // 
            // _labelSmtpPort
            // 
            _labelSmtpPort.Location = new Point(420, 52);
            _labelSmtpPort.Name = "labelSmtpPort";
            _labelSmtpPort.Size = new Size(50, 23);
            _labelSmtpPort.TabIndex = 3;
            _labelSmtpPort.Text = "Port:";
            _labelSmtpPort.TextAlign = ContentAlignment.MiddleRight;
            // 
            // _numericSmtpPort
            // 
            _numericSmtpPort.Location = new Point(476, 52);
            _numericSmtpPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            _numericSmtpPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            _numericSmtpPort.Name = "numericSmtpPort";
            _numericSmtpPort.Size = new Size(80, 23);
            _numericSmtpPort.TabIndex = 4;
            _numericSmtpPort.Value = new decimal(new int[] { 587, 0, 0, 0 });
            // 
            // _checkBoxUseSsl
            // 
            _checkBoxUseSsl.AutoSize = true;
            _checkBoxUseSsl.Checked = true;
            _checkBoxUseSsl.CheckState = CheckState.Checked;
            _checkBoxUseSsl.Location = new Point(572, 54);
            _checkBoxUseSsl.Name = "checkBoxUseSsl";
            _checkBoxUseSsl.Size = new Size(70, 19);
            _checkBoxUseSsl.TabIndex = 5;
            _checkBoxUseSsl.Text = "Use SSL";
            // 
            // _labelSmtpUser
            // 
            _labelSmtpUser.Location = new Point(16, 84);
            _labelSmtpUser.Name = "labelSmtpUser";
            _labelSmtpUser.Size = new Size(170, 23);
            _labelSmtpUser.TabIndex = 6;
            _labelSmtpUser.Text = "Username:";
            _labelSmtpUser.TextAlign = ContentAlignment.MiddleRight;
            // 
            // _textBoxSmtpUser
            // 
            _textBoxSmtpUser.Location = new Point(192, 84);
            _textBoxSmtpUser.Name = "textBoxSmtpUser";
            _textBoxSmtpUser.Size = new Size(280, 23);
            _textBoxSmtpUser.TabIndex = 7;
            // 
            // _labelSmtpPassword
            // 
            _labelSmtpPassword.Location = new Point(16, 116);
            _labelSmtpPassword.Name = "labelSmtpPassword";
            _labelSmtpPassword.Size = new Size(170, 23);
            _labelSmtpPassword.TabIndex = 8;
            _labelSmtpPassword.Text = "Password:";
            _labelSmtpPassword.TextAlign = ContentAlignment.MiddleRight;
            // 
            // _textBoxSmtpPassword
            // 
            _textBoxSmtpPassword.Location = new Point(192, 116);
            _textBoxSmtpPassword.Name = "textBoxSmtpPassword";
            _textBoxSmtpPassword.PasswordChar = '●';
            _textBoxSmtpPassword.Size = new Size(280, 23);
            _textBoxSmtpPassword.TabIndex = 9;
            // 
            // _labelFromAddress
            // 
            _labelFromAddress.Location = new Point(16, 148);
            _labelFromAddress.Name = "labelFromAddress";
            _labelFromAddress.Size = new Size(170, 23);
            _labelFromAddress.TabIndex = 10;
            _labelFromAddress.Text = "From Address:";
            _labelFromAddress.TextAlign = ContentAlignment.MiddleRight;
            // 
            // _textBoxFromAddress
            // 
            _textBoxFromAddress.Location = new Point(192, 148);
            _textBoxFromAddress.Name = "textBoxFromAddress";
            _textBoxFromAddress.Size = new Size(280, 23);
            _textBoxFromAddress.TabIndex = 11;
            // 
            // _labelFromName
            // 
            _labelFromName.Location = new Point(16, 180);
            _labelFromName.Name = "labelFromName";
            _labelFromName.Size = new Size(170, 23);
            _labelFromName.TabIndex = 12;
            _labelFromName.Text = "From Display Name:";
            _labelFromName.TextAlign = ContentAlignment.MiddleRight;
            // 
            // _textBoxFromName
            // 
            _textBoxFromName.Location = new Point(192, 180);
            _textBoxFromName.Name = "textBoxFromName";
            _textBoxFromName.Size = new Size(280, 23);
            _textBoxFromName.TabIndex = 13;
            // 
            // _buttonTestEmail
            // 
            _buttonTestEmail.Location = new Point(192, 212);
            _buttonTestEmail.Name = "buttonTestEmail";
            _buttonTestEmail.Size = new Size(140, 26);
            _buttonTestEmail.TabIndex = 14;
            _buttonTestEmail.Text = "Send Test Email";
            _buttonTestEmail.Click += OnTestEmailClick;
            // 
            // _labelRecipientsTitle
            // 
            _labelRecipientsTitle.AutoSize = true;
            _labelRecipientsTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _labelRecipientsTitle.Location = new Point(16, 252);
            _labelRecipientsTitle.Name = "labelRecipientsTitle";
            _labelRecipientsTitle.Size = new Size(70, 15);
            _labelRecipientsTitle.TabIndex = 15;
            _labelRecipientsTitle.Text = "Recipients:";
            // 
            // _buttonAddRecipient
            // 
            _buttonAddRecipient.Location = new Point(16, 276);
            _buttonAddRecipient.Name = "buttonAddRecipient";
            _buttonAddRecipient.Size = new Size(124, 26);
            _buttonAddRecipient.TabIndex = 16;
            _buttonAddRecipient.Text = "+ Add Recipient";
            _buttonAddRecipient.Click += OnAddRecipientClick;
            // 
            // _gridRecipients
            // 
            _gridRecipients.AllowUserToAddRows = false;
            _gridRecipients.AllowUserToDeleteRows = false;
            _gridRecipients.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _gridRecipients.BackgroundColor = SystemColors.Window;
            _gridRecipients.BorderStyle = BorderStyle.Fixed3D;
            _gridRecipients.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            _gridRecipients.Columns.AddRange(new DataGridViewColumn[] { colEmailAddress, colEmailDelete });
            _gridRecipients.Location = new Point(16, 310);
            _gridRecipients.Name = "gridRecipients";
            _gridRecipients.RowHeadersVisible = false;
            _gridRecipients.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _gridRecipients.Size = new Size(960, 180);
            _gridRecipients.TabIndex = 17;
            _gridRecipients.CellClick += OnRecipientsGridCellClick;
            // 
            // _tabPageEmail
            // 
            _tabPageEmail.AutoScroll = true;
            _tabPageEmail.Controls.Add(_checkBoxEmailEnabled);
            _tabPageEmail.Controls.Add(_labelSmtpServer);
            _tabPageEmail.Controls.Add(_textBoxSmtpServer);
            _tabPageEmail.Controls.Add(_labelSmtpPort);
            _tabPageEmail.Controls.Add(_numericSmtpPort);
            _tabPageEmail.Controls.Add(_checkBoxUseSsl);
            _tabPageEmail.Controls.Add(_labelSmtpUser);
            _tabPageEmail.Controls.Add(_textBoxSmtpUser);
            _tabPageEmail.Controls.Add(_labelSmtpPassword);
            _tabPageEmail.Controls.Add(_textBoxSmtpPassword);
            _tabPageEmail.Controls.Add(_labelFromAddress);
            _tabPageEmail.Controls.Add(_textBoxFromAddress);
            _tabPageEmail.Controls.Add(_labelFromName);
            _tabPageEmail.Controls.Add(_textBoxFromName);
            _tabPageEmail.Controls.Add(_buttonTestEmail);
            _tabPageEmail.Controls.Add(_labelRecipientsTitle);
            _tabPageEmail.Controls.Add(_buttonAddRecipient);
            _tabPageEmail.Controls.Add(_gridRecipients);
            _tabPageEmail.Location = new Point(4, 24);
            _tabPageEmail.Name = "tabPageEmail";
            _tabPageEmail.Size = new Size(992, 508);
            _tabPageEmail.TabIndex = 3;
            _tabPageEmail.Text = "Email Notifications";
            _tabPageEmail.UseVisualStyleBackColor = true;
            // 
            // _panelBottom
            // 
            _panelBottom.Controls.Add(_labelStatus);
            _panelBottom.Controls.Add(_labelVersion);
            _panelBottom.Controls.Add(_buttonSave);
            _panelBottom.Controls.Add(_buttonClose);
            _panelBottom.Dock = DockStyle.Bottom;
            _panelBottom.Location = new Point(0, 536);
            _panelBottom.Name = "panelBottom";
            _panelBottom.Size = new Size(1035, 44);
            _panelBottom.TabIndex = 0;
            // 
            // _labelStatus
            // 
            _labelStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _labelStatus.ForeColor = SystemColors.GrayText;
            _labelStatus.Location = new Point(8, 12);
            _labelStatus.Name = "labelStatus";
            _labelStatus.Size = new Size(823, 20);
            _labelStatus.TabIndex = 0;
            _labelStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // _labelVersion
            // 
            _labelVersion.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _labelVersion.ForeColor = SystemColors.GrayText;
            _labelVersion.Location = new Point(637, 12);
            _labelVersion.Name = "labelVersion";
            _labelVersion.Size = new Size(200, 20);
            _labelVersion.TabIndex = 3;
            _labelVersion.TextAlign = ContentAlignment.MiddleRight;
            // 
            // _buttonSave
            // 
            _buttonSave.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _buttonSave.Location = new Point(843, 8);
            _buttonSave.Name = "buttonSave";
            _buttonSave.Size = new Size(90, 28);
            _buttonSave.TabIndex = 1;
            _buttonSave.Text = "Save";
            _buttonSave.Visible = false;
            _buttonSave.Click += OnSaveClick;
            // 
            // _buttonClose
            // 
            _buttonClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _buttonClose.Location = new Point(939, 8);
            _buttonClose.Name = "buttonClose";
            _buttonClose.Size = new Size(90, 28);
            _buttonClose.TabIndex = 2;
            _buttonClose.Text = "Close";
            _buttonClose.Click += OnCloseClick;
            // 
            // _tabControl
            // 
            _tabControl.Controls.Add(_tabPageInfrastructure);
            _tabControl.Controls.Add(_tabPageServices);
            _tabControl.Controls.Add(_tabPageApplications);
            _tabControl.Controls.Add(_tabPageEmail);
            _tabControl.Dock = DockStyle.Fill;
            _tabControl.Location = new Point(0, 0);
            _tabControl.Name = "tabControl";
            _tabControl.SelectedIndex = 0;
            _tabControl.Size = new Size(1035, 536);
            _tabControl.TabIndex = 1;
            // 
            // _tabPageInfrastructure
            // 
            _tabPageInfrastructure.AutoScroll = true;
            _tabPageInfrastructure.Controls.Add(_labelSvcTitle);
            _tabPageInfrastructure.Controls.Add(_labelSvcIp);
            _tabPageInfrastructure.Controls.Add(_textBoxSvcIp);
            _tabPageInfrastructure.Controls.Add(_labelSvcPort);
            _tabPageInfrastructure.Controls.Add(_numericSvcPort);
            _tabPageInfrastructure.Controls.Add(_labelIfaceTitle);
            _tabPageInfrastructure.Controls.Add(_labelIfaceIp);
            _tabPageInfrastructure.Controls.Add(_textBoxIfaceIp);
            _tabPageInfrastructure.Controls.Add(_labelIfacePort);
            _tabPageInfrastructure.Controls.Add(_numericIfacePort);
            _tabPageInfrastructure.Location = new Point(4, 24);
            _tabPageInfrastructure.Name = "tabPageInfrastructure";
            _tabPageInfrastructure.Size = new Size(992, 508);
            _tabPageInfrastructure.TabIndex = 0;
            _tabPageInfrastructure.Text = "Infrastructure";
            _tabPageInfrastructure.UseVisualStyleBackColor = true;
            // 
            // _labelSvcTitle
            // 
            _labelSvcTitle.AutoSize = true;
            _labelSvcTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _labelSvcTitle.Location = new Point(16, 16);
            _labelSvcTitle.Name = "labelSvcTitle";
            _labelSvcTitle.Size = new Size(118, 15);
            _labelSvcTitle.TabIndex = 0;
            _labelSvcTitle.Text = "SvcSentinel Service";
            // 
            // _labelSvcIp
            // 
            _labelSvcIp.Location = new Point(16, 48);
            _labelSvcIp.Name = "labelSvcIp";
            _labelSvcIp.Size = new Size(170, 23);
            _labelSvcIp.TabIndex = 1;
            _labelSvcIp.Text = "IP Address:";
            _labelSvcIp.TextAlign = ContentAlignment.MiddleRight;
            // 
            // _textBoxSvcIp
            // 
            _textBoxSvcIp.Location = new Point(192, 48);
            _textBoxSvcIp.Name = "textBoxSvcIp";
            _textBoxSvcIp.Size = new Size(200, 23);
            _textBoxSvcIp.TabIndex = 2;
            // 
            // _labelSvcPort
            // 
            _labelSvcPort.Location = new Point(16, 80);
            _labelSvcPort.Name = "labelSvcPort";
            _labelSvcPort.Size = new Size(170, 23);
            _labelSvcPort.TabIndex = 3;
            _labelSvcPort.Text = "Port:";
            _labelSvcPort.TextAlign = ContentAlignment.MiddleRight;
            // 
            // _numericSvcPort
            // 
            _numericSvcPort.Location = new Point(192, 80);
            _numericSvcPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            _numericSvcPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            _numericSvcPort.Name = "numericSvcPort";
            _numericSvcPort.Size = new Size(90, 23);
            _numericSvcPort.TabIndex = 4;
            _numericSvcPort.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // _labelIfaceTitle
            // 
            _labelIfaceTitle.AutoSize = true;
            _labelIfaceTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _labelIfaceTitle.Location = new Point(16, 124);
            _labelIfaceTitle.Name = "labelIfaceTitle";
            _labelIfaceTitle.Size = new Size(128, 15);
            _labelIfaceTitle.TabIndex = 5;
            _labelIfaceTitle.Text = "SvcSentinel Interface";
            // 
            // _labelIfaceIp
            // 
            _labelIfaceIp.Location = new Point(16, 156);
            _labelIfaceIp.Name = "labelIfaceIp";
            _labelIfaceIp.Size = new Size(170, 23);
            _labelIfaceIp.TabIndex = 6;
            _labelIfaceIp.Text = "IP Address:";
            _labelIfaceIp.TextAlign = ContentAlignment.MiddleRight;
            // 
            // _textBoxIfaceIp
            // 
            _textBoxIfaceIp.Location = new Point(192, 156);
            _textBoxIfaceIp.Name = "textBoxIfaceIp";
            _textBoxIfaceIp.Size = new Size(200, 23);
            _textBoxIfaceIp.TabIndex = 7;
            // 
            // _labelIfacePort
            // 
            _labelIfacePort.Location = new Point(16, 188);
            _labelIfacePort.Name = "labelIfacePort";
            _labelIfacePort.Size = new Size(170, 23);
            _labelIfacePort.TabIndex = 8;
            _labelIfacePort.Text = "Port:";
            _labelIfacePort.TextAlign = ContentAlignment.MiddleRight;
            // 
            // _numericIfacePort
            // 
            _numericIfacePort.Location = new Point(192, 188);
            _numericIfacePort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            _numericIfacePort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            _numericIfacePort.Name = "numericIfacePort";
            _numericIfacePort.Size = new Size(90, 23);
            _numericIfacePort.TabIndex = 9;
            _numericIfacePort.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // _tabPageServices
            // 
            _tabPageServices.AutoScroll = true;
            _tabPageServices.Controls.Add(_buttonAddService);
            _tabPageServices.Controls.Add(_gridServices);
            _tabPageServices.Location = new Point(4, 24);
            _tabPageServices.Name = "tabPageServices";
            _tabPageServices.Size = new Size(1027, 508);
            _tabPageServices.TabIndex = 1;
            _tabPageServices.Text = "Monitored Services";
            _tabPageServices.UseVisualStyleBackColor = true;
            // 
            // _buttonAddService
            // 
            _buttonAddService.Location = new Point(8, 8);
            _buttonAddService.Name = "buttonAddService";
            _buttonAddService.Size = new Size(110, 26);
            _buttonAddService.TabIndex = 0;
            _buttonAddService.Text = "+ Add Service";
            _buttonAddService.Click += OnAddServiceClick;
            // 
            // _gridServices
            // 
            _gridServices.AllowUserToAddRows = false;
            _gridServices.AllowUserToDeleteRows = false;
            _gridServices.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _gridServices.BackgroundColor = SystemColors.Window;
            _gridServices.BorderStyle = BorderStyle.Fixed3D;
            _gridServices.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            _gridServices.Columns.AddRange(new DataGridViewColumn[] { colSvcBrowse, colSvcDisplayName, colSvcName, colSvcActive, colSvcNotify, colSvcInterval, colSvcAutoRestart, colSvcRestartTime, colSvcLastRestart, colSvcPause, colSvcDelete });
            _gridServices.Location = new Point(8, 44);
            _gridServices.Name = "gridServices";
            _gridServices.RowHeadersVisible = false;
            _gridServices.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _gridServices.ScrollBars = ScrollBars.Both;
            _gridServices.Size = new Size(1011, 420);
            _gridServices.TabIndex = 1;
            _gridServices.CellClick += OnServicesGridCellClick;
            _gridServices.CellBeginEdit += OnServicesGridCellBeginEdit;
            // 
            // _tabPageApplications
            // 
            _tabPageApplications.AutoScroll = true;
            _tabPageApplications.Controls.Add(_buttonAddApp);
            _tabPageApplications.Controls.Add(_gridApps);
            _tabPageApplications.Location = new Point(4, 24);
            _tabPageApplications.Name = "tabPageApplications";
            _tabPageApplications.Size = new Size(992, 508);
            _tabPageApplications.TabIndex = 2;
            _tabPageApplications.Text = "Monitored Applications";
            _tabPageApplications.UseVisualStyleBackColor = true;
            // 
            // _buttonAddApp
            // 
            _buttonAddApp.Location = new Point(8, 8);
            _buttonAddApp.Name = "buttonAddApp";
            _buttonAddApp.Size = new Size(124, 26);
            _buttonAddApp.TabIndex = 0;
            _buttonAddApp.Text = "+ Add Application";
            _buttonAddApp.Click += OnAddAppClick;
            // 
            // _gridApps
            // 
            _gridApps.AllowUserToAddRows = false;
            _gridApps.AllowUserToDeleteRows = false;
            _gridApps.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _gridApps.BackgroundColor = SystemColors.Window;
            _gridApps.BorderStyle = BorderStyle.Fixed3D;
            _gridApps.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            _gridApps.Columns.AddRange(new DataGridViewColumn[] { colAppName, colAppActive, colAppNotify, colAppInterval, colAppPath, colAppBrowse, colAppPause, colAppDelete });
            _gridApps.Location = new Point(8, 44);
            _gridApps.Name = "gridApps";
            _gridApps.RowHeadersVisible = false;
            _gridApps.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _gridApps.Size = new Size(976, 420);
            _gridApps.TabIndex = 1;
            _gridApps.CellClick += OnAppsGridCellClick;
            // 
            // ConfigEditorForm
            // 
            ClientSize = new Size(1100, 580);
            Controls.Add(_tabControl);
            Controls.Add(_panelBottom);
            MinimumSize = new Size(840, 480);
            Name = "ConfigEditorForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "SvcSentinel — Configuration Editor";
            _panelBottom.ResumeLayout(false);
            _tabControl.ResumeLayout(false);
            _tabPageInfrastructure.ResumeLayout(false);
            _tabPageInfrastructure.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_numericSvcPort).EndInit();
            ((System.ComponentModel.ISupportInitialize)_numericIfacePort).EndInit();
            _tabPageServices.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_gridServices).EndInit();
            _tabPageApplications.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_gridApps).EndInit();
            _tabPageEmail.ResumeLayout(false);
            _tabPageEmail.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_numericSmtpPort).EndInit();
            ((System.ComponentModel.ISupportInitialize)_gridRecipients).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}
