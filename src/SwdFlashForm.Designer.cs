namespace St32SwdFlasher
{
    partial class SwdFlashForm
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.rootLayout = new System.Windows.Forms.TableLayoutPanel();
            this.brandRow = new System.Windows.Forms.TableLayoutPanel();
            this.lblBrand = new System.Windows.Forms.Label();
            this.chkShowLog = new System.Windows.Forms.CheckBox();
            this.lblLanguage = new System.Windows.Forms.Label();
            this.cmbLanguage = new St32SwdFlasher.RoundedComboBox();
            this.btnDriver = new St32SwdFlasher.FlatButton();
            this.btnAccount = new St32SwdFlasher.FlatButton();
            this.headerCard = new St32SwdFlasher.RoundedPanel();
            this.headerLayout = new System.Windows.Forms.TableLayoutPanel();
            this.fileRow = new System.Windows.Forms.TableLayoutPanel();
            this.lblFile = new System.Windows.Forms.Label();
            this.cmbFile = new St32SwdFlasher.RoundedComboBox();
            this.btnBrowse = new St32SwdFlasher.FlatButton();
            this.btnClearHistory = new St32SwdFlasher.FlatButton();
            this.settingsRow1 = new System.Windows.Forms.TableLayoutPanel();
            this.lblTarget = new System.Windows.Forms.Label();
            this.cmbTarget = new St32SwdFlasher.RoundedComboBox();
            this.lblSpeed = new System.Windows.Forms.Label();
            this.cmbSpeed = new St32SwdFlasher.RoundedComboBox();
            this.lblAddr = new System.Windows.Forms.Label();
            this.tbAddr = new St32SwdFlasher.RoundedTextBox();
            this.lblInterface = new System.Windows.Forms.Label();
            this.cmbInterface = new St32SwdFlasher.RoundedComboBox();
            this.settingsRow2 = new System.Windows.Forms.TableLayoutPanel();
            this.lblReset = new System.Windows.Forms.Label();
            this.cmbReset = new St32SwdFlasher.RoundedComboBox();
            this.flowCheckboxes = new System.Windows.Forms.FlowLayoutPanel();
            this.chkVerify = new System.Windows.Forms.CheckBox();
            this.chkFullErase = new System.Windows.Forms.CheckBox();
            this.chkAutoRestart = new System.Windows.Forms.CheckBox();
            this.probesTitleRow = new System.Windows.Forms.TableLayoutPanel();
            this.lblProbesTitle = new System.Windows.Forms.Label();
            this.lblEngineStatus = new System.Windows.Forms.Label();
            this.lblProbesCount = new System.Windows.Forms.Label();
            this.portsCard = new St32SwdFlasher.RoundedPanel();
            this.portsLayout = new System.Windows.Forms.TableLayoutPanel();
            this.dgvProbes = new System.Windows.Forms.DataGridView();
            this.colSelect = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.colIndex = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colProbe = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colProgress = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colError = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colStop = new System.Windows.Forms.DataGridViewButtonColumn();
            this.colLog = new System.Windows.Forms.DataGridViewButtonColumn();
            this.lblLogTitle = new System.Windows.Forms.Label();
            this.logCard = new St32SwdFlasher.RoundedPanel();
            this.logLayout = new System.Windows.Forms.TableLayoutPanel();
            this.tbLog = new St32SwdFlasher.ThemedTextBox();
            this.actionLayout = new System.Windows.Forms.TableLayoutPanel();
            this.btnRefresh = new St32SwdFlasher.FlatButton();
            this.btnListen = new St32SwdFlasher.FlatButton();
            this.btnExportAll = new St32SwdFlasher.FlatButton();
            this.btnStopAll = new St32SwdFlasher.FlatButton();
            this.btnStart = new St32SwdFlasher.FlatButton();
            this.statusBar = new System.Windows.Forms.Panel();
            this.statusLayout = new System.Windows.Forms.TableLayoutPanel();
            this.lblFooterAnnouncement = new System.Windows.Forms.Label();
            this.lnkFooterSite = new System.Windows.Forms.LinkLabel();
            this.lnkFooterSupport = new System.Windows.Forms.LinkLabel();
            this.lblFooterMarket = new System.Windows.Forms.Label();
            this.lblFooterVersion = new System.Windows.Forms.Label();
            this.rootLayout.SuspendLayout();
            this.brandRow.SuspendLayout();
            this.headerCard.SuspendLayout();
            this.headerLayout.SuspendLayout();
            this.fileRow.SuspendLayout();
            this.settingsRow1.SuspendLayout();
            this.settingsRow2.SuspendLayout();
            this.flowCheckboxes.SuspendLayout();
            this.probesTitleRow.SuspendLayout();
            this.portsCard.SuspendLayout();
            this.portsLayout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvProbes)).BeginInit();
            this.logCard.SuspendLayout();
            this.logLayout.SuspendLayout();
            this.actionLayout.SuspendLayout();
            this.statusBar.SuspendLayout();
            this.statusLayout.SuspendLayout();
            this.SuspendLayout();
            // 
            // rootLayout
            // 
            this.rootLayout.ColumnCount = 1;
            this.rootLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.rootLayout.Controls.Add(this.brandRow, 0, 0);
            this.rootLayout.Controls.Add(this.headerCard, 0, 1);
            this.rootLayout.Controls.Add(this.probesTitleRow, 0, 2);
            this.rootLayout.Controls.Add(this.portsCard, 0, 3);
            this.rootLayout.Controls.Add(this.lblLogTitle, 0, 4);
            this.rootLayout.Controls.Add(this.logCard, 0, 5);
            this.rootLayout.Controls.Add(this.actionLayout, 0, 6);
            this.rootLayout.Controls.Add(this.statusBar, 0, 7);
            this.rootLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rootLayout.Location = new System.Drawing.Point(0, 0);
            this.rootLayout.Margin = new System.Windows.Forms.Padding(0);
            this.rootLayout.Name = "rootLayout";
            this.rootLayout.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
            this.rootLayout.RowCount = 8;
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, UiTheme.Scale(50)));
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, UiTheme.Scale(160)));
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, UiTheme.Scale(38)));
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, LogTitleRowHeight));
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, LogCardRowHeight));
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, UiTheme.Scale(62)));
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, UiTheme.Scale(36)));
            this.rootLayout.Size = new System.Drawing.Size(1180, 820);
            this.rootLayout.TabIndex = 0;
            // 
            // brandRow
            // 
            this.brandRow.ColumnCount = 6;
            this.brandRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.brandRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.brandRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.brandRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, UiTheme.Scale(200)));
            this.brandRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.brandRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.brandRow.Controls.Add(this.lblBrand, 0, 0);
            this.brandRow.Controls.Add(this.chkShowLog, 1, 0);
            this.brandRow.Controls.Add(this.lblLanguage, 2, 0);
            this.brandRow.Controls.Add(this.cmbLanguage, 3, 0);
            this.brandRow.Controls.Add(this.btnDriver, 4, 0);
            this.brandRow.Controls.Add(this.btnAccount, 5, 0);
            this.brandRow.Dock = System.Windows.Forms.DockStyle.Fill;
            this.brandRow.Margin = new System.Windows.Forms.Padding(16, 0, 16, 0);
            this.brandRow.Name = "brandRow";
            this.brandRow.RowCount = 1;
            this.brandRow.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.brandRow.TabIndex = 0;
            // 
            // lblBrand
            // 
            this.lblBrand.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblBrand.AutoSize = true;
            this.lblBrand.Font = UiTheme.CreateFont(14F, System.Drawing.FontStyle.Bold);
            this.lblBrand.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
            this.lblBrand.Name = "lblBrand";
            this.lblBrand.TabIndex = 0;
            // 
            // chkShowLog
            // 
            this.chkShowLog.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkShowLog.AutoSize = true;
            this.chkShowLog.Checked = true;
            this.chkShowLog.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkShowLog.Margin = new System.Windows.Forms.Padding(0, 0, 18, 0);
            this.chkShowLog.Name = "chkShowLog";
            this.chkShowLog.TabIndex = 1;
            this.chkShowLog.UseVisualStyleBackColor = true;
            this.chkShowLog.CheckedChanged += new System.EventHandler(this.ChkShowLog_CheckedChanged);
            // 
            // lblLanguage
            // 
            this.lblLanguage.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblLanguage.AutoSize = true;
            this.lblLanguage.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            this.lblLanguage.Name = "lblLanguage";
            this.lblLanguage.TabIndex = 2;
            // 
            // cmbLanguage
            // 
            this.cmbLanguage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLanguage.FormattingEnabled = true;
            this.cmbLanguage.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
            this.cmbLanguage.MaxDropDownItems = 12;
            this.cmbLanguage.Name = "cmbLanguage";
            this.cmbLanguage.TabIndex = 3;
            this.cmbLanguage.SelectedIndexChanged += new System.EventHandler(this.CmbLanguage_SelectedIndexChanged);
            // 
            // btnDriver
            // 
            this.btnDriver.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnDriver.AutoSize = true;
            this.btnDriver.MinimumSize = new System.Drawing.Size(110, 34);
            this.btnDriver.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.btnDriver.Name = "btnDriver";
            this.btnDriver.TabIndex = 4;
            this.btnDriver.Variant = St32SwdFlasher.ButtonVariant.Secondary;
            this.btnDriver.Click += new System.EventHandler(this.BtnDriver_Click);
            // 
            // btnAccount
            // 
            this.btnAccount.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnAccount.AutoSize = true;
            this.btnAccount.MinimumSize = new System.Drawing.Size(110, 34);
            this.btnAccount.Margin = new System.Windows.Forms.Padding(0);
            this.btnAccount.Name = "btnAccount";
            this.btnAccount.TabIndex = 5;
            this.btnAccount.Variant = St32SwdFlasher.ButtonVariant.Secondary;
            this.btnAccount.Click += new System.EventHandler(this.BtnAccount_Click);
            // 
            // headerCard
            // 
            this.headerCard.BorderColor = UiTheme.CardBorder;
            this.headerCard.Controls.Add(this.headerLayout);
            this.headerCard.Dock = System.Windows.Forms.DockStyle.Fill;
            this.headerCard.Margin = new System.Windows.Forms.Padding(16, 2, 16, 6);
            this.headerCard.Name = "headerCard";
            this.headerCard.Padding = new System.Windows.Forms.Padding(14, 6, 14, 6);
            this.headerCard.Radius = 10;
            this.headerCard.TabIndex = 1;
            // 
            // headerLayout
            // 
            this.headerLayout.ColumnCount = 1;
            this.headerLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.headerLayout.Controls.Add(this.fileRow, 0, 0);
            this.headerLayout.Controls.Add(this.settingsRow1, 0, 1);
            this.headerLayout.Controls.Add(this.settingsRow2, 0, 2);
            this.headerLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.headerLayout.Margin = new System.Windows.Forms.Padding(0);
            this.headerLayout.Name = "headerLayout";
            this.headerLayout.RowCount = 3;
            this.headerLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.headerLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.headerLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33334F));
            this.headerLayout.TabIndex = 0;
            // 
            // fileRow
            // 
            this.fileRow.ColumnCount = 4;
            this.fileRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.fileRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.fileRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.fileRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.fileRow.Controls.Add(this.lblFile, 0, 0);
            this.fileRow.Controls.Add(this.cmbFile, 1, 0);
            this.fileRow.Controls.Add(this.btnBrowse, 2, 0);
            this.fileRow.Controls.Add(this.btnClearHistory, 3, 0);
            this.fileRow.Dock = System.Windows.Forms.DockStyle.Fill;
            this.fileRow.Margin = new System.Windows.Forms.Padding(0);
            this.fileRow.Name = "fileRow";
            this.fileRow.RowCount = 1;
            this.fileRow.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.fileRow.TabIndex = 0;
            // 
            // lblFile
            // 
            this.lblFile.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblFile.AutoSize = true;
            this.lblFile.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.lblFile.Name = "lblFile";
            this.lblFile.TabIndex = 0;
            // 
            // cmbFile
            // 
            this.cmbFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbFile.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cmbFile.FormattingEnabled = true;
            this.cmbFile.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.cmbFile.MaxDropDownItems = 10;
            this.cmbFile.Name = "cmbFile";
            this.cmbFile.TabIndex = 1;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnBrowse.AutoSize = true;
            this.btnBrowse.MinimumSize = new System.Drawing.Size(96, 32);
            this.btnBrowse.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.TabIndex = 2;
            this.btnBrowse.Variant = St32SwdFlasher.ButtonVariant.Secondary;
            this.btnBrowse.Click += new System.EventHandler(this.BtnBrowse_Click);
            // 
            // btnClearHistory
            // 
            this.btnClearHistory.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnClearHistory.AutoSize = true;
            this.btnClearHistory.MinimumSize = new System.Drawing.Size(96, 32);
            this.btnClearHistory.Margin = new System.Windows.Forms.Padding(0);
            this.btnClearHistory.Name = "btnClearHistory";
            this.btnClearHistory.TabIndex = 3;
            this.btnClearHistory.Variant = St32SwdFlasher.ButtonVariant.Secondary;
            this.btnClearHistory.Click += new System.EventHandler(this.BtnClearHistory_Click);
            // 
            // settingsRow1
            // 
            this.settingsRow1.ColumnCount = 8;
            this.settingsRow1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.settingsRow1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 34F));
            this.settingsRow1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.settingsRow1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.settingsRow1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.settingsRow1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 22F));
            this.settingsRow1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.settingsRow1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 24F));
            this.settingsRow1.Controls.Add(this.lblTarget, 0, 0);
            this.settingsRow1.Controls.Add(this.cmbTarget, 1, 0);
            this.settingsRow1.Controls.Add(this.lblSpeed, 2, 0);
            this.settingsRow1.Controls.Add(this.cmbSpeed, 3, 0);
            this.settingsRow1.Controls.Add(this.lblAddr, 4, 0);
            this.settingsRow1.Controls.Add(this.tbAddr, 5, 0);
            this.settingsRow1.Controls.Add(this.lblInterface, 6, 0);
            this.settingsRow1.Controls.Add(this.cmbInterface, 7, 0);
            this.settingsRow1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.settingsRow1.Margin = new System.Windows.Forms.Padding(0);
            this.settingsRow1.Name = "settingsRow1";
            this.settingsRow1.RowCount = 1;
            this.settingsRow1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.settingsRow1.TabIndex = 1;
            // 
            // lblTarget
            // 
            this.lblTarget.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTarget.AutoSize = true;
            this.lblTarget.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.lblTarget.Name = "lblTarget";
            this.lblTarget.TabIndex = 0;
            // 
            // cmbTarget
            // 
            this.cmbTarget.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbTarget.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTarget.FormattingEnabled = true;
            this.cmbTarget.Margin = new System.Windows.Forms.Padding(0, 0, 16, 0);
            this.cmbTarget.MaxDropDownItems = 16;
            this.cmbTarget.Name = "cmbTarget";
            this.cmbTarget.TabIndex = 1;
            this.cmbTarget.SelectedIndexChanged += new System.EventHandler(this.CmbInterfaceOrTarget_Changed);
            // 
            // lblSpeed
            // 
            this.lblSpeed.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblSpeed.AutoSize = true;
            this.lblSpeed.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.lblSpeed.Name = "lblSpeed";
            this.lblSpeed.TabIndex = 2;
            // 
            // cmbSpeed
            // 
            this.cmbSpeed.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbSpeed.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cmbSpeed.FormattingEnabled = true;
            this.cmbSpeed.Margin = new System.Windows.Forms.Padding(0, 0, 16, 0);
            this.cmbSpeed.Name = "cmbSpeed";
            this.cmbSpeed.TabIndex = 3;
            // 
            // lblAddr
            // 
            this.lblAddr.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblAddr.AutoSize = true;
            this.lblAddr.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.lblAddr.Name = "lblAddr";
            this.lblAddr.TabIndex = 4;
            // 
            // tbAddr
            // 
            this.tbAddr.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.tbAddr.Margin = new System.Windows.Forms.Padding(0, 0, 16, 0);
            this.tbAddr.MaxLength = 10;
            this.tbAddr.Name = "tbAddr";
            this.tbAddr.TabIndex = 5;
            // 
            // lblInterface
            // 
            this.lblInterface.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblInterface.AutoSize = true;
            this.lblInterface.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.lblInterface.Name = "lblInterface";
            this.lblInterface.TabIndex = 6;
            // 
            // cmbInterface
            // 
            this.cmbInterface.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbInterface.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbInterface.FormattingEnabled = true;
            this.cmbInterface.Margin = new System.Windows.Forms.Padding(0);
            this.cmbInterface.Name = "cmbInterface";
            this.cmbInterface.TabIndex = 7;
            this.cmbInterface.SelectedIndexChanged += new System.EventHandler(this.CmbInterfaceOrTarget_Changed);
            // 
            // settingsRow2
            // 
            this.settingsRow2.ColumnCount = 3;
            this.settingsRow2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.settingsRow2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, UiTheme.Scale(240)));
            this.settingsRow2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.settingsRow2.Controls.Add(this.lblReset, 0, 0);
            this.settingsRow2.Controls.Add(this.cmbReset, 1, 0);
            this.settingsRow2.Controls.Add(this.flowCheckboxes, 2, 0);
            this.settingsRow2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.settingsRow2.Margin = new System.Windows.Forms.Padding(0);
            this.settingsRow2.Name = "settingsRow2";
            this.settingsRow2.RowCount = 1;
            this.settingsRow2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.settingsRow2.TabIndex = 2;
            // 
            // lblReset
            // 
            this.lblReset.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblReset.AutoSize = true;
            this.lblReset.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.lblReset.Name = "lblReset";
            this.lblReset.TabIndex = 0;
            // 
            // cmbReset
            // 
            this.cmbReset.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbReset.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbReset.FormattingEnabled = true;
            this.cmbReset.Margin = new System.Windows.Forms.Padding(0, 0, 24, 0);
            this.cmbReset.Name = "cmbReset";
            this.cmbReset.TabIndex = 1;
            // 
            // flowCheckboxes
            // 
            this.flowCheckboxes.Controls.Add(this.chkVerify);
            this.flowCheckboxes.Controls.Add(this.chkFullErase);
            this.flowCheckboxes.Controls.Add(this.chkAutoRestart);
            this.flowCheckboxes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowCheckboxes.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.flowCheckboxes.Margin = new System.Windows.Forms.Padding(0);
            this.flowCheckboxes.Name = "flowCheckboxes";
            this.flowCheckboxes.TabIndex = 2;
            this.flowCheckboxes.WrapContents = true;
            // 
            // chkVerify
            // 
            this.chkVerify.AutoSize = true;
            this.chkVerify.Checked = true;
            this.chkVerify.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkVerify.Margin = new System.Windows.Forms.Padding(0, 0, 24, 0);
            this.chkVerify.Name = "chkVerify";
            this.chkVerify.TabIndex = 0;
            this.chkVerify.UseVisualStyleBackColor = true;
            // 
            // chkFullErase
            // 
            this.chkFullErase.AutoSize = true;
            this.chkFullErase.Margin = new System.Windows.Forms.Padding(0, 0, 24, 0);
            this.chkFullErase.Name = "chkFullErase";
            this.chkFullErase.TabIndex = 1;
            this.chkFullErase.UseVisualStyleBackColor = true;
            this.chkFullErase.CheckedChanged += new System.EventHandler(this.ChkFullErase_CheckedChanged);
            // 
            // chkAutoRestart
            // 
            this.chkAutoRestart.AutoSize = true;
            this.chkAutoRestart.Checked = true;
            this.chkAutoRestart.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkAutoRestart.Margin = new System.Windows.Forms.Padding(0);
            this.chkAutoRestart.Name = "chkAutoRestart";
            this.chkAutoRestart.TabIndex = 2;
            this.chkAutoRestart.UseVisualStyleBackColor = true;
            // 
            // probesTitleRow
            // 
            this.probesTitleRow.ColumnCount = 3;
            this.probesTitleRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.probesTitleRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.probesTitleRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.probesTitleRow.Controls.Add(this.lblProbesTitle, 0, 0);
            this.probesTitleRow.Controls.Add(this.lblEngineStatus, 1, 0);
            this.probesTitleRow.Controls.Add(this.lblProbesCount, 2, 0);
            this.probesTitleRow.Dock = System.Windows.Forms.DockStyle.Fill;
            this.probesTitleRow.Margin = new System.Windows.Forms.Padding(18, 0, 18, 0);
            this.probesTitleRow.Name = "probesTitleRow";
            this.probesTitleRow.RowCount = 1;
            this.probesTitleRow.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.probesTitleRow.TabIndex = 2;
            // 
            // lblProbesTitle
            // 
            this.lblProbesTitle.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblProbesTitle.AutoSize = true;
            this.lblProbesTitle.Font = UiTheme.CreateFont(11F, System.Drawing.FontStyle.Bold);
            this.lblProbesTitle.Margin = new System.Windows.Forms.Padding(0, 0, 16, 0);
            this.lblProbesTitle.Name = "lblProbesTitle";
            this.lblProbesTitle.TabIndex = 0;
            // 
            // lblEngineStatus
            // 
            this.lblEngineStatus.AutoEllipsis = true;
            this.lblEngineStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblEngineStatus.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
            this.lblEngineStatus.Name = "lblEngineStatus";
            this.lblEngineStatus.TabIndex = 1;
            this.lblEngineStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblProbesCount
            // 
            this.lblProbesCount.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.lblProbesCount.AutoSize = true;
            this.lblProbesCount.Margin = new System.Windows.Forms.Padding(0);
            this.lblProbesCount.Name = "lblProbesCount";
            this.lblProbesCount.TabIndex = 2;
            // 
            // portsCard
            // 
            this.portsCard.BorderColor = UiTheme.CardBorder;
            this.portsCard.Controls.Add(this.portsLayout);
            this.portsCard.Dock = System.Windows.Forms.DockStyle.Fill;
            this.portsCard.Margin = new System.Windows.Forms.Padding(16, 0, 16, 4);
            this.portsCard.Name = "portsCard";
            this.portsCard.Padding = new System.Windows.Forms.Padding(8, 8, 6, 8);
            this.portsCard.Radius = 10;
            this.portsCard.TabIndex = 3;
            // 
            // portsLayout
            // 
            this.portsLayout.ColumnCount = 1;
            this.portsLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.portsLayout.Controls.Add(this.dgvProbes, 0, 0);
            this.portsLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.portsLayout.Margin = new System.Windows.Forms.Padding(0);
            this.portsLayout.Name = "portsLayout";
            this.portsLayout.RowCount = 1;
            this.portsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.portsLayout.TabIndex = 0;
            // 
            // dgvProbes
            // 
            this.dgvProbes.AllowUserToAddRows = false;
            this.dgvProbes.AllowUserToDeleteRows = false;
            this.dgvProbes.AllowUserToResizeRows = false;
            this.dgvProbes.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.None;
            this.dgvProbes.BackgroundColor = System.Drawing.Color.White;
            this.dgvProbes.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dgvProbes.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
            this.dgvProbes.ColumnHeadersHeight = 36;
            this.dgvProbes.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dgvProbes.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colSelect,
            this.colIndex,
            this.colProbe,
            this.colProgress,
            this.colStatus,
            this.colError,
            this.colStop,
            this.colLog});
            this.dgvProbes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvProbes.Margin = new System.Windows.Forms.Padding(0);
            this.dgvProbes.MultiSelect = false;
            this.dgvProbes.Name = "dgvProbes";
            this.dgvProbes.RowHeadersVisible = false;
            this.dgvProbes.RowTemplate.Height = 46;
            this.dgvProbes.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvProbes.TabIndex = 0;
            // 
            // colSelect
            // 
            this.colSelect.HeaderText = "";
            this.colSelect.MinimumWidth = 40;
            this.colSelect.Name = "colSelect";
            this.colSelect.ReadOnly = true;
            this.colSelect.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.colSelect.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.colSelect.Width = 44;
            // 
            // colIndex
            // 
            this.colIndex.HeaderText = "";
            this.colIndex.MinimumWidth = 40;
            this.colIndex.Name = "colIndex";
            this.colIndex.ReadOnly = true;
            this.colIndex.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.colIndex.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.colIndex.Width = 56;
            // 
            // colProbe
            // 
            this.colProbe.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colProbe.FillWeight = 160F;
            this.colProbe.HeaderText = "";
            this.colProbe.MinimumWidth = 200;
            this.colProbe.Name = "colProbe";
            this.colProbe.ReadOnly = true;
            this.colProbe.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // colProgress
            // 
            this.colProgress.HeaderText = "";
            this.colProgress.MinimumWidth = 100;
            this.colProgress.Name = "colProgress";
            this.colProgress.ReadOnly = true;
            this.colProgress.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.colProgress.Width = 130;
            // 
            // colStatus
            // 
            this.colStatus.HeaderText = "";
            this.colStatus.MinimumWidth = 100;
            this.colStatus.Name = "colStatus";
            this.colStatus.ReadOnly = true;
            this.colStatus.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.colStatus.Width = 140;
            // 
            // colError
            // 
            this.colError.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colError.FillWeight = 140F;
            this.colError.HeaderText = "";
            this.colError.MinimumWidth = 120;
            this.colError.Name = "colError";
            this.colError.ReadOnly = true;
            this.colError.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // colStop
            // 
            this.colStop.HeaderText = "";
            this.colStop.MinimumWidth = 60;
            this.colStop.Name = "colStop";
            this.colStop.ReadOnly = true;
            this.colStop.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.colStop.Width = 84;
            // 
            // colLog
            // 
            this.colLog.HeaderText = "";
            this.colLog.MinimumWidth = 60;
            this.colLog.Name = "colLog";
            this.colLog.ReadOnly = true;
            this.colLog.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.colLog.Width = 84;
            // 
            // lblLogTitle
            // 
            this.lblLogTitle.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblLogTitle.Font = UiTheme.CreateFont(11F, System.Drawing.FontStyle.Bold);
            this.lblLogTitle.Margin = new System.Windows.Forms.Padding(18, 0, 18, 0);
            this.lblLogTitle.Name = "lblLogTitle";
            this.lblLogTitle.TabIndex = 4;
            this.lblLogTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // logCard
            // 
            this.logCard.BorderColor = UiTheme.CardBorder;
            this.logCard.BackColor = UiTheme.LogBack;
            this.logCard.Controls.Add(this.logLayout);
            this.logCard.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logCard.Margin = new System.Windows.Forms.Padding(16, 0, 16, 4);
            this.logCard.Name = "logCard";
            this.logCard.Padding = new System.Windows.Forms.Padding(12, 8, 6, 8);
            this.logCard.Radius = 10;
            this.logCard.TabIndex = 5;
            // 
            // logLayout
            // 
            this.logLayout.ColumnCount = 1;
            this.logLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.logLayout.Controls.Add(this.tbLog, 0, 0);
            this.logLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logLayout.Margin = new System.Windows.Forms.Padding(0);
            this.logLayout.Name = "logLayout";
            this.logLayout.RowCount = 1;
            this.logLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.logLayout.TabIndex = 0;
            // 
            // tbLog
            // 
            this.tbLog.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tbLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbLog.Margin = new System.Windows.Forms.Padding(0);
            this.tbLog.Multiline = true;
            this.tbLog.Name = "tbLog";
            this.tbLog.ReadOnly = true;
            this.tbLog.ScrollBars = System.Windows.Forms.ScrollBars.None;
            this.tbLog.TabIndex = 0;
            this.tbLog.WordWrap = true;
            // 
            // actionLayout
            // 
            this.actionLayout.ColumnCount = 6;
            this.actionLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 17F));
            this.actionLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 19F));
            this.actionLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 6F));
            this.actionLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 18F));
            this.actionLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 13F));
            this.actionLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 27F));
            this.actionLayout.Controls.Add(this.btnRefresh, 0, 0);
            this.actionLayout.Controls.Add(this.btnListen, 1, 0);
            this.actionLayout.Controls.Add(this.btnExportAll, 3, 0);
            this.actionLayout.Controls.Add(this.btnStopAll, 4, 0);
            this.actionLayout.Controls.Add(this.btnStart, 5, 0);
            this.actionLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.actionLayout.Margin = new System.Windows.Forms.Padding(16, 0, 16, 0);
            this.actionLayout.Name = "actionLayout";
            this.actionLayout.RowCount = 1;
            this.actionLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.actionLayout.TabIndex = 6;
            // 
            // btnRefresh
            // 
            this.btnRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRefresh.Size = new System.Drawing.Size(UiTheme.Scale(150), UiTheme.Scale(40));
            this.btnRefresh.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.TabIndex = 0;
            this.btnRefresh.Variant = St32SwdFlasher.ButtonVariant.Secondary;
            this.btnRefresh.Click += new System.EventHandler(this.BtnRefresh_Click);
            // 
            // btnListen
            // 
            this.btnListen.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.btnListen.Size = new System.Drawing.Size(UiTheme.Scale(150), UiTheme.Scale(40));
            this.btnListen.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.btnListen.Name = "btnListen";
            this.btnListen.TabIndex = 1;
            this.btnListen.Variant = St32SwdFlasher.ButtonVariant.Secondary;
            this.btnListen.Click += new System.EventHandler(this.BtnListen_Click);
            // 
            // btnExportAll
            // 
            this.btnExportAll.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.btnExportAll.Size = new System.Drawing.Size(UiTheme.Scale(150), UiTheme.Scale(40));
            this.btnExportAll.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.btnExportAll.Name = "btnExportAll";
            this.btnExportAll.TabIndex = 2;
            this.btnExportAll.Variant = St32SwdFlasher.ButtonVariant.Secondary;
            this.btnExportAll.Click += new System.EventHandler(this.BtnExportAll_Click);
            // 
            // btnStopAll
            // 
            this.btnStopAll.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.btnStopAll.Size = new System.Drawing.Size(UiTheme.Scale(150), UiTheme.Scale(40));
            this.btnStopAll.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.btnStopAll.Name = "btnStopAll";
            this.btnStopAll.TabIndex = 3;
            this.btnStopAll.Variant = St32SwdFlasher.ButtonVariant.Danger;
            this.btnStopAll.Click += new System.EventHandler(this.BtnStopAll_Click);
            // 
            // btnStart
            // 
            this.btnStart.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.btnStart.Size = new System.Drawing.Size(UiTheme.Scale(150), UiTheme.Scale(40));
            this.btnStart.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.btnStart.Name = "btnStart";
            this.btnStart.TabIndex = 4;
            this.btnStart.Variant = St32SwdFlasher.ButtonVariant.Primary;
            this.btnStart.Click += new System.EventHandler(this.BtnStart_Click);
            // 
            // statusBar
            // 
            this.statusBar.Controls.Add(this.statusLayout);
            this.statusBar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.statusBar.Margin = new System.Windows.Forms.Padding(0);
            this.statusBar.Name = "statusBar";
            this.statusBar.Padding = new System.Windows.Forms.Padding(16, 1, 16, 0);
            this.statusBar.TabIndex = 7;
            this.statusBar.Paint += new System.Windows.Forms.PaintEventHandler(this.StatusBar_Paint);
            // 
            // statusLayout
            // 
            this.statusLayout.ColumnCount = 5;
            this.statusLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.statusLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.statusLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.statusLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.statusLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.statusLayout.Controls.Add(this.lblFooterAnnouncement, 0, 0);
            this.statusLayout.Controls.Add(this.lnkFooterSite, 1, 0);
            this.statusLayout.Controls.Add(this.lnkFooterSupport, 2, 0);
            this.statusLayout.Controls.Add(this.lblFooterMarket, 3, 0);
            this.statusLayout.Controls.Add(this.lblFooterVersion, 4, 0);
            this.statusLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.statusLayout.Margin = new System.Windows.Forms.Padding(0);
            this.statusLayout.Name = "statusLayout";
            this.statusLayout.RowCount = 1;
            this.statusLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.statusLayout.TabIndex = 0;
            // 
            // lblFooterAnnouncement
            // 
            this.lblFooterAnnouncement.AutoEllipsis = true;
            this.lblFooterAnnouncement.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblFooterAnnouncement.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
            this.lblFooterAnnouncement.Name = "lblFooterAnnouncement";
            this.lblFooterAnnouncement.TabIndex = 0;
            this.lblFooterAnnouncement.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lnkFooterSite
            // 
            this.lnkFooterSite.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lnkFooterSite.AutoSize = true;
            this.lnkFooterSite.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkFooterSite.Margin = new System.Windows.Forms.Padding(0, 0, 14, 0);
            this.lnkFooterSite.Name = "lnkFooterSite";
            this.lnkFooterSite.TabIndex = 1;
            this.lnkFooterSite.TabStop = true;
            this.lnkFooterSite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LnkFooterSite_LinkClicked);
            // 
            // lnkFooterSupport
            // 
            this.lnkFooterSupport.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lnkFooterSupport.AutoSize = true;
            this.lnkFooterSupport.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkFooterSupport.Margin = new System.Windows.Forms.Padding(0, 0, 14, 0);
            this.lnkFooterSupport.Name = "lnkFooterSupport";
            this.lnkFooterSupport.TabIndex = 2;
            this.lnkFooterSupport.TabStop = true;
            this.lnkFooterSupport.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LnkFooterSupport_LinkClicked);
            // 
            // lblFooterMarket
            // 
            this.lblFooterMarket.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblFooterMarket.AutoSize = true;
            this.lblFooterMarket.Margin = new System.Windows.Forms.Padding(0, 0, 14, 0);
            this.lblFooterMarket.Name = "lblFooterMarket";
            this.lblFooterMarket.TabIndex = 3;
            // 
            // lblFooterVersion
            // 
            this.lblFooterVersion.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.lblFooterVersion.AutoSize = true;
            this.lblFooterVersion.Margin = new System.Windows.Forms.Padding(0);
            this.lblFooterVersion.Name = "lblFooterVersion";
            this.lblFooterVersion.TabIndex = 4;
            // 
            // SwdFlashForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = UiTheme.WindowBack;
            this.ClientSize = new System.Drawing.Size(1180, 820);
            this.Controls.Add(this.rootLayout);
            this.Font = UiTheme.CreateFont();
            this.MinimumSize = new System.Drawing.Size(1000, 700);
            this.Name = "SwdFlashForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "STM32 Multi-SWD Flasher";
            this.rootLayout.ResumeLayout(false);
            this.brandRow.ResumeLayout(false);
            this.brandRow.PerformLayout();
            this.headerCard.ResumeLayout(false);
            this.headerLayout.ResumeLayout(false);
            this.fileRow.ResumeLayout(false);
            this.fileRow.PerformLayout();
            this.settingsRow1.ResumeLayout(false);
            this.settingsRow1.PerformLayout();
            this.settingsRow2.ResumeLayout(false);
            this.settingsRow2.PerformLayout();
            this.flowCheckboxes.ResumeLayout(false);
            this.flowCheckboxes.PerformLayout();
            this.probesTitleRow.ResumeLayout(false);
            this.probesTitleRow.PerformLayout();
            this.portsCard.ResumeLayout(false);
            this.portsLayout.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvProbes)).EndInit();
            this.logCard.ResumeLayout(false);
            this.logLayout.ResumeLayout(false);
            this.logLayout.PerformLayout();
            this.actionLayout.ResumeLayout(false);
            this.actionLayout.PerformLayout();
            this.statusBar.ResumeLayout(false);
            this.statusLayout.ResumeLayout(false);
            this.statusLayout.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
