/*
 * Builds the main window in code: a navigation panel docked left with four buttons stacked 50 px
 * apart, and four page panels, hidden at first, placed to its right and below the top bar.
 * Clicking a button calls SwitchPage with the page name captured for it. The page panels are
 * children of the form itself, not of panelNav. InitAboutPage fills the About panel, including an
 * empty label named lblLicense that UpdateLicenseUI later looks up by name.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WinSystemHarden
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Builds the window shell: the navigation bar on the left and the four page panels to
        /// its right, below the top bar.
        /// </summary>
        private void MyInitializeComponent()
        {
            components = new Container();
            this.SuspendLayout();
            panelNav = new Panel
            {
                Dock = DockStyle.Left,
                Width = NAV_WIDTH,
                BackColor = COLOR_NAV_NORMAL
            };
            // The Tag of each button is the page name SwitchPage switches on and highlights.
            btnHarden = CreateNavButton("Hardening", "Hardening", 0);
            btnRollback = CreateNavButton("Rollback", "Rollback", 1);
            btnLog = CreateNavButton("Log Center", "Log Center", 2);
            btnAbout = CreateNavButton("About", "About", 3);
            pnlHarden = CreatePagePanel();
            pnlRollback = CreatePagePanel();
            pnlLog = CreatePagePanel();
            pnlAbout = CreatePagePanel();
            this.Controls.Add(panelNav);
            this.ResumeLayout(false);
        }

        private Button CreateNavButton(string text, string page, int index)
        {
            Button navBtn = new Button
            {
                Text = text,
                Tag = page,
                Location = new Point(0, 20 + index * 50),
                Size = new Size(NAV_WIDTH, 50),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(20, 0, 0, 0),
                Cursor = Cursors.Hand
            };
            navBtn.FlatAppearance.BorderSize = 0;
            navBtn.Click += (s, e) => SwitchPage(page);
            panelNav.Controls.Add(navBtn);
            return navBtn;
        }

        private Panel CreatePagePanel()
        {
            Panel page = new Panel
            {
                Location = new Point(NAV_WIDTH, TOP_PANEL_HEIGHT),
                Size = new Size(FORM_WIDTH - NAV_WIDTH, FORM_HEIGHT - TOP_PANEL_HEIGHT),
                BackColor = COLOR_BG,
                Visible = false
            };
            this.Controls.Add(page);
            return page;
        }

        private void InitAboutPage()
        {
            // Clearing first lets the page be built again without duplicate labels.
            pnlAbout.Controls.Clear();
            pnlAbout.Controls.Add(new Label
            {
                Text = APP_NAME,
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                Location = new Point(23, 35),
                AutoSize = true,
                ForeColor = Color.FromArgb(44, 62, 80)
            });
            pnlAbout.Controls.Add(new Label
            {
                Text = $"Version {APP_VERSION}",
                Font = new Font("Segoe UI", 11),
                Location = new Point(25, 90),
                AutoSize = true
            });
            pnlAbout.Controls.Add(new Label
            {
                Text = APP_SUBTITLE,
                Font = new Font("Segoe UI", 11),
                Location = new Point(25, 120),
                AutoSize = true
            });
            // Its text stays empty here; the Name is the key UpdateLicenseUI uses to find it.
            pnlAbout.Controls.Add(new Label
            {
                Name = "lblLicense",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Location = new Point(25, 160),
                AutoSize = true,
                ForeColor = Color.FromArgb(46, 139, 87)
            });
        }

        /// <summary>
        /// Shows the licence state on the About page: the edition the window title names.
        /// </summary>
        private void UpdateLicenseUI()
        {
            // The string indexer returns null when no such control exists, so calling this before
            // InitAboutPage throws NullReferenceException.
            pnlAbout.Controls["lblLicense"].Text = "License: Free edition";
        }
    }
}
