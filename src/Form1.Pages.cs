/*
 * Handles the main window's page switching, its top status bar and two pages: one for choosing a
 * hardening plan and one for rolling back earlier hardening. Records in _hardenHistory feed both
 * the top bar totals and the rollback tree. A rollback marks records IsRolledBack, saves history
 * and rebuilds the tree so those records drop out of it. The shared flags
 * _isHardenOrRollbackInProgress, _isRollingBack and _pendingRebootRequired block new operations
 * and pick the status text. At startup Form1_Shown merges an interrupted session back into
 * history, then checks the saved pending-reboot state against the system boot time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;

using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace WinSystemHarden
{
    /// <summary>
    /// main window with nav sidebar, hardening and rollback pages
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// handles sidebar button clicks - switch page and set active color on nav items
        /// </summary>
        private void SwitchPage(string page)
        {
            // hide all pages
            pnlHarden.Visible = false;
            pnlRollback.Visible = false;
            pnlLog.Visible = false;
            pnlAbout.Visible = false;
            // The null check lets a page switch run before InitHardenPage has created the
            // hardening top bar.
            if (pnlHardenTopBar != null) 
            { 
                pnlHardenTopBar.Visible = false; 
            }

            // show the target page
            switch (page)
            {
                // The case strings must equal the Tag text on the nav buttons, because the same
                // page string picks the panel here and the highlight in the loop below; an unknown
                // string leaves every page hidden.
                case "Hardening":
                    // The hardening page is two panels: the card area and a separate top bar
                    // parented to the form. Both are shown, and the bar is raised above any
                    // overlapping control.
                    pnlHarden.Visible = true;
                    if (pnlHardenTopBar != null)
                    {
                        pnlHardenTopBar.Visible = true;
                        pnlHardenTopBar.BringToFront();
                    }
                    break;
                case "Rollback":
                    pnlRollback.Visible = true;
                    // The rollback page is rebuilt on every visit, so its tree reflects history
                    // changes made since it was last shown.
                    InitRollbackPage();
                    break;
                case "Log Center":
                    pnlLog.Visible = true;
                    RefreshLogDisplay();
                    break;
                case "About":
                    pnlAbout.Visible = true;
                    UpdateLicenseUI();  // show the licence status
                    break;
            }

            // nav button colors - the active page highlighted, others transparent
            foreach (Control ctrl in panelNav.Controls)
            {
                // Only Button children are recolored. An untagged button gives null from
                // Tag?.ToString(), never matches a page and stays transparent.
                if (ctrl is Button navBtn)
                {
                    bool isActive = navBtn.Tag?.ToString() == page;
                    navBtn.BackColor = isActive
                        ? COLOR_NAV_ACTIVE
                        : Color.Transparent;
                }
            }
        }

        // build prominent top status bar
        // high status indicator and session/item counts
        private void BuildTopDashboard()
        {
            // The panel is docked to the form's top edge, but the controls inside it use absolute
            // positions, so changing a width here means rechecking the x offsets below.
            panelTop = new Panel();
            panelTop.Dock = DockStyle.Top;
            panelTop.Height = TOP_PANEL_HEIGHT; // medium top bar so doesn't feel cramped
            panelTop.BackColor = COLOR_TOP_BAR;
            

            // status indicator
            lblTopStatus = new Label();
            lblTopStatus.Text = "Status: Ready";
            lblTopStatus.ForeColor = Color.FromArgb(200, 200, 200);
            // Three fixed-width labels share y 25 in one row. Status starts at x 35 (280 wide,
            // ending at 315). The session count starts at 335 and the total at 635; each is 260
            // wide, ending at 595 and 895. That leaves x 910 free for the help button.
            lblTopStatus.Location = new Point(35, 25);
            lblTopStatus.Size = new Size(280, 20);
            lblTopStatus.AutoSize = false; // use fixed size so no truncation
            lblTopStatus.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            panelTop.Controls.Add(lblTopStatus);

            // hardening count for this session - offset 300px right
            // single horizontal line so status items don't float lopsided
            lblTopThisSession = new Label();
            lblTopThisSession.Text = "This Session: 0 items";
            lblTopThisSession.ForeColor = Color.LightSkyBlue;
            lblTopThisSession.Location = new Point(335, 25);
            lblTopThisSession.Size = new Size(260, 20);
            lblTopThisSession.AutoSize = false;
            lblTopThisSession.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            panelTop.Controls.Add(lblTopThisSession);
            lblTopTotalApplied = new Label();
            lblTopTotalApplied.Text = "Total Hardened: 0 items";
            lblTopTotalApplied.ForeColor = Color.LightSkyBlue;
            lblTopTotalApplied.Location = new Point(635, 25);
            lblTopTotalApplied.Size = new Size(260, 20);
            lblTopTotalApplied.AutoSize = false;
            lblTopTotalApplied.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            panelTop.Controls.Add(lblTopTotalApplied);

            // help button inside top bar right side
            btnHelpTop = new PowerHelpButton();
            // At x 910 with a width of 28 the button ends at 938, so the top bar must be at least
            // that wide to show all of it.
            btnHelpTop.Location = new Point(910, 21);
            btnHelpTop.Size = new Size(28, 28);
            btnHelpTop.Click += (s, e) => OpenUserGuide();
            var topToolTip = new ToolTip(); topToolTip.SetToolTip(btnHelpTop, "Help"); panelTop.Controls.Add(btnHelpTop);
            // The bar is added to the form itself rather than to a page panel, so it stays visible
            // whichever page SwitchPage shows.
            this.Controls.Add(panelTop);
        }

        // refreshes status text and counters in the top bar - marshals to the UI thread if needed
        private void UpdateTopStatus()
        {
            // Returns quietly when the bar was never built or has been disposed, since this method
            // can be reached from background work.
            if (lblTopStatus == null || lblTopStatus.IsDisposed) return;
            // Off the UI thread, the method re-enters itself through Invoke, which blocks the
            // caller until the UI thread has run the update. The return then makes sure the body
            // runs only once, on the UI thread.
            if (lblTopStatus.InvokeRequired) { lblTopStatus.Invoke(new Action(UpdateTopStatus)); return; }
            
            // Counts every record not yet rolled back, across all sessions. For 5 records of which
            // 2 were rolled back, the bar shows "Total Hardened: 3 items". The session figure
            // comes separately from _thisSessionHardenedCount.
            int totalApplied = _hardenHistory.Count(r => !r.IsRolledBack);
            
            string status;
            Color statusColor;
            
            // _isRollingBack only picks the wording while an operation runs. Both busy states
            // share the same orange, and the idle state is green.
            if (_isHardenOrRollbackInProgress)
            {
                if (_isRollingBack)
                {
                    status = "Rolling back...";
                    statusColor = Color.FromArgb(255, 165, 0);
                }
                else
                {
                    status = "Hardening...";
                    statusColor = Color.FromArgb(255, 165, 0);
                }
            }
            else
            {
                status = "Ready";
                statusColor = Color.FromArgb(80, 220, 140);
            }
            
            lblTopStatus.Text = "Status: " + status;
            lblTopStatus.ForeColor = statusColor;
            lblTopThisSession.Text = $"This Session: {_thisSessionHardenedCount} items";
            lblTopTotalApplied.Text = $"Total Hardened: {totalApplied} items";
        }

        /// <summary>help btn handler - look for user guide pdf</summary>
        private void OpenUserGuide()
        {
            try
            {
                string pdfPath = Path.Combine(Application.StartupPath, "WinSystemHarden_UserGuide.pdf");
                // The guide is looked up only beside the executable. A missing file is reported as
                // information, and any exception from launching it lands in the catch below.
                if (File.Exists(pdfPath))
                {
                    Process.Start(pdfPath);
                }
                else
                {
                    MessageBox.Show("User Guide not found. Please download from our website.",
                        "Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open User Guide: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #region Harden Page 

        /// <summary>initialises the hardening page - top bar and plan menu</summary>
        private void InitHardenPage()
        {
            // hardening top bar - select plan and applying to system
            pnlHardenTopBar = new Panel();
            // The bar is parented to the form rather than to pnlHarden, so it does not scroll with
            // the cards. It sits just right of the nav strip and just under the top dashboard.
            pnlHardenTopBar.Parent = this;
            pnlHardenTopBar.BackColor = COLOR_BG;
            pnlHardenTopBar.Height = 100;
            pnlHardenTopBar.Location = new Point(NAV_WIDTH, TOP_PANEL_HEIGHT);
            pnlHardenTopBar.Width = 800;
            // The bar starts hidden; SwitchPage("Hardening") shows it and brings it to the front.
            pnlHardenTopBar.Visible = false;
            pnlHardenTopBar.Name = "pnlHardenTopBar";
            
            // plan label
            Label lblPlanLabel = new Label();
            lblPlanLabel.Text = "Hardening Plan";
            lblPlanLabel.Location = new Point(23, 35);
            lblPlanLabel.AutoSize = true;
            lblPlanLabel.Font = new Font("Segoe UI", 13, FontStyle.Bold);
            lblPlanLabel.ForeColor = Color.FromArgb(44, 62, 80);
            pnlHardenTopBar.Controls.Add(lblPlanLabel);
            
            // info icon ⓘ next to label
            Label lblInfoIcon = new Label();
            lblInfoIcon.Text = "ⓘ";
            lblInfoIcon.Location = new Point(165, 38);
            lblInfoIcon.Size = new Size(32, 32);
            lblInfoIcon.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            lblInfoIcon.ForeColor = COLOR_BTN_INFO;
            lblInfoIcon.Cursor = Cursors.Hand;
            pnlHardenTopBar.Controls.Add(lblInfoIcon);
            
            // add tooltip to info icon
            ShowCustomTooltip(lblInfoIcon, "Hardening Plan Details", 
                "Standard (24 Rules): 100% safe. Won't break normal usage. Good for most setups.\n\n" +
                "Deep (33 Rules): Some rules might cause compatibility issues. Use with caution.\n\n" +
                "Custom: Pick your own rules. Best for users who know what they're doing.");
            
            // combobox
            ComboBox cmbHardenPlan = new ComboBox();
            cmbHardenPlan.Location = new Point(NAV_WIDTH, 37);
            cmbHardenPlan.Size = new Size(155, 32);
            cmbHardenPlan.Font = new Font("Segoe UI", 10);
            cmbHardenPlan.DropDownStyle = ComboBoxStyle.DropDownList;
            // The item order fixes the indexes the plan handler receives: 0 Standard, 1 Deep, 2
            // Custom.
            cmbHardenPlan.Items.AddRange(new[] { "Standard Hardening", "Deep Hardening", "Custom Hardening" });
            // SelectedIndex is set before SelectedIndexChanged is subscribed, so no event fires
            // here. The explicit HardenPlan_Changed call after the card menu is built is what
            // applies the default index 0.
            cmbHardenPlan.SelectedIndex = 0;
            cmbHardenPlan.SelectedIndexChanged += HardenPlan_Changed;
            pnlHardenTopBar.Controls.Add(cmbHardenPlan);
            
            // apply button - red
            btnRunHarden = new Button();
            btnRunHarden.Text = "🔒 Apply Hardening";
            btnRunHarden.Location = new Point(370, 32);
            btnRunHarden.Size = new Size(155, 32);
            btnRunHarden.BackColor = Color.Red;
            btnRunHarden.ForeColor = Color.White;
            btnRunHarden.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnRunHarden.FlatAppearance.BorderSize = 1;
            btnRunHarden.FlatAppearance.BorderColor = Color.FromArgb(20, 110, 100);
            btnRunHarden.Click += btnRunHarden_Click;
            pnlHardenTopBar.Controls.Add(btnRunHarden);
            
            // note - gray
            Label lblNote = new Label();
            lblNote.Text = "Note: 33 hardening measures covering network, service, system, account and permission, inspired by CIS/NSA.";
            lblNote.Location = new Point(25, 75);
            lblNote.Size = new Size(ContentWidth, 22);
            lblNote.Font = new Font("Segoe UI", 9.5f);
            lblNote.ForeColor = Color.FromArgb(50, 50, 50);
            lblNote.AutoSize = false;
            pnlHardenTopBar.Controls.Add(lblNote);
            
            // card content area - scrollable
            pnlHarden.Size = new Size(800, 490);
            // AutoScroll lets the cards overflow the 800 by 490 area. The 30 px bottom margin
            // leaves space below the last card when the panel is scrolled to the end.
            pnlHarden.AutoScroll = true;
            pnlHarden.AutoScrollMargin = new Size(0, 30);
            pnlHarden.BackColor = COLOR_BG;
            // build the card style item menu
            RefreshHardenMenu_CardStyle();
            
            // init plan without doing hardening
            HardenPlan_Changed(cmbHardenPlan, EventArgs.Empty);
        }

        #endregion

        #region Rollback Page

        /// <summary>creates the rollback page UI with hardening history grouped by time point in a tree</summary>
        private void InitRollbackPage()
        {
            // clear and create rollback UI
            pnlRollback.Controls.Clear();
            // Clearing the controls drops the old tree together with its handlers before
            // everything is rebuilt. AutoScroll lets the fixed layout below scroll when the panel
            // is shorter than it.
            pnlRollback.AutoScroll = true;

            // y is the running top edge. The title sits at 35 and the tip at 75. The tree starts
            // at 105 and is 350 tall, ending at 455. y then becomes 465, and the buttons sit at
            // 475.
            int y = 35;

            Label lblTitle = new Label
            {
                Text = "Rollback Hardening",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                Location = new Point(23, y),
                AutoSize = true,
                ForeColor = Color.FromArgb(44, 62, 80)
            };
            pnlRollback.Controls.Add(lblTitle);

            y += 40;

            Label lblTip = new Label
            {
                Text = "Select a hardening time point to roll back. All hardening items from that time and later will be reverted.",
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(25, y),
                Size = new Size(ContentWidth - 40, 30),
                ForeColor = Color.FromArgb(50, 50, 50)
            };
            pnlRollback.Controls.Add(lblTip);

            y += 30;

            // TreeView for hardening records - with highlight
            TreeView tvHistory = new TreeView
            {
                Location = new Point(28, y),
                Size = new Size(ContentWidth - 40, 350),
                Font = new Font("Segoe UI", 10),
                FullRowSelect = true,
                HideSelection = false,
                BorderStyle = BorderStyle.FixedSingle,
                ShowLines = true,
                ShowPlusMinus = true,
                ShowRootLines = true,
                ItemHeight = 22,
                ShowNodeToolTips = true
            };

            // Group by time point, nodes show items directly under them
            foreach (var session in _hardenHistory.Where(r => !r.IsRolledBack).ToList().GroupBy(r => r.Time).OrderByDescending(g => g.Key))
            {
                // Records are grouped by their exact Time value, so only records stamped with the
                // identical DateTime share a node, and the newest groups come first. Rolled-back
                // records are filtered out, so a session whose records were all rolled back
                // disappears from the tree.
                List<HardenRecord> sessionRecords = session.ToList();
                
                // Create time point node
                TreeNode sessionNode = new TreeNode($"[{session.Key:yyyy-MM-dd HH:mm:ss}] - {sessionRecords.Count} hardening item(s)")
                {
                    Tag = session.Key,
                    ForeColor = Color.FromArgb(20, 20, 20)
                };

                // Add items as direct children - flat structure
                foreach (HardenRecord record in sessionRecords)
                {
                    // Item nodes get a null Tag, while time-point nodes carry the session's
                    // DateTime. The selection handlers below tell the two apart by that null Tag
                    // plus a non-null Parent.
                    TreeNode itemNode = new TreeNode(record.ItemName)
                    {
                        Tag = null,
                        ForeColor = Color.FromArgb(80, 80, 80)
                    };
                    sessionNode.Nodes.Add(itemNode);
                }
                tvHistory.Nodes.Add(sessionNode);
            }

            // With no active records the tree gets a single placeholder and is disabled. The
            // placeholder has no Parent, so the redirect below skips it, and the disabled tree
            // keeps both buttons off.
            if (tvHistory.Nodes.Count == 0)
            {
                tvHistory.Nodes.Add("No hardening history available");
                tvHistory.Enabled = false;
            }
            pnlRollback.Controls.Add(tvHistory);

            y += 360;

            // Horizontal layout: Clear Selection + Rollback buttons
            int btnHeight = 32;
            int rollbackBtnWidth = 200;
            int btnWidth = 120;
            int btnSpacing = 10;
            int rightMargin = 28;
            // The buttons are right-aligned to the tree's right edge, which is x 28 plus the tree
            // width ContentWidth - 40. For a ContentWidth of 760 that edge is at 748. The rollback
            // button then starts at 548, and the clear button at 548 - 10 - 120 = 418.
            int containerRight = rightMargin + (ContentWidth - 40);
            int rollbackBtnLeft = containerRight - rollbackBtnWidth;
            int clearBtnLeft = rollbackBtnLeft - btnSpacing - btnWidth;

            // Rollback Selected button - red, bottom right
            Button btnRollbackSelected = new Button();
            btnRollbackSelected.Text = "↩️  Rollback Selected and Later";
            btnRollbackSelected.Location = new Point(rollbackBtnLeft, y + 10);
            btnRollbackSelected.Size = new Size(rollbackBtnWidth, btnHeight);
            btnRollbackSelected.BackColor = COLOR_BTN_DANGER;
            btnRollbackSelected.ForeColor = Color.White;
            btnRollbackSelected.FlatStyle = FlatStyle.Flat;
            btnRollbackSelected.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            btnRollbackSelected.FlatAppearance.BorderSize = 0;
            btnRollbackSelected.Enabled = false;
            btnRollbackSelected.Click += (s, e) =>
            {
                // The handler acts only when the selected node's Tag is a DateTime, meaning a
                // time-point node. It passes that exact group key on, so the rollback covers that
                // session and every newer one.
                if (tvHistory.SelectedNode?.Tag is DateTime timePoint)
                    DoRollbackFromTimePoint(timePoint);
            };
            pnlRollback.Controls.Add(btnRollbackSelected);

            // Clear Selection button - grey, left of Rollback button
            Button btnClearSelection = new Button();
            btnClearSelection.Text = "✖ Clear Selection";
            btnClearSelection.Location = new Point(clearBtnLeft, y + 10);
            btnClearSelection.Size = new Size(btnWidth, btnHeight);
            btnClearSelection.BackColor = Color.FromArgb(150, 150, 150);
            btnClearSelection.ForeColor = Color.White;
            btnClearSelection.FlatStyle = FlatStyle.Flat;
            btnClearSelection.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            btnClearSelection.FlatAppearance.BorderSize = 0;
            btnClearSelection.Enabled = false;
            btnClearSelection.Click += (s, e) =>
            {
                // Both buttons are turned off here as well, since with no node selected neither
                // has anything to act on.
                tvHistory.SelectedNode = null;
                btnRollbackSelected.Enabled = false;
                btnClearSelection.Enabled = false;
            };
            pnlRollback.Controls.Add(btnClearSelection);

            // Enable buttons only while a time point node is selected
            tvHistory.AfterSelect += (s, e) =>
            {
                // When clicking on an item node (which has no Tag), redirect to parent time node
                if (e.Node.Tag == null && e.Node.Parent != null)
                {
                    // Reassigning SelectedNode raises AfterSelect again, this time for the parent
                    // node. That second pass finds a DateTime Tag and enables the buttons. The
                    // return keeps this first pass from disabling them.
                    tvHistory.SelectedNode = e.Node.Parent;
                    return;
                }
                bool hasSelection = (e.Node.Tag is DateTime) && tvHistory.Enabled;
                btnRollbackSelected.Enabled = hasSelection;
                btnClearSelection.Enabled = hasSelection;
            };

            // Clicking item sub-node automatically selects the parent time point
            tvHistory.NodeMouseClick += (s, e) =>
            {
                // Mouse clicks on an item also jump to its parent. This covers a click on a node
                // that is already selected, where AfterSelect does not fire again.
                if (e.Node.Tag == null && e.Node.Parent != null)
                {
                    tvHistory.SelectedNode = e.Node.Parent;
                }
            };
        }

        /// <summary>
        /// do rollback by time point - rolls back all hardening items from that point onwards
        /// </summary>
        private async void DoRollbackFromTimePoint(DateTime timePoint)
        {
            // A reboot still owed from an earlier operation blocks any new rollback. The flag is
            // set at the end of this method or restored from Config in Form1_Shown.
            if (_pendingRebootRequired)
            {
                MessageBox.Show("⚠️ There are pending items that require a restart.\n\n" +
                    "Please restart your computer first before performing any hardening or rollback operations.",
                    "Restart Required",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!CanExecuteHardenOrRollback()) return;

            _pendingRecords.Clear();

            // get all unrolled hardening history
            var historyToRollback = _hardenHistory.Where(r => !r.IsRolledBack).ToList();
            if (historyToRollback.Count == 0)
            {
                MessageBox.Show("No hardening time points available to rollback!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<HardenRecord> toRollback;
            string rollbackDesc;

            // DateTime.MinValue selects every active record; any other value keeps records with
            // Time at or after it, newest first. With sessions at 10:00, 11:00 and 12:00, choosing
            // 11:00 takes the 12:00 and 11:00 records and leaves 10:00 applied.
            if (timePoint == DateTime.MinValue)
            {
                // whole batch - everything hardened
                toRollback = new List<HardenRecord>(historyToRollback);
                rollbackDesc = $"All {historyToRollback.Count} hardening operations";
            }
            else
            {
                // time point and everything after it
                toRollback = historyToRollback.Where(r => r.Time >= timePoint).OrderByDescending(r => r.Time).ToList();
                rollbackDesc = $"{timePoint:yyyy-MM-dd HH:mm:ss} and later - {toRollback.Count} hardening operations";
            }

            if (toRollback.Count == 0)
            {
                MessageBox.Show("No hardening records to rollback.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // check if any of the rollback items need reboot
            bool needRebootForRollback = CheckIfNeedRebootForRecords_Rollback(toRollback);

            DialogResult confirm = MessageBox.Show(
                $"Confirm rollback of the following hardening?\n\n{rollbackDesc}\n\n" +
                "This will restore modified system configurations and may require a computer restart.",
                "Confirm Rollback", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            if (confirm != DialogResult.Yes) return;

            // Both flags are set before the first await, so the buttons and top bar show a running
            // rollback while the progress form is up. They stay set until the end of this method,
            // whichever path the rollback took.
            _isHardenOrRollbackInProgress = true;
            _isRollingBack = true;  // Set rollback flags
            UpdateHardenButtonsState();
            SafeUpdateUI(() => UpdateTopStatus(), forceImmediate: true);

            int successCount = 0, failCount = 0;

            using (var progressForm = new ProgressForm("↩️ Rollback Hardening", $"Total {toRollback.Count} items...", null))
            {
                // The short Task.Delay gives the UI thread a chance to paint the progress form
                // before the background work starts. The using block disposes the form only after
                // Complete.
                pnlRollback.Focus();
                progressForm.Show(this);
                await Task.Delay(SAFE_UPDATE_THROTTLE_MS);

                // The loop runs on a pool thread and updates the progress form from there. The
                // IsRolledBack flags it sets are read back on the UI thread after the await.
                await Task.Run(() =>
                {
                    try
                    {
                        _isRollingBack = true;

                        AddHardenLog($"Starting to execute [Rollback Hardening] - {rollbackDesc}", LogLevel.Info);

                        _pendingRecords.Clear();
                        foreach (var record in toRollback)
                        {
                            // Each record is flagged as part of a rollback before
                            // SavePendingSessionToDisk runs. Form1_Shown checks IsRollbackSession
                            // on the first record it reads back to tell an interrupted rollback
                            // from an interrupted hardening. Records are keyed by ItemName, so for
                            // two records with the same name the later assignment replaces the
                            // earlier one.
                            record.IsRollbackSession = true;
                            _pendingRecords[record.ItemName] = record;
                        }

                        SavePendingSessionToDisk();

                        int total = toRollback.Count;
                        int current = 0;

                        // rollback from latest to earliest
                        foreach (var record in toRollback.OrderByDescending(r => r.Time))
                        {
                            // Records are processed newest first. In the DateTime.MinValue case
                            // toRollback is an unordered copy, so this ordering is what gives that
                            // case the same newest-first order. current runs from 1 to total,
                            // giving text such as "Processing 3/7".
                            current++;
                            progressForm.SetExactProgress(current, total);
                            progressForm.UpdateStatus($"Processing {current}/{total}: {record.ItemName}");

                            try
                            {
                                // 1st priority: ACL restore
                                if (!string.IsNullOrEmpty(record.AclBackupPath))
                                {
                                    // A successful ACL restore marks the record and skips its
                                    // commands through continue. A failed one is logged and falls
                                    // through, so a record with both a backup and commands still
                                    // gets the command path.
                                    if (RestoreAcl(record.AclBackupPath, record.AclTargetPath))
                                    {
                                        AddHardenLog($"Rollback successful (ACL restore): {record.ItemName} (Time: {record.Time:HH:mm:ss})", LogLevel.Info);
                                        successCount++;
                                        record.IsRolledBack = true;
                                        continue;
                                    }
                                    else
                                    {
                                        AddHardenLog($"ACL restore failed, falling back to command rollback: {record.ItemName}", LogLevel.Warning);
                                    }
                                }

                                // 2nd priority: command rollback
                                if (record.Commands != null && record.Commands.Count > 0)
                                {
                                    // Empty entries are skipped. The record counts as rolled back
                                    // once every command has run without throwing. An exception
                                    // from any command goes to the catch below and leaves the
                                    // record not rolled back.
                                    foreach (string cmd in record.Commands)
                                    {
                                        if (string.IsNullOrEmpty(cmd)) continue;
                                        RunCmd(cmd, 60, true);
                                    }

                                    AddHardenLog($"Rollback successful: {record.ItemName} (Time: {record.Time:HH:mm:ss})", LogLevel.Info);
                                    successCount++;
                                    record.IsRolledBack = true;
                                }
                                else
                                {
                                    // neither rollback method available
                                    AddHardenLog($"Cannot rollback: {record.ItemName} (no reverse command, no ACL backup)", LogLevel.Info);
                                    // A record with neither a backup path nor commands stays
                                    // active, so it remains in the tree for a later attempt.
                                    failCount++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure here affects only this record; the loop carries on
                                // with the next one.
                                AddHardenLog($"Rollback failed: {record.ItemName} | {ex.Message}", LogLevel.Info);
                                failCount++;
                            }
                        }

                        // History is saved and the session lock cleared only after the whole loop.
                        // If the process stops earlier, Form1_Shown finds the saved pending
                        // session on the next start and offers recovery.
                        _isRollingBack = false;

                        SaveHistory();
                        ClearSessionLock();

                        progressForm.UpdateStatus($"Completed! Success: {successCount}, Failed: {failCount}");
                        AddHardenLog($"[Rollback Hardening] Completed! Success: {successCount}, Failed: {failCount}", LogLevel.Info);
                    }
                    catch (Exception ex)
                    {
                        // The error is not rethrown: this method is async void, so nothing could
                        // catch it. The result below lists the records left not rolled back, and
                        // the in-progress flags are cleared at the end.
                        progressForm.UpdateStatus("Error: " + ex.Message);
                        AddHardenLog($"Rollback exception: {ex.Message}", LogLevel.Info);
                    }
                });

                // Complete runs after the background work has finished and before the using block
                // disposes the form.
                progressForm.Complete();
            }

            // Count results from actual record state
            int actualSuccess = 0, actualFail = 0;
            string failDetails = "";
            // Results are recounted from each record's IsRolledBack flag rather than from
            // successCount and failCount. A batch cut short by the outer catch therefore still
            // reports correctly: records never reached count as failed and are listed by name.
            foreach (var r in toRollback)
            {
                if (r.IsRolledBack)
                    actualSuccess++;
                else
                {
                    actualFail++;
                    failDetails += $"  ❌ {r.ItemName}\n";
                }
            }

            // Compose result message with actual record status
            string resultMsg = $"Rollback completed!\n\n{rollbackDesc}\n\n";
            resultMsg += $"✅ Success: {actualSuccess}";
            if (actualFail > 0)
                resultMsg += $"\n❌ Failed: {actualFail}\n{failDetails.TrimEnd()}";

            MessageBox.Show(resultMsg, "Rollback Result", MessageBoxButtons.OK,
                actualFail > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

            // The restart prompt appears only when CheckIfNeedRebootForRecords_Rollback flagged
            // the batch and at least one record succeeded. No is the default button.
            if (needRebootForRollback && successCount > 0)
            {
                DialogResult restartResult = MessageBox.Show(
                    "Some rolled back items require a restart to take effect.\n\n" +
                    "Do you want to restart now?\n\n" +
                    "• Click 'Yes' to restart immediately\n" +
                    "• Click 'No' to restart later",
                    "Restart Required",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);

                if (restartResult == DialogResult.Yes)
                {
                    // Choosing Yes clears the pending-reboot state in memory and in Config, and
                    // saves config and history before PerformRestart.
                    _pendingRebootRequired = false;
                    Config.PendingRebootRequired = false;
                    Config.PendingRebootTime = DateTime.MinValue;
                    SaveConfig();
                    UpdateHardenButtonsState();

                    // Save before restart
                    SaveConfig();
                    SaveHistory();
                    PerformRestart();
                }
                else
                {
                    // Choosing No stores the current time as PendingRebootTime. Form1_Shown clears
                    // the flag only when the system boot time is later than this value. Until
                    // then, any new rollback is refused at the top of this method.
                    _pendingRebootRequired = true;
                    Config.PendingRebootRequired = true;
                    Config.PendingRebootTime = DateTime.Now;
                    SaveConfig();
                    UpdateHardenButtonsState();
                    AddHardenLog("User chose to restart later.", LogLevel.Warning);
                }
            }

            // The flags are cleared on every path that got past the confirmation. The page is then
            // rebuilt so the rolled-back records drop out of the tree.
            _isHardenOrRollbackInProgress = false;
            _isRollingBack = false;
            UpdateHardenButtonsState();
            SafeUpdateUI(() => UpdateTopStatus(), forceImmediate: true);

            // Refresh display
            InitRollbackPage();
        }
        #endregion

        /// <summary>
        /// Runs when the form is first shown. Directory protection runs on a pool thread first.
        /// Then the interrupted-session recovery, the pending-reboot check and the top bar refresh
        /// follow. After the await the code continues on the UI thread, so the message boxes and
        /// label changes below happen there.
        /// </summary>
        private async void Form1_Shown(object sender, EventArgs e)
        {
            // running in background so the UI thread isn't blocked
            await Task.Run(() =>
            {
                // Errors from the protection calls go only to the debug log, and startup continues
                // either way.
                try
                {
                    // Lock data directory (async, doesn't block UI)
                    ProtectDataDirectoryWhileRunning();
                    LockDataDirectory();
                }
                catch (Exception ex)
                {
                    WriteDebugLog($"Form1_Shown background protection error: {ex.Message}", "Form1_Shown");
                }
            });

            // crash recovery check - detect if previous run crashed/killed mid-operation
            if (File.Exists(_sessionLockFile))
            {
                try
                {
                    List<HardenRecord> pendingSession = null;
                    // The lock file holds a serialized List<HardenRecord>. An empty or null list
                    // skips both prompts, but the finally below still clears the lock.
                    XmlSerializer serializer = new XmlSerializer(typeof(List<HardenRecord>));
                    using (FileStream fs = new FileStream(_sessionLockFile, FileMode.Open))
                    {
                        pendingSession = (List<HardenRecord>)serializer.Deserialize(fs);
                    }

                    if (pendingSession != null && pendingSession.Count > 0)
                    {
                        // was a rollback session interrupted
                        if (pendingSession[0].IsRollbackSession)
                        {
                            // Only the first record's IsRollbackSession decides the kind of
                            // session. This matches DoRollbackFromTimePoint, which flags every
                            // record in a rollback batch.
                            DialogResult resultRollback = MessageBox.Show(
                                "It looks like the previous rollback session was interrupted before it finished.\n\n" +
                                "Some settings may still be in their hardened state. Re-running that batch on the " +
                                "Rollback page will finish the job.\n\n" +
                                "Click 'Yes' to open the Rollback page now.\n" +
                                "Click 'No' to handle it later.",
                                "Interrupted Rollback Detected",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning);

                            // The recovered records are merged into history and saved before the
                            // page may be opened, so the Rollback tree can show them. This happens
                            // whichever button the user pressed. The batch was taken from history,
                            // so a record already there (same item and time) is not added again.
                            _hardenHistory.AddRange(pendingSession.Where(p => !_hardenHistory.Any(h => h.ItemName == p.ItemName && h.Time == p.Time)).ToList());
                            SaveHistory();

                            if (resultRollback == DialogResult.Yes)
                            {
                                SwitchPage("Rollback");
                            }
                            else
                            {
                                lblTopStatus.Text = "Status: ⚠️ Pending Recovery";
                                lblTopStatus.ForeColor = Color.Orange;
                                AddHardenLog("⚠️ Interrupted rollback skipped. Please check the Rollback page.", LogLevel.Warning);
                            }
                        }
                        else
                        {
                            // Hardening was interrupted
                            DialogResult result = MessageBox.Show(
                                "It looks like the previous hardening session was interrupted.\n\n" +
                                "Items that were already applied were saved to the rollback history, so you can " +
                                "review them and put things back if needed.\n\n" +
                                "Click 'Yes' to open the Rollback page now.\n" +
                                "Click 'No' to handle it later.",
                                "Interrupted Hardening Detected",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning);

                            // Here every recovered record is appended as read and saved at once,
                            // so the Rollback tree built by SwitchPage lists them whichever button
                            // was pressed.
                            _hardenHistory.AddRange(pendingSession);
                            SaveHistory();

                            if (result == DialogResult.Yes)
                            {
                                SwitchPage("Rollback");
                            }
                            else
                            {
                                lblTopStatus.Text = "Status: ⚠️ Pending Recovery";
                                lblTopStatus.ForeColor = Color.Orange;
                                AddHardenLog("⚠️ Interrupted hardening skipped. Please check the Rollback page.", LogLevel.Warning);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A load failure is logged and shown, and the finally still clears the lock,
                    // so the same damaged file does not prompt again on the next start.
                    WriteDebugLog($"Failed to load interrupted session: {ex.Message}", "Form1_Shown");
                    MessageBox.Show("Failed to load interrupted session records.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    ClearSessionLock();
                }
            }

            // Check pending reboot from previous session
            if (Config.PendingRebootRequired)
            {
                // The pending reboot counts as done only when the boot time is known (not
                // DateTime.MinValue) and later than PendingRebootTime. If the flag was set at
                // 14:00 and the machine booted at 14:05, it is cleared. A boot at 09:00 the same
                // day keeps it, and the warning is shown.
                DateTime lastBootTime = GetSystemBootTime();
                if (lastBootTime > Config.PendingRebootTime && lastBootTime != DateTime.MinValue)
                {
                    // System has been restarted since pending reboot was set
                    Config.PendingRebootRequired = false;
                    Config.PendingRebootTime = DateTime.MinValue;
                    SaveConfig();
                    _pendingRebootRequired = false;
                    UpdateHardenButtonsState();
                    AddHardenLog("✅ Pending reboot state cleared (system restart detected)", LogLevel.Info);
                }
                else
                {
                    _pendingRebootRequired = true;
                    UpdateHardenButtonsState();
                    AddHardenLog($"⚠️ Pending reboot still required (pending since {Config.PendingRebootTime:yyyy-MM-dd HH:mm:ss})", LogLevel.Warning);
                    MessageBox.Show("A restart is still required for previous hardening changes to take effect.\n\nPlease restart your computer to complete the hardening process.", "Restart Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                // Without a saved pending reboot, the in-memory flag is reset and the buttons
                // refreshed, so the button state matches Config after startup.
                _pendingRebootRequired = false;
                UpdateHardenButtonsState();
            }

            WriteDebugLog("Form1_Shown - START", "Form1_Shown");
            
            // This runs after the recovery and reboot checks, so the totals include any records
            // merged into history above.
            UpdateTopStatus();
            
            WriteDebugLog("Form1_Shown - END", "Form1_Shown");
        }
    }
}
