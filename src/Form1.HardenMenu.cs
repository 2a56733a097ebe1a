/*
 * Builds and drives the hardening options menu of the main form, and supplies the registry helpers
 * and the per-item dispatch used when hardening runs. The nested dictionary _hardenItems (group
 * name, then item name, then a checked flag) is the shared state. The plan selector rewrites it,
 * RefreshHardenMenu_CardStyle rebuilds every card and checkbox from it, and checkbox events write
 * back into it and then update the matching group checkbox and title count in place instead of
 * rebuilding. Registry reads and writes all use one RegistryView chosen from the operating
 * system's bitness, and GenerateRollbackCmd turns a value captured before a change into a reg.exe
 * command that restores it with the matching /reg switch. ExecuteSingleHardenItem advances a
 * counter owned by the caller and routes each item to a handler by its group name.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Principal;
using System.Windows.Forms;

namespace WinSystemHarden
{
    public partial class Form1 : Form
    {
        #region Registry Helpers
        // RegistryView unified public core (single source of truth)
        private RegistryView GetNativeRegistryView()
        {
            // The view follows the operating system, not the process. On 64-bit Windows a 32-bit
            // build still opens the 64-bit view, so its reads and writes are not redirected into
            // the 32-bit registry view.
            return Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
        }
        // Core: Safely read Registry value (unified RegistryView)
        private object SafeRegistryGetValue(RegistryHive hive, string keyPath, string valueName, object defaultValue)
        {
            // Every failure falls back to defaultValue. A missing key makes OpenSubKey return
            // null, a missing value makes GetValue return null, and any exception, such as access
            // denied, is caught. An existing value comes back as its stored object, for example an
            // int for a REG_DWORD, so callers must cast it.
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, GetNativeRegistryView()))
                using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                {
                    return key?.GetValue(valueName) ?? defaultValue;
                }
            }
            catch { return defaultValue; }
        }
        // Core: Safely write Registry value (unified RegistryView)
        private void SafeRegistrySetValue(RegistryHive hive, string keyPath, string valueName, object value, RegistryValueKind kind)
        {
            try
            {
                // CreateSubKey opens the key writable and creates any missing keys along keyPath,
                // so a value can be written under a path that does not yet exist. A null key is
                // simply skipped.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, GetNativeRegistryView()))
                using (RegistryKey key = baseKey.CreateSubKey(keyPath, true))
                {
                    key?.SetValue(valueName, value, kind);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as a warning and not rethrown. The caller carries on and
                // gets no return value saying the write did not happen.
                AddHardenLog($"Registry write failed: {ex.Message}", LogLevel.Warning);
            }
        }
        // Assist: reg.exe /reg:32|/reg:64 parameter (rollback commands)
        private string GetRegViewArg() { return Environment.Is64BitOperatingSystem ? "/reg:64" : "/reg:32"; }
        // Assist: Safely read Registry value (nullable semantics, for rollback backup)
        private object SafeRegistryGetValueOrNull(RegistryHive hive, string keyPath, string valueName)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, GetNativeRegistryView()))
                using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                {
                    // Unlike SafeRegistryGetValue there is no default here. Null stands for
                    // nothing being there, and GenerateRollbackCmd turns that into a delete of the
                    // value. A read error also yields null, so it is treated the same as an absent
                    // value.
                    if (key == null) return null;
                    return key.GetValue(valueName);
                }
            }
            catch { return null; }
        }
        // Helper: Generate rollback command string (unified RegistryView + type quote handling)
        private string GenerateRollbackCmd(string hklmPath, string valueName, object originalValue, string regType = "REG_DWORD")
        {
            // A null original means the value did not exist before hardening, so restoring it
            // means deleting it. Example: path A\B and name X give reg delete "HKLM\A\B" /v X /f
            // /reg:64 on a 64-bit system.
            if (originalValue == null)
                return $"reg delete \"HKLM\\{hklmPath}\" /v {valueName} /f {GetRegViewArg()}";
            // Values that are not strings are written out with ToString, so a DWORD read back as
            // the int 1 becomes the text 1.
            string valStr = originalValue is string s ? s : originalValue.ToString();
            // REG_SZ data is wrapped in plain quotes so spaces stay in one /d argument; the
            // quotes group it and are removed. For example, abc c becomes "abc c". Other types
            // are passed bare.
            string quotedVal = regType == "REG_SZ" ? $"\"{valStr}\"" : valStr;
            // The /reg switch from GetRegViewArg targets the same view the helpers read and wrote.
            // Example: path A\B, name X and original 1 with the default type give reg add
            // "HKLM\A\B" /v X /t REG_DWORD /d 1 /f /reg:64 on 64-bit Windows.
            return $"reg add \"HKLM\\{hklmPath}\" /v {valueName} /t {regType} /d {quotedVal} /f {GetRegViewArg()}";
        }
        #endregion

        #region Hardening Menu Initialization
        /// <summary>
        /// Handles the plan selector. Every item is cleared first, so each plan starts with nothing
        /// checked, and Custom Hardening therefore opens with all items unchecked rather than
        /// keeping an earlier selection. Any other text clears the items without rebuilding the
        /// menu or changing which checkboxes are enabled.
        /// </summary>
        private void HardenPlan_Changed(object sender, EventArgs e)
        {
            var cmbPlan = sender as ComboBox;
            string selectedPlan = cmbPlan.Text;

            // First uncheck everything (Keys.ToList creates key snapshot to avoid modifying dictionary during iteration)
            foreach (var group in _hardenItems.Keys)
            {
                foreach (var subKey in _hardenItems[group].Keys.ToList())
                {
                    _hardenItems[group][subKey] = false;
                }
            }

            // Standard Hardening (condensed version): high-risk hardening, no compatibility risk, 24 items checked
            if (selectedPlan == "Standard Hardening")
            {
                // These 24 names are the same 24 that RefreshHardenMenu_CardStyle treats as having
                // no compatibility risk, so the two lists go together. Names must match the
                // dictionary keys exactly: a name missing from its group is added as a new key by
                // the indexer, not reported.
                _hardenItems["Network Security"]["Block high-risk port 445 (SMB ransomware entry)"] = true;
                _hardenItems["Network Security"]["Block high-risk ports 135/139 (network vulnerabilities)"] = true;
                _hardenItems["Network Security"]["Disable high-risk SMBv1 protocol (prevent vulnerability attacks)"] = true;
                _hardenItems["Network Security"]["Disable LLMNR protocol (prevent internal network hijacking)"] = true;
                _hardenItems["Network Security"]["Disable Remote Desktop (RDP 3389)"] = true;
                _hardenItems["Network Security"]["Disable WiFi-Sense (prevent saved Wi-Fi password sharing)"] = true;
                _hardenItems["Service Hardening"]["Disable Remote Registry (prevent remote tampering)"] = true;
                _hardenItems["Service Hardening"]["Disable Telnet Service (high-risk remote tool)"] = true;
                _hardenItems["Service Hardening"]["Disable Windows Remote Assistance"] = true;
                _hardenItems["Service Hardening"]["Disable System Diagnostic Tracking Service"] = true;
                _hardenItems["System Hardening"]["Harden critical registry key permissions"] = true;
                _hardenItems["System Hardening"]["Limit NTP time correction (prevent time drift abuse)"] = true;
                _hardenItems["System Hardening"]["Enable security audit policy"] = true;
                _hardenItems["System Hardening"]["Disable USB/CD-ROM AutoRun"] = true;
                _hardenItems["System Hardening"]["Enable Data Execution Prevention (DEP)"] = true;
                _hardenItems["System Hardening"]["Enable ASLR memory randomization"] = true;
                _hardenItems["System Hardening"]["Enable SEHOP structured exception handling protection"] = true;
                _hardenItems["System Hardening"]["Disable location services"] = true;
                _hardenItems["Account Policy"]["Enable UAC (prevent privilege escalation)"] = true;
                _hardenItems["Account Policy"]["Disable Guest account"] = true;
                _hardenItems["Account Policy"]["Disable anonymous SAM account enumeration"] = true;
                _hardenItems["Account Policy"]["Set UAC to Always Notify (highest level)"] = true;
                _hardenItems["Permission Management"]["Prevent regular users from modifying Hosts file"] = true;
                _hardenItems["Permission Management"]["Prevent writing to startup directory"] = true;
                // After a preset the menu is rebuilt to show the new flags and every checkbox is
                // disabled, so a preset cannot be edited by hand. Only Custom Hardening enables
                // them.
                RefreshHardenMenu_CardStyle();
                SetAllHardenCheckEnable(false);
            }

            // Deep Hardening: all items enabled
            else if (selectedPlan == "Deep Hardening")
            {
                // Deep Hardening sets every item of every group, including the ones shown with
                // compatibility risk hints.
                foreach (var group in _hardenItems.Keys)
                {
                    foreach (var subKey in _hardenItems[group].Keys.ToList())
                    {
                        _hardenItems[group][subKey] = true;
                    }
                }
                RefreshHardenMenu_CardStyle();
                SetAllHardenCheckEnable(false);
            }
            else if (selectedPlan == "Custom Hardening")
            {
                RefreshHardenMenu_CardStyle();
                SetAllHardenCheckEnable(true);
            }
        }

        // SuspendLayout/ResumeLayout wrapper
        private void SetAllHardenCheckEnable(bool isEnable)
        {
            // Only the controls currently in _hardenChecks and _groupCheckBoxes are affected.
            // RefreshHardenMenu_CardStyle refills both lists on each rebuild, and a collapsed
            // group has no item checkboxes in the list. A disabled group checkbox does not receive
            // its MouseDown, and the risk labels check chk.Enabled before toggling, so none of the
            // menu's own click handlers change an item while a preset is active.
            this.SuspendLayout();
            try
            {
                foreach (var chk in _hardenChecks) chk.Enabled = isEnable;
                foreach (var groupChk in _groupCheckBoxes) groupChk.Enabled = isEnable;
            }
            finally
            {
                // ResumeLayout runs in finally, so layout resumes even if setting Enabled throws.
                this.ResumeLayout();
            }
        }
        #endregion

        #region Custom Tooltips
        private void ShowCustomTooltip(Control target, string title, string content)
        {
            // The tooltip and its two handlers are created on the first call only. Later calls
            // just register new text on the target control.
            if (customTooltip == null)
            {
                customTooltip = new ToolTip();
                customTooltip.ToolTipIcon = ToolTipIcon.None;
                customTooltip.OwnerDraw = true;
                customTooltip.Draw += (s, e) =>
                {
                    // The tooltip is owner-drawn, so the background, border, title and body are
                    // all painted here. The handlers serve every target control, so the title and
                    // body are split back out of the text registered for the control being shown.
                    string[] parts = e.ToolTipText.Split(new[] { "\n\n" }, 2, StringSplitOptions.None);
                    using (SolidBrush backBrush = new SolidBrush(COLOR_BG))
                    {
                        e.Graphics.FillRectangle(backBrush, e.Bounds);
                    }
                    using (Pen borderPen = new Pen(Color.FromArgb(0xDC, 0xE1, 0xEB), 1))
                    {
                        e.Graphics.DrawRectangle(borderPen, new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1));
                    }
                    using (Font titleFont = new Font("Segoe UI", 10, FontStyle.Bold))
                    using (SolidBrush titleBrush = new SolidBrush(Color.FromArgb(44, 62, 80)))
                    {
                        // The title is drawn on one line at a fixed offset of 10 by 12 px; only
                        // the body wraps.
                        e.Graphics.DrawString(parts[0], titleFont, titleBrush, e.Bounds.X + 10, e.Bounds.Y + 12);
                    }
                    using (Font contentFont = new Font("Segoe UI", 9, FontStyle.Regular))
                    {
                        // The body starts 42 px below the top, clear of the title. Each paragraph,
                        // separated by a blank line, is drawn wrapped to the tooltip width less 20
                        // px of margin. y then moves down by the paragraph's measured wrapped
                        // height plus 8 px, so the next paragraph starts below it.
                        float y = e.Bounds.Y + 42;
                        float maxWidth = e.Bounds.Width - 20;
                        string[] blocks = parts[1].Split(new[] { "\n\n" }, StringSplitOptions.None);
                        foreach (string block in blocks)
                        {
                            Color lineColor = Color.FromArgb(80, 90, 100);
                            // Paragraphs are tinted by their first word: Standard green, Deep the
                            // same orange as the risk labels in the menu, Custom blue, and any
                            // other paragraph gray.
                            if (block.StartsWith("Standard")) lineColor = Color.FromArgb(35, 110, 65);
                            else if (block.StartsWith("Deep")) lineColor = Color.FromArgb(170, 80, 20);
                            else if (block.StartsWith("Custom")) lineColor = Color.FromArgb(40, 80, 120);
                            using (SolidBrush contentBrush = new SolidBrush(lineColor))
                            {
                                // The 500 px height only bounds the drawing rectangle. The actual
                                // step down comes from MeasureString below.
                                RectangleF rect = new RectangleF(e.Bounds.X + 10, y, maxWidth, 500);
                                e.Graphics.DrawString(block, contentFont, contentBrush, rect);
                                SizeF size = e.Graphics.MeasureString(block, contentFont, (int)maxWidth);
                                y += size.Height + 8;
                            }
                        }
                    }
                };
                // Tooltip size from measured content text
                customTooltip.Popup += (s, e) =>
                {
                    // Text is measured word-wrapped at 320 px. Width is at least 300, and 55 px is
                    // added to the height to make room for the title.
                    // The body is the part of the control's registered text after the title.
                    string body = customTooltip.GetToolTip(e.AssociatedControl).Split(new[] { "\n\n" }, 2, StringSplitOptions.None)[1];
                    using (Font measureFont = new Font("Segoe UI", 9, FontStyle.Regular))
                    {
                        // Example: a body measured at 250 by 60 px gives a 300 by 115 tooltip,
                        // because 250 + 30 is below the 300 minimum and 60 + 55 is 115. A body 320
                        // px wide gives a width of 350. The split always has a second part for
                        // text set by ShowCustomTooltip, since it always inserts the blank line.
                        var size = TextRenderer.MeasureText(body, measureFont, new Size(320, 0), TextFormatFlags.WordBreak);
                        e.ToolTipSize = new Size(Math.Max(300, size.Width + 30), size.Height + 55);
                    }
                };
            }
            // The blank line between title and content is the separator both handlers split on at
            // its first occurrence. A title that itself contained a blank line would have its
            // remainder drawn as body.
            string fullContent = $"{title}\n\n{content}";
            customTooltip.SetToolTip(target, fullContent);
        }
        #endregion

        #region Hardening Menu Rendering + Checkbox Expand State
        private void RefreshHardenMenu_CardStyle()
        {
            // Capture scroll position before clearing controls, restore after
            int savedScroll = pnlHarden.VerticalScroll.Value;
            // Everything is rebuilt from _hardenItems. The control lists are cleared so they only
            // hold the current checkboxes, and the old cards are disposed with their children so
            // their window handles are freed.
            var oldCards = pnlHarden.Controls.Cast<Control>().ToList();
            pnlHarden.Controls.Clear();
            foreach (var oldCard in oldCards) oldCard.Dispose();
            _hardenChecks.Clear();
            _groupCheckBoxes.Clear();
            // Cards are stacked top to bottom starting 105 px down and 28 px in. Each card is as
            // wide as the content area minus that left offset and the right padding.
            int cardY = 105;
            int cardX = 28;
            int cardWidth = ContentWidth - cardX - CONTENT_PADDING;

            foreach (var group in _hardenItems)
            {
                // A collapsed card is just CARD_HEIGHT tall. An expanded card adds 41 px per item,
                // so a group of four items grows by 164 px.
                int cardHeight = CARD_HEIGHT; // Group title height
                if (_menuExpandState[group.Key])
                {
                    cardHeight += 41 * group.Value.Count;
                }

                Panel pnlCard = new Panel()
                {
                    Location = new Point(cardX, cardY),
                    Size = new Size(cardWidth, cardHeight),
                    BackColor = COLOR_CARD,
                    Padding = new Padding(0) // No padding on the outer card
                };

                // Content layer panel inside the card
                var pnlCardContent = new Panel()
                {
                    Dock = DockStyle.Fill,
                    BackColor = COLOR_CARD
                };
                pnlCard.Controls.Add(pnlCardContent);

                // The inner panel fills the card and draws its own one-pixel frame. Width and
                // height less 1 keep the right and bottom edges inside the client area.
                pnlCardContent.Paint += (s, e) =>
                {
                    var panel = (Panel)s;
                    using (Pen pen = new Pen(SystemColors.WindowFrame, 1.0f))
                    {
                        e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
                    }
                };

                // Light gray title background
                Panel pnlTitle = new Panel()
                {
                    Location = new Point(10, 7),
                    Size = new Size(cardWidth - 20, 36),
                    BackColor = Color.FromArgb(0xF5, 0xF5, 0xF5)
                };
                pnlCardContent.Controls.Add(pnlTitle);

                // With the 36 px title strip and 24 px rows this comes to 6. The arrow and title
                // labels sit at y 6, and the 16 px checkbox, moved down another 6, sits at y 12.
                int centerY = (pnlTitle.Height - 24) / 2; // Vertical offset to center the title row
                // Tag carries the group name, which RefreshHardenGroupCheckState matches to find
                // this box later. Its three-state value comes from the item flags and is
                // Indeterminate when some but not all items are checked.
                CheckBox chkGroupAll = new CheckBox()
                {
                    ThreeState = true,
                    CheckState = GetHardenGroupCheckState(group.Value),
                    Location = new Point(8, centerY + 6),
                    Size = new Size(16, 16),
                    Tag = group.Key,
                    Text = ""
                };
                // Group checkbox: toggles all items of the group
                _groupCheckBoxes.Add(chkGroupAll);
                // The new flag is worked out from the items, not from the box's own three-state
                // cycle. Example: with 2 of 4 checked, all 4 become checked, and a second press
                // clears all 4. The menu is then rebuilt, which replaces this checkbox with a new
                // one.
                chkGroupAll.MouseDown += (s, e) =>
                {
                    if (e.Button != MouseButtons.Left) return;
                    // Check all unless all items are already checked
                    bool effectiveEnable = !group.Value.Values.All(v => v);

                    foreach (var key in group.Value.Keys.ToList())
                    {
                        _hardenItems[group.Key][key] = effectiveEnable;
                    }
                    RefreshHardenMenu_CardStyle();
                };
                pnlTitle.Controls.Add(chkGroupAll);

                Label lblExpand = new Label()
                {
                    Text = _menuExpandState[group.Key] ? "▼" : "▶",
                    Location = new Point(chkGroupAll.Right + 10, centerY),
                    Size = new Size(24, 24),
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter,
                };
                pnlTitle.Controls.Add(lblExpand);

                int enabledCount = group.Value.Count(i => i.Value);
                int totalCount = group.Value.Count;
                // The title reads as the group name followed by checked/total, for example
                // "Account Policy (3/4)". FindAndUpdateTitleLabel finds it again by the group name
                // and " (" prefix, so the format here and there must stay the same.
                Label lblTitle = new Label()
                {
                    Text = $"{group.Key} ({enabledCount}/{totalCount})",
                    Location = new Point(lblExpand.Right + 10, centerY),
                    Size = new Size(pnlTitle.Width - lblExpand.Right - 20, 24),
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Color.FromArgb(44, 62, 80)
                };
                pnlTitle.Controls.Add(lblTitle);

                // Shared expand/collapse toggle for title panel, arrow and title label
                Action toggleExpand = () =>
                {
                    // The flag is flipped and the whole menu rebuilt, because this card's height
                    // and the position of every card below it depend on the flag.
                    string groupKey = group.Key;
                    _menuExpandState[groupKey] = !_menuExpandState[groupKey];
                    RefreshHardenMenu_CardStyle();
                    pnlHarden.PerformLayout();
                };

                pnlTitle.Click += (s, e) => toggleExpand();
                lblExpand.Click += (s, e) => toggleExpand();
                lblTitle.Click += (s, e) => toggleExpand();

                // Item rows start just below the title area, CARD_HEIGHT down inside the card, and
                // each row moves down ITEM_HEIGHT.
                int itemY = CARD_HEIGHT;
                if (_menuExpandState[group.Key])
                {
                    foreach (var item in group.Value)
                    {
                        var displayText = item.Key;

                        // Items without compatibility risk
                        bool isNoRiskItem = new string[]
                        {
                            "Block high-risk port 445 (SMB ransomware entry)",
                            "Block high-risk ports 135/139 (network vulnerabilities)",
                            "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)",
                            "Disable LLMNR protocol (prevent internal network hijacking)",
                            "Disable Remote Desktop (RDP 3389)",
                            "Disable WiFi-Sense (prevent saved Wi-Fi password sharing)",
                            // Service Hardening (4 items)
                                "Disable Remote Registry (prevent remote tampering)",
                            "Disable Telnet Service (high-risk remote tool)",
                            "Disable Windows Remote Assistance",
                            "Disable System Diagnostic Tracking Service",
                            // System Hardening (8 items)
                                "Harden critical registry key permissions",
                            "Limit NTP time correction (prevent time drift abuse)",
                            "Enable security audit policy",
                            "Disable USB/CD-ROM AutoRun",
                            "Enable Data Execution Prevention (DEP)",
                            "Enable ASLR memory randomization",
                            "Enable SEHOP structured exception handling protection",
                            "Disable location services",
                            // Account Policy (4 items)
                                "Enable UAC (prevent privilege escalation)",
                            "Set UAC to Always Notify (highest level)",
                            "Disable Guest account",
                            "Disable anonymous SAM account enumeration",
                            // Permission Management (2 items)
                                "Prevent regular users from modifying Hosts file",
                            "Prevent writing to startup directory"
                        }.Contains(item.Key);

                        // Every name outside the 24-item list gets a hint. The known names get a
                        // specific warning and any other name gets the generic one, so a newly
                        // added item shows as risky until its name is added to that list.
                        if (!isNoRiskItem)
                        {
                            // Append compatibility risk hint
                            switch (item.Key)
                            {
                                case "Disable NetBIOS over TCP/IP":
                                    displayText += "  (May break legacy LAN)";
                                    break;
                                case "Disable default system shares C$/ADMIN$":
                                    displayText += "  (May break enterprise mgmt)";
                                    break;
                                case "Disable Windows Script Host (WSH)":
                                    displayText += "  (May break old installers)";
                                    break;
                                case "Disable UPnP (prevent internal network scanning)":
                                    displayText += "  (May affect port mapping)";
                                    break;
                                case "Enable LSA Protection (RunAsPPL)":
                                    displayText += "  (High risk to old drivers)";
                                    break;
                                case "Set PowerShell execution policy to RemoteSigned":
                                    displayText += "  (May block scripts)";
                                    break;
                                case "Restrict anonymous access to named pipes and shares":
                                    displayText += "  (May affect legacy network)";
                                    break;
                                case "Enable password complexity security policy":
                                    displayText += "  (Complex passwords required)";
                                    break;
                                case "Enable 5-minute auto lock screen (prevent unattended access)":
                                    displayText += "  (May interrupt tasks)";
                                    break;
                                default:
                                    displayText += "  (Compatibility risk)";
                                    break;
                            }
                        }

                        // Tag keeps the bare item name without the hint, so CheckedChanged writes
                        // back to the right dictionary key even though the visible text is longer.
                        CheckBox chk = new CheckBox()
                        {
                            Text = displayText,
                            Tag = item.Key,
                            Checked = _hardenItems[group.Key][item.Key],
                            Location = new Point(25, itemY + 8),
                            AutoSize = true,
                            Font = new Font("Segoe UI", 9)
                        };

                        // Risky items: text shown in a separate warm-gold label
                        if (!isNoRiskItem)
                        {
                            chk.Text = ""; // Clear checkbox text, the label displays it
                            // The label starts 17 px right of the checkbox, past the 16 px box,
                            // and one pixel higher. Clicking it toggles the checkbox only while
                            // the checkbox is enabled, which keeps presets read-only.
                            Label lblRiskText = new Label()
                            {
                                Text = displayText,
                                Location = new Point(25 + 17, itemY + 7),
                                AutoSize = true,
                                Font = new Font("Segoe UI", 9),
                                ForeColor = Color.FromArgb(170, 80, 20)
                            };
                            lblRiskText.Click += (s, e) => { if (chk.Enabled) chk.Checked = !chk.Checked; };
                            pnlCardContent.Controls.Add(lblRiskText);
                        }
                        // The change is written straight into _hardenItems, and then the group
                        // checkbox and the title count are updated in place. There is no rebuild,
                        // so this checkbox is not replaced while it handles its own event.
                        chk.CheckedChanged += (s, e) =>
                        {
                            var chkBox = s as CheckBox;
                            string itemKey = chkBox.Tag.ToString();
                            _hardenItems[group.Key][itemKey] = chkBox.Checked;
                            RefreshHardenGroupCheckState(group.Key);
                            UpdateGroupTitleCount(group.Key);
                        };
                        pnlCardContent.Controls.Add(chk);
                        // Only checkboxes of expanded groups reach _hardenChecks, and that list is
                        // all SetAllHardenCheckEnable touches.
                        _hardenChecks.Add(chk);
                        itemY += ITEM_HEIGHT;
                    }
                }
                pnlHarden.Controls.Add(pnlCard);
                cardY += cardHeight + 12;
            }

            // Restore scroll position to preserve user's viewport
            pnlHarden.VerticalScroll.Value = savedScroll;
            pnlHarden.PerformLayout();

            // The enable state is applied again because the rebuilt checkboxes start out enabled.
            // Without it, expanding a group under a preset would leave its new checkboxes
            // editable. If no combo box is found in the top bar, they stay enabled.
            var cmbPlan = pnlHardenTopBar.Controls.OfType<ComboBox>().FirstOrDefault();
            if (cmbPlan != null)
            {
                SetAllHardenCheckEnable(cmbPlan.Text == "Custom Hardening");
            }
        }

        // Group checkbox state from item states
        private CheckState GetHardenGroupCheckState(Dictionary<string, bool> items)
        {
            // An empty group counts as all checked, since All is true when there are no elements,
            // so it shows Checked.
            bool allChecked = items.Values.All(v => v);
            bool allUnchecked = items.Values.All(v => !v);
            if (allChecked) return CheckState.Checked;
            if (allUnchecked) return CheckState.Unchecked;
            return CheckState.Indeterminate;
        }
        private void RefreshHardenGroupCheckState(string groupKey)
        {
            // The group checkbox is found by walking the nesting the menu builds: card panel,
            // content panel, title panel, and then a checkbox whose Tag equals the group name. The
            // search stops at the first match and does nothing if no card holds that group. Item
            // checkboxes sit in the content panel, not in a title panel, so they are never
            // matched.
            var items = _hardenItems[groupKey];
            var groupState = GetHardenGroupCheckState(items);
            // Search pnlHarden title block with matching group tag, update checkbox state
            foreach (Control control in pnlHarden.Controls)
            {
                if (control is Panel pnlCard)
                {
                    foreach (Control cardChild in pnlCard.Controls)
                    {
                        if (cardChild is Panel pnlCardContent)
                        {
                            foreach (Control cTitle in pnlCardContent.Controls)
                            {
                                if (cTitle is Panel pnlTitle)
                                {
                                    foreach (Control ctrl in pnlTitle.Controls)
                                    {
                                        if (ctrl is CheckBox chkGroup && chkGroup.Tag.ToString() == groupKey)
                                        {
                                            chkGroup.CheckState = groupState;
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        // Update group title enabled item count / total item count
        private void UpdateGroupTitleCount(string groupKey)
        {
            try
            {
                // An unknown group returns quietly, and any exception during the label search is
                // swallowed. A failed update only leaves the title count out of date.
                if (!_hardenItems.TryGetValue(groupKey, out var items)) return;
                int enabledCount = items.Count(i => i.Value);
                int totalCount = items.Count;
                FindAndUpdateTitleLabel(pnlHarden, groupKey, enabledCount, totalCount);
            }
            catch (Exception) { }
        }
        // Recursive search for the group title label
        private bool FindAndUpdateTitleLabel(Control parent, string groupKey, int enabledCount, int totalCount)
        {
            foreach (Control c in parent.Controls)
            {
                // The search is depth-first and stops at the first label whose text starts with
                // the group name, a space and an opening parenthesis. Returning true stops the
                // search at every outer level as well.
                if (c is Label lbl && lbl.Text.StartsWith(groupKey + " ("))
                {
                    lbl.Text = $"{groupKey} ({enabledCount}/{totalCount})";
                    return true;
                }
                if (c.HasChildren)
                {
                    if (FindAndUpdateTitleLabel(c, groupKey, enabledCount, totalCount))
                        return true;
                }
            }
            return false;
        }
        #endregion
        #region Execute Hardening
        // Execute single hardening item
        private void ExecuteSingleHardenItem(string groupKey, string itemKey, ProgressForm progressForm, ref int completedItems, int totalItems)
        {
            // The counter belongs to the caller and is raised before the item runs, so the
            // progress shown is the item's 1-based position. Example: the third of ten items shows
            // 3 of 10 while it runs, not after. The count rises even for an unknown group.
            completedItems++;
            // Display progress at start of item execution
            progressForm.SetExactProgress(completedItems, totalItems);

            // Items are routed by exact group name, the same keys as in _hardenItems. Each handler
            // receives the item name and the current progress values. A group name with no
            // matching case only logs a warning.
            switch (groupKey)
            {
                case "Network Security":
                    // Network Security hardening
                    ExecuteNetworkSecurityItem(itemKey, progressForm, completedItems, totalItems);
                    break;
                case "Service Hardening":
                    // Service Hardening hardening
                    ExecuteServiceHardeningItem(itemKey, progressForm, completedItems, totalItems);
                    break;
                case "System Hardening":
                    // System Hardening hardening
                    ExecuteSystemHardeningItem(itemKey, progressForm, completedItems, totalItems);
                    break;
                case "Account Policy":
                    // Account Policy hardening
                    ExecuteAccountPolicyItem(itemKey, progressForm, completedItems, totalItems);
                    break;
                case "Permission Management":
                    // Permission Management hardening
                    ExecutePermissionManagementItem(itemKey, progressForm, completedItems, totalItems);
                    break;
                default:
                    AddHardenLog($"Unknown group: {groupKey}", LogLevel.Warning);
                    break;
            }
        }
        #endregion
    }
}
