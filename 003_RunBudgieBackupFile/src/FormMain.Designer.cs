namespace RunBudgieBackupFile {
    public partial class FormMain : System.Windows.Forms.Form {
        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            tlpRoot = new System.Windows.Forms.TableLayoutPanel();
            tlpFile = new System.Windows.Forms.TableLayoutPanel();
            lblAppTitle = new System.Windows.Forms.Label();
            tlpDest = new System.Windows.Forms.TableLayoutPanel();
            picPrimary = new System.Windows.Forms.PictureBox();
            picSecondary = new System.Windows.Forms.PictureBox();
            lblPrimaryCap = new System.Windows.Forms.Label();
            lblPrimaryVal = new System.Windows.Forms.Label();
            lblSecondaryCap = new System.Windows.Forms.Label();
            lblSecondaryVal = new System.Windows.Forms.Label();
            flpFileButtons = new System.Windows.Forms.FlowLayoutPanel();
            btnSystemRestore = new System.Windows.Forms.Button();
            btnBugReport = new System.Windows.Forms.Button();
            btnCloseFile = new System.Windows.Forms.Button();
            btnOpenFile = new System.Windows.Forms.Button();
            tlpHeader = new System.Windows.Forms.TableLayoutPanel();
            ring = new UI.ProgressRing();
            pnlHeaderText = new System.Windows.Forms.Panel();
            lblHeadline = new System.Windows.Forms.Label();
            lblCurrent = new System.Windows.Forms.Label();
            pbStep = new UI.FlatProgressBar();
            pbOverall = new UI.FlatProgressBar();
            lblOverallVal = new System.Windows.Forms.Label();
            tlpButtons = new System.Windows.Forms.TableLayoutPanel();
            btnStart = new System.Windows.Forms.Button();
            btnPause = new System.Windows.Forms.Button();
            btnResume = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            btnCloudBackup = new System.Windows.Forms.Button();
            toolTips = new System.Windows.Forms.ToolTip(components);
            tlpRemote = new System.Windows.Forms.TableLayoutPanel();
            chkRemoteMonitor = new System.Windows.Forms.CheckBox();
            labelRemoteMonitor = new System.Windows.Forms.Label();
            labelRemoteMonitorPassword = new System.Windows.Forms.Label();
            flpSpeedBoost = new System.Windows.Forms.FlowLayoutPanel();
            lblSpeedBoost = new System.Windows.Forms.Label();
            cboSpeedBoost = new System.Windows.Forms.ComboBox();
            phaseStrip = new UI.PhaseStrip();
            flpStats = new System.Windows.Forms.FlowLayoutPanel();
            lblSpeedCap = new System.Windows.Forms.Label();
            lblSpeedVal = new System.Windows.Forms.Label();
            lblAvgCap = new System.Windows.Forms.Label();
            lblAvgVal = new System.Windows.Forms.Label();
            lblCopiedCap = new System.Windows.Forms.Label();
            lblCopiedVal = new System.Windows.Forms.Label();
            lblFilesCap = new System.Windows.Forms.Label();
            lblFilesVal = new System.Windows.Forms.Label();
            lblElapsedCap = new System.Windows.Forms.Label();
            lblElapsedVal = new System.Windows.Forms.Label();
            lblRemainCap = new System.Windows.Forms.Label();
            lblRemainVal = new System.Windows.Forms.Label();
            lblErrorsCap = new System.Windows.Forms.Label();
            lblErrorsVal = new System.Windows.Forms.Label();
            tabs = new System.Windows.Forms.TabControl();
            tabSteps = new System.Windows.Forms.TabPage();
            tabDetails = new System.Windows.Forms.TabPage();
            tabLive = new System.Windows.Forms.TabPage();
            tabSpeed = new System.Windows.Forms.TabPage();
            tabLog = new System.Windows.Forms.TabPage();
            lvSteps = new UI.ScrollAwareListView();
            colNum = new System.Windows.Forms.ColumnHeader();
            colStep = new System.Windows.Forms.ColumnHeader();
            colDetail = new System.Windows.Forms.ColumnHeader();
            colStatus = new System.Windows.Forms.ColumnHeader();
            imgRowHeight = new System.Windows.Forms.ImageList(components);
            pnlStepsFooter = new System.Windows.Forms.Panel();
            lblStepsCount = new System.Windows.Forms.Label();
            lblStepsWaiting = new System.Windows.Forms.Label();
            lblStepsDone = new System.Windows.Forms.Label();
            lblStepsRight = new System.Windows.Forms.Label();
            cmsSteps = new System.Windows.Forms.ContextMenuStrip(components);
            miCopyStep = new System.Windows.Forms.ToolStripMenuItem();
            miOpenSource = new System.Windows.Forms.ToolStripMenuItem();
            tlpDetails = new System.Windows.Forms.TableLayoutPanel();
            lblDBackupCap = new System.Windows.Forms.Label();
            lblDBackupVal = new System.Windows.Forms.Label();
            lblDFileCap = new System.Windows.Forms.Label();
            lnkDFileVal = new System.Windows.Forms.LinkLabel();
            lblDPrimaryCap = new System.Windows.Forms.Label();
            lblDPrimaryVal = new System.Windows.Forms.Label();
            lblDSecondaryCap = new System.Windows.Forms.Label();
            lblDSecondaryVal = new System.Windows.Forms.Label();
            lblDZipCap = new System.Windows.Forms.Label();
            lblDZipVal = new System.Windows.Forms.Label();
            lblDSplitCap = new System.Windows.Forms.Label();
            lblDSplitVal = new System.Windows.Forms.Label();
            lblDSourcesCap = new System.Windows.Forms.Label();
            lblDSourcesVal = new System.Windows.Forms.Label();
            lblDStartedCap = new System.Windows.Forms.Label();
            lblDStartedVal = new System.Windows.Forms.Label();
            lblDCurrentCap = new System.Windows.Forms.Label();
            lblDCurrentVal = new System.Windows.Forms.Label();
            lblDStepFilesCap = new System.Windows.Forms.Label();
            lblDStepFilesVal = new System.Windows.Forms.Label();
            lblDOptionsCap = new System.Windows.Forms.Label();
            lblDOptionsVal = new System.Windows.Forms.Label();
            lblDAuditCap = new System.Windows.Forms.Label();
            lnkDAuditVal = new System.Windows.Forms.LinkLabel();
            flpGauges = new System.Windows.Forms.FlowLayoutPanel();
            gCpu = new UI.GaugeTile();
            gDisk = new UI.GaugeTile();
            gNet = new UI.GaugeTile();
            gRam = new UI.GaugeTile();
            gZip = new UI.GaugeTile();
            gBoost = new UI.GaugeTile();
            pnlStats = new System.Windows.Forms.Panel();
            lblStatsCap = new System.Windows.Forms.Label();
            lblStatsWhat = new System.Windows.Forms.Label();
            lblStatsWhy = new System.Windows.Forms.Label();
            lblStatsFooter = new System.Windows.Forms.Label();
            tlpSpeed = new System.Windows.Forms.TableLayoutPanel();
            chart = new UI.SpeedChart();
            flpSpeedRow = new System.Windows.Forms.FlowLayoutPanel();
            lblLegendRead = new System.Windows.Forms.Label();
            lblLegendWrite = new System.Windows.Forms.Label();
            lblPeakCap = new System.Windows.Forms.Label();
            lblPeakVal = new System.Windows.Forms.Label();
            lblAvg2Cap = new System.Windows.Forms.Label();
            lblAvg2Val = new System.Windows.Forms.Label();
            lblNowCap = new System.Windows.Forms.Label();
            lblNowVal = new System.Windows.Forms.Label();
            rtbLog = new System.Windows.Forms.RichTextBox();
            statusStrip = new System.Windows.Forms.StatusStrip();
            lblDot = new System.Windows.Forms.ToolStripStatusLabel();
            lblStatus = new System.Windows.Forms.ToolStripStatusLabel();
            lblSpring = new System.Windows.Forms.ToolStripStatusLabel();
            lblCounters = new System.Windows.Forms.ToolStripStatusLabel();
            timerUi = new System.Windows.Forms.Timer(components);
            tlpRoot.SuspendLayout();
            tlpFile.SuspendLayout();
            tlpDest.SuspendLayout();
            flpFileButtons.SuspendLayout();
            tlpHeader.SuspendLayout();
            pnlHeaderText.SuspendLayout();
            tlpButtons.SuspendLayout();
            tlpRemote.SuspendLayout();
            flpStats.SuspendLayout();
            tabs.SuspendLayout();
            tabSteps.SuspendLayout();
            tabDetails.SuspendLayout();
            tabLive.SuspendLayout();
            tabSpeed.SuspendLayout();
            tabLog.SuspendLayout();
            pnlStepsFooter.SuspendLayout();
            cmsSteps.SuspendLayout();
            tlpDetails.SuspendLayout();
            flpGauges.SuspendLayout();
            pnlStats.SuspendLayout();
            tlpSpeed.SuspendLayout();
            flpSpeedRow.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picPrimary).BeginInit();
            ((System.ComponentModel.ISupportInitialize)picSecondary).BeginInit();
            statusStrip.SuspendLayout();
            SuspendLayout();
            // 
            // tlpRoot
            // 
            tlpRoot.ColumnCount = 1;
            tlpRoot.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRoot.Controls.Add(tlpFile, 0, 0);
            tlpRoot.Controls.Add(tlpHeader, 0, 1);
            tlpRoot.Controls.Add(phaseStrip, 0, 2);
            tlpRoot.Controls.Add(flpStats, 0, 3);
            tlpRoot.Controls.Add(tabs, 0, 4);
            tlpRoot.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpRoot.Name = "tlpRoot";
            tlpRoot.Padding = new System.Windows.Forms.Padding(16, 12, 16, 6);
            tlpRoot.RowCount = 5;
            tlpRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRoot.TabIndex = 0;
            // 
            // tlpFile
            //
            tlpFile.AutoSize = true;
            tlpFile.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpFile.ColumnCount = 2;
            tlpFile.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpFile.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFile.Controls.Add(lblAppTitle, 0, 0);
            tlpFile.Controls.Add(tlpDest, 0, 1);
            tlpFile.Controls.Add(flpFileButtons, 1, 0);
            tlpFile.SetRowSpan(flpFileButtons, 2);
            tlpFile.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpFile.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
            tlpFile.Name = "tlpFile";
            tlpFile.RowCount = 2;
            tlpFile.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFile.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFile.TabIndex = 0;
            // 
            // lblAppTitle
            // 
            lblAppTitle.AutoSize = true;
            lblAppTitle.Margin = new System.Windows.Forms.Padding(0, 0, 0, 6);
            lblAppTitle.Name = "lblAppTitle";
            lblAppTitle.TabIndex = 0;
            lblAppTitle.Text = "Run Budgie Backup";
            //
            // tlpDest
            //
            tlpDest.AutoSize = true;
            tlpDest.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpDest.ColumnCount = 3;
            tlpDest.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            tlpDest.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 118F));
            tlpDest.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpDest.Controls.Add(picPrimary, 0, 0);
            tlpDest.Controls.Add(lblPrimaryCap, 1, 0);
            tlpDest.Controls.Add(lblPrimaryVal, 2, 0);
            tlpDest.Controls.Add(picSecondary, 0, 1);
            tlpDest.Controls.Add(lblSecondaryCap, 1, 1);
            tlpDest.Controls.Add(lblSecondaryVal, 2, 1);
            tlpDest.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpDest.Margin = new System.Windows.Forms.Padding(0);
            tlpDest.Name = "tlpDest";
            tlpDest.RowCount = 2;
            tlpDest.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpDest.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpDest.TabIndex = 1;
            // 
            // picPrimary
            // 
            picPrimary.Margin = new System.Windows.Forms.Padding(0, 2, 6, 2);
            picPrimary.Name = "picPrimary";
            picPrimary.Size = new System.Drawing.Size(16, 16);
            picPrimary.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            picPrimary.TabStop = false;
            picPrimary.Visible = false;
            // 
            // picSecondary
            // 
            picSecondary.Margin = new System.Windows.Forms.Padding(0, 2, 6, 2);
            picSecondary.Name = "picSecondary";
            picSecondary.Size = new System.Drawing.Size(16, 16);
            picSecondary.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            picSecondary.TabStop = false;
            picSecondary.Visible = false;
            // 
            // lblPrimaryCap
            // 
            lblPrimaryCap.Text = "Primary backup";
            //
            // lblSecondaryCap
            // 
            lblSecondaryCap.Text = "Secondary backup";
            // 
            // flpFileButtons
            //
            flpFileButtons.AutoSize = true;
            flpFileButtons.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpFileButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpFileButtons.Margin = new System.Windows.Forms.Padding(12, 0, 0, 0);
            flpFileButtons.Name = "flpFileButtons";
            flpFileButtons.TabIndex = 2;
            flpFileButtons.WrapContents = false;
            flpFileButtons.Controls.Add(btnOpenFile);
            flpFileButtons.Controls.Add(btnCloseFile);
            flpFileButtons.Controls.Add(btnBugReport);
            flpFileButtons.Controls.Add(btnSystemRestore);
            // 
            // btnOpenFile
            //
            btnOpenFile.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            btnOpenFile.Name = "btnOpenFile";
            btnOpenFile.Size = new System.Drawing.Size(126, 28);
            btnOpenFile.TabIndex = 0;
            btnOpenFile.Text = "Open backup file...";
            btnOpenFile.UseVisualStyleBackColor = true;
            btnOpenFile.Click += BtnOpenFile_Click;
            //
            // btnCloseFile
            //
            btnCloseFile.Enabled = false;
            btnCloseFile.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            btnCloseFile.Name = "btnCloseFile";
            btnCloseFile.Size = new System.Drawing.Size(126, 28);
            btnCloseFile.TabIndex = 1;
            btnCloseFile.Text = "Close backup file";
            btnCloseFile.UseVisualStyleBackColor = true;
            btnCloseFile.Click += BtnCloseFile_Click;
            //
            // btnBugReport
            //
            btnBugReport.Font = new System.Drawing.Font("Wingdings", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            btnBugReport.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            btnBugReport.Name = "btnBugReport";
            btnBugReport.Size = new System.Drawing.Size(40, 28);
            btnBugReport.TabIndex = 2;
            btnBugReport.Text = "D";
            btnBugReport.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnBugReport.UseVisualStyleBackColor = true;
            btnBugReport.Click += BtnBugReport_Click;
            //
            // btnSystemRestore
            //
            btnSystemRestore.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            btnSystemRestore.Name = "btnSystemRestore";
            btnSystemRestore.Size = new System.Drawing.Size(166, 28);
            btnSystemRestore.TabIndex = 3;
            btnSystemRestore.Text = "System Restore settings...";
            btnSystemRestore.UseVisualStyleBackColor = true;
            btnSystemRestore.Visible = false;
            btnSystemRestore.Click += BtnSystemRestore_Click;
            // 
            // tlpHeader
            //
            tlpHeader.AutoSize = true;
            tlpHeader.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpHeader.ColumnCount = 3;
            tlpHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 76F));
            tlpHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 214F));
            tlpHeader.Controls.Add(ring, 0, 0);
            tlpHeader.Controls.Add(pnlHeaderText, 1, 0);
            tlpHeader.Controls.Add(tlpButtons, 2, 0);
            tlpHeader.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpHeader.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            tlpHeader.Name = "tlpHeader";
            tlpHeader.RowCount = 1;
            tlpHeader.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpHeader.TabIndex = 1;
            // 
            // ring
            // 
            ring.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
            ring.Name = "ring";
            ring.Size = new System.Drawing.Size(64, 64);
            ring.TabIndex = 0;
            // 
            // pnlHeaderText
            // 
            pnlHeaderText.Controls.Add(tlpRemote);
            pnlHeaderText.Controls.Add(lblOverallVal);
            pnlHeaderText.Controls.Add(pbOverall);
            pnlHeaderText.Controls.Add(pbStep);
            pnlHeaderText.Controls.Add(lblCurrent);
            pnlHeaderText.Controls.Add(lblHeadline);
            pnlHeaderText.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlHeaderText.Margin = new System.Windows.Forms.Padding(0);
            pnlHeaderText.AutoSize = true;
            pnlHeaderText.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            pnlHeaderText.MinimumSize = new System.Drawing.Size(0, 64);
            pnlHeaderText.Name = "pnlHeaderText";
            pnlHeaderText.TabIndex = 1;
            // 
            // lblHeadline
            // 
            lblHeadline.AutoEllipsis = true;
            lblHeadline.Dock = System.Windows.Forms.DockStyle.Top;
            lblHeadline.Height = 24;
            lblHeadline.Name = "lblHeadline";
            lblHeadline.TabIndex = 0;
            lblHeadline.Text = "No backup loaded";
            lblHeadline.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblCurrent
            // 
            lblCurrent.AutoEllipsis = true;
            lblCurrent.Dock = System.Windows.Forms.DockStyle.Top;
            lblCurrent.Height = 20;
            lblCurrent.Name = "lblCurrent";
            lblCurrent.TabIndex = 1;
            lblCurrent.Text = "Open a .budgiebackup file to begin  (drag-and-drop works too)";
            lblCurrent.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pbStep
            // 
            pbStep.Dock = System.Windows.Forms.DockStyle.Top;
            pbStep.Height = 14;
            pbStep.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);
            pbStep.Maximum = 1000;
            pbStep.Name = "pbStep";
            pbStep.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            pbStep.TabIndex = 2;
            // 
            // pbOverall
            // 
            pbOverall.Dock = System.Windows.Forms.DockStyle.Top;
            pbOverall.Height = 8;
            pbOverall.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0);
            pbOverall.Maximum = 1000;
            pbOverall.Name = "pbOverall";
            pbOverall.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            pbOverall.TabIndex = 6;
            // 
            // lblOverallVal
            // 
            lblOverallVal.AutoEllipsis = true;
            lblOverallVal.Dock = System.Windows.Forms.DockStyle.Top;
            lblOverallVal.Height = 16;
            lblOverallVal.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            lblOverallVal.Name = "lblOverallVal";
            lblOverallVal.Text = "";
            lblOverallVal.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tlpButtons
            // 
            tlpButtons.AutoSize = true;
            tlpButtons.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpButtons.ColumnCount = 2;
            tlpButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 106F));
            tlpButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 106F));
            tlpButtons.Controls.Add(btnStart, 0, 0);
            tlpButtons.Controls.Add(btnPause, 1, 0);
            tlpButtons.Controls.Add(btnResume, 0, 1);
            tlpButtons.Controls.Add(btnCancel, 1, 1);
            tlpButtons.Controls.Add(btnCloudBackup, 0, 2);
            tlpButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpButtons.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            tlpButtons.Name = "tlpButtons";
            tlpButtons.RowCount = 3;
            tlpButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpButtons.TabIndex = 2;
            // 
            // btnCloudBackup
            // 
            tlpButtons.SetColumnSpan(btnCloudBackup, 2);
            btnCloudBackup.Margin = new System.Windows.Forms.Padding(0, 5, 0, 0);
            btnCloudBackup.Name = "btnCloudBackup";
            btnCloudBackup.Size = new System.Drawing.Size(208, 27);
            btnCloudBackup.TabIndex = 4;
            btnCloudBackup.Text = "Back up to the Cloud (B2)";
            btnCloudBackup.UseVisualStyleBackColor = true;
            btnCloudBackup.Visible = false;
            btnCloudBackup.Click += BtnCloudBackup_Click;
            // 
            // btnStart
            // 
            btnStart.Enabled = false;
            btnStart.Margin = new System.Windows.Forms.Padding(0, 0, 4, 5);
            btnStart.Name = "btnStart";
            btnStart.Size = new System.Drawing.Size(102, 27);
            btnStart.TabIndex = 0;
            btnStart.Text = "Start Backup";
            btnStart.UseVisualStyleBackColor = true;
            btnStart.Click += BtnStart_Click;
            // 
            // btnPause
            // 
            btnPause.Enabled = false;
            btnPause.Margin = new System.Windows.Forms.Padding(0, 0, 0, 5);
            btnPause.Name = "btnPause";
            btnPause.Size = new System.Drawing.Size(102, 27);
            btnPause.TabIndex = 1;
            btnPause.Text = "Pause";
            btnPause.UseVisualStyleBackColor = true;
            btnPause.Click += BtnPause_Click;
            // 
            // btnResume
            // 
            btnResume.Enabled = false;
            btnResume.Margin = new System.Windows.Forms.Padding(0, 0, 4, 0);
            btnResume.Name = "btnResume";
            btnResume.Size = new System.Drawing.Size(102, 27);
            btnResume.TabIndex = 2;
            btnResume.Text = "Resume";
            btnResume.UseVisualStyleBackColor = true;
            btnResume.Click += BtnResume_Click;
            // 
            // btnCancel
            // 
            btnCancel.Enabled = false;
            btnCancel.Margin = new System.Windows.Forms.Padding(0);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(102, 27);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += BtnCancel_Click;
            // 
            // tlpRemote
            //
            tlpRemote.AutoSize = true;
            tlpRemote.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpRemote.ColumnCount = 2;
            tlpRemote.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRemote.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRemote.Controls.Add(chkRemoteMonitor, 0, 0);
            tlpRemote.Controls.Add(flpSpeedBoost, 1, 0);
            tlpRemote.Controls.Add(labelRemoteMonitor, 0, 1);
            tlpRemote.Controls.Add(labelRemoteMonitorPassword, 1, 1);
            tlpRemote.Dock = System.Windows.Forms.DockStyle.Top;
            tlpRemote.Margin = new System.Windows.Forms.Padding(0);
            tlpRemote.Name = "tlpRemote";
            tlpRemote.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            tlpRemote.RowCount = 2;
            tlpRemote.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRemote.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRemote.TabIndex = 3;
            // 
            // chkRemoteMonitor
            // 
            chkRemoteMonitor.AutoSize = true;
            chkRemoteMonitor.Checked = true;
            chkRemoteMonitor.Margin = new System.Windows.Forms.Padding(0, 0, 0, 2);
            chkRemoteMonitor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            chkRemoteMonitor.Name = "chkRemoteMonitor";
            chkRemoteMonitor.TabIndex = 0;
            chkRemoteMonitor.Text = "Let me watch this backup from my phone (a read-only progress page on this network)";
            chkRemoteMonitor.UseVisualStyleBackColor = true;
            chkRemoteMonitor.CheckedChanged += ChkRemoteMonitor_CheckedChanged;
            // 
            // labelRemoteMonitor
            // 
            labelRemoteMonitor.AutoSize = true;
            labelRemoteMonitor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            labelRemoteMonitor.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            labelRemoteMonitor.Name = "labelRemoteMonitor";
            labelRemoteMonitor.TabIndex = 1;
            labelRemoteMonitor.Text = "";
            labelRemoteMonitor.Visible = false;
            // 
            // labelRemoteMonitorPassword
            // 
            labelRemoteMonitorPassword.AutoSize = true;
            labelRemoteMonitorPassword.Anchor = System.Windows.Forms.AnchorStyles.Left;
            labelRemoteMonitorPassword.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            labelRemoteMonitorPassword.Name = "labelRemoteMonitorPassword";
            labelRemoteMonitorPassword.TabIndex = 2;
            labelRemoteMonitorPassword.Text = "";
            labelRemoteMonitorPassword.Visible = false;
            // 
            // flpSpeedBoost
            // 
            flpSpeedBoost.AutoSize = true;
            flpSpeedBoost.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpSpeedBoost.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            flpSpeedBoost.WrapContents = false;
            flpSpeedBoost.Margin = new System.Windows.Forms.Padding(16, 0, 0, 0);
            flpSpeedBoost.Name = "flpSpeedBoost";
            flpSpeedBoost.TabIndex = 4;
            flpSpeedBoost.Controls.Add(lblSpeedBoost);
            flpSpeedBoost.Controls.Add(cboSpeedBoost);
            // 
            // lblSpeedBoost
            // 
            lblSpeedBoost.AutoSize = true;
            lblSpeedBoost.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblSpeedBoost.Margin = new System.Windows.Forms.Padding(0, 3, 6, 2);
            lblSpeedBoost.Name = "lblSpeedBoost";
            lblSpeedBoost.TabIndex = 0;
            lblSpeedBoost.Text = SpeedBoostLabelAvailable;
            // 
            // cboSpeedBoost
            // 
            cboSpeedBoost.Anchor = System.Windows.Forms.AnchorStyles.Left;
            cboSpeedBoost.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cboSpeedBoost.Margin = new System.Windows.Forms.Padding(0, 0, 0, 2);
            cboSpeedBoost.Name = "cboSpeedBoost";
            cboSpeedBoost.Width = 340;
            cboSpeedBoost.TabIndex = 1;
            cboSpeedBoost.SelectedIndexChanged += CboSpeedBoost_SelectedIndexChanged;
            // 
            // phaseStrip
            //
            phaseStrip.Dock = System.Windows.Forms.DockStyle.Fill;
            phaseStrip.Height = 26;
            phaseStrip.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            phaseStrip.Name = "phaseStrip";
            phaseStrip.TabIndex = 3;
            //
            // flpStats
            //
            flpStats.AutoSize = true;
            flpStats.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpStats.Dock = System.Windows.Forms.DockStyle.Fill;
            flpStats.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            flpStats.Name = "flpStats";
            flpStats.TabIndex = 4;
            flpStats.WrapContents = true;
            flpStats.Controls.AddRange(new System.Windows.Forms.Control[] { lblSpeedCap, lblSpeedVal, lblAvgCap, lblAvgVal, lblCopiedCap, lblCopiedVal, lblFilesCap, lblFilesVal, lblElapsedCap, lblElapsedVal, lblRemainCap, lblRemainVal, lblErrorsCap, lblErrorsVal });
            //
            // lblSpeedCap
            //
            lblSpeedCap.Text = "Speed";
            // 
            // lblAvgCap
            //
            lblAvgCap.Text = "Avg";
            // 
            // lblCopiedCap
            //
            lblCopiedCap.Text = "Copied";
            //
            // lblFilesCap
            //
            lblFilesCap.Text = "Files";
            //
            // lblElapsedCap
            //
            lblElapsedCap.Text = "Elapsed";
            //
            // lblRemainCap
            //
            lblRemainCap.Text = "Remaining";
            //
            // lblErrorsCap
            //
            lblErrorsCap.Text = "Errors";
            // 
            // tabs
            //
            tabs.Controls.Add(tabSteps);
            tabs.Controls.Add(tabDetails);
            tabs.Controls.Add(tabLive);
            tabs.Controls.Add(tabSpeed);
            tabs.Controls.Add(tabLog);
            tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            tabs.Margin = new System.Windows.Forms.Padding(0);
            tabs.Name = "tabs";
            tabs.SelectedIndex = 0;
            tabs.TabIndex = 5;
            // 
            // tabSteps
            //
            tabSteps.BackColor = System.Drawing.Color.White;
            tabSteps.Controls.Add(lvSteps);
            tabSteps.Controls.Add(pnlStepsFooter);
            tabSteps.Name = "tabSteps";
            tabSteps.Padding = new System.Windows.Forms.Padding(0);
            tabSteps.TabIndex = 0;
            tabSteps.Text = "Backup steps";
            tabSteps.UseVisualStyleBackColor = false;
            // 
            // tabDetails
            //
            tabDetails.BackColor = System.Drawing.Color.White;
            tabDetails.Controls.Add(tlpDetails);
            tabDetails.Name = "tabDetails";
            tabDetails.Padding = new System.Windows.Forms.Padding(12);
            tabDetails.TabIndex = 1;
            tabDetails.Text = "Details";
            tabDetails.UseVisualStyleBackColor = false;
            // 
            // tabLive
            //
            tabLive.BackColor = System.Drawing.Color.White;
            tabLive.Controls.Add(pnlStats);
            tabLive.Controls.Add(flpGauges);
            tabLive.Name = "tabLive";
            tabLive.Padding = new System.Windows.Forms.Padding(12);
            tabLive.TabIndex = 2;
            tabLive.Text = "Live system";
            tabLive.UseVisualStyleBackColor = false;
            // 
            // tabSpeed
            //
            tabSpeed.BackColor = System.Drawing.Color.White;
            tabSpeed.Controls.Add(tlpSpeed);
            tabSpeed.Name = "tabSpeed";
            tabSpeed.Padding = new System.Windows.Forms.Padding(12);
            tabSpeed.TabIndex = 3;
            tabSpeed.Text = "Speed graph";
            tabSpeed.UseVisualStyleBackColor = false;
            // 
            // tabLog
            //
            tabLog.BackColor = System.Drawing.Color.White;
            tabLog.Controls.Add(rtbLog);
            tabLog.Name = "tabLog";
            tabLog.Padding = new System.Windows.Forms.Padding(12);
            tabLog.TabIndex = 4;
            tabLog.Text = "Debug log";
            tabLog.UseVisualStyleBackColor = false;
            //
            // imgRowHeight
            //
            imgRowHeight.ImageSize = new System.Drawing.Size(1, 26);
            imgRowHeight.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // lvSteps
            //
            lvSteps.Dock = System.Windows.Forms.DockStyle.Fill;
            lvSteps.FullRowSelect = true;
            lvSteps.GridLines = false;
            lvSteps.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            lvSteps.HideSelection = false;
            lvSteps.MultiSelect = false;
            lvSteps.Name = "lvSteps";
            lvSteps.OwnerDraw = true;
            lvSteps.ShowItemToolTips = true;
            lvSteps.SmallImageList = imgRowHeight;
            lvSteps.TabIndex = 0;
            lvSteps.UseCompatibleStateImageBehavior = false;
            lvSteps.View = System.Windows.Forms.View.Details;
            lvSteps.BorderStyle = System.Windows.Forms.BorderStyle.None;
            lvSteps.ContextMenuStrip = cmsSteps;
            lvSteps.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { colNum, colStep, colDetail, colStatus });
            lvSteps.DrawColumnHeader += LvSteps_DrawColumnHeader;
            lvSteps.DrawItem += LvSteps_DrawItem;
            lvSteps.DrawSubItem += LvSteps_DrawSubItem;
            lvSteps.Resize += LvSteps_Resize;
            //
            // colNum
            //
            colNum.Text = "#";
            colNum.Width = 38;
            colNum.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // colStep
            //
            colStep.Text = "Step";
            colStep.Width = 380;
            // 
            // colDetail
            //
            colDetail.Text = "What it does";
            colDetail.Width = 520;
            // 
            // colStatus
            //
            colStatus.Text = "Status";
            colStatus.Width = 112;
            // 
            // pnlStepsFooter
            //
            pnlStepsFooter.Controls.Add(lblStepsCount);
            pnlStepsFooter.Controls.Add(lblStepsDone);
            pnlStepsFooter.Controls.Add(lblStepsWaiting);
            pnlStepsFooter.Controls.Add(lblStepsRight);
            lblStepsRight.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lblStepsRight.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            pnlStepsFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            pnlStepsFooter.Height = 26;
            pnlStepsFooter.Name = "pnlStepsFooter";
            pnlStepsFooter.TabIndex = 1;
            pnlStepsFooter.Paint += PnlStepsFooter_Paint;
            // 
            // cmsSteps
            //
            cmsSteps.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { miOpenSource, miCopyStep });
            cmsSteps.Name = "cmsSteps";
            // 
            // miOpenSource
            //
            miOpenSource.Text = "Open the source folder";
            miOpenSource.Click += MiOpenSource_Click;
            // 
            // miCopyStep
            //
            miCopyStep.Text = "Copy step text";
            miCopyStep.Click += MiCopyStep_Click;
            cmsSteps.Opening += CmsSteps_Opening;
            // 
            // tlpDetails
            //
            tlpDetails.ColumnCount = 4;
            tlpDetails.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpDetails.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tlpDetails.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpDetails.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tlpDetails.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpDetails.Name = "tlpDetails";
            tlpDetails.RowCount = 8;
            for (int i = 0; i < 8; i++) tlpDetails.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpDetails.TabIndex = 0;
            tlpDetails.Controls.Add(lblDBackupCap, 0, 0);
            tlpDetails.Controls.Add(lblDBackupVal, 1, 0);
            tlpDetails.Controls.Add(lblDFileCap, 2, 0);
            tlpDetails.Controls.Add(lnkDFileVal, 3, 0);
            tlpDetails.Controls.Add(lblDPrimaryCap, 0, 1);
            tlpDetails.Controls.Add(lblDPrimaryVal, 1, 1);
            tlpDetails.Controls.Add(lblDSecondaryCap, 2, 1);
            tlpDetails.Controls.Add(lblDSecondaryVal, 3, 1);
            tlpDetails.Controls.Add(lblDZipCap, 0, 2);
            tlpDetails.Controls.Add(lblDZipVal, 1, 2);
            tlpDetails.Controls.Add(lblDSplitCap, 2, 2);
            tlpDetails.Controls.Add(lblDSplitVal, 3, 2);
            tlpDetails.Controls.Add(lblDStartedCap, 0, 3);
            tlpDetails.Controls.Add(lblDStartedVal, 1, 3);
            tlpDetails.Controls.Add(lblDStepFilesCap, 2, 3);
            tlpDetails.Controls.Add(lblDStepFilesVal, 3, 3);
            tlpDetails.Controls.Add(lblDCurrentCap, 0, 4);
            tlpDetails.Controls.Add(lblDCurrentVal, 1, 4);
            tlpDetails.SetColumnSpan(lblDCurrentVal, 3);
            tlpDetails.Controls.Add(lblDSourcesCap, 0, 5);
            tlpDetails.Controls.Add(lblDSourcesVal, 1, 5);
            tlpDetails.SetColumnSpan(lblDSourcesVal, 3);
            tlpDetails.Controls.Add(lblDOptionsCap, 0, 6);
            tlpDetails.Controls.Add(lblDOptionsVal, 1, 6);
            tlpDetails.SetColumnSpan(lblDOptionsVal, 3);
            tlpDetails.Controls.Add(lblDAuditCap, 0, 7);
            tlpDetails.Controls.Add(lnkDAuditVal, 1, 7);
            tlpDetails.SetColumnSpan(lnkDAuditVal, 3);
            // 
            // cap labels
            //
            lblDBackupCap.Text = "Backup name";
            lblDFileCap.Text = "Backup file";
            lblDPrimaryCap.Text = "Primary";
            lblDSecondaryCap.Text = "Secondary";
            lblDZipCap.Text = "Compression";
            lblDSplitCap.Text = "Split volumes";
            lblDStartedCap.Text = "Started";
            lblDStepFilesCap.Text = "This step";
            lblDCurrentCap.Text = "Current file";
            lblDSourcesCap.Text = "Sources";
            lblDOptionsCap.Text = "Settings";
            //
            // link labels
            //
            lnkDFileVal.LinkClicked += LnkBackupFile_LinkClicked;
            lblDAuditCap.Text = "Audit trail";
            lnkDAuditVal.LinkClicked += LnkAudit_LinkClicked;
            // 
            // flpGauges
            //
            flpGauges.AutoSize = true;
            flpGauges.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpGauges.Dock = System.Windows.Forms.DockStyle.Top;
            flpGauges.Margin = new System.Windows.Forms.Padding(0);
            flpGauges.Name = "flpGauges";
            flpGauges.Padding = new System.Windows.Forms.Padding(0, 0, 0, 12);
            flpGauges.TabIndex = 0;
            flpGauges.WrapContents = true;
            flpGauges.Controls.AddRange(new System.Windows.Forms.Control[] { gCpu, gDisk, gNet, gRam, gZip, gBoost });
            gCpu.Caption = "CPU";
            gCpu.SetValue("-", 0, "%");
            gCpu.ThresholdColors = true;
            gCpu.Margin = new System.Windows.Forms.Padding(0, 0, 10, 10);
            gCpu.Size = new System.Drawing.Size(184, 74);
            gDisk.Caption = "Disk  read / write";
            gDisk.SetCombo("-", 0, "MB/s");
            gDisk.Margin = new System.Windows.Forms.Padding(0, 0, 10, 10);
            gDisk.Size = new System.Drawing.Size(214, 74);
            gNet.Caption = "Network";
            gNet.SetValue("-", 0, "MB/s");
            gNet.Margin = new System.Windows.Forms.Padding(0, 0, 10, 10);
            gNet.Size = new System.Drawing.Size(184, 74);
            gRam.Caption = "RAM";
            gRam.SetValue("-", 0, "GB");
            gRam.ThresholdColors = true;
            gRam.Margin = new System.Windows.Forms.Padding(0, 0, 10, 10);
            gRam.Size = new System.Drawing.Size(184, 74);
            gZip.Caption = "Compress";
            gZip.SetText("idle");
            gZip.Margin = new System.Windows.Forms.Padding(0, 0, 10, 10);
            gZip.Size = new System.Drawing.Size(184, 74);
            gBoost.Caption = "Speed boost";
            gBoost.SetCombo("1 worker", 0, "off");
            gBoost.Margin = new System.Windows.Forms.Padding(0, 0, 10, 10);
            gBoost.Size = new System.Drawing.Size(184, 74);
            // 
            // pnlStats
            //
            pnlStats.Controls.Add(lblStatsFooter);
            pnlStats.Controls.Add(lblStatsWhy);
            pnlStats.Controls.Add(lblStatsWhat);
            pnlStats.Controls.Add(lblStatsCap);
            pnlStats.Dock = System.Windows.Forms.DockStyle.Top;
            pnlStats.Height = 156;
            pnlStats.Margin = new System.Windows.Forms.Padding(0);
            pnlStats.Name = "pnlStats";
            pnlStats.Padding = new System.Windows.Forms.Padding(16, 12, 16, 12);
            pnlStats.TabIndex = 1;
            pnlStats.Paint += PnlStats_Paint;
            // 
            // lblStatsCap
            //
            lblStatsCap.Dock = System.Windows.Forms.DockStyle.Top;
            lblStatsCap.Height = 18;
            lblStatsCap.Text = "STATS";
            // 
            // lblStatsWhat
            //
            lblStatsWhat.Dock = System.Windows.Forms.DockStyle.Top;
            lblStatsWhat.Height = 26;
            lblStatsWhat.Text = "-";
            // 
            // lblStatsWhy
            //
            lblStatsWhy.Dock = System.Windows.Forms.DockStyle.Top;
            lblStatsWhy.Height = 40;
            lblStatsWhy.Text = "Waiting for a backup to run.";
            // 
            // lblStatsFooter
            //
            lblStatsFooter.Dock = System.Windows.Forms.DockStyle.Top;
            lblStatsFooter.Height = 44;
            lblStatsFooter.Text = "";
            // 
            // tlpSpeed
            //
            tlpSpeed.ColumnCount = 1;
            tlpSpeed.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpSpeed.Controls.Add(chart, 0, 0);
            tlpSpeed.Controls.Add(flpSpeedRow, 0, 1);
            tlpSpeed.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpSpeed.Name = "tlpSpeed";
            tlpSpeed.RowCount = 2;
            tlpSpeed.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpSpeed.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpSpeed.TabIndex = 0;
            // 
            // chart
            //
            chart.Dock = System.Windows.Forms.DockStyle.Fill;
            chart.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
            chart.Name = "chart";
            chart.TabIndex = 0;
            //
            // flpSpeedRow
            //
            flpSpeedRow.AutoSize = true;
            flpSpeedRow.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpSpeedRow.Dock = System.Windows.Forms.DockStyle.Fill;
            flpSpeedRow.Margin = new System.Windows.Forms.Padding(0);
            flpSpeedRow.Name = "flpSpeedRow";
            flpSpeedRow.TabIndex = 1;
            flpSpeedRow.WrapContents = true;
            flpSpeedRow.Controls.AddRange(new System.Windows.Forms.Control[] { lblLegendRead, lblLegendWrite, lblPeakCap, lblPeakVal, lblAvg2Cap, lblAvg2Val, lblNowCap, lblNowVal });
            //
            // lblLegendRead
            //
            lblLegendRead.Text = "▬ Source drive READ";
            // 
            // lblLegendWrite
            //
            lblLegendWrite.Text = "▬ Backup drive WRITE";
            // 
            // lblPeakCap
            //
            lblPeakCap.Text = "Peak";
            //
            // lblAvg2Cap
            //
            lblAvg2Cap.Text = "Avg";
            // 
            // lblNowCap
            //
            lblNowCap.Text = "Now";
            // 
            // rtbLog
            //
            rtbLog.BorderStyle = System.Windows.Forms.BorderStyle.None;
            rtbLog.Dock = System.Windows.Forms.DockStyle.Fill;
            rtbLog.HideSelection = false;
            rtbLog.Name = "rtbLog";
            rtbLog.ReadOnly = true;
            rtbLog.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Both;
            rtbLog.TabIndex = 0;
            rtbLog.WordWrap = false;
            // 
            // statusStrip
            //
            statusStrip.Dock = System.Windows.Forms.DockStyle.Bottom;
            statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { lblDot, lblStatus, lblSpring, lblCounters });
            statusStrip.Name = "statusStrip";
            statusStrip.SizingGrip = true;
            statusStrip.TabIndex = 1;
            //
            // lblDot
            //
            lblDot.Text = "●";
            // 
            // lblStatus
            //
            lblStatus.Text = "Ready - open a .budgiebackup file";
            // 
            // lblSpring
            //
            lblSpring.Spring = true;
            lblSpring.Text = "";
            // 
            // lblCounters
            //
            lblCounters.Text = "";
            // 
            // timerUi
            //
            timerUi.Interval = 500;
            timerUi.Tick += TimerUi_Tick;
            // 
            // FormMain
            //
            AllowDrop = true;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = UI.Theme.FormBack;
            ClientSize = new System.Drawing.Size(1300, 860);
            Controls.Add(tlpRoot);
            Controls.Add(statusStrip);
            DoubleBuffered = true;
            KeyPreview = true;
            MinimumSize = new System.Drawing.Size(980, 660);
            Name = "FormMain";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Run Budgie Backup";
            tlpRoot.ResumeLayout(false);
            tlpRoot.PerformLayout();
            tlpFile.ResumeLayout(false);
            tlpFile.PerformLayout();
            tlpDest.ResumeLayout(false);
            tlpDest.PerformLayout();
            flpFileButtons.ResumeLayout(false);
            tlpHeader.ResumeLayout(false);
            tlpHeader.PerformLayout();
            pnlHeaderText.ResumeLayout(false);
            tlpButtons.ResumeLayout(false);
            tlpRemote.ResumeLayout(false);
            tlpRemote.PerformLayout();
            flpStats.ResumeLayout(false);
            flpStats.PerformLayout();
            tabs.ResumeLayout(false);
            tabSteps.ResumeLayout(false);
            tabDetails.ResumeLayout(false);
            tabLive.ResumeLayout(false);
            tabLive.PerformLayout();
            tabSpeed.ResumeLayout(false);
            tabLog.ResumeLayout(false);
            pnlStepsFooter.ResumeLayout(false);
            pnlStepsFooter.PerformLayout();
            cmsSteps.ResumeLayout(false);
            tlpDetails.ResumeLayout(false);
            tlpDetails.PerformLayout();
            flpGauges.ResumeLayout(false);
            pnlStats.ResumeLayout(false);
            tlpSpeed.ResumeLayout(false);
            tlpSpeed.PerformLayout();
            flpSpeedRow.ResumeLayout(false);
            flpSpeedRow.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)picPrimary).EndInit();
            ((System.ComponentModel.ISupportInitialize)picSecondary).EndInit();
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.Windows.Forms.TableLayoutPanel tlpRoot;
        private System.Windows.Forms.TableLayoutPanel tlpFile;
        private System.Windows.Forms.Label lblAppTitle;
        private System.Windows.Forms.TableLayoutPanel tlpDest;
        private System.Windows.Forms.PictureBox picPrimary;
        private System.Windows.Forms.PictureBox picSecondary;
        private System.Windows.Forms.Label lblPrimaryCap;
        private System.Windows.Forms.Label lblPrimaryVal;
        private System.Windows.Forms.Label lblSecondaryCap;
        private System.Windows.Forms.Label lblSecondaryVal;
        private System.Windows.Forms.FlowLayoutPanel flpFileButtons;
        private System.Windows.Forms.Button btnSystemRestore;
        private System.Windows.Forms.Button btnBugReport;
        private System.Windows.Forms.Button btnCloseFile;
        private System.Windows.Forms.Button btnOpenFile;
        private System.Windows.Forms.TableLayoutPanel tlpHeader;
        private UI.ProgressRing ring;
        private System.Windows.Forms.Panel pnlHeaderText;
        private System.Windows.Forms.Label lblHeadline;
        private System.Windows.Forms.Label lblCurrent;
        private UI.FlatProgressBar pbStep;
        private UI.FlatProgressBar pbOverall;
        private System.Windows.Forms.Label lblOverallVal;
        private System.Windows.Forms.TableLayoutPanel tlpButtons;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnPause;
        private System.Windows.Forms.Button btnResume;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnCloudBackup;
        private System.Windows.Forms.ToolTip toolTips;
        private System.Windows.Forms.TableLayoutPanel tlpRemote;
        private System.Windows.Forms.CheckBox chkRemoteMonitor;
        private System.Windows.Forms.Label labelRemoteMonitor;
        private System.Windows.Forms.Label labelRemoteMonitorPassword;
        private System.Windows.Forms.FlowLayoutPanel flpSpeedBoost;
        private System.Windows.Forms.Label lblSpeedBoost;
        private System.Windows.Forms.ComboBox cboSpeedBoost;
        private UI.PhaseStrip phaseStrip;
        private System.Windows.Forms.FlowLayoutPanel flpStats;
        private System.Windows.Forms.Label lblSpeedCap;
        private System.Windows.Forms.Label lblSpeedVal;
        private System.Windows.Forms.Label lblAvgCap;
        private System.Windows.Forms.Label lblAvgVal;
        private System.Windows.Forms.Label lblCopiedCap;
        private System.Windows.Forms.Label lblCopiedVal;
        private System.Windows.Forms.Label lblFilesCap;
        private System.Windows.Forms.Label lblFilesVal;
        private System.Windows.Forms.Label lblElapsedCap;
        private System.Windows.Forms.Label lblElapsedVal;
        private System.Windows.Forms.Label lblRemainCap;
        private System.Windows.Forms.Label lblRemainVal;
        private System.Windows.Forms.Label lblErrorsCap;
        private System.Windows.Forms.Label lblErrorsVal;
        private System.Windows.Forms.TabControl tabs;
        private System.Windows.Forms.TabPage tabSteps;
        private System.Windows.Forms.TabPage tabDetails;
        private System.Windows.Forms.TabPage tabLive;
        private System.Windows.Forms.TabPage tabSpeed;
        private System.Windows.Forms.TabPage tabLog;
        private UI.ScrollAwareListView lvSteps;
        private System.Windows.Forms.ColumnHeader colNum;
        private System.Windows.Forms.ColumnHeader colStep;
        private System.Windows.Forms.ColumnHeader colDetail;
        private System.Windows.Forms.ColumnHeader colStatus;
        private System.Windows.Forms.ImageList imgRowHeight;
        private System.Windows.Forms.Panel pnlStepsFooter;
        private System.Windows.Forms.Label lblStepsCount;
        private System.Windows.Forms.Label lblStepsWaiting;
        private System.Windows.Forms.Label lblStepsDone;
        private System.Windows.Forms.Label lblStepsRight;
        private System.Windows.Forms.ContextMenuStrip cmsSteps;
        private System.Windows.Forms.ToolStripMenuItem miCopyStep;
        private System.Windows.Forms.ToolStripMenuItem miOpenSource;
        private System.Windows.Forms.TableLayoutPanel tlpDetails;
        private System.Windows.Forms.Label lblDBackupCap;
        private System.Windows.Forms.Label lblDBackupVal;
        private System.Windows.Forms.Label lblDFileCap;
        private System.Windows.Forms.LinkLabel lnkDFileVal;
        private System.Windows.Forms.Label lblDPrimaryCap;
        private System.Windows.Forms.Label lblDPrimaryVal;
        private System.Windows.Forms.Label lblDSecondaryCap;
        private System.Windows.Forms.Label lblDSecondaryVal;
        private System.Windows.Forms.Label lblDZipCap;
        private System.Windows.Forms.Label lblDZipVal;
        private System.Windows.Forms.Label lblDSplitCap;
        private System.Windows.Forms.Label lblDSplitVal;
        private System.Windows.Forms.Label lblDSourcesCap;
        private System.Windows.Forms.Label lblDSourcesVal;
        private System.Windows.Forms.Label lblDStartedCap;
        private System.Windows.Forms.Label lblDStartedVal;
        private System.Windows.Forms.Label lblDCurrentCap;
        private System.Windows.Forms.Label lblDCurrentVal;
        private System.Windows.Forms.Label lblDStepFilesCap;
        private System.Windows.Forms.Label lblDStepFilesVal;
        private System.Windows.Forms.Label lblDOptionsCap;
        private System.Windows.Forms.Label lblDOptionsVal;
        private System.Windows.Forms.Label lblDAuditCap;
        private System.Windows.Forms.LinkLabel lnkDAuditVal;
        private System.Windows.Forms.FlowLayoutPanel flpGauges;
        private UI.GaugeTile gCpu;
        private UI.GaugeTile gDisk;
        private UI.GaugeTile gNet;
        private UI.GaugeTile gRam;
        private UI.GaugeTile gZip;
        private UI.GaugeTile gBoost;
        private System.Windows.Forms.Panel pnlStats;
        private System.Windows.Forms.Label lblStatsCap;
        private System.Windows.Forms.Label lblStatsWhat;
        private System.Windows.Forms.Label lblStatsWhy;
        private System.Windows.Forms.Label lblStatsFooter;
        private System.Windows.Forms.TableLayoutPanel tlpSpeed;
        private UI.SpeedChart chart;
        private System.Windows.Forms.FlowLayoutPanel flpSpeedRow;
        private System.Windows.Forms.Label lblLegendRead;
        private System.Windows.Forms.Label lblLegendWrite;
        private System.Windows.Forms.Label lblPeakCap;
        private System.Windows.Forms.Label lblPeakVal;
        private System.Windows.Forms.Label lblAvg2Cap;
        private System.Windows.Forms.Label lblAvg2Val;
        private System.Windows.Forms.Label lblNowCap;
        private System.Windows.Forms.Label lblNowVal;
        private System.Windows.Forms.RichTextBox rtbLog;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel lblDot;
        private System.Windows.Forms.ToolStripStatusLabel lblStatus;
        private System.Windows.Forms.ToolStripStatusLabel lblSpring;
        private System.Windows.Forms.ToolStripStatusLabel lblCounters;
        private System.Windows.Forms.Timer timerUi;
    }
}
